using System;
using System.Net;
using System.Net.Sockets;

namespace FilterAPI.Networking
{
    public abstract class ClientMulti : IDisposable
    {
        #region Client Variables
        Socket ClientSocket;
        public IPEndPoint ClientEndPoint;

        /// <summary>
        /// The client buffer is 5 × 1024 = 5120 bytes; the server buffer is five times that, 25600
        /// bytes.
        /// </summary>
        const Int32 CMaxReceiveBuffer = 5 * 1024;
        Byte[] CReceiveBuffer;
        Int32 CReceiveLength;
        Int32 CReceiveOffset;
        #endregion

        #region Server Variables
        Socket ServerSocket;
        public IPEndPoint ServerEndPoint;

        const Int32 SMaxReceiveBuffer = 5 * CMaxReceiveBuffer;
        Byte[] SReceiveBuffer;
        Int32 SReceiveLength;
        Int32 SReceiveOffset;
        #endregion

        public abstract void ReceivedClient(Byte[] Buffer);
        public abstract void ReceivedServer(Byte[] Buffer);
        public abstract void Disconnected();

        private Boolean disposed = false;
        private readonly Object DisposeLock = new Object();

        public ClientMulti(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint, IPAddress ServerIP, Int32 ServerPort, Boolean LingerSocket = true)
        {
            ClientSocket = AcceptedSocket;
            // With linger on, closing waits up to 2 seconds for unsent data before the socket is
            // torn down.
            if (LingerSocket)
                ClientSocket.LingerState = new LingerOption(true, 2);
            ClientEndPoint = AcceptedEndPoint;

            ServerEndPoint = new IPEndPoint(ServerIP, ServerPort);
            // The upstream socket is IPv4 only, so ServerIP must be an IPv4 address.
            ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            if (LingerSocket)
                ServerSocket.LingerState = new LingerOption(true, 2);

            SocketAsyncEventArgs AsyncArgs = new SocketAsyncEventArgs();
            AsyncArgs.UserToken = ServerSocket;
            AsyncArgs.Completed += new EventHandler<SocketAsyncEventArgs>(ServerConnected);
            AsyncArgs.RemoteEndPoint = ServerEndPoint;

            try
            {
                // ConnectAsync returns false when it finished synchronously, and then Completed is
                // never raised, so the handler is called here directly.
                if (!ServerSocket.ConnectAsync(AsyncArgs))
                    ServerConnected(this, AsyncArgs);
            }
            catch
            {
                // Any failure while starting the connect closes the client socket as well.
                if (AsyncArgs != null)
                    AsyncArgs.Dispose();
                Dispose();
            }
        }

        private void ServerConnected(Object Sender, SocketAsyncEventArgs AsyncArgs)
        {
            // The instance may have been disposed while the connect was pending.
            if (disposed)
            {
                AsyncArgs.Dispose();
                return;
            }

            if (AsyncArgs.SocketError != SocketError.Success)
            {
                AsyncArgs.Dispose();
                Dispose();
            }
            else
            {
                // Buffers are created only once the upstream connection succeeds, so neither side
                // is read before the tunnel exists.
                CReceiveBuffer = new Byte[CMaxReceiveBuffer];
                SReceiveBuffer = new Byte[SMaxReceiveBuffer];

                ReceiveClient();
                ReceiveServer();
                AsyncArgs.Dispose();
            }
        }

        #region Tunnel Engine
        public void ReceiveClient()
        {
            if (disposed)
                return;

            try
            {
                ClientSocket.BeginReceive(CReceiveBuffer, 0, 1, 0, new AsyncCallback(ReceivedSmallSizeClient), null);
            }
            catch { Dispose(); }
        }

