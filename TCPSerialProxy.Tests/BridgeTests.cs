/*
 * Runs a SerialProxy bridge against a socat pseudo-terminal device and checks, through loopback
 * sockets, several behaviours: bytes pass in both directions; a second client gets the one-client
 * error while the first keeps working; a new client gets a session after the first leaves; dummy
 * mode answers with a fixed reading; and an unopenable port sends an error to each client. Each
 * test gets its own free port from StartBridge before connecting. Device reads and socket reads
 * each give up after five seconds.
 */
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using TCPSerialProxy.Utils;
using Xunit;

namespace TCPSerialProxy.Tests
{
    // The bridge as Program builds it from its settings, each test on its own TCP port and pseudo-terminal pair.
    public class BridgeTests
    {
        const string OneClientOnly = "ERROR: Sorry, this server only allows one client to be connected at once. Exiting...";

        /// <summary>
        /// Starts a bridge at 9600 baud with 8 data bits, no parity, one stop bit, no handshake and
        /// 500 ms serial timeouts, listening on a fresh loopback port. It returns that port, which
        /// is the only way the test reaches the unkept SerialProxy.
        /// </summary>
        static int StartBridge(string portName, bool dummyComMode = false)
        {
            int port = Net.FreePort();
            new SerialProxy(new SerialConfig
            {
                portName = portName, baudRate = 9600, parity = Parity.None, dataBits = 8, stopBits = StopBits.One,
                handshake = Handshake.None, readTimeout = 500, writeTimeout = 500, dummyComMode = dummyComMode
            }, new SocketConfig { ipPort = port, ipBinding = "127.0.0.1" });
            return port;
        }

        [Fact]
        public void ClientBytesReachTheDevice()
        {
            using Device device = new Device();
            using Socket client = Net.Connect(StartBridge(device.portName));
            client.Send("hello device");
            // Read(12) waits for exactly the twelve bytes of the text sent.
            Assert.Equal("hello device", device.Read(12));
        }

        [Fact]
        public void DeviceBytesReachTheClient()
        {
            using Device device = new Device();
            using Socket client = Net.Connect(StartBridge(device.portName));
            // Seeing a byte from the client at the device first proves this client's session is
            // running before the device writes back.
            client.Send("x");
            device.Read(1);
            device.Write("hello client");
            Assert.Equal("hello client", client.Read(12));
        }

        [Fact]
        public void SecondClientIsRejectedWhileTheSessionGoesOn()
        {
            using Device device = new Device();
            int port = StartBridge(device.portName);
            using Socket first = Net.Connect(port);
            // A client that connects and at once resets must neither disturb the first session nor
            // stop the bridge from answering the next client.
            Net.Connect(port).Reset();
            using Socket second = Net.Connect(port);
            // Read with no count reads until the bridge closes, so the message must be complete
            // and the rejected client must be disconnected.
            Assert.Equal(OneClientOnly, second.Read());
            first.Send("still here");
            Assert.Equal("still here", device.Read(10));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NextClientStartsANewSessionAfterTheFirstLeaves(bool resets)
        {
            using Device device = new Device();
            int port = StartBridge(device.portName);
            using (Socket first = Net.Connect(port))
            {
                first.Send("a");
                device.Read(1);
                // The first client leaves either by a reset (true) or by an orderly shutdown of
                // its sending side (false).
                if (resets)
                {
                    Thread.Sleep(200); // the server waits for the next byte by then
                    first.Reset();
                    // Gives the bridge time to see the reset before the next client connects.
                    Thread.Sleep(500);
                }
                else
                {
                    first.Shutdown(SocketShutdown.Send);
                    // An empty read means the bridge closed its side in answer to the shutdown, so
                    // the old session is over.
                    Assert.Equal("", first.Read());
                }
            }
            using Socket next = Net.Connect(port);
            next.Send("b");
            // The new session must carry bytes both ways.
            Assert.Equal("b", device.Read(1));
            device.Write("c");
            Assert.Equal("c", next.Read(1));
        }

        [Fact]
        public void DummyComModeAnswersEachSignalWithTheFixedReading()
        {
            const string reading = " X= 0.900 Y=-0.700 Z= 0.500\n\r";
            using Device device = new Device();
            using Socket client = Net.Connect(StartBridge(device.portName, dummyComMode: true));
            client.Send("x");
            device.Read(1);
            // In dummy mode a byte from the device makes the client receive the reading, not the
            // byte itself.
            device.Write("1");
            Assert.Equal(reading, client.Read(reading.Length));
        }

        [Fact]
        public void UnavailablePortAnswersEachClientWithTheErrorAndDisconnects()
        {
            // A path with no device behind it cannot be opened. The loop shows the bridge keeps
            // listening and answers a second client the same way.
            int port = StartBridge("/nonexistent/ttyTCPSP");
            for (int i = 0; i < 2; i++)
            {
                using Socket client = Net.Connect(port);
                Assert.Equal("ERROR: COM Port Unavailable/Unable to Connect", client.Read());
            }
        }
    }
}
