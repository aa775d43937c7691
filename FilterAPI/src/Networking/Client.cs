/*
 * Wraps a TCP socket in an abstract connection that reads length-prefixed messages and hands each
 * whole body to the derived class through Received. A connection either dials out (the IP and port
 * constructor, which raises Connected and can start a periodic keep-alive thread) or wraps an
 * already connected socket. Receiving is a chain of Begin/End callbacks: one length byte,
 * optionally two more length bytes, then the body in one or more segments, after which the chain
 * restarts. Socket errors and short reads end in Dispose, which closes the socket and raises
 * Disconnected once.
 */
#region

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

#endregion

namespace FilterAPI.Networking
{
    public abstract class Client : IDisposable
    {
        /// <summary>
        /// Initial receive buffer size. It holds any body announced by the one-byte length, which
        /// is at most 255, and is replaced by a larger array only when a two-byte length exceeds
        /// it.
        /// </summary>
        private const int MaxReceiveBuffer = 1024;
        private bool disposed = false;
        private readonly object DisposeLock = new object();

        /// <summary>
        /// Cleared while a keep-alive packet is being handed to Send, so the timer loop skips a
        /// tick rather than overlapping.
        /// </summary>
        private bool PSenderIsDone = true;

        private byte[] ReceiveBuffer;

        /// <summary>
        /// Body length of the message being read and how many of its bytes have arrived so far;
        /// ReceivedSmallSize resets the offset for each message.
        /// </summary>
        private int ReceiveLength;
        private int ReceiveOffset;
        public int IsSending;

        public Socket ClientSocket;
        public IPEndPoint ClientEndPoint;

        public bool Ping;
        public bool SendName;
        public string ServiceName;

        public Client(IPAddress ConnectIP, int ConnectPort, bool StartPing = true)
        {
            ClientEndPoint = new IPEndPoint(ConnectIP, ConnectPort);
            ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Ping = StartPing;
            // Completion for the outgoing connect, with the socket carried as the user token.
            var AsyncArgs = new SocketAsyncEventArgs();
            AsyncArgs.UserToken = ClientSocket;
            AsyncArgs.Completed += ConnectionOpened;
            AsyncArgs.RemoteEndPoint = ClientEndPoint;
            try
            {
                // ConnectAsync returns false when it finished synchronously, and then Completed is
                // not raised, so the handler is called directly.
                if (!ClientSocket.ConnectAsync(AsyncArgs))
                    ConnectionOpened(this, AsyncArgs);
            }
            catch
            {
                AsyncArgs.Dispose();
                Dispose();
            }
        }

        /// <summary>
        /// Runs once per outgoing connect, from Completed or directly from the constructor. On
        /// failure it disposes the client. On success it allocates the buffer, starts the receive
        /// chain, starts the keep-alive when Ping is set, and then raises Connected.
        /// </summary>
        private void ConnectionOpened(object Sender, SocketAsyncEventArgs AsyncArgs)
        {
            if (disposed)
            {
                if (AsyncArgs != null)
                    AsyncArgs.Dispose();
                return;
            }

            if (AsyncArgs.SocketError != SocketError.Success)
            {
                if (AsyncArgs != null)
                    AsyncArgs.Dispose();
                Dispose();
                return;
            }
            // connection succeeded, prepare for receiving
            ReceiveBuffer = new byte[MaxReceiveBuffer];
            Receive();

            if (Ping)
                StartPacketSender(1, 1, 5);
            Connected();
            AsyncArgs.Dispose();
        }

        /// <summary>
        /// Starts a background thread that sends Packet(Header, Type) every Time seconds until the
        /// client is disposed. As a background thread it does not keep the process alive, and each
        /// call starts another thread.
        /// </summary>
        public void StartPacketSender(byte Header, byte Type, int Time)
        {
            var PSender = new Thread(() =>
            {
                while (!disposed)
                {
                    if (PSenderIsDone)
                        RunPSender(Header, Type);
                    Thread.Sleep(Time * 1000);
                }
            });
            PSender.IsBackground = true;
            PSender.Start();
            return;
        }

        /// <summary>
        /// Serializes the packet with ToArray and queues the bytes with Send, which returns without
        /// waiting for the send to finish.
        /// </summary>
        private void RunPSender(byte Header, byte Type)
        {
            if (disposed)
                return;
            PSenderIsDone = false;
            using (var OutPacket = new Packet(Header, Type))
            {
                byte[] Data;
                OutPacket.ToArray(out Data);
                Send(Data);
            }
            PSenderIsDone = true;
        }

        /// <summary>
        /// Wraps a socket that is already connected. No connect happens, so Connected is not raised
        /// and no keep-alive starts here.
        /// </summary>
        public Client(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint)
        {
            ClientSocket = AcceptedSocket;
            ClientEndPoint = AcceptedEndPoint;

            // create a reusable receive buffer
            ReceiveBuffer = new byte[MaxReceiveBuffer];

            Receive();
        }

        public void Receive() // begin receiving process
        {
            if (disposed)
                return;
            try
            {
                // First framing step: read a single length byte into the start of the reused
                // buffer.
                ClientSocket.BeginReceive(ReceiveBuffer, 0, 1, SocketFlags.None, ReceivedSmallSize, null);
            }
            catch
            {
                Dispose();
            }
        }

