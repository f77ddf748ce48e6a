/*
 * Runs a TCP server on port 6000 that accepts up to 20 clients, keeping each one's socket in a
 * list whose index serves as its channel ID. OpenServer binds and listens, then starts an accept
 * loop in which OnClientConnect re-arms itself while the server is open. SendToClient sends to one
 * channel or to every connected client. Each completed send starts a receive through OnDataSent
 * and WaitForData, and OnDataReceived logs the reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

namespace CM_2408C2R_CS
{
    public class TcpServer
    {
        /// <summary>
        /// Port for the listening endpoint, which OpenServer combines with localAddr.
        /// </summary>
        private const int port = 6000;
        /// <summary>
        /// Passing this as the channel to SendToClient sends to every connected socket instead of
        /// one index.
        /// </summary>
        private const int ALL_CLIENTS = -1;
        /// <summary>
        /// Upper bound on the channel indexes that FindEmptyChannel will hand out.
        /// </summary>
        private const int MAX_CLIENTS = 20;
        /// <summary>
        /// The list index is the channel ID. FindEmptyChannel removes a dead socket and the new one
        /// is inserted at the same index, so the other clients keep their IDs.
        /// </summary>
        public List<Socket> workerSocket { get; private set; } = new List<Socket>();
        public bool IsOpen { get; private set; } = false;
        public int CurrentID { get; set; } = 0;
        private readonly IPAddress localAddr = IPAddress.Parse("192.168.0.9");
        private Socket mainSocket;

        public TcpServer()
        {
        }

        public TcpServer(IPAddress address)
        {
            localAddr = address;
        }

        public void OpenServer()
        {
            // The endpoint is built on every call, but only the first call uses it to bind.
            IPEndPoint ipEndPoint = new IPEndPoint(localAddr, port);

            // A second OpenServer call reuses the bound socket rather than binding again.
            if (mainSocket == null)
            {
                mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                mainSocket.Bind(ipEndPoint);
            }

            // Listen must run before BeginAccept. The backlog of 4 is the number of pending
            // connections the OS queues.
            mainSocket.Listen(4);
            Console.WriteLine("Sent from open!");

            // IsOpen is set before BeginAccept because OnClientConnect returns early and stops
            // re-arming when it is false.
            IsOpen = true;
            mainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
            Console.WriteLine("Open server at port:{0}", mainSocket.LocalEndPoint);
        }

        public void CloseServer()
        {
            // Clearing IsOpen first stops any accept callback that arrives during shutdown from
            // re-arming.
            IsOpen = false;
            foreach (var item in workerSocket)
            {
                if (item.Connected)
                    item.BeginDisconnect(true, new AsyncCallback(OnClientDisconnect), item);
            }
            // The list is emptied right after the disconnects are started, without waiting for
            // their callbacks.
            workerSocket.Clear();
            CloseSocket(mainSocket);
        }

        private void CloseSocket(Socket socket)
        {
            // Shutdown, Disconnect and Close run only for a connected socket. The finally block
            // closes it even if either call throws.
            if (socket.Connected)
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Disconnect(true);
                }
                catch (ObjectDisposedException e)
                {
                    Console.WriteLine(e.Message);
                }
                catch (SocketException e)
                {
                    Console.WriteLine(e.Message);
                }
                finally { socket.Close(); }
            };
        }

        private void OnClientConnect(IAsyncResult asyn)
        {
            try
            {
                // An accept that completes after CloseServer leaves here. The finally block still
                // runs but does not re-arm, because IsOpen is false.
                if (mainSocket == null || !IsOpen)
                    return;
                Socket clientSocket = mainSocket.EndAccept(asyn);
                Console.WriteLine("Connected:{0}", clientSocket.RemoteEndPoint.ToString());
                // When all 20 channels hold connected sockets, the new client is closed and the
                // exception is logged below.
                if (!FindEmptyChannel(out int channel))
                {
                    clientSocket.Close();
                    throw new NoSocketAvailableException();
                }
                //add new connection to main socket array.
                workerSocket.Insert(channel, clientSocket);
                clientSocket = null;

            }
            catch (ObjectDisposedException e)
            {
                Console.WriteLine(e.Message);
            }
            catch (SocketException e)
            {
                Console.WriteLine(e.Message);
            }
            catch(NoSocketAvailableException e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // Re-arming in finally keeps the server accepting after a client is rejected or a
                // socket error occurs.
                if (IsOpen)
                {
                    Console.WriteLine("Sent from OnClientConnect!");
                    mainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
                }
            }
        }

        public void SendToClient(int Channel_ID, byte[] data)
        {
            try
            {
                // One packet is shared across a broadcast. Each BeginSend gets the current socket
                // as its own callback state, so overwriting m_currentSocket does not affect
                // earlier sends.
                SocketPacket pkt = new SocketPacket();
                pkt.dataBuffer = data;
                if (Channel_ID == ALL_CLIENTS)
                {
                    foreach (var item in workerSocket)
                    {
                        if (item.Connected)
                        {
                            pkt.m_currentSocket = item;
                            SendSocketPacket(pkt);
                        }
                    }
                }
                else
                {
                    pkt.m_currentSocket = workerSocket[Channel_ID];
                    SendSocketPacket(pkt);
                }
            }
            catch (SocketException se)
            {
                Console.WriteLine(se.Message);
            }
        }

        /// <summary>
        /// Starts an asynchronous send of the whole buffer. OnDataSent then arms a receive on the
        /// same socket.
        /// </summary>
        private void SendSocketPacket(SocketPacket socketPacket)
        {
            //開始送出socket，·非同步回傳動作。
            AsyncCallback CallbackforDataSent = new AsyncCallback(OnDataSent);
            //開始等待
            socketPacket.m_currentSocket.BeginSend(socketPacket.dataBuffer, 0, socketPacket.dataBuffer.Length,
                                                   SocketFlags.None, CallbackforDataSent, socketPacket.m_currentSocket);

            // Logs the payload decoded as UTF-8, whatever the bytes are.
            Console.WriteLine("Sent to {0}:{1}", socketPacket.m_currentSocket.RemoteEndPoint.ToString(),
                                                 Encoding.UTF8.GetString(socketPacket.dataBuffer,
                                                 0, socketPacket.dataBuffer.Length));
        }

        private void OnDataSent(IAsyncResult asyn)
        {
            // AsyncState is the socket that SendSocketPacket passed to BeginSend.
            Socket clientSocket = (Socket)asyn.AsyncState;
            WaitForData(clientSocket);
        }

        // [DELEGATE]PART WHEN CLINET IS DISCONNECTING
        private static void OnClientDisconnect(IAsyncResult asyn)
        {
            Socket socket = (Socket)asyn.AsyncState;
            Console.WriteLine("Disconnected");
            try
            {
                socket.EndDisconnect(asyn);
            }
            catch (SocketException e)
            {
                Console.WriteLine(e.Message);
            }
            finally { socket.Close(); }
        }
        //接收資料的最後一個動作。註：等待回傳。
        private void WaitForData(Socket socket)
        {
            try
            {
                // Each receive gets a new SocketPacket, so it fills its own 1500-byte buffer. The
                // packet is the state that OnDataReceived unpacks.
                AsyncCallback WaitForDataCallback = new AsyncCallback(OnDataReceived);
                SocketPacket socketPacket = new SocketPacket();
                socketPacket.m_currentSocket = socket;
                socket.BeginReceive(socketPacket.dataBuffer, 0, socketPacket.dataBuffer.Length, SocketFlags.None, WaitForDataCallback, socketPacket);
            }
            catch (SocketException se)
            {
                Console.WriteLine(se.Message);
            }
        }

        private void OnDataReceived(IAsyncResult asyn)
        {
            try
            {
                // The state holds both the socket and the buffer that BeginReceive filled.
                SocketPacket socketPacket = (SocketPacket)asyn.AsyncState;
                string Message = "";
                string STS = "Success";
                int iRx = socketPacket.m_currentSocket.EndReceive(asyn);
                // A result of zero or less returns before any indexing, so iRx - 1 is never
                // negative below.
                if (iRx <= 0)
                    return;
                byte[] message = socketPacket.dataBuffer;
                // The last received byte is a status flag and the earlier bytes are the text. For
                // example, with iRx = 6, bytes 0 to 4 are decoded and byte 5 is the status.
                byte status = message[iRx - 1];
                Message = Encoding.UTF8.GetString(message,0, iRx - 1);
                // A status byte of 128 is logged as Fail, and any other value as Success.
                if (status == 128) STS = "Fail";
                Console.WriteLine("{0}, status:{1}, length:{2}",Message, STS, iRx);
            }
            catch (ObjectDisposedException e)
            {
                Console.WriteLine(e.Message);
            }
            catch (SocketException e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Returns the first index that is either one past the end of the list (an append) or holds
        /// a disconnected socket. For example, with 3 sockets where index 1 has dropped, it removes
        /// index 1 and returns 1.
        /// </summary>
        private bool FindEmptyChannel(out int channel)
        {
            for(int i = 0; i < MAX_CLIENTS; i++)
            {
                channel = i;
                if (i == workerSocket.Count)
                {
                    return true;
                }
                else if (!workerSocket[i].Connected)
                {
                    // The dead entry is removed so that the caller's Insert at the same index puts
                    // the new socket back in that slot.
                    workerSocket.RemoveAt(i);
                    return true;
                }
            }
            // Reached only when all 20 indexes hold connected sockets.
            channel = -1;
            return false;
        }

        public class SocketPacket
        {
            public Socket m_currentSocket;
            /// <summary>
            /// A 1500-byte buffer, so one receive reads at most 1500 bytes, the status byte
            /// included.
            /// </summary>
            public byte[] dataBuffer = new byte[1500];
        }


        public class NoSocketAvailableException : Exception
        {
            /// <summary>
            /// This public field hides the inherited Exception.Message. A caller that holds the
            /// object as Exception reads the base message, not this text.
            /// </summary>
            public string Message = "所有的頻道都已佔滿，請先釋放其他的頻道";
        }
    }

}
