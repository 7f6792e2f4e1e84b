/*
 * Bridges one serial port to one TCP socket. The constructor copies SerialConfig onto a
 * SerialPort. OpenPort stores a callback and socket, then opens the port. Each serial DataReceived
 * event pushes the incoming bytes through that callback to the socket, SendData writes socket
 * bytes to the port, and ClosePort detaches the handler and closes the port. OpenPort must run
 * before any forwarding, since the callback and socket are only set there.
 */
using System.IO.Ports;
using TCPSerialProxy.Utils;
using System.Text;
using System;
using System.Net.Sockets;


namespace TCPSerialProxy
{
    //Definition of the callback function used
    public delegate void SendDataCaller(byte[] data, Socket socket);

    class COMService
    {
        private SerialConfig _serialConfig;
        private SerialPort sp;

        //Defining callback delegtate & socket for sending
        SendDataCaller dataCallback;
        Socket workerSocket;
        public bool dummyComMode;
        /// <summary>
        /// Reflects the port's open state; the socket server reads it to decide whether a new
        /// client may start a session.
        /// </summary>
        public bool InSession
        {
            get { return sp.IsOpen; }
        }

        public UTF8Encoding utf8Encoding = new UTF8Encoding();

        public double dummyValue = 0.001;

        public COMService(SerialConfig serialConfig)
        {
            _serialConfig = serialConfig;
            sp = new SerialPort();
            sp.PortName = _serialConfig.portName;
            sp.BaudRate = _serialConfig.baudRate;
            sp.Parity = _serialConfig.parity;
            sp.DataBits = _serialConfig.dataBits;
            sp.StopBits = _serialConfig.stopBits;
            sp.Handshake = _serialConfig.handshake;
            sp.ReadTimeout = _serialConfig.readTimeout;
            sp.WriteTimeout = _serialConfig.writeTimeout;
            dummyComMode = _serialConfig.dummyComMode;
        }

        public bool OpenPort(SendDataCaller sendDataCaller, Socket socket)
        {
            //Setting callback and socket
            this.dataCallback = sendDataCaller;
            this.workerSocket = socket;
            try
            {
                sp.Open();
                // Attached only after Open succeeds, so a failed open leaves no subscription
                // behind.
                sp.DataReceived += new SerialDataReceivedEventHandler(DataReceived);
                sp.RtsEnable = true;
                sp.DtrEnable = true;
                return true;
            }
            catch (Exception error)
            {
                Console.WriteLine("Unable to ConnectPort: " + error.Message);
                dataCallback(utf8Encoding.GetBytes("ERROR: COM Port Unavailable/Unable to Connect"), workerSocket);
                return false;
            }
        }

        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;
                byte[] data;
                // In dummy mode every serial event answers with the same fixed reading, leaving
                // whatever the port received unread.
                if (dummyComMode == true)
                {
                    dataCallback(utf8Encoding.GetBytes(" X= 0.900 Y=-0.700 Z= 0.500\n\r"), workerSocket);
                }
                else if(sp.BytesToRead > 0)
                {
                    // Takes exactly what is buffered when the event fires, e.g. 7 waiting bytes
                    // become one 7-byte array sent in a single callback.
                    data = new byte[sp.BytesToRead];
                    sp.Read(data, 0, data.Length);
                    dataCallback(data, workerSocket);
                }
            }
            catch (Exception) { }
        }

        public void ClosePort()
        {
            // A new delegate for the same method and instance compares equal, so this removes the
            // handler attached in OpenPort.
            sp.DataReceived -= new SerialDataReceivedEventHandler(DataReceived);
            try
            {
                sp.Close();
            }
            catch (Exception error)
            {
                Console.WriteLine("DataReceived Error - " + error.Message);
            }
        }

        public void SendData(byte[] data)
        {
            // Writes the whole array; the socket server passes its one-byte receive buffer here.
            sp.Write(data, 0, data.Length);
        }

    }
}