        private void ReceivedSmallSize(IAsyncResult IAR)
        {
            if (disposed)
                return;
            var ReceivedBytes = -1;
            try
            {
                ReceivedBytes = ClientSocket.EndReceive(IAR);
            }
            catch
            {
                Dispose();
                return;
            }
            // Anything other than exactly one byte ends the connection, including 0 when the peer
            // has closed.
            if (ReceivedBytes == 1)
            {
                // get packet length
                ReceiveLength = ReceiveBuffer[0];
                ReceiveOffset = 0;
                // A length byte of 0 means that a two-byte length follows. For example, 05
                // followed by five bytes is a five-byte message, while 00 introduces a longer one.
                if (ReceiveLength == 0)
                    try
                    {
                        ClientSocket.BeginReceive(ReceiveBuffer, 0, 2, SocketFlags.None, ReceivedBigSize, null);
                    }
                    catch
                    {
                        Dispose();
                    }
                else
                    try
                    {
                        ClientSocket.BeginReceive(ReceiveBuffer, 0, ReceiveLength, SocketFlags.None, ReceivedPacket, null);
                    }
                    catch
                    {
                        Dispose();
                    }
            }
            else
                Dispose();
        }

        private void ReceivedBigSize(IAsyncResult IAR)
        {
            if (disposed)
                return;
            var ReceivedBytes = -1;
            try
            {
                ReceivedBytes = ClientSocket.EndReceive(IAR);
            }
            catch
            {
                Dispose();
                return;
            }
            if (ReceivedBytes == 2)
            {
                // get packet length
                ReceiveLength = BitConverter.ToUInt16(ReceiveBuffer, 0);
                // BitConverter reads the length in the machine's byte order, giving at most 65535.
                // On a little-endian machine, bytes 08 07 give 1800, which exceeds 1024, so an
                // 1800-byte buffer replaces the old one and is kept for later messages.
                if (ReceiveLength > ReceiveBuffer.Length)
                    ReceiveBuffer = new byte[ReceiveLength];
                try
                {
                    ClientSocket.BeginReceive(ReceiveBuffer, 0, ReceiveLength, SocketFlags.None, ReceivedPacket, null);
                }
                catch {
                    Dispose();
                }
            }
            else
                Dispose();
        }


        /// <summary>
        /// Called for each body segment, with ReceiveOffset adding up across calls. For example, a
        /// 300-byte body arriving as 200 and then 100 bytes starts a second read at offset 200 for
        /// 100 bytes. After that read, the offset equals the length.
        /// </summary>
        private void ReceivedPacket(IAsyncResult IAR)
        {
            if (disposed)
                return;
            var ReceivedBytes = -1;
            try
            {
                ReceivedBytes = ClientSocket.EndReceive(IAR);
            }
            catch {
                Dispose();
                return;
            }
            // A body split over several segments is read on from where the last part ended.
            if (ReceivedBytes > 0 && (ReceiveOffset += ReceivedBytes) < ReceiveLength)
                try
                {
                    ClientSocket.BeginReceive(ReceiveBuffer, ReceiveOffset, ReceiveLength - ReceiveOffset, SocketFlags.None, ReceivedPacket, null);
                }
                catch
                {
                    Dispose();
                }
            else if (ReceiveOffset == ReceiveLength)
            {
                // build & process packet
                var Buffer = new byte[ReceiveLength];
                // The body is copied out because ReceiveBuffer is reused for the next message.
                // Received runs on this callback before the next read starts, so no further
                // message is read until it returns.
                System.Buffer.BlockCopy(ReceiveBuffer, 0, Buffer, 0, ReceiveLength);
                Received(Buffer);
                // receive another packet
                Thread.Sleep(1);
                Receive();
            }
            else
                Dispose();
        }

        /// <summary>
        /// Queues the whole array with BeginSend and returns at once, leaving completion to Sent.
        /// An exception while starting the send disposes the client.
        /// </summary>
        public void Send(byte[] Buffer) // begin sending process
        {
            if (disposed)
                return;
            try
            {
                ClientSocket.BeginSend(Buffer, 0, Buffer.Length, SocketFlags.None, Sent, null);
            }
            catch
            {
                Dispose();
            }
        }

        private void Sent(IAsyncResult IAR)
        {
            if (disposed)
                return;
            var SentBytes = -1;
            try
            {
                SentBytes = ClientSocket.EndSend(IAR);
            }
            catch
            {
                Dispose();
                return;
            }
            // A completed send of zero bytes is treated as a lost connection.
            if (SentBytes <= 0)
                Dispose();
        }
        /// <summary>
        ///     Occours when a connection to the server succeeds.
        /// </summary>
        public abstract void Connected();
        /// <summary>
        ///     Occours when a message from the server is received.
        /// </summary>
        /// <param name="Buffer">Data</param>
        public abstract void Received(byte[] Buffer);
        /// <summary>
        ///     Occours when the connection fails or is closed.
        /// </summary>
        public abstract void Disconnected();

        /// <summary>
        /// Shared by Dispose and the finalizer. The disposed flag lets the body run once, so
        /// Disconnected is raised at most once. When called from the finalizer with disposing
        /// false, the socket is left alone but Disconnected still runs.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Set before the socket is closed, and by one caller only: closing completes the
                // pending receive, whose callback would otherwise see false and dispose again,
                // running Disconnected twice.
                lock (DisposeLock)
                {
                    if (disposed)
                        return;
                    disposed = true;
                }
                if (disposing)
                    if (ClientSocket != null)
                        try
                        {
                            ClientSocket.Close();
                            ClientSocket.Dispose();
                        }
                        catch
                        {
                        }
                Disconnected();
            }
            return;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~Client()
        {
            Dispose(false);
        }
    }
}
