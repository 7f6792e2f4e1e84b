/*
 * Wires the proxy together: it builds the serial service from the serial settings, then hands it
 * to a new TCP listener, so constructing a SerialProxy alone starts listening with no further call
 * needed.
 */
using TCPSerialProxy.Utils;

namespace TCPSerialProxy
{
    public class SerialProxy
    {
        SerialSocketServer socketServer;
        COMService comService;

        public SerialProxy(SerialConfig serialConf, SocketConfig socketConf)
        {
            comService = InitialiseCOMService(serialConf);

            socketServer = StartServer(comService, socketConf);
        }

        SerialSocketServer StartServer(COMService _comService, SocketConfig socketConf)
        {
            return new SerialSocketServer(socketConf, _comService);
        }

        COMService InitialiseCOMService(SerialConfig serialConf)
        {
            return new COMService(serialConf);
        }

    }
}
