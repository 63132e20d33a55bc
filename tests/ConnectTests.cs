/*
 * Checks connection handling and the codes that failures give. The tests cover reconnecting after
 * Close, the read timeout set by SetTimeout, the time Open waits before it gives up, the allowed
 * values of Type and IP, InitData clearing every PLU property, and the error code each operation
 * reports once its retries run out. Some tests use plain TCP sockets instead of the peer from
 * StandIn to control how the other side behaves.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PelbeTec.Tests
{
    public class ConnectTests : ScaleTestBase
    {
        [Fact]
        public void CloseThenTheNextOperationReconnects()
        {
            var lp = StandIn("lp");
            Scale scale = Open(lp, 1);
            // Close leaves the Scale without an explicit new Open before the next call.
            scale.Close();
            // The sender still holds the closed stream: the first try fails and the retry
            // reconnects.
            scale.pluNumberMsg = 3;
            scale.pluTextMessage = "After reconnect";
            scale.SendMsg();
            // ResultCode 0 shows the retry hid the first failure from the caller.
            Assert.Equal(0, scale.ResultCode);
            Assert.Equal("0x84 MSG msg=3 text=After reconnect", Line(lp, "0x84"));
        }

        [Fact]
        public void SetTimeoutIsTheReadTimeoutOfTheNextOpen()
        {
            // Port 0 lets the system pick a free port. The listener takes connections but never
            // answers, so a read can only end by timing out.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                Scale scale = new Scale();
                scale.Type = 1;
                scale.IP = "127.0.0.1";
                scale.Port = ((IPEndPoint)silent.LocalEndpoint).Port;
                scale.SetTimeout(1500);
                scale.Open();
                string weight, price, tare;
                bool stable;
                uint dept, plu;
                Stopwatch watch = Stopwatch.StartNew();
                // The type 1 sender is called directly so the read happens once, with no retry
                // loop around it.
                Assert.ThrowsAny<Exception>(() => scale.senderScale[1].ReadCurrentStatus(out weight, out price, out tare, out stable, out dept, out plu));
                // About 1500 ms, the value given to SetTimeout before Open, must pass before the
                // read fails; the upper bound rules out waiting with no limit.
                Assert.InRange(watch.ElapsedMilliseconds, 1400, 5000);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void OpenGivesUpAtTheConnectTimeout()
        {
            // A listener whose backlog is full leaves further connects unanswered.
            Socket full = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            full.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // A backlog of 0 together with the three pending connects below leaves later
            // connection attempts unanswered.
            full.Listen(0);
            int port = ((IPEndPoint)full.LocalEndPoint).Port;
            TcpClient[] waiting = Enumerable.Range(0, 3).Select(i => new TcpClient()).ToArray();
            try
            {
                foreach (TcpClient client in waiting)
                    client.BeginConnect(IPAddress.Loopback, port, null, null);
                // The pause gives the three pending connects time to fill the queue before Open
                // tries.
                Thread.Sleep(500);
                Scale scale = new Scale();
                scale.Type = 1;
                scale.IP = "127.0.0.1";
                scale.Port = port;
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal(-2, Assert.Throws<Scale.ScaleException>(() => scale.Open()).ErrorNumber);
                // Open waits 8 to 15 seconds before it reports -2.
                Assert.InRange(watch.ElapsedMilliseconds, 8000, 15000);
            }
            finally
            {
                foreach (TcpClient client in waiting)
                    client.Close();
                full.Close();
            }
        }

        [Fact]
        public void TypeAndAddressRules()
        {
            Scale scale = new Scale();
            // No type chosen yet: Open reports -2, an operation refuses to run.
            scale.IP = "127.0.0.1";
            Assert.Equal(-2, Assert.Throws<Scale.ScaleException>(() => scale.Open()).ErrorNumber);
            // Without a type, operations throw exactly Exception, not Scale.ScaleException,
            // because Assert.Throws does not accept subclasses.
            Assert.Throws<Exception>(() => scale.SendPlu());
            Assert.Throws<Exception>(() => scale.ReadCurrentStatus());

            // Every type from -1 to 8 is accepted.
            for (int type = -1; type <= 8; type++)
                scale.Type = type;
            Assert.ThrowsAny<Exception>(() => scale.Type = 9);
            Assert.ThrowsAny<Exception>(() => scale.Type = -2);
            // Rejected values leave Type at 8, the last value set.
            Assert.Equal(8, scale.Type);

            // Neither a host name nor "COM" can be opened; both give -2.
            foreach (string ip in new[] { "scale-7", "COM" })
            {
                scale.IP = ip;
                Assert.Equal(-2, Assert.Throws<Scale.ScaleException>(() => scale.Open()).ErrorNumber);
            }
        }

        [Fact]
        public void InitDataClearsEveryPluField()
        {
            Scale scale = new Scale();
            // Reflection picks every IScale property whose name starts with "plu", so a new PLU
            // property is covered without changing this test.
            PropertyInfo[] fields = typeof(IScale).GetProperties().Where(p => p.Name.StartsWith("plu")).ToArray();
            foreach (PropertyInfo field in fields)
                field.SetValue(scale, field.PropertyType == typeof(string) ? "x" : (object)7u);
            scale.InitData();
            foreach (PropertyInfo field in fields)
                Assert.Equal(field.PropertyType == typeof(string) ? "" : (object)0u, field.GetValue(scale));
        }

        [Fact]
        public void EveryOperationFailsWithItsOwnCodeAfterTheRetries()
        {
            // Type 5 does not support these calls, type 1 is no CL-J scale, type 4 no LP scale, and
            // SendPlu has no open connection and no scale to reconnect to.
            var cases = new (int type, Action<Scale> call, int code)[]
            {
                (2, s => s.SendPlu(), -3), (5, s => s.SendMsg(), -4), (5, s => s.ClearPluAndMsg(), -5),
                (5, s => s.SendShopName(1, "x", "x", "x"), -6), (5, s => s.SendDateTime(2024, 1, 1, 0, 0, 0), -7),
                (5, s => s.SendSpeedkey(1, 0, 1, 1), -8), (5, s => s.SendSettingsLabelBarcode(1, 1, false, 40, 1, false), -9),
                (5, s => s.ReadCurrentStatus(), -11), (4, s => s.LP16_SetSettings(1, 1, 1, 0, false, false, false, false, false, false, false, false, 0), -12),
                (1, s => s.CL5000J_SetParam(601, 1), -10), (1, s => s.CL5000J_SetParam(801, "x"), -10),
                (1, s => s.CL5000J_SetParamStr(801, "x"), -10), (1, s => s.CL5000J_GetParam(601), -10),
                (1, s => s.CL5000J_ReadStatus(), -11), (1, s => s.CL5000J_SendLabel("label.bin"), -19),
                (1, s => s.CL5000J_SendBarcode(1, 1, "x"), -13), (1, s => s.CL5000J_SendSaleMessage(1, "x"), -14),
                (1, s => s.CL5000J_SendScrollMessage(1, "x"), -15), (1, s => s.CL5000J_SendOrigin(1, "x"), -16),
                (1, s => s.CL5000J_SendPCS(1, "x"), -17), (1, s => s.CL5000J_DeletePlu(1, 1), -21)
            };
            var ishida = StandIn("ishida");
            var lp = StandIn("lp");
            int[] codes = new int[cases.Length];
            long[] elapsed = new long[cases.Length];
            // Each call pauses a second before each of its three reconnects, so the calls run side
            // by side.
            Thread[] threads = Enumerable.Range(0, cases.Length).Select(i => new Thread(() =>
            {
                Scale scale = new Scale();
                scale.Type = cases[i].type;
                scale.IP = "127.0.0.1";
                // Port 1 is used with no Open for the -3 case. Type 5 cases go to the ishida peer
                // and all others to the lp peer.
                scale.Port = cases[i].code == -3 ? 1 : cases[i].type == 5 ? ishida.Port : lp.Port;
                if (cases[i].code != -3)
                    scale.Open();
                Stopwatch watch = Stopwatch.StartNew();
                try
                {
                    cases[i].call(scale);
                }
                catch (Scale.ScaleException e)
                {
                    // A call that throws nothing, or throws another exception type, leaves its
                    // code at 0 and fails the check below.
                    codes[i] = e.ErrorNumber;
                }
                elapsed[i] = watch.ElapsedMilliseconds;
            })).ToArray();
            foreach (Thread thread in threads)
                thread.Start();
            foreach (Thread thread in threads)
                thread.Join();
            // Each call has to report its own code, listed in the cases table above.
            Assert.Equal(cases.Select(c => c.code), codes);
            // At least 3000 ms shows that all three reconnect pauses ran before the code was
            // reported.
            Assert.All(elapsed, ms => Assert.InRange(ms, 3000, 30000));
        }
    }
}
