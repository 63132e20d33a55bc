/*
 * Drives label scales through one front object: InitParam builds nine senders, Type picks one by
 * index, and Open connects by TCP when IP parses as an address or by serial port when it starts
 * with COM, then gives the stream to every sender. Each operation sets ResultCode to its own
 * negative code, rejects an unset Type, calls the chosen sender and, on any exception, reopens the
 * link and tries again, throwing a ScaleException after three reopens. Callers fill the plu
 * properties, often after InitData, before SendPlu or SendMsg. CL7200S_SendImage works apart, over
 * FTP plus its own TCP packet.
 */
namespace PelbeTec
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Net.Sockets;
    using System.Timers;
    using System.Threading;
    using System.Diagnostics;
    using System.Net;
    using System.IO;
    using System.IO.Ports;

    /// <summary>
    /// COM-visible entry point used in this order: set Type, IP and Port, call Open, run
    /// operations, then Close. The constructor has already run InitParam, so the sender table
    /// exists before Type is assigned, which Type's range check needs.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Scale : IScale
    {
        #region Errors and Exceptions

        /// <summary>
        /// Wraps a failure with the numeric code of the operation that hit it: -2 for Open, -3 for
        /// SendPlu, -4 for SendMsg and so on up to -21 for CL5000J_DeletePlu. ErrorNumber repeats
        /// the code that also appears in the message, and the inner exception is the original
        /// error.
        /// </summary>
        public class ScaleException : Exception
        {
            public int ErrorNumber { get; private set; }

            public ScaleException(int error, Exception ex) : base("Scale driver error, code:" + error, ex)
            {
                this.ErrorNumber = error;
            }
        }

        /// <summary>
        /// SendPlu catches this type ahead of the general catch and maps it to code -18 at once, so
        /// this failure never goes through Reopen and retry.
        /// </summary>
        public class ScaleOutOfMemoryException : OutOfMemoryException
        {
            public ScaleOutOfMemoryException()
                : base()
            {
            }
        };

        #endregion

        

        #region Members

        //Разбираемся, нужен ли нам захват HASP-ключа.
        enum HASP { NoNeed = 0, NeedTest, No, Yes };

        /// <summary>
        /// Created with each Scale and passed to all nine senders in InitParam, so they share one
        /// log object.
        /// </summary>
        private LogDEBUG m_logDebug = new LogDEBUG();

        /// <summary>
        /// Number of reopen-and-retry rounds after a first failed attempt, so each operation makes
        /// at most four attempts; the loops increment retries before comparing it with this value.
        /// </summary>
        private const uint retry = 3;
        /// <summary>
        /// Reopen sleeps this long once between Close and Open, so three retries add at least three
        /// seconds before the final error is thrown.
        /// </summary>
        private const uint retrySleep = 1000; // factor sleep in retries (msec)
        /// <summary>
        /// Milliseconds OpenTCP waits for BeginConnect to complete before closing the client and
        /// throwing TimeoutException; it applies only to TCP, since a serial port opens
        /// synchronously.
        /// </summary>
        private const uint retryConnectTimeout = 9000; //Таймаут на коннект

        /// <summary>
        /// Read timeouts in milliseconds. SetTimeout overwrites both with any positive value, and
        /// OpenRS232 or OpenTCP applies them, so a change takes effect only at the next Open or
        /// Reopen.
        /// </summary>
        private int ReadTimeoutRS232 = 500;
        /// <summary>
        /// -1 is SerialPort.InfiniteTimeout, so serial writes block until they finish.
        /// </summary>
        private int WriteTimeoutRS232 = -1;

        private int ReadTimeoutTCP = 500;
        private int WriteTimeoutTCP = 0;//бесконечный тайм-аут записи

        /// <summary>
        /// Index into senderScale; -1 means no type is chosen, and Open and every sender-based
        /// operation refuse to run while it stays -1.
        /// </summary>
        private int typeScale = -1;

        /// <summary>
        /// Computed at construction and again by SetTimeout(-1); SendPlu reads it before sending.
        /// </summary>
        private Scale.HASP hasp = CheckHASP_Status();

        

        #endregion

        /// <summary>
        /// Builds the sender table right away, so Type can be range-checked before Open.
        /// </summary>
        public Scale()
        {
            InitParam();
        }

        private static HASP CheckHASP_Status()
        {
            //Не будем захватывать HASP-ключ, если не нужны более 5 PLU при 
            //запуске программы. Это особенно актуально для тех случаев,
            //когда в тестовой программе запускается пара экземпляров программы c DLL для
            //разных таблиц PLU.
            return HASP.NoNeed;
        }

        /// <summary>
        /// Rebuilds the nine senders, each handed the shared debug log. Indices 2 and 3 are both
        /// ScaleCL5J and differ only in the DynamicMemory flag, false and then true. ResultCode is
        /// -1 while building and 0 when done. The connection fields are set to null without being
        /// closed, and the new senders get no stream until the next Open.
        /// </summary>
        public void InitParam()
        {
            this.ResultCode = -1;

            this.tcp = null;
            this.portRS232 = null;
            
            // The array length of 9 sets the valid Type range to -1 through 8, since the Type
            // setter checks against senderScale.Length.
            senderScale = new SenderScaleData[9];
            senderScale[0] = new ScaleLP15();
            senderScale[0].PassDEBUG(m_logDebug);

            senderScale[1] = new ScaleLP16();
            senderScale[1].PassDEBUG(m_logDebug);

            ScaleCL5J senderStatic = new ScaleCL5J();
            senderStatic.DynamicMemory = false;
            senderScale[2] = senderStatic;
            senderScale[2].PassDEBUG(m_logDebug);

            ScaleCL5J senderDynamic = new ScaleCL5J();
            senderDynamic.DynamicMemory = true;
            senderScale[3] = senderDynamic;
            senderScale[3].PassDEBUG(m_logDebug);

            senderScale[4] = new ScaleCL5();
            senderScale[4].PassDEBUG(m_logDebug);

            senderScale[5] = new ScaleCWM4();
            senderScale[5].PassDEBUG(m_logDebug);

            senderScale[6] = new ScaleWM_Nano();
            senderScale[6].PassDEBUG(m_logDebug);

            senderScale[7] = new ScalePrimer5();
            senderScale[7].PassDEBUG(m_logDebug);

            senderScale[8] = new ScaleCL3_5D();
            senderScale[8].PassDEBUG(m_logDebug);

            this.ResultCode = 0;
        }

        /// <summary>
        /// Distinctly named route to the string overload of CL5000J_SetParam, with the same code
        /// -10 and the same retry behaviour.
        /// </summary>
        public void CL5000J_SetParamStr(uint n, string value)
        {
            CL5000J_SetParam(n, value);
        }

        #region Properties
        /// <summary>
        /// Table that Type selects from. Open hands the current stream to every entry, not only the
        /// selected one, so changing Type after Open needs no reconnect.
        /// </summary>
        public SenderScaleData[] senderScale;

        /// <summary>
        /// Stream of the current connection, either the serial port's BaseStream or the TcpClient's
        /// stream; it is null before Open and after Close.
        /// </summary>
        Stream stream = null;

        /// <summary>
        /// Either an IP address for TCP or a serial port name starting with COM; CL7200S_SendImage
        /// also uses it as the host for both FTP and its own TCP connection.
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// TCP port number, or the baud rate when IP names a serial port, because OpenRS232 passes
        /// it as the second SerialPort constructor argument.
        /// </summary>
        public int Port { get; set; }

        public int Type
        {
            get
            {
                return this.typeScale;
            }
            set
            {
                // Accepts -1 (unset) through Length-1; with nine senders, a value of 9 or -2
                // throws and the stored type is kept.
                if (value < -1 || value >= this.senderScale.Length)
                    throw new Exception("Этот тип весов не поддерживается.");
                this.typeScale = value;
            }
        }

        /// <summary>
        /// A value of -1 recomputes the HASP state, any positive value becomes both read timeouts,
        /// and 0 or any other negative value changes nothing. A new timeout reaches the port only
        /// when the port is next opened.
        /// </summary>
        public  void SetTimeout(int timeout)
        {
            if (timeout == -1)
            {
                hasp = CheckHASP_Status();
            }

            if (timeout > 0)
            {
                this.ReadTimeoutRS232 = timeout;
                this.ReadTimeoutTCP = timeout;
            }
        }
        #endregion

        #region Read

        /// <summary>
        /// Set to an operation's negative code on entry and to 0 only when the operation completes,
        /// so after an exception it still shows which operation failed.
        /// </summary>
        public int ResultCode { get; private set; }
        /// <summary>
        /// Status properties are written only by ReadCurrentStatus; weight, price and tare arrive
        /// as strings in whatever form the sender produces them.
        /// </summary>
        public string statusWeight { get; private set; }
        public string statusPrice { get; private set; }
        public string statusWeightTare { get; private set; }
        public bool statusStable { get; private set; }
        public uint statusDept { get; private set; }
        public uint statusPlu { get; private set; }

        #endregion

        #region Send Properties

        /// <summary>
        /// Fields of the PLU record that SendPlu and SendMsg pass to the sender in one argument
        /// list, and that InitData resets. pluArtikul, pluRollNumber, pluPartyNumber,
        /// pluNumberMsg2, pluNumberMsg3 and pluDiscountPrice reach the sender only through
        /// SendPlu's extra calls.
        /// </summary>
        public uint pluDept { get; set; }
        public uint pluNumber { get; set; }
        public uint pluType { get; set; }
        public string pluName1 { get; set; }
        public string pluName2 { get; set; }
        public string pluStrLogo { get; set; }
        public uint pluGroupCode { get; set; }
        public uint pluItemCode { get; set; }
        public uint pluFixedPrice { get; set; }
        public uint pluPrice { get; set; }
        public uint pluWeightTare { get; set; }
        public uint pluDatePack { get; set; }
        public uint pluTimePack { get; set; }
        public uint pluDateLife { get; set; }
        public uint pluTimeLife { get; set; }
        public uint pluNumberMsg { get; set; }
        public string pluTextMessage { get; set; }
        public uint pluNumberLabel { get; set; }
        public uint pluNumberBarcode { get; set; }
        public uint pluDateCreate { get; set; }
        public uint pluTextNumber { get; set; }
        public uint pluSYmbol { get; set; }
        public uint pluExtPCS { get; set; }
        public uint pluExtOrigin { get; set; }
        public uint pluExtBar2 { get; set; }
        public uint pluExtFixedWeight { get; set; }
        public uint pluLP16logoNumber { get; set; }
        public string pluArtikul { get; set; }
        public string pluRollNumber { get; set; }
        public string pluPartyNumber { get; set; }

        public uint pluNumberMsg2 { get; set; }
        public uint pluNumberMsg3 { get; set; }

        public uint pluDiscountPrice { get; set; }
        #endregion

        #region Methods
        public void Open()
        {
            this.ResultCode = -2;
            try
            {
                if (this.typeScale == -1)
                    throw new Exception("Этот тип весов не поддерживается");

                IPAddress address = null;
                if (IPAddress.TryParse(this.IP, out address))
                {
                    OpenTCP();
                }
                else if (IP.Length > 3 && this.IP.ToUpper().Substring(0, 3) == "COM")
                {
                    OpenRS232();
                }
                else
                {
                    throw new Exception("IP is not valid value!");
                }

                // Runs only after a connection succeeds, so a failed Open leaves each sender with
                // whatever stream it had before.
                foreach (SenderScaleData ssd in this.senderScale)
                    ssd.stream = stream;

                this.ResultCode = 0;
            }
            catch (Exception ex)
            {
                throw new ScaleException(this.ResultCode, ex);
            }
        }

        /// <summary>
        /// Used by the retry loops. It closes, waits retrySleep, opens again and swallows any
        /// error, so a link that still fails simply makes the next attempt fail and count.
        /// ResultCode is saved and restored because Open overwrites it with -2 and then 0.
        /// </summary>
        private void Reopen()
        {
            int tempRes = this.ResultCode;
            try
            {
                Close();
                Thread.Sleep((int)retrySleep);
                Open();
            }
            catch
            { }
            this.ResultCode = tempRes;
        }

        /// <summary>
        /// Serial connection opened by OpenRS232, then closed and set to null by Close.
        /// </summary>
        SerialPort portRS232 = null;

        private void OpenRS232()
        {
            portRS232 = new SerialPort(this.IP, this.Port);
            portRS232.WriteTimeout = this.WriteTimeoutRS232;
            portRS232.ReadTimeout = this.ReadTimeoutRS232;
            portRS232.Open();
            stream = portRS232.BaseStream;
        }

        /// <summary>
        /// TCP connection opened by OpenTCP, then closed and set to null by Close.
        /// </summary>
        TcpClient tcp = null;

        /// <summary>
        /// Connects asynchronously and polls until the connect is done or retryConnectTimeout has
        /// passed; Thread.Sleep(0) only yields the thread, so the wait keeps spinning. A failed
        /// connect surfaces from EndConnect, and both timeouts are applied before the stream is
        /// taken.
        /// </summary>
        private void OpenTCP()
        {
            tcp = new TcpClient();
            IAsyncResult connectAsync = tcp.BeginConnect(IPAddress.Parse(this.IP), this.Port, null, null);
            DateTime start = DateTime.Now;
            while (!connectAsync.IsCompleted)
            {
                if (DateTime.Now.Subtract(start).TotalMilliseconds >= retryConnectTimeout)
                {
                    // Closing the client ends the pending connect; EndConnect would wait for it.
                    tcp.Close();
                    throw new TimeoutException("Connect timeout.");
                }
                Thread.Sleep(0);
            }
            tcp.EndConnect(connectAsync);
            tcp.ReceiveTimeout = this.ReadTimeoutTCP;
            tcp.SendTimeout = this.WriteTimeoutTCP;
            stream = tcp.GetStream();
        }

        /// <summary>
        /// Works with nothing open, since each field is checked for null first. Senders are not
        /// touched here; they get a new stream only in Open.
        /// </summary>
        public void Close()
        {
            stream = null;
            if (tcp != null)
            {
                tcp.Close();
                tcp = null;
            }
            if (portRS232 != null)
            {
                portRS232.Close();
                portRS232 = null;
            }
        }

        /// <summary>
        /// Resets every plu field, numbers to 0 and strings to empty, so values set for one PLU do
        /// not carry into the next SendPlu or SendMsg.
        /// </summary>
        public void InitData()
        {
            this.pluDept = this.pluNumber =
            this.pluType = this.pluGroupCode =
            this.pluItemCode = this.pluFixedPrice =
            this.pluPrice = this.pluWeightTare =
            this.pluDatePack = this.pluTimePack =
            this.pluDateLife = this.pluTimeLife =
            this.pluNumberMsg = this.pluNumberMsg2 = this.pluNumberMsg3 =
            this.pluNumberLabel = this.pluNumberBarcode =
            this.pluDateCreate = this.pluTextNumber =
            this.pluSYmbol = this.pluExtPCS =
            this.pluExtOrigin = this.pluExtBar2 =
            this.pluExtFixedWeight = this.pluLP16logoNumber =
            this.pluDiscountPrice = 0;
            this.pluName1 = this.pluName2 = this.pluStrLogo =
                this.pluTextMessage =
                this.pluArtikul = this.pluRollNumber =
                this.pluPartyNumber = "";
        }

        /// <summary>
        /// Sends the current plu properties through the selected sender under code -3. Each attempt
        /// first pushes the extra fields, the discount price and the IShida layout settings, then
        /// calls SendPLU, so a retry after Reopen repeats all four calls on the new connection.
        /// </summary>
        public void SendPlu()
        {
            this.ResultCode = -3;

            if (hasp == HASP.NeedTest)
            {
                //Нужно тестировать наличие/отсутствие HASP-ключа.
                int rnd = DateTime.Now.Millisecond;
                Process p = Process.Start("CAS_CheckHASP.exe", rnd.ToString());
                p.WaitForExit();
                Console.WriteLine("Exitcode:{0}", p.ExitCode);
                if (p.ExitCode != rnd * rnd)
                    hasp = HASP.No;
                else
                    hasp = HASP.Yes;
            }

            if (pluNumber > 5 && hasp == HASP.No)
                throw new Exception("Нет HASP-ключа.");
            
            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");

            // Retry loop with the same shape in every operation. The first failure sets retries to
            // 1 and reopens, and so do the second and third; the fourth failure finds 4 greater
            // than retry and throws. A success breaks out of the loop, and the code falls through
            // to 0.
            int retries = 0;
            while (true)
            {
                try
                {
                    senderScale[this.typeScale].SetAdditionalParams(this.pluArtikul, this.pluRollNumber, this.pluPartyNumber, this.pluNumberMsg2, this.pluNumberMsg3);
                    senderScale[this.typeScale].SetDiscountPrice(this.pluDiscountPrice);
                    senderScale[this.typeScale].SetIShidaFontAttrs(this.m_blDoTextLayout,
                                                                   this.m_iIShidaNameFontSize,
                                                                   this.m_iIShidaNameRows,
                                                                   this.m_iIShidaNameCols,
                                                                   this.m_iIShidaIngredFontSize,
                                                                   this.m_iIShidaIngredRows,
                                                                   this.m_iIShidaIngredCols);

					senderScale[this.typeScale].SendPLU(this.pluDept,
                                                        this.pluNumber,
                                                        this.pluType,
                                                        this.pluName1,
                                                        this.pluName2,
                                                        this.pluStrLogo,
                                                        this.pluGroupCode,
                                                        this.pluItemCode,
                                                        this.pluFixedPrice,
                                                        this.pluPrice,
                                                        this.pluWeightTare,
                                                        this.pluDatePack,
                                                        this.pluTimePack,
                                                        this.pluDateLife,
                                                        this.pluTimeLife,
                                                        this.pluNumberMsg,
                                                        this.pluTextMessage,
                                                        this.pluNumberLabel,
                                                        this.pluNumberBarcode,
                                                        this.pluDateCreate,
                                                        this.pluTextNumber,
                                                        this.pluSYmbol,
                                                        this.pluExtPCS,
                                                        this.pluExtOrigin,
                                                        this.pluExtBar2,
                                                        this.pluExtFixedWeight,
                                                        this.pluLP16logoNumber);
                    break;
                }
                catch (ScaleOutOfMemoryException errorMemory)
                {
                    // Reopening happens only in the general catch below, so this ends the call at
                    // once with code -18 in both ResultCode and the exception.
                    this.ResultCode = -18;
                    throw new ScaleException(-18, errorMemory);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    // ResultCode is still -3 here, because Reopen restores it after Open changes
                    // it.
                    throw new ScaleException(this.ResultCode, e);
                }
            }

            this.ResultCode = 0;
        }


        /// <summary>
        /// Sends the same field list as SendPlu, to SendMSG under code -4, without the extra-field,
        /// discount and IShida layout calls.
        /// </summary>
        public void SendMsg()
        {
            this.ResultCode = -4;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");

            int retries = 0;
            while (true)
            {
                try
                {
                    senderScale[this.typeScale].SendMSG(this.pluDept,
                                          this.pluNumber,
                                          this.pluType,
                                          this.pluName1,
                                          this.pluName2,
                                          this.pluStrLogo,
                                          this.pluGroupCode,
                                          this.pluItemCode,
                                          this.pluFixedPrice,
                                          this.pluPrice,
                                          this.pluWeightTare,
                                          this.pluDatePack,
                                          this.pluTimePack,
                                          this.pluDateLife,
                                          this.pluTimeLife,
                                          this.pluNumberMsg,
                                          this.pluTextMessage,
                                          this.pluNumberLabel,
                                          this.pluNumberBarcode,
                                          this.pluDateCreate,
                                          this.pluTextNumber,
                                          this.pluSYmbol,
                                          this.pluExtPCS,
                                          this.pluExtOrigin,
                                          this.pluExtBar2,
                                          this.pluExtFixedWeight,
                                          this.pluLP16logoNumber);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }
                // Reached only when the call did not throw, because the catch either continues the
                // loop or throws.
                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Calls the selected sender's ClearPluAndMsg under code -5, with the usual
        /// reopen-and-retry.
        /// </summary>
        public void ClearPluAndMsg()
        {
            this.ResultCode = -5;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");

            int retries = 0;
            while (true)
            {
                try
                {
                    senderScale[this.typeScale].ClearPluAndMsg();
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Passes the shop number and three text lines to the selected sender under code -6; the
        /// same arguments are reused unchanged on every retry.
        /// </summary>
        public void SendShopName(uint shopNumber, string name1, string name2orAddress, string name3telnumber)
        {
            this.ResultCode = -6;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");

            int retries = 0;
            while (true)
            {
                try
                {
                    senderScale[this.typeScale].SendShopName(shopNumber, name1, name2orAddress, name3telnumber);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Forwards the six date and time parts as given, under code -7. No range check happens
        /// here, so a value such as month 13 reaches the sender as it is.
        /// </summary>
        public void SendDateTime(uint year, uint month, uint day, uint hour, uint min, uint sec)
        {
            this.ResultCode = -7;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");

            int retries = 0;
            while (true)
            {
                try
                {
                    senderScale[this.typeScale].SendDateTime(year, month, day, hour, min, sec);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Forwards a speed key assignment under code -8.
        /// </summary>
        public void SendSpeedkey(uint SpeedkeyNumber, uint SpeedkeyType, uint keyNumber, uint pluNum)
        {
            this.ResultCode = -8;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    senderScale[this.typeScale].SendSpeedkey(SpeedkeyNumber, SpeedkeyType, keyNumber, pluNum);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Forwards the global label and barcode numbers and the CL label settings under code -9;
        /// all six values go to whichever sender Type selects.
        /// </summary>
        public void SendSettingsLabelBarcode(uint GlobalLabel, uint GlobalBarcode, bool CLGlobalLabelHasPriority, uint CLLabelLengthInMM, uint CLTotalLabel, bool CLLabelInvert)
        {
            this.ResultCode = -9;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    senderScale[this.typeScale].SendSettingsLabelBarcode(GlobalLabel, GlobalBarcode, CLGlobalLabelHasPriority, CLLabelLengthInMM, CLTotalLabel, CLLabelInvert);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Code -10 covers both SetParam overloads and GetParam. Types 2 and 3 are created as
        /// ScaleCL5J. For a sender that is not a ScaleCL5J, the cast throws InvalidCastException,
        /// which the general catch retries like a link error, so the call costs three reopens and
        /// at least three seconds before ScaleException(-10).
        /// </summary>
        public void CL5000J_SetParam(uint paramNumber, uint Value)
        {
            this.ResultCode = -10;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.SetParam(paramNumber, Value);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// String-valued twin of the overload above, with the same code and the same cast rule.
        /// </summary>
        public void CL5000J_SetParam(uint paramNumber, string Value)
        {
            this.ResultCode = -10;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.SetParam(paramNumber, Value);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }



        /// <summary>
        /// Returns the parameter as text from the ScaleCL5J sender, retrying like the setters; the
        /// loop exits only by return or throw.
        /// </summary>
        public string CL5000J_GetParam(uint paramNumber)
        {
            this.ResultCode = -10;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    // The value is taken first, so a failure keeps code -10 for the exception.
                    string value = obj.GetParam(paramNumber).ToString();
                    this.ResultCode = 0;
                    return value;
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }
            }
        }

        /// <summary>
        /// Refreshes the ScaleCL5J sender's state and returns its Status object, under code -11,
        /// which it shares with ReadCurrentStatus.
        /// </summary>
        public ScaleCL5J.StatusInfo CL5000J_ReadStatus()
        {
            this.ResultCode = -11;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.UpdateCurrentState();
                    this.ResultCode = 0;
                    return obj.Status;
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }
            }
        }

        /// <summary>
        /// Deletes one PLU, given by department and number, through a ScaleCL5J sender under code
        /// -21.
        /// </summary>
        public void CL5000J_DeletePlu(uint dept, uint plu)
        {
            this.ResultCode = -21;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.DeletePlu(dept, plu);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Sends an image in two stages: an FTP upload of the file to the image folder on IP, then
        /// a W02A packet over a fresh TCP connection carrying the department, the PLU number and
        /// that file name. It neither touches ResultCode nor retries. Every error and any
        /// unexpected reply give false; only a reply with :O after .W02: gives true.
        /// </summary>
        public Boolean CL7200S_SendImage(uint uiDept, uint uiPlu, string stImageFileName)
        {
            FtpWebRequest ftpRequest = null;
	        FtpWebResponse ftpResponse = null;
            Stream strm = null;
            TcpClient client = null;

	        int i = 0;
	        int iSend = 0;
            int iFilenameSize = 0;

	        int iDepartment = (int)uiDept;
	        int iPlu = (int)uiPlu;
	        int iPluNumberSize = 0;

	        int iStdSizePacket = 0;
                      
            string stFilename = "";
	        string stUploadFilePath = "";
	        string stDepartment = "";
	        string stDepartmentEncode = "";
	        string stPluEncode = "";

	        string stContentImage = "";
	        string stReceivedChars = "";

	        char chContentSend = (char)0;

	        byte [] dataAnswer = new byte [1024];

	        byte [] packetData = null;

	        Boolean bResult = false;

	        try
	        {            
                // extract filename from the possible full path
                int pathDelimPos = stImageFileName.LastIndexOf('\\');
                // Only a backslash separates the path, so C:\img\apple.bmp gives apple.bmp, while
                // a path with only forward slashes is kept whole; the bare name is what both the
                // FTP path and the packet use.
                if (pathDelimPos == -1)
                {
                    stFilename = stImageFileName.Trim();
                }
                else
                {
                    stFilename = stImageFileName.Substring(pathDelimPos + 1).Trim();
                }

                iFilenameSize = stFilename.Length;

                // Upload file FTP START
		        stUploadFilePath = "ftp://" + IP + "/image/"+ stFilename;
		
		        ftpRequest = (FtpWebRequest)FtpWebRequest.Create(stUploadFilePath);
                ftpRequest.Credentials = new NetworkCredential("ftp_user", "<ftp-password>");

                ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                ftpRequest.UseBinary = true;
                ftpRequest.EnableSsl = false;

                FileInfo fileInfo = new FileInfo(stImageFileName);

                // For an empty file GetData returns null, so part.Length throws here and the
                // method returns false through the catch.
                Byte[] part = GetData(fileInfo);
                ftpRequest.ContentLength = part.Length;
                strm = ftpRequest.GetRequestStream();

                strm.Write(part, 0, part.Length);
             
                strm.Close();
                                                       
                // Waiting for the FTP response comes before any TCP traffic, so a failed upload
                // means the packet is never sent.
                ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                ftpResponse.Close();
            // Upload file FTP END

		        //Create name for Dept
		        stDepartment = string.Format("{0:d02}", iDepartment);
                // Each decimal digit becomes a raw byte of its value by subtracting 0x30, so
                // department 7 gives byte 7 and department 12 gives bytes 1 and 2.
                string stFormatDept = iDepartment.ToString();
                for (i = 0; i < stFormatDept.Length; i++)
                {
                    stDepartmentEncode += (char)(stFormatDept[i]-0x30);
                }

                // A one-digit department gets a trailing zero byte, so the field still has the two
                // bytes its 2: length states; department 7 becomes bytes 7 and 0.
                if (stFormatDept.Length == 1)
                {
                    stDepartmentEncode += "\0";
                }
                                
                //Create name for PLU
                string stFormatPlu = iPlu.ToString();
                // PLU digits get the same raw encoding, and their count becomes the field length;
                // PLU 1234 gives 4: followed by bytes 1, 2, 3 and 4.
                iPluNumberSize = stFormatPlu.Length;
                for (i = 0; i < iPluNumberSize; i++)
                {
                    stPluEncode += (char)(stFormatPlu[i]-0x30);
                }

		        //forming packet s3W02A<pluuingprefix>,<dept count>L<Info size>:<Info>
                stContentImage = "F=" + stDepartment + ".57,2:"
                                        + stDepartmentEncode
                                        + "F=02.4C,"
                                        + iPluNumberSize + ":"
                                        + stPluEncode
                                        + "F=65.53,"
                                        + iFilenameSize + ":" + stFilename;

                // The body length goes into the header as four hex digits. For example, department
                // 7, PLU 1234 and file a.bmp give a 41-character body, written 0029, and the
                // header W02A004D2,07L0029:, with PLU 1234 written as the five hex digits 004D2.
                iStdSizePacket = stContentImage.Length;
                stContentImage = "W02A" + string.Format("{0:X05}", iPlu) + "," + stDepartment + "L" + string.Format("{0:X04}", iStdSizePacket) + ":" + stContentImage + " ";

                // Code page 1251 is a single-byte encoding, so the byte count equals the string
                // length used as iSend, and the digit bytes 0 to 9 pass through unchanged.
                packetData = System.Text.Encoding.GetEncoding(1251).GetBytes(stContentImage);
                iSend = stContentImage.Length;
                
                chContentSend = (char)0;
                // XOR checksum over the body only. With a two-digit department the header is 18
                // characters, so indexes 18 to iSend-2 cover the body, and the result replaces the
                // trailing space added as a placeholder.
                for (i = 18; i < iSend-1; i++)
                {
                    chContentSend ^= (char)packetData[i];
                }
                packetData[iSend - 1] = (byte)chContentSend;

                // Opens a separate TCP connection to IP and Port, independent of Open; the local
                // stream declared here hides the class's stream field.
                client = new System.Net.Sockets.TcpClient(IP, this.Port);
                NetworkStream stream = client.GetStream();
                stream.Write(packetData, 0, iSend);
                stream.Flush();

                int iBytesArrived = 0;
                DateTime startTime = DateTime.Now;
                DateTime nowTime = DateTime.MinValue;
                Boolean exitWhile = false;
                // Polls every 8 ms for reply data; when the time check ends the wait first,
                // exitWhile makes the method return false without reading.
                while (true)
                {
                    System.Threading.Thread.Sleep(8);
                    if (stream.DataAvailable == true)
                    {
                        break;
                    }

                    nowTime = DateTime.Now;
                    TimeSpan elapsed = nowTime.Subtract(startTime);
                    if (elapsed.Seconds >= 1)
                    {
                        if (nowTime.Subtract(startTime).Milliseconds >= 640)
                        {
                            exitWhile = true;
                            break;
                        }
                    }
                }

                if (exitWhile == true)
                {
                    bResult = false;
                    return bResult;
                }

                // Takes whatever has arrived, in one read of at most 256 bytes.
                iBytesArrived = stream.Read(dataAnswer, 0, 256);

                if (iBytesArrived > 0)
                {
                    stReceivedChars = System.Text.Encoding.GetEncoding(1251).GetString(dataAnswer, 0, iBytesArrived);
                    // The answer is looked for after .W02: in the reply. :O gives true and :E
                    // gives false; a reply without .W02:, or without either mark, leaves false.
                    int iEndAnswerDelim = stReceivedChars.IndexOf(".W02:");
                    if (iEndAnswerDelim > 0)
                    {
                        stContentImage = stReceivedChars.Substring(iEndAnswerDelim);
                        if (stContentImage.IndexOf(":O") > 0)
                        {
                            bResult = true;
                        }
                        else if (stContentImage.IndexOf(":E") > 0)
                        {
                            bResult = false;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Any failure, whether in the FTP upload, file access, connect or parsing, turns
                // into false rather than an exception.
                bResult = false;
            }
            finally
            {
                // The FTP request stream and the TCP client are released on every way out.
                if (strm != null)
                {
                    strm.Close();
                }
                if (client != null)
                {
                    client.Close();
                }
            }

            return bResult;
        }

        /// <summary>
        /// Reads the whole file into a buffer sized from FileInfo.Length, or returns null without
        /// opening the file when the length is 0. A missing file throws FileNotFoundException from
        /// Length, which the caller's catch turns into false.
        /// </summary>
        private Byte [] GetData(FileInfo fileInfo)
        {
            FileStream fileStream = null;
            Byte [] data = null;

            if ( fileInfo.Length != 0 )
            {
                fileStream = fileInfo.OpenRead( );

                data = new Byte [ fileInfo.Length ];
                fileStream.Read( data, 0, (int)fileStream.Length );

                fileStream.Close( );
            }
            
            return data;
        }

        /// <summary>
        /// Sends a label file through a ScaleCL5J sender under code -19. A FileLoadException is not
        /// retried and is wrapped with code -20, so the error number separates a file problem from
        /// a link problem; other errors reopen and retry.
        /// </summary>
        public void CL5000J_SendLabel(string filename)
        {
            this.ResultCode = -19;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.SendLabel(filename);
                }
                catch (System.IO.FileLoadException e)
                {
                    throw new ScaleException(-20, e);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Fills the six status properties from the selected sender under code -11. The values are
        /// copied only after the call returns, so each attempt replaces either all six or none.
        /// </summary>
        public void ReadCurrentStatus()
        {
            this.ResultCode = -11;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    string sts_statusWeight, sts_statusPrice, sts_statusWeightTare;
                    bool sts_statusStable;
                    uint sts_statusDept, sts_statusPlu;
                    senderScale[this.typeScale].ReadCurrentStatus(out sts_statusWeight, out sts_statusPrice, out sts_statusWeightTare,
                        out sts_statusStable, out sts_statusDept, out sts_statusPlu);
                    this.statusWeight = sts_statusWeight;
                    this.statusPrice = sts_statusPrice;
                    this.statusWeightTare = sts_statusWeightTare;
                    this.statusStable = sts_statusStable;
                    this.statusDept = sts_statusDept;
                    this.statusPlu = sts_statusPlu;
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Passes the LP16 settings to a sender that must be a ScaleLP16, under code -12. Index 1
        /// is created as one; any other type fails the cast and is retried like other errors before
        /// ScaleException(-12).
        /// </summary>
        public void LP16_SetSettings(uint dept, uint label, uint barcode, uint adjust, bool priceEdit, bool priceEditSave, bool printPluNumber, bool printGroup, bool printDatePack, bool printLife, bool printLabelNumber, bool printTimePack, uint weightAutoPrint)
        {
            this.ResultCode = -12;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleLP16 obj = (ScaleLP16)senderScale[this.typeScale];
                    obj.SetSettings(dept, label, barcode, adjust, priceEdit, priceEditSave, printPluNumber, printGroup, printDatePack, printLife, printLabelNumber, printTimePack, weightAutoPrint);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Stores a barcode definition through a ScaleCL5J sender under code -13; barcodeType and
        /// Value pass through unchanged.
        /// </summary>
        public void CL5000J_SendBarcode(uint barcodeNumber, uint barcodeType, string Value)
        {
            this.ResultCode = -13;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.SendBarcode(barcodeNumber, barcodeType, Value);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Sale message text under code -14, with the same cast and retry rule.
        /// </summary>
        public void CL5000J_SendSaleMessage(uint saleMessageNumber, string Value)
        {
            this.ResultCode = -14;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.SendSaleMessage(saleMessageNumber, Value);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Scroll message text under code -15, with the same cast and retry rule.
        /// </summary>
        public void CL5000J_SendScrollMessage(uint scrollMessageNumber, string Value)
        {
            this.ResultCode = -15;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.SendScrollMessage(scrollMessageNumber, Value);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// Origin text under code -16, with the same cast and retry rule.
        /// </summary>
        public void CL5000J_SendOrigin(uint originNumber, string Value)
        {
            this.ResultCode = -16;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.SendOrigin(originNumber, Value);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }

        /// <summary>
        /// PCS text under code -17, with the same cast and retry rule.
        /// </summary>
        public void CL5000J_SendPCS(uint pcsNumber, string Value)
        {
            this.ResultCode = -17;

            if (this.typeScale == -1)
                throw new Exception("Этот тип весов не поддерживается");
            int retries = 0;
            while (true)
            {
                try
                {
                    ScaleCL5J obj = (ScaleCL5J)senderScale[this.typeScale];
                    obj.SendPCS(pcsNumber, Value);
                }

                catch (Exception e)
                {
                    retries++;
                    if (retries <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(this.ResultCode, e);
                }

                break;
            }

            this.ResultCode = 0;
        }
        #endregion

        #region Print
        /// <summary>
        /// Text layout settings that SendPlu hands, all seven, to the selected sender before every
        /// SendPLU. They take effect only if set before SendPlu, and InitData does not reset them.
        /// </summary>
        public bool m_blDoTextLayout { get; set; }

        public int m_iIShidaNameFontSize { get; set; }
        public int m_iIShidaNameRows { get; set; }
        public int m_iIShidaNameCols { get; set; }

        public int m_iIShidaIngredFontSize { get; set; }
        public int m_iIShidaIngredRows { get; set; }
        public int m_iIShidaIngredCols { get; set; }
        #endregion

        /// <summary>
        /// Sets all seven layout values in one call, just as setting each property would, and they
        /// apply from the next SendPlu.
        /// </summary>
        public void IShidaFontAttrs(bool blDoTextLayout,
                                    int iNameFontSize,
                                    int iNameRows,
                                    int iNameCols,
                                    int iIngredFontSize,
                                    int iIngredRows,
                                    int iIngredCols)
        {
            this.m_blDoTextLayout = blDoTextLayout;

            this.m_iIShidaNameFontSize = iNameFontSize;
            this.m_iIShidaNameRows = iNameRows;
            this.m_iIShidaNameCols = iNameCols;

            this.m_iIShidaIngredFontSize = iIngredFontSize;
            this.m_iIShidaIngredRows = iIngredRows;
            this.m_iIShidaIngredCols = iIngredCols;
        }
    }
}
