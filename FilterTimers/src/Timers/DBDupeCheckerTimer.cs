/*
 * Scans the game log database named by "GameLogDB" every Interval seconds and records suspected
 * duplication through Program.SQL. The first check tallies log rows of nType 62 with nInt2 2 per
 * character and per nInt1 value. It flags a character with reason "QUEST" when any value occurs
 * more than once. The second check flags each nType 74 row whose nTargetID is marked in ItemInfo,
 * with the item ID in the reason. A record is inserted only when none exists yet for that
 * character and reason, so repeated passes do not add duplicates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace FilterTimers.Timers
{
    internal class DBDupeCheckerTimer
    {
        private Int32 Interval;
        /// <summary>
        /// Cleared on entering Run and set again after the catch; the loop only starts a pass while
        /// it is true.
        /// </summary>
        private Boolean IsDone = true;
        public DBDupeCheckerTimer(Int32 I)
        {
            Interval = I;
            Thread T = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep((Interval * 1000));
                    if (IsDone)
                    {
                        Run();
                    }
                }
            });
            T.IsBackground = true;
            T.Start();
        }

        private void Run()
        {
            IsDone = false;
            try
            {
                using (SqlCommand Command = Program.SQL.Connection.CreateCommand())
                {
                    Command.CommandText = String.Format("SELECT nCharNo, nInt1 FROM {0}..tGameLog WHERE nType = '62' AND nInt2 = '2'", Program.Auth.ConfigValues["GameLogDB"]);
                    using (SqlDataReader Reader = Command.ExecuteReader())
                    {
                        // Maps nCharNo to a map from nInt1 to how many matching log rows carry it;
                        // for example, two rows for character 100 with nInt1 5 give
                        // QuestList[100][5] = 2.
                        Dictionary<Int32, Dictionary<UInt16, Int32>> QuestList = new Dictionary<Int32, Dictionary<UInt16, Int32>>();
                        while (Reader.Read())
                        {
                            if (!QuestList.ContainsKey(Convert.ToInt32(Reader["nCharNo"])))
                            {
                                QuestList.Add(Convert.ToInt32(Reader["nCharNo"]), new Dictionary<UInt16, Int32>());
                            }
                            if (!QuestList[Convert.ToInt32(Reader["nCharNo"])].ContainsKey(Convert.ToUInt16(Reader["nInt1"])))
                            {
                                QuestList[Convert.ToInt32(Reader["nCharNo"])].Add(Convert.ToUInt16(Reader["nInt1"]), 0);
                            }
                            QuestList[Convert.ToInt32(Reader["nCharNo"])][Convert.ToUInt16(Reader["nInt1"])] += 1;
                        }
                        foreach (Int32 CharID in QuestList.Keys)
                        {
                            foreach (UInt16 QuestID in QuestList[CharID].Keys)
                            {
                                // Only counts above one are flagged; a single occurrence per
                                // character and nInt1 is not.
                                if (QuestList[CharID][QuestID] > 1)
                                {
                                    if (!Program.SQL.tDupeDetectRowExists(CharID, "QUEST"))
                                    {
                                        Program.SQL.InserttDupeDetection(CharID, "QUEST");
                                    }
                                    // Printed for every repeated nInt1 on every pass, even when
                                    // the record already exists.
                                    Program.SendConsoleText(ConsoleColor.Blue, "Quest duper detected. nCharNo {0}.", CharID);
                                }
                            }
                        }
                    }
                    // Reuses Command once the first reader has been disposed.
                    Command.CommandText = String.Format("SELECT nCharNo, nTargetID FROM {0}..tGameLog WHERE nType = '74'", Program.Auth.ConfigValues["GameLogDB"]);
                    using (SqlDataReader Reader = Command.ExecuteReader())
                    {
                        while (Reader.Read())
                        {
                            // Column 54 of the matching ItemInfo row is the flag that marks the
                            // item as non-tradeable; an item ID with no ItemInfo row is skipped.
                            if (Convert.ToBoolean(Program.ItemInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToUInt16(ItemArray.ItemArray[0]) == Convert.ToUInt16(Reader["nTargetID"])).FirstOrDefault()?.ItemArray[54]))
                            {
                                // Because the reason includes the item ID, one character can hold
                                // a separate record per item, and this message is printed only
                                // when a new record is inserted.
                                if (!Program.SQL.tDupeDetectRowExists(Convert.ToInt32(Reader["nCharNo"]), String.Format("TRADED NON TRADEABLE ITEM ({0})", Reader["nTargetID"])))
                                {
                                    Program.SQL.InserttDupeDetection(Convert.ToInt32(Reader["nCharNo"]), String.Format("TRADED NON TRADEABLE ITEM ({0})", Reader["nTargetID"]));
                                    Program.SendConsoleText(ConsoleColor.Blue, "Trade duper detected (non-tradeable item). nCharNo {0}. nTargetID: {1}.", Reader["nCharNo"], Reader["nTargetID"]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Database dupe checker\n{0}", ex.ToString());
            }
            // Reset after the catch so a failure does not stop later passes.
            IsDone = true;
        }
    }
}
