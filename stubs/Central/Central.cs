// Stand-in for the central filter server that every part's LocalClient connects to: answers pings (1,1)
// and names (2,1), prints console text (2,3) in its colour, relays every other packet unchanged to every
// connected part, the sender included, and sends each line typed on its input as a packet (see PacketLine).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using FilterAPI;
using FilterAPI.Networking;
using StandIns;

namespace Central
{
    public class CentralServer : Listener
    {
        /// <summary>
        /// Every line printed on the central's screen, for tests to read.
        /// </summary>
        public readonly ConcurrentQueue<string> Screen = new ConcurrentQueue<string>();

        internal readonly List<CentralClient> Clients = new List<CentralClient>();

        public CentralServer(IPAddress BindIP, int Port) : base(BindIP, 100, Port)
        {
            Accept();
        }

        /// <summary>
        /// Starts a central on 127.0.0.1:Port in this process.
        /// </summary>
        public static CentralServer Start(int Port)
        {
            return new CentralServer(IPAddress.Loopback, Port);
        }

        private static void Main(string[] Args)
        {
            Dictionary<string, string> Config = PacketLine.ReadConfig();
            int Port = Args.Length > 0 ? Convert.ToInt32(Args[0]) : Convert.ToInt32(Config["CentralBindPort"]);
            CentralServer Server = new CentralServer(IPAddress.Parse(Config["CentralBindIP"]), Port);
            Server.Print(ConsoleColor.Gray, "[Central] listening on {0}:{1}", Config["CentralBindIP"], Port);

            string Line;
            while ((Line = Console.ReadLine()) != null)
            {
                try { Server.Send(Line); }
                catch (Exception Error) { Server.Print(ConsoleColor.Red, "[Central] {0}", Error.Message); }
            }
        }

        /// <summary>
        /// Sends a typed line as one packet to every client, or only to the client named by "@<name>" first.
        /// </summary>
        public void Send(string Line)
        {
            string Target = null;
            if (Line.StartsWith("@"))
            {
                Target = Line.Substring(1, Line.IndexOf(' ') - 1);
                Line = Line.Substring(Line.IndexOf(' ') + 1);
            }

            using (Packet OutPacket = PacketLine.Parse(Line))
            {
                byte[] Buffer;
                OutPacket.ToArray(out Buffer);
                foreach (CentralClient Client in ClientList().Where(Part => Target == null || Part.Name == Target))
                    Client.Send(Buffer);
            }
        }

        public override void NewSocket(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint)
        {
            CentralClient.Accepting = this;
            CentralClient Client = new CentralClient(AcceptedSocket, AcceptedEndPoint);
            lock (Clients)
                Clients.Add(Client);
        }

        internal List<CentralClient> ClientList()
        {
            lock (Clients)
                return Clients.ToList();
        }

        internal void Print(ConsoleColor Color, string Text, params object[] Args)
        {
            string Line = string.Format(Text, Args);
            Screen.Enqueue(Line);
            lock (Screen)
            {
                Console.ForegroundColor = Color;
                Console.WriteLine(Line);
                Console.ResetColor();
            }
        }
    }

    internal class CentralClient : Client
    {
        /// <summary>
        /// The server accepting on this thread. Server takes it in its initializer, which runs before
        /// the base constructor starts receiving (a receive may complete on this very thread).
        /// </summary>
        [ThreadStatic]
        internal static CentralServer Accepting;

        public CentralServer Server = Accepting;
        public string Name = string.Empty;

        public CentralClient(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint) : base(AcceptedSocket, AcceptedEndPoint)
        { }

        public override void Connected()
        { }

        public override void Received(byte[] Buffer)
        {
            using (Packet InPacket = new Packet(Buffer))
            {
                if (!InPacket.SetHeaderAndType())
                    return;

                if (InPacket.Header == 1 && InPacket.Type == 1)
                {
                    Reply(1, 2);
                }
                else if (InPacket.Header == 2 && InPacket.Type == 1)
                {
                    Name = InPacket.PacketReader.ReadString();
                    Server.Print(ConsoleColor.Gray, "[Central] {0} connected", Name);
                    Reply(2, 2);
                }
                else if (InPacket.Header == 2 && InPacket.Type == 3)
                {
                    ConsoleColor Color = ConsoleColorConverter.IDToConsoleColor(InPacket.PacketReader.ReadByte());
                    string Service = InPacket.PacketReader.ReadString();
                    Server.Print(Color, "[{0}] {1}", Service, InPacket.PacketReader.ReadString());
                }
                else
                {
                    byte[] Framed;
                    InPacket.ToArray(out Framed);
                    foreach (CentralClient Client in Server.ClientList())
                        Client.Send(Framed);
                    Server.Print(ConsoleColor.DarkGray, "[Central] {0} -> all: {1}", Name, PacketLine.Format(Buffer));
                }
            }
        }

        private void Reply(byte Header, byte Type)
        {
            using (Packet OutPacket = new Packet(Header, Type))
            {
                byte[] Buffer;
                OutPacket.ToArray(out Buffer);
                Send(Buffer);
            }
        }

        public override void Disconnected()
        {
            lock (Server.Clients)
                Server.Clients.Remove(this);
        }
    }
}
