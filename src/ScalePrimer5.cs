/*
 * Builds framed binary requests and exchanges them with a weighing and labelling device over a
 * caller-supplied Stream. The requests cover PLU records with long texts, messages, parameters,
 * speed-key tables, barcodes, shop names, date and time, and weight and price status. Each request
 * is assembled with BinaryWriter (little-endian) in this order: two command letters, a 32-bit
 * address, 0x2c, a 16-bit payload length, 0x3a, the payload, 0x3a, a one-byte checksum and 0x0d.
 * Write commands then wait for a 17-byte acknowledgement in CheckResult, and read commands parse
 * their reply directly from the same stream. Every exchange consumes its reply before returning,
 * so calls on one instance must run one at a time, after stream is set. Text is encoded in code
 * page 1251, one byte per character, and cut or zero-padded to fixed field widths.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace PelbeTec
{
    /// <summary>
    /// Hidden from COM. Most public methods send one or more requests on stream and consume the
    /// replies before returning, so an exception part way leaves any later packets unsent.
    /// </summary>
    [ComVisible(false)]
    public class ScalePrimer5 : SenderScaleData
    {
        /// <summary>
        /// Written as is by ClearPluAndMsgCL5J. It does not go through the checksum step the other
        /// builders use, so changing any byte means recomputing its trailing bytes by hand.
        /// </summary>
        private readonly byte[] commandClearMemory = new byte[] { 0x57, 0x4c, 0x00, 0x00, 0x00, 0x00, 0x2c, 0x06, 0x00, 0x3a, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x3a, 0xa6, 0x0d };

        /// <summary>
        /// Text fields are zero-padded to these byte widths, and their senders first cut the text
        /// to one less, so at least one zero byte always ends the field. For example, a PCS text
        /// holds up to 9 characters in 10 bytes.
        /// </summary>
        private const int sizePCSText = 10;
        private const int sizeOriginText = 32;
        /// <summary>
        /// Whole scroll record after the message number: 4 single bytes, the 80-byte text and 16
        /// zero bytes add up to 100.
        /// </summary>
        private const int sizeScrollMessage = 100;
        private const int sizeScrollMessageText = 80;
        private const int sizeSaleMessage = 30;
        private const int sizeBarcode = 31;

        /// <summary>
        /// Payload length the status reply must declare: 8 one-byte flags, five 32-bit values and a
        /// 16-bit department, 8 + 20 + 2 = 30.
        /// </summary>
        private const int sizeReadStatusData = 30;

        private const int paramNumberBeginStrValue = 801;
        private const int paramNumberEndStrValue = 805;

        /// <summary>
        /// Parameter numbers written by SendSettingsLabelBarcode, one SetParam call per number.
        /// </summary>
        private const int paramNumberGlobalLabelHasPriority = 414;
        private const int paramNumberLabelLength = 601;
        private const int paramNumberGlobalLabel = 726;
        private const int paramNumberTotalLabel = 727;
        private const int paramNumberGlobalBarcodeNumber = 728;
        private const int paramNumberInvertLabel = 729;

        /// <summary>
        /// String parameters take 23 bytes on the wire and carry at most 22 characters, so a zero
        /// byte always follows the text.
        /// </summary>
        private const int sizeParamStr = 23;

        /// <summary>
        /// Payload of a numeric parameter: 4 bytes of parameter number plus 4 bytes of value.
        /// GetParam treats any other reply length as a string parameter.
        /// </summary>
        private const int sizeSetParamUint = 8;

        /// <summary>
        /// A speed-key table holds 144 32-bit entries. With the 16-bit table number and the 16-bit
        /// type, the write payload is 4 × 144 + 4 = 580 bytes.
        /// </summary>
        private const int countSpeedkey = 144;
        private const int sizeKeyStructure = 4 * countSpeedkey + 4;

        private const int sizeShopName1 = 26;
        private const int sizeShopName3 = 20;
        private const int sizeShopName2 = 80;
        /// <summary>
        /// The shop record carries 26 + 80 + 20 = 126 bytes of text, written in the order name1,
        /// name3, name2.
        /// </summary>
        private const int sizeShopStructureLen = sizeShopName1 + sizeShopName2 + sizeShopName3;

        /// <summary>
        /// The direct message of a dynamic PLU is split at byte offsets 450, 1050, 1650 and 2100.
        /// These give part sizes of 450, 600, 600 and 450 bytes. The reads below use the offsets
        /// 1050 and 1650 as literals, so a change here must be matched there.
        /// </summary>
        private const int sizeDirectMessageDynamicPart1 = 450;
        private const int sizeDirectMessageDynamicPart2 = 600;
        private const int sizeDirectMessageDynamicPart3 = 600;
        private const int sizeDirectMessageDynamicPart4 = 450;

        /// <summary>
        /// Bytes in the fixed PLU record from the department through the text number. These are 7
        /// for key and type, 85 for names, then codes, price, tare, barcodes, dates and message
        /// numbers, 147 in all. Both PLU builders and the dynamic reader rely on this count.
        /// </summary>
        private const int sizePluStructure = 147;

        /// <summary>
        /// Used as a starting MemoryStream capacity by most builders, and as the count of zero
        /// filler bytes in a scroll message. The MemoryStream grows past it as needed.
        /// </summary>
        private const int sizeByteCommandAdd = 16;
        /// <summary>
        /// First byte of a success acknowledgement. Any other first byte makes CheckResult and
        /// SendLabel throw.
        /// </summary>
        private const int resultOk = 0x47;
        /// <summary>
        /// Every acknowledgement read by CheckResult, GetErrNumber and SendLabel has exactly this
        /// many bytes, and its last byte must be 0x0d.
        /// </summary>
        private const int resultLen = 17;

        /// <summary>
        /// Message text field of a 'W','M' packet. Longer text is cut, and shorter text is
        /// zero-padded to 400 bytes.
        /// </summary>
        private const int sizeIndirectMessage = 400;
        private const int sizeDirectMessageStaticMemory = 300;

        /// <summary>
        /// The checksum adds packet bytes from index 2, so the two command letters are left out.
        /// The sum is kept in a byte and wraps: a status request adds 0x2c + 0x3a + 0x3a = 160,
        /// giving 0xA0.
        /// </summary>
        private const int startAccChecksum = 2;

        /// <summary>
        /// Fixed widths of the two name fields and the logo field in the PLU record, 85 bytes
        /// together.
        /// </summary>
        private const int sizePluName1 = 40;
        private const int sizePluName2 = 40;
        private const int sizePluName3 = 5;

        private const int sizeAdditionalParams = 50;

        /// <summary>
        /// Chooses how SendPLU stores the text. False sends one packet with up to 1050 characters,
        /// and true splits the text across up to four packets.
        /// </summary>
        public bool DynamicMemory { get; set; }

        private int debug_iMin = 100;
        private int debug_iMax = 100;

        /// <summary>
        /// Set by SetAdditionalParams and written only by the non-dynamic PLU builder, each as a
        /// count byte followed by the text. The empty defaults produce three zero count bytes.
        /// </summary>
        protected string m_stArtikul = "";
        protected string m_stRollNumber = "";
        protected string m_stPartyNumber = "";

        /// <summary>
        /// Second and third message numbers of the non-dynamic PLU record. The dynamic builder
        /// writes zeros in their place.
        /// </summary>
        protected uint m_uiNumberMsg2 = 0;
        protected uint m_uiNumberMsg3 = 0;

        /// <summary>
        /// Raised for protocol failures: unexpected reply bytes, bad end symbols, rejected writes
        /// and acknowledgement timeouts. CreateException builds its message text.
        /// </summary>
        public class ScaleCL5JException : Exception
        {
            public ScaleCL5JException(string error)
                : base(error)
            {
            }

            public ScaleCL5JException(string error, System.Exception inner)
                : base(error, inner)
            {
            }
        }

        /// <summary>
        /// Filled field by field by UpdateCurrentState in the order of the status reply. Tare,
        /// weight and price are raw integers that the decimal-point fields scale.
        /// </summary>
        public struct StatusInfo
        {
            public byte loadFlag;
            public byte stableFlag;
            public byte tareFlag;
            public byte dualRange;
            public byte weightUnit;
            public byte weightDecimalPoint;
            public byte priceDecimalPoint;
            public byte reserved;
            public uint tare;
            public uint weight;
            public uint price;
            public uint totalPrice;
            public uint plu;
            public uint dep;
        }

        /// <summary>
        /// Holds the last status read and stays default until UpdateCurrentState reads one. If a
        /// read fails part way through the fields, the fields already assigned keep their new
        /// values.
        /// </summary>
        public StatusInfo Status;

        /// <summary>
        /// Transport for every request and reply. It must be set before any other call, and each
        /// reply is read from it right after its request is written.
        /// </summary>
        public Stream stream { get; set; }

        private LogDEBUG m_logDebug = null;

        public void PassDEBUG(LogDEBUG logDEBUG)
        {
            m_logDebug = logDEBUG;
        }

        /// <summary>
        /// Stores values that CreatePluDataCL5J reads later, so call this before SendPLU with
        /// DynamicMemory false for them to reach the record. Each string's length is written as a
        /// single byte.
        /// </summary>
        public void SetAdditionalParams(string stArtikul, string stRollNumber, string stPartyNumber,
                                        uint uiNumberMsg2, uint uiNumberMsg3)
        {
            m_stArtikul = stArtikul;
            m_stRollNumber = stRollNumber;
            m_stPartyNumber = stPartyNumber;

            m_uiNumberMsg2 = uiNumberMsg2;
            m_uiNumberMsg3 = uiNumberMsg3;
        }

        public void SetDiscountPrice(uint uiDiscountPrice)
        {
            //; Empty
        }
        public void SetIShidaFontAttrs(bool blDoTextLayout,
                                       int iNameFontSize, int iNameRows, int iNameCols,
                                       int iIngredFontSize, int iIngredRows, int iIngredCols)
        {
            //; Empty
        }

        /// <summary>
        /// pluStrLogo fills the 5-byte third name field of the PLU record in both layouts.
        /// </summary>
        public void SendPLU(uint pluDept, uint pluNumber, uint pluType,
            string pluName1, string pluName2, string pluStrLogo, uint pluGroupCode, uint pluItemCode,
            uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
            uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife, uint pluNumberMsg,
            string pluTextMessage, uint pluNumberLabel, uint pluNumberBarcode, uint pluDateCreate,
            uint pluTextNumber, uint pluSYmbol, uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2,
            uint pluExtFixedWeight, uint pluLP16logoNumber)
        {
            // With DynamicMemory set, the text is split into parts of 450, 600, 600 and 450
            // characters. Part 1 and then each non-empty part go out, each acknowledged in turn.
            if (!DynamicMemory)
            {
                SendPLUCL5J(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode,
                pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack,
                pluDateLife, pluTimeLife, pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate,
                pluTextNumber, pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight);
            }
            else
            {
                // Returns the slice of the text from start, at most size characters, or an empty
                // string when start is past the end. A 1200-character text gives parts of 450, 600
                // and 150 characters and an empty fourth part.
                Func<int, int, string> part = (start, size) => (start < pluTextMessage.Length) ?
                    pluTextMessage.Substring(start, Math.Min(size, pluTextMessage.Length - start)) : "";
                // Filled by the builder through out parameters, where an empty array marks a part
                // that has no text.
                byte[][] packets = new byte[4][];
                CreatePluDataCL5J_Dynamic(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode,
                pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife, pluNumberMsg,
                part(0, sizeDirectMessageDynamicPart1), part(sizeDirectMessageDynamicPart1, sizeDirectMessageDynamicPart2),
                part(1050, sizeDirectMessageDynamicPart3), part(1650, sizeDirectMessageDynamicPart4),
                pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber, pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2,
                pluExtFixedWeight, out packets[0], out packets[1], out packets[2], out packets[3]);
                // Parts go out in order 1 to 4, each acknowledged before the next, so a rejected
                // part throws and the later parts are not sent. Part 1 is always sent, even for
                // empty text.
                for (int i = 0; i < packets.Length; i++)
                {
                    if (packets[i].Length > 0)
                    {
                        stream.Write(packets[i], 0, packets[i].Length);
                        // The part number in the operation name tells which packet failed.
                        CheckResult("Send PLU Dynamic part" + (i + 1));
                    }
                }
            }
        }

        /// <summary>
        /// Only the message number and text are used; the other arguments are ignored.
        /// </summary>
        public void SendMSG(uint pluDept, uint pluNumber, uint pluType,
            string pluName1, string pluName2, string pluStrLogo, uint pluGroupCode,
            uint pluItemCode, uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
            uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife,
            uint pluNumberMsg, string pluTextMessage, uint pluNumberLabel,
            uint pluNumberBarcode, uint pluDateCreate, uint pluTextNumber,
            uint pluSYmbol, uint pluExtPCS, uint pluExtOrigin,
            uint pluExtBar2, uint pluExtFixedWeight, uint pluLP16logoNumber)
        {
            SendMSGCL5J(pluNumberMsg, pluTextMessage);
        }

        /// <summary>
        /// Sends the fixed clear command and requires a success acknowledgement, which CheckResult
        /// enforces.
        /// </summary>
        public void ClearPluAndMsg()
        {
            ClearPluAndMsgCL5J();
        }

        private void ClearPluAndMsgCL5J()
        {
            stream.Write(commandClearMemory, 0, commandClearMemory.Length);
            CheckResult("Clear all PLU");
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write throw
        /// CreateException(...). The model text appears in the message.
        /// </summary>
        public ScaleCL5JException CreateException(string model, string error)
        {
            return new ScaleCL5JException("PelbeTec error. Model " + model + ", error: " + error);
        }

        /// <summary>
        /// Builds the message packet, sends and flushes it, then waits for the 17-byte
        /// acknowledgement. A rejection or timeout throws from CheckResult.
        /// </summary>
        private void SendMSGCL5J(uint msgNumber,
            string msgText)
        {
            byte[] packet = CreateMsgDataCL5J(msgNumber, msgText);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
            CheckResult("Send MSG");
        }

        /// <summary>
        /// Single-packet PLU write used when DynamicMemory is false: build, send, flush, then
        /// require a success acknowledgement.
        /// </summary>
        private void SendPLUCL5J(uint pluDept, uint pluNumber, uint pluType,
                    string pluName1, string pluName2, string pluStrLogo, uint pluGroupCode, uint pluItemCode,
                    uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
                    uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife, uint pluNumberMsg,
                    string pluTextMessage, uint pluNumberLabel, uint pluNumberBarcode, uint pluDateCreate,
                    uint pluTextNumber, uint pluSYmbol, uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2,
                    uint pluExtFixedWeight)
        {
            byte[] packet = CreatePluDataCL5J(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode,
                pluItemCode, pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack,
                pluDateLife, pluTimeLife, pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate,
                pluTextNumber, pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
            CheckResult("Send PLU");
        }

        /// <summary>
        /// The payload is the 32-bit message number followed by the 400-byte text field, hence the
        /// length 4 + 400 = 404. The whole frame is 10 header bytes + 404 + 3 trailer bytes = 417.
        /// </summary>
        private byte[] CreateMsgDataCL5J(uint msgNumber, string msgText)
        {
            using (MemoryStream m = new MemoryStream(4 + sizeIndirectMessage))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'M');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)(4 + sizeIndirectMessage));
                bw.Write((byte)0x3a);
                bw.Write(msgNumber);
                AddStrToWriter(bw, msgText, sizeIndirectMessage, true);
                bw.Write((byte)0x3a);
                bw.Flush();
                // Snapshot of the frame up to the closing 0x3a. The checksum is computed over it,
                // then the checksum and 0x0d are appended to the same stream.
                byte[] packet = m.ToArray();
                byte csum = 0;
                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();
                return m.ToArray();
            }
        }

        /// <summary>
        /// Builds the full non-dynamic PLU frame. Values cast to UInt16 or byte keep only their low
        /// bits, so a department of 65537 goes out as 1. Multi-byte values are little-endian, as
        /// BinaryWriter writes them.
        /// </summary>
        private byte[] CreatePluDataCL5J(uint pluDept, uint pluNumber, uint pluType,
                    string pluName1, string pluName2, string pluName3, uint pluGroupCode, uint pluItemCode,
                    uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
                    uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife, uint pluNumberMsg,
                    string pluTextMessage, uint pluNumberLabel, uint pluNumberBarcode, uint pluDateCreate,
                    uint pluTextNumber, uint pluSYmbol, uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2,
                    uint pluExtFixedWeight)
        {
            // Lengths are counted in characters. Code page 1251 is single-byte, so they equal the
            // byte counts written below.
            int sizeArtikul = m_stArtikul.Length;
            int sizeRollNumber = m_stRollNumber.Length;
            int sizePartyNumber = m_stPartyNumber.Length;

            using (MemoryStream m = new MemoryStream(sizePluStructure + pluTextMessage.Length + sizeByteCommandAdd))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'L');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                // The length field counts the 147-byte fixed part, the message cut to 1050 as it is
                // written below, the three variable strings and their three length bytes.
                bw.Write((UInt16)(sizePluStructure + Math.Min(pluTextMessage.Length, 1050) + sizeArtikul + sizeRollNumber + sizePartyNumber + 3));
                bw.Write((byte)0x3a);
                bw.Write((UInt16)pluDept);
                bw.Write(pluNumber);
                bw.Write((byte)pluType);
                // Names are cut to 40, 40 and 5 characters and zero-padded, so each field keeps
                // its fixed width and the following fields stay at fixed offsets.
                AddStrToWriter(bw, pluName1, sizePluName1, true);
                AddStrToWriter(bw, pluName2, sizePluName2, true);
                AddStrToWriter(bw, pluName3, sizePluName3, true);

                bw.Write((UInt16)pluGroupCode);
                bw.Write((UInt16)pluNumberLabel);
                // The constant zero word and zero byte in this block sit at positions the dynamic
                // reader skips.
                bw.Write((UInt16)0);
                bw.Write((UInt16)pluExtOrigin);
                bw.Write((byte)0);
                bw.Write(pluExtFixedWeight);

                bw.Write(pluItemCode);
                bw.Write((UInt16)pluExtPCS);
                bw.Write((byte)pluSYmbol);

                // A nonzero pluFixedPrice wins: flag 1 followed by the fixed price. Otherwise flag
                // 0 is followed by pluPrice, so price 1500 with fixed price 0 sends 0 then 1500.
                if (pluFixedPrice == 0)
                {
                    bw.Write((byte)0);
                    bw.Write(pluPrice);
                }
                else
                {
                    bw.Write((byte)1);
                    bw.Write(pluFixedPrice);
                }
                bw.Write((UInt32)0x00);

                bw.Write(pluWeightTare);

                bw.Write((byte)0x00);

                bw.Write((UInt16)pluNumberBarcode);
                bw.Write((UInt16)pluExtBar2);

                bw.Write((UInt16)pluDateCreate);
                bw.Write((UInt16)pluDatePack);
                bw.Write((byte)pluTimePack);

                bw.Write(pluDateLife);
                bw.Write((byte)pluTimeLife);

                // Three message numbers; the second and third come from SetAdditionalParams.
                bw.Write((UInt16)pluNumberMsg);
                bw.Write((UInt16)m_uiNumberMsg2);
                bw.Write((UInt16)m_uiNumberMsg3);
                bw.Write((byte)pluTextNumber);

                // Each variable string is written unpadded after its one-byte count. The record
                // therefore grows by 3 plus the string lengths, which the length field above
                // includes.
                bw.Write((byte)sizeArtikul);
                AddStrToWriter(bw, m_stArtikul, sizeArtikul, false);

                bw.Write((byte)sizeRollNumber);
                AddStrToWriter(bw, m_stRollNumber, sizeRollNumber, false);

                bw.Write((byte)sizePartyNumber);
                AddStrToWriter(bw, m_stPartyNumber, sizePartyNumber, false);

                // In this single-packet form, text beyond 1050 characters is dropped, never sent
                // in a later packet.
                int iStrLen = pluTextMessage.Length;
                if (iStrLen > 1050)
                {
                    iStrLen = 1050;
                }

                AddStrToWriter(bw, pluTextMessage, iStrLen, false);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                return m.ToArray();
            }
        }

        /// <summary>
        /// Writes str in code page 1251, cut to len characters. With AddNull it then adds zero
        /// bytes up to len, so the field is exactly len bytes; without it, only the text is
        /// written. "ABC" with len 5 and AddNull writes 41 42 43 00 00. A null str throws at the
        /// length check.
        /// </summary>
        private void AddStrToWriter(BinaryWriter bw, string str, int len, bool AddNull)
        {
            if (str.Length > len)
            {
                str = str.Substring(0, len);
            }

            bw.Write(Encoding.GetEncoding(1251).GetBytes(str));

            if (AddNull && (str.Length < len))
            {
                for (int i = 0; i < (len - str.Length); i++)
                {
                    bw.Write((byte)0);
                }
            }
        }

        /// <summary>
        /// Builds up to four frames for one PLU: a 'W','L' record carrying part 1, then 'W','l'
        /// frames at addresses 0, 1 and 2 for parts 2, 3 and 4. The continuation frames identify
        /// the PLU by pluDept * 1000000 + pluNumber, so department 2, PLU 345 gives 2000345, the
        /// same key the dynamic readers send.
        /// </summary>
        private void CreatePluDataCL5J_Dynamic(uint pluDept, uint pluNumber, uint pluType,
                    string pluName1, string pluName2, string pluName3, uint pluGroupCode, uint pluItemCode,
                    uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
                    uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife, uint pluNumberMsg,
                    string msgPart1, string msgPart2, string msgPart3, string msgPart4, uint pluNumberLabel, uint pluNumberBarcode, uint pluDateCreate,
                    uint pluTextNumber, uint pluSYmbol, uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2,
                    uint pluExtFixedWeight, out byte[] bs1, out byte[] bs2, out byte[] bs3, out byte[] bs4)
        {

            using (MemoryStream m = new MemoryStream(sizePluStructure + msgPart1.Length + sizeByteCommandAdd))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'L');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                // The length field counts the 147-byte record, part 1, part 2 and one byte, but
                // this frame carries only the record, part 1 and one zero byte. Parts of 450 and
                // 600 give 1198.
                bw.Write((UInt16)(sizePluStructure + msgPart1.Length + msgPart2.Length + 1));
                bw.Write((byte)0x3a);
                bw.Write((UInt16)pluDept);
                bw.Write(pluNumber);
                bw.Write((byte)pluType);
                AddStrToWriter(bw, pluName1, sizePluName1, true);
                AddStrToWriter(bw, pluName2, sizePluName2, true);
                AddStrToWriter(bw, pluName3, sizePluName3, true);

                bw.Write((UInt16)pluGroupCode);
                bw.Write((UInt16)pluNumberLabel);
                bw.Write((UInt16)0);
                bw.Write((UInt16)pluExtOrigin);
                bw.Write((byte)0);
                bw.Write(pluExtFixedWeight);

                bw.Write(pluItemCode);
                bw.Write((UInt16)pluExtPCS);
                bw.Write((byte)pluSYmbol);

                if (pluFixedPrice == 0)
                {
                    bw.Write((byte)0);
                    bw.Write(pluPrice);
                }
                else
                {
                    bw.Write((byte)1);
                    bw.Write(pluFixedPrice);
                }
                bw.Write((UInt32)0x00);

                bw.Write(pluWeightTare);

                bw.Write((byte)0x00);

                bw.Write((UInt16)pluNumberBarcode);
                bw.Write((UInt16)pluExtBar2);

                bw.Write((UInt16)pluDateCreate);
                bw.Write((UInt16)pluDatePack);
                bw.Write((byte)pluTimePack);

                bw.Write(pluDateLife);
                bw.Write((byte)pluTimeLife);

                // Unlike the single-packet record, this one writes message numbers 2 and 3 as zero
                // and leaves out the three counted strings, so it ends at the text number.
                bw.Write((UInt16)pluNumberMsg);
                bw.Write((UInt16)0);
                bw.Write((UInt16)0);
                bw.Write((byte)pluTextNumber);
                // len is one more than the text length, so exactly one zero byte follows part 1.
                // An empty part 1 becomes a single zero byte.
                AddStrToWriter(bw, msgPart1, msgPart1.Length + 1, true);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                bs1 = m.ToArray();
            }

            // Parts 2 to 4 are built only when their text is non-empty. An empty array tells
            // SendPLU to skip that send.
            if (msgPart2.Length > 0)
            {
                using (MemoryStream m =
                                new MemoryStream(4 + msgPart2.Length + sizeByteCommandAdd))
                {
                    BinaryWriter bw = new BinaryWriter(m);
                    bw.Write((byte)'W');
                    bw.Write((byte)'l');
                    bw.Write((UInt32)0); // address
                    bw.Write((byte)0x2c); // command
                    // Continuation length fields are cumulative: 4 for the key, plus all parts so
                    // far, plus 1. Parts of 450 and 600 give 1055. The part readers subtract 4 and
                    // an offset of 450, 1050 or 1650 to find how many bytes to read.
                    bw.Write((UInt16)((4 + msgPart1.Length +
                                           msgPart2.Length + 1)));
                    bw.Write((byte)0x3a);
                    bw.Write(pluDept * 1000000 + pluNumber);
                    AddStrToWriter(bw, msgPart2, msgPart2.Length + 1, true);
                    bw.Write((byte)0x3a);
                    bw.Flush();

                    byte[] packet = m.ToArray();
                    byte csum = 0;

                    for (int i = startAccChecksum; i < packet.Length; i++)
                    {
                        csum += packet[i];
                    }
                    bw.Write(csum);
                    bw.Write((byte)0x0d);
                    bw.Flush();
                    bs2 = m.ToArray();
                }
            }
            else
            {
                bs2 = new byte[0];
            }

            if (msgPart3.Length > 0)
            {
                using (MemoryStream m = new MemoryStream(4 + msgPart3.Length + sizeByteCommandAdd))
                {
                    BinaryWriter bw = new BinaryWriter(m);
                    bw.Write((byte)'W');
                    bw.Write((byte)'l');
                    // Address 1 selects the third part; part 2 uses 0 and part 4 uses 2. The part
                    // readers send the same addresses.
                    bw.Write((UInt32)1); // address
                    bw.Write((byte)0x2c); // command
                    // Parts of 450, 600 and 150 give 4 + 450 + 600 + 150 + 1 = 1205.
                    bw.Write((UInt16)((4 + msgPart1.Length +
                                           msgPart2.Length + msgPart3.Length + 1)));
                    bw.Write((byte)0x3a);
                    bw.Write(pluDept * 1000000 + pluNumber);
                    AddStrToWriter(bw, msgPart3, msgPart3.Length + 1, true);
                    bw.Write((byte)0x3a);
                    bw.Flush();

                    byte[] packet = m.ToArray();
                    byte csum = 0;

                    for (int i = startAccChecksum; i < packet.Length; i++)
                    {
                        csum += packet[i];
                    }
                    bw.Write(csum);
                    bw.Write((byte)0x0d);
                    bw.Flush();
                    bs3 = m.ToArray();
                }
            }
            else
            {
                bs3 = new byte[0];
            }

            if (msgPart4.Length > 0)
            {
                using (MemoryStream m =
                                new MemoryStream(4 + msgPart4.Length + sizeByteCommandAdd))
                {
                    BinaryWriter bw = new BinaryWriter(m);
                    bw.Write((byte)'W');
                    bw.Write((byte)'l');
                    bw.Write((UInt32)2); // address
                    bw.Write((byte)0x2c); // command
                    // With all parts full (450, 600, 600 and 450) this reaches 2105.
                    bw.Write((UInt16)((4 + msgPart1.Length +
                                           msgPart2.Length + msgPart3.Length + msgPart4.Length + 1)));
                    bw.Write((byte)0x3a);
                    bw.Write(pluDept * 1000000 + pluNumber);
                    AddStrToWriter(bw, msgPart4, msgPart4.Length + 1, true);
                    bw.Write((byte)0x3a);
                    bw.Flush();

                    byte[] packet = m.ToArray();
                    byte csum = 0;

                    for (int i = startAccChecksum; i < packet.Length; i++)
                    {
                        csum += packet[i];
                    }
                    bw.Write(csum);
                    bw.Write((byte)0x0d);
                    bw.Flush();
                    bs4 = m.ToArray();
                }
            }
            else
            {
                bs4 = new byte[0];
            }
        }

        // Get Direct Message
        public string ReadPLUCL5J_Dynamic_Part2(uint DeptPLUNumber)
        {
            // Asks for the second text part of a PLU with an 'R','l' frame at address 0, keyed by
            // the combined department and PLU number. It returns the text with zero bytes removed.
            byte[] packet;

            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'R');
                bw.Write((byte)'l');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)4);
                bw.Write((byte)0x3a);
                bw.Write(DeptPLUNumber);
                bw.Write((byte)0x3a);
                bw.Flush();

                packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();
                packet = m.ToArray();
            }

            stream.Write(packet, 0, packet.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(stream);

            // A first byte other than 'W' marks an error reply. The header and key are still read
            // so that the error byte after them can go into the message.
            byte b = br.ReadByte();
            bool hasErr = false;
            if (b != (byte)'W')
            {
                hasErr = true;
            }

            // Skips the second command letter, the 4-byte address and the command byte.
            br.ReadBytes(6);

            UInt32 uiPacketLen = br.ReadUInt16();
            if (br.ReadByte() != 0x3a)
            {
                throw CreateException("CL5000J", "Fail read plu(1), Dyn. Part #2, PLU" + DeptPLUNumber);
            }
            if (br.ReadUInt32() != DeptPLUNumber)
            {
                throw CreateException("CL5000J", "Fail read plu(2), Dyn. Part #2, PLU" + DeptPLUNumber);
            }
            if (hasErr == true)
            {
                byte b1 = br.ReadByte();
                throw CreateException("CL5000J",
                                "Fail read plu(2) Err Number " + b1 + ", Dyn. Part #2, PLU" + DeptPLUNumber);
            }

            // Removes the 4-byte key from the length. In the writer's cumulative form, 1050 or
            // more means a full 600-byte part. Between 451 and 1049 the 450 bytes of part 1 are
            // subtracted, and 450 or less is read as is. Example: 705 − 4 = 701, and 701 − 450 =
            // 251, which is 250 characters plus the zero byte.
            uiPacketLen -= 4;
            if (uiPacketLen >= 1050)
            {
                uiPacketLen = sizeDirectMessageDynamicPart2;
            }
            else if (uiPacketLen > sizeDirectMessageDynamicPart1 && uiPacketLen < 1050)
            {
                uiPacketLen -= sizeDirectMessageDynamicPart1;
            }

            string pluTextMessage = Encoding.GetEncoding(1251).GetString(br.ReadBytes((int)uiPacketLen));

            // Reads the rest of the frame up to 0x0d; after a full 600-byte read this is the zero
            // byte, 0x3a, the checksum and 0x0d. A read failure, or a sixth byte that overflows
            // the 5-byte buffer inside the try, ends the scan without 0x0d and throws below.
            byte[] bCR = new byte[5];
            int iLen = 0;
            bool hasFinish = false;
            for (int i = 0; ; i += 1)
            {
                try
                {
                    bCR[iLen] = br.ReadByte();
                }
                catch
                {
                    break;
                }
                if (bCR[iLen] == 0x0d)
                {
                    hasFinish = true;
                    break;
                }
                iLen += 1;
            }

            if (!hasFinish)
            {
                throw CreateException("CL5000J", "Read PLU Part #2. Bad last symbol. PLU" + DeptPLUNumber);
            }

            // Strips the zero terminator and any padding zeros.
            pluTextMessage = pluTextMessage.Replace("\0", "");
            return pluTextMessage;
        }

        // Get Direct Message
        public string ReadPLUCL5J_Dynamic_Part3(uint DeptPLUNumber)
        {
            // Same exchange as part 2, but at address 1. Lengths of 1650 or more mean a full
            // 600-byte part, and between 1051 and 1649 the 1050 bytes of parts 1 and 2 are
            // subtracted, so 1205 − 4 − 1050 = 151.
            byte[] packet;

            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'R');
                bw.Write((byte)'l');
                bw.Write((UInt32)1); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)4);
                bw.Write((byte)0x3a);
                bw.Write(DeptPLUNumber);
                bw.Write((byte)0x3a);
                bw.Flush();

                packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();
                packet = m.ToArray();
            }

            stream.Write(packet, 0, packet.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(stream);

            byte b = br.ReadByte();
            bool hasErr = false;
            if (b != (byte)'W')
            {
                hasErr = true;
            }

            br.ReadBytes(6);

            UInt32 uiPacketLen = br.ReadUInt16();
            if (br.ReadByte() != 0x3a)
            {
                throw CreateException("CL5000J", "Fail read plu(I), Dyn. Part#3, PLU" + DeptPLUNumber);
            }
            if (br.ReadUInt32() != DeptPLUNumber)
            {
                throw CreateException("CL5000J", "Fail read plu(II), Dyn. Part#3, PLU" + DeptPLUNumber);
            }
            if (hasErr == true)
            {
                byte b1 = br.ReadByte();
                throw CreateException("CL5000J",
                                "Fail read plu(W) Err Number " + b1 + ", Dyn. Part #3, PLU" + DeptPLUNumber);
            }

            uiPacketLen -= 4;
            // A full third part gives 1655 − 4 = 1651, so 600 bytes are read and the zero byte is
            // left for the end scan.
            if (uiPacketLen >= 1650)
            {
                uiPacketLen = sizeDirectMessageDynamicPart3;
            }
            else if (uiPacketLen > 1050 && uiPacketLen < 1650)
            {
                uiPacketLen -= 1050;
            }

            string pluTextMessage = Encoding.GetEncoding(1251).GetString(br.ReadBytes((int)uiPacketLen));

            byte[] bCR = new byte[5];
            int iLen = 0;
            bool hasFinish = false;
            for (int i = 0; ; i += 1)
            {
                try
                {
                    bCR[iLen] = br.ReadByte();
                }
                catch
                {
                    break;
                }
                if (bCR[iLen] == 0x0d)
                {
                    hasFinish = true;
                    break;
                }
                iLen += 1;
            }

            if (!hasFinish)
            {
                throw CreateException("CL5000J", "Read PLU Part #3. Bad last symbol. , Dyn. Part #3, PLU" + DeptPLUNumber);
            }

            pluTextMessage = pluTextMessage.Replace("\0", "");
            return pluTextMessage;
        }

        // Get Direct Message
        public string ReadPLUCL5J_Dynamic_Part4(uint DeptPLUNumber)
        {

            // Same exchange at address 2. Here there is no cap: the part size is the length minus
            // 4 minus 1650, so 2105 − 4 − 1650 = 451, which is 450 characters plus the zero byte.
            byte[] packet;

            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'R');
                bw.Write((byte)'l');
                bw.Write((UInt32)2); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)4);
                bw.Write((byte)0x3a);
                bw.Write(DeptPLUNumber);
                bw.Write((byte)0x3a);
                bw.Flush();

                packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();
                packet = m.ToArray();
            }

            stream.Write(packet, 0, packet.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(stream);

            byte b = br.ReadByte();
            bool hasErr = false;
            if (b != (byte)'W')
            {
                hasErr = true;
            }

            br.ReadBytes(6);

            UInt32 uiPacketLen = br.ReadUInt16();
            if (br.ReadByte() != 0x3a)
            {
                throw CreateException("CL5000J", "Fail read plu(I). Dyn. Part #4, PLU" + DeptPLUNumber);
            }
            if (br.ReadUInt32() != DeptPLUNumber)
            {
                throw CreateException("CL5000J", "Fail read plu(II). Dyn. Part #4, PLU" + DeptPLUNumber);
            }
            if (hasErr == true)
            {
                byte b1 = br.ReadByte();
                throw CreateException("CL5000J", "Fail read plu(W) Err Number " + b1 + ", Dyn. Part #4, PLU" + DeptPLUNumber);
            }

            uiPacketLen -= 4;
            uiPacketLen -= 1650;

            string pluTextMessage = Encoding.GetEncoding(1251).GetString(br.ReadBytes((int)uiPacketLen));

            byte[] bCR = new byte[5];
            int iLen = 0;
            bool hasFinish = false;
            for (int i = 0; ; i += 1)
            {
                try
                {
                    bCR[iLen] = br.ReadByte();
                }
                catch
                {
                    break;
                }
                if (bCR[iLen] == 0x0d)
                {
                    hasFinish = true;
                    break;
                }
                iLen += 1;
            }

            if (!hasFinish)
            {
                throw CreateException("CL5000J", "Read plu, bad last symbol. Dyn. Part #4, PLU" + DeptPLUNumber);
            }

            pluTextMessage = pluTextMessage.Replace("\0", "");
            return pluTextMessage;
        }

        /// <summary>
        /// Reads a PLU stored in split form. One 'R','L' request keyed by pluDept * 1000000 +
        /// pluNumber returns the 147-byte record and part 1. If the length shows more text, parts 2
        /// to 4 are fetched with separate requests and appended in order. pluDept and pluNumber are
        /// by-value, so the values read back into them stay local.
        /// </summary>
        public void ReadPLUCL5J_Dynamic(uint pluDept, uint pluNumber,
                   out uint pluType,
                   out string pluName1, out string pluName2, out string pluStrLogo, out uint pluGroupCode, out uint pluItemCode,
                   out uint pluFixedPrice, out uint pluPrice, out uint pluWeightTare,
                   out uint pluDatePack, out uint pluTimePack, out uint pluDateLife, out uint pluTimeLife, out uint pluNumberMsg,
                   out string pluTextMessage, out uint pluNumberLabel, out uint pluNumberBarcode, out uint pluDateCreate,
                   out uint pluTextNumber, out uint pluSYmbol, out uint pluExtPCS, out uint pluExtOrigin, out uint pluExtBar2,
                   out uint pluExtFixedWeight)
        {
            uint uiTempPLU = pluDept * 1000000 + pluNumber;

            string str = "";
            string MsgPart2 = "";
            string MsgPart3 = "";
            string MsgPart4 = "";

            byte[] packet;

            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'R');
                bw.Write((byte)'L');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)4);
                bw.Write((byte)0x3a);
                bw.Write(uiTempPLU);
                bw.Write((byte)0x3a);
                bw.Flush();

                packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();
                packet = m.ToArray();
            }

            stream.Write(packet, 0, packet.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(stream);

            // Unlike the part readers, a non-'W' first byte throws at once, without reading
            // further.
            if (br.ReadByte() != (byte)'W')
            {
                throw CreateException("CL5000J", "Fail read plu(0)");
            }
            br.ReadBytes(6);

            uint uiPacketLen = br.ReadUInt16();
            if (br.ReadByte() != 0x3a)
            {
                throw CreateException("CL5000J", "Fail read plu(1)");
            }
            // The reply must repeat the combined key before the record; any other key throws.
            if (br.ReadUInt32() != uiTempPLU)
            {
                throw CreateException("CL5000J", "Fail read plu(2)");
            }
            pluDept = br.ReadUInt16();
            pluNumber = br.ReadUInt32();
            pluType = br.ReadByte();
            // Name fields are cut at their first zero character. The logo field keeps its padding
            // here and is cleaned by the Replace calls at the end.
            pluName1 = Encoding.GetEncoding(1251).GetString(br.ReadBytes(sizePluName1));

            str = "";
            for (int i = 0; i < pluName1.Length; i++)
            {
                if (pluName1[i] == 0)
                {
                    break;
                }
                else
                {
                    str += pluName1[i];
                }
            }
            pluName1 = str;
            pluName2 = Encoding.GetEncoding(1251).GetString(br.ReadBytes(sizePluName2));

            str = "";
            for (int i = 0; i < pluName2.Length; i++)
            {
                if (pluName2[i] == 0)
                {
                    break;
                }
                else
                {
                    str += pluName2[i];
                }
            }
            pluName2 = str;

            pluStrLogo = Encoding.GetEncoding(1251).GetString(br.ReadBytes(sizePluName3));

            pluGroupCode = br.ReadUInt16();
            pluNumberLabel = br.ReadUInt16();

            // The skipped word and byte line up with the constant zeros the writers put in the
            // record.
            br.ReadUInt16();
            pluExtOrigin = br.ReadUInt16();

            br.ReadByte();
            pluExtFixedWeight = br.ReadUInt32();

            pluItemCode = br.ReadUInt32();
            pluExtPCS = br.ReadUInt16();
            pluSYmbol = br.ReadByte();

            // Price flag: 0 means pluPrice follows, anything else means a fixed price. The other
            // output is set to 0.
            if (br.ReadByte() == 0)
            {
                pluPrice = br.ReadUInt32();
                pluFixedPrice = 0;
            }
            else
            {
                pluFixedPrice = br.ReadUInt32();
                pluPrice = 0;
            }
            br.ReadUInt32();
            pluWeightTare = br.ReadUInt32();

            br.ReadByte();

            pluNumberBarcode = br.ReadUInt16();
            pluExtBar2 = br.ReadUInt16();

            pluDateCreate = br.ReadUInt16();
            pluDatePack = br.ReadUInt16();
            pluTimePack = br.ReadByte();

            pluDateLife = br.ReadUInt32();
            pluTimeLife = br.ReadByte();

            pluNumberMsg = br.ReadUInt16();
            // Message numbers 2 and 3 are read past and not returned.
            br.ReadUInt16();
            br.ReadUInt16();

            pluTextNumber = br.ReadByte();

            // Text bytes left after the 4-byte key and the 147-byte record. Up to 450, they are
            // all part 1 and are read at once. Above 450, part 1 is a full 450 bytes followed by
            // its zero byte.
            uint iStrLen = uiPacketLen - (sizePluStructure + 4);
            bool hasPart2 = false;

            if (iStrLen > 0)
            {
                if (iStrLen <= sizeDirectMessageDynamicPart1)
                {
                    pluTextMessage = Encoding.GetEncoding(1251).GetString(br.ReadBytes((int)iStrLen));
                }
                else
                {
                    pluTextMessage = Encoding.GetEncoding(1251).GetString(
                                    br.ReadBytes(sizeDirectMessageDynamicPart1));
                    // After a full part 1, the next byte must be its zero terminator.
                    if (br.ReadByte() != 0)
                    {
                        throw CreateException("CL5000J", "Read plu part1, bad MSG last symbol");
                    }
                    if (iStrLen > (sizeDirectMessageDynamicPart1 + 1))
                    {
                        hasPart2 = true;
                    }
                }
            }
            else
            {
                pluTextMessage = "";
            }

            // Closing 0x3a, checksum and 0x0d of the part 1 frame, of which only the last byte is
            // checked. They must be consumed before any part request so the next reply is read
            // from its start.
            byte[] bAdditional = br.ReadBytes(3);
            if (bAdditional[2] != 0x0d)
            {
                throw CreateException("CL5000J", "Read plu part1, bad last symbol");
            }

            // Further parts are read when the text count passes 451, 1051 and 1651. A count of
            // 1201 reads parts 2 and 3 but not part 4.
            if (hasPart2)
            {
                MsgPart2 = ReadPLUCL5J_Dynamic_Part2(uiTempPLU);
                if (iStrLen > (1050 + 1))
                {
                    MsgPart3 = ReadPLUCL5J_Dynamic_Part3(uiTempPLU);
                }
                if (iStrLen > (1650 + 1))
                {
                    MsgPart4 = ReadPLUCL5J_Dynamic_Part4(uiTempPLU);
                }
                pluTextMessage = pluTextMessage + MsgPart2 + MsgPart3 + MsgPart4;
            }

            // Removes zero bytes left by padding, and by short part 1 reads whose count includes
            // the terminator.
            pluName1 = pluName1.Replace("\0", "");
            pluName2 = pluName2.Replace("\0", "");
            pluTextMessage = pluTextMessage.Replace("\0", "");
            pluStrLogo = pluStrLogo.Replace("\0", "");
        }


        /// <summary>
        /// Reads a 17-byte acknowledgement and returns, without throwing, the matching exception. A
        /// missing 0x0d end byte gives a bad-end error, error byte 'Y' or 'X' at index 13 gives out
        /// of memory, and anything else gives a general error carrying that byte's value.
        /// </summary>
        private Exception GetErrNumber(string message)
        {
            BinaryReader br = new BinaryReader(stream);
            // At end of stream ReadBytes can return fewer than 17 bytes, and the indexing below
            // then throws.
            byte[] packet = br.ReadBytes(resultLen);

            byte errNumber = packet[13];
            if (packet[resultLen - 1] != 0x0d)
            {
                return CreateException("CL5000J", "Error " + message + " on scale. Bad end symbol. ");
            }

            if (errNumber == 'Y' || errNumber == 'X')
            {
                return new Scale.ScaleOutOfMemoryException();
            }

            return CreateException("CL5000J", "Error " + message + " on scale. Bad result. Err number = " + errNumber);
        }

        /// <summary>
        /// Waits for the 17-byte acknowledgement of a write and throws unless its first byte is
        /// resultOk. An attempt restarts from the first byte whenever a read throws, and once 800
        /// ms have passed since the first attempt, the next attempt throws instead.
        /// </summary>
        private void CheckResult(string message)
        {
            byte[] packet = new byte[resultLen];
            int iLen = 0;
            DateTime globalStartTime = DateTime.Now;
            bool hasFinish = false;
            do
            {
                // Checked only before each attempt, so the limit bounds how long restarts
                // continue, not how long one blocking read takes.
                if ((DateTime.Now - globalStartTime).TotalMilliseconds >= 800)
                {
                    throw CreateException("CL5000J", "No Receive Answer Package.");
                }
                // A new attempt overwrites the buffer from index 0, so bytes read before a failing
                // read are not kept.
                iLen = 0;
                for (int i = 0; i < resultLen; i += 1)
                {
                    try
                    {
                        // Stream.ReadByte returns -1 at end of stream, and in the default
                        // unchecked context the cast turns that into 255 without an exception.
                        // Only a read that throws, such as a timeout, cuts an attempt short.
                        packet[iLen] = (byte)stream.ReadByte();
                        iLen += 1;
                    }
                    catch
                    {
                        break;
                    }
                    if (iLen == resultLen)
                    {
                        hasFinish = true;
                    }
                }
            }
            while (!hasFinish);

            if (hasFinish)
            {
                // Checks run in this order: out of memory first ('Y' or 'X' at index 14), then the
                // 0x0d end byte, then a general rejection that names the operation.
                if (packet[0] != resultOk)
                {
                    if (packet[14] == (byte)'Y' || packet[14] == (byte)'X')
                    {
                        throw new Scale.ScaleOutOfMemoryException();
                    }
                    if (packet[resultLen - 1] != 0x0d)
                    {
                        throw CreateException("CL5000J", "Bad End Symbol into Package.");
                    }
                    // Any other non-'G' reply is a rejection of the write.
                    throw CreateException("CL5000J", "Error " + message + " on scale. Bad result.");
                }
            }
            else
            {
                throw CreateException("CL5000J", "No Receive Answer Package.");
            }
        }


        /// <summary>
        /// Builds a 'W','Z' frame whose 6-byte payload is year, month, day, hour, minute and
        /// second, one byte each. The year keeps only its last two digits, so 123 becomes 23, and
        /// the other values keep their low 8 bits.
        /// </summary>
        private byte[] createDateTimePacketCL5J(uint year, uint month, uint day, uint hour, uint min, uint sec)
        {
            year = year % 100;
            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd + 6))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'Z');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)6);
                bw.Write((byte)0x3a);
                bw.Write((byte)year);
                bw.Write((byte)month);
                bw.Write((byte)day);
                bw.Write((byte)hour);
                bw.Write((byte)min);
                bw.Write((byte)sec);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                return m.ToArray();
            }
        }

        public void SendDateTime(uint year, uint month, uint day, uint hour, uint min, uint sec)
        {
            // Values go through the byte narrowing of createDateTimePacketCL5J before sending, and
            // a rejection throws from CheckResult.
            byte[] packet = createDateTimePacketCL5J(year, month, day, hour, min, sec);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
            CheckResult("Send DATE,TIME");
        }

        /// <summary>
        /// Payload order is the 4-byte shop number, the 26-byte first name, the 20-byte third
        /// field, then the 80-byte second field, which differs from the parameter order.
        /// </summary>
        private byte[] createShopNamePacketCL5J(uint shopNumber, string name1, string name2orAddress, string name3telnumber)
        {
            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd + sizeShopStructureLen))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'S');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                // The shop number's 4 bytes count too.
                bw.Write((UInt16)(sizeShopStructureLen + 4));
                bw.Write((byte)0x3a);
                bw.Write(shopNumber);
                AddStrToWriter(bw, name1, sizeShopName1, true);
                AddStrToWriter(bw, name3telnumber, sizeShopName3, true);
                AddStrToWriter(bw, name2orAddress, sizeShopName2, true);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                return m.ToArray();
            }
        }

        public void SendShopName(uint shopNumber, string name1, string name2orAddress, string name3telnumber)
        {
            // Sends the shop record and waits for the acknowledgement.
            byte[] packet = createShopNamePacketCL5J(shopNumber, name1, name2orAddress, name3telnumber);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
            CheckResult("Send DATE,TIME");
        }

        /// <summary>
        /// Builds the 'R','K' request for one speed-key table, identified by its 16-bit number and
        /// 16-bit type.
        /// </summary>
        private byte[] createSpeedkeyPacketCL5J(uint SpeedkeyNumber, uint SpeedkeyType)
        {
            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd + 4 + 4 * countSpeedkey))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'R');
                bw.Write((byte)'K');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)4);
                bw.Write((byte)0x3a);
                bw.Write((UInt16)SpeedkeyNumber);
                bw.Write((UInt16)SpeedkeyType);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                return m.ToArray();
            }
        }

        /// <summary>
        /// Changes one key in a speed-key table by read-modify-write. It fetches all 144 entries,
        /// replaces entry keyNumber − 1 with pluNumber, and writes the whole table back with
        /// 'W','K', so the other 143 entries are sent back exactly as read.
        /// </summary>
        public void SendSpeedkey(uint SpeedkeyNumber, uint SpeedkeyType, uint keyNumber, uint pluNumber)
        {
            byte[] packet = createSpeedkeyPacketCL5J(SpeedkeyNumber, SpeedkeyType);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();

            // Cleared first, though a successful read overwrites all 144 entries.
            UInt32[] speedkey = new UInt32[countSpeedkey];

            for (int i = 0; i < countSpeedkey; i++)
            {
                speedkey[i] = 0;
            }

            BinaryReader br = new BinaryReader(stream);
            byte b = br.ReadByte();
            if (b == (byte)'W')
            {
                // Skips the rest of the reply header (9 bytes) plus the repeated table number and
                // type (4 bytes).
                br.ReadBytes(13);
                for (int i = 0; i < speedkey.Length; i += 1)
                {
                    speedkey[i] = br.ReadUInt32();
                }
                // Closing 0x3a, checksum and 0x0d, read but not checked.
                br.ReadBytes(3);
            }
            else
            {
                // A non-'W' reply is the fixed 17-byte acknowledgement shape. The first byte has
                // already been read; nothing is written back, so the other keys stay.
                br.ReadBytes(resultLen - 1);
                throw CreateException("CL5000J", "Fail read speedkey table #" + SpeedkeyNumber);
            }

            // keyNumber is 1-based, so only 1 to 144 are valid. A 0 or anything above 144 throws
            // IndexOutOfRangeException here, before the table is written.
            speedkey[keyNumber - 1] = pluNumber;

            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd + 4 + 4 * countSpeedkey))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'K');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                // 580 bytes: table number, type and the 144 entries.
                bw.Write((UInt16)(sizeKeyStructure));
                bw.Write((byte)0x3a);
                bw.Write((UInt16)SpeedkeyNumber);
                bw.Write((UInt16)SpeedkeyType);
                for (int i = 0; i < countSpeedkey; i += 1)
                {
                    bw.Write(speedkey[i]);
                }
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet1 = m.ToArray();
                byte csum = 0;

                // The checksum runs over packet1, the frame so far, and packet is then reused to
                // hold the completed frame for sending.
                for (int i = startAccChecksum; i < packet1.Length; i++)
                {
                    csum += packet1[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                packet = m.ToArray();
            }

            stream.Write(packet, 0, packet.Length);
            stream.Flush();
            CheckResult("Send speedkey");
        }

        /// <summary>
        /// Sets six label and barcode parameters in a fixed order, each one acknowledged, so a
        /// rejected one stops the rest. Label length is sent as millimetres times 8, so 40 becomes
        /// 320. CLLabelInvert true sends 0, and false sends 1.
        /// </summary>
        public void SendSettingsLabelBarcode(uint GlobalLabel, uint GlobalBarcode, bool CLGlobalLabelHasPriority,
                            uint CLLabelLengthInMM, uint CLTotalLabel, bool CLLabelInvert)
        {
            SetParam(paramNumberGlobalLabelHasPriority, (CLGlobalLabelHasPriority ? (uint)1 : (uint)0));
            SetParam(paramNumberLabelLength, CLLabelLengthInMM * 8);
            SetParam(paramNumberGlobalLabel, GlobalLabel);
            SetParam(paramNumberTotalLabel, CLTotalLabel);
            SetParam(paramNumberGlobalBarcodeNumber, GlobalBarcode);
            SetParam(paramNumberInvertLabel, (uint)(CLLabelInvert ? 0 : 1));
        }

        /// <summary>
        /// Numeric form: a null strValue and len 0 select the 8-byte payload in the general
        /// builder.
        /// </summary>
        private byte[] createSetParamCL5J(uint paramNumber, uint Value)
        {
            return createSetParamCL5J(paramNumber, Value, null, 0);
        }

        /// <summary>
        /// String form: the text field is always 23 bytes, whatever the string's length.
        /// </summary>
        private byte[] createSetParamCL5J(uint paramNumber, string Value)
        {
            return createSetParamCL5J(paramNumber, 0, Value, sizeParamStr);
        }

        /// <summary>
        /// Builds a 'W','P' frame. A numeric value gives the parameter number plus a 4-byte value,
        /// length 8. A string is cut to len − 1 characters and zero-padded to len, giving length 4
        /// + len, which is 27 for the 23-byte field. The null test comes first, so len − 1 is never
        /// computed for the numeric form, where len is 0.
        /// </summary>
        private byte[] createSetParamCL5J(uint paramNumber, uint Value, string strValue, uint len)
        {
            if ((strValue != null) && (strValue.Length > (len - 1)))
            {
                strValue = strValue.Substring(0, (int)(len - 1));
            }

            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd + (int)len))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'P');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                if (strValue == null)
                {
                    bw.Write((UInt16)sizeSetParamUint);
                }
                else
                {
                    bw.Write((UInt16)(4 + len));
                }

                bw.Write((byte)0x3a);
                bw.Write(paramNumber);
                if (strValue == null)
                {
                    bw.Write(Value);
                }
                else
                {
                    AddStrToWriter(bw, strValue, (int)len, true);
                }
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                return m.ToArray();
            }
        }

        /// <summary>
        /// Writes a numeric parameter and requires a success acknowledgement.
        /// </summary>
        public void SetParam(uint paramNumber, uint Value)
        {
            byte[] packet = createSetParamCL5J(paramNumber, Value);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
            CheckResult("Send PARAM #" + paramNumber);
        }

        public void SetParam(uint paramNumber, string Value)
        {
            byte[] packet = createSetParamCL5J(paramNumber, Value);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
            CheckResult("Send PARAM #" + paramNumber);
        }

        /// <summary>
        /// 'R','P' request whose payload is the 4-byte parameter number.
        /// </summary>
        private byte[] createGetParamCL5J(uint paramNumber)
        {
            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'R');
                bw.Write((byte)'P');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)4);
                bw.Write((byte)0x3a);
                bw.Write(paramNumber);
                bw.Write((byte)0x3a);

                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                return m.ToArray();
            }
        }

        /// <summary>
        /// Reads one parameter. A reply length of 8 gives a boxed uint; any other length gives a
        /// string decoded up to its first zero byte. A string field without any zero byte leaves
        /// the result null.
        /// </summary>
        public object GetParam(uint paramNumber)
        {
            byte[] packet = createGetParamCL5J(paramNumber);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(stream);

            if (br.ReadByte() != (byte)'W')
            {
                throw CreateException("CL5000J", "Fail read param");
            }

            br.ReadBytes(6);

            UInt16 len = br.ReadUInt16();
            bool isString = (len != sizeSetParamUint);

            // Skips the 0x3a and the repeated parameter number, after which the value takes length
            // − 4 bytes.
            br.ReadByte();
            br.ReadUInt32();

            object obj = null;
            if (isString)
            {
                byte[] val = br.ReadBytes(len - 4);
                for (int i = 0; i < val.Length; i += 1)
                {
                    if (val[i] == 0)
                    {
                        obj = Encoding.GetEncoding(1251).GetString(val, 0, i);
                        break;
                    }
                }
            }
            else
            {
                obj = br.ReadUInt32();
            }

            // Closing 0x3a, checksum and 0x0d, read but not checked.
            br.ReadBytes(3);
            return obj;
        }

        /// <summary>
        /// 'R','N' status request with an empty payload, so the whole frame is 13 bytes.
        /// </summary>
        private byte[] createUpdateCurrentStateCL5J()
        {
            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'R');
                bw.Write((byte)'N');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)0);
                bw.Write((byte)0x3a);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                return m.ToArray();
            }
        }

        /// <summary>
        /// Requests the status record and copies it into Status. The reply must start with 'W' and
        /// declare a 30-byte payload; otherwise it throws before any Status field changes.
        /// </summary>
        public void UpdateCurrentState()
        {
            byte[] packet = createUpdateCurrentStateCL5J();
            stream.Write(packet, 0, packet.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(stream);
            if (br.ReadByte() != (byte)'W')
            {
                throw CreateException("CL5000J", "Fail read status");
            }
            br.ReadBytes(6);

            UInt16 len = br.ReadUInt16();
            if (len != sizeReadStatusData)
            {
                throw CreateException("CL5000J", "Fail read status(len)");
            }
            // Skips the 0x3a before the payload.
            br.ReadByte();

            Status.loadFlag = br.ReadByte();
            Status.stableFlag = br.ReadByte();
            Status.tareFlag = br.ReadByte();
            Status.dualRange = br.ReadByte();
            Status.weightUnit = br.ReadByte();
            Status.weightDecimalPoint = br.ReadByte();
            Status.priceDecimalPoint = br.ReadByte();
            Status.reserved = br.ReadByte();
            Status.tare = br.ReadUInt32();
            Status.weight = br.ReadUInt32();
            Status.price = br.ReadUInt32();
            Status.totalPrice = br.ReadUInt32();
            Status.plu = br.ReadUInt32();
            // The department is only 16 bits in the reply, though it is stored as uint.
            Status.dep = br.ReadUInt16();
            br.ReadBytes(3);
        }

        /// <summary>
        /// Scales a raw integer by 10 to the power decimalPoint in decimal arithmetic, so 1234 with
        /// 3 gives 1.234. The text uses the current culture's decimal separator.
        /// </summary>
        private string floatToString(uint value, uint decimalPoint)
        {
            decimal weight = value;
            weight = weight / (decimal)Math.Pow(10, decimalPoint);
            string result = weight.ToString();
            return result;
        }

        /// <summary>
        /// Refreshes Status first, so each call is one exchange. Tare is scaled with the weight
        /// decimal point, and stable means stableFlag equals exactly 1.
        /// </summary>
        public void ReadCurrentStatus(out string statusWeight, out string statusPrice, out string statusWeightTare,
                                        out bool statusStable, out uint statusDept, out uint statusPlu)
        {
            UpdateCurrentState();

            statusWeight = floatToString(Status.weight, Status.weightDecimalPoint);
            statusPrice = floatToString(Status.price, Status.priceDecimalPoint);
            statusWeightTare = floatToString(Status.tare, Status.weightDecimalPoint);
            statusStable = Status.stableFlag == 1;
            statusDept = Status.dep;
            statusPlu = Status.plu;
        }

        /// <summary>
        /// Barcode text is cut to 30 characters and padded to 31 bytes. The payload is number (4),
        /// type (1) and text (31), so its length is 36.
        /// </summary>
        public void SendBarcode(uint barcodeNumber, uint barcodeType, string Value)
        {
            if (Value.Length > (sizeBarcode - 1))
            {
                Value = Value.Substring(0, (sizeBarcode - 1));
            }

            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd + sizeBarcode + 5))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'B');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)(5 + sizeBarcode));
                bw.Write((byte)0x3a);
                bw.Write(barcodeNumber);
                bw.Write((byte)barcodeType);
                AddStrToWriter(bw, Value, sizeBarcode, true);

                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();
                packet = m.ToArray();

                stream.Write(packet, 0, packet.Length);
                stream.Flush();

                CheckResult("Send BARCODE #" + barcodeNumber);
            }
        }

        /// <summary>
        /// Sale message text is cut to 29 characters and padded to 30 bytes after the 4-byte
        /// number, so its length is 34. The second header byte is written from resultOk's value.
        /// </summary>
        public void SendSaleMessage(uint saleMessageNumber, string Value)
        {
            if (Value.Length > (sizeSaleMessage - 1))
            {
                Value = Value.Substring(0, (sizeSaleMessage - 1));
            }

            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd + sizeSaleMessage + 4))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)resultOk);
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)(4 + sizeSaleMessage));
                bw.Write((byte)0x3a);
                bw.Write(saleMessageNumber);
                AddStrToWriter(bw, Value, sizeSaleMessage, true);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();
                packet = m.ToArray();

                stream.Write(packet, 0, packet.Length);
                stream.Flush();

                CheckResult("Send SALE MESSAGE #" + saleMessageNumber);
            }
        }

        /// <summary>
        /// Scroll message payload: the number, four single bytes 0, 0, 1, 0, the 80-byte text of at
        /// most 79 characters, and 16 zero bytes, which together make the 100-byte record.
        /// </summary>
        public void SendScrollMessage(uint scrollMessageNumber, string Value)
        {
            if (Value.Length > (sizeScrollMessageText - 1))
            {
                Value = Value.Substring(0, (sizeScrollMessageText - 1));
            }

            using (MemoryStream m = new MemoryStream(sizeByteCommandAdd + sizeScrollMessage))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'H');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)(4 + sizeScrollMessage));
                bw.Write((byte)0x3a);
                bw.Write(scrollMessageNumber);
                bw.Write((byte)0);
                bw.Write((byte)0);
                bw.Write((byte)1);
                bw.Write((byte)0);
                AddStrToWriter(bw, Value, sizeScrollMessageText, true);
                for (int i = 0; i < sizeByteCommandAdd; i++)
                {
                    bw.Write((byte)0);
                }
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();
                packet = m.ToArray();

                stream.Write(packet, 0, packet.Length);
                stream.Flush();

                CheckResult("Send SCROLL MESSAGE #" + scrollMessageNumber);
            }
        }

        /// <summary>
        /// Origin text: at most 31 characters in a 32-byte field after the 4-byte number, so its
        /// length is 36.
        /// </summary>
        public void SendOrigin(uint originNumber, string Value)
        {
            if ((Value.Length > sizeOriginText - 1))
            {
                Value = Value.Substring(0, sizeOriginText - 1);
            }

            using (MemoryStream m = new MemoryStream(sizeOriginText + sizeByteCommandAdd + 4))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'O');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)(4 + sizeOriginText));
                bw.Write((byte)0x3a);
                bw.Write(originNumber);
                AddStrToWriter(bw, Value, sizeOriginText, true);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();
                packet = m.ToArray();

                stream.Write(packet, 0, packet.Length);
                stream.Flush();

                CheckResult("Send Origin #" + originNumber);
            }
        }

        /// <summary>
        /// Replays a prepared label file. The file holds a signature string, an Int32 version that
        /// must be 1, an Int32 packet count and, for each packet, an Int32 length and its bytes.
        /// Packets are sent unchanged, and each must be answered by a 17-byte reply that starts
        /// with resultOk and ends with 0x0d before the next is sent.
        /// </summary>
        public void SendLabel(string filename)
        {
            List<byte[]> packets;
            BinaryReader binReader;
            string signature;
            int iVersion, iCountPackets;

            try
            {
                using (FileStream file = File.OpenRead(filename))
                {
                    binReader = new BinaryReader(file);

                    // ReadString expects a length-prefixed string, as BinaryWriter.Write(string)
                    // produces.
                    signature = binReader.ReadString();
                    if (signature != "PribeVanLabelFormatCL-J")
                    {
                        throw new FileLoadException("Format file is bad.");
                    }
                    iVersion = binReader.ReadInt32();
                    if (iVersion == 1)
                    {
                        iCountPackets = binReader.ReadInt32();
                        packets = new List<byte[]>();
                        for (int i = 0; i < iCountPackets; i++)
                        {
                            int len = binReader.ReadInt32();
                            packets.Add(binReader.ReadBytes(len));
                        }
                    }
                    else
                    {
                        throw new FileLoadException("Version file is bad.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while loading, a short file included, surfaces as FileLoadException
                // carrying the original message. Nothing has been sent at this point.
                throw new FileLoadException(e.Message);
            }

            byte[] resultPacket = new byte[resultLen];
            foreach (byte[] packet in packets)
            {
                stream.Write(packet, 0, packet.Length);
                // Reads the reply one byte at a time. A read that throws is retried until 10
                // seconds have passed for that byte, and then the exception is rethrown.
                for (int i = 0; i < resultPacket.Length; i++)
                {
                    resultPacket[i] = 0;
                    DateTime globalStartTime = DateTime.Now;
                    while (true)
                    {
                        try
                        {
                            stream.Read(resultPacket, i, 1);
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (DateTime.Now.Subtract(globalStartTime).TotalMilliseconds > 10000)
                            {
                                throw ex;
                            }
                        }
                    }
                }
                if ((resultPacket[resultPacket.Length - 1] != 0x0d) || (resultPacket[0] != resultOk))
                {
                    throw new Exception("Bad result.");
                }
            }
        }

        /// <summary>
        /// PCS text: at most 9 characters in a 10-byte field after the 4-byte number, so its length
        /// is 14. The MemoryStream capacity is only a starting size.
        /// </summary>
        private byte[] createPCSPacketCL5J(uint pcsNumber, string Value)
        {
            if ((Value.Length > (sizePCSText - 1)))
            {
                Value = Value.Substring(0, (sizePCSText - 1));
            }

            using (MemoryStream m = new MemoryStream(sizeShopName1))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'Y');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)(4 + sizePCSText));
                bw.Write((byte)0x3a);
                bw.Write(pcsNumber);
                AddStrToWriter(bw, Value, sizePCSText, true);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                return m.ToArray();
            }
        }

        public void SendPCS(uint pcsNumber, string Value)
        {
            byte[] packet = createPCSPacketCL5J(pcsNumber, Value);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();

            // A rejection throws from CheckResult with the PCS number in its message.
            CheckResult("Send Group #" + pcsNumber);
        }

        /// <summary>
        /// The delete request reuses the 'W','L' letters of the PLU write but carries only the
        /// 6-byte key: a 16-bit department and a 32-bit PLU number.
        /// </summary>
        private byte[] createDeletePluPacketCL5J(uint deptNumber, uint pluNumber)
        {
            using (MemoryStream m = new MemoryStream(sizeShopName1))
            {
                BinaryWriter bw = new BinaryWriter(m);
                bw.Write((byte)'W');
                bw.Write((byte)'L');
                bw.Write((UInt32)0); // address
                bw.Write((byte)0x2c); // command
                bw.Write((UInt16)6);
                bw.Write((byte)0x3a);
                bw.Write((UInt16)deptNumber);
                bw.Write(pluNumber);
                bw.Write((byte)0x3a);
                bw.Flush();

                byte[] packet = m.ToArray();
                byte csum = 0;

                for (int i = startAccChecksum; i < packet.Length; i++)
                {
                    csum += packet[i];
                }
                bw.Write(csum);
                bw.Write((byte)0x0d);
                bw.Flush();

                return m.ToArray();
            }
        }

        /// <summary>
        /// Sends the delete request and requires a success acknowledgement.
        /// </summary>
        public void DeletePlu(uint deptNumber, uint pluNumber)
        {
            byte[] packet = createDeletePluPacketCL5J(deptNumber, pluNumber);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();

            CheckResult("Delete plu #" + deptNumber + ":" + pluNumber);
        }
    }
}
