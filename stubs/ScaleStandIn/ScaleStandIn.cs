// Stand-in for the retail label scales, which are devices and cannot be had here. It plays one
// scale of a wire format (lp, cl5, clj or ishida) on 127.0.0.1, prints one line for every frame it
// takes, and keeps what a scale keeps so that reads answer from what was sent before.
// Usage: ScaleStandIn <lp|cl5|clj|ishida> <port> [weight in grams] [PLU capacity]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelbeTec.Stubs
{
    public class ScaleStandIn
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ScaleStandIn <lp|cl5|clj|ishida> <port> [weight in grams] [PLU capacity]");
                Environment.Exit(2);
            }
            ScaleStandIn standIn = new ScaleStandIn(args[0], int.Parse(args[1]),
                args.Length > 2 ? int.Parse(args[2]) : 0, args.Length > 3 ? int.Parse(args[3]) : 0);
            standIn.Start();
            Console.WriteLine("ScaleStandIn " + args[0] + " listening on 127.0.0.1:" + standIn.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private readonly string format;
        /// <summary>
        /// The weight is fixed at start, 0 when not given. The lp, cl5 and clj status replies
        /// always report it as stable, whereas a real scale reports the load on its pan as it
        /// changes.
        /// </summary>
        private readonly int weight;
        /// <summary>
        /// A capacity of 0 sets no limit, and only the clj format ever answers memory full; a real
        /// scale's PLU memory is always finite.
        /// </summary>
        private readonly int capacity;
        private TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// One line per frame taken, as printed.
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        // What the scale keeps: PLU records by department * 1000000 + PLU (lp: by PLU), the
        // follow-on text parts of a clj PLU, parameters, key tables and LP settings.
        private readonly Dictionary<uint, byte[]> plus = new Dictionary<uint, byte[]>();
        private readonly Dictionary<uint, byte[][]> parts = new Dictionary<uint, byte[][]>();
        private readonly Dictionary<uint, byte[]> parameters = new Dictionary<uint, byte[]>();
        private readonly Dictionary<uint, byte[]> keyTables = new Dictionary<uint, byte[]>();
        private byte[] settingsLP = new byte[9];
        private uint lastDept, lastPlu, lastPrice, lastTare;

        private static readonly Dictionary<byte, int> frameLengthLP = new Dictionary<byte, int>
        {
            { 0x80, 106 }, { 0x84, 403 }, { 0x8D, 5 }, { 0x99, 7 }, { 0x9A, 7 },
            { 0x94, 57 }, { 0x8B, 6 }, { 0x8A, 10 }, { 0x95, 1 }, { 0x89, 1 }
        };

        public ScaleStandIn(string format, int port, int weight, int capacity)
        {
            if (format != "lp" && format != "cl5" && format != "clj" && format != "ishida")
                throw new ArgumentException("format is one of lp, cl5, clj, ishida");
            this.format = format;
            this.weight = weight;
            this.capacity = capacity;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                    client.Close();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    return;
                }
                lock (clients)
                    clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Reads one frame at a time off the connection and answers it, until the peer closes.
        /// </summary>
        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                BufferedStream input = new BufferedStream(stream);
                while (true)
                {
                    int first = input.ReadByte();
                    if (first < 0)
                        break;
                    byte[] reply;
                    if (format == "lp")
                        reply = TakeLP((byte)first, input);
                    else if (format == "cl5")
                        reply = TakeCL5((byte)first, input);
                    else if (format == "clj")
                        reply = TakeCLJ((byte)first, input);
                    else
                        reply = TakeIshida((byte)first, input);
                    if (reply != null && reply.Length > 0)
                        stream.Write(reply, 0, reply.Length);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        private void Print(string line)
        {
            lock (Lines)
                Lines.Add(line);
            Console.WriteLine(line);
        }

        #region helpers

        private static byte[] ReadExactly(Stream input, int count)
        {
            byte[] data = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = input.Read(data, got, count - got);
                if (n <= 0)
                    throw new IOException("connection closed inside a frame");
                got += n;
            }
            return data;
        }

        private static int ReadByteOrThrow(Stream input)
        {
            int b = input.ReadByte();
            if (b < 0)
                throw new IOException("connection closed inside a frame");
            return b;
        }

        private static uint U16(byte[] data, int offset)
        {
            return BitConverter.ToUInt16(data, offset);
        }

        private static uint U32(byte[] data, int offset)
        {
            return BitConverter.ToUInt32(data, offset);
        }

        /// <summary>
        /// Decodes a text field up to its first zero byte, with control characters shown as \xNN.
        /// </summary>
        private static string Text(Encoding encoding, byte[] data, int offset, int length)
        {
            length = Math.Max(0, Math.Min(length, data.Length - offset));
            int end = Array.IndexOf(data, (byte)0, offset, length);
            if (end >= 0)
                length = end - offset;
            return Escape(encoding.GetString(data, offset, length));
        }

        private static string Escape(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (c < 0x20)
                    sb.Append("\\x").Append(((int)c).ToString("x2"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private static readonly Encoding cp866 = Encoding.GetEncoding(866);
        private static readonly Encoding cp1251 = Encoding.GetEncoding(1251);

        #endregion

        #region lp

        /// <summary>
        /// 0x01 is the handshake, answered with 0x01 and a status byte in one write. Any other
        /// byte is an opcode whose frame length is fixed; it is answered with 0xAA.
        /// </summary>
        private byte[] TakeLP(byte first, Stream input)
        {
            if (first == 0x01)
                return new byte[] { 0x01, 0x00 };
            int length;
            if (!frameLengthLP.TryGetValue(first, out length))
            {
                Print("lp: unknown byte 0x" + first.ToString("X2"));
                return null;
            }
            byte[] f = new byte[length];
            f[0] = first;
            Array.Copy(ReadExactly(input, length - 1), 0, f, 1, length - 1);

            lock (this)
            {
                switch (first)
                {
                    case 0x80:
                        plus[U32(f, 1)] = f;
                        lastPlu = U32(f, 1);
                        lastPrice = U32(f, 5);
                        lastTare = U16(f, 17);
                        Print("0x80 PLU plu=" + U32(f, 1) + " price=" + U32(f, 5) + " item=" + U32(f, 9)
                              + " msg=" + U16(f, 13) + " life=" + U16(f, 15) + " tare=" + U16(f, 17)
                              + " group=" + U16(f, 19) + " name1=" + Text(cp866, f, 21, 28)
                              + " name2=" + Text(cp866, f, 49, 28) + " logo=" + f[77]
                              + " logoText=" + Text(cp866, f, 78, 28));
                        break;
                    case 0x84:
                        Print("0x84 MSG msg=" + U16(f, 1) + " text=" + Text(cp866, f, 3, 400).TrimEnd(' '));
                        break;
                    case 0x8D:
                        plus.Remove(U32(f, 1));
                        Print("0x8D DELETE plu=" + U32(f, 1));
                        break;
                    case 0x99:
                        Print("0x99 DATE date=" + f[1] + f[2] + "." + f[3] + f[4] + "." + f[5] + f[6]);
                        break;
                    case 0x9A:
                        Print("0x9A TIME time=" + f[1] + f[2] + ":" + f[3] + f[4] + ":" + f[5] + f[6]);
                        break;
                    case 0x94:
                        Print("0x94 SHOP name1=" + Text(cp866, f, 1, 28) + " name2=" + Text(cp866, f, 29, 28));
                        break;
                    case 0x8B:
                        Print("0x8B KEY key=" + f[5] + " plu=" + U32(f, 1));
                        break;
                    case 0x8A:
                        settingsLP = f.Skip(1).ToArray();
                        Print("0x8A SETTINGS dept=" + (f[1] * 100 + f[2] * 10 + f[3]) + " label=" + f[4]
                              + " barcode=" + f[5] + " adjust=" + f[6] + " flags=0x" + f[7].ToString("X2")
                              + " autoprint=" + U16(f, 8));
                        break;
                    case 0x95:
                        Print("0x95 GET SETTINGS");
                        return new byte[] { 0xAA }.Concat(settingsLP).ToArray();
                    case 0x89:
                        Print("0x89 STATUS weight=" + weight + " plu=" + lastPlu);
                        using (MemoryStream ms = new MemoryStream())
                        using (BinaryWriter bw = new BinaryWriter(ms))
                        {
                            bw.Write((byte)0xAA);
                            // Stable (0x40), with 0x80 for a negative weight.
                            bw.Write((byte)(0x40 | (weight < 0 ? 0x80 : 0)));
                            bw.Write((UInt16)Math.Abs(weight));
                            bw.Write(lastTare);
                            bw.Write((UInt32)0);
                            bw.Write(lastPlu);
                            bw.Flush();
                            return ms.ToArray();
                        }
                }
            }
            return new byte[] { 0xAA };
        }

        #endregion

        #region cl5

        /// <summary>
        /// 'W' frames are a header up to 'L', a hex body length up to ':', the body and an XOR
        /// byte; the other commands are text lines ended by 0x0A. Every reply carries ":O" (or
        /// ":E" on a bad XOR byte) after ".Wnn" and ends in 0x0A.
        /// </summary>
        private byte[] TakeCL5(byte first, Stream input)
        {
            StringBuilder header = new StringBuilder().Append((char)first);
            if (first != 'W')
            {
                int c;
                while ((c = ReadByteOrThrow(input)) != 0x0A)
                    header.Append((char)c);
                lock (this)
                    return AnswerCL5Line(header.ToString());
            }

            int ch;
            while ((ch = ReadByteOrThrow(input)) != 'L')
                header.Append((char)ch);
            string hexLength = "";
            while ((ch = ReadByteOrThrow(input)) != ':')
                hexLength += (char)ch;
            byte[] body = ReadExactly(input, Convert.ToInt32(hexLength, 16));
            int bcc = ReadByteOrThrow(input);
            byte xor = 0;
            foreach (byte b in body)
                xor ^= b;

            string hdr = header.ToString();
            string answer = "R." + hdr.Substring(0, 3) + ":";
            if (xor != bcc)
            {
                Print(hdr + " bad XOR byte");
                return Encoding.ASCII.GetBytes(answer + "E\n");
            }
            lock (this)
                Print(hdr + " " + DecodeCL5(hdr, body));
            return Encoding.ASCII.GetBytes(answer + "O\n");
        }

        /// <summary>
        /// A body of typed fields "F=id.type,length:" + value is shown field by field, and a PLU
        /// (W02A) is kept; a key (W04) shows its PLU number; any other body is shown as text.
        /// </summary>
        private string DecodeCL5(string hdr, byte[] body)
        {
            if (hdr.StartsWith("W04"))
                return "plu=" + U32(body, 0);
            if (body.Length < 2 || body[0] != 'F' || body[1] != '=')
                return Text(cp1251, body, 0, body.Length);

            Dictionary<int, string> fields = new Dictionary<int, string>();
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i + 2 < body.Length && body[i] == 'F' && body[i + 1] == '=')
            {
                string descriptor = "";
                for (i += 2; i < body.Length && body[i] != ':'; i++)
                    descriptor += (char)body[i];
                i++;
                string[] parts1 = descriptor.Split('.', ',');
                int id = Convert.ToInt32(parts1[0], 16);
                int type = Convert.ToInt32(parts1[1], 16);
                int length = Math.Min(Convert.ToInt32(parts1[2], 16), body.Length - i);
                string value;
                if (type == 'S')
                {
                    value = Text(cp1251, body, i, length);
                }
                else
                {
                    ulong number = 0;
                    for (int k = length - 1; k >= 0; k--)
                        number = (number << 8) | body[i + k];
                    value = number.ToString();
                }
                fields[id] = value;
                sb.Append(" F").Append(id.ToString("X2")).Append('=').Append(value);
                i += length;
            }

            uint plu = Convert.ToUInt32(hdr.Substring(4, 5), 16);
            uint dept = Convert.ToUInt32(hdr.Substring(10, 2), 16);
            if (fields.ContainsKey(0x65))
                return "IMAGE dept=" + dept + " plu=" + plu + " file=" + fields[0x65];
            plus[dept * 1000000 + plu] = body;
            lastDept = dept;
            lastPlu = plu;
            lastPrice = fields.ContainsKey(0x06) ? uint.Parse(fields[0x06]) : 0;
            lastTare = fields.ContainsKey(0x0D) ? uint.Parse(fields[0x0D]) : 0;
            return "PLU dept=" + dept + " plu=" + plu + sb;
        }

        private byte[] AnswerCL5Line(string line)
        {
            if (line.StartsWith("C04F12,"))
            {
                uint dept = Convert.ToUInt32(line.Substring(7), 16);
                foreach (uint key in plus.Keys.Where(k => k / 1000000 == dept).ToList())
                    plus.Remove(key);
                Print("C04F12 CLEAR dept=" + dept);
                return Encoding.ASCII.GetBytes("R.C04:O\n");
            }
            if (line == "I60A60")
            {
                // Weight in grams (3 decimals), price to pay in cents (2 decimals).
                long total = lastPrice * weight / 1000;
                string data = "W=" + weight + ".P=" + total + ".T0=" + lastTare + ".S=1.D=" + lastDept
                              + ".N=" + lastPlu + ".w=3.p=2.";
                Print("I60A60 STATUS " + data);
                return Encoding.ASCII.GetBytes("I60:L" + data.Length.ToString("X") + "," + data + "\n");
            }
            Print("cl5: unknown line " + Escape(line));
            return Encoding.ASCII.GetBytes("R." + line.Substring(0, Math.Min(3, line.Length)) + ":E\n");
        }

        #endregion

        #region clj

        /// <summary>
        /// A frame is 'W'/'R', a letter, UInt32 code, ',', UInt16 length, ':', payload, ':', a sum
        /// byte and 0x0D. The PLU frames (WL, Wl) carry a length that also counts other parts, so
        /// their end is found by the trailer and its sum.
        /// </summary>
        private byte[] TakeCLJ(byte first, Stream input)
        {
            byte[] header = new byte[10];
            header[0] = first;
            Array.Copy(ReadExactly(input, 9), 0, header, 1, 9);
            char cmd = (char)header[0];
            char letter = (char)header[1];
            uint code = U32(header, 2);
            int length = (int)U16(header, 7);

            byte sum = 0;
            for (int i = 2; i < header.Length; i++)
                sum += header[i];

            // Other frames end where their length says, and there the trailer must hold.
            bool scan = cmd == 'W' && (letter == 'L' || letter == 'l');
            List<byte> rest = new List<byte>();
            List<byte> sums = new List<byte>();
            while (true)
            {
                sums.Add(sum);
                byte b = (byte)ReadByteOrThrow(input);
                rest.Add(b);
                sum += b;
                int n = rest.Count;
                bool trailer = n >= 3 && rest[n - 1] == 0x0D && rest[n - 3] == ':' && rest[n - 2] == sums[n - 2];
                if (scan ? trailer && n - 3 <= length : n == length + 3)
                {
                    if (trailer)
                        break;
                    Print(cmd + "" + letter + " bad frame trailer");
                    return ReplyCLJ('N', letter, 'E');
                }
            }
            byte[] payload = rest.Take(rest.Count - 3).ToArray();
            byte[] raw = header.Concat(rest).ToArray();

            lock (this)
                return AnswerCLJ(cmd, letter, code, payload, raw);
        }

        /// <summary>
        /// The 17-byte reply to a write: 'G' on success; otherwise the error code stands at
        /// bytes 13 and 14 ('X' for a full memory).
        /// </summary>
        private static byte[] ReplyCLJ(char first, char letter, char error)
        {
            byte[] r = new byte[] { (byte)first, (byte)letter, 0, 0, 0, 0, (byte)',', 4, 0, (byte)':', 0, 0, 0, 0, (byte)':', 0, 0x0D };
            if (first != 'G')
                r[13] = r[14] = (byte)error;
            for (int i = 2; i < 15; i++)
                r[15] += r[i];
            return r;
        }

        private static byte[] FrameCLJ(char letter, uint code, int length, byte[] payload)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write((byte)'W');
                bw.Write((byte)letter);
                bw.Write(code);
                bw.Write((byte)',');
                bw.Write((UInt16)length);
                bw.Write((byte)':');
                bw.Write(payload);
                bw.Write((byte)':');
                bw.Flush();
                byte[] data = ms.ToArray();
                byte sum = 0;
                for (int i = 2; i < data.Length; i++)
                    sum += data[i];
                bw.Write(sum);
                bw.Write((byte)0x0D);
                bw.Flush();
                return ms.ToArray();
            }
        }

        private byte[] AnswerCLJ(char cmd, char letter, uint code, byte[] p, byte[] raw)
        {
            byte[] ok = ReplyCLJ('G', letter, ' ');
            byte[] missing = ReplyCLJ('N', letter, 'E');
            string what = cmd + "" + letter;
            switch (what)
            {
                case "WL":
                    if (p.Length == 6)
                    {
                        if (U16(p, 0) == 0 && U32(p, 2) == 0)
                        {
                            plus.Clear();
                            parts.Clear();
                            Print("WL DELETE ALL");
                        }
                        else
                        {
                            // A record the scale does not hold is refused, as its read is.
                            uint gone = U16(p, 0) * 1000000 + U32(p, 2);
                            bool wasHeld = plus.Remove(gone);
                            Print("WL DELETE dept=" + U16(p, 0) + " plu=" + U32(p, 2) + (wasHeld ? "" : " not held"));
                            if (!wasHeld)
                                return missing;
                            parts.Remove(gone);
                        }
                        return ok;
                    }
                    uint key = U16(p, 0) * 1000000 + U32(p, 2);
                    // The length is shown where it differs from the payload's (the first of split parts).
                    string line = "WL PLU" + (U16(raw, 7) != p.Length ? " length=" + U16(raw, 7) : "")
                                  + " dept=" + U16(p, 0) + " plu=" + U32(p, 2) + " name1=" + Text(cp1251, p, 7, 40)
                                  + " name2=" + Text(cp1251, p, 47, 40) + " price=" + U32(p, 113) + (p[112] == 0 ? "" : " fixed")
                                  + " tare=" + U32(p, 121) + " msg=" + U16(p, 140) + " msg2=" + U16(p, 142) + " msg3=" + U16(p, 144)
                                  + " text=" + Escape(cp1251.GetString(p, 147, p.Length - 147).TrimEnd('\0'));
                    if (capacity > 0 && !plus.ContainsKey(key) && plus.Count >= capacity)
                    {
                        Print(line + " MEMORY FULL");
                        return ReplyCLJ('N', letter, 'X');
                    }
                    plus[key] = p;
                    parts.Remove(key);
                    lastDept = U16(p, 0);
                    lastPlu = U32(p, 2);
                    lastPrice = U32(p, 113);
                    lastTare = U32(p, 121);
                    Print(line);
                    return ok;
                case "Wl":
                    uint partKey = U32(p, 0);
                    if (!parts.ContainsKey(partKey))
                        parts[partKey] = new byte[3][];
                    parts[partKey][Math.Min(code, 2)] = raw;
                    Print("Wl PART key=" + partKey + " part=" + (code + 2) + " text=" + Text(cp1251, p, 4, p.Length - 4));
                    return ok;
                case "RL":
                    byte[] record;
                    if (!plus.TryGetValue(U32(p, 0), out record))
                    {
                        Print("RL READ key=" + U32(p, 0) + " not held");
                        return missing;
                    }
                    // The length counts the record and the text of every later part.
                    int length = 4 + record.Length;
                    byte[][] held;
                    if (parts.TryGetValue(U32(p, 0), out held))
                        length += held.Where(f => f != null).Sum(f => f.Length - 18);
                    Print("RL READ key=" + U32(p, 0));
                    return FrameCLJ('L', 0, length, p.Take(4).Concat(record).ToArray());
                case "Rl":
                    byte[][] stored;
                    Print("Rl READ key=" + U32(p, 0) + " part=" + (code + 2));
                    if (!parts.TryGetValue(U32(p, 0), out stored) || code > 2 || stored[code] == null)
                        return missing;
                    return stored[code];
                case "WP":
                    parameters[U32(p, 0)] = p;
                    Print("WP PARAM n=" + U32(p, 0) + " value=" + (p.Length == 8 ? U32(p, 4).ToString() : Text(cp1251, p, 4, p.Length - 4)));
                    return ok;
                case "RP":
                    byte[] param;
                    Print("RP PARAM n=" + U32(p, 0));
                    if (!parameters.TryGetValue(U32(p, 0), out param))
                        return missing;
                    return FrameCLJ('P', 0, param.Length, param);
                case "WK":
                    keyTables[U32(p, 0)] = p.Skip(4).ToArray();
                    StringBuilder keys = new StringBuilder();
                    for (int i = 0; i < 144; i++)
                        if (U32(p, 4 + i * 4) != 0)
                            keys.Append(" key").Append(i + 1).Append('=').Append(U32(p, 4 + i * 4));
                    Print("WK KEYS table=" + U16(p, 0) + " type=" + U16(p, 2) + keys);
                    return ok;
                case "RK":
                    byte[] table;
                    if (!keyTables.TryGetValue(U32(p, 0), out table))
                        table = new byte[144 * 4];
                    Print("RK KEYS table=" + U16(p, 0) + " type=" + U16(p, 2));
                    return FrameCLJ('K', 0, 580, p.Take(4).Concat(table).ToArray());
                case "RN":
                    using (MemoryStream ms = new MemoryStream())
                    using (BinaryWriter bw = new BinaryWriter(ms))
                    {
                        // Load, stable, tare, dual range, unit, weight decimals (3), price
                        // decimals (2), reserved; then tare, weight, unit price, price to pay, PLU
                        // and department.
                        bw.Write(new byte[] { (byte)(weight != 0 ? 1 : 0), 1, (byte)(lastTare != 0 ? 1 : 0), 0, 0, 3, 2, 0 });
                        bw.Write(lastTare);
                        bw.Write((UInt32)weight);
                        bw.Write(lastPrice);
                        bw.Write((UInt32)(lastPrice * weight / 1000));
                        bw.Write(lastPlu);
                        bw.Write((UInt16)lastDept);
                        bw.Flush();
                        Print("RN STATUS weight=" + weight + " plu=" + lastPlu);
                        return FrameCLJ('N', 0, 30, ms.ToArray());
                    }
                case "WM":
                    Print("WM MSG n=" + U32(p, 0) + " text=" + Text(cp1251, p, 4, 400));
                    return ok;
                case "WZ":
                    Print("WZ DATETIME date=" + p[2] + "." + p[1] + "." + p[0] + " time=" + p[3] + ":" + p[4] + ":" + p[5]);
                    return ok;
                case "WS":
                    Print("WS SHOP n=" + U32(p, 0) + " name1=" + Text(cp1251, p, 4, 26) + " tel=" + Text(cp1251, p, 30, 20)
                          + " address=" + Text(cp1251, p, 50, 80));
                    return ok;
                case "WB":
                    Print("WB BARCODE n=" + U32(p, 0) + " type=" + p[4] + " text=" + Text(cp1251, p, 5, 31));
                    return ok;
                case "WG":
                    Print("WG SALE MESSAGE n=" + U32(p, 0) + " text=" + Text(cp1251, p, 4, 30));
                    return ok;
                case "WH":
                    Print("WH SCROLL MESSAGE n=" + U32(p, 0) + " text=" + Text(cp1251, p, 8, 80));
                    return ok;
                case "WO":
                    Print("WO ORIGIN n=" + U32(p, 0) + " text=" + Text(cp1251, p, 4, 32));
                    return ok;
                case "WY":
                    Print("WY PCS n=" + U32(p, 0) + " text=" + Text(cp1251, p, 4, 10));
                    return ok;
            }
            Print(what + " FRAME code=" + code + " length=" + p.Length);
            return cmd == 'W' ? ok : missing;
        }

        #endregion

        #region ishida

        /// <summary>
        /// Two 8-byte headers (16, command, 0, 0, big-endian length), then comma-separated fields
        /// in ISO-8859-5. The 12-byte reply ends in the status 0, 0.
        /// </summary>
        private byte[] TakeIshida(byte first, Stream input)
        {
            byte[] headers = new byte[16];
            headers[0] = first;
            Array.Copy(ReadExactly(input, 15), 0, headers, 1, 15);
            int length = (headers[12] << 24) | (headers[13] << 16) | (headers[14] << 8) | headers[15];
            string data = Encoding.GetEncoding("ISO-8859-5").GetString(ReadExactly(input, length));

            StringBuilder line = new StringBuilder("ISHIDA cmd=" + headers[1]);
            int id = 1;
            bool quoted = false;
            StringBuilder field = new StringBuilder();
            foreach (char c in data + ",")
            {
                if (c == ',' && !quoted)
                {
                    if (field.Length > 0)
                        line.Append(" f").Append(id).Append('=').Append(Escape(field.ToString()));
                    field.Clear();
                    id++;
                    continue;
                }
                if (c == '"')
                    quoted = !quoted;
                field.Append(c);
            }
            Print(line.ToString());
            return new byte[] { 16, headers[1], 0, 0, 0, 0, 0, 12, 0, 0, 0, 0 };
        }

        #endregion
    }
}
