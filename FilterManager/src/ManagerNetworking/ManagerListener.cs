using System;
using System.Net;
using System.Net.Sockets;

namespace FilterManager.ManagerNetworking
{
    /// <summary>
    /// Accepts game clients on ManagerBindIP/ManagerBindPort, one ManagerClient each.
    /// </summary>
    internal class ManagerListener : FilterAPI.Networking.Listener
    {
        public ManagerListener() : base(IPAddress.Parse(Program.Auth.ConfigValues["ManagerBindIP"]), 50000, Convert.ToInt32(Program.Auth.ConfigValues["ManagerBindPort"]))
        {
            this.Accept();
        }

        public override void NewSocket(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint)
        {
            // The client adds itself to Program.ManagerClients, so nothing here needs to keep it.
            new ManagerClient(AcceptedSocket, AcceptedEndPoint);
        }
    }
}