        private void ReceivedSmallSizeClient(IAsyncResult IAR)
        {
            if (disposed)
                return;

            Int32 ReceivedBytes;
            try { ReceivedBytes = ClientSocket.EndReceive(IAR); }
            catch { Dispose(); return; }

            // A zero-byte result means the client closed; any count other than 1 closes both
            // sides.
            if (ReceivedBytes == 1)
            {
                // A first byte of 1 to 255 is the packet length itself; 0 switches to the two-byte
                // length form.
                CReceiveLength = CReceiveBuffer[0];
                CReceiveOffset = 0;
                if (CReceiveLength == 0)
                {
                    try { ClientSocket.BeginReceive(CReceiveBuffer, 0, 2, 0, new AsyncCallback(ReceivedBigSizeClient), null); }
                    catch { Dispose(); }
                }
                else
                {
                    try { ClientSocket.BeginReceive(CReceiveBuffer, 0, CReceiveLength, 0, new AsyncCallback(ReceivedPacketClient), null); }
                    catch { Dispose(); }
                }
            }
            else
                Dispose();
        }

        private void ReceivedBigSizeClient(IAsyncResult IAR)
        {
            if (disposed)
                return;

            Int32 ReceivedBytes;
            try { ReceivedBytes = ClientSocket.EndReceive(IAR); }
            catch { Dispose(); return; }

            if (ReceivedBytes == 2)
            {
                // A zero first byte means the real length follows as a 16-bit value in machine
                // byte order. On a little-endian host, bytes 00 10 02 give length 0x0210 = 528.
                CReceiveLength = BitConverter.ToUInt16(CReceiveBuffer, 0);
                if (CReceiveLength > CReceiveBuffer.Length)
                    CReceiveBuffer = new Byte[CReceiveLength];
                try { ClientSocket.BeginReceive(CReceiveBuffer, 0, CReceiveLength, 0, new AsyncCallback(ReceivedPacketClient), null); }
                catch { Dispose(); }
            }
            else
                Dispose();
        }

        private void ReceivedPacketClient(IAsyncResult IAR)
        {
            if (disposed)
                return;

            Int32 ReceivedBytes;
            try { ReceivedBytes = ClientSocket.EndReceive(IAR); }
            catch { Dispose(); return; }

            // A body split over several segments is read on from where the last part ended; zero
            // bytes, when the peer closes, drop both connections.
            if (ReceivedBytes > 0 && (CReceiveOffset += ReceivedBytes) < CReceiveLength)
            {
                try { ClientSocket.BeginReceive(CReceiveBuffer, CReceiveOffset, CReceiveLength - CReceiveOffset, 0, new AsyncCallback(ReceivedPacketClient), null); }
                catch { Dispose(); }
            }
            else if (CReceiveOffset == CReceiveLength)
            {
                // The packet is copied out because the receive buffer is reused by the next read,
                // so the subclass keeps its own array without the length prefix.
                Byte[] PushBuffer = new Byte[CReceiveLength];
                Buffer.BlockCopy(CReceiveBuffer, 0, PushBuffer, 0, CReceiveLength);
                ReceivedClient(PushBuffer);
                // The next read starts only after ReceivedClient returns, so client packets reach
                // the subclass one at a time and in order.
                ReceiveClient();
            }
            else
                Dispose();
        }

        public void SendClient(Byte[] Buffer)
        {
            if (disposed)
                return;

            // The bytes go out exactly as given; no length prefix is added, so the caller supplies
            // the framing.
            try { ClientSocket.BeginSend(Buffer, 0, Buffer.Length, 0, new AsyncCallback(SentClient), null); }
            catch { Dispose(); }
        }

        private void SentClient(IAsyncResult IAR)
        {
            if (disposed)
                return;

            Int32 SentBytes;
            try { SentBytes = ClientSocket.EndSend(IAR); }
            catch { Dispose(); return; }

            // A send that reports no bytes written is treated as a dropped connection.
            if (SentBytes <= 0)
                Dispose();
        }

        public void ReceiveServer()
        {
            if (disposed)
                return;

            try { ServerSocket.BeginReceive(SReceiveBuffer, 0, 1, 0, new AsyncCallback(ReceivedSmallSizeServer), null); }
            catch { Dispose(); }
        }

