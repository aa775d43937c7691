using System;
using System.ServiceProcess;

using FilterAPI;

using FilterManager.LocalHandlers;
using FilterManager.LocalNetworking;
using FilterManager.ManagerHandlers;
using FilterManager.ManagerNetworking;

namespace FilterManager
{
    public class Service : ServiceBase
    {
        public Service()
        {

        }

        protected override void OnStart(string[] Args)
        {
            Init();
        }

        /// <summary>
        /// Shared by OnStart and the interactive path in Main.
        /// </summary>
        internal void Init()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Program.Auth = new Authentication();
            Start();
        }

        /// <summary>
        /// Everything after the config: the tables and handler tables are ready before the central
        /// link and the listener can deliver packets.
        /// </summary>
        internal void Start()
        {
            Program.SQL = new Database(Program.Auth);
            Program.LoadSHNs();
            Program.LocalHandlers = new LocalHandlerLoader();
            Program.ManagerHandlers = new ManagerHandlerLoader();
            Program.LocalClient = new LocalClient();

            new ManagerListener();
        }

        private void CurrentDomain_UnhandledException(object Sender, UnhandledExceptionEventArgs Args)
        {
            System.IO.File.WriteAllLines(String.Format("{0}{1}Crash.txt", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "")), new string[] { Args.ExceptionObject.ToString() });
        }

        protected override void OnStop()
        {

        }
    }
}
