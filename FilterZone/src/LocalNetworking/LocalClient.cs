/*
 * Keeps a connection to the server at the configured CentralBindIP and CentralBindPort. Once
 * connected, it announces this zone by name, and it hands each incoming packet to the local
 * handler registered for that packet's header and type. When the connection drops, a new
 * LocalClient is created and stored in Program.LocalClient.
 */
using FilterAPI.Networking;
using FilterZone.ZoneNetworking;
using System;
using System.Net;

namespace FilterZone.LocalNetworking
{
    class LocalClient : Client
    {
        public LocalClient()
            : base(IPAddress.Parse(Program.Auth.ConfigValues["CentralBindIP"]), Convert.ToInt32(Program.Auth.ConfigValues["CentralBindPort"]), true)
        {

        }

        public override void Connected()
        {
            using (Packet NamePacket = new Packet(2, 1))
            {
                // With a ZoneID of 3 this sends the name FilterZone3 in a packet with header 2,
                // type 1.
                NamePacket.PacketWriter.Write("FilterZone" + Program.ZoneID);
                SendPacket(NamePacket);
            }
        }
        public override void Received(byte[] Buffer)
        {
            using (Packet LocalPacket = new Packet(Buffer))
            {
                // If the header and type cannot be read from the buffer, the connection is closed.
                // A packet with no registered handler is dropped without any reply.
                if (!LocalPacket.SetHeaderAndType())
                    Dispose(); //close
                else if (Program.LocalHandlers.HasHandler(LocalPacket.Header, LocalPacket.Type))
                {
                    // Any exception raised while looking up, building or running the handler is
                    // caught and discarded, so that packet is simply ignored.
                    try
                    {
                        var method = Program.LocalHandlers.GetHandler(LocalPacket.Header, LocalPacket.Type);
                        var action = Program.LocalHandlers.GetAction(method, this, LocalPacket);
                        action.Invoke();
                    }
                    catch
                    {

                    }
                }
            }
        }

        public void SendPacket(Packet ServerPacket)
        {
            byte[] Buffer;

            ServerPacket.ToArray(out Buffer);

            Send(Buffer);
        }

        public override void Disconnected()
        {
            Program.LocalClient = new LocalClient();
        }
    }
}
