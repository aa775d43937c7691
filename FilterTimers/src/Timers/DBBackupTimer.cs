/*
 * Backs up each configured SQL Server database into a new timestamped folder under "Database
 * Backups" in the application directory, after pruning old folders. The constructor starts a
 * background thread that runs a backup at once and then every Interval seconds. Any exception ends
 * that run and is sent over the console link, and the next run happens on schedule.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;

namespace FilterTimers.Timers
{
    internal class DBBackupTimer
    {
        private int Interval;
        private bool IsDone = true;

        /// <summary>
        /// A timer for backing up DB resourses
        /// </summary>
        /// <param name="I">Interval to run at (in seconds)</param>
        public DBBackupTimer(int I)
        {
            Interval = I;

            Thread Thread = new Thread(() =>
            {
                while (true)
                {
                    // This loop runs before sleeping, so the first backup starts as soon as Init
                    // creates the timer.
                    if (IsDone) { Run(); }
                    Thread.Sleep(Interval * 1000);
                }
            });
            Thread.IsBackground = true;
            Thread.Start();
        }

        private void Run()
        {
            IsDone = false;

            try
            {
                // Remove backups older than "TimersDBBTMBF"
                if (Directory.Exists(String.Format("{0}\\Database Backups", AppDomain.CurrentDomain.BaseDirectory)))
                {
                    // Folders are sorted newest first, and all but the first TimersDBBTMBF are
                    // deleted with their contents. Pruning happens before the new folder is made,
                    // so with a limit of 5 and 7 folders, the two oldest go and the run ends with
                    // 6.
                    foreach (DirectoryInfo Folder in new DirectoryInfo(String.Format("{0}\\Database Backups", AppDomain.CurrentDomain.BaseDirectory)).GetDirectories().OrderByDescending(Backup => Backup.CreationTime).Skip(Convert.ToInt32(Program.Auth.ConfigValues["TimersDBBTMBF"]))) { Folder.Delete(true); }
                }

                // Set the backup path and create the folders for it
                string BackupDirectory = DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss");

                if (!Directory.Exists(String.Format("{0}\\Database Backups", AppDomain.CurrentDomain.BaseDirectory))) { Directory.CreateDirectory(String.Format("{0}\\Database Backups", AppDomain.CurrentDomain.BaseDirectory)); }
                if (!Directory.Exists(String.Format("{0}\\Database Backups\\{1}", AppDomain.CurrentDomain.BaseDirectory, BackupDirectory))) { Directory.CreateDirectory(String.Format("{0}\\Database Backups\\{1}", AppDomain.CurrentDomain.BaseDirectory, BackupDirectory)); }

                // Backup the databases
                using (SqlCommand Command = Program.SQL.Connection.CreateCommand())
                {
                    for (byte I = 1; I < Convert.ToByte(Program.Auth.ConfigValues["TimersDBBTC"]) + 1; I++)
                    {
                        Command.CommandText = "BACKUP DATABASE @DatabaseName TO DISK = @BackupPath";
                        Command.Parameters.Clear();
                        Command.Parameters.AddWithValue("@DatabaseName", Program.Auth.ConfigValues["TimersDBBT" + I + "N"]);
                        Command.Parameters.AddWithValue("@BackupPath", String.Format("{0}\\Database Backups\\{1}\\{2}.bak", AppDomain.CurrentDomain.BaseDirectory, BackupDirectory, Program.Auth.ConfigValues["TimersDBBT" + I + "WN"]));
                        // A timeout of 0 lets the backup run without an ADO.NET time limit.
                        Command.CommandTimeout = 0;
                        Command.ExecuteNonQuery();

                        Program.SendConsoleText(ConsoleColor.Green, "Backed up database {0}.", Program.Auth.ConfigValues["TimersDBBT" + I + "N"]);
                    }
                }
            }
            catch (Exception Ex) { Program.SendConsoleText(ConsoleColor.Red, "Timers error - Database backup\n{0}", Ex.ToString()); }

            IsDone = true;
        }
    }
}
