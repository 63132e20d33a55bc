using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PelbeTec.Tests
{
    /// <summary>
    /// CL7200S_SendImage uploads to Debian's pyftpdlib on 127.0.0.1:21, then sends the W02A packet
    /// to the cl5 stand-in.
    /// </summary>
    public class ImageTests : ScaleTestBase
    {
        [Fact]
        public void SendImageUploadsThenLinksTheFile()
        {
            var cl5 = StandIn("cl5");
            Scale scale = Open(cl5, 4);
            string root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(root, "image"));
            // Written to the working directory under a relative name, so it is removed in the
            // finally block.
            File.WriteAllBytes("img.bmp", new byte[] { 0x42, 0x4D, 1, 2, 3 });
            // With nothing listening on port 21 the upload fails and the call returns false.
            Assert.False(scale.CL7200S_SendImage(5, 123, "img.bmp"));

            Process ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p 21 -w -d " + root + " -u ftp_user -P \"<ftp-password>\"") { UseShellExecute = false });
            try
            {
                // WaitForPort gives up quietly after about 10 seconds, in which case the next
                // assert fails.
                WaitForPort(21);
                Assert.True(scale.CL7200S_SendImage(5, 123, "img.bmp"));
                Assert.Equal(new byte[] { 0x42, 0x4D, 1, 2, 3 }, File.ReadAllBytes(Path.Combine(root, "image", "img.bmp")));
                // 0007B is plu 123 in hexadecimal and 05 is dept 5.
                Assert.Equal("W02A0007B,05 IMAGE dept=5 plu=123 file=img.bmp", Line(cl5, "W02A"));

                // The upload works but no scale answers the packet.
                cl5.Stop();
                Assert.False(scale.CL7200S_SendImage(5, 123, "img.bmp"));
            }
            finally
            {
                ftp.Kill();
                // Waiting for exit ensures the server has stopped before its root directory is
                // deleted.
                ftp.WaitForExit();
                Directory.Delete(root, true);
                File.Delete("img.bmp");
            }
        }

        /// <summary>
        /// Tries a TCP connect up to 100 times, 100 ms apart, and returns on the first success.
        /// </summary>
        private static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
