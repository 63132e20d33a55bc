/*
 * Drives Scale types 0 and 1 against an lp ScaleStandIn and compares the logged line for each
 * packet code with the expected fields. Line returns the latest line with a prefix, so a later
 * send of the same code replaces what an earlier one showed. SendPlu writes the 0x84 message
 * before the 0x80 record. Settings calls share state: SendSettingsLabelBarcode changes only the
 * label and barcode of what LP16_SetSettings set.
 */
using Xunit;

namespace PelbeTec.Tests
{
    /// <summary>
    /// Types 0 (ScaleLP15) and 1 (ScaleLP16) against the lp stand-in.
    /// </summary>
    public class LpTests : ScaleTestBase
    {
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void SendPluSendsTheMessageThenTheRecord(int type)
        {
            var lp = StandIn("lp");
            Scale scale = Open(lp, type);
            SetPlu(scale, 1, 7, "Молоко", 1999, 10, "Хранить в холоде");
            scale.pluName2 = "Домик в деревне, пастеризованное";
            scale.pluItemCode = 42;
            scale.pluNumberMsg = 3;
            scale.pluDateLife = 5;
            scale.pluGroupCode = 2;
            scale.pluLP16logoNumber = 4;
            scale.pluStrLogo = "Logo";
            scale.SendPlu();
            Assert.Equal("0x84 MSG msg=3 text=Хранить в холоде", Line(lp, "0x84"));
            // Names are cut to 28 characters.
            Assert.Equal("0x80 PLU plu=7 price=1999 item=42 msg=3 life=5 tare=10 group=2 name1=Молоко "
                         + "name2=Домик в деревне, пастеризова logo=4 logoText=Logo", Line(lp, "0x80"));
            // Exactly one 0x84 line proves SendPlu sends the message once and does not repeat it
            // with the record.
            Assert.Single(Lines(lp, "0x84"));
        }

        [Fact]
        public void SendMsg()
        {
            var lp = StandIn("lp");
            Scale scale = Open(lp, 1);
            // 65541 is 65536 + 5, so cutting it to UInt16 leaves 5.
            scale.pluNumberMsg = 65541;
            scale.pluTextMessage = "Свежий хлеб";
            scale.SendMsg();
            // The message number travels as UInt16.
            Assert.Equal("0x84 MSG msg=5 text=Свежий хлеб", Line(lp, "0x84"));
        }

        [Fact]
        public void SendShopNameDateTimeAndSpeedkey()
        {
            var lp = StandIn("lp");
            Scale scale = Open(lp, 1);
            scale.SendShopName(1, "Магазин", "ул. Ленина 1", "555-12-12");
            scale.SendDateTime(2024, 3, 25, 14, 7, 9);
            // Only the key and PLU arguments appear in the logged 0x8B line.
            scale.SendSpeedkey(1, 0, 12, 7);
            Assert.Equal("0x94 SHOP name1=Магазин name2=ул. Ленина 1", Line(lp, "0x94"));
            // The date prints as dd.MM.yy, so 2024 becomes 24, and the time pads each field to two
            // digits.
            Assert.Equal("0x99 DATE date=25.03.24", Line(lp, "0x99"));
            Assert.Equal("0x9A TIME time=14:07:09", Line(lp, "0x9A"));
            Assert.Equal("0x8B KEY key=12 plu=7", Line(lp, "0x8B"));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void SetSettingsThenLabelAndBarcodeKeepTheOtherSettings(int type)
        {
            var lp = StandIn("lp");
            Scale scale = Open(lp, type);
            // The eight flags, first as bit 0, give 10100101, which is 0xA5.
            scale.LP16_SetSettings(123, 4, 2, 5, true, false, true, false, false, true, false, true, 300);
            Assert.Equal("0x8A SETTINGS dept=123 label=4 barcode=2 adjust=5 flags=0xA5 autoprint=300", Line(lp, "0x8A"));
            // The 40, 2 and false arguments do not show in the 0x8A line.
            scale.SendSettingsLabelBarcode(9, 13, true, 40, 2, false);
            Assert.Equal("0x8A SETTINGS dept=123 label=9 barcode=13 adjust=5 flags=0xA5 autoprint=300", Line(lp, "0x8A"));
        }

        [Fact]
        public void ReadCurrentStatus()
        {
            var lp = StandIn("lp");
            Scale scale = Open(lp, 1);
            SetPlu(scale, 1, 7, "Молоко", 1999, 0, "");
            scale.SendPlu();
            scale.ReadCurrentStatus();
            Assert.Equal(1.25m, Number(scale.statusWeight));
            Assert.Equal(12.5m, Number(scale.statusPrice));
            Assert.Equal("0.00", scale.statusWeightTare);
            Assert.True(scale.statusStable);
            Assert.Equal(1u, scale.statusDept);
            // Dept 1 and PLU 7 are the ones sent with SendPlu just before.
            Assert.Equal(7u, scale.statusPlu);

            // Bit 0x80 of the status byte is the sign.
            Scale negative = Open(StandIn("lp", -1250), 1);
            negative.ReadCurrentStatus();
            Assert.Equal(-1.25m, Number(negative.statusWeight));
        }
    }
}
