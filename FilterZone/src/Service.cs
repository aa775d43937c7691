/*
 * Starts the zone filter when the service host calls OnStart: it takes the zone number from the
 * executable's name, loads configuration, then builds the shared statics in order before
 * networking begins. Unhandled exceptions are written to a crash file, and stopping does nothing.
 */
using System;
using System.IO;
using System.Timers;
using System.Net.Sockets;

using FilterZone.ZoneNetworking;
using FilterZone.ZoneHandlers;
using FilterZone.LocalNetworking;
using FilterZone.LocalHandlers;
using FilterZone.SQL;

using FilterAPI;
using FilterAPI.Networking;
using FilterAPI.CustomCurrency;
using FilterAPI.Portals;

using System.ServiceProcess;

namespace FilterZone
{
    public class Service : ServiceBase
    {
        public Service()
        {
        }

        protected override void OnStart(string[] Args)
        {
            // Running as FilterZone3.exe gives ZoneID "3", which LocalClient then sends to the
            // central server.
            Program.ZoneID = AppDomain.CurrentDomain.FriendlyName.Replace("FilterZone", "").Replace(".exe", "");
            Program.Auth = new Authentication();
            Start();
        }

        /// <summary>
        /// Everything after Auth: the database, the loaders and data tables, the handler tables,
        /// the link to the central server, then the listener.
        /// </summary>
        internal void Start()
        {
            Program.SQL = new Database(Program.Auth);
            Program.Currencies = new CurrencyLoader(Program.Auth);
            Program.Portals = new PortalLoader(Program.Auth);
            Program.ItemCreator = new ItemCreator(Program.Auth);
            Program.LoadSHNs();
            Program.ZoneHandlers = new ZoneHandlerLoader();
            Program.LocalHandlers = new LocalHandlerLoader();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // The central link and listener come last, so every handler finds SQL, the data tables
            // and both handler loaders already set.
            Program.LocalClient = new LocalClient();
            new ZoneListener();
        }

        private void CurrentDomain_UnhandledException(object Sender, UnhandledExceptionEventArgs Args)
        {
            // The file is named after the executable, e.g. FilterZone3Crash.txt, and each crash
            // overwrites the previous one.
            File.WriteAllLines(string.Format(@"{0}{1}Crash.txt", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "")), new string[]
            {
                Args.ExceptionObject.ToString()
            });
        }

        protected override void OnStop()
        {
        }
    }
}
