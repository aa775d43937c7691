/*
 * A client that connects to the CentralBindIP and CentralBindPort config values, sends packets as
 * byte arrays, and hands each received packet to the Program.LocalHandlers entry registered for
 * its header and type. A packet whose header and type can't be read closes the connection, and
 * exceptions from handlers are caught and ignored.
 */
using System;
using System.Net;

using FilterAPI;
using FilterAPI.Networking;
using FilterAPI.External;
using FilterAPI.Handlers;

namespace FilterDiscord.LocalNetworking
{
    class LocalClient : Client
    {
        public LocalClient() : base(IPAddress.Parse(Program.Auth.ConfigValues["CentralBindIP"]), Convert.ToInt32(Program.Auth.ConfigValues["CentralBindPort"]), true)
        { }
        public override void Connected()
        { }
        public void SendPacket(Packet ServerPacket)
        {
            byte[] Buffer;
            ServerPacket.ToArray(out Buffer);
            Send(Buffer);
        }
        public override void Received(byte[] Buffer)
        {
            using (Packet ServerPacket = new Packet(Buffer))
            {
                if (!ServerPacket.SetHeaderAndType())
                {
                    Dispose();
                    return;
                }

                if (Program.LocalHandlers.HasHandler(ServerPacket.Header, ServerPacket.Type))
                {
                    try
                    {
                        var Handler = Program.LocalHandlers.GetHandler(ServerPacket.Header, ServerPacket.Type);
                        var Action = Program.LocalHandlers.GetAction(Handler, this, ServerPacket);
                        Action();
                    }
                    catch { }
                }
            }
        }
        public override void Disconnected()
        {
            // On disconnect, a new client replaces Program.LocalClient, so the commands' later
            // SendPacket calls go through the new client.
            Program.LocalClient = new LocalClient();
        }
    }
}
