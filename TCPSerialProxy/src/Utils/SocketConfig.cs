/*
 * Listener settings: the TCP port and the address string to bind.
 */
using System.Net.Sockets;

namespace TCPSerialProxy.Utils
{
    public class SocketConfig
    {
        public int ipPort;
        public string ipBinding;
    }
}
