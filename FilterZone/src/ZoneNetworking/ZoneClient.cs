/*
 * Stands between one accepted game client and the zone server, whose address comes from config,
 * and is registered in Program.ZoneClients from construction until Disconnected. Client bytes are
 * run through CCrypto once SendCrypto has created it, then parsed and either given to a registered
 * zone handler, filtered, or forwarded through SendPacketServer, which builds the buffer with
 * SCrypto. Server packets go to the client through SendPacketClient. The exceptions are the
 * server's key packet, which sets SCrypto and triggers SendCrypto, and the redirect packet, whose
 * IP is replaced. Chat packets are checked for symbols and logged according to config flags.
 */
using System;
using System.Linq;
using System.Timers;
using System.Net;
using System.Net.Sockets;

using FilterAPI;
using FilterAPI.Networking;

namespace FilterZone.ZoneNetworking
{
    partial class ZoneClient : ClientMulti, IDisposable
    {
        /// <summary>
        /// Key for this client in Program.ZoneClients, used on add in the constructor and on remove
        /// in Disconnected.
        /// </summary>
        public Guid ClientGUID = Guid.NewGuid();

        /// <summary>
        /// Stays null until SendCrypto runs, so until then ReceivedClient parses incoming bytes
        /// untouched.
        /// </summary>
        private FiestaCrypto CCrypto = null;
        /// <summary>
        /// Set from the value in the server's 0x02/0x07 packet; every packet forwarded to the
        /// server passes it to Packet.ToArray.
        /// </summary>
        public FiestaCrypto SCrypto = null;

        /// <summary>
        /// Taken from the 0x06/0x01 packet and used as the name in chat logging; empty before that
        /// packet.
        /// </summary>
        public string sID = string.Empty;

        /// <summary>
        /// Time gate for 0x0C/0x20 packets; it starts at construction time, so the first such
        /// packet is forwarded.
        /// </summary>
        public DateTime PremiumDateTime = DateTime.Now;

        /// <summary>
        /// Registering in the constructor puts the client in the dictionary before any data
        /// arrives.
        /// </summary>
        public ZoneClient(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint) : base(AcceptedSocket, AcceptedEndPoint, IPAddress.Parse(Program.Auth.ConfigValues[string.Format("Zone{0}ConnectIP", Program.ZoneID)]), Convert.ToInt32(Program.Auth.ConfigValues[string.Format("Zone{0}ConnectPort", Program.ZoneID)]), true)
        {
            Program.ZoneClients.TryAdd(ClientGUID, this);
        }

        /// <summary>
        /// The value 2 given to the new FiestaCrypto is the same value written into the 0x02/0x07
        /// packet sent to the client.
        /// </summary>
        public void SendCrypto()
        {
            CCrypto = new FiestaCrypto(Program.Auth, 2, true);
            using (Packet LoginPacket = new Packet(0x02, 0x07))
            {
                LoginPacket.PacketWriter.Write((ushort)0x0002);
                SendPacketClient(LoginPacket);
            }
        }

