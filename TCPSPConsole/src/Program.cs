using System.Configuration;

namespace TCPSPConsole
{
    class Program
    {
        public static AppSettingsReader configurationAppSettings;
        static void Main(string[] args)
        {
            try
            {
                // Every value is read from appSettings by key; GetValue throws when a key is
                // absent.
                configurationAppSettings = new AppSettingsReader();

                //Load COnfiguration Settings
                TCPSerialProxy.Utils.SerialConfig serialConfig = new TCPSerialProxy.Utils.SerialConfig
                {
                    portName = (string)configurationAppSettings.GetValue("com.portName", typeof(string)),
                    baudRate = (int)configurationAppSettings.GetValue("com.baudRate", typeof(int)),
                    parity = (System.IO.Ports.Parity)System.Enum.Parse(typeof(System.IO.Ports.Parity), (string)configurationAppSettings.GetValue("com.parity", typeof(string))),
                    dataBits = (int)configurationAppSettings.GetValue("com.dataBits", typeof(int)),
                    stopBits = (System.IO.Ports.StopBits)System.Enum.Parse(typeof(System.IO.Ports.StopBits), (string)configurationAppSettings.GetValue("com.stopBits", typeof(string))),
                    handshake = (System.IO.Ports.Handshake)System.Enum.Parse(typeof(System.IO.Ports.Handshake), (string)configurationAppSettings.GetValue("com.handshake", typeof(string))),
                    readTimeout = (int)configurationAppSettings.GetValue("com.readTimeout", typeof(int)),
                    writeTimeout = (int)configurationAppSettings.GetValue("com.writeTimeout", typeof(int)),
                    dummyComMode = (bool)configurationAppSettings.GetValue("com.dummyComMode", typeof(bool))
                };

                TCPSerialProxy.Utils.SocketConfig socketConfig = new TCPSerialProxy.Utils.SocketConfig
                {
                    ipPort = (int)configurationAppSettings.GetValue("tcp.port", typeof(int)),
                    ipBinding = (string)configurationAppSettings.GetValue("tcp.ipBinding", typeof(string))
                };

                // The proxy is not stored anywhere after this line; it is the endless loop below
                // that keeps the process, and with it the bridge, running.
                TCPSerialProxy.SerialProxy serialProxy = new TCPSerialProxy.SerialProxy(serialConfig, socketConfig);
            }
            catch (System.Exception error)
            {
                // Any missing key, value that fails to convert, unknown enum name or TCP port that
                // cannot be bound lands here, and no SerialProxy is created.
                System.Console.WriteLine("Unable to Load Settings: " + error.Message);
                return;
            }

            // Now we have to spin-lock so the Proxy can keep on working. Otherwise .Net runtime will clean up all the associated internal threads lose all the listenners.
            while ( true )
            {
                // Sleep only parks the main thread; the loop never exits, so the process stays
                // alive until killed.
                System.Threading.Thread.Sleep(1000000);
            }


        }
    }
}
