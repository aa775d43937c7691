/*
 * Listens on the zone's configured bind IP and port and wraps each accepted socket in a
 * ZoneClient, which registers itself, so the new object is not stored here.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace FilterZone.ZoneNetworking
{
    class ZoneListener : FilterAPI.Networking.Listener
    {
        public ZoneListener() : base(IPAddress.Parse(Program.Auth.ConfigValues[string.Format("Zone{0}BindIP", Program.ZoneID)]), 50000, Convert.ToInt32(Program.Auth.ConfigValues[string.Format("Zone{0}BindPort", Program.ZoneID)]))
        {
            this.Accept();
        }

        public override void NewSocket(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint)
        {
            new ZoneClient(AcceptedSocket, AcceptedEndPoint);
        }
    }
}
