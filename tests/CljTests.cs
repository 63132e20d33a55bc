/*
 * Checks the CL-J family of scale types, 2, 3, 7 and 8, against a peer from StandIn that records
 * every frame it gets as a text line. The tests send PLUs and check how much of the text each
 * memory kind keeps or how it is split. They also read PLUs, parameters and status back, and send
 * messages, shop data, speed keys, parameters, label files and delete requests. Some tests reach a
 * type-specific sender through senderScale and its read and delete methods. Failures are checked
 * by the ErrorNumber of Scale.ScaleException and by ResultCode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PelbeTec.Tests
{
    /// <summary>
    /// Types 2, 3 (ScaleCL5J), 7 (ScalePrimer5) and 8 (ScaleCL3_5D) against the clj stand-in.
    /// </summary>
    public class CljTests : ScaleTestBase
    {
        /// <summary>
        /// Repeats a ten-letter cycle, so any cut of the text shows by its last letters exactly
        /// where it was made; LongText(300) is a prefix of LongText(400).
        /// </summary>
        private static string LongText(int length)
        {
            return new string(Enumerable.Range(0, length).Select(i => "абвгдежзий"[i % 10]).ToArray());
        }

        [Fact]
        public void SendPluInStaticMemory()
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, 2);
            // A 400-character text is longer than type 2 keeps, so the frame below must hold only
            // its first 300 characters.
            SetPlu(scale, 1, 7, "Молоко", 1999, 100, LongText(400));
            scale.SendPlu();
            // Static memory keeps 300 characters of text, and the frame's length counts those.
            Assert.Equal("WL PLU dept=1 plu=7 name1=Молоко name2= price=1999 tare=100 msg=0 msg2=0 msg3=0 text=" + LongText(300),
                         Line(clj, "WL"));

            // Type 7 adds message numbers 2 and 3 and three length-prefixed texts before the text.
            scale.Type = 7;
            // After the type changes, Open runs again so the next SendPlu goes through the type 7
            // sender.
            scale.Open();
            scale.pluArtikul = "A-12";
            scale.pluRollNumber = "R7";
            scale.pluPartyNumber = "P99";
            scale.pluNumberMsg2 = 21;
            scale.pluNumberMsg3 = 22;
            scale.pluTextMessage = "Состав";
            // A nonzero fixed price replaces price 1999 in the frame and adds the word fixed.
            scale.pluFixedPrice = 2500;
            scale.SendPlu();
            Assert.Equal("WL PLU dept=1 plu=7 name1=Молоко name2= price=2500 fixed tare=100 msg=0 msg2=21 msg3=22 "
                         + "text=\\x04A-12\\x02R7\\x03P99Состав", Line(clj, "WL"));
            // Type 7 keeps 1050 characters.
            scale.pluTextMessage = LongText(1100);
            scale.SendPlu();
            Assert.StartsWith("WL PLU dept=1 plu=7 ", Line(clj, "WL"));
            // The three length-prefixed fields stay whole, and the cut to 1050 falls on the
            // message text after them.
            Assert.EndsWith("\\x03P99" + LongText(1050), Line(clj, "WL"));
        }

        [Theory]
        [InlineData(3)]
        [InlineData(8)]
        public void SendPluInDynamicMemorySplitsTheText(int type)
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, type);
            string text = LongText(1700);
            SetPlu(scale, 1, 7, "Молоко", 1999, 0, text);
            scale.SendPlu();
            // The first frame carries the first 450 characters of the 1700.
            Assert.EndsWith(" text=" + text.Substring(0, 450), Line(clj, "WL"));
            // The rest comes in parts of 600: characters 450 to 1049, then 1050 to 1649, and then
            // the last 50 from 1650. All parts share one key and are numbered from 2.
            Assert.Equal(new[]
            {
                "Wl PART key=1000007 part=2 text=" + text.Substring(450, 600),
                "Wl PART key=1000007 part=3 text=" + text.Substring(1050, 600),
                "Wl PART key=1000007 part=4 text=" + text.Substring(1650)
            }, Lines(clj, "Wl"));

            // A text that fits part 1 goes out in one frame.
            scale.pluTextMessage = text.Substring(0, 450);
            scale.SendPlu();
            // Lines gives every Wl frame recorded so far, so a count still at 3 means the second
            // send added no part frame.
            Assert.Equal(3, Lines(clj, "Wl").Count);
        }

        /// <summary>
        /// Reads a PLU back through ScaleCL5J.ReadPLUCL5J_Dynamic.
        /// </summary>
        private static (string name1, string name2, uint price, uint tare, uint itemCode, string message) ReadBack(Scale scale, uint dept, uint plu)
        {
            // The out arguments that ReadBack does not return are only there to satisfy the
            // signature of ReadPLUCL5J_Dynamic.
            uint type, groupCode, itemCode, fixedPrice, price, tare, datePack, timePack, dateLife, timeLife, msg,
                 label, barcode, dateCreate, textNumber, symbol, pcs, origin, bar2, fixedWeight;
            string name1, name2, logo, message;
            ((ScaleCL5J)scale.senderScale[3]).ReadPLUCL5J_Dynamic(dept, plu, out type, out name1, out name2, out logo,
                out groupCode, out itemCode, out fixedPrice, out price, out tare, out datePack, out timePack, out dateLife,
                out timeLife, out msg, out message, out label, out barcode, out dateCreate, out textNumber, out symbol,
                out pcs, out origin, out bar2, out fixedWeight);
            return (name1, name2, price, tare, itemCode, message);
        }

        [Fact]
        public void ReadPLUBackFromDynamicMemory()
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, 3);
            string text = LongText(1700);
            SetPlu(scale, 2, 15, "Сыр", 45000, 5, text);
            scale.pluName2 = "Российский";
            scale.pluItemCode = 77;
            scale.SendPlu();
            // The 1700-character text comes back whole, so the read joins part 1 and every later
            // part in order.
            Assert.Equal(("Сыр", "Российский", 45000u, 5u, 77u, text), ReadBack(scale, 2, 15));

            // A text of 451 characters has a part 2 of one character; with "s" that part's sum byte
            // is 0x0D, and the read still ends where the reply does.
            scale.pluTextMessage = text.Substring(0, 450) + "s";
            scale.SendPlu();
            Assert.Equal(scale.pluTextMessage, ReadBack(scale, 2, 15).message);
            // A second read of the same PLU has to give the same text, so the first read leaves
            // nothing behind that spoils the next one.
            Assert.Equal(scale.pluTextMessage, ReadBack(scale, 2, 15).message);
        }

        [Fact]
        public void FullPluMemoryGivesCode18WithoutRetries()
        {
            // This peer accepts the first PLU and answers the second with MEMORY FULL.
            var clj = StandIn("clj", 1250, 1);
            Scale scale = Open(clj, 2);
            SetPlu(scale, 1, 1, "Молоко", 1999, 0, "");
            scale.SendPlu();
            scale.pluNumber = 2;
            Stopwatch watch = Stopwatch.StartNew();
            // MEMORY FULL maps to code -18, and the exception and ResultCode agree.
            Assert.Equal(-18, Assert.Throws<Scale.ScaleException>(() => scale.SendPlu()).ErrorNumber);
            Assert.Equal(-18, scale.ResultCode);
            // Under 900 ms means no retries with one-second pauses ran. The single MEMORY FULL
            // line below shows that the frame was sent only once.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 900);
            Assert.Single(Lines(clj, "WL"), l => l.EndsWith("MEMORY FULL"));
        }

        [Fact]
        public void SendMsg()
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, 2);
            scale.pluNumberMsg = 5;
            scale.pluTextMessage = "Свежий хлеб";
            scale.SendMsg();
            Assert.Equal("WM MSG n=5 text=Свежий хлеб", Line(clj, "WM"));
        }

        [Theory]
        [InlineData(2)]
        [InlineData(7)]
        public void SendShopNameDateTimeAndSpeedkey(int type)
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, type);
            scale.SendShopName(1, "Магазин", "ул. Ленина 1", "555");
            scale.SendDateTime(2024, 3, 25, 14, 7, 9);
            // Each key is a read of the table, then the whole table written back.
            scale.SendSpeedkey(1, 0, 3, 7);
            scale.SendSpeedkey(1, 0, 5, 9);
            Assert.Equal("WS SHOP n=1 name1=Магазин tel=555 address=ул. Ленина 1", Line(clj, "WS"));
            Assert.Equal("WZ DATETIME date=25.3.24 time=14:7:9", Line(clj, "WZ"));
            // Both SendSpeedkey calls use table 1, type 0. The last WK frame holds key 3 from the
            // first call and key 5 from the second, so each write keeps the keys already in the
            // table.
            Assert.Equal("WK KEYS table=1 type=0 key3=7 key5=9", Line(clj, "WK"));
        }

        [Theory]
        [InlineData(2)]
        [InlineData(7)]
        public void SendSettingsLabelBarcodeWritesParameters(int type)
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, type);
            scale.SendSettingsLabelBarcode(9, 13, true, 40, 2, false);
            // One SendSettingsLabelBarcode call becomes six parameter writes in this order: 9 goes
            // to 726, 2 to 727, 13 to 728, and the flag set to true becomes 1 in 414 and 729.
            // Parameter 601 gets 320 for the 40 passed in.
            Assert.Equal(new[] { "WP PARAM n=414 value=1", "WP PARAM n=601 value=320", "WP PARAM n=726 value=9",
                                 "WP PARAM n=727 value=2", "WP PARAM n=728 value=13", "WP PARAM n=729 value=1" },
                         Lines(clj, "WP"));
        }

        [Fact]
        public void ReadCurrentStatus()
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, 2);
            SetPlu(scale, 3, 7, "Молоко", 1999, 100, "");
            scale.SendPlu();
            scale.ReadCurrentStatus();
            Assert.Equal(1.25m, Number(scale.statusWeight));
            Assert.Equal(19.99m, Number(scale.statusPrice));
            Assert.Equal(0.1m, Number(scale.statusWeightTare));
            Assert.True(scale.statusStable);
            Assert.Equal(3u, scale.statusDept);
            Assert.Equal(7u, scale.statusPlu);
        }

        [Fact]
        public void ParametersAreSetAndReadBack()
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, 2);
            scale.CL5000J_SetParam(601, 320);
            scale.CL5000J_SetParam(801, "Магазин у дома");
            scale.CL5000J_SetParamStr(802, "A text longer than twenty-two");
            Assert.Equal("320", scale.CL5000J_GetParam(601));
            Assert.Equal("Магазин у дома", scale.CL5000J_GetParam(801));
            // The string parameter comes back cut to its first 22 characters.
            Assert.Equal("A text longer than twe", scale.CL5000J_GetParam(802));
            Assert.Equal(0, scale.ResultCode);

            // A parameter the scale does not hold fails after the retries with code -10.
            Assert.Equal(-10, Assert.Throws<Scale.ScaleException>(() => scale.CL5000J_GetParam(555)).ErrorNumber);
            Assert.Equal(-10, scale.ResultCode);
        }

        [Fact]
        public void ReadStatus()
        {
            var clj = StandIn("clj", 2500);
            Scale scale = Open(clj, 3);
            SetPlu(scale, 4, 8, "Сыр", 40000, 0, "");
            scale.SendPlu();
            ScaleCL5J.StatusInfo status = scale.CL5000J_ReadStatus();
            // A weight of 2500 with three decimals is 2.5, and 2.5 × 40000 gives the total price
            // 100000 that is expected.
            Assert.Equal(2500u, status.weight);
            Assert.Equal(3, status.weightDecimalPoint);
            Assert.Equal(40000u, status.price);
            Assert.Equal(100000u, status.totalPrice);
            Assert.Equal(8u, status.plu);
            Assert.Equal(4u, status.dep);
            Assert.Equal(1, status.stableFlag);
        }

        [Fact]
        public void DeletePluRemovesOneRecord()
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, 3);
            SetPlu(scale, 1, 7, "Молоко", 1999, 0, "");
            scale.SendPlu();
            scale.pluNumber = 8;
            scale.SendPlu();
            // PLU 8 was sent as well, so after deleting PLU 7 the test can check that only one
            // record went away.
            scale.CL5000J_DeletePlu(1, 7);
            Assert.Equal("WL DELETE dept=1 plu=7", Line(clj, "WL DELETE"));
            // The scale refuses to delete it again, and types 3 and 7 both report that.
            Assert.Throws<ScaleCL5J.ScaleCL5JException>(() => ((ScaleCL5J)scale.senderScale[3]).DeletePlu(1, 7));
            Assert.Throws<ScalePrimer5.ScaleCL5JException>(() => ((ScalePrimer5)scale.senderScale[7]).DeletePlu(1, 7));
            Assert.Equal("Молоко", ReadBack(scale, 1, 8).name1);
            // Reading the deleted PLU fails with the sender's exception, not with
            // Scale.ScaleException.
            Assert.Throws<ScaleCL5J.ScaleCL5JException>(() => ReadBack(scale, 1, 7));
        }

        [Fact]
        public void SendTexts()
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, 2);
            scale.CL5000J_SendBarcode(3, 1, "2200000000001");
            scale.CL5000J_SendSaleMessage(2, "Скидка");
            scale.CL5000J_SendScrollMessage(4, "Добро пожаловать");
            scale.CL5000J_SendOrigin(5, "Россия");
            scale.CL5000J_SendPCS(6, "шт");
            Assert.Equal("WB BARCODE n=3 type=1 text=2200000000001", Line(clj, "WB"));
            Assert.Equal("WG SALE MESSAGE n=2 text=Скидка", Line(clj, "WG"));
            Assert.Equal("WH SCROLL MESSAGE n=4 text=Добро пожаловать", Line(clj, "WH"));
            Assert.Equal("WO ORIGIN n=5 text=Россия", Line(clj, "WO"));
            Assert.Equal("WY PCS n=6 text=шт", Line(clj, "WY"));
        }

        /// <summary>
        /// A frame as the scale takes it: 'W', letter, UInt32 0, ',', UInt16 length, ':', payload,
        /// ':', the sum from the code on, 0x0D.
        /// </summary>
        private static byte[] Frame(char letter, byte[] payload)
        {
            // The length goes out low byte first, so a 40-byte payload gives 40, 0, and 0x0102
            // would give 0x02, 0x01.
            byte[] head = new byte[] { (byte)'W', (byte)letter, 0, 0, 0, 0, (byte)',', (byte)payload.Length, (byte)(payload.Length >> 8), (byte)':' };
            byte[] body = head.Concat(payload).Concat(new byte[] { (byte)':' }).ToArray();
            byte sum = 0;
            // Skip(2) starts the sum at the first code byte. Byte addition wraps modulo 256, so
            // the sum is the low byte of the total.
            foreach (byte b in body.Skip(2))
                sum += b;
            // The sum byte and the closing 0x0D end the frame.
            return body.Concat(new byte[] { sum, 0x0D }).ToArray();
        }

        [Fact]
        public void SendLabelSendsEachCommandOfTheFile()
        {
            var clj = StandIn("clj");
            Scale scale = Open(clj, 2);
            string file = Path.GetTempFileName();
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
                {
                    // BinaryWriter writes the string with a length prefix and then two Int32
                    // values; a file whose first string does not match is the other-format case at
                    // the end.
                    writer.Write("PribeVanLabelFormatCL-J");
                    writer.Write(1);
                    writer.Write(2);
                    // Each command goes into the file as an Int32 byte count and then the frame
                    // bytes.
                    foreach (byte[] command in new[] { Frame('F', new byte[40]), Frame('P', new byte[] { 0x59, 2, 0, 0, 1, 0, 0, 0 }) })
                    {
                        writer.Write(command.Length);
                        writer.Write(command);
                    }
                }
                scale.CL5000J_SendLabel(file);
                Assert.Equal("WF FRAME code=0 length=40", Line(clj, "WF"));
                // The P payload starts 0x59, 0x02, which read low byte first is 601, then the
                // Int32 value 1.
                Assert.Equal("WP PARAM n=601 value=1", Line(clj, "WP"));

                // A file in another format fails at once with code -20.
                File.WriteAllText(file, "not a label");
                // Code -20 comes without any retry, because the file is checked before anything
                // reaches the scale.
                Assert.Equal(-20, Assert.Throws<Scale.ScaleException>(() => scale.CL5000J_SendLabel(file)).ErrorNumber);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
