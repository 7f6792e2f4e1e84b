/*
 * Helpers for the bridge and console tests. Device starts socat to link two pseudo-terminals,
 * gives the program one end and reads and writes the other. Net finds free loopback ports,
 * connects clients with a five-second receive timeout, and sends, reads and resets ASCII text on
 * them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TCPSerialProxy.Tests
{
    // A pseudo-terminal pair linked by socat: portName is the program's end, the device's end is read and written here.
    class Device : IDisposable
    {
        public string portName;
        string deviceName;
        Process socat;
        FileStream deviceEnd;

        public Device()
        {
            // One unique stem gives both link names, with suffixes -0 and -1.
            string stem = Path.Combine(Path.GetTempPath(), "ttyTCPSP-" + Guid.NewGuid().ToString("N"));
            portName = stem + "-0";
            deviceName = stem + "-1";
            // The rawer option keeps both terminals in raw mode, so bytes pass unchanged.
            socat = Process.Start("socat", "pty,rawer,link=" + portName + " pty,rawer,link=" + deviceName);
            // Polls every 50 ms until socat has created both links.
            while (!File.Exists(portName) || !File.Exists(deviceName))
                Thread.Sleep(50);
            // A buffer size of 1 turns off FileStream buffering, so each Write reaches the
            // terminal at once.
            deviceEnd = new FileStream(deviceName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public void Write(string text)
        {
            deviceEnd.Write(Encoding.ASCII.GetBytes(text));
        }

        public string Read(int count)
        {
            byte[] data = new byte[count];
            // The loop is needed because a read may return fewer bytes than asked. Running it as a
            // task lets the test fail after five seconds instead of blocking.
            Task reading = Task.Run(() => { for (int got = 0; got < count; ) got += deviceEnd.Read(data, got, count - got); });
            Assert.True(reading.Wait(5000), "the device got nothing");
            return Encoding.ASCII.GetString(data);
        }

        public void Dispose()
        {
            socat.Kill();
            File.Delete(portName);
            File.Delete(deviceName);
        }
    }

    static class Net
    {
        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is released again for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Socket Connect(int port)
        {
            Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Receive throws after five seconds instead of waiting forever.
            client.ReceiveTimeout = 5000;
            client.Connect(IPAddress.Loopback, port);
            return client;
        }

        public static void Send(this Socket client, string text)
        {
            client.Send(Encoding.ASCII.GetBytes(text));
        }

        // Ends the connection with a reset in place of an ordinary close.
        public static void Reset(this Socket client)
        {
            // Lingering for zero seconds makes Close send a reset and drop unsent data.
            client.LingerState = new LingerOption(true, 0);
            client.Close();
        }

        // Reads count bytes, or up to the end of the stream when count is 0.
        public static string Read(this Socket client, int count = 0)
        {
            byte[] data = new byte[1024];
            int got = 0;
            // last starts at -1 so the loop runs at least once, and it ends when Receive returns 0
            // or count bytes have arrived. For example, with count 12 a first receive of 5 makes
            // the next request 7.
            for (int last = -1; last != 0 && (count == 0 || got < count); got += last)
                last = client.Receive(data, got, (count == 0 ? data.Length : count) - got, SocketFlags.None);
            return Encoding.ASCII.GetString(data, 0, got);
        }
    }
}