        public override void ReceivedClient(byte[] Buffer)
        {
            if (CCrypto != null)
            {
                // Crypts the whole buffer in place before it is parsed.
                CCrypto.Crypt(Buffer, 0, Buffer.Length);
            }

            using (Packet ClientPacket = new Packet(Buffer))
            {
                // An unparseable header drops the whole connection instead of forwarding the
                // bytes.
                if (ClientPacket.SetHeaderAndType() == false)
                {
                    Dispose();
                    return;
                }

                // A packet with a zone handler goes to it (a handler's exception is swallowed, as
                // LocalClient.Received does); the code below handles the rest.
                if (Program.ZoneHandlers.HasHandler(ClientPacket.Header, ClientPacket.Type))
                {
                    try
                    {
                        Program.ZoneHandlers.GetAction(Program.ZoneHandlers.GetHandler(ClientPacket.Header, ClientPacket.Type), this, ClientPacket).Invoke();
                    }
                    catch
                    {
                    }
                }
                else if (ClientPacket.Header == 0x06 && ClientPacket.Type == 0x01)
                {
                    ushort PreVal = ushort.MaxValue;
                    // The first ushort is only compared with ushort.MaxValue; the 16-byte sID
                    // follows it. sID is stored even when the SQL check then fails, and in that
                    // case the packet is dropped without a reply.
                    if ((PreVal = ClientPacket.PacketReader.ReadUInt16()) != ushort.MaxValue && (sID = ClientPacket.ReadString(16)) != string.Empty)
                    {
                        if (Program.SQL.sIDTaken(sID) == true)
                        {
                            SendPacketServer(ClientPacket);
                        }
                    }
                }
                else if (ClientPacket.Header == 0x08 && ClientPacket.Type == 0x01)
                {
                    string NormalMessage = string.Empty;

                    // An empty message is dropped, not forwarded.
                    if ((NormalMessage = ClientPacket.PacketReader.ReadString()) != string.Empty)
                    {
                        // The quote replacement changes only the local string used for checks and
                        // logging; the forwarded packet keeps its own bytes.
                        NormalMessage = NormalMessage.Replace("’", "'");
                        bool Check = true;
                        // A symbol hit sends a notice back to the player and blocks forwarding,
                        // but the logging below still runs.
                        if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureNCBP"]) == true)
                        {
                            char MessageSymbol;
                            if (Injection.ContainsInvalidSymbol(NormalMessage, out MessageSymbol))
                            {
                                GlobalPacket.SendShoutMessageServer(this, "Server", "Please do not use \"{0}\" in your message.", MessageSymbol);
                                Check = false;
                            }
                        }
                        if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureNCL"]) == true)
                        {
                            // Messages beginning with "&" are forwarded but never logged.
                            if (NormalMessage.StartsWith("&") == false)
                            {
                                Program.SQL.InserttNormal(Program.ZoneID, sID, NormalMessage);
                            }
                        }

                        if (Check == true)
                        {
                            SendPacketServer(ClientPacket);
                        }
                    }
                }
                else if (ClientPacket.Header == 0x08 && ClientPacket.Type == 0x1E)
                {
                    string ShoutMessage = string.Empty;

                    if ((ShoutMessage = ClientPacket.PacketReader.ReadString()) != string.Empty)
                    {
                        ShoutMessage = ShoutMessage.Replace("’", "'");
                        bool Check = true;
                        if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureSCBP"]) == true)
                        {
                            char MessageSymbol;
                            if (Injection.ContainsInvalidSymbol(ShoutMessage, out MessageSymbol))
                            {
                                GlobalPacket.SendShoutMessageServer(this, "Server", "Please do not use \"{0}\" in your message.", MessageSymbol);
                                Check = false;
                            }
                        }
                        // Unlike normal chat, every non-empty shout is logged when the flag is on,
                        // whether or not it is blocked.
                        if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureSCL"]) == true)
                        {
                            Program.SQL.InserttShout(Program.ZoneID, sID, ShoutMessage);
                        }

                        if (Check == true)
                        {
                            SendPacketServer(ClientPacket);
                        }
                    }
                }
                else if (ClientPacket.Header == 0x08 && ClientPacket.Type == 0x4B)
                {
                    string RoarMessage = string.Empty;

                    // Layout is a total-length byte, a message-length byte, then the message; a
                    // length byte of 0xFF drops the packet.
                    byte bTotalLength = ClientPacket.PacketReader.ReadByte();
                    if (bTotalLength != 0xFF)
                    {
                        byte bMessageLength = ClientPacket.PacketReader.ReadByte();
                        // The message is read as one character shorter than its length byte, so a
                        // length of 6 reads 5 characters.
                        if (bMessageLength != 0xFF && (RoarMessage = ClientPacket.ReadString(bMessageLength - 1)) != string.Empty)
                        {
                            RoarMessage = RoarMessage.Replace("’", "'");
                            bool Check = true;
                            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureRCBP"]) == true)
                            {
                                char MessageSymbol;
                                // Roars use the ContainsInvalidSymbol overload with an extra true
                                // argument.
                                if (Injection.ContainsInvalidSymbol(RoarMessage, true, out MessageSymbol))
                                {
                                    GlobalPacket.SendShoutMessageServer(this, "Server", "Please do not use \"{0}\" in your message.", MessageSymbol);
                                    Check = false;
                                }
                            }
                            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureRCL"]) == true)
                            {
                                Program.SQL.InserttRoar(Program.ZoneID, sID, RoarMessage);
                            }

                            if (Check == true)
                            {
                                SendPacketServer(ClientPacket);
                            }
                        }
                    }
                }
                else if (ClientPacket.Header == 0x0C && ClientPacket.Type == 0x20)
                {
                    // Each early packet is dropped and pushes the gate 5 s further. After one is
                    // forwarded at t=0 the gate is t=5; rapid repeats raise it to 10, 15 and so
                    // on, and once it lies more than 60 s ahead the thirteenth early packet
                    // disconnects the client.
                    if (PremiumDateTime > DateTime.Now)
                    {
                        if ((PremiumDateTime - DateTime.Now).TotalSeconds > 60)
                        {
                            Dispose();
                            return;
                        }
                        PremiumDateTime = PremiumDateTime.AddSeconds(5);
                    }
                    else
                    {
                        // A packet arriving after the gate is forwarded and sets the next allowed
                        // time 5 s ahead.
                        PremiumDateTime = DateTime.Now.AddSeconds(5);
                        SendPacketServer(ClientPacket);
                    }
                }
                else
                {
                    // Every other client packet is forwarded unchanged.
                    SendPacketServer(ClientPacket);
                }
            }
        }

