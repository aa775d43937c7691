using System;
using System.Net;
using System.Net.Sockets;

namespace FilterPayment.PaymentNetworking
{
    /// <summary>
    /// Accepts the payment provider's postbacks on PaymentBindIP/PaymentBindPort.
    /// </summary>
    class PaymentListener : FilterAPI.Networking.Listener
    {
        public PaymentListener() : base(IPAddress.Parse(Program.Auth.ConfigValues["PaymentBindIP"]), 100, Convert.ToInt32(Program.Auth.ConfigValues["PaymentBindPort"]))
        {
            // Accept runs from the constructor, so creating the listener is all a caller does to
            // start it.
            this.Accept();
        }

        public override void NewSocket(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint)
        {
            new PaymentClient(AcceptedSocket, AcceptedEndPoint);
        }
    }
}
