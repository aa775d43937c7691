// Stand-in for the game's own programs on either side of a filter. "server <port>" stands in for a game
// server (world manager or zone): it sends (2,7) with a seed to whoever connects and decrypts what arrives
// with ServerCryptoTable. "client <host> <port>" stands in for a game client: it takes the filter's (2,7)
// seed and encrypts what it sends with ClientCryptoTable. Both print every packet received and send each
// line typed on their input as a packet (see PacketLine).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using FilterAPI.Networking;
using StandIns;

namespace GamePeer
{
    public class Peer
    {
        /// <summary>
        /// Every packet received (decrypted in server mode), with its reader after the opcode.
        /// </summary>
        public readonly ConcurrentQueue<Packet> Received = new ConcurrentQueue<Packet>();

        internal readonly Dictionary<string, string> Config = PacketLine.ReadConfig();
        internal readonly List<PeerConnection> Connections = new List<PeerConnection>();
        private PeerListener ServerListener;

        /// <summary>
        /// Listens on Port as a game server.
        /// </summary>
        public static Peer StartServer(int Port)
        {
            Peer Server = new Peer();
            Server.ServerListener = new PeerListener(Server, Port);
            return Server;
        }

        /// <summary>
        /// Connects to a filter at Host:Port as a game client.
        /// </summary>
        public static Peer StartClient(string Host, int Port)
        {
            Peer GameClient = new Peer();
            GameClient.Add(new PeerConnection(GameClient, IPAddress.Parse(Host), Port));
            return GameClient;
        }

        /// <summary>
        /// True once a connection has its seed: in server mode as soon as one is accepted, in client
        /// mode when the filter's (2,7) has arrived.
        /// </summary>
        public bool Ready
        {
            get { return ConnectionList().Any(Connection => Connection.Crypto != null); }
        }

        /// <summary>
        /// Sends a typed line as one packet on every connection.
        /// </summary>
        public void Send(string Line)
        {
            using (Packet OutPacket = PacketLine.Parse(Line))
            {
                foreach (PeerConnection Connection in ConnectionList())
                    Connection.SendPacket(OutPacket);
            }
        }

        private static void Main(string[] Args)
        {
            Peer Self = Args[0] == "server" ? StartServer(Convert.ToInt32(Args[1])) : StartClient(Args[1], Convert.ToInt32(Args[2]));

            string Line;
            while ((Line = Console.ReadLine()) != null)
            {
                try { Self.Send(Line); }
                catch (Exception Error) { Console.WriteLine(Error.Message); }
            }
        }

        internal void Add(PeerConnection Connection)
        {
            lock (Connections)
                Connections.Add(Connection);
        }

        internal List<PeerConnection> ConnectionList()
        {
            lock (Connections)
                return Connections.ToList();
        }
    }

    internal class PeerListener : Listener
    {
        private Peer Owner;

        public PeerListener(Peer Owner, int Port) : base(100, Port)
        {
            this.Owner = Owner;
            Accept();
        }

        public override void NewSocket(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint)
        {
            Owner.Add(new PeerConnection(Owner, AcceptedSocket, AcceptedEndPoint));
        }
    }

    internal class PeerConnection : Client
    {
        public Peer Owner;
        public FiestaCrypto Crypto;
        private bool IsServer;

        /// <summary>
        /// Game server side: a filter has connected; it gets the seed, and what it sends is decrypted.
        /// </summary>
        public PeerConnection(Peer Owner, Socket AcceptedSocket, IPEndPoint AcceptedEndPoint) : base(AcceptedSocket, AcceptedEndPoint)
        {
            short Seed = (short)new Random().Next(499);
            IsServer = true;
            Crypto = new FiestaCrypto(Seed, Owner.Config["ServerCryptoTable"]);
            this.Owner = Owner;

            using (Packet SeedPacket = new Packet(2, 7))
            {
                SeedPacket.PacketWriter.Write(Seed);
                SendPacket(SeedPacket);
            }
        }

        /// <summary>
        /// Game client side: connects to a filter and encrypts what it sends once the seed has come.
        /// </summary>
        public PeerConnection(Peer Owner, IPAddress ConnectIP, int ConnectPort) : base(ConnectIP, ConnectPort, false)
        {
            this.Owner = Owner;
        }

        public override void Connected()
        { }

        public override void Received(byte[] Buffer)
        {
            // The base constructor may start receiving before this constructor's body has run.
            SpinWait.SpinUntil(() => Owner != null);

            if (IsServer)
                Crypto.Crypt(Buffer, 0, Buffer.Length);

            Packet InPacket = new Packet(Buffer);
            if (!InPacket.SetHeaderAndType())
                return;
            Console.WriteLine(PacketLine.Format(Buffer));

            if (!IsServer && Crypto == null && InPacket.Header == 2 && InPacket.Type == 7)
            {
                Crypto = new FiestaCrypto(InPacket.PacketReader.ReadInt16(), Owner.Config["ClientCryptoTable"]);
                InPacket.SetHeaderAndType();
            }
            Owner.Received.Enqueue(InPacket);
        }

        /// <summary>
        /// The client side encrypts; a game server sends in clear.
        /// </summary>
        public void SendPacket(Packet OutPacket)
        {
            lock (this)
            {
                byte[] Buffer;
                OutPacket.ToArray(IsServer ? null : Crypto, out Buffer);
                Send(Buffer);
            }
        }

        public override void Disconnected()
        {
            Console.WriteLine("disconnected");
            if (Owner != null)
                lock (Owner.Connections)
                    Owner.Connections.Remove(this);
        }
    }
}
