using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;

using FilterAPI;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FilterTests
{
    /// <summary>
    /// Starts what the programs talk to, once for the whole run, and builds Authentication behind
    /// the licence check: its constructor is not run, and ConfigValues come from Conf/Config.txt
    /// with the ports of this run.
    /// </summary>
    public static class Suite
    {
        public static readonly int SqlPort = FreePort();
        public static readonly int CentralPort = FreePort();
        public static readonly string SqlConnectionString = string.Format("Server=127.0.0.1,{0};User Id=sa;Password=filter;MultipleActiveResultSets=True", SqlPort);
        public static Central.CentralServer CentralServer;

        private static int Started;

        public static int FreePort()
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }

        public static Authentication NewAuth()
        {
            Start();
            Authentication Auth = (Authentication)FormatterServices.GetUninitializedObject(typeof(Authentication));
            Auth.ConfigValues = new System.Collections.Generic.Dictionary<string, string>();
            foreach (string Line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Conf", "Config.txt")))
            {
                string[] Values = Line.Split(new string[] { ": " }, StringSplitOptions.None);
                Auth.ConfigValues.Add(Values[0], Values[1]);
            }
            Auth.ConfigValues["SQLConnectionString"] = SqlConnectionString;
            Auth.ConfigValues["CentralBindPort"] = CentralPort.ToString();
            return Auth;
        }

        /// <summary>
        /// Runs Text on a connection of its own with the parameters given as name, value, name, value…:
        /// the first cell of the result.
        /// </summary>
        public static object Sql(string Text, params object[] NamesAndValues)
        {
            Start();
            using (SqlConnection Connection = new SqlConnection(SqlConnectionString))
            using (SqlCommand Command = Connection.CreateCommand())
            {
                Connection.Open();
                Command.CommandText = Text;
                for (int I = 0; I < NamesAndValues.Length; I += 2)
                    Command.Parameters.AddWithValue((string)NamesAndValues[I], NamesAndValues[I + 1]);
                return Command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Waits up to five seconds for Condition.
        /// </summary>
        public static bool WaitFor(Func<bool> Condition)
        {
            for (int I = 0; I < 100; I++)
            {
                if (Condition())
                    return true;
                Thread.Sleep(50);
            }
            return Condition();
        }

        private static void Start()
        {
            if (Interlocked.Exchange(ref Started, 1) == 1)
                return;
            // The programs read files as $"{BaseDirectory}Name": their exe's folder ends with a
            // separator, the test domain's base (set by the runner) does not, so it is given one.
            AppDomainSetup Setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            Setup.ApplicationBase = Setup.ApplicationBase.TrimEnd('/') + "/";
            string DataFolder = Path.Combine(Path.GetTempPath(), "FilterTests-" + Guid.NewGuid().ToString("N"));
            SqlServer.Server.Start(SqlPort, DataFolder, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameDB.sql"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Conf", "FilterDB.sql"));
            CentralServer = Central.CentralServer.Start(CentralPort);
        }
    }
}
