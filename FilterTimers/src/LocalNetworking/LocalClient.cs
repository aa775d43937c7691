/*
 * Connects to the address and port in the CentralBindIP and CentralBindPort config values, and
 * names itself with a (2, 1) packet once connected. Each received buffer is parsed and handed to
 * the handler registered for its header and type. On disconnect a new instance replaces
 * Program.LocalClient, which every timer sends through.
 */
using System;
using System.Linq;
using FilterAPI.Networking;
using System.Reflection;
using System.Net;
using FilterTimers.LocalHandlers;

namespace FilterTimers.LocalNetworking
{
    class LocalClient : Client, IDisposable
    {
        public LocalClient()
            : base(IPAddress.Parse(Program.Auth.ConfigValues["CentralBindIP"]), Convert.ToInt32(Program.Auth.ConfigValues["CentralBindPort"]), true)
        { }

        public override void Connected()
        {
            using (Packet P = new Packet(2, 1))
            {
                P.PacketWriter.Write("FilterTimers");
                SendPacket(P);
            }
        }

        public void SendPacket(Packet ServerPacket)
        {
            Byte[] Buffer;
            ServerPacket.ToArray(out Buffer);
            base.Send(Buffer);
        }

        public override void Received(Byte[] Buffer)
        {
            using (Packet P = new Packet(Buffer))
            {
                // A buffer whose header and type cannot be read ends this client through Dispose
                // and is not dispatched.
                if (!P.SetHeaderAndType())
                { Dispose(); return; }

                // Packets with no registered handler are dropped.
                if (Program.LocalHandlers.HasHandler(P.Header, P.Type))
                {
                    try
                    {
                        MethodInfo Handler = Program.LocalHandlers.GetHandler(P.Header, P.Type);
                        Action Invoker = Program.LocalHandlers.GetAction(Handler, this, P);
                        Invoker.Invoke();
                    }
                    catch { }
                }
            }
        }

        public override void Disconnected()
        {
            // All timers send through Program.LocalClient, so replacing it here points their later
            // sends at the new instance.
            Program.LocalClient = new LocalClient();
        }
    }
}