        private void ReceivedSmallSizeServer(IAsyncResult IAR)
        {
            if (disposed)
                return;

            Int32 ReceivedBytes;
            try { ReceivedBytes = ServerSocket.EndReceive(IAR); }
            catch { Dispose(); return; }

            if (ReceivedBytes == 1)
            {
                SReceiveLength = SReceiveBuffer[0];
                SReceiveOffset = 0;
                if (SReceiveLength == 0)
                {
                    try { ServerSocket.BeginReceive(SReceiveBuffer, 0, 2, 0, new AsyncCallback(ReceivedBigSizeServer), null); }
                    catch { Dispose(); }
                }
                else
                {
                    try { ServerSocket.BeginReceive(SReceiveBuffer, 0, SReceiveLength, 0, new AsyncCallback(ReceivedPacketServer), null); }
                    catch { Dispose(); }
                }
            }
            else
                Dispose();
        }

        private void ReceivedBigSizeServer(IAsyncResult IAR)
        {
            if (disposed)
                return;

            Int32 ReceivedBytes;
            try { ReceivedBytes = ServerSocket.EndReceive(IAR); }
            catch { Dispose(); return; }

            if (ReceivedBytes == 2)
            {
                SReceiveLength = BitConverter.ToUInt16(SReceiveBuffer, 0);
                if (SReceiveLength > SReceiveBuffer.Length)
                    SReceiveBuffer = new Byte[SReceiveLength];
                try { ServerSocket.BeginReceive(SReceiveBuffer, 0, SReceiveLength, 0, new AsyncCallback(ReceivedPacketServer), null); }
                catch { Dispose(); }
            }
            else
                Dispose();
        }

        private void ReceivedPacketServer(IAsyncResult IAR)
        {
            if (disposed)
                return;

            Int32 ReceivedBytes;
            try { ReceivedBytes = ServerSocket.EndReceive(IAR); }
            catch { Dispose(); return; }

            if (ReceivedBytes > 0 && (SReceiveOffset += ReceivedBytes) < SReceiveLength)
            {
                try { ServerSocket.BeginReceive(SReceiveBuffer, SReceiveOffset, SReceiveLength - SReceiveOffset, 0, new AsyncCallback(ReceivedPacketServer), null); }
                catch { Dispose(); }
            }
            else if (SReceiveOffset == SReceiveLength)
            {
                Byte[] PushBuffer = new Byte[SReceiveLength];
                Buffer.BlockCopy(SReceiveBuffer, 0, PushBuffer, 0, SReceiveLength);
                ReceivedServer(PushBuffer);
                ReceiveServer();
            }
            else
                Dispose();
        }

        public void SendServer(Byte[] Buffer)
        {
            if (disposed)
                return;

            try { ServerSocket.BeginSend(Buffer, 0, Buffer.Length, 0, new AsyncCallback(SentServer), null); }
            catch { Dispose(); }
        }

        private void SentServer(IAsyncResult IAR)
        {
            if (disposed)
                return;

            Int32 SentBytes;
            try { SentBytes = ServerSocket.EndSend(IAR); }
            catch { Dispose(); return; }

            if (SentBytes <= 0)
                Dispose();
        }
        #endregion

        protected virtual void Dispose(Boolean disposing)
        {
            // The flag is set by the first caller only, before the sockets close, so later
            // callbacks return early and Disconnected runs once per instance.
            lock (DisposeLock)
            {
                if (disposed)
                    return;
                disposed = true;
            }

            // From the finalizer the sockets are left alone, but Disconnected is still raised.
            if (disposing)
            {
                if (ServerSocket != null)
                {
                    try
                    {
                        ServerSocket.Close();
                        ServerSocket.Dispose();
                    }
                    catch { }
                }

                if (ClientSocket != null)
                {
                    try
                    {
                        ClientSocket.Close();
                        ClientSocket.Dispose();
                    }
                    catch { }
                }
            }

            Disconnected();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~ClientMulti()
        {
            Dispose(false);
        }
    }
}
