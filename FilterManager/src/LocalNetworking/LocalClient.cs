/*
 * Keeps the connection to Central open at the configured bind IP and port, identifies itself once
 * connected, and passes each received packet to the handler registered for its header and type.
 * When the connection drops, a new instance is created and stored in Program.LocalClient.
 */
using System;
using System.Net;
using System.Reflection;

using FilterAPI.Networking;

namespace FilterManager.LocalNetworking
{
    internal class LocalClient : Client, IDisposable
    {
        public LocalClient() :
            base(IPAddress.Parse(Program.Auth.ConfigValues["CentralBindIP"]),
                Convert.ToInt32(Program.Auth.ConfigValues["CentralBindPort"]), true)
        {

        }

        // Identification packet Central expects before it starts sending packets across.
        public override void Connected()
        {
            using (Packet ServerPacket = new Packet(0x02, 0x01))
            {
                ServerPacket.PacketWriter.Write("FilterManager");

                SendPacket(ServerPacket);
            }
        }

        public void SendPacket(Packet ServerPacket)
        {
            byte[] Buffer;
            // ToArray fills Buffer through its out parameter, and that buffer is what goes onto
            // the socket.
            ServerPacket.ToArray(out Buffer);
            this.Send(Buffer);
        }

        public override void Received(byte[] Buffer)
        {
            using (Packet ClientPacket = new Packet(Buffer))
            {
                // If the header and type cannot be read, this connection is closed and the buffer
                // is not processed.
                if (!ClientPacket.SetHeaderAndType())
                {
                    this.Dispose();

                    return;
                }

                // A packet with no registered handler is dropped without any reply.
                if (Program.LocalHandlers.HasHandler(ClientPacket.Header, ClientPacket.Type))
                {
                    // Every exception from looking up or running a handler, including one caused
                    // by a short payload, is discarded here, so it never leaves Received.
                    try
                    {
                        MethodInfo MethodInfo = Program.LocalHandlers.GetHandler(ClientPacket.Header, ClientPacket.Type);
                        Action Action = Program.LocalHandlers.GetAction(MethodInfo, this, ClientPacket);

                        Action.Invoke();
                    }
                    catch { }
                }
            }
        }

        public override void Disconnected()
        {
            // The replacement is made in Disconnected, so anything that holds Program.LocalClient
            // gets the new instance from then on.
            Program.LocalClient = new LocalClient();
        }
    }
}
