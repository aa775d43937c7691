/*
 * Polls seven chat tables in a SQL Server database and prints each new row to the console,
 * coloured by table. Start records a starting nID for each table in TablenIDs, in the same order
 * as the Tables array in the timer handler. A timer then fires every two seconds and prints the
 * rows past each stored nID. The handler stops the timer while it scans and restarts it
 * afterwards, so scans never overlap on the shared connection or the shared list.
 */
using System;
using System.Collections.Generic;
using FilterAPI;
using System.Timers;

namespace FilterChatViewer
{
    class Program
    {
        public static Authentication Auth;
        public static Database SQL;
        static Timer ChatViewTimer;
        public static string ServiceName = "Chat Viewer";
        /// <summary>
        /// One stored nID per table, indexed to match the Tables array in ChatViewTimer_Elapsed, so
        /// the order of the Add calls in Start must follow that array.
        /// </summary>
        static List<long> TablenIDs = new List<long>();

        static void Main()
        {
            // Auth must be built before Start, because the Database constructor and every config
            // lookup read it.
            Auth = new Authentication();
            Start();
        }

        static void Start()
        {
            SQL = new Database(Auth);

            Console.Title = string.Format("{0} Filter [Chat Viewer] :: Pelmerel.NET :: 2017/2018", Auth.ConfigValues["ServerName"]);

            if (!SQL.TableEmpty(Auth.ConfigValues["FilterDB"], "tGuild"))
            {
                // The nID from GetValue becomes the table's starting position, so rows already
                // present at startup are not printed.
                TablenIDs.Add(Convert.ToInt64(SQL.GetValue(Auth.ConfigValues["FilterDB"], "tGuild", "nID", true)));
            }
            else
            {
                // An empty table starts from 0, so its first rows are scanned from nID 1 upward.
                TablenIDs.Add(0);
            }
            if (!SQL.TableEmpty(Auth.ConfigValues["FilterDB"], "tAcademy"))
            {
                TablenIDs.Add(Convert.ToInt64(SQL.GetValue(Auth.ConfigValues["FilterDB"], "tAcademy", "nID", true)));
            }
            else
            {
                TablenIDs.Add(0);
            }
            if (!SQL.TableEmpty(Auth.ConfigValues["FilterDB"], "tParty"))
            {
                TablenIDs.Add(Convert.ToInt64(SQL.GetValue(Auth.ConfigValues["FilterDB"], "tParty", "nID", true)));
            }
            else
            {
                TablenIDs.Add(0);
            }
            if (!SQL.TableEmpty(Auth.ConfigValues["FilterDB"], "tWhisper"))
            {
                TablenIDs.Add(Convert.ToInt64(SQL.GetValue(Auth.ConfigValues["FilterDB"], "tWhisper", "nID", true)));
            }
            else
            {
                TablenIDs.Add(0);
            }
            if (!SQL.TableEmpty(Auth.ConfigValues["FilterDB"], "tNormal"))
            {
                TablenIDs.Add(Convert.ToInt64(SQL.GetValue(Auth.ConfigValues["FilterDB"], "tNormal", "nID", true)));
            }
            else
            {
                TablenIDs.Add(0);
            }
            if (!SQL.TableEmpty(Auth.ConfigValues["FilterDB"], "tShout"))
            {
                TablenIDs.Add(Convert.ToInt64(SQL.GetValue(Auth.ConfigValues["FilterDB"], "tShout", "nID", true)));
            }
            else
            {
                TablenIDs.Add(0);
            }
            if (!SQL.TableEmpty(Auth.ConfigValues["FilterDB"], "tRoar"))
            {
                TablenIDs.Add(Convert.ToInt64(SQL.GetValue(Auth.ConfigValues["FilterDB"], "tRoar", "nID", true)));
            }
            else
            {
                TablenIDs.Add(0);
            }

            // AutoReset is true, but the handler stops and restarts the timer itself, so ticks
            // come about two seconds after each scan ends rather than on a fixed clock.
            ChatViewTimer = new Timer();
            ChatViewTimer.AutoReset = true;
            ChatViewTimer.Elapsed += ChatViewTimer_Elapsed;
            ChatViewTimer.Interval = 2000;
            ChatViewTimer.Start();
            // The timer raises Elapsed on a pool thread, so this blocking read keeps the process
            // alive until Enter is pressed.
            Console.ReadLine();
        }

