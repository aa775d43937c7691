/*
 * Every Interval seconds, a background thread pays MoneyToGive into the storage of each character
 * listed as logged in, then sends one broadcast packet carrying Message. The thread sleeps before
 * its first run, so the first payout comes one full interval after the object is created. Each run
 * clears IsDone while it works and sets it again afterwards. An error ends only that run.
 */
using System;
using System.Collections.Generic;
using FilterAPI.Networking;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Timers;

namespace FilterTimers.Timers
{
    class MoneyTimer
    {private int Interval = 0;
    /// <summary>
    /// Amount passed to PutMoneyInStorage for each online sID on every run.
    /// </summary>
    private long MoneyToGive = 0;
    private string Message = "";
    private Boolean IsDone = true;

    public MoneyTimer(int I, long MTG, string M)
        {
            this.Interval = I;
            this.MoneyToGive = MTG;
            this.Message = M;
            Thread t = new Thread(delegate()
            {
                while (true)
                {
                    // Checks to ensure that a task is not already running.
                    Thread.Sleep(this.Interval * 1000);
                    if (this.IsDone)
                        this.Run();
                }
            });
            t.IsBackground = true;
            t.Start();
        }
        /// <summary>
        /// Runs a single task
        /// </summary>
        private void Run()
        {
            this.IsDone = false;
            // The connection is shared and opened here on demand. An error is reported as console
            // text, and the next tick still runs.
            try
            {
                if (Program.SQL.Connection.State != ConnectionState.Open)
                    Program.SQL.Connection.Open();
                using (SqlCommand cmd = Program.SQL.Connection.CreateCommand())
                {
                    // All sIDs are read and the reader is closed before any payment call runs, so
                    // no reader is left open on the connection during those calls.
                    List<String> onlines = new List<string>();
                
                    cmd.CommandText = String.Format("SELECT sID FROM {0}..tLoggedInChars", Program.SQL.FilterDB);
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            onlines.Add(Convert.ToString(rdr["sID"]));
                        }
                        rdr.Close();
                    }
                    foreach (String sID in onlines)
                    {
                        // Each logged-in sID is paid once per run. An exception part-way leaves
                        // the earlier payments in place and skips the broadcast.
                        Program.SQL.PutMoneyInStorage(sID, this.MoneyToGive);
                    }
                }
                // Sent once per run after the payments, even when no one is online. The body is a
                // zero byte, then the sender text "Server", then Message.
                using (Packet p = new Packet(4, 8))
                {
                    p.PacketWriter.Write((byte)0);
                    p.PacketWriter.Write("Server");
                    p.PacketWriter.Write(this.Message);
                    Program.LocalClient.SendPacket(p);
                }
            }
            catch (Exception ex)
            {
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Money giver\n{0}", ex.ToString());
            }
            // Set again after both success and a caught error, so the next interval still runs.
            this.IsDone = true;
        }
    }
}
