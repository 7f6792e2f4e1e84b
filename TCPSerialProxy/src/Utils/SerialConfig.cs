/*
 * Plain settings holder copied field by field onto a SerialPort by COMService; dummy mode defaults
 * off.
 */
using System.IO.Ports;


namespace TCPSerialProxy.Utils
{
    public class SerialConfig
    {
        public string portName;
        public int baudRate;
        public Parity parity;
        public int dataBits;
        public StopBits stopBits;
        public Handshake handshake;
        public int readTimeout;
        public int writeTimeout;
        public bool dummyComMode = false;
    }
}
