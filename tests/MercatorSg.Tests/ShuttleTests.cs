/*
 * Drives MercatorSocket against a loopback TcpListener that plays the shuttle, with the database
 * reached through the stubs folder. Link fills the socket's fields directly, so launch and readDb
 * run without start(). The tests check the barcode-to-label exchange, the close after the shuttle
 * hangs up, a failed query's kept error, the byte conversion of labels and the log line when
 * nothing listens.
 */
using MercatorApi;
using MercatorSocketSgNS;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MercatorSg.Tests
{
    // MercatorSocket set up as start() does once the licence check has passed.
    public class ShuttleTests
    {
        const string Esc = "\u001b";

        static MercatorSocket Link(int port, string storedProc = "getlabel")
        {
            return new MercatorSocket { isService = false, rep_data = Api.AddBS(StartTests.Stubs), datab = "mercator", storedProc = storedProc, gsIp = "127.0.0.1", gsPort = port };
        }

        [Fact]
        public void ShuttleGetsALabelForEachBarcode()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var shuttle = new TcpListener(IPAddress.Loopback, 0);
            shuttle.Start();
            var ox = Link(((IPEndPoint)shuttle.LocalEndpoint).Port);
            Assert.NotNull(ox.readDb("test"));
            // A started listener already queues the incoming connection, so accepting after launch
            // returns still pairs with the link.
            StartTests.Console(ox.launch);
            using (var client = shuttle.AcceptTcpClient())
            {
                client.ReceiveTimeout = 10000;
                var stream = client.GetStream();
                string head = Esc + "$" + Esc + "B1" + Esc + ".4", error = head + "Error !\u0003";
                var exchanges = new[]
                {
                    new[] { "FF12345\r", head + "Coffee 2,50 \u0080\u0003" },
                    new[] { "A67890\r", head + "Tea 1,80 \u0080\u0003" },
                    new[] { "A99999\r", error },
                    new[] { "12\r", error },
                };
                foreach (var exchange in exchanges)
                {
                    byte[] code = Encoding.ASCII.GetBytes(exchange[0]);
                    stream.Write(code, 0, code.Length);
                    var label = new StringBuilder();
                    int b;
                    do label.Append((char)(b = stream.ReadByte())); while (b != 3);
                    Assert.Equal(exchange[1], label.ToString());
                }
                // The shuttle ends the connection: the link closes its side instead of receiving again.
                client.Client.Shutdown(SocketShutdown.Send);
                // Poll waits up to 10 s (10,000,000 µs) for the link's close to make the stream
                // readable, and ReadByte then gives -1 for end of stream.
                Assert.True(client.Client.Poll(10000000, SelectMode.SelectRead));
                Assert.Equal(-1, stream.ReadByte());
            }
            shuttle.Stop();
        }

        [Fact]
        public void ReadDbKeepsTheErrorOfAFailedQuery()
        {
            var ox = Link(0, "nosuchproc");
            Assert.Null(ox.readDb("12345"));
            Assert.Contains("nosuchproc", ox.lastErrorDb);
        }

        [Fact]
        public void ToByteArrayTurnsEscapesAndEuroIntoOneByteEach()
        {
            // ESC, A, € and é map to 27, 65, 128 and 233, while Ω, which has no single byte here,
            // comes out as 95.
            Assert.Equal(new byte[] { 27, 65, 128, 233, 95 }, MercatorSocket.ToByteArray("<ESC>A€é\u03a9"));
        }

        [Fact]
        public void LaunchLogsWhenNoShuttleListens()
        {
            // Starting and stopping a listener yields a port that nothing listens on, so the
            // connect fails.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Assert.StartsWith("Connection failed, is the shuttle running ?", StartTests.Console(Link(port).launch));
        }
    }
}