        /// <summary>
        /// Handles one poll: for each chat table, prints every row after the stored position up to
        /// and including the table's current nID, then advances the position.
        /// </summary>
        private static void ChatViewTimer_Elapsed(Object Sender, ElapsedEventArgs Args)
        {
            // Stopping first keeps a slow scan from overlapping the next tick on the same
            // connection and the same TablenIDs list.
            ChatViewTimer.Stop();
            string[] Tables = { "tGuild", "tAcademy", "tParty", "tWhisper", "tNormal", "tShout", "tRoar" };
            try
            {
                // The bound of 7 matches both the Tables array length and the number of entries
                // Start adds to TablenIDs.
                for (byte i = 0; i < 7; i++)
                {
                    string TableName = Tables[i];

                    // An empty table is skipped and its stored nID is left as it was.
                    if (!SQL.TableEmpty(Auth.ConfigValues["FilterDB"], TableName))
                    {
                        long LastID = Convert.ToInt64(SQL.GetValue(Auth.ConfigValues["FilterDB"], TableName, "nID", true));

                        using (var Command = SQL.Connection.CreateCommand())
                        {
                            // The range starts after the stored value and includes LastID: with a
                            // stored value of 10 and LastID 13, nIDs 11, 12 and 13 are read this tick.
                            for (long tChatnID = TablenIDs[i] + 1; tChatnID <= LastID; tChatnID++)
                            {
                                // Database and table names cannot be SQL parameters, so they are
                                // formatted into the text, while the nID goes through @nID.
                                Command.CommandText = string.Format("SELECT * FROM {0}..{1} WHERE nID = @nID ORDER BY nID DESC", Auth.ConfigValues["FilterDB"], TableName);
                                // The same command is reused for every nID, so the previous @nID
                                // has to be removed before the new one is added.
                                Command.Parameters.Clear();
                                Command.Parameters.AddWithValue("@nID", tChatnID);

                                if (TableName == "tGuild")
                                {
                                    Console.ForegroundColor = ConsoleColor.Green;
                                }
                                else if (TableName == "tAcademy")
                                {
                                    Console.ForegroundColor = ConsoleColor.Gray;
                                }
                                else if (TableName == "tParty")
                                {
                                    Console.ForegroundColor = ConsoleColor.Blue;
                                }
                                else if (TableName == "tWhisper")
                                {
                                    Console.ForegroundColor = ConsoleColor.Magenta;
                                }
                                else if (TableName == "tNormal")
                                {
                                    Console.ForegroundColor = ConsoleColor.White;
                                }
                                else if (TableName == "tShout")
                                {
                                    Console.ForegroundColor = ConsoleColor.Yellow;
                                }
                                else if (TableName == "tRoar")
                                {
                                    Console.ForegroundColor = ConsoleColor.Cyan;
                                }

                                using (var Reader = Command.ExecuteReader())
                                {
                                    // A missing nID, such as a gap left by a deleted row, reads
                                    // nothing and prints nothing, but the loop still moves past
                                    // it.
                                    if (Reader.Read())
                                    {
                                        if (TableName != "tWhisper")
                                        {
                                            // TrimStart('t') turns "tGuild" into "Guild" for the
                                            // channel label, and dDate is shown as time only, e.g.
                                            // 14:05:09.
                                            Console.WriteLine("{0} || {1} || {2}: {3}", Convert.ToDateTime(Reader["dDate"]).ToString("HH:mm:ss"), TableName.TrimStart('t'), Reader["sID"], Reader["sMessage"]);
                                        }
                                        else
                                        {
                                            // Whisper rows show sender and receiver instead of a
                                            // channel label, e.g. "14:05:09 || A -> B: hi".
                                            Console.WriteLine("{0} || {1} -> {2}: {3}", Convert.ToDateTime(Reader["dDate"]).ToString("HH:mm:ss"), Reader["sID"], Reader["sIDReceive"], Reader["sMessage"]);
                                        }
                                    }
                                    Reader.Close();
                                }
                            }
                        }

                        // Saving LastID makes the next tick resume after that nID.
                        TablenIDs[i] = LastID;
                    }
                }
            }
            catch (Exception Ex)
            {
                // A failed scan (a lost connection, an SQL error) is reported, and the timer is
                // started again below so that polling goes on.
                Console.ForegroundColor = ConsoleColor.Red;
                // If the failure happened mid-table, that table's stored nID was not updated, so
                // the next tick scans its range again from the old position.
                Console.WriteLine("[{0}] :: Chat scan failed: {1}", DateTime.Now.ToString("HH:mm:ss"), Ex.Message);
            }
            // This call is outside the try, so it runs after both a full scan and a failed one.
            ChatViewTimer.Start();
        }
    }
}
