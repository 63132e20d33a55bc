/*
 * Drives a label-printing scale over a byte stream with a simple request and acknowledge protocol.
 * Each operation writes 0x01, waits for 0x01 back, writes one command frame built with a
 * little-endian BinaryWriter, and then expects 0xAA as confirmation. Every command shares the
 * stream property, which must be set before any call; there is no locking and each exchange
 * assumes the replies are its own, so calls must not overlap. Failures are thrown as
 * ScaleLP16Exception built by CreateException. SendPLU, SendMSG and ClearPluAndMsg wrap single
 * transfers in retry loops with a 300 ms pause, and text fields are encoded with code page 866 and
 * padded to fixed widths.
 */
using System.IO;
using System.Text;
using System.Threading;
using System;

namespace PelbeTec
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class ScaleLP16 : SenderScaleData
    {
        /// <summary>
        /// Upper bound of the range that ClearPluAndMsg walks; PLUs 1 through this value are
        /// cleared with one command each.
        /// </summary>
        const UInt32 pluMaxNumber = 4000; // 4000 PLU 

        /// <summary>
        /// Retry limit used only by ClearPluAndMsg: with 4, each PLU gets up to five attempts
        /// before the exception is rethrown. SendPLU and SendMSG use their own limit of 2.
        /// </summary>
        const UInt32 retry = 4;
        /// <summary>
        /// Pause in milliseconds between attempts in every retry loop here.
        /// </summary>
        const UInt32 retrySleep = 300;
        /// <summary>
        /// Connection to the scale, shared by every command and required before use. Only
        /// SendMSGLP16 checks it for null, and it then returns without sending; the other methods
        /// dereference it directly.
        /// </summary>
        public Stream stream { get; set; }
        private LogDEBUG m_logDebug;

        public void PassDEBUG(LogDEBUG logDEBUG)
        {
            m_logDebug = logDEBUG;
        }

        public void SetAdditionalParams(string stArtikul, string stRollNumber, string stPartyNumber, uint uiNumberMsg2, uint uiNumberMsg3)
        {
        }
        public void SetDiscountPrice(uint uiDiscountPrice)
        {
        }
        public void SetIShidaFontAttrs(bool blDoTextLayout, int iNameFontSize, int iNameRows, int iNameCols, int iIngredFontSize, int iIngredRows, int iIngredCols){}
        /// <summary>
        /// One attempt sends the optional message and then the PLU record, and any exception
        /// restarts the whole attempt, so the message is sent again as well. Because the loop
        /// retries while retries &lt;= 2, there are three attempts in total with 300 ms pauses, and
        /// after the third failure the last exception is rethrown. Only number, price, item code,
        /// message number, life, tare, group code, both names and the two logo values are passed on
        /// to the scale.
        /// </summary>
        public void SendPLU(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType,
                           String pluName1, String pluName2, String pluStrLogo,
                           UInt32 pluGroupCode, UInt32 pluItemCode, UInt32 pluFixedPrice, UInt32 pluPrice,
                           UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack,
                           UInt32 pluDateLife, UInt32 pluTimeLife,
                           UInt32 pluNumberMsg, String pluTextMessage, UInt32 pluNumberLabel,
                           UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol,
			   UInt32 pluExtPCS, UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight,
			   UInt32 pluLP16logoNumber)
        {
            int retries = 0;

            while (true)
            {
                try
                {
                    // The message is uploaded only when it has a nonzero number and nonempty text,
                    // and it always goes before the PLU record within the same attempt.
                    if ((pluNumberMsg > 0) && (pluTextMessage.Length > 0))
                    {
                        SendMSGLP16(pluNumberMsg, pluTextMessage);
                    }
                    SendPLULP16(pluNumber, pluPrice, pluItemCode,
                                pluNumberMsg, pluDateLife, pluWeightTare,
                                pluGroupCode, pluName1, pluName2, pluLP16logoNumber, pluStrLogo);
                }
                catch (Exception err)
                {
                    retries++;
                    // After the first and second failures the loop waits and tries again; the
                    // third failure rethrows.
                    if (retries <= 2)
                    {
                        Thread.Sleep((int)retrySleep);
                    }
                    else
                    {
                        throw err;
                    }
                    continue;
                }
                // Reached only when every transfer in the attempt succeeded.
                break;
            }
        }


        public void SendMSG(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType, String pluName1, String pluName2,
                 String pluStrLogo, UInt32 pluGroupCode, UInt32 pluItemCode, UInt32 pluFixedPrice, UInt32 pluPrice,
                 UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack, UInt32 pluDateLife,
                 UInt32 pluTimeLife, UInt32 pluNumberMsg, String pluTextMessage, UInt32 pluNumberLabel, 
                 UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol,
                 UInt32 pluExtPCS, UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight,
                 UInt32 pluLP16logoNumber)
        {
            // Uploads only the text under pluNumberMsg and ignores every other parameter. It uses
            // the same three-attempt retry as SendPLU. When no stream is set, SendMSGLP16 returns
            // at once, so this method completes without sending anything.
            int retries = 0;
            while (true)
            {
                try
                {

                    SendMSGLP16(pluNumberMsg, pluTextMessage);
                }
                catch (Exception err)
                {
                    retries++;
                    if (retries <= 2)
                    {
                        Thread.Sleep((int)retrySleep);
                    }
                    else
                    {
                        throw err;
                    }
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Thrown for protocol failures, either when no reply arrives within the timeout or when
        /// the reply byte is not the one expected.
        /// </summary>
        public class ScaleLP16Exception : Exception
        {
            public ScaleLP16Exception(string error) : base(error) { }
            public ScaleLP16Exception(string error, Exception inner) : base(error, inner) { }
        }

        public ScaleLP16Exception CreateException(string model, String error)
        {
            // Gives every protocol failure the same prefix. For example, model "LP16" with error
            // "x" gives "PelbeTec error. Model LP16, error: x".
            return new ScaleLP16Exception("PelbeTec error. Model " + model + ", error: " + error);
        }


        public void ClearPluAndMsg()
        {
            // Clears PLUs 1 to 4000 one at a time, giving each up to five attempts with 300 ms
            // pauses. If a PLU still fails after that, the exception ends the whole loop and later
            // numbers are left untouched. Only the PLU delete command is sent here.
            for (UInt32 i = 1; i <= pluMaxNumber; i++)
            {
                // The counter is reset for every PLU, so failures on earlier numbers do not use up
                // attempts for later ones.
                int retries = 0;

                while (true)
                {
                    try
                    {
                        ClearPluLP16(i);
                    }
                    catch (Exception err)
                    {
                        retries++;
                        if (retries <= retry)
                        {
                            Thread.Sleep((int)retrySleep);
                        }
                        else
                        {
                            throw err;
                        }
                        continue;
                    }
                    break;
                }

            }
        }


        // 1.5
        void ClearPluLP16(UInt32 number)
        {
            // Deletes one PLU. After the 0x01/0x01 handshake it sends a five-byte frame, command
            // 0x8D followed by the number as a little-endian UInt32, and then waits for 0xAA. For
            // number 5 the frame is 8D 05 00 00 00. The initial array is replaced by
            // GetAnswerBytes.
            Byte[] cr = new Byte[128];

            stream.WriteByte(0x01);
            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Write 1, scale not answer");
            }
            // Only the first received byte is checked; any further bytes delivered by the same
            // read are ignored.
            if (cr[0] != 0x01)
            {
                throw CreateException("LP16", "Send adr ok, recv != 1");
            }

            using (MemoryStream memoryStream = new MemoryStream(8))
            using (BinaryWriter bw = new BinaryWriter(memoryStream))
            {
                bw.Write((byte)0x8D);
                bw.Write(number);

                bw.Flush();
                Byte[] cmd = memoryStream.ToArray();
                stream.Write(cmd, 0, cmd.Length);
            }

            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Send del command, scale is not answer");
            }
            if (cr[0] != 0xAA)
            {
                throw CreateException("LP16", "Not Complete Delete Command.");
            }
            cr[0] = 0x00;
        }


        // 1.0
        void SendPLULP16(UInt32 number, UInt32 price, UInt32 item, UInt32 msgN, UInt32 life, UInt32 tare,
                         UInt32 groupCode, String name1, String name2, UInt32 logo, string logoStr)
        {
            // Uploads one PLU record after the 0x01 handshake. The frame is built by
            // CreatePluDataLP16, with the two names passed as a string array, and the scale must
            // confirm it with 0xAA.
            Byte[] cr = new Byte[128];
            Byte[] pluData = null;

            stream.WriteByte(0x01);
            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Send PLU: write(1) ==> No Answer.");
            }
            if (cr[0] != 0x01)
            {
                throw CreateException("LP16", "Send PLU: write(1) .");
            }

            pluData = CreatePluDataLP16(number, price, item, msgN, life, tare, groupCode,
                                          new string[] { name1, name2 }, logo, logoStr);
            // The whole frame goes out in one write, and the reply is read only afterwards.
            stream.Write(pluData, 0, pluData.Length);

            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Send PLU: scale not answer.");
            }
            if (cr[0] != 0xAA)
            {
                throw CreateException("LP16", "Send PLU: write(1) .");
            }
            cr[0] = 0x00;
        }
        /// <summary>
        /// Polls the stream every 8 ms for up to 640 ms (80 × 8) and returns on the first read that
        /// yields at least one byte. The out value is the whole 128-byte array, so bytes past the
        /// count read stay zero; callers only look at index 0. Read exceptions are swallowed and
        /// polling continues, so a stream whose reads throw looks the same as a silent scale: the
        /// result is false with a null buffer. The timeout is checked only between reads, so a read
        /// that blocks is not cut short.
        /// </summary>
        Boolean GetAnswerBytes(out Byte[] bAnswerBuff)
        {
            DateTime tstart = DateTime.MinValue;
            Byte[] cr = new Byte[128];
            Byte[] ret = null;
            int iReadBytes = 0;
            Boolean fgReciveSuccess = false;
            Boolean fgRecive = false;

            tstart = DateTime.Now;
            while (true)
            {
                Thread.Sleep(8);
                // The check comes before the read, so the first read happens after an 8 ms sleep
                // and no new read starts once 640 ms have passed.
                if (DateTime.Now.Subtract(tstart).TotalMilliseconds >= 80 * 8)
                {
                    break;                               // timeout
                }

                try
                {
                    iReadBytes = stream.Read(cr, 0, cr.Length);

                    if (iReadBytes > 0)
                    {
                        fgReciveSuccess = true;
                        break;
                    }
                }
                catch
                {
                }
            }
            if (fgReciveSuccess == true)
            {
                ret = cr;
                fgRecive = true;
            }
            // On timeout ret is still null, so callers must test the return value before they
            // index the buffer.
            bAnswerBuff = ret;
            return fgRecive;
        }


        // 1.4
        void SendMSGLP16(UInt32 number, string text)
        {
            // Uploads message text under a number. It performs the handshake, sends the 403-byte
            // frame from CreateMsgDataLP16 and expects 0xAA back.
            Byte[] cr = new Byte[128];
            Byte[] cmdSend = null;

            if (stream == null)
            {
                return;
            }

            stream.WriteByte(0x01);
            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Write 1 and No Answer: if (iReadBytes == 0)");
            }
            if (cr[0] != 0x01)
            {
                throw CreateException("LP16", "Write 1 and Answer byte <> 1");
            }

            cmdSend = CreateMsgDataLP16(number, text);
            stream.Write(cmdSend, 0, cmdSend.Length);

            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Scale is Not Answer.");
            }
            if (cr[0] != 0xAA)
            {
                throw CreateException("LP16", "Receive byte <> 0xAA");
            }
            cr[0] = 0x00;
        }

        /*
        1.1.1. Назначение: Задание текста подзаголовка сообщения 1 (стоит сразу за заголовком).
        Формат команды: 1xPPPPTTTTTTTT…TTTTTT2x3xXxYyMNPЦТККККДддммГггс4xUU5xООООО6xDD7xAAAAAA88, где
        T…T - Текст подзаголовка (до 400 символов). 
        1.2. Назначение: Задание текста сообщения 2 (выводится слева по центру этикетке после цен).
        Формат команды: 1xPPPPTTTTTTTT…TTTTTT2x3xXxYyMNPЦТККККДддммГггс4xUU5xООООО6xDD7xAAAAAA88, где
        T…T – текст сообщения 2 (до 400 символов). 
        1.4. Назначение: Задание текста 1, 2 или 3 (объемное, красного цвета).
        Формат команды: 1xPPPPTTTTTTTT…TTTTTT2x3xXxYyMNPЦТККККДддммГггс4xUU5xООООО6xDD7xAAAAAA88, где
        T…T - текст сообщения 1, 2 или 3 (до 400 символов). 
        1.3. Назначение: Задание текста 3 (выводится по центру безе чека и этикетки (замещает их)).
        Формат команды: 1xPPPPTTTTTTTT…TTTTTT2x3xXxYyMNPЦТККККДддммГггс4xUU5xООООО6xDD7xAAAAAA88, где
        T…T – текст сообщения 3 (до 400 символов). 
        
        Примечание. Запись команды с аргументом длины 0 приводит к печати без сообщения.
        */
        byte[] CreateMsgDataLP16(UInt32 number, string msgText)
        {
            // Builds the message frame from command 0x84, the number as a little-endian UInt16 and
            // exactly 400 text bytes. Only the low 16 bits of the number are kept, so 65537
            // becomes 1. Shorter text is padded with spaces and longer text is cut to 400
            // characters before encoding. Code page 866 maps each character to one byte, so btext
            // holds exactly 400 bytes. Example: number 3 with text "AB" gives 84 03 00, then the
            // bytes of 'A' and 'B' and 398 space bytes, 403 bytes in all.
            using (MemoryStream memoryStream = new MemoryStream(100))
            using (BinaryWriter bw = new BinaryWriter(memoryStream))
            {
                bw.Write((byte)0x84);
                bw.Write((UInt16)number);

                // 400 bytes
                if (msgText.Length < 400)
                {
                    msgText = msgText + new string(' ', 400 - msgText.Length);
                }
                if (msgText.Length > 400)
                {
                    msgText = msgText.Substring(0, 400);
                }
                byte[] btext = Encoding.GetEncoding(866).GetBytes(msgText);
                bw.Write(btext, 0, 400);

                bw.Flush();
                Byte[] cmd = memoryStream.ToArray();
                
                return cmd;
            }
        }


        // 2
        public void SendDateTime(UInt32 year, UInt32 month, UInt32 day, UInt32 hour, UInt32 min, UInt32 sec)
        {
            // Sets the scale clock in two separate transactions, date (0x99) and then time (0x9A),
            // and each needs its own 0x01 and 0xAA replies. Every value is sent as two bytes
            // holding its tens and units digits, so each value is expected in 0 to 99. If the time
            // transaction fails, the date has already been changed.
            Byte[] cr = new Byte[128];
            Byte[] cmdSend = null;

            stream.WriteByte(0x01);
            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Write 1(date), Scale is Not Answer.");
            }
            if (cr[0] != 0x01)
            {
                throw CreateException("LP16", "Write 1(date), Scale is Bad Answer (<> 1).");
            }

            using (MemoryStream memoryStream = new MemoryStream(100))
            using (BinaryWriter bw = new BinaryWriter(memoryStream))
            {
                bw.Write((byte)0x99);
                // Day, month and year digits are sent in that order; day 25 yields 02 05.
                bw.Write((byte)(day / 10));
                bw.Write((byte)(day % 10));
                bw.Write((byte)(month / 10));
                bw.Write((byte)(month % 10));
                // Only the last two digits are kept. For example, 123 becomes 23 and is sent as 02
                // 03.
                year = year % 100;
                bw.Write((byte)(year / 10));
                bw.Write((byte)(year % 10));

                bw.Flush();
                cmdSend = memoryStream.ToArray();
            }
            stream.Write(cmdSend, 0, cmdSend.Length);

            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Send Date. Scale is Not Answer.");
            }
            if (cr[0] != 0xAA)
            {
                throw CreateException("LP16", "Send Date. Scale is Bad Answer (<> AA).");
            }

            stream.WriteByte(0x01);
            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Write 1(time), Scale is Not Answer.");
            }
            if (cr[0] != 0x01)
            {
                throw CreateException("LP16", "Write 1(time), Scale is Bad Answer (<> 1).");
            }

            using (MemoryStream memoryStream = new MemoryStream(100))
            using (BinaryWriter bw = new BinaryWriter(memoryStream))
            {
                // For hour 14, minute 5 and second 9, the frame is 9A 01 04 00 05 00 09.
                bw.Write((byte)0x9A);
                bw.Write((byte)(hour / 10));
                bw.Write((byte)(hour % 10));
                bw.Write((byte)(min / 10));
                bw.Write((byte)(min % 10));
                bw.Write((byte)(sec / 10));
                bw.Write((byte)(sec % 10));

                bw.Flush();
                cmdSend = memoryStream.ToArray();
            }
            stream.Write(cmdSend, 0, cmdSend.Length);

            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Send Time. Scale is Not Answer.");
            }
            if (cr[0] != 0xAA)
            {
                throw CreateException("LP16", "Send Time. Scale is Bad Answer (<> AA).");
            }
        }


        // 3
        public void SendShopName(UInt32 shopNumber, string name1, string name2orAddress, string name3telnumber)
        {
            // Sends two shop-name lines with command 0x94, giving a 57-byte frame. Each line is
            // cut to 28 characters, encoded with code page 866 and padded with zero bytes to
            // exactly 28 bytes; for example, "ABC" becomes 41 42 43 followed by 25 zero bytes.
            // Only name1 and name2orAddress are transmitted.
            Byte[] cr = new Byte[128];
            Byte[] cmdSend = null;

            stream.WriteByte(0x01);
            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Shop Name. Write 1. Scale is Not Answer.");
            }
            if (cr[0] != 0x01)
            {
                throw CreateException("LP16", "Shop Name. Write 1. Scale is Bad Answer (<> 1).");
            }

            using (MemoryStream memoryStream = new MemoryStream(100))
            using (BinaryWriter bw = new BinaryWriter(memoryStream))
            {
                bw.Write((byte)0x94);
                if (name1.Length > 28)
                {
                    name1 = name1.Substring(0, 28);
                }
                byte[] barr = Encoding.GetEncoding(866).GetBytes(name1);
                bw.Write(barr);
                // Padding is computed from the encoded byte count, so the field is always 28 bytes
                // wide.
                for (int i = 0; i < 28 - barr.Length; i++)
                {
                    bw.Write((byte)0x00);
                }

                // name2orAddress
                if (name2orAddress.Length > 28)
                {
                    name2orAddress = name2orAddress.Substring(0, 28);
                }
                barr = Encoding.GetEncoding(866).GetBytes(name2orAddress);
                bw.Write(barr);
                for (int i = 0; i < 28 - barr.Length; i++)
                {
                    bw.Write((byte)0x00);
                }

                bw.Flush();
                cmdSend = memoryStream.ToArray();
            }
            stream.Write(cmdSend, 0, cmdSend.Length);

            if (GetAnswerBytes(out cr) == false)
            {
                throw CreateException("LP16", "Shop Name Write. Scale is Not Answer.");
            }
            if (cr[0] != 0xAA)
            {
                throw CreateException("LP16", "Shop Name Write. Scale is Bad Answer (<> AA).");
            }
        }


        // 7
        public void SendSpeedkey(UInt32 SpeedkeyNumber, UInt32 SpeedkeyType, UInt32 keyNumber, UInt32 pluNumber)
        {
        // Assigns a PLU to a key with command 0x8B in a six-byte frame. The PLU number follows as
        // a little-endian UInt32, and then the key number cut to one byte, so key 300 is sent as
        // 44. Only keyNumber and pluNumber are sent, with the same handshake and 0xAA check as the
        // other commands.
        Byte[] cr = new Byte[128];
        Byte[] cmdSend = null;

        stream.WriteByte(0x01);
        if (GetAnswerBytes(out cr) == false)
        {
            throw CreateException("LP16", "Shop Speed Key. Write 1. Scale is Not Answer.");
        }
        if (cr[0] != 0x01)
        {
            throw CreateException("LP16", "Shop Speed Key. Write 1. Scale is Bad Answer (<> 1).");
        }

        using (MemoryStream memoryStream = new MemoryStream(100))
        using (BinaryWriter bw = new BinaryWriter(memoryStream))
        {
            bw.Write((byte)0x8B);   // Keyboard control (Set Key pluNumber)
            bw.Write(pluNumber);
            bw.Write((byte)keyNumber);
            bw.Flush();

            cmdSend = memoryStream.ToArray();
        }
        stream.Write(cmdSend, 0, cmdSend.Length);

        if (GetAnswerBytes(out cr) == false)
        {
            throw CreateException("LP16", "Shop Speed Key. Scale is Not Answer.");
        }
        if (cr[0] != 0xAA)
        {
            throw CreateException("LP16", "Shop Speed Key. Scale is Bad Answer (<> AA).");
        }
    }


        // 11
        public void SendSettingsLabelBarcode(UInt32 GlobalLabel, UInt32 GlobalBarcode,
                                             Boolean CLGlobalLabelHasPriority, UInt32 CLLabelLengthInMM,
                                             UInt32 CLTotalLabel, Boolean CLLabelInvert)
        {
            // Performs a read-modify-write of the settings block. It reads every current setting
            // with GetSettings, replaces only the label and barcode codes, and writes the block
            // back with SetSettings, so the other settings keep the values the scale reported. The
            // CL parameters take no part in this.
            UInt32 dept, label, barcode, adjust, weightAutoPrint;
            Boolean priceEdit, priceEditSave, printPluNumber, printGroup, printDatePack, printLife;
            Boolean printLabelNumber, printTimePack;

            this.GetSettings(out dept, out label, out barcode, out adjust,
                             out priceEdit, out priceEditSave, out printPluNumber,
                             out printGroup, out printDatePack, out printLife,
                             out printLabelNumber, out printTimePack, out weightAutoPrint);

            label = GlobalLabel;
            barcode = GlobalBarcode;

            SetSettings(dept, label, barcode, adjust, priceEdit, priceEditSave,
                        printPluNumber, printGroup, printDatePack, printLife,
                        printLabelNumber, printTimePack, weightAutoPrint);
        }


        /// <summary>
        /// Requests live status with command 0x89 and parses a fixed little-endian reply. Unlike
        /// the polled commands, it uses blocking ReadByte and Read calls, so it waits as long as
        /// the stream's own read behaviour allows. A ReadByte result of -1 at end of stream also
        /// fails the 0x01 check.
        /// </summary>
        public void ReadCurrentStatus(out string statusWeight, out string statusPrice, out string statusWeightTare,
                                      out Boolean statusStable, out UInt32 statusDept, out UInt32 statusPlu)
        {
            stream.WriteByte(0x01);
            int b = stream.ReadByte();
            if (b != 0x01)
            {
                throw CreateException("LP16", "Send adr ok, recv != 1");
            }

            Byte[] cmdSetting;
            using (MemoryStream memoryStream = new MemoryStream(100))
            using (BinaryWriter bw = new BinaryWriter(memoryStream))
            {
                bw.Write((byte)0x89);
                bw.Flush();
                cmdSetting = memoryStream.ToArray();
            }

            // One byte is read before the command is written and one after. Together they must
            // make exactly two bytes, and the second must be 0xAA; a Read that returns 0 makes the
            // count fall short.
            Byte[] cmdRecvBuff = new Byte[2];
            int iReadBytes = stream.Read(cmdRecvBuff, 0, 1);        // read status abort waighting
            stream.Write(cmdSetting, 0, cmdSetting.Length);

            iReadBytes = iReadBytes + stream.Read(cmdRecvBuff, 1, 1);

            int iExpectedBytes = 2;  // Expected bytes = 1 + 1
            if (iReadBytes != iExpectedBytes)
            {
                throw CreateException("LP16", "Send adr ok, send key ok, recv < 2 bytes. " + iReadBytes);
            }
            if (cmdRecvBuff[1] != 0xAA)
            {
                throw CreateException("LP16", "Send adr ok, send key ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cmdRecvBuff[0] + "cr[1] = " + cmdRecvBuff[1]);
            }

            // Disposing a BinaryReader would also close the underlying stream, so leaving it
            // undisposed keeps the connection usable for later commands.
            BinaryReader br = new BinaryReader(stream);
            // The reply after the acknowledgment is a status byte, a UInt16 weight, then UInt32
            // tare, reserve and PLU values, 15 bytes in all. Tare and reserve are read only to
            // step past their bytes. If the stream ends early, BinaryReader throws
            // EndOfStreamException.
            byte statusbits = br.ReadByte();                 // Byte2: 0V00MT0В (8Bh параметр V=0 нормальная работа)
            UInt16 currentWeight = br.ReadUInt16();          // Byte3-4 – текущий вес,
            UInt32 tare = br.ReadUInt32();
            UInt32 reserve = br.ReadUInt32();
            UInt32 plu = br.ReadUInt32();

            // The raw weight is in thousandths, so 1250 becomes 1.25, or -1.25 when status bit
            // 0x80 is set. ToString uses the current culture, so the decimal separator can vary.
            decimal dWeight = currentWeight;
            dWeight /= new decimal(1000);
            if ((statusbits & 0x80) != 0)
            {
                dWeight *= -1;
            }

            statusWeight = dWeight.ToString();

            // The price string comes from the same raw weight field divided by 100, so 1250 gives
            // 12.5.
            decimal dPrice = currentWeight;
            dPrice /= new decimal(100);
            statusPrice = dPrice.ToString();

            // When bit 0x04 is set, an explanatory text is returned instead of a number.
            if ((statusbits & 0x4) == 0)
            {
                statusWeightTare = "0.00";
            }
            else
            {
                statusWeightTare = "This model not supported read tare weight.";
            }

            // Stability is bit 0x40, and the department is fixed at 1.
            statusStable = ((statusbits & 0x40) != 0);
            statusDept = 1;
            statusPlu = plu;
        }


        /// <summary>
        /// Writes the ten-byte settings block with command 0x8A. It holds the department as three
        /// single-digit bytes, then label, barcode and adjust as one byte each, a flag byte, and
        /// the auto-print weight as two little-endian bytes. Values above 255 keep only their low
        /// byte. The handshake uses a blocking ReadByte, as in ReadCurrentStatus.
        /// </summary>
        public void SetSettings(UInt32 dept, UInt32 label, UInt32 barcode, UInt32 adjust, Boolean priceEdit,
                        Boolean priceEditSave, Boolean printPluNumber, Boolean printGroup,
                        Boolean printDatePack, Boolean printLife, Boolean printLabelNumber, Boolean printTimePack,
                                UInt32 weightAutoPrint)
        {
            stream.WriteByte(0x01);
            int b = stream.ReadByte();
            if (b != 0x01)
            {
                throw CreateException("LP16", "Send adr ok, recv != 1");
            }

            Byte[] cmdSetting;
            using (MemoryStream memoryStream = new MemoryStream(100))
            using (BinaryWriter bw = new BinaryWriter(memoryStream))
            {
                bw.Write((byte)0x8A);
                // Department 123 is sent as 01 02 03. A value above 999 puts a number above 9 into
                // the hundreds byte.
                bw.Write((byte)(dept / 100));
                bw.Write((byte)((dept % 100) / 10));
                bw.Write((byte)(dept % 10));
                bw.Write((byte)(label));
                bw.Write((byte)(barcode));
                bw.Write((byte)(adjust));
                // These flag bits match the ones GetSettings decodes: 0x01 price edit, 0x02 price
                // edit save, 0x04 PLU number, 0x08 group, 0x10 pack date, 0x20 life, 0x40 label
                // number and 0x80 pack time. For example, priceEdit together with printLife gives
                // 0x21.
                byte pbits = 0;
                if (priceEdit) pbits = (byte)(pbits | 1);
                if (priceEditSave) pbits = (byte)(pbits | 2);
                if (printPluNumber) pbits = (byte)(pbits | 4);
                if (printGroup) pbits = (byte)(pbits | 8);
                if (printDatePack) pbits = (byte)(pbits | 0x10);
                if (printLife) pbits = (byte)(pbits | 0x20);
                if (printLabelNumber) pbits = (byte)(pbits | 0x40);
                if (printTimePack) pbits = (byte)(pbits | 0x80);
                bw.Write(pbits);
                bw.Write((Int16)(weightAutoPrint));
                bw.Flush();

                cmdSetting = memoryStream.ToArray();
            }

            int iExpectedBytes = 2;

            Byte[] rcvBuff = new Byte[2];
            // Same reply check as ReadCurrentStatus: one byte is read before the command and one
            // after, and the second must be 0xAA.
            int iReadBytes = stream.Read(rcvBuff, 0, 1);        // read status abort waighting

            stream.Write(cmdSetting, 0, cmdSetting.Length);

            iReadBytes = iReadBytes + stream.Read(rcvBuff, 1, 1);

            if (iReadBytes != iExpectedBytes)
            {
                throw CreateException("LP16", "Send adr ok, send settings ok, recv < 2 bytes. " + iReadBytes);
            }
            if (rcvBuff[1] != 0xAA)
            {
                throw CreateException("LP16", "Send adr ok, send settings ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + rcvBuff[0] + "cr[1] = " + rcvBuff[1]);
            }
        }

        private void GetSettings(out UInt32 dept, out UInt32 label, out UInt32 barcode, out UInt32 adjust, out Boolean priceEdit,
                        out Boolean priceEditSave, out Boolean printPluNumber, out Boolean printGroup,
                        out Boolean printDatePack, out Boolean printLife, out Boolean printLabelNumber, out Boolean printTimePack,
                                out UInt32 weightAutoPrint)
        {
            // Reads the settings block with command 0x95. After the same two-byte check, the reply
            // is parsed in the order SetSettings writes it, which lets SendSettingsLabelBarcode
            // write back what it read.
            stream.WriteByte(0x01);
            int b = stream.ReadByte();
            if (b != 0x01)
            {
                throw CreateException("LP16", "Send adr ok, recv != 1");
            }

            Byte[] cmdSetting;
            using (MemoryStream memoryStream = new MemoryStream(100))
            using (BinaryWriter bw = new BinaryWriter(memoryStream))
            {
                bw.Write((byte)0x95);
                bw.Flush();
                cmdSetting = memoryStream.ToArray();
            }

            int iExpectedBytes = 2;

            Byte[] rcvBuff = new Byte[2];
            int iReadBytes = stream.Read(rcvBuff, 0, 1);        // read status abort waighting

            stream.Write(cmdSetting, 0, cmdSetting.Length);

            iReadBytes = iReadBytes + stream.Read(rcvBuff, 1, 1);

            if (iReadBytes != iExpectedBytes)
            {
                throw CreateException("LP16", "Send adr ok, read settings ok, recv < 2 bytes. " + iReadBytes);
            }
            if (rcvBuff[1] != 0xAA)
            {
                throw CreateException("LP16", "Send adr ok, read settings ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + rcvBuff[0] + "cr[1] = " + rcvBuff[1]);
            }

            BinaryReader br = new BinaryReader(stream);

            // C# evaluates operands left to right, so the three reads take hundreds, tens and
            // units in that order; bytes 01 02 03 give 123.
            dept = (UInt32)(br.ReadByte() * 100 + br.ReadByte() * 10 + br.ReadByte());
            label = br.ReadByte();      // Byte4 – переменный (ХХ) – код номера этикетки на запрос (См. таблицу30);
            barcode = br.ReadByte();      // 5 – переменный (YY) – код номера штрих-кода на запрос, Table 29: 1, 2, 40, 42, 13, 72;
            adjust = br.ReadByte();      // Byte6 – переменный (CC) – процент поправки (0% – 99%);

            // Each flag comes from the same bit SetSettings uses, and the false assignments before
            // the tests are overwritten in every case.
            var par = br.ReadByte();                                                // Byte7 – переменный(КК)
            priceEdit = false;
            priceEditSave = false;
            printPluNumber = false;
            printGroup = false;
            printDatePack = false;
            printLife = false;
            printLabelNumber = false;
            printTimePack = false;
            if ((par & 1) != 0)
                priceEdit = true;
            else
                priceEdit = false;
            if ((par & 2) != 0)
                priceEditSave = true;
            else
                priceEditSave = false;
            if ((par & 4) != 0)
                printPluNumber = true;
            else
                printPluNumber = false;
            if ((par & 8) != 0)
                printGroup = true;
            else
                printGroup = false;
            if ((par & 0x10) != 0)
                printDatePack = true;
            else
                printDatePack = false;
            if ((par & 0x20) != 0)
                printLife = true;
            else
                printLife = false;
            if ((par & 0x40) != 0)
                printLabelNumber = true;
            else
                printLabelNumber = false;
            if ((par & 0x80) != 0)
                printTimePack = true;
            else
                printTimePack = false;

            // Read as an unsigned 16-bit value, which matches the two bytes SetSettings writes as
            // Int16.
            weightAutoPrint = br.ReadUInt16();
        }

        public ScaleLP16()
        {

        }
    }
}
