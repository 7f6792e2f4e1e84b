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
            SerialSocketServer server = new SerialSocketServer(socketConf, _comService);
            return server;
        }

        COMService InitialiseCOMService(SerialConfig serialConf)
        {
            COMService _comService = new COMService(serialConf);
            return _comService;
        }

    }
}
