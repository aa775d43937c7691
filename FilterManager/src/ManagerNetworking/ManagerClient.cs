using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

using FilterAPI.Networking;
using FilterAPI.Networking.ServerData.Character;

namespace FilterManager.ManagerNetworking
{
    /// <summary>
    /// One game client tunnelled to the world manager at ManagerConnectIP/ManagerConnectPort; both
    /// directions go through the manager handler table, and what has no handler passes through.
    /// </summary>
    internal class ManagerClient : ClientMulti, IDisposable
    {
        /// <summary>
        /// Key in Program.ManagerClients: the constructor adds it and Disconnected removes it.
        /// </summary>
        public Guid ClientGUID = Guid.NewGuid();

        /// <summary>
        /// Stays null until SendCrypto, so bytes from the client are parsed unchanged until then.
        /// </summary>
        private FiestaCrypto CCrypto = null;
        public FiestaCrypto SCrypto = null;

        public string sID = string.Empty;
        public int nUserNo = 0;
        public int nCharNo = -1;
        public string PartyMaster = string.Empty;
        public List<string> PartyMembers = new List<string>();
        public Character NewCharacter;

        public ManagerClient(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint) : base(AcceptedSocket, AcceptedEndPoint, IPAddress.Parse(Program.Auth.ConfigValues["ManagerConnectIP"]), Convert.ToInt32(Program.Auth.ConfigValues["ManagerConnectPort"]), true)
        {
            // This registration is what keeps the client reachable; ManagerListener drops its
            // reference right after construction.
            Program.ManagerClients.TryAdd(ClientGUID, this);
        }

        public void SendCrypto()
        {
            // Set before 2/7 goes out so that what the client sends after it is decrypted. 2/7
            // itself leaves unencrypted, as SendPacketClient uses no crypto.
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
                CCrypto.Crypt(Buffer, 0, Buffer.Length);
            }

            using (Packet ClientPacket = new Packet(Buffer))
            {
                // If the header and type cannot be set, the whole connection is dropped, not just
                // this packet.
                if (ClientPacket.SetHeaderAndType() == false)
                {
                    Dispose();
                    return;
                }

                if (!Handle(ClientPacket))
                {
                    SendPacketServer(ClientPacket);
                }
            }
        }

        public void SendPacketClient(Packet ServerPacket)
        {
            byte[] ClientBuffer;
            ServerPacket.ToArray(out ClientBuffer);
            SendClient(ClientBuffer);
        }

        public override void ReceivedServer(byte[] Buffer)
        {
            using (Packet ServerPacket = new Packet(Buffer))
            {
                if (ServerPacket.SetHeaderAndType() == false)
                {
                    Dispose();
                    return;
                }

                if (!Handle(ServerPacket))
                {
                    SendPacketClient(ServerPacket);
                }
            }
        }

        public void SendPacketServer(Packet ClientPacket)
        {
            byte[] ServerBuffer;
            // Packets to the server are encrypted with SCrypto; packets to the client, in
            // SendPacketClient, are not.
            ClientPacket.ToArray(SCrypto, out ServerBuffer);
            SendServer(ServerBuffer);
        }

        /// <summary>
        /// Runs the handler for the packet's header and type, if there is one; its exceptions are
        /// swallowed, as LocalClient.Received does, so one bad packet does not drop the client.
        /// </summary>
        private bool Handle(Packet InPacket)
        {
            if (!Program.ManagerHandlers.HasHandler(InPacket.Header, InPacket.Type))
            {
                return false;
            }

            try
            {
                MethodInfo MethodInfo = Program.ManagerHandlers.GetHandler(InPacket.Header, InPacket.Type);
                Action Action = Program.ManagerHandlers.GetAction(MethodInfo, this, InPacket);

                Action.Invoke();
            }
            catch { }

            // True even when the handler threw, so a packet that has a handler is never forwarded.
            return true;
        }

        public override void Disconnected()
        {
            ManagerClient Removed;
            Program.ManagerClients.TryRemove(ClientGUID, out Removed);
        }
    }
}
