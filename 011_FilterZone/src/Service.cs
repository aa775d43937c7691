using System;
using System.IO;
using System.Timers;
using System.Net.Sockets;

using FilterZone.ZoneNetworking;

using FilterAPI;
using FilterAPI.Networking;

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
            Program.ZoneID = AppDomain.CurrentDomain.FriendlyName.Replace("FilterZone", "").Replace(".exe", "");
            Program.Auth = new Authentication();
            Program.SQL = new Database(Program.Auth);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            ZoneListener ZoneListener = new ZoneListener();
        }

        private void CurrentDomain_UnhandledException(object Sender, UnhandledExceptionEventArgs Args)
        {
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
