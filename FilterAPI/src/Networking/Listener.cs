/*
 * Accepts TCP connections on an IPv4 endpoint and hands each accepted socket, with its remote
 * endpoint, to the subclass through NewSocket. Binding and listening happen in the constructor,
 * but accepting starts only once Accept is called. Each completion queues the next accept before
 * handing off the current connection.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace FilterAPI.Networking
{
    public abstract class Listener
    {
        private Socket ListenSocket;
        private IPEndPoint ListenEndPoint;

        /// <summary>
        /// Binds to every local IPv4 address, and throws if the port is already in use.
        /// </summary>
        public Listener(Int32 Backlog, Int32 Port)
        {
            this.ListenEndPoint = new IPEndPoint(IPAddress.Any, Port);
            this.ListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this.ListenSocket.Bind(this.ListenEndPoint);
            this.ListenSocket.Listen(Backlog);
        }

        public Listener(IPAddress BindIP, Int32 Backlog, Int32 Port)
        {
            this.ListenEndPoint = new IPEndPoint(BindIP, Port);
            this.ListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this.ListenSocket.Bind(this.ListenEndPoint);
            this.ListenSocket.Listen(Backlog);
        }

        public void Accept()
        {
            this.ListenSocket.BeginAccept(new AsyncCallback(this.Accepted), null);
        }

        private void Accepted(IAsyncResult AsyncResult)
        {
            // Queuing the next accept first keeps the listener accepting while NewSocket runs, and
            // also when EndAccept fails.
            Accept();

            Socket AcceptedSocket = null;
            try
            {
                AcceptedSocket = this.ListenSocket.EndAccept(AsyncResult);
            }
            catch
            {
                if (AcceptedSocket != null)
                {
                    AcceptedSocket.Close();
                    AcceptedSocket.Dispose();
                }

                // A failed accept is dropped quietly, and NewSocket is not called.
                return;
            }

            IPEndPoint AcceptedEndPoint = (IPEndPoint)AcceptedSocket.RemoteEndPoint;
            
            NewSocket(AcceptedSocket, AcceptedEndPoint);
        }
        
        /// <summary>
        /// Runs on an asynchronous callback thread, and the next accept is already pending, so
        /// calls for different clients can overlap.
        /// </summary>
        public abstract void NewSocket(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint);
    }
}
