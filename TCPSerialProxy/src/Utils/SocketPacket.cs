/*
 * Per-receive state pairing the client socket with a one-byte buffer.
 */
using System.Net.Sockets;


namespace TCPSerialProxy.Utils
{
    class SocketPacket
    {
        public System.Net.Sockets.Socket currentWorker;

        public byte[] dataBuffer = new byte[1];
    }
}
