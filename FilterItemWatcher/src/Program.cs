/*
 * Watches a game database for items whose IDs are listed in ItemIDs.txt, and prints a console
 * report when one vanishes without a matching game-log entry or carries a nonzero option value.
 * Main loads the configuration and the ID list, then a checker thread calls RunChecker about every
 * 50 ms. Each pass rebuilds a map of character numbers to names, adds newly seen items to a
 * tracked list, and then rechecks every tracked item. The tracked items and the keys already
 * reported live in static lists that persist across passes.
 */
using FilterAPI;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace FilterItemWatcher
{
    internal static class Program
    {
        /// <summary>
        /// Filled once from ItemIDs.txt and turned into the item query's WHERE clause on every
        /// pass.
        /// </summary>
        static List<ushort> ItemIDs = new List<ushort>();
        /// <summary>
        /// Items found in an earlier pass; an entry is dropped only after its row is gone from
        /// tItem.
        /// </summary>
        static List<Item> ExistingItems = new List<Item>();
        /// <summary>
        /// Keys already printed; only the option-value branch consults it, so that branch prints a
        /// given key at most once.
        /// </summary>
        static List<ulong> WrittennItemKeys = new List<ulong>();
        /// <summary>
        /// Cleared while a pass runs; the polling loop starts a new pass only when this is true.
        /// </summary>
        static bool CheckerIsDone = true;
        public static Authentication Auth;
        public static Database SQL;

        private static void Main(string[] Args)
        {
            // Registered before Start, so a failure while loading configuration or IDs is also
            // written to the crash file.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Auth = new Authentication();
            Start();

            // A new Thread is a foreground thread, so the process keeps running after Main
            // returns.
            Thread Checker = new Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    if (CheckerIsDone)
                        RunChecker();

                    Thread.Sleep(50);
                }
            }));

            Checker.Start();
        }

        private static void Start()
        {
            SQL = new Database(Auth);

            Console.Title = string.Format("{0} Filter [Item Watcher] :: Pelmerel.NET :: 2017/2018", Auth.ConfigValues["ServerName"]);

            // One ID per line; a blank, non-numeric or out-of-range line (above 65535) throws, and
            // the exception goes to the crash handler.
            foreach (string ID in File.ReadAllLines(string.Format("{0}ItemIDs.txt", AppDomain.CurrentDomain.BaseDirectory)))
                ItemIDs.Add(Convert.ToUInt16(ID));
        }

        private static void CurrentDomain_UnhandledException(object Sender, UnhandledExceptionEventArgs Args)
        {
            // The path is the base directory plus the friendly name without ".exe", plus
            // "Crash.txt"; WriteAllLines replaces any earlier crash file.
            File.WriteAllLines(
                string.Format("{0}{1}Crash.txt", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "")),
                new string[] { Args.ExceptionObject.ToString() }
                );
        }

        private static void RunChecker()
        {
            CheckerIsDone = false;

            try	
            {
                using (SqlCommand Command = SQL.Connection.CreateCommand())
                {
                    // Rebuilt every pass from non-deleted characters only; a duplicate nCharNo
                    // makes Add throw and ends the pass in the catch.
                    Dictionary<int, string> UserNames = new Dictionary<int, string>();

                    Command.CommandText = string.Format("SELECT nCharNo, sID FROM {0}..tCharacter WHERE bDeleted = '0'", Auth.ConfigValues["CharacterDB"]);

                    using (SqlDataReader Reader = Command.ExecuteReader())
                        while (Reader.Read())
                            UserNames.Add(Convert.ToInt32(Reader["nCharNo"]), Convert.ToString(Reader["sID"]));

                    string ItemIDFilter = "WHERE ";

                    foreach (ushort ID in ItemIDs)
                        ItemIDFilter += string.Format("nItemID = '{0}' OR ", ID);

                    // TrimEnd strips any trailing spaces and O or R characters, not the literal
                    // text: for IDs 5 and 7, "...'7' OR " becomes "...'7'" because the closing
                    // quote stops the trim.
                    ItemIDFilter = ItemIDFilter.TrimEnd(" OR ".ToCharArray());

                    Command.CommandText = string.Format("SELECT nItemKey, nOwner, nItemID, dDate FROM {0}..tItem {1}", Auth.ConfigValues["CharacterDB"], ItemIDFilter);

                    using (SqlDataReader Reader = Command.ExecuteReader())
                        while (Reader.Read())
                        {
                            // Linear search of the tracked list for every returned row; rows
                            // already tracked are left unchanged.
                            Item ExistingItem = ExistingItems.Where(TrackedItem => TrackedItem.nItemKey == Convert.ToUInt64(Reader["nItemKey"])).FirstOrDefault();

                            if (ExistingItem == null)
                            {
                                ExistingItems.Add(new Item
                                {
                                    nItemKey = Convert.ToUInt64(Reader["nItemKey"]),
                                    nOwner = Convert.ToInt32(Reader["nOwner"]),
                                    nItemID = Convert.ToUInt16(Reader["nItemID"]),
                                    dDate = Convert.ToDateTime(Reader["dDate"])
                                });
                            }
                        }

                    // ToArray takes a copy, so the Remove below does not disturb the enumeration.
                    foreach (Item Item in ExistingItems.ToArray())
                    {
                        Command.CommandText = string.Format("SELECT COUNT(*) FROM {0}..tItem WHERE nItemKey = '{1}'", Auth.ConfigValues["CharacterDB"], Item.nItemKey);

                        if (Convert.ToInt32(Command.ExecuteScalar()) == 0)
                        {
                            // We don't want to trigger from late logs...
                            Thread.Sleep(230);

                            // Counts log rows of three specific types for this key; zero rows
                            // together with a known owner triggers the red report.
                            Command.CommandText = string.Format("SELECT COUNT(*) FROM {0}..tGameLog WHERE (nType = '69' OR nType = '89' OR nType = '511') AND nItemKey = '{1}'", Auth.ConfigValues["GameLogDB"], Item.nItemKey);

                            // The owner must appear in this pass's name map, so items of deleted
                            // or unknown characters are dropped without a report.
                            if (UserNames.ContainsKey(Item.nOwner) && Convert.ToInt32(Command.ExecuteScalar()) == 0)
                            {
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine("[{0}] :: {1}'s item was deleted, but was never destoryed/used/dropped. nItemKey: {2}. nItemID: {3}. nCharNo: {4}.", DateTime.Now.ToString("HH:mm:ss"), UserNames[Item.nOwner], Item.nItemKey, Item.nItemID, Item.nOwner);

                                WrittennItemKeys.Add(Item.nItemKey);
                            }
                            
                            // Removed whether or not it was reported, so each vanished item is
                            // examined only once.
                            ExistingItems.Remove(Item);
                        }
                        else
                        {
                            Command.CommandText = string.Format("SELECT TOP 1 nOptionData FROM {0}..tItemOptions WHERE nItemKey = '{1}' AND nOptionType = '1001'", Auth.ConfigValues["CharacterDB"], Item.nItemKey);

                            // ExecuteScalar yields null when no option row exists, and
                            // Convert.ToInt64(null) returns 0, so a missing option counts as zero.
                            long nOptionData = Convert.ToInt64(Command.ExecuteScalar());

                            if (nOptionData != 0 && UserNames.ContainsKey(Item.nOwner))                            
                                if (!WrittennItemKeys.Contains(Item.nItemKey))
                                {
                                    Console.ForegroundColor = ConsoleColor.Magenta;
                                    Console.WriteLine("[{0}] :: {1}'s item has value that isn't 0, it is set to \"{2}\". nItemKey: {3}. nItemID: {4}. nCharNo: {5}.", DateTime.Now.ToString("HH:mm:ss"), UserNames[Item.nOwner], nOptionData, Item.nItemKey, Item.nItemID, Item.nOwner);

                                    WrittennItemKeys.Add(Item.nItemKey);
                                }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Any SQL or conversion error ends the pass early; the tracked list keeps its
                // state and the next pass tries again.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("[{0}] :: Checker pass failed: {1}", DateTime.Now.ToString("HH:mm:ss"), Ex.Message);
            }

            // Also reached after the catch, so a failed pass does not stop polling.
            CheckerIsDone = true;
        }
    }

    /// <summary>
    /// Holds the fields of one tItem row; nItemKey is what identifies an item across passes.
    /// </summary>
    public class Item
    {
        public ulong nItemKey { get; set; }
        public int nOwner { get; set; }
        public ushort nItemID { get; set; }
        public DateTime dDate { get; set; }
    }
}