        public void SendPacketClient(Packet ServerPacket)
        {
            byte[] ClientBuffer;
            // Unlike SendPacketServer, no crypto object is passed here.
            ServerPacket.ToArray(out ClientBuffer);
            SendClient(ClientBuffer);
        }

        public override void ReceivedServer(byte[] Buffer)
        {
            // Server bytes are parsed as received, with no crypt step.
            using (Packet ServerPacket = new Packet(Buffer))
            {
                if (ServerPacket.SetHeaderAndType() == false)
                {
                    Dispose();
                    return;
                }

                if (Program.ZoneHandlers.HasHandler(ServerPacket.Header, ServerPacket.Type))
                {
                    try
                    {
                        Program.ZoneHandlers.GetAction(Program.ZoneHandlers.GetHandler(ServerPacket.Header, ServerPacket.Type), this, ServerPacket).Invoke();
                    }
                    catch
                    {
                    }
                }
                else if (ServerPacket.Header == 0x02 && ServerPacket.Type == 0x07)
                {
                    // Receiving the server's key is what starts client-side crypting: SendCrypto
                    // runs right after, so later client bytes go through CCrypto.
                    SCrypto = new FiestaCrypto(Program.Auth, ServerPacket.PacketReader.ReadInt16(), false);
                    SendCrypto();
                }
                else if (ServerPacket.Header == 0x06 && ServerPacket.Type == 0x0A)
                {
                    // The first 10 and last 2 bytes, and the port, are copied as they are; the
                    // server's 16-byte IP is read only to skip it.
                    byte[] InfoOne = ServerPacket.PacketReader.ReadBytes(0x0A);
                    string IP = ServerPacket.ReadString(16);
                    ushort Port = ServerPacket.PacketReader.ReadUInt16();
                    byte[] InfoTwo = ServerPacket.PacketReader.ReadBytes(0x02);

                    using (Packet RedirectPacket = new Packet(0x06, 0x0A))
                    {
                        RedirectPacket.PacketWriter.Write(InfoOne);
                        // The client is sent to ZoneTransferIP with the server's port instead of
                        // the address the server gave.
                        RedirectPacket.WriteString(Program.Auth.ConfigValues["ZoneTransferIP"], 16);
                        RedirectPacket.PacketWriter.Write(Port);
                        RedirectPacket.PacketWriter.Write(InfoTwo);

                        SendPacketClient(RedirectPacket);
                    }
                }
                else
                {
                    SendPacketClient(ServerPacket);
                }
            }
        }

        public void SendPacketServer(Packet ClientPacket)
        {
            byte[] ServerBuffer;
            // Before the server's key packet arrives, SCrypto is still null when passed here.
            ClientPacket.ToArray(SCrypto, out ServerBuffer);
            SendServer(ServerBuffer);
        }

        public override void Disconnected()
        {
            ZoneClient Removed;
            // TryRemove returns false rather than failing when the GUID is already gone.
            Program.ZoneClients.TryRemove(ClientGUID, out Removed);
        }
    }
}
