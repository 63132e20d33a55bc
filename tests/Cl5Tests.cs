/*
 * Checks that a type 4 Scale turns PLU, message, clearing, shop, clock, speed-key and label
 * settings into the frames that the peer from StandIn records, and that it reads status back. Each
 * test opens a fresh peer with StandIn and opens the Scale on it with Open. It then calls one
 * operation and compares the recorded text, fetched by command prefix with Line or Lines, with the
 * expected frame.
 */
using System.Linq;
using Xunit;

namespace PelbeTec.Tests
{
    /// <summary>
    /// Type 4 (ScaleCL5) against the cl5 stand-in.
    /// </summary>
    public class Cl5Tests : ScaleTestBase
    {
        [Fact]
        public void SendPluSendsTypedFields()
        {
            var cl5 = StandIn("cl5");
            Scale scale = Open(cl5, 4);
            // SetPlu fills department 2, PLU 7, the name, price 1999, tare 100 and the text, so
            // the fields of the frame below can be traced back to these arguments.
            SetPlu(scale, 2, 7, "Молоко", 1999, 100, "Состав: молоко");
            scale.pluName2 = "Домик";
            scale.pluStrLogo = "Россия";
            scale.SendPlu();
            // The second name and the logo string show up as F1E and F1F, price 1999 as F06, tare
            // 100 as F0D and the message text as F63. F1A=0 marks the price as not fixed.
            Assert.Equal("W02A00007,02 PLU dept=2 plu=7 F01=2 F02=7 F04=0 F0A=Молоко F1E=Домик F1F=Россия F09=0 F50=0 F37=0 "
                         + "F64=0 F0B=0 F0E=0 F0F=0 F1A=0 F06=1999 F0D=100 F55=0 F56=0 F14=0 F12=0 F13=0 F10=0 F11=0 F19=0 "
                         + "F5A=0 F63=Состав: молоко", Line(cl5, "W02A"));

            // A fixed price is flagged and takes the price field.
            scale.pluFixedPrice = 2500;
            scale.SendPlu();
            // Line gives the newest matching frame, so this checks the second SendPlu and not the
            // first.
            Assert.Contains(" F1A=1 F06=2500 ", Line(cl5, "W02A"));
        }

        [Fact]
        public void SendMsg()
        {
            var cl5 = StandIn("cl5");
            Scale scale = Open(cl5, 4);
            scale.pluNumberMsg = 5;
            scale.pluTextMessage = "Свежий хлеб";
            scale.SendMsg();
            // The number after D= is the text length in hex: "Свежий хлеб" has 11 characters, 0B.
            Assert.Equal("W30F01,0005 D=0B.Свежий хлеб", Line(cl5, "W30"));
        }

        [Fact]
        public void ClearPluAndMsgClearsDepartments1To100()
        {
            var cl5 = StandIn("cl5");
            Scale scale = Open(cl5, 4);
            scale.ClearPluAndMsg();
            // All 100 departments are cleared in ascending order, and no other C04F12 line is
            // recorded.
            Assert.Equal(Enumerable.Range(1, 100).Select(d => "C04F12 CLEAR dept=" + d), Lines(cl5, "C04F12"));
        }

        [Fact]
        public void SendShopNameDateTimeAndSpeedkey()
        {
            var cl5 = StandIn("cl5");
            Scale scale = Open(cl5, 4);
            scale.SendShopName(1, "Магазин", "ул. Ленина 1", "555");
            scale.SendDateTime(2024, 3, 25, 14, 7, 9);
            scale.SendSpeedkey(2, 1, 12, 7);
            // Each text carries its length in two hex digits: 07 for the 7-letter name, 03 for
            // "555" and 0C for the 12-character address.
            Assert.Equal("W32F01,001 P=07.МагазинT=03.555S=0C.ул. Ленина 1", Line(cl5, "W32"));
            // Each part of the date and time goes out as two hex digits: year 2024 becomes 18
            // (24), day 25 becomes 19 and hour 14 becomes 0E.
            Assert.Equal("W45F01,00 Y=18.M=03.D=19.h=0E.m=07.s=09.", Line(cl5, "W45F01"));
            Assert.Equal("W04F0116,00C plu=7", Line(cl5, "W04"));
        }

        [Fact]
        public void SendSettingsLabelBarcode()
        {
            var cl5 = StandIn("cl5");
            Scale scale = Open(cl5, 4);
            scale.SendSettingsLabelBarcode(9, 13, true, 40, 2, false);
            // The label number 9 and the barcode number 2 go into F06 as a=009 and c=002, and the
            // two flags go in as U=01 and S=0; the value 13 fills every field of F07 as 0D.
            Assert.Equal("W45F06,00 U=01.a=009.c=002.S=0.", Line(cl5, "W45F06"));
            Assert.Equal("W45F07,00 a=0D.b=0D.c=0D.d=0D.e=0D.f=0D.g=0D.h=0D.i=0D.", Line(cl5, "W45F07"));
        }

        [Fact]
        public void ReadCurrentStatus()
        {
            var cl5 = StandIn("cl5");
            Scale scale = Open(cl5, 4);
            SetPlu(scale, 2, 7, "Молоко", 1999, 100, "");
            scale.SendPlu();
            scale.ReadCurrentStatus();
            Assert.Equal(1.25m, Number(scale.statusWeight));
            Assert.Equal(24.98m, Number(scale.statusPrice));
            Assert.Equal(0.1m, Number(scale.statusWeightTare));
            Assert.True(scale.statusStable);
            Assert.Equal(2u, scale.statusDept);
            Assert.Equal(7u, scale.statusPlu);
        }
    }
}
