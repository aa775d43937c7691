/*
 * Every Interval seconds, a background thread reads every row of tPermanentAbstates and sends one
 * packet for each row whose character is currently online. Each packet holds the row's abstate
 * index, the configured Duration in milliseconds, the row's effect byte and the character's sID.
 * Rows for offline characters are skipped, so they are applied again on the first tick after that
 * character comes online. The thread sleeps before its first run, and each run clears IsDone while
 * it works.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FilterAPI.Networking;
using System.Data.SqlClient;
using System.Threading;

namespace FilterTimers.Timers
{
    class PermanentAbstateTimer
    {
        private int Interval = 0;
        /// <summary>
        /// Seconds, sent as milliseconds, so the product with 1000 must fit in an int.
        /// </summary>
        private int Duration = 0;
        private Boolean IsDone = true;

        public PermanentAbstateTimer(int I, int D)
        {
            this.Interval = I;
            this.Duration = D;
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
            try
            {
                // Unlike MoneyTimer, no Open call is made here. The shared connection must already
                // be open, or ExecuteReader throws and the error is reported.
                using (SqlCommand cmd = Program.SQL.Connection.CreateCommand())
                {
                    cmd.CommandText = String.Format("SELECT * FROM {0}..tPermanentAbstates", Program.Auth.ConfigValues["FilterDB"]);
                    // Read once, before the reader opens, and reused for every row.
                    List<String> onlines = Program.SQL.GetOnlinesIDs();
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            String sID = Program.SQL.GetsIDFromnCharNo(Convert.ToInt32(rdr["nCharNo"]));
                            // Exact, case-sensitive match of the character's sID against the
                            // online list.
                            if (onlines.Contains(sID))
                            {
                                // Written in order: index, duration, effect, then target sID; the
                                // receiver reads them in that order.
                                using (Packet p = new Packet(0x05, 0x0B))
                                {
                                    p.PacketWriter.Write(Convert.ToString(rdr["sIndex"]));
                                    p.PacketWriter.Write(Duration * 1000);// 30000 = 30seconds, 300 000 = 5minutes
                                    p.PacketWriter.Write(Convert.ToByte(rdr["nEffect"]));
                                    // The target sID is looked up again from nCharNo instead of
                                    // reusing the value found above.
                                    p.PacketWriter.Write(Program.SQL.GetsIDFromnCharNo(Convert.ToInt32(rdr["nCharNo"])));
                                    Program.LocalClient.SendPacket(p);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Permanent abstate giver\n{0}", ex.ToString());
            }
            // Set again after both success and a caught error, so later ticks keep running.
            this.IsDone = true;
        }
    }
}
