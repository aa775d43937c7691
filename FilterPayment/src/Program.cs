using System;
using FilterAPI;
using FilterAPI.CustomCurrency;
using FilterAPI.Networking;
using FilterPayment.LocalNetworking;
using FilterPayment.LocalHandlers;
using FilterPayment.PaymentNetworking;

namespace FilterPayment
{
    /// <summary>
    /// Shared state for the payment listener: config, database, currencies and the central link.
    /// </summary>
    internal class Program
    {
        public static Authentication Auth;
        public static Database SQL;
        public static CurrencyLoader Currencies;
        public static LocalClient LocalClient;
        public static LocalHandlerLoader LocalHandlers;

        public static string ServiceName = "Payment";

        private static void Main()
        {
            Auth = new Authentication();
            Start();

            // Keeps the process alive; the listener and the central link run on their own threads.
            Console.ReadLine();
        }

        public static void Start()
        {
            SQL = new Database(Auth);
            Currencies = new CurrencyLoader(Auth);
            LocalHandlers = new LocalHandlerLoader();
            LocalClient = new LocalClient();
            new PaymentListener();
        }

        /// <summary>
        /// Text is formatted with String.Format, so literal braces in Text must be doubled. Nothing
        /// is sent while LocalClient is null.
        /// </summary>
        public static void SendConsoleText(ConsoleColor WriteColor, string Text, params object[] Args)
        {
            string FormattedText = String.Format(Text, Args);

            using (Packet OutPacket = new Packet(2, 3))
            {
                OutPacket.PacketWriter.Write(ConsoleColorConverter.ConsoleColorToID(WriteColor));
                OutPacket.PacketWriter.Write(ServiceName);
                OutPacket.PacketWriter.Write(FormattedText);
                if (LocalClient != null) { LocalClient.SendPacket(OutPacket); }
            }
        }
    }
}
