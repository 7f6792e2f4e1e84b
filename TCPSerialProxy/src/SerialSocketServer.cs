/*
 * Runs a TCP listener that pairs one client at a time with the serial port. The constructor binds
 * and starts an asynchronous accept loop. OnClientConnect either starts a session, opening the
 * port with SendDataMethod as its callback, or rejects the client while the port is open. During a
 * session, socket bytes are received one at a time and written to the port, while serial data
 * returns through SendDataMethod. EndDataSession closes the port and then the socket, freeing the
 * server for the next client.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Diagnostics;
using TCPSerialProxy.Utils;

namespace TCPSerialProxy
{
    class SerialSocketServer
    {

        Socket listenerSocket;
        Socket dumpSocket;
        COMService comService;

        public ASCIIEncoding asciiEncoding = new ASCIIEncoding();

        public SerialSocketServer(SocketConfig socketConf, COMService _comService)
        {
            comService = _comService;

            try{
                listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                dumpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                IPEndPoint listenEndpoint;
                try
                {
                    // If ipBinding fails to parse, whether malformed or null, the catch falls back
                    // to every local address on the same port.
                    listenEndpoint = new IPEndPoint(IPAddress.Parse(socketConf.ipBinding), socketConf.ipPort);
                    Console.WriteLine("Socket bound to " + socketConf.ipBinding);
                }
                catch
                {
                    listenEndpoint = new IPEndPoint(IPAddress.Any, socketConf.ipPort);
                    Console.WriteLine("Socket bound to any IP.");
                }

                listenerSocket.Bind(listenEndpoint);
                // Allows up to 4 pending connections in the backlog.
                listenerSocket.Listen(4);
                listenerSocket.BeginAccept(OnClientConnect, null);

                Console.WriteLine("Listening on port " + socketConf.ipPort);
            }
            catch(SocketException error){
                Console.WriteLine(error.Message);
                throw;
            }
        }

        public void OnClientConnect(IAsyncResult asyn)
        {
            try
            {
                // The open serial port is the busy marker: while a session holds it, new
                // connections are turned away.
                if (!comService.InSession)
                {        
                    StartDataSession(listenerSocket.EndAccept(asyn));
                } else
                {
                    RejectClient(listenerSocket.EndAccept(asyn));
                }
            }
            catch (SocketException error)
            {
                Debugger.Log(0, "1", "Socket Exception: " + error.Message);
            }

            // Re-arms the accept loop after every attempt, including ones that threw, so the
            // listener keeps accepting.
            listenerSocket.BeginAccept(OnClientConnect, null);

        }

        private void RejectClient(Socket socketToReject)
        {
            Debugger.Log(0, "1", "Client Rejected: Only 1 Client can connect at once - "
                + socketToReject.RemoteEndPoint.ToString() + "\n");
            socketToReject.Send(asciiEncoding.GetBytes("ERROR: Sorry, this server only allows one client to be connected at once. Exiting..."));
            socketToReject.Disconnect(true);
            socketToReject.Close();

        }

        protected void StartDataSession(Socket workerSocket)
        {
            Console.WriteLine("Client Connected - Starting DataSession with " + workerSocket.RemoteEndPoint.ToString());
            

            // On failure OpenPort has already sent an error text to the client, so the session is
            // torn down at once.
            if (!comService.OpenPort(new SendDataCaller(SendDataMethod), workerSocket))
            {
                EndDataSession(workerSocket);
                return;
            }

            SocketBeginReceive(workerSocket);
        }

        private void SocketBeginReceive(Socket workerSocket)
        {
            SocketPacket socketPacket = new SocketPacket();
            socketPacket.currentWorker = workerSocket;

            try
            {
                // The buffer holds one byte, so each completed receive carries at most one byte
                // before the next receive is queued.
                workerSocket.BeginReceive(socketPacket.dataBuffer, 0, socketPacket.dataBuffer.Length, SocketFlags.None, DataReceived, socketPacket);
            }
            catch (SocketException error)
            {
                Debugger.Log(0, "1", "Socket Exception: " + error.Message);
                EndDataSession(workerSocket);
            }
        }

        private void DataReceived(IAsyncResult asyn)
        {
            SocketPacket socketPacket = (SocketPacket)asyn.AsyncState;

            try
            {
                int bytesReceived = socketPacket.currentWorker.EndReceive(asyn);
                // Zero bytes means the client closed its side of the connection.
                if (bytesReceived == 0)
                {
                    EndDataSession(socketPacket.currentWorker);
                    return;
                }

                // Forwards the whole buffer, which for a one-byte buffer is exactly the byte just
                // received.
                comService.SendData(socketPacket.dataBuffer);

                // Queued only after the write, so bytes reach the port in the order they arrived.
                SocketBeginReceive(socketPacket.currentWorker);
            }
            catch(Exception)
            {
                EndDataSession(socketPacket.currentWorker);
            }

        }

        /// <summary>
        /// When invoked from COMService's serial event handler, a send exception is swallowed
        /// there.
        /// </summary>
        public void SendDataMethod(byte[] data, Socket socket)
        {
                socket.Send(data);

        }

        private void EndDataSession(Socket workerSocket)
        {
            // Closing the port first clears InSession, so the next accepted client can start a
            // session.
            comService.ClosePort();
            workerSocket.Disconnect(true);
            workerSocket.Close();
            Console.WriteLine("Session Ended");
            return;
        }

    }
}
