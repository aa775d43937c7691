using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using FilterAPI;

using FilterManager.LocalHandlers;
using FilterManager.LocalNetworking;
using FilterManager.ManagerHandlers;
using FilterManager.ManagerNetworking;

using SHN;
using CS;

namespace FilterManager
{
    /// <summary>
    /// Shared state of the manager filter: config, database, the central link, the handler tables,
    /// every connected client and the filter tables loaded by LoadSHNs.
    /// </summary>
    internal class Program
    {
        public static Authentication Auth;
        public static Database SQL;
        public static LocalClient LocalClient;
        public static LocalHandlerLoader LocalHandlers;
        public static ManagerHandlerLoader ManagerHandlers;
        /// <summary>
        /// Every live client by its GUID; handlers enumerate it while clients dispose and leave it.
        /// </summary>
        public static ConcurrentDictionary<Guid, ManagerClient> ManagerClients = new ConcurrentDictionary<Guid, ManagerClient>();
        /// <summary>
        /// Transfer key to user number, filled by central (0x03 0x03, 0x04 0x04).
        /// </summary>
        public static Dictionary<string, int> GrabbednUserNos = new Dictionary<string, int>();
        public static SHNFile SlanderFilter;
        public static SHNFile AcademyMoneyRewards;
        public static SHNFile CharacterCreate;

        /// <summary>
        /// Interactive runs start the service directly; otherwise it is handed to the service
        /// control manager.
        /// </summary>
        private static void Main()
        {
            Service Service;

            if (Environment.UserInteractive)
            {
                Service = new Service();
                Service.Init();

                // Keeps the interactive process alive; the clients work on socket callbacks.
                while (true)
                {
                    Thread.Sleep(1);
                }
            }
            else
            {
                ServiceBase[] ServicesToRun;

                ServicesToRun = new ServiceBase[]
                {
                    new Service()
                };

                ServiceBase.Run(ServicesToRun);
            }
        }

        /// <summary>
        /// Loads the filter tables from FilterSHNPath; runs at start and again on a reload (0x02
        /// 0x04).
        /// </summary>
        public static void LoadSHNs()
        {
            MethodInfo CryptoMethod = CSFile.LoadCode(Auth.ConfigValues["SHNCryptoFile"], "SHN.SHNCrypto", Auth.ConfigValues["SHNCryptoName"]);
            SlanderFilter = new SHNFile(String.Format("{0}SlanderFilter.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (SlanderFilter.Type == SHNType.Legacy) { SlanderFilter.SHNEncoding = Encoding.ASCII; } else { SlanderFilter.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (SlanderFilter.Type != SHNType.Quest) { SlanderFilter.Read(); } else { SlanderFilter.ReadQuest(); }
            AcademyMoneyRewards = new SHNFile(String.Format("{0}AcademyMoneyRewards.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (AcademyMoneyRewards.Type == SHNType.Legacy) { AcademyMoneyRewards.SHNEncoding = Encoding.ASCII; } else { AcademyMoneyRewards.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (AcademyMoneyRewards.Type != SHNType.Quest) { AcademyMoneyRewards.Read(); } else { AcademyMoneyRewards.ReadQuest(); }
            CharacterCreate = new SHNFile(String.Format("{0}CharacterCreate.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (CharacterCreate.Type == SHNType.Legacy) { CharacterCreate.SHNEncoding = Encoding.ASCII; } else { CharacterCreate.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (CharacterCreate.Type != SHNType.Quest) { CharacterCreate.Read(); } else { CharacterCreate.ReadQuest(); }
        }
    }
}

// The handlers import this namespace and no type of it; nothing else declares it, so it is declared
// here, empty.
namespace FilterAPI.Networking.ServerData.Conversion
{
}
