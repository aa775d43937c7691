// Stands in for Microsoft SQL Server: listens on 127.0.0.1:<port>, keeps each database as one SQLite
// file in a data folder, and runs the T-SQL scripts it is given on a new data folder.
// Command line: mono SqlServer.exe <port> <dataFolder> [script.sql …]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    public class Server
    {
        public int Port { get; private set; }

        private TcpListener Listener;
        private Storage Storage;

        /// <summary>
        /// Runs the scripts (batches split by GO) when DataFolder holds no database yet (a restart
        /// serves the databases it has), then serves TDS on 127.0.0.1:Port (0 picks a free port,
        /// see Port) on background threads.
        /// </summary>
        public static Server Start(int Port, string DataFolder, params string[] Scripts)
        {
            bool New = !Directory.Exists(DataFolder) || Directory.GetFiles(DataFolder, "*.db").Length == 0;
            Server Server = new Server { Storage = new Storage(DataFolder) };
            if (New)
                foreach (string Script in Scripts)
                    Server.Storage.RunScript(File.ReadAllText(Script));
            Server.Listener = new TcpListener(IPAddress.Loopback, Port);
            Server.Listener.Start();
            Server.Port = ((IPEndPoint)Server.Listener.LocalEndpoint).Port;
            new Thread(Server.Accept) { IsBackground = true }.Start();
            return Server;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient Client = Listener.AcceptTcpClient();
                    new Thread(() => new TdsConnection(Client, Storage).Run()) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }

        public static void Main(string[] Args)
        {
            if (Args.Length < 2)
            {
                Console.WriteLine("Usage: SqlServer.exe <port> <dataFolder> [script.sql ...]");
                Environment.Exit(1);
            }
            Server Server = Start(Convert.ToInt32(Args[0]), Args[1], Args.Skip(2).ToArray());
            Console.WriteLine("SqlServer listening on 127.0.0.1:{0}, data in {1}", Server.Port, Path.GetFullPath(Args[1]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
