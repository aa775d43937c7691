/*
 * Runs the zone filter as a Windows service: Main hands one Service to ServiceBase.Run, and that
 * service fills these statics when it starts.
 */
using System.Timers;
using System.ServiceProcess;

using FilterAPI;

using FilterZone.ZoneNetworking;

namespace FilterZone
{
    partial class Program
    {
        public static string ZoneID;

        public static Authentication Auth;
        public static Database SQL;

        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
