/*
 * Talks to a label-printing scale over the caller-set Stream, building binary command frames in
 * memory and reading fixed-layout replies. Each frame is a command letter pair, a UInt32 index,
 * ',', a UInt16 payload length, ':', the payload, ':', an additive checksum and 0x0D, with
 * multi-byte fields little-endian as BinaryWriter writes them. Write commands then call
 * CheckResult, which reads the 17-byte acknowledgement and throws on rejection; read commands
 * parse their reply in place. PLU text goes out in one frame, or with DynamicMemory in up to four,
 * and ReadPLUCL5J_Dynamic reassembles it. Requests and replies share one stream, so each call must
 * finish before the next begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.IO;
using System.Windows;

namespace PelbeTec
{
    /// <summary>
    /// Holds no state beyond the stream, the DynamicMemory switch and the last Status reading.
    /// Every public Send, Read, Get or Delete call is one or more request/reply exchanges on that
    /// stream, and failures surface as ScaleCL5JException from CreateException, or as
    /// Scale.ScaleOutOfMemoryException when the scale reports 'Y' or 'X'.
    /// </summary>
    [ComVisible(false)]
    public class ScaleCL5J : SenderScaleData
    {
        /// <summary>
        /// Exception type for every protocol failure in this class; CreateException builds it with
        /// a "PelbeTec error. Model ..., error: ..." message, and the inner-exception constructor
        /// is available for wrapping.
        /// </summary>
        public class ScaleCL5JException : Exception
        {
            public ScaleCL5JException(string error)
                : base(error)
            {
            }

            public ScaleCL5JException(string error, Exception inner)
                : base(error, inner)
            {
            }
        }

        /// <summary>
        /// Written to the stream as is by ClearPluAndMsgCL5J, with no frame built around it and no
        /// checksum computed at run time, so any change must keep its own framing and checksum
        /// consistent by hand.
        /// </summary>
        private readonly byte[] commandClearMemory =
            new byte[] {0x57, 0x4C, 0x00, 0x00, 0x00, 0x00, 0x2C, 0x06, 0x00, 0x3A, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x3A, 0xA6, 0x0D};

        /// <summary>
        /// Byte widths of fixed text fields. The Send* methods cut the text to one less than the
        /// width so at least one NUL follows it, e.g. a 15-character PCS text becomes 9 characters
        /// plus one NUL in the 10-byte field.
        /// </summary>
        private const int sizePCSText = 10;
        private const int sizeOriginText = 32;
        private const int sizeScrollMessage = 100;
        private const int sizeScrollMessageText = 80;
        private const int sizeSaleMessage = 30;
        private const int sizeBarcode = 31;
        private const int sizeReadStatusData = 30;

        private const int paramNumberBeginStrValue = 801;
        private const int paramNumberEndStrValue = 805;
        private const int paramNumberGlobalLabelHasPriority = 414;
        private const int paramNumberLabelLength = 601;
        private const int paramNumberGlobalLabel = 726;
        private const int paramNumberTotalLabel = 727;
        private const int paramNumberGlobalBarcodeNumber = 728;
        private const int paramNumberInvertLabel = 729;

        /// <summary>
        /// Width of a string parameter field in SetParam; text is cut to 22 characters so the
        /// 23-byte field always ends in a NUL, and the frame length becomes 4 + 23 = 27.
        /// </summary>
        private const int sizeParamStr = 23;
        /// <summary>
        /// Payload length of a numeric parameter: 4 bytes of parameter number plus 4 bytes of
        /// value. GetParam also uses it in reverse, treating any other reply length as a string
        /// value.
        /// </summary>
        private const int sizeSetParamUint = 8;

        /// <summary>
        /// Number of UInt32 PLU entries in one speedkey table; SendSpeedkey reads and rewrites all
        /// of them together.
        /// </summary>
        private const int countSpeedkey = 144;
        /// <summary>
        /// Speedkey payload: 2 bytes table number, 2 bytes type and 144 × 4 = 576 bytes of PLU
        /// numbers, giving 580.
        /// </summary>
        private const int sizeKeyStructure = 580;

        private const int sizeShopName1 = 26;
        private const int sizeShopName3 = 20;
        private const int sizeShopName2 = 80;
        /// <summary>
        /// Shop payload: 4 bytes shop number + 26 + 20 + 80 bytes of text fields = 130, matching
        /// the length SendShopName writes.
        /// </summary>
        private const int sizeShopStructureLen = 130;

        private int debug_iMin = 100;
        private int debug_iMax = 100;
        /// <summary>
        /// Text slice sizes for the dynamic PLU write and read: 450 in the first frame, then 600,
        /// 600 and 450, so at most 2100 characters are carried and cumulative limits are 450, 1050,
        /// 1650 and 2100.
        /// </summary>
        private const int sizeDirectMessageDynamicPart1 = 450;
        private const int sizeDirectMessageDynamicPart2 = 600;
        private const int sizeDirectMessageDynamicPart3 = 600;
        private const int sizeDirectMessageDynamicPart4 = 450;
        /// <summary>
        /// Fixed PLU payload after ':' and before the message text: 2 dept + 4 number + 1 type + 85
        /// name bytes + 55 bytes of codes, prices, tare, dates and message fields = 147.
        /// </summary>
        private const int sizePluStructure = 151 - 4;
        /// <summary>
        /// Extra capacity for the frame header and trailer when sizing a MemoryStream; the stream
        /// grows if the guess is short. SendScrollMessage also writes this many zero bytes into its
        /// payload.
        /// </summary>
        private const int sizeByteCommandAdd = 16;
        /// <summary>
        /// First byte of an accepted acknowledgement ('G'); CheckResult and SendLabel treat any
        /// other first byte as a rejection.
        /// </summary>
        private const int resultOk = 0x47;
        /// <summary>
        /// Every acknowledgement is read as 17 bytes. Index 16 (resultLen - 1) must be the closing
        /// 0x0D.
        /// </summary>
        private const int resultLen = 17;
        /// <summary>
        /// Width of the NUL-padded text field in a 'W','M' message frame; the frame length is 4 +
        /// 400 = 404.
        /// </summary>
        private const int sizeIndirectMessage = 400;
        /// <summary>
        /// Upper bound on the PLU message text in the single-frame write; longer text is cut, and
        /// the text is written without padding.
        /// </summary>
        private const int sizeDirectMessageStaticMemory = 300;
        /// <summary>
        /// The checksum starts at byte 2, so the two command letters are left out and everything
        /// from the index through the closing ':' is summed.
        /// </summary>
        private const int startAccChecksum = 2;
        private const int sizePluName1 = 40;
        private const int sizePluName2 = 40;
        private const int sizePluName3 = 5;
        /// <summary>
        /// Chooses the PLU write path in SendPLU: false sends one 'W','L' frame with up to 300 text
        /// characters, true splits up to 2100 characters over 'W','L' and 'W','l' frames.
        /// </summary>
        public bool DynamicMemory { get; set; }

        private LogDEBUG m_logDebug;

        /// <summary>
        /// Only stores the reference in m_logDebug; nothing else in the class reads it.
        /// </summary>
        public void PassDEBUG(LogDEBUG logDEBUG)
        {
            m_logDebug = logDEBUG;
        }

        /// <summary>
        /// Must be set before any command. Every write and every reply read goes through it, and
        /// the readers wrap it in a BinaryReader per call without disposing it, so the caller keeps
        /// ownership.
        /// </summary>
        public Stream stream { get; set; }

        public void SetAdditionalParams(string stArtikul, string stRollNumber, string stPartyNumber, uint uiNumberMsg2, uint uiNumberMsg3)
        {
        }

        public void SetDiscountPrice(uint uiDiscountPrice)
        {
        }

        public void SetIShidaFontAttrs(bool blDoTextLayout, int iNameFontSize, int iNameRows, int iNameCols, int iIngredFontSize, int iIngredRows,
            int iIngredCols)
        {
        }

        /// <summary>
        /// Forwards to the single-frame or the split-frame PLU writer depending on DynamicMemory.
        /// pluStrLogo travels in the 5-byte third name field; both paths end with CheckResult, so a
        /// return means every frame sent was acknowledged with 'G'.
        /// </summary>
        public void SendPLU(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2,
                            string pluStrLogo, uint pluGroupCode, uint pluItemCode,
                            uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
                            uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife,
                            uint pluNumberMsg, string pluTextMessage,
                            uint pluNumberLabel, uint pluNumberBarcode,
                            uint pluDateCreate, uint pluTextNumber, uint pluSYmbol,
                            uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2, uint pluExtFixedWeight, uint pluLP16logoNumber)
        {
            if (!DynamicMemory)
            {
                this.SendPLUCL5J(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode, pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife, pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber, pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight);
            }
            else
            {
                this.SendPLUCL5J_Dynamic(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode, pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife, pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber, pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight);
            }
        }

        /// <summary>
        /// Sends pluNumberMsg with pluTextMessage as a separate message record through SendMSGCL5J;
        /// the PLU fields in the signature do not reach the frame.
        /// </summary>
        public void SendMSG(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2,
                            string pluStrLogo, uint pluGroupCode, uint pluItemCode,
                            uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
                            uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife,
                            uint pluNumberMsg, string pluTextMessage,
                            uint pluNumberLabel, uint pluNumberBarcode,
                            uint pluDateCreate, uint pluTextNumber, uint pluSYmbol,
                            uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2, uint pluExtFixedWeight, uint pluLP16logoNumber)
        {
            SendMSGCL5J(pluNumberMsg, pluTextMessage);
        }

        public void ClearPluAndMsg()
        {
            ClearPluAndMsgCL5J();
        }
        
        /// <summary>
        /// Sends the prebuilt clear command and waits for the acknowledgement; CheckResult throws
        /// if the scale answers with anything but 'G'.
        /// </summary>
        private void ClearPluAndMsgCL5J()
        {
            stream.Write(commandClearMemory, 0, commandClearMemory.Length);
            CheckResult("Clear all PLU");
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write "throw
        /// CreateException(...)" and the stack trace starts at the caller.
        /// </summary>
        public  ScaleCL5JException CreateException(string model, string error)
        {
            return new ScaleCL5JException("PelbeTec error. Model " + model + ", error: " + error);
        }

        /// <summary>
        /// Builds the message frame, writes and flushes it, then blocks in CheckResult for the
        /// 17-byte reply before returning.
        /// </summary>
        private void SendMSGCL5J(uint msgNumber, string msgText)
        {
            
            byte[] commandBuffer = CreateMsgDataCL5J(msgNumber, msgText);
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Send MSG");
        }

        /// <summary>
        /// Single-frame PLU write: build with CreatePluDataCL5J, write, flush, then CheckResult. A
        /// message text longer than 300 characters is cut silently during building.
        /// </summary>
        private void SendPLUCL5J(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2, 
                            string pluName3, uint pluGroupCode, uint pluItemCode,
                            uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
                            uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife,
                            uint pluNumberMsg, string pluTextMessage,
                            uint pluNumberLabel, uint pluNumberBarcode,
                            uint pluDateCreate, uint pluTextNumber, uint pluSYmbol,
                            uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2, uint pluExtFixedWeight)
        {
            byte[] commandBuffer = this.CreatePluDataCL5J(pluDept, pluNumber, pluType, pluName1, pluName2, pluName3, pluGroupCode, pluItemCode, pluFixedPrice, pluPrice, pluWeightTare, pluDatePack,
                                                     pluTimePack, pluDateLife, pluTimeLife, pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber,
                                                     pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight);
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Send PLU");
        }
        
        /// <summary>
        /// Builds a 'W','M' frame: 10 header bytes, 4-byte message number, the text NUL-padded or
        /// cut to 400 bytes, then ':', checksum and 0x0D, 417 bytes in all.
        /// </summary>
        private byte[] CreateMsgDataCL5J(uint msgNumber, string msgText)
        {
            using (MemoryStream stream = new MemoryStream(404))
            {
                BinaryWriter sw = new BinaryWriter(stream);
                sw.Write((byte) 'W');
                sw.Write((byte) 'M');    // команда
                sw.Write((UInt32) 0);    // заводской индекс, для клиента не важен
                sw.Write((byte) ',');    // формат передачи

                // Matches the payload: 4 bytes of message number plus the 400-byte text field.
                sw.Write((UInt16) 404);    // длинна пакета
                sw.Write((byte) ':');    // Разделитель
                sw.Write(msgNumber);
                AddStrToWriter(sw, msgText, sizeIndirectMessage, true);

                sw.Write((byte) ':');
                sw.Flush();
                byte[] tempBytes = stream.ToArray();
                // Byte addition wraps modulo 256 in the default unchecked context, e.g. bytes
                // summing to 0x1F3 give 0xF3. The sum covers the closing ':' because it is written
                // before ToArray.
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                // Checksum and 0x0D are appended after the snapshot, so they are not part of the
                // sum; the second ToArray returns the complete frame.
                sw.Write(crc);
                sw.Write((byte) 0x0D);
                sw.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Builds one 'W','L' frame for a PLU: 147 fixed payload bytes in the order the scale
        /// expects, then the unpadded message text, then ':', checksum and 0x0D. uint arguments
        /// written through (UInt16) or (byte) casts keep only their low bytes, e.g. a group code of
        /// 65537 is sent as 1.
        /// </summary>
        private byte[] CreatePluDataCL5J(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2,
                            string pluName3, uint pluGroupCode, uint pluItemCode,
                            uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
                            uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife,
                            uint pluNumberMsg, string pluTextMessage,
                            uint pluNumberLabel, uint pluNumberBarcode,
                            uint pluDateCreate, uint pluTextNumber, uint pluSYmbol,
                            uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2, uint pluExtFixedWeight)
        {
            // Initial capacity only; with text over 300 characters it is larger than needed, and
            // the MemoryStream grows if it is short.
            using (MemoryStream stream = new MemoryStream(sizePluStructure + pluTextMessage.Length + sizeByteCommandAdd))
            {
                BinaryWriter sw = new BinaryWriter(stream);
                sw.Write((byte)'W');
                sw.Write((byte)'L'); //кодкоманды 4c4
                sw.Write((UInt32)0); //Общий код
                sw.Write((byte)','); // Формат команды
                // Length = 147 + text length, the text cut to 300 as it is written below. The text
                // is not padded, so the length grows with the text.
                sw.Write((UInt16)(sizePluStructure + Math.Min(pluTextMessage.Length, sizeDirectMessageStaticMemory))); //длина пакета, следующих 2 байта
                sw.Write((byte)':'); //Разделитель ":".
                sw.Write((UInt16)pluDept); //Отдел(4296)
                sw.Write(pluNumber); // номер плу(плу) 0 -107
                sw.Write((byte)pluType); //Тип PLU уп/неуп
                AddStrToWriter(sw, pluName1, sizePluName1, true);//Название ПЛУ 1
                AddStrToWriter(sw, pluName2, sizePluName2, true);//Название ПЛУ 2
                AddStrToWriter(sw, pluName3, sizePluName3, true);//Название ПЛУ 3
                sw.Write((UInt16)pluGroupCode); // код группы 1-50
                sw.Write((UInt16)pluNumberLabel);//Номер внутренний этикетки
                sw.Write((UInt16)0); // неизвестно
                sw.Write((UInt16)pluExtOrigin);//перевод в hex ExtOrigin-дадим 7, будет 2000-код страны 0000 0000 0000 0111(5в16чн=5,в дв=101)
                sw.Write((byte)0); // неизвестно
                sw.Write(pluExtFixedWeight); //ExtFixedWeight дадим ноль 
                sw.Write(pluItemCode); // код товара PLU код товара
                sw.Write((UInt16)pluExtPCS); // Отдел номер для ПЕРЕД(может нов отдел номер передачи сообщения)
                sw.Write((byte) pluSYmbol);
                // A zero fixed price means price type 0 with pluPrice sent; any non-zero fixed
                // price sends type 1 and pluFixedPrice, and pluPrice is dropped.
                // ReadPLUCL5J_Dynamic reverses this by the type byte.
                if (pluFixedPrice == 0)
                {
                    sw.Write((byte) 0);  // Тип цены/неопред
                    sw.Write(pluPrice);  //  заранее определенная цена.аналогично pluPrice(цена с кодом)
                }
                else
                {
                    sw.Write((byte) 0x01);  // Тип цены/фиксированная
                    sw.Write(pluFixedPrice); //фиксированная цена
                }
//ниже начало новых полей
                sw.Write((UInt32) 00000000); // неизвестно?
                sw.Write(pluWeightTare); // весовая тара0000 03e8-16ч-1000ц(0013 8800.16ч-20 000.ц
                sw.Write((byte) 0); // кол-во знаков после десят. точки тары
                sw.Write((UInt16) pluNumberBarcode); // номер штрихкода
                sw.Write((UInt16) pluExtBar2);// pluExtBar2() дадим ноль?
                sw.Write((UInt16) pluDateCreate);// дата создания ДД.ММ
                sw.Write((UInt16) pluDatePack);// дата упаковыкиДД.ММ
                sw.Write((byte) pluTimePack);// время упаковки (часы) по Гринвичу
                sw.Write(pluDateLife); // заменил на 32 из-18 288 000 в файле не влезало.Срок годности(дни)
                sw.Write((byte) pluTimeLife);// срок годности (часы)
                sw.Write((UInt16) pluNumberMsg); // номер пер. сообщ. ПЛУ шлем
                sw.Write((UInt16) 0); // неизвестно
                sw.Write((UInt16) 0); // неизвестно
                sw.Write((byte)pluTextNumber); // номер текста на весах(перед ничего не передаем)
                // No NUL padding here, so the frame length follows the text; the length field
                // above uses the same 300-character cap, so the two stay equal.
                AddStrToWriter(sw,pluTextMessage, sizeDirectMessageStaticMemory, false);
//конец новых полей         
                
                sw.Write((byte)':');
                sw.Flush();
                // Same checksum as every other frame: bytes from index 2 through the closing ':'
                // added modulo 256.
                byte[] tempBytes = stream.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                sw.Write(crc);
                sw.Write((byte)0x0D);
                sw.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Writes str as code page 1251 bytes, cut to len characters; with AddNull it pads with
        /// NULs up to len. Example: "abc", len 5, AddNull true writes 61 62 63 00 00. Text of
        /// exactly len characters gets no terminator, and passing len = str.Length + 1 writes the
        /// text plus exactly one NUL. A null str throws on Length.
        /// </summary>
        private void AddStrToWriter(BinaryWriter bw, string str, int len, bool AddNull)
        {
            if (str.Length > len)
            {
                str = str.Substring(0, len);
            }
            // Code page 1251 is a single-byte encoding, so the byte count equals the character
            // count and the length fields computed from string lengths stay correct.
            bw.Write(System.Text.Encoding.GetEncoding(1251).GetBytes(str));
            // Padding depends on the cut length, so after cutting a 50-character string to 40 no
            // padding is written.
            if (AddNull && str.Length < len)
            {
                for (int i = 0; i < (len - str.Length); i++)
                {
                    bw.Write((byte)0);
                }
            }
        }

        /// <summary>
        /// create pluCommandCL-J with dynamic memory
        /// </summary>
        private void CreatePluDataCL5J_Dynamic(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2,
                    string pluName3, uint pluGroupCode, uint pluItemCode,
                    uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
                    uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife,
                    uint pluNumberMsg, string msgPart1, string msgPart2, string msgPart3, string msgPart4, 
                    uint pluNumberLabel, uint pluNumberBarcode,
                    uint pluDateCreate, uint pluTextNumber, uint pluSYmbol,
                    uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2, uint pluExtFixedWeight, 
                    out byte[] bs1, out byte[] bs2, out byte[] bs3, out byte[] bs4)
        {

//Формирование первой посылки
            using (MemoryStream stream = new MemoryStream(sizePluStructure + msgPart1.Length + sizeByteCommandAdd))
            {
                // Builds the first 'W','L' frame with the same 147-byte PLU layout as the
                // single-frame write, then up to three 'W','l' continuation frames for the later
                // text slices. An empty slice yields an empty array, which SendPLUCL5J_Dynamic
                // does not send.
                BinaryWriter sw = new BinaryWriter(stream);
                sw.Write((byte)'W');
                sw.Write((byte)'L'); //кодкоманды
                sw.Write((UInt32)0); //Общий код
                sw.Write((byte)','); // Формат команды

                // The length field counts the part 1 and part 2 text plus one terminator, not only
                // this frame's payload; e.g. 450 + 600 characters give 147 + 450 + 600 + 1 = 1198.
                sw.Write((UInt16)(sizePluStructure + msgPart1.Length + msgPart2.Length + 1)); // длина пакета, следующих 2 байта
                sw.Write((byte)':'); //Разделитель ":".

                sw.Write((UInt16)pluDept); //Отдел(4296)
                sw.Write(pluNumber); // номер плу(плу) 0 -107
                sw.Write((byte)pluType); //Тип PLU уп/неуп
                AddStrToWriter(sw, pluName1, sizePluName1, true);//Название ПЛУ 1
                AddStrToWriter(sw, pluName2, sizePluName2, true);//Название ПЛУ 2
                AddStrToWriter(sw, pluName3, sizePluName3, true);//Название ПЛУ 3
                sw.Write((UInt16)pluGroupCode); // код группы 1-50
                sw.Write((UInt16)pluNumberLabel);//Номер внутренний этикетки
                sw.Write((UInt16)0); // неизвестно
                sw.Write((UInt16)pluExtOrigin);//перевод в hex ExtOrigin-дадим 7, будет 2000-код страны 0000 0000 0000 0111(5в16чн=5,в дв=101)
                sw.Write((byte)0); // неизвестно
                sw.Write(pluExtFixedWeight); //ExtFixedWeight дадим ноль 
                sw.Write(pluItemCode); // код товара PLU код товара
                sw.Write((UInt16)pluExtPCS); // Код PCS
                sw.Write((byte)pluSYmbol);
                if (pluFixedPrice == 0)
                {
                    sw.Write((byte)0);  // Тип цены/неопред
                    sw.Write(pluPrice);  //  заранее определенная цена.аналогично pluPrice(цена с кодом)
                }
                else
                {
                    sw.Write((byte)0x01);  // Тип цены/фиксированная
                    sw.Write(pluFixedPrice); //фиксированная цена
                }
                //ниже начало новых полей
                sw.Write((UInt32)00000000); // неизвестно?
                sw.Write(pluWeightTare); // весовая тара0000 03e8-16ч-1000ц(0013 8800.16ч-20 000.ц
                sw.Write((byte)0); // кол-во знаков после десят. точки тары
                sw.Write((UInt16)pluNumberBarcode); // номер штрихкода
                sw.Write((UInt16)pluExtBar2);// pluExtBar2() дадим ноль?
                sw.Write((UInt16)pluDateCreate);// дата создания ДД.ММ
                    sw.Write((UInt16)pluDatePack);// дата упаковыкиДД.ММ
                sw.Write((byte)pluTimePack);// время упаковки (часы) по Гринвичу
                sw.Write(pluDateLife); // заменил на 32 из-18 288 000 в файле не влезало.Срок годности(дни)
                sw.Write((byte)pluTimeLife);// срок годности (часы)
                sw.Write((UInt16)pluNumberMsg); // номер пер. сообщ. ПЛУ шлем
                sw.Write((UInt16)0); // неизвестно
                sw.Write((UInt16)0); // неизвестно
                sw.Write((byte)pluTextNumber); // номер текста на весах(перед ничего не передаем)
                // Writes the slice followed by exactly one NUL, because the width passed is the
                // slice length plus one.
                AddStrToWriter(sw, msgPart1, msgPart1.Length + 1, true);
                //конец новых полей         

                sw.Write((byte)':');
                sw.Flush();
                byte[] tempBytes = stream.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                sw.Write(crc);
                sw.Write((byte)0x0D);
                sw.Flush();

                // First frame done; bs1 is always produced, even when the text is empty.
                bs1 = stream.ToArray();
            }


// Формирование второй посылки
            if (msgPart2.Length > 0)
            {
                // Part 2 frame: 'W','l' with index 0, payload of the combined department/PLU
                // number, the slice and one NUL.
                using (MemoryStream stream = new MemoryStream(4 + msgPart2.Length + sizeByteCommandAdd))
                {
                    BinaryWriter sw = new BinaryWriter(stream);
                    sw.Write((byte)'W');
                    sw.Write((byte)'l'); //кодкоманды
                    sw.Write((UInt32)0); //Общий код
                    sw.Write((byte)','); // Формат команды

                    // Cumulative count again: 4 bytes of key plus the part 1 and part 2 lengths
                    // plus one, e.g. 4 + 450 + 600 + 1 = 1055.
                    sw.Write((UInt16)(4 + msgPart1.Length + msgPart2.Length + 1)); //длина пакета, следующих 2 байта
                    sw.Write((byte)':'); //Разделитель ":".
                    // The key is pluDept × 1000000 + pluNumber, e.g. dept 1 and PLU 25 give
                    // 1000025. It is computed in uint, so departments above 4294 wrap in unchecked
                    // arithmetic.
                    sw.Write(pluDept * 1000000 + pluNumber);
                    AddStrToWriter(sw, msgPart2, msgPart2.Length + 1, true);
                    sw.Write((byte)':');
                    sw.Flush();
                    byte[] tempBytes = stream.ToArray();
                    byte crc = 0;
                    for (int i = startAccChecksum; i < tempBytes.Length; i++)
                    {
                        crc += tempBytes[i];
                    }
                    sw.Write(crc);
                    sw.Write((byte)0x0D);
                    sw.Flush();

                    bs2 = stream.ToArray();
                }
            }
            else
            {
                // An empty array marks a missing slice; the sender's length tests skip it, so it
                // never reaches the stream.
                bs2 = new byte[0];
            }




//Формирование третьей посылки
            if (msgPart3.Length > 0)
            {
                // Part 3 uses index 1 in the header in place of 0, which is how the three
                // continuation frames differ; the read side asks for the same indexes.
                using (MemoryStream stream = new MemoryStream(4 + msgPart3.Length + sizeByteCommandAdd))
                {
                    BinaryWriter sw = new BinaryWriter(stream);
                    sw.Write((byte)'W');
                    sw.Write((byte)'l'); //кодкоманды
                    sw.Write((UInt32)1); //Общий код
                    sw.Write((byte)','); // Формат команды

                    sw.Write((UInt16)(4 + msgPart1.Length + msgPart2.Length + msgPart3.Length + 1)); //длина пакета, следующих 2 байта
                    sw.Write((byte)':'); //Разделитель ":".
                    sw.Write(pluDept * 1000000 + pluNumber);
                    AddStrToWriter(sw, msgPart3, msgPart3.Length + 1, true);
                    sw.Write((byte)':');
                    sw.Flush();
                    byte[] tempBytes = stream.ToArray();
                    byte crc = 0;
                    for (int i = startAccChecksum; i < tempBytes.Length; i++)
                    {
                        crc += tempBytes[i];
                    }
                    sw.Write(crc);
                    sw.Write((byte)0x0D);
                    sw.Flush();

                    bs3 = stream.ToArray();
                }
            }
            else
            {
                bs3 = new byte[0];
            }


//Формирование четвёртой посылки
            if (msgPart4.Length > 0)
            {
                // Part 4 uses index 2, and its length field adds all four slice lengths plus one
                // and the 4-byte key.
                using (MemoryStream stream = new MemoryStream(4 + msgPart4.Length + sizeByteCommandAdd))
                {
                    BinaryWriter sw = new BinaryWriter(stream);
                    sw.Write((byte)'W');
                    sw.Write((byte)'l'); //кодкоманды
                    sw.Write((UInt32)2); //Общий код
                    sw.Write((byte)','); // Формат команды

                    sw.Write((UInt16)(4 + msgPart1.Length + msgPart2.Length + msgPart3.Length + msgPart4.Length + 1)); //длина пакета, следующих 2 байта
                    sw.Write((byte)':'); //Разделитель ":".
                    sw.Write(pluDept * 1000000 + pluNumber);
                    AddStrToWriter(sw, msgPart4, msgPart4.Length + 1, true);
                    sw.Write((byte)':');
                    sw.Flush();
                    byte[] tempBytes = stream.ToArray();
                    byte crc = 0;
                    for (int i = startAccChecksum; i < tempBytes.Length; i++)
                    {
                        crc += tempBytes[i];
                    }
                    sw.Write(crc);
                    sw.Write((byte)0x0D);
                    sw.Flush();

                    bs4 = stream.ToArray();
                }
            }
            else
            {
                bs4 = new byte[0];
            }


        }


        /// <summary>
        /// read plu from CL5000J in dynamic memory (partt2)
        /// </summary>
        public string ReadPLUCL5J_Dynamic_Part2(uint DeptPLUNumber)
        {
            // Requests continuation part 2 of a PLU text with an 'R','l' frame, index 0, and
            // returns the slice with NULs removed. The reply is checked for ':' and a matching
            // key; a start byte other than 'W' is read as an error reply and its error number goes
            // into the exception.
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte)'R');
                BW.Write((byte)'l'); //кодкоманды
                BW.Write((UInt32)0); //Общий код
                BW.Write((byte)','); // Формат команды

                // Payload is just the 4-byte department/PLU key, which the caller builds as dept ×
                // 1000000 + number.
                BW.Write((UInt16)(4)); //длина пакета, следующих 2 байта
                BW.Write((byte)':'); //Разделитель ":".
                BW.Write(DeptPLUNumber); 
                BW.Write((byte)':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte)0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            
            //Reading result
            BinaryReader sr = new BinaryReader(stream);

            // A non-'W' start byte does not throw at once; the header is still consumed so the
            // error number can be read at its position after the key.
            byte startByte = sr.ReadByte();
            bool err = false;
            if (startByte != 'W')
                err = true;
            // Skips the command letter, the 4-byte index and ','.
            sr.ReadBytes(6);
            uint dataLen;
            dataLen = sr.ReadUInt16();

            if (sr.ReadByte() != ':')
                throw CreateException("CL5000J", "Fail read plu(1), Dyn. Part #2, PLU" + DeptPLUNumber);
            if (sr.ReadUInt32() != DeptPLUNumber)
                throw CreateException("CL5000J", "Fail read plu(2), Dyn. Part #2, PLU" + DeptPLUNumber);

            // For an error reply the byte after the key is the error number; nothing more is read,
            // so any remaining reply bytes stay in the stream.
            if (err)
            {
                byte errNumber = sr.ReadByte();
                throw CreateException("CL5000J", "Fail read plu(2) Err Number " + errNumber + ", Dyn. Part #2, PLU" + DeptPLUNumber);
            }
            // The scale reports a cumulative text length, so this maps it to part 2's share: 1050
            // or more gives the full 600; between 450 and 1050 subtracts 450, e.g. 800 becomes
            // 350. A value of 450 or less is used unchanged.
            dataLen -= 4;
            if (dataLen >= sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2)
            {
                dataLen = sizeDirectMessageDynamicPart2;
            }
            else if (dataLen > sizeDirectMessageDynamicPart1 && dataLen < sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2)
            {
                dataLen -= sizeDirectMessageDynamicPart1;
            }

            // Bytes are decoded as code page 1251; NULs inside the slice are removed before
            // returning.
            string res = System.Text.Encoding.GetEncoding(1251).GetString(sr.ReadBytes((int)dataLen));

            byte[] temp = new byte[5];
            int i1 = 0;
            bool found = false;
            // Consumes bytes up to the 0x0D after ':' and the sum byte, which can be 0x0D itself.
            // Only 5 bytes fit in temp, so a trailer longer than that throws outside the try.
            while (true)
            {
                try
                {
                    temp[i1] = sr.ReadByte();
                }
                catch
                {
                    break;
                }
                if (temp[i1] == 0x0D && i1 >= 2 && temp[i1 - 2] == ':')
                {
                    found = true;
                    break;
                }
                i1++;
            }
            if (!found)
            {
                throw CreateException("CL5000J", "Read PLU Part #2. Bad last symbol. PLU" + DeptPLUNumber);
            }
            // Removes every NUL, including the terminator that the write side appends to each
            // slice.
            res = res.Replace("\0", "");
            return res;
        }


        /// <summary>
        /// read plu from CL5000J in dynamic memory (partt3)
        /// </summary>
        public string ReadPLUCL5J_Dynamic_Part3(uint DeptPLUNumber)
        {
            // Same exchange as part 2, but with index 1 in the 'R','l' header, and the cumulative
            // length mapped to the third slice.
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte)'R');
                BW.Write((byte)'l'); //кодкоманды
                BW.Write((UInt32)1); //Общий код
                BW.Write((byte)','); // Формат команды

                BW.Write((UInt16)(4)); //длина пакета, следующих 2 байта
                BW.Write((byte)':'); //Разделитель ":".
                BW.Write(DeptPLUNumber);
                BW.Write((byte)':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte)0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();

            //Reading result
            BinaryReader sr = new BinaryReader(stream);

            byte startByte = sr.ReadByte();
            bool err = false;
            if (startByte != 'W')
                err = true;
            sr.ReadBytes(6);
            uint dataLen;
            dataLen = sr.ReadUInt16();

            if (sr.ReadByte() != ':')
                throw CreateException("CL5000J", "Fail read plu(I), Dyn. Part#3, PLU" + DeptPLUNumber);
            if (sr.ReadUInt32() != DeptPLUNumber)
                throw CreateException("CL5000J", "Fail read plu(II), Dyn. Part#3, PLU" + DeptPLUNumber);

            if (err)
            {
                byte errNumber = sr.ReadByte();
                throw CreateException("CL5000J", "Fail read plu(W) Err Number " + errNumber + ", Dyn. Part #3, PLU" + DeptPLUNumber);
            }
            // 1650 or more gives the full 600; between 1050 and 1650 subtracts 1050, e.g. 1200
            // becomes 150. Values of 1050 or less are used unchanged.
            dataLen -= 4;
            if (dataLen >= sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 + sizeDirectMessageDynamicPart3)
            {
                dataLen = sizeDirectMessageDynamicPart3;
            }
            else if (dataLen > sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 && dataLen < sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 + sizeDirectMessageDynamicPart3)
            {
                dataLen -= (UInt32)sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2;
            }

            string res = System.Text.Encoding.GetEncoding(1251).GetString(sr.ReadBytes((int)dataLen));

            byte[] temp = new byte[5];
            int i1 = 0;
            bool found = false;
            while (true)
            {
                try
                {
                    temp[i1] = sr.ReadByte();
                }
                catch
                {
                    break;
                }
                if (temp[i1] == 0x0D && i1 >= 2 && temp[i1 - 2] == ':')
                {
                    found = true;
                    break;
                }
                i1++;
            }
            if (!found)
            {
                throw CreateException("CL5000J", "Read PLU Part #3. Bad last symbol. , Dyn. Part #3, PLU" + DeptPLUNumber);
            }
            res = res.Replace("\0", "");
            return res;
        }


        /// <summary>
        /// read plu from CL5000J in dynamic memory (partt4)
        /// </summary>
        public string ReadPLUCL5J_Dynamic_Part4(uint DeptPLUNumber)
        {
            // Same exchange with index 2, for the last slice; ReadPLUCL5J_Dynamic calls it only
            // when the reported length passes 1651.
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte)'R');
                BW.Write((byte)'l'); //кодкоманды
                BW.Write((UInt32)2); //Общий код
                BW.Write((byte)','); // Формат команды

                BW.Write((UInt16)(4)); //длина пакета, следующих 2 байта
                BW.Write((byte)':'); //Разделитель ":".
                BW.Write(DeptPLUNumber);
                BW.Write((byte)':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte)0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();

            //Reading result
            BinaryReader sr = new BinaryReader(stream);

            byte startByte = sr.ReadByte();
            bool err = false;
            if (startByte != 'W')
                err = true;
            sr.ReadBytes(6);
            uint dataLen;
            dataLen = sr.ReadUInt16();

            if (sr.ReadByte() != ':')
                throw CreateException("CL5000J", "Fail read plu(I). Dyn. Part #4, PLU" + DeptPLUNumber);
            if (sr.ReadUInt32() != DeptPLUNumber)
                throw CreateException("CL5000J", "Fail read plu(II). Dyn. Part #4, PLU" + DeptPLUNumber);

            if (err)
            {
                byte errNumber = sr.ReadByte();
                throw CreateException("CL5000J", "Fail read plu(W) Err Number " + errNumber + ", Dyn. Part #4, PLU" + DeptPLUNumber);
            }
            // Part 4 takes whatever lies beyond 1650, e.g. a reported 1800 (after removing the
            // key) leaves 150 bytes to read.
            dataLen -= 4;
            dataLen -= (UInt32)sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 + sizeDirectMessageDynamicPart3;

            string res = System.Text.Encoding.GetEncoding(1251).GetString(sr.ReadBytes((int)dataLen));

            byte[] temp = new byte[5];
            int i1 = 0;
            bool found = false;
            while (true)
            {
                try
                {
                    temp[i1] = sr.ReadByte();
                }
                catch
                {
                    break;
                }
                if (temp[i1] == 0x0D && i1 >= 2 && temp[i1 - 2] == ':')
                {
                    found = true;
                    break;
                }
                i1++;
            }
            if (!found)
            {
                throw CreateException("CL5000J", "Read plu, bad last symbol. Dyn. Part #4, PLU" + DeptPLUNumber);
            }
            res = res.Replace("\0", "");
            return res;
        }



        /// <summary>
        /// read plu from CL5000J in dynamic memory
        /// </summary>
        public void ReadPLUCL5J_Dynamic(uint pluDept, uint pluNumber, out uint pluType, out string pluName1, out string pluName2,
                    out string pluStrLogo, out uint pluGroupCode, out uint pluItemCode,
                    out uint pluFixedPrice, out uint pluPrice, out uint pluWeightTare,
                    out uint pluDatePack, out uint pluTimePack, out uint pluDateLife, out uint pluTimeLife,
                    out uint pluNumberMsg, out string pluTextMessage,
                    out uint pluNumberLabel, out uint pluNumberBarcode,
                    out uint pluDateCreate, out uint pluTextNumber, out uint pluSYmbol,
                    out uint pluExtPCS, out uint pluExtOrigin, out uint pluExtBar2, out uint pluExtFixedWeight)
        {


            // The same key the writer sends: dept × 1000000 + number in uint, so dept 2 and PLU 7
            // give 2000007.
            uint dpn = pluDept * 1000000 + pluNumber;

            string strTemp = "";

            string part2 = "";
            string part3 = "";
            string part4 = "";

            // Builds an 'R','L' request with index 0 whose payload is just the key.
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte)'R');
                BW.Write((byte)'L'); //кодкоманды
                BW.Write((UInt32)0); //Общий код
                BW.Write((byte)','); // Формат команды

                BW.Write((UInt16)(4)); //длина пакета, следующих 2 байта
                BW.Write((byte)':'); //Разделитель ":".
                BW.Write(dpn); //номер плу(плу) 0 -107
                BW.Write((byte)':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte)0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();

            
            //Reading result
            BinaryReader sr = new BinaryReader(stream);

            // Unlike the part readers, any start byte other than 'W' throws here before anything
            // else is read.
            byte startByte = sr.ReadByte();
            if (startByte != 'W') //Checking Answer start byte
                throw CreateException("CL5000J", "Fail read plu(0)");

            sr.ReadBytes(6);
            uint dataLen;
            dataLen = sr.ReadUInt16();

            if (sr.ReadByte() != ':')
                throw CreateException("CL5000J", "Fail read plu(1)");
            if (sr.ReadUInt32() != dpn)
                throw CreateException("CL5000J", "Fail read plu(2)");

            // Overwrites the value parameters with the values echoed by the scale; being non-out,
            // the caller does not see them.
            pluDept = sr.ReadUInt16(); // номер отд.
            pluNumber = sr.ReadUInt32(); // номер плу(плу) 0 -107

            pluType = sr.ReadByte(); //Тип PLU уп/неуп
            // The 40-byte name fields are cut at the first NUL, so text after an embedded NUL is
            // dropped.
            pluName1 = System.Text.Encoding.GetEncoding(1251).GetString(sr.ReadBytes(sizePluName1));
            strTemp = "";
            for (int i1 = 0; i1 < pluName1.Length; i1++)
            {
                if (pluName1[i1] == 0)
                    break;
                strTemp += pluName1[i1];
            }
            pluName1 = strTemp;
            
            pluName2 = System.Text.Encoding.GetEncoding(1251).GetString(sr.ReadBytes(sizePluName2));
            strTemp = "";
            for (int i1 = 0; i1 < pluName2.Length; i1++)
            {
                if (pluName2[i1] == 0)
                    break;
                strTemp += pluName2[i1];
            }
            pluName2 = strTemp;

            // The 5-byte third name is not cut at the first NUL; the NUL removal at the end joins
            // any characters on both sides.
            pluStrLogo = System.Text.Encoding.GetEncoding(1251).GetString(sr.ReadBytes(sizePluName3));   

            pluGroupCode = sr.ReadUInt16(); // код группы 1-50
            pluNumberLabel = sr.ReadUInt16();//Номер внутренний этикетки
            sr.ReadUInt16(); // неизвестно
            pluExtOrigin = sr.ReadUInt16();//перевод в hex ExtOrigin-дадим 7, будет 2000-код страны 0000 0000 0000 0111(5в16чн=5,в дв=101)
            sr.ReadByte(); // неизвестно
            pluExtFixedWeight = sr.ReadUInt32(); //ExtFixedWeight дадим ноль 
            pluItemCode = sr.ReadUInt32(); // код товара PLU код товара
            pluExtPCS = sr.ReadUInt16(); // Код PCS
            pluSYmbol = sr.ReadByte();
            byte priceType;
            // Both prices start at 0 so that only the one selected by the type byte is non-zero:
            // type 0 fills pluPrice, any other type fills pluFixedPrice, mirroring the write side.
            pluPrice = pluFixedPrice = 0;
            priceType = sr.ReadByte();// Тип цены
            if (priceType == 0)//цена не фиксированная
                pluPrice = sr.ReadUInt32(); // заранее определенная цена.аналогично pluPrice(цена с кодом)
            else
                pluFixedPrice = sr.ReadUInt32();//фиксированная цена 
            sr.ReadUInt32();// кажется какой-то значок 
            pluWeightTare = sr.ReadUInt32();// весовая тара0000 03e8-16ч-1000ц(0013 8800.16ч-20 000.ц
            sr.ReadByte();// кол-во знаков после десят.точки тары
            pluNumberBarcode = sr.ReadUInt16(); // номер штрихкода
            pluExtBar2 = sr.ReadUInt16();// pluExtBar2() дадим ноль?
            pluDateCreate = sr.ReadUInt16();// дата создания ДД.ММ

            pluDatePack = sr.ReadUInt16();// дата упаковыкиДД.ММ
            pluTimePack = sr.ReadByte();// время упаковки (часы) по Гринвичу
            pluDateLife = sr.ReadUInt32(); // Срок годности(дни)
            pluTimeLife = sr.ReadByte();// срок годности (часы)
            
            pluNumberMsg = sr.ReadUInt16(); // номер перед. сообщ. ПЛУ. в версии 8 не симуем этот параметер.
            sr.ReadUInt16(); // неизвестно
            sr.ReadUInt16(); // неизвестно
            pluTextNumber = sr.ReadByte();// номер текста на весах(перед ничего не передаем)

            UInt32 remLen;
            bool readNextParts = false;
            
            // Text length in the reply: the reported length minus the 147 fixed bytes and the
            // 4-byte key. Example: 1352 − 151 = 1201, i.e. 1200 characters plus a NUL.
            remLen = (dataLen - (sizePluStructure + 4));
            
            
            if (remLen != 0)
            {
                // Over 450 means the first frame holds a full 450-byte slice followed by a NUL,
                // and more slices exist only if the length passes 451.
                if (remLen > sizeDirectMessageDynamicPart1)
                {
                    pluTextMessage = System.Text.Encoding.GetEncoding(1251).GetString(sr.ReadBytes(sizeDirectMessageDynamicPart1));
                    if (sr.ReadByte() != 0)
                    {
                        throw CreateException("CL5000J", "Read plu part1, bad MSG last symbol");
                    }
                    readNextParts = remLen > sizeDirectMessageDynamicPart1 + 1;
                }
                else
                {
                    pluTextMessage = System.Text.Encoding.GetEncoding(1251).GetString(sr.ReadBytes((int)remLen));
                }
            }
            else
            {
                pluTextMessage = "";
            }
            // Reads ':', checksum and 0x0D but checks only the last byte; the checksum is not
            // verified.
            if (sr.ReadBytes(3)[2] != 0x0D)
            {
                throw CreateException("CL5000J", "Read plu part1, bad last symbol");    
            }

            // Parts are fetched in order after the first reply is fully consumed. With remLen
            // 1201: part 2 is read (1201 > 451), part 3 too (1201 > 1051), part 4 not (1201 ≤
            // 1651).
            if (readNextParts)
            {
                part2 = ReadPLUCL5J_Dynamic_Part2(dpn);
                if (remLen > sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 + 1)
                {
                    part3 = ReadPLUCL5J_Dynamic_Part3(dpn);
                }
                if (remLen > sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 + sizeDirectMessageDynamicPart3 + 1)
                {
                    part4 = ReadPLUCL5J_Dynamic_Part4(dpn);
                }
                pluTextMessage += part2 + part3 + part4;
            }

            // Removes NULs left from padded fields and from the short-text path, which reads
            // remLen bytes including the terminator.
            pluName1 = pluName1.Replace("\0", "");
            pluName2 = pluName2.Replace("\0", "");
            pluTextMessage = pluTextMessage.Replace("\0", "");
            pluStrLogo = pluStrLogo.Replace("\0", "");
        }

        /// <summary>
        /// Splits the message into slices of 450, 600, 600 and 450 characters, builds all frames,
        /// then writes them in order, waiting for a 'G' acknowledgement after each before sending
        /// the next. Text past 2100 characters is dropped. If an acknowledgement fails, the
        /// exception stops the sequence and later frames are not sent.
        /// </summary>
        private void SendPLUCL5J_Dynamic(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2,
                            string pluName3, uint pluGroupCode, uint pluItemCode,
                        uint pluFixedPrice, uint pluPrice, uint pluWeightTare,
                        uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife,
                        uint pluNumberMsg, string pluTextMessage,
                        uint pluNumberLabel, uint pluNumberBarcode,
                        uint pluDateCreate, uint pluTextNumber, uint pluSYmbol,
                        uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2, uint pluExtFixedWeight)
        {
            int totalLen = pluTextMessage.Length;


            string msgPart1 = "";
            string msgPart2 = "";
            string msgPart3 = "";
            string msgPart4 = "";
            
            // Example with 1200 characters: part 1 gets 0–449, part 2 gets 450–1049 (600), since
            // 1200 ≥ 1050. Text of exactly 450 characters stays whole in part 1 and part 2 stays
            // empty.
            if (totalLen > sizeDirectMessageDynamicPart1)
            {
                msgPart1 = pluTextMessage.Substring(0, sizeDirectMessageDynamicPart1);
                
                if (totalLen >= sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2)
                {
                    msgPart2 = pluTextMessage.Substring(sizeDirectMessageDynamicPart1, sizeDirectMessageDynamicPart2);    
                }
                else
                {
                    msgPart2 = pluTextMessage.Substring(sizeDirectMessageDynamicPart1, totalLen - sizeDirectMessageDynamicPart1);
                }

                if (msgPart2.Length > sizeDirectMessageDynamicPart2)
                {
                    msgPart2 = msgPart2.Substring(0, sizeDirectMessageDynamicPart2);
                }
            }
            else
            {
                msgPart1 = pluTextMessage;
                msgPart2 = "";
            }


            // Part 3 exists only beyond 1050 characters; with 1200 it gets the remaining 150 from
            // index 1050, with 1650 or more it gets 600.
            if (totalLen > sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2)
            {
                if (totalLen >= sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 + sizeDirectMessageDynamicPart3)
                {
                    if (totalLen == sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 + sizeDirectMessageDynamicPart3)
                    {
                        msgPart3 = pluTextMessage.Substring(sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2,
                                                            sizeDirectMessageDynamicPart3);
                    }

                    else
                    {
                        msgPart3 = pluTextMessage.Substring(sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2,
                                                            sizeDirectMessageDynamicPart3);
                    }
                }
                else
                {
                    msgPart3 = pluTextMessage.Substring(sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2, totalLen - (sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2));
                }
                if (msgPart3.Length > sizeDirectMessageDynamicPart3)
                {
                    msgPart3 = msgPart3.Substring(0, sizeDirectMessageDynamicPart3);
                }
            }

            // Part 4 takes everything from index 1650, cut to 450, so 2300 characters yield 450
            // and the last 200 are lost.
            if (totalLen > sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 + sizeDirectMessageDynamicPart3)
            {
                msgPart4 = pluTextMessage.Substring(sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 +
                                                    sizeDirectMessageDynamicPart3);
                if (msgPart4.Length > sizeDirectMessageDynamicPart4)
                {
                    msgPart4 = msgPart4.Substring(0, sizeDirectMessageDynamicPart4);
                }
            }


            byte[] stream1;
            byte[] stream2;
            byte[] stream3;
            byte[] stream4;

            // Empty slices come back as empty arrays; the length tests below use the same limits,
            // so only built frames are written.
            this.CreatePluDataCL5J_Dynamic(pluDept, pluNumber, pluType, pluName1, pluName2, pluName3, pluGroupCode,
                                        pluItemCode, pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack,
                                        pluDateLife, pluTimeLife, pluNumberMsg, msgPart1, msgPart2, msgPart3, msgPart4, 
                                        pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber, pluSYmbol,
                                        pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight,
                                        out stream1, out stream2, out stream3, out stream4);


            // The first frame is always sent; each later one only when the text passed the
            // cumulative limit for it.
            stream.Write(stream1, 0, stream1.Length);
            this.CheckResult("Send PLU Dynamic part1");

            if (totalLen > sizeDirectMessageDynamicPart1)
            {
                stream.Write(stream2, 0, stream2.Length);
                this.CheckResult("Send PLU Dynamic part2");
            }

            if (totalLen > sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2)
            {
                stream.Write(stream3, 0, stream3.Length);
                this.CheckResult("Send PLU Dynamic part3");
            }

            if (totalLen > sizeDirectMessageDynamicPart1 + sizeDirectMessageDynamicPart2 + sizeDirectMessageDynamicPart3) 
            {
                stream.Write(stream4, 0, stream4.Length); 
                this.CheckResult("Send PLU Dynamic part4"); 
            }
        }

        /// <summary>
        /// Reads a 17-byte reply and returns, without throwing, the matching exception: bad end
        /// byte, out of memory for error 'Y' or 'X' at index 13, or a generic failure with the
        /// error number.
        /// </summary>
        private Exception GetErrNumber(string message)
        {
            BinaryReader sr = new BinaryReader(stream);
            byte[] temp = sr.ReadBytes(resultLen);
            byte errNumber = temp[13];
            if (temp[resultLen - 1] != 0x0D)
                return CreateException("CL5000J", "Error " + message + " on scale. Bad end symbol. ");
            if (errNumber == 'Y' || errNumber == 'X')
                return new Scale.ScaleOutOfMemoryException();
            return CreateException("CL5000J", "Error " + message + " on scale. Bad result. Err number = " + errNumber);
        }

        /// <summary>
        /// Reads the 17-byte acknowledgement byte by byte. A read that throws ends reading, and
        /// unless all 17 bytes arrived it throws "No Receive Answer Package". With all 17 read, a
        /// first byte other than 'G' throws: out of memory for 'Y' or 'X' at index 14, otherwise a
        /// bad end symbol or bad result error.
        /// </summary>
        private void CheckResult(string message)
        {
            byte[] temp = new byte[resultLen];
            int i;
            int allLen = 0;
            int startTime = DateTime.Now.Millisecond;

            bool err = false;
            bool end = false;
            do
            {

                if (Math.Abs(DateTime.Now.Millisecond - startTime) >= 800)
                {
                    throw CreateException("CL5000J", "No Receive Answer Package.");
                }

                // A full pass sets end, so a successful reply leaves the do loop after one pass.
                for (i = 0; i < resultLen; i++)
                {
                    try
                    {
                        // Stream.ReadByte returns -1 at the end of the stream rather than
                        // throwing, and the cast turns it into 0xFF, which then shows up as a bad
                        // result.
                        temp[i] = (byte) stream.ReadByte();
                        allLen++;
                    }
                    catch
                    {
                        err = true;
                        break;
                    }
                    // Index 16 is the last byte of the 17-byte reply.
                    if (i == resultLen - 1)
                    {
                        end = true;
                    }
                }
                if (err)
                {
                    err = false;
                    break;
                }
            } while (end == false);
            

            if (end)
            {
                // Only the first byte decides success; a 'G' reply is accepted without checking
                // the closing 0x0D.
                if (temp[0] != resultOk)
                {
                    if (temp[resultLen - 3] == 'Y' || temp[resultLen - 3] == 'X')
                    {
                        throw new Scale.ScaleOutOfMemoryException();
                    }
                    // Any other non-'G' reply is a rejection of the write.
                    if (temp[resultLen - 1] != 0x0D)
                        throw CreateException("CL5000J", "Bad End Symbol into Package.");
                    throw CreateException("CL5000J", "Error " + message + " on scale. Bad result.");
                }
            }
            else
            {
                throw CreateException("CL5000J", "No Receive Answer Package.");
            }
        }

        /// <summary>
        /// Sets the scale clock with a 'W','Z' frame of six one-byte values, then waits for the
        /// acknowledgement.
        /// </summary>
        public void SendDateTime(UInt32 year, UInt32 month, UInt32 day, UInt32 hour, UInt32 min, UInt32 sec)
        {
            // Only two year digits are sent, e.g. 2024 becomes 24.
            year %= 100;
            byte[] Buff;
            using (MemoryStream MS = new MemoryStream(22))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                BW.Write((byte) 'Z'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                BW.Write((UInt16) 6); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                // Each value is cast to a byte, so values above 255 keep only their low byte; no
                // range check is made.
                BW.Write((byte) year);
                BW.Write((byte) month);
                BW.Write((byte) day);
                BW.Write((byte) hour);
                BW.Write((byte) min);
                BW.Write((byte) sec);
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                Buff = MS.ToArray();
            }
            stream.Write(Buff, 0, Buff.Length);
            stream.Flush();
            CheckResult("Send DATE,TIME");
        }

        /// <summary>
        /// Writes shop text with a 'W','S' frame: shop number, then three NUL-padded fields of 26,
        /// 20 and 80 bytes, cut to those widths.
        /// </summary>
        public void SendShopName(uint shopNumber, string name1, string name2orAddress, string name3telnumber)
        {
            byte[] Buff;
            using (MemoryStream MS = new MemoryStream(sizeShopStructureLen + sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                BW.Write((byte) 'S'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                BW.Write((UInt16) sizeShopStructureLen); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write(shopNumber);
                // Wire order is name1, then name3telnumber, then name2orAddress, not the parameter
                // order.
                AddStrToWriter(BW, name1, sizeShopName1, true);
                AddStrToWriter(BW, name3telnumber, sizeShopName3, true);
                AddStrToWriter(BW, name2orAddress, sizeShopName2, true);

                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                Buff = MS.ToArray();
            }
            stream.Write(Buff, 0, Buff.Length);
            stream.Flush();
            CheckResult("Send DATE,TIME");
        }

        /// <summary>
        /// Read-modify-write of one speedkey table: reads all 144 PLU entries with 'R','K',
        /// replaces the entry at keyNumber − 1 with pluNumber, then writes the full table back with
        /// 'W','K' and waits for the acknowledgement. keyNumber counts from 1; 0 or anything above
        /// 144 makes the index fall outside the array and throws before anything is written.
        /// </summary>
        public void SendSpeedkey(uint SpeedkeyNumber, uint SpeedkeyType, uint keyNumber, uint pluNumber)
        {
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeKeyStructure + sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'R');
                BW.Write((byte) 'K'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                // Request payload is the table number and type, 2 bytes each.
                BW.Write((UInt16) 4); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write((UInt16) SpeedkeyNumber);
                BW.Write((UInt16) SpeedkeyType);
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();

            // Starts as all zeros so that entries are 0 until the reply fills them.
            UInt32[] speedkeyPLUArray = new UInt32[countSpeedkey];
            for (int i = 0; i < countSpeedkey; i++)
            {
                speedkeyPLUArray[i] = 0;
            }

            //Reading result
            BinaryReader sr = new BinaryReader(stream);

            byte startByte = sr.ReadByte();
            // If the read reply does not start with 'W', the rest of the 17-byte reply is taken
            // off and nothing is written back, so the other keys stay.
            if (startByte == 'W')
            {
                // Skips the command letter, index, ',', length, ':' and the echoed table number
                // and type: 1 + 4 + 1 + 2 + 1 + 2 + 2 = 13 bytes.
                sr.ReadBytes(13); //Reading Data package
                for (int i = 0; i < speedkeyPLUArray.Length; i++)
                {
                    speedkeyPLUArray[i] = sr.ReadUInt32();
                }
                sr.ReadBytes(3);
            }
            else
            {
                sr.ReadBytes(resultLen - 1);
                throw CreateException("CL5000J", "Fail read speedkey table #" + SpeedkeyNumber);
            }


            // отправка speedkeyNumber
            speedkeyPLUArray[keyNumber-1] = pluNumber;

            // The array now holds the table as read with one entry replaced, so keys not being set
            // keep their current PLU numbers.
            using (MemoryStream MS = new MemoryStream(sizeKeyStructure + sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                BW.Write((byte) 'K'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                // 580 = 2 + 2 + 144 × 4, matching the payload written below.
                BW.Write((UInt16) (sizeKeyStructure)); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write((UInt16) SpeedkeyNumber);
                BW.Write((UInt16) SpeedkeyType);
                int i;
                for (i = 0; i < countSpeedkey; i++)
                {
                    BW.Write(speedkeyPLUArray[i]);
                }
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Send speedkey");
        }

        /// <summary>
        /// Sends six parameters, each as its own SetParam exchange with its own acknowledgement; a
        /// failure stops the sequence and earlier parameters stay set. The label length goes in
        /// millimetres × 8, e.g. 40 mm becomes 320.
        /// </summary>
        public void SendSettingsLabelBarcode(UInt32 GlobalLabel, UInt32 GlobalBarcode, bool CLGlobalLabelHasPriority, uint CLLabelLengthInMM, uint CLTotalLabel, bool CLLabelInvert)
        {
            SetParam(paramNumberGlobalLabelHasPriority, (UInt32)((CLGlobalLabelHasPriority) ? 1 : 0));
            SetParam(paramNumberLabelLength, CLLabelLengthInMM * 8);
            SetParam(paramNumberGlobalLabel, GlobalLabel);
            SetParam(paramNumberTotalLabel, CLTotalLabel);
            SetParam(paramNumberGlobalBarcodeNumber, GlobalBarcode);
            SetParam(paramNumberInvertLabel, (UInt32)((CLLabelInvert) ? 0 : 1));
        
        }


        /// <summary>
        /// Numeric parameter: payload of parameter number and UInt32 value, length 8.
        /// </summary>
        public void SetParam(uint paramNumber, uint Value)
        {
            SetParam(paramNumber, Value, null, 0);
        }

        /// <summary>
        /// String parameter in the 23-byte field; text is cut to 22 characters and NUL-padded.
        /// </summary>
        public void SetParam(uint paramNumber, string Value)
        {
            SetParam(paramNumber, 0, Value, sizeParamStr);
        }

        /// <summary>
        /// Shared writer for both parameter kinds: a null strValue selects the numeric form,
        /// otherwise the string is cut to len − 1 and padded to len. Either way the exchange ends
        /// in CheckResult.
        /// </summary>
        private void SetParam(uint paramNumber, uint Value, string strValue, UInt32 len)
        {
            // Keeps one byte free for the terminator, e.g. a 30-character string with len 23
            // becomes 22 characters and one NUL.
            if (strValue != null && strValue.Length > (len - 1))
            {
                strValue = strValue.Substring(0, (int)len - 1);
            }
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                BW.Write((byte) 'P'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                // The length field must match the payload: 8 for a number, 4 + len for a string.
                if (strValue == null)
                {
                    BW.Write((UInt16) sizeSetParamUint); //длина пакета, следующих 2 байта
                }
                else
                {
                    BW.Write((UInt16) (4 + len)); //длина пакета, следующих 2 байта
                }
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write(paramNumber);
                if (strValue == null)
                {
                    BW.Write(Value);
                }
                else
                {
                    AddStrToWriter(BW, strValue, (int)len, true);
                }

                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Send PARAM #" + paramNumber);
        }

        /// <summary>
        /// Reads one parameter with 'R','P'. A reply length of 8 gives a boxed UInt32; any other
        /// length is read as a string field and decoded up to the first NUL. A string reply with no
        /// NUL returns null.
        /// </summary>
        public object GetParam(uint paramNumber)
        {
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'R');
                BW.Write((byte) 'P'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                BW.Write((UInt16) 4); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write(paramNumber);
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();

            //Reading result
            BinaryReader sr = new BinaryReader(stream);
            byte startByte = sr.ReadByte();
            if (startByte != 'W')
                throw CreateException("CL5000J", "Fail read param");
            sr.ReadBytes(6);
            UInt16 len = sr.ReadUInt16();
            // The reply length decides the type, so a numeric parameter is recognised only by a
            // length of exactly 8.
            bool str = (len != sizeSetParamUint);
            
            sr.ReadByte();
            sr.ReadUInt32();
            object value = null;

            // Reads length − 4 bytes because the first 4 payload bytes are the echoed parameter
            // number, already consumed.
            if (str)
            {
                byte[] strbuf = sr.ReadBytes(len - 4);

                for (int i = 0; i < strbuf.Length; i++)
                {
                    if (strbuf[i] == 0)
                    {
                        value = System.Text.Encoding.GetEncoding(1251).GetString(strbuf, 0, i);
                        break;
                    }
                }
            }
            else
            {
                value = sr.ReadUInt32();
            }

            // Consumes ':', checksum and 0x0D so the next exchange starts at a fresh reply; none
            // of them are checked.
            sr.ReadBytes(3);
            return value;
        }

        /// <summary>
        /// Asks for the live scale state with an empty 'R','N' payload and copies the reply into
        /// Status. The reply length must be 30: eight flag bytes, five UInt32 values and a UInt16
        /// department, 8 + 20 + 2.
        /// </summary>
        public void UpdateCurrentState()
        {

            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'R');
                BW.Write((byte) 'N'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                // A zero length field; the frame is header, ':', ':', checksum and 0x0D only.
                BW.Write((UInt16) 0); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            BinaryReader sr = new BinaryReader(stream);
            byte startByte = sr.ReadByte();
            if (startByte != 'W')
                throw CreateException("CL5000J", "Fail read status");
            sr.ReadBytes(6);
            UInt16 len = sr.ReadUInt16();
            // Any other length throws before Status is touched, so Status keeps its previous
            // values.
            if (len != sizeReadStatusData)
                throw CreateException("CL5000J", "Fail read status(len)");

            sr.ReadByte();
            Status.loadFlag = sr.ReadByte();
            Status.stableFlag = sr.ReadByte();
            Status.tareFlag = sr.ReadByte();
            Status.dualRange = sr.ReadByte();
            Status.weightUnit = sr.ReadByte();
            Status.weightDecimalPoint = sr.ReadByte();
            Status.priceDecimalPoint = sr.ReadByte();
            Status.reserved = sr.ReadByte();
            Status.tare = sr.ReadUInt32();
            Status.weight = sr.ReadUInt32();
            Status.price = sr.ReadUInt32();
            Status.totalPrice = sr.ReadUInt32();
            Status.plu = sr.ReadUInt32();
            Status.dep = sr.ReadUInt16();

            // Reads the trailer so the stream lines up for the next command.
            sr.ReadBytes(3);
        }

        /// <summary>
        /// Raw status values as the scale sends them; weight, tare and price are integers scaled by
        /// the decimal-point fields.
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
        /// Filled by UpdateCurrentState; stays default (all zero) until the first successful status
        /// read.
        /// </summary>
        public StatusInfo Status;

        /// <summary>
        /// Divides by 10 to the decimalPoint as decimal, e.g. 1234 with 3 gives 1.234. ToString
        /// uses the current culture, so the separator may be a comma.
        /// </summary>
        private string floatToString(uint value, uint decimalPoint)
        {
            decimal dresult = value;
            dresult = dresult / (decimal)Math.Pow(10, decimalPoint);
            string sresult = dresult.ToString();
            return sresult;
        }

        /// <summary>
        /// Refreshes Status first, then formats it; tare uses the weight decimal point. Stable is
        /// true only when the flag is exactly 1.
        /// </summary>
        public void ReadCurrentStatus(out string statusWeight, out string statusPrice, out string statusWeightTare, out bool statusStable, out uint statusDept, out uint statusPlu)
        {
            UpdateCurrentState();
            statusWeight =  floatToString(Status.weight, Status.weightDecimalPoint);
            statusPrice = floatToString(Status.price, Status.priceDecimalPoint);
            statusWeightTare = floatToString(Status.tare, Status.weightDecimalPoint);

            statusStable = Status.stableFlag == 1;
            statusDept = Status.dep;
            statusPlu = Status.plu;
        }

        /// <summary>
        /// Writes a barcode definition with 'W','B': number, type cut to one byte, and the value in
        /// a 31-byte NUL-padded field, cut to 30 characters.
        /// </summary>
        public void SendBarcode(UInt32 barcodeNumber, UInt32 barcodeType, string Value)
        {

            if (Value.Length > sizeBarcode - 1)
            {
                Value = Value.Substring(0, sizeBarcode - 1);
            }
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeBarcode + 8 + sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                BW.Write((byte) 'B'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                // 36 = 4-byte number + 1-byte type + 31-byte value.
                BW.Write((UInt16) 36); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write(barcodeNumber);
                BW.Write((byte) barcodeType);
                AddStrToWriter(BW, Value, sizeBarcode, true);
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Send BARCODE #" + barcodeNumber);
        }

        /// <summary>
        /// Writes a sale message text cut to 29 characters in a 30-byte NUL-padded field, then
        /// waits for the acknowledgement.
        /// </summary>
        public void SendSaleMessage(UInt32 saleMessageNumber, string Value)
        {

            if (Value.Length > sizeSaleMessage - 1)
            {
                Value = Value.Substring(0, sizeSaleMessage - 1);
            }
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeSaleMessage + 8 + sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                // The second command byte is the resultOk value, 'G'.
                BW.Write((byte) resultOk); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                BW.Write((UInt16) (sizeSaleMessage + 4)); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write(saleMessageNumber);
                AddStrToWriter(BW, Value, sizeSaleMessage, true);
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Send SALE MESSAGE #" + saleMessageNumber);
        }


        /// <summary>
        /// Writes a scroll message: number, four fixed bytes, text cut to 79 characters in an
        /// 80-byte field, then 16 zero bytes.
        /// </summary>
        public void SendScrollMessage(UInt32 scrollMessageNumber, string Value)
        {


            if (Value.Length > sizeScrollMessageText - 1)
            {
                Value = Value.Substring(0, sizeScrollMessageText - 1);
            }

            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeScrollMessage + sizeByteCommandAdd + 4))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                BW.Write((byte) 'H'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                // 104 = 4-byte number + 4 fixed bytes + 80 text bytes + 16 zero bytes.
                BW.Write((UInt16) (sizeScrollMessage + 4)); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write(scrollMessageNumber);
                BW.Write((byte) 0);
                BW.Write((byte) 0);
                BW.Write((byte) 1);
                BW.Write((byte) 0);
                AddStrToWriter(BW, Value, sizeScrollMessageText, true);
                int i;
                // These zeros fill the rest of the 100-byte scroll record after the 4 fixed bytes
                // and 80 bytes of text.
                for (i = 0; i < sizeByteCommandAdd; i++)
                {
                    BW.Write((byte) 0);
                }

                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Send SCROLL MESSAGE #" + scrollMessageNumber);
        }

        /// <summary>
        /// Writes an origin text cut to 31 characters in a 32-byte NUL-padded field, payload 36
        /// bytes.
        /// </summary>
        public void SendOrigin(UInt32 originNumber, string Value)
        {
            if (Value.Length > sizeOriginText - 1)
            {
                Value = Value.Substring(0, sizeOriginText - 1);
            }

            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeOriginText + 4 + sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                BW.Write((byte) 'O'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                BW.Write((UInt16) (sizeOriginText + 4)); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write(originNumber);
                AddStrToWriter(BW, Value, sizeOriginText, true);
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Send Origin #" + originNumber);
        }

        /// <summary>
        /// Loads prebuilt command frames from a file and sends each as is, checking a 17-byte reply
        /// after every one. The file must start with the expected prefix string, then Int32 version
        /// 1, an Int32 count and that many Int32-length-prefixed byte blocks. Frames are sent in
        /// file order; a bad reply stops the sequence, with earlier frames already applied.
        /// </summary>
        public void SendLabel(string filename)
        {
            List<byte[]> commandBuffer;

            try
            {
                using (FileStream fs = File.OpenRead(filename))
                {
                    BinaryReader br = new BinaryReader(fs);
                    // BinaryReader.ReadString expects a length-prefixed string, so the file must
                    // have been written with BinaryWriter.Write(string).
                    string sPrefix = br.ReadString();
                    if (sPrefix != "PribeVanLabelFormatCL-J")
                        throw new FileLoadException("Format file is bad.");
                    Int32 iVersion = br.ReadInt32();
                    if (iVersion == 1)
                    {
                        Int32 amount = br.ReadInt32();
                        commandBuffer = new List<byte[]>();
                        for (int q = 0; q < amount; q++)
                        {
                            Int32 len = br.ReadInt32();
                            commandBuffer.Add(br.ReadBytes(len));
                        }
                    }
                    else
                        throw new FileLoadException("Version file is bad.");

                }
            }
            catch (System.Exception ex)
            {
                // Any failure while loading, including a bad prefix or version, surfaces as
                // FileLoadException carrying only the message.
                throw new FileLoadException(ex.Message);
            }
                // Sending command to read

            byte[] result = new byte[resultLen];
            // Each frame is written without a flush, and its reply must be fully read before the
            // next frame is written.
            foreach (byte[] command in commandBuffer)
            {
                stream.Write(command, 0, command.Length);
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = 0;
                    DateTime dt = DateTime.Now;
                    // Retries a one-byte read while it throws and rethrows once the byte has
                    // waited over 10000 ms; the timer restarts for every byte.
                    while (true)
                    {
                        try
                        {
                            stream.Read(result, i, 1);
                            break;
                        }
                        catch (System.Exception ex)
                        {
                            if (DateTime.Now.Subtract(dt).TotalMilliseconds > 10000)
                            {
                                throw ex;
                            }
                        }
                    }
                }
                // Accepts only a reply that starts with 'G' and ends with 0x0D; anything else
                // throws a plain Exception.
                if (result[result.Length - 1] != 0x0D || result[0] != resultOk)
                {
                    throw new System.Exception("Bad result.");
                }
            }

        }


        /// <summary>
        /// Writes a PCS text cut to 9 characters in a 10-byte NUL-padded field, payload 14 bytes.
        /// </summary>
        public void SendPCS(UInt32 pcsNumber, string Value)
        {

            if (Value.Length > sizePCSText - 1)
            {
                Value = Value.Substring(0, sizePCSText - 1);
            }

            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeShopName1 + 4 + sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                BW.Write((byte) 'Y'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                BW.Write((UInt16) (sizePCSText + 4)); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write(pcsNumber);
                AddStrToWriter(BW, Value, sizePCSText, true);
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Send Group #" + pcsNumber);
        }

        /// <summary>
        /// Uses the same 'W','L' frame as the PLU write, but with a length of 6 and only the 2-byte
        /// department and 4-byte PLU number as payload, then waits for the acknowledgement.
        /// </summary>
        public void DeletePlu(uint deptNumber, uint pluNumber)
        {
            byte[] commandBuffer;
            using (MemoryStream MS = new MemoryStream(sizeShopName1 + 4 + sizeByteCommandAdd))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((byte) 'W');
                BW.Write((byte) 'L'); //кодкоманды
                BW.Write((UInt32) 0); //Общий код
                BW.Write((byte) ','); // Формат команды

                BW.Write((UInt16) 6); //длина пакета, следующих 2 байта
                BW.Write((byte) ':'); //Разделитель ":".
                BW.Write((UInt16) deptNumber);
                BW.Write(pluNumber);
                BW.Write((byte) ':');
                BW.Flush();
                byte[] tempBytes = MS.ToArray();
                byte crc = 0;
                for (int i = startAccChecksum; i < tempBytes.Length; i++)
                {
                    crc += tempBytes[i];
                }
                BW.Write(crc);
                BW.Write((byte) 0x0D);
                BW.Flush();

                commandBuffer = MS.ToArray();
            }

            // Sending command to read
            stream.Write(commandBuffer, 0, commandBuffer.Length);
            stream.Flush();
            CheckResult("Delete plu #" + deptNumber + ":" + pluNumber);
        }
    }
}
