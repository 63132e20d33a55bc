/*
 * Drives a scale over a byte stream using text-and-binary command frames. Each public command
 * builds a frame in a MemoryStream through a BinaryWriter, encodes text with code page 1251, and
 * ends most frames with a one-byte XOR checksum of the body. It writes the frame to the shared
 * stream and then blocks in CheckResult, which reads the reply up to 0x0A and throws a
 * ScaleCL5Exception if the reply holds an error. PLU and message frames are first built with a
 * zero length in the header, and that header is rewritten in place once the body length is known.
 * ReadCurrentStatus instead sends a plain request and parses the weight, price and status reply
 * itself.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace PelbeTec
{
    /// <summary>
    /// Most write frames share one shape: an ASCII header ending in "L&lt;hex length&gt;:", a body,
    /// and one XOR byte taken over the body only. The header length and the checksum start offset
    /// must agree with the header's fixed width.
    /// </summary>
    public class ScaleCL5 : SenderScaleData
    {
        /// <summary>
        /// Every failure raised in this class is of this type and is built through CreateException,
        /// so callers can catch it to tell scale errors apart from other exceptions.
        /// </summary>
        [Serializable()]
        public class ScaleCL5Exception : Exception
        {
            public ScaleCL5Exception(string error) : base(error) { }
            public ScaleCL5Exception(string error, Exception inner) : base(error, inner) { }
        }

        /// <summary>
        /// All text, including headers, tags, names and messages, is encoded with this code page.
        /// Because it is a single-byte code page, the character counts written into headers equal
        /// the byte counts sent.
        /// </summary>
        private const int codepageScale = 1251;

        private const int departmentCount = 100;  // Количество довольно условное,  по документации с 1 по 100 отделов в сообщении

        #region PLU Settins

        /// <summary>
        /// This byte ends the plain-text requests (department clear and status). CheckResult also
        /// treats it as the end of every reply.
        /// </summary>
        private const byte byteEndSend = 0x0A;

        /// <summary>
        /// {0} receives the department number as two hex digits, and the command is followed by
        /// byteEndSend with no length or checksum.
        /// </summary>
        private const string commandDelAllPluOnDepartment = "C04F12,{0}";

        /// <summary>
        /// Message text longer than this many characters is cut to this length before the message
        /// frame is built.
        /// </summary>
        private const int indirectIngredientLength = 400;

        /// <summary>
        /// These offsets equal the fixed header widths: "W30F01,xxxxLxxx:" is 16 characters and
        /// "W02Axxxxx,xxLxxxx:" is 18. The checksum and the body length skip exactly these bytes,
        /// so they must change together with any change to the header formats.
        /// </summary>
        private const int messageStartChecksum = 16;
        private const int pluStartChecksum = 18;

        #endregion

        #region Start GetCommand

        /// <summary>
        /// A failing department-clear reply is read again up to three more times, with 2000 ms
        /// between reads, before ClearPluAndMsg gives up.
        /// </summary>
        private const int clearErrorMax = 3;
        private const int waitClearPlu = 2000;

        /// <summary>
        /// Each PLU field is a pair: a field id, written as two hex digits in the tag, and a type
        /// character. The type character fixes the binary width in AddToWriterCL5Data: 'W' is 2
        /// bytes, 'L' is 4 bytes, and 'B' and 'M' are 1 byte. For example, price 0x06 with type 'L'
        /// becomes "F=06.4C,0004:" followed by 4 bytes.
        /// </summary>
        private const int sendPluDepartmentNumber = 0x01;
        private const char sendPluDepartmentNumberType = 'W';
        private const int sendPluNumber = 0x02;
        private const char sendPluNumberType = 'L';
        private const int sendPluType = 0x04;
        private const char sendPluTypeType = 'M';
        /// <summary>
        /// These are the maximum characters per name field. Longer strings are truncated in
        /// AddToWriterCL5DataStr.
        /// </summary>
        private const int sendPluName1 = 0x0A;
        private const int sendPluName1len = 40;
        private const int sendPluName2 = 0x1E;
        private const int sendPluName2len = 40;
        private const int sendPluName3 = 0x1F;
        private const int sendPluName3len = 40;
        private const int sendPluGroupCode = 0x09;
        private const char sendPluGroupCodeType = 'W';
        private const int sendPluNumberLabel = 0x50;
        private const char sendPluNumberLabelType = 'W';
        private const int sendPluOrigin = 0x37;
        private const char sendPluOriginType = 'W';
        private const int sendPluFixedWeight = 0x64;
        private const char sendPluFixedWeightType = 'L';
        private const int sendPluItemCode = 0x0B;
        private const char sendPluItemCodeType = 'L';
        private const int sendPluPCS = 0x0E;
        private const char sendPluPCStype = 'W';
        private const int sendPluSymbol = 0x0F;
        private const char sendPluSymbolType = 'B';
        private const int sendPluUseFixedPrice = 0x1A;
        private const char sendPluUseFixedPriceType = 'B';
        private const int sendPluPrice = 0x06;
        private const char sendPluPriceType = 'L';
        private const int sendPluTare = 0x0D;
        private const char sendPluTareType = 'L';
        private const int sendPluBarcode = 0x55;
        private const char sendPluBarcodeType = 'W';
        private const int sendPluBarcode2 = 0x56;
        private const char sendPluBarcode2type = 'W';
        private const int sendPluDateCreate = 0x14;
        private const char sendPluDateCreateType = 'W';
        private const int sendPluDatePack = 0x12;
        private const char sendPluDatePackType = 'W';
        private const int sendPluTimePack = 0x13;
        private const char sendPluTimePackType = 'B';
        private const int sendPluDateLife = 0x10;
        private const char sendPluDateLifeType = 'L';
        private const int sendPluTimeLife = 0x11;
        private const char sendPluTimeLifeType = 'B';
        private const int sendPluNumberMsg = 0x19;
        private const char sendPluNumberMsgType = 'W';
        private const int sendPluTextNumber = 0x5A;
        private const char sendPluTextNumberType = 'B';
        /// <summary>
        /// The direct message is sent as a string field with id 0x63 and is truncated to 300
        /// characters.
        /// </summary>
        private const int sendPluDirectMessage = 0x63;
        private const int sendPluDirectMessageLen = 300;

        #endregion

        /// <summary>
        /// These are fixed body lengths. Date/time has six "X=hh." items of 5 characters each,
        /// which gives 30. The barcode settings have nine "a=hh." items of 5 characters each, which
        /// gives 45. The label settings total 21 characters.
        /// </summary>
        private const int sizeDateTimeData = 30;
        private const int countBarcodeSetting = 9;
        private const int sizeSettingBarcode = 45;
        private const int sizeSettingLabel = 21;

        /// <summary>
        /// This must be assigned before any command is called. Commands and replies share this one
        /// stream, so each method assumes the next bytes read are the reply to the frame it has
        /// just written.
        /// </summary>
        public Stream stream { get; set; }

        private LogDEBUG m_logDebug;
        public void PassDEBUG(LogDEBUG logDEBUG)
        {
            m_logDebug = logDEBUG;
        }

        public void SetAdditionalParams(string stArtikul, string stRollNumber, string stPartyNumber,
            uint uiNumberMsg2, uint uiNumberMsg3)
        {
            return;

        }

        #region SetIShidaNumeratorFontAttrs

        public void SetDiscountPrice(uint uiDiscountPrice)
        {
            return;
        }

        public void SetIShidaFontAttrs(bool blDoTextLayout,
            int iNameFontSize, int iNameRows, int iNameCols,
            int iIngredFontSize, int iIngredRows, int iIngredCols)
        {
            return;
        }
        #endregion

        #region SendPluCL5

        /// <summary>
        /// pluStrLogo is passed on as the third name string (field 0x1F, up to 40 characters). The
        /// call returns only after the scale's reply has been read and accepted.
        /// </summary>
        public void SendPLU(
            UInt32 pluDept      /* Отдел */,
            UInt32 pluNumber    /* Номер товара */,
            UInt32 pluType      /* Тип товара */,
            string pluName1     /* Название товара */,
            string pluName2     /* Состав товара  */,
            string pluStrLogo    /* Оригинальное наименование produce and country  */,
            UInt32 pluGroupCode /* Номер становки срока годности */,
            UInt32 pluItemCode  /* Код транзакции */,
            UInt32 pluFixedPrice/* Фиксированная цена товара */,
            UInt32 pluPrice     /* Цена товаре за кг. */,
            UInt32 pluWeightTare  /*Вес тары (в граммах)*/,
            UInt32 pluDatePack   /* Дата упаковки */,
            UInt32 pluTimePack  /* Время упаковки */,
            UInt32 pluDateLife  /* Срок реализации товара по дням */,
            UInt32 pluTimeLife  /* Срок реализации товара по часам */,
            UInt32 pluNumberMsg /* Номер сообщения */,
            String pluTextMessage /* Сообщения TextIndirectIngredient */,
            UInt32 pluNumberLabel /* Номер этикетки */,
            UInt32 pluNumberBarcode    /* Штрихкод */,
            UInt32 pluDateCreate  /* Дата создания PLU*/,
            UInt32 pluTextNumber /* Номер строки с описанием ингридиентов  */
            , UInt32 pluSYmbol
            , UInt32 pluExtPCS
            , UInt32 pluExtOrigin
            , UInt32 pluExtBar2
            , UInt32 pluExtFixedWeight
            , UInt32 pluLP16logoNumber

            )
        {
            SendPLUCL5(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode,
            pluItemCode, pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife,
            pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber
            , pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight);
        }

        #endregion

        #region SendMSGCL5

        /// <summary>
        /// This sends one message record built from pluNumberMsg and pluTextMessage. The product
        /// fields in the signature do not enter the frame.
        /// </summary>
        public void SendMSG(UInt32 pluDept      /* Отдел */,
            UInt32 pluNumber    /* Номер товара */,
            UInt32 pluType      /* Тип товара */,
            string pluName1     /* Название товара */,
            string pluName2     /* Состав товара  */,
            string pluStrLogo   /* Оригинальное наименование produce and country  */,
            UInt32 pluGroupCode /* Интервал установки срока годности. Время жарки или тара. Установка срока годности по дате. */,
            UInt32 pluItemCode  /* Код транзакции */,
            UInt32 pluFixedPrice/* Фиксированная цена товара */,
            UInt32 pluPrice     /* Цена товаре за кг. */,
            UInt32 pluWeightTare  /*Вес тары (в граммах)*/,
            UInt32 pluDatePack   /* Дата упаковки */,
            UInt32 pluTimePack  /* Время упаковки */,
            UInt32 pluDateLife  /* Срок реализации товара по дням */,
            UInt32 pluTimeLife  /* Срок реализации товара по часам */,
            UInt32 pluNumberMsg /* Номер сообщения */,
            String pluTextMessage /* Сообщения TextIndirectIngredient */,
            UInt32 pluNumberLabel /* Номер этикетки */,
            UInt32 pluNumberBarcode    /* Штрихкод */,
            UInt32 pluDateCreate  /* Дата создания PLU*/,
            UInt32 pluTextNumber /* Номер строки с описанием ингридиентов  */
            , UInt32 pluSYmbol
            , UInt32 pluExtPCS
            , UInt32 pluExtOrigin
            , UInt32 pluExtBar2
            , UInt32 pluExtFixedWeight
            , UInt32 pluLP16logoNumber
            )
        {

            SendMSGCL5(pluNumberMsg, pluTextMessage);
        }

        #endregion

        #region ClearPluAndMsg
        /// <summary>
        /// Each department gets one delete command and one reply check. The first department whose
        /// reply still fails after the retries throws, and departments after it are not cleared.
        /// </summary>
        public void ClearPluAndMsg()
        {
            // Departments run from 1 to 100. The department is sent as two hex digits.
            for (int i = 1; i <= departmentCount; i++)
            {
                byte[] dataToSend;

                string str;
                using (MemoryStream stream1 = new MemoryStream())
                {
                    BinaryWriter writer = new BinaryWriter(stream1);

                    // For example, i = 26 gives "1A", so the command text is "C04F12,1A".
                    str = string.Format(commandDelAllPluOnDepartment, i.ToString("X2"));
                    AddToWriterStr(writer, str);

                    // This plain-text command ends with 0x0A and carries no length field or
                    // checksum, unlike the "W…" frames.
                    writer.Write(byteEndSend);

                    writer.Flush();

                    dataToSend = stream1.ToArray();
                }

                stream.Write(dataToSend, 0, dataToSend.Length);
                stream.Flush();

                // Only the reply is re-read; the command is not sent again. Any exception from
                // CheckResult counts as a failure. After the first failure ic goes 1, 2, 3 with a
                // 2000 ms sleep each time, so the fourth failed read (after about 6 s of waiting)
                // throws.
                int ic = 0;
                while (true)
                {
                    try
                    {
                        CheckResult("Clear all plu. Error dept: " + i);
                    }
                    catch
                    {
                        if (ic < clearErrorMax)
                        {
                            ic++;
                            System.Threading.Thread.Sleep(waitClearPlu);
                        }
                        else
                            throw CreateException("CL5000", "Clear all plu. Error dept: " + i);
                        continue;
                    }
                    break;
                }
            }
        }
        #endregion

        /// <summary>
        /// The exception is returned, not thrown, so callers write "throw CreateException(...)".
        /// Every caller in this class passes "CL5000" as the model.
        /// </summary>
        public ScaleCL5Exception CreateException(string model, string error)
        {
            return new ScaleCL5Exception("PelbeTec error. Model " + model + ", error: " + error);
        }

        /// <summary>
        /// The frame is built, written and flushed, and then the method blocks until the reply's
        /// terminating byte. A reply with 'E' after ':' throws from CheckResult.
        /// </summary>
        private void SendMSGCL5(UInt32 msgNumber, string msgText)
        {
            byte[] dataToSend = CreateMsgDataCL5(msgNumber, msgText);
            
            stream.Write(dataToSend, 0, dataToSend.Length);
            stream.Flush();

            CheckResult("Send MSG");
            return;
        }

        #region SendPluBase

        /// <summary>
        /// This follows the same build, write, flush and reply-check sequence as SendMSGCL5, using
        /// the PLU frame.
        /// </summary>
        private void SendPLUCL5(UInt32 pluDept /* Отдел */,
            UInt32 pluNumber    /* Номер товара */,
            UInt32 pluType      /* Тип товара */,
            string pluName1     /* Название товара */,
            string pluName2     /* Состав товара  */,
            string pluName3,
            UInt32 pluGroupCode /* Интервал установки срока годности. Время жарки или тара. Установка срока годности по дате. */,
            UInt32 pluItemCode  /* Код транзакции */,
            UInt32 pluFixedPrice/* Фиксированная цена товара */,
            UInt32 pluPrice     /* Цена товаре за кг. */,
            UInt32 pluWeightTare  /*Вес тары (в граммах)*/,
            UInt32 pluDatePack   /* Дата упаковки */,
            UInt32 pluTimePack  /* Время упаковки */,
            UInt32 pluDateLife  /* Срок реализации товара по дням */,
            UInt32 pluTimeLife  /* Срок реализации товара по часам */,
            UInt32 pluNumberMsg /* Номер сообщения */,
            String pluTextMessage /* Сообщения TextIndirectIngredient */,
            UInt32 pluNumberLabel /* Номер этикетки */,
            UInt32 pluNumberBarcode    /* Штрихкод */,
            UInt32 pluDateCreate  /* Дата создания PLU*/,
            UInt32 pluTextNumber /* Номер строки с описанием ингридиентов  */
            , UInt32 pluSYmbol
            , UInt32 pluExtPCS
            , UInt32 pluExtOrigin
            , UInt32 pluExtBar2
            , UInt32 pluExtFixedWeight
                                      )
        {
            byte[] dataToSend = CreatePluDataCL5(pluDept, pluNumber, pluType, pluName1, pluName2, pluName3,
            pluGroupCode, pluItemCode, pluFixedPrice, pluPrice,
                    pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife,
            pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate,
            pluTextNumber
            , pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight);
            
            stream.Write(dataToSend, 0, dataToSend.Length);
            stream.Flush();

            CheckResult("Send PLU");
            return;
        }

        #endregion

        /// <summary>
        /// The message frame is a 16-byte header "W30F01,&lt;number X4&gt;L&lt;length X3&gt;:",
        /// then "D=&lt;text length X2&gt;.&lt;text&gt;", then an XOR byte over everything after the
        /// header.
        /// </summary>
        private byte[] CreateMsgDataCL5(UInt32 msgNumber, string msgText)
        {
            UInt32 lenMsg = 0;
            string str;

            // Truncation happens before the length is formatted, so the length field reflects the
            // cut text. A null msgText throws on .Length.
            if (msgText.Length > indirectIngredientLength)
                msgText = msgText.Substring(0, indirectIngredientLength);


            using (MemoryStream stream1 = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream1);
                // The header is written with length 000 as a placeholder. It is 16 bytes wide only
                // while msgNumber ≤ 0xFFFF, which keeps messageStartChecksum aligned.
                str = string.Format("W30F01,{0}L{1}:", msgNumber.ToString("X4"), lenMsg.ToString("X3"));
                AddToWriterStr(writer, str);
                // For example, text "ABC" gives the body "D=03.ABC", which is 8 bytes.
                str = string.Format("D={0}.{1}", msgText.Length.ToString("X2"), msgText);
                AddToWriterStr(writer, str);


                // The checksum covers only the body, from byte 16 to the current end, and is
                // appended as the last byte.
                writer.Write(GetBBC(stream1.ToArray(), messageStartChecksum));

                // Tracing "ABC": the stream holds 16 + 8 + 1 = 25 bytes, so lenMsg = 25 − 16 − 1 =
                // 8, and the length is written as "008".
                lenMsg = (UInt32)stream1.Length - messageStartChecksum - 1;

                // The header is rewritten at offset 0 with the same fixed width, so it overwrites
                // the placeholder bytes without moving the body or the checksum.
                stream1.Position = 0;
                str = string.Format("W30F01,{0}L{1}:", msgNumber.ToString("X4"), lenMsg.ToString("X3"));
                AddToWriterStr(writer, str);
                stream1.Position = stream1.Length;
                writer.Flush();
                return stream1.ToArray();
            }

        }

        #region CreatePluDataCL5
        /// <summary>
        /// This uses the same placeholder-and-rewrite scheme as CreateMsgDataCL5, but with an
        /// 18-byte header. Fields are appended in a fixed order, each as a tagged binary value or a
        /// tagged string.
        /// </summary>
        private byte[] CreatePluDataCL5(UInt32 pluDept /* Отдел */,
            UInt32 pluNumber    /* Номер товара */,
            UInt32 pluType      /* Тип товара */,
            string pluName1     /* Название товара */,
            string pluName2     /* Состав товара  */,
            string pluName3,
            UInt32 pluGroupCode /* Интервал установки срока годности. Время жарки или тара. Установка срока годности по дате. */,
            UInt32 pluItemCode  /* Код транзакции */,
            UInt32 pluFixedPrice/* Фиксированная цена товара */,
            UInt32 pluPrice     /* Цена товаре за кг. */,
            UInt32 pluWeightTare  /*Вес тары (в граммах)*/,
            UInt32 pluDatePack   /* Дата упаковки */,
            UInt32 pluTimePack  /* Время упаковки */,
            UInt32 pluDateLife  /* Срок реализации товара по дням */,
            UInt32 pluTimeLife  /* Срок реализации товара по часам */,
            UInt32 pluNumberMsg /* Номер сообщения */,
            String pluTextMessage /* Сообщения TextIndirectIngredient */,
            UInt32 pluNumberLabel /* Номер этикетки */,
            UInt32 pluNumberBarcode    /* Штрихкод */,
            UInt32 pluDateCreate  /* Дата создания PLU*/,
            UInt32 pluTextNumber /* Номер строки с описанием ингридиентов  */
            , UInt32 pluSYmbol
            , UInt32 pluExtPCS
            , UInt32 pluExtOrigin
            , UInt32 pluExtBar2
            , UInt32 pluExtFixedWeight
                                      )
        {
            UInt32 lenMsg = 0;
            string str;

            using (MemoryStream stream1 = new MemoryStream())
            {
                
                BinaryWriter writer = new BinaryWriter(stream1);
                // For example, pluNumber 123 and department 1 give "W02A0007B,01L0000:", which is
                // 18 characters. The width holds only while pluNumber ≤ 0xFFFFF and pluDept ≤
                // 0xFF.
                str = string.Format("W02A{0},{1}L{2}:", pluNumber.ToString("X5"), pluDept.ToString("X2"), lenMsg.ToString("X4"));
                AddToWriterStr(writer, str);

                AddToWriterCL5Data(writer, sendPluDepartmentNumber, sendPluDepartmentNumberType, pluDept);
                AddToWriterCL5Data(writer, sendPluNumber, sendPluNumberType, pluNumber);

                AddToWriterCL5Data(writer, sendPluType, sendPluTypeType, pluType);

                // Each name is truncated to 40 characters. A null name throws inside
                // AddToWriterCL5DataStr.
                AddToWriterCL5DataStr(writer, sendPluName1, pluName1, sendPluName1len);
                AddToWriterCL5DataStr(writer, sendPluName2, pluName2, sendPluName2len);
                AddToWriterCL5DataStr(writer, sendPluName3, pluName3, sendPluName3len);

                AddToWriterCL5Data(writer, sendPluGroupCode, sendPluGroupCodeType, pluGroupCode);

                AddToWriterCL5Data(writer, sendPluNumberLabel, sendPluNumberLabelType, pluNumberLabel);

                AddToWriterCL5Data(writer, sendPluOrigin, sendPluOriginType, pluExtOrigin);
                AddToWriterCL5Data(writer, sendPluFixedWeight, sendPluFixedWeightType, pluExtFixedWeight);
                AddToWriterCL5Data(writer, sendPluItemCode, sendPluItemCodeType, pluItemCode);
                AddToWriterCL5Data(writer, sendPluPCS, sendPluPCStype, pluExtPCS);

                AddToWriterCL5Data(writer, sendPluSymbol, sendPluSymbolType, pluSYmbol);
                // A non-zero fixed price sets the flag to 1 and is sent in the price field instead
                // of the per-kg price. For example, fixed 250 sends flag 1 and price 250, while
                // fixed 0 with price 1500 sends flag 0 and price 1500.
                AddToWriterCL5Data(writer, sendPluUseFixedPrice, sendPluUseFixedPriceType, pluFixedPrice == 0 ? 0u : 1u);
                if (pluFixedPrice == 0)
                    AddToWriterCL5Data(writer, sendPluPrice, sendPluPriceType, pluPrice);
                else
                    AddToWriterCL5Data(writer, sendPluPrice, sendPluPriceType, pluFixedPrice);
                AddToWriterCL5Data(writer, sendPluTare, sendPluTareType, pluWeightTare);

                AddToWriterCL5Data(writer, sendPluBarcode, sendPluBarcodeType, pluNumberBarcode);
                AddToWriterCL5Data(writer, sendPluBarcode2, sendPluBarcode2type, pluExtBar2);

                AddToWriterCL5Data(writer, sendPluDateCreate, sendPluDateCreateType, pluDateCreate);
                AddToWriterCL5Data(writer, sendPluDatePack, sendPluDatePackType, pluDatePack);
                AddToWriterCL5Data(writer, sendPluTimePack, sendPluTimePackType, pluTimePack);
                AddToWriterCL5Data(writer, sendPluDateLife, sendPluDateLifeType, pluDateLife);
                AddToWriterCL5Data(writer, sendPluTimeLife, sendPluTimeLifeType, pluTimeLife);

                AddToWriterCL5Data(writer, sendPluNumberMsg, sendPluNumberMsgType, pluNumberMsg);
                AddToWriterCL5Data(writer, sendPluTextNumber, sendPluTextNumberType, pluTextNumber);
                AddToWriterCL5DataStr(writer, sendPluDirectMessage, pluTextMessage, sendPluDirectMessageLen);

                // The checksum is taken from byte 18 to the end, so it covers every field but not
                // the header.
                writer.Write(GetBBC(stream1.ToArray(), pluStartChecksum));

                // This is the body length without the checksum byte. Four hex digits keep the
                // header width up to 0xFFFF bytes.
                lenMsg = (UInt32)stream1.Length - pluStartChecksum - 1;

                stream1.Position = 0;
                str = string.Format("W02A{0},{1}L{2}:", pluNumber.ToString("X5"), pluDept.ToString("X2"), lenMsg.ToString("X4"));
                AddToWriterStr(writer, str);
                stream1.Position = stream1.Length;
                writer.Flush();

                return stream1.ToArray();
            }
        }
        #endregion

        /// <summary>
        /// The result is the XOR of every byte from Position to the end of the array. For example,
        /// bytes 0x41 and 0x42 give 0x03. A Position at or past the end gives 0x00.
        /// </summary>
        private byte GetBBC(byte[] bs, int Position)
        {
            byte vBBC = 0x00;
            for (int i = Position; i < bs.Length; i++)
                vBBC ^= bs[i];
            return vBBC;
        }

        /// <summary>
        /// Each numeric field is written as the ASCII tag "F=&lt;id X2&gt;.&lt;type byte
        /// X2&gt;,&lt;width X4&gt;:" followed by the value in binary at the width chosen by the
        /// type character.
        /// </summary>
        private UInt32 AddToWriterCL5Data(BinaryWriter bw, UInt32 number, char sim, UInt32 value)
        {
            UInt32 len = 0;
            byte b = (byte)sim;

            // Only 'W', 'L', 'B' and 'M' are accepted. Any other type character throws before
            // anything is written.
            if (sim == 'W')
                len = 0x0002;
            else if (sim == 'L')
                len = 0x0004;
            else if (sim == 'B')
                len = 0x0001;
            else if (sim == 'M')
                len = 0x0001;
            else
                throw CreateException("CL5000", "Sam durak 2");
            // For example, id 0x02 with type 'L' gives the tag "F=02.4C,0004:".
            string str = string.Format("F={0}.{1},{2}:", number.ToString("X2"), b.ToString("X2"), len.ToString("X4"));
            AddToWriterStr(bw, str);
            // BinaryWriter writes little-endian, and the casts drop the higher bits. For example,
            // value 0x12345 at width 'W' is sent as 45 23, and at width 'L' it is sent as 45 23 01
            // 00.
            if (len == 0x0001)
                bw.Write((byte)value);
            else if (len == 0x0002)
                bw.Write((UInt16)value);
            else if (len == 0x0004)
                bw.Write(value);
            else
                throw CreateException("CL5000", "Sam durak 1");
            // The returned count covers only the ASCII tag, not the binary bytes. Callers in this
            // class ignore it.
            return (UInt32)str.Length;
        }

        /// <summary>
        /// String fields use type 'S' (0x53) and carry the text inline after the tag, with its
        /// length in four hex digits.
        /// </summary>
        private UInt32 AddToWriterCL5DataStr(BinaryWriter bw, UInt32 number, string value, UInt32 maxlen)
        {
            byte b = (byte)'S';
            if (value.Length > maxlen)
                value = value.Substring(0, (Int32)maxlen);
            // For example, id 0x0A with "Milk" gives "F=0A.53,0004:Milk".
            string str = string.Format("F={0}.{1},{2}:{3}", number.ToString("X2"), b.ToString("X2"), value.Length.ToString("X4"), value);
            AddToWriterStr(bw, str);

            return (UInt32)str.Length;
        }

        /// <summary>
        /// The byte[] overload writes only the raw bytes. BinaryWriter.Write(string) would add a
        /// length prefix and corrupt the frame.
        /// </summary>
        private void AddToWriterStr(BinaryWriter bw, string value)
        {
           bw.Write(Encoding.GetEncoding(codepageScale).GetBytes(value));
        }

        /// <summary>
        /// Reads the reply byte by byte. Bytes before ':' are skipped. After it, an 'E' marks the
        /// reply as an error and everything from that byte on is collected. Reading stops at
        /// byteEndSend (0x0A).
        /// </summary>
        private void CheckResult(string message)
        {
            string answer = "";
            int state = 0;
            bool isError = false;
            string error = "";

            string message2 = "No init";

            int i = 0;

            while (true)
            {
                int b = -1;

                // Any exception from ReadByte is swallowed and treated the same as end of stream.
                try
                {
                    b = stream.ReadByte();
                }
                catch
                {
                }

                // When nothing more can be read, the method throws, and the message includes how
                // many bytes were read so far.
                if (b == -1)
                    throw CreateException("CL5000", "Error " + message + " no read result. " + i.ToString() + "\n\n");

                answer += (char)b;

                // Before ':' every byte is skipped, including 0x0A. A reply without ':' keeps the
                // loop reading until the stream ends or fails.
                if (state == 0)
                {
                    if (b == ':')
                        state = 1;
                }
                else if (state == 1)
                {
                    // After an 'E', the bytes up to but not including 0x0A are collected. For
                    // example, a reply tail ":E12" followed by 0x0A gives the error text "E12".
                    if (b == 'E')
                    {
                        message2 = b.ToString() + " - " + i.ToString();
                        isError = true;
                    }
                    else if (b == byteEndSend)
                        break;
                }

                if (isError)
                    error += (char)b;
                i++;
            }

            // The error is raised only after the whole reply up to 0x0A has been consumed, so the
            // stream is left at the end of that reply.
            if (isError)
                throw CreateException("CL5000", "Error " + message + ", error:" + error + "\n\n" + message2 + "\n\n");
        }

        #region SendDateTime
        /// <summary>
        /// The date and time are sent as one fixed 30-byte body of hex two-digit values, followed
        /// by a checksum and a reply check.
        /// </summary>
        public void SendDateTime( UInt32 year, UInt32 month, UInt32 day,
                    UInt32 hour, UInt32 min,  UInt32 sec)
        {
            // Only the last two digits of the year are kept. For example, 2024 becomes 24, which
            // is sent as "18".
            year %= 100;
            byte[] dataToSend;
            string str;

            using (MemoryStream stream1 = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream1);

                // The header "W45F01,00L1E:" is 13 characters. Each value is two hex digits, so 59
                // seconds is sent as "3B". A value above 0xFF would widen the body beyond the
                // declared 30 bytes.
                str = string.Format("W45F01,00L{6}:Y={0}.M={1}.D={2}.h={3}.m={4}.s={5}.",
                    year.ToString("X2"), month.ToString("X2"), day.ToString("X2"), hour.ToString("X2"), min.ToString("X2"),
                    sec.ToString("X2"), sizeDateTimeData.ToString("X2"));
                AddToWriterStr(writer, str);

                // str.Length − 30 is the offset where the body starts, so only the body bytes are
                // checksummed.
                writer.Write(GetBBC(stream1.ToArray(), str.Length - sizeDateTimeData));

                writer.Flush();

                dataToSend = stream1.ToArray();
            }
            stream.Write(dataToSend, 0, dataToSend.Length);
            stream.Flush();

            CheckResult("Send datetime");
        }
        #endregion

        #region SendShopName
        /// <summary>
        /// The body carries three length-prefixed strings in the order P (name1), T
        /// (name3telnumber) and S (name2orAddress). A null argument throws on .Length.
        /// </summary>
        public void SendShopName(UInt32 shopNumber, string name1, string name2orAddress, string name3telnumber)
        {
            byte[] dataToSend;
            string str;

            using (MemoryStream stream1 = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream1);
                string tmpword;

                // For example, name1 "Shop" gives "P=04.Shop". Each length is two hex digits, so
                // strings up to 255 characters keep that width.
                tmpword = string.Format("P={0}.{1}T={2}.{3}S={4}.{5}", name1.Length.ToString("X2"), name1,
                    name3telnumber.Length.ToString("X2"), name3telnumber,
                    name2orAddress.Length.ToString("X2"), name2orAddress);

                // The header length field is the body's character length, and the shop number is
                // written as three hex digits.
                str = string.Format("W32F01,{0}L{1}:{2}", shopNumber.ToString("X3"), tmpword.Length.ToString("X4"), tmpword);
                AddToWriterStr(writer, str);

                // The checksum starts at the first body byte, computed as str.Length −
                // tmpword.Length, whatever the header's actual width.
                writer.Write(GetBBC(stream1.ToArray(), str.Length - tmpword.Length));

                writer.Flush();

                dataToSend = stream1.ToArray();
            }
            stream.Write(dataToSend, 0, dataToSend.Length);
            stream.Flush();

            CheckResult("Send shopname");
        }
        #endregion

        #region SendSpeedkey
        /// <summary>
        /// The PLU number is bound to a key slot. The body is always the 4-byte binary PLU number.
        /// </summary>
        public void SendSpeedkey(UInt32 SpeedkeyNumber, UInt32 SpeedkeyType, UInt32 keyNumber, UInt32 pluNumber)
        {
            byte[] dataToSend;
            string str;

            using (MemoryStream stream1 = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream1);

                // SpeedkeyType and SpeedkeyNumber + 4 are formatted in decimal, while keyNumber is
                // in hex. For example, type 5, number 1 and key 10 give "W04F0515,00AL04:".
                str = string.Format("W04F0{0}1{1},{2}L04:", SpeedkeyType, (SpeedkeyNumber + 0x04), keyNumber.ToString("X3"));
                AddToWriterStr(writer, str);

                // The PLU number is written as 4 little-endian bytes, which matches the "L04"
                // length in the header.
                writer.Write(pluNumber);

                // The checksum starts at str.Length, so it covers only the 4 PLU bytes.
                writer.Write(GetBBC(stream1.ToArray(), str.Length));

                writer.Flush();

                dataToSend = stream1.ToArray();
            }
            stream.Write(dataToSend, 0, dataToSend.Length);
            stream.Flush();

            CheckResult("Send speedkey");
        }
        #endregion

        #region SendSettingsLabelBarcode
        /// <summary>
        /// Two frames are sent in turn, the label settings and then the barcode settings, and each
        /// waits for its own reply.
        /// </summary>
        public void SendSettingsLabelBarcode(UInt32 GlobalLabel, UInt32 GlobalBarcode, Boolean CLGlobalLabelHasPriority,
                                    UInt32 CLLabelLengthInMM, UInt32 CLTotalLabel, Boolean CLLabelInvert)
        {
            byte[] dataToSend;
            string str;

            using (MemoryStream stream1 = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream1);

                // The header is "W45F06,00L15:", where 0x15 = 21 is the body length.
                str = string.Format("W45F06,00L{0}:", sizeSettingLabel.ToString("X2"));
                AddToWriterStr(writer, str);

                // The body is built piece by piece as "U=hh.a=hhh.c=hhh.S=h.". For example,
                // priority on, label 1, total 2 and no inversion give "U=01.a=001.c=002.S=0.",
                // which is 21 characters. Label numbers above 0xFFF would widen it.
                AddToWriterStr(writer, "U=");

                Int32 CLLabelUseGlobalLabel;

                if (CLGlobalLabelHasPriority)
                    CLLabelUseGlobalLabel = 1;
                else
                    CLLabelUseGlobalLabel = 0;

                AddToWriterStr(writer, CLLabelUseGlobalLabel.ToString("X2"));
                AddToWriterStr(writer, ".a=");

                AddToWriterStr(writer, GlobalLabel.ToString("X3"));
                AddToWriterStr(writer, ".c=");

                AddToWriterStr(writer, CLTotalLabel.ToString("X3"));
                AddToWriterStr(writer, ".S=");

                Int32 CLLabelInvertCLInt;

                if (CLLabelInvert)
                    CLLabelInvertCLInt = 1;
                else
                    CLLabelInvertCLInt = 0;

                AddToWriterStr(writer, CLLabelInvertCLInt.ToString("X1"));
                AddToWriterStr(writer, ".");

                // Starting at str.Length skips the header, so the checksum covers the 21 body
                // bytes.
                writer.Write(GetBBC(stream1.ToArray(), str.Length));

                writer.Flush();

                dataToSend = stream1.ToArray();
            }
            stream.Write(dataToSend, 0, dataToSend.Length);
            stream.Flush();

            // CheckResult throws on an error reply, so the barcode frame is sent only after the
            // label frame is accepted.
            CheckResult("Send label settings");


            using (MemoryStream stream1 = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream1);
                byte alfa;

                // The header is "W45F07,00L2D:", where 0x2D = 45 is the body length.
                str = string.Format("W45F07,00L{0}:", sizeSettingBarcode.ToString("X2"));
                AddToWriterStr(writer, str);

                // Nine entries 'a' through 'i' all carry the same GlobalBarcode. For example, 5
                // gives "a=05.b=05.…i=05.", which is 45 characters.
                for (Int32 i = 0; i < countBarcodeSetting; ++i)
                {
                    alfa = (byte)'a';

                    alfa += (byte)i;

                    AddToWriterStr(writer, ((char)alfa).ToString() + '=');

                    AddToWriterStr(writer, GlobalBarcode.ToString("X2"));

                    AddToWriterStr(writer, ".");

                }
                writer.Write(GetBBC(stream1.ToArray(), str.Length));

                writer.Flush();

                dataToSend = stream1.ToArray();
            }

            stream.Write(dataToSend, 0, dataToSend.Length);
            stream.Flush();

            CheckResult("Send barcode settings");
        }
        #endregion

        #region ReadCurrentStatus
        /// <summary>
        /// A status request is sent and the reply is parsed field by field. Fields missing from the
        /// reply come back as 0.
        /// </summary>
        public void ReadCurrentStatus(out string statusWeight, out string statusPrice, out string statusWeightTare,
            out Boolean statusStable, out UInt32 statusDept, out UInt32 statusPlu)
        {
            byte[] dataToSend;
            string str;

            using (MemoryStream stream1 = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream1);
                // This is a plain-text request ended by 0x0A, with no length field or checksum.
                str = "I60A60";
                AddToWriterStr(writer, str);
                writer.Write(byteEndSend);
                writer.Flush();

                dataToSend = stream1.ToArray();
            }
            stream.Write(dataToSend, 0, dataToSend.Length);
            stream.Flush();

            BinaryReader reader = new BinaryReader(stream);

            // The reply must start with the 5 bytes "I60:L". A short read or any other prefix
            // throws.
            if (Encoding.ASCII.GetString(reader.ReadBytes(5)) != "I60:L")
                throw CreateException("CL5000", "Error get status 1");

            string str1 = "";
            // Hex length digits are read up to ','. For example, "1A," gives dataLen 26. This read
            // does not go through CheckResult, and end of stream throws from BinaryReader.
            byte bt1 = reader.ReadByte();
            while (bt1 != 0x2C)
            {
                str1 += (char)bt1;
                bt1 = reader.ReadByte();
            }

            int dataLen = Int32.Parse(str1, System.Globalization.NumberStyles.AllowHexSpecifier);
            int bytesRead = 0;
            int weight = 0, price = 0, tare = 0, stable = 0, dept = 0, plu = 0, decimalPointWeight = 0, decimalPointPrice = 0;
            // Each field is a code byte followed by a value read by ReadInt. bytesRead counts
            // every consumed byte, including separators and the '.' terminators, so the loop stops
            // once dataLen bytes have been consumed.
            while (bytesRead < dataLen)
            {
                byte fieldCode = reader.ReadByte();
                bytesRead++;
                switch ((char)fieldCode)
                {
                    case 'W':
                        weight = ReadInt(reader, ref bytesRead);
                        break;
                    case 'P':
                        price = ReadInt(reader, ref bytesRead);
                        break;
                    case 'T':
                        // 'T' has one extra byte before its value, which is read and discarded.
                        reader.ReadByte();
                        bytesRead++;
                        tare = ReadInt(reader, ref bytesRead);
                        break;
                    case 'S':
                        stable = ReadInt(reader, ref bytesRead);
                        break;
                    case 'D':
                        dept = ReadInt(reader, ref bytesRead);
                        break;
                    case 'N':
                        plu = ReadInt(reader, ref bytesRead);
                        break;
                    case 'w':
                        decimalPointWeight = ReadInt(reader, ref bytesRead);
                        break;
                    case 'p':
                        decimalPointPrice = ReadInt(reader, ref bytesRead);
                        break;
                    // For an unknown code only the code byte is consumed, and the next byte is
                    // then read as a field code.
                    default:
                        break;
                }
            }

            // One byte after the counted data is read and discarded.
            reader.ReadByte();
            // Tare is scaled with the weight's decimal places because the reply has no separate
            // decimal-point field for tare.
            statusWeight = floatToString(weight, (UInt32)decimalPointWeight);
            statusPrice = floatToString(price, (UInt32)decimalPointPrice);
            statusWeightTare = floatToString(tare, (UInt32)decimalPointWeight);
            statusStable = stable == 1;
            statusDept = (UInt32)dept;
            statusPlu = (UInt32)plu;
        }

        /// <summary>
        /// The first byte after the field code is discarded. Bytes are then collected up to '.',
        /// which is consumed but not kept. For example, "=1250." returns 1250 and adds 6 to
        /// bytesRead.
        /// </summary>
        private Int32 ReadInt(BinaryReader br, ref Int32 bytesRead)
        {
            string temp = "";
            byte b =  br.ReadByte();
            bytesRead++;
            while (true)
            {
                b =  br.ReadByte();
                bytesRead++;
                if (b == 0x2E)
                    break;
                temp += (char)b;
            }
            // The value is parsed as decimal. An empty or non-numeric value throws
            // FormatException.
            return Int32.Parse(temp);
        }

        /// <summary>
        /// The integer is divided by 10^decimalPoint. For example, 1234 with 2 gives "12.34",
        /// formatted with the current culture's decimal separator. A value of 0 for decimalPoint
        /// returns the integer unchanged.
        /// </summary>
        private string floatToString(Int32 value, UInt32 decimalPoint)
        {
            if (decimalPoint == 0)
                return value.ToString();
            decimal c = value;
            c = c / (decimal)Math.Pow(10.0, decimalPoint);
            string str = c.ToString();
            return str;
        }
        #endregion
    }

}
