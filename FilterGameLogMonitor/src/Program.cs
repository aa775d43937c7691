/*
 * Follows a game log table in a database and prints a colored, readable line to the console for
 * each new log entry. Main builds the authentication object. Start then opens the database, reads
 * the starting log number and fills three id-to-name maps from data files loaded by LoadSHNs. A
 * worker thread calls Run about every five seconds. Each pass reloads character names, reads every
 * row above the stored log number, formats it by its type code and raises the stored log number to
 * the highest row seen. Start must finish before the first Run, because Run reads SQL, Auth,
 * nLogNo and the name maps that Start sets.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using FilterAPI;
using Database = FilterAPI.Database;
using SHN;

#pragma warning disable 1591             // Suppress "Missing XML Code Comment" warning.
#pragma warning disable 0168             // Suppress "Variable Declared but Not Used" warning.
#pragma warning disable 0107, 0108, 0114 // Suppress "Conflict between Inherited and Declared Type" warnings.

namespace FilterGameLogMonitor
{
    /// <summary>
    /// Holds all state in static fields shared by Main's thread and the polling thread; after Start
    /// returns, only the polling thread writes nLogNo and IsDone.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Supplies the ConfigValues map that every method reads for the server name, database
        /// names, data file path and decryption settings, and is passed to the Database constructor
        /// in Start.
        /// </summary>
        public static Authentication Auth; // Authentication Class
        /// <summary>
        /// Created in Start from Auth; Run builds both of its queries on this object's Connection,
        /// so it must be set before the first pass.
        /// </summary>
        public static FilterAPI.Database SQL; // Database Class

        public static string ServiceName = "Game Log Monitor"; // Service Name

        /// <summary>
        /// These three data files stay in memory after Start copies their names into the maps
        /// below; Run reads only the maps.
        /// </summary>
        public static SHNFile ItemInfo; // ItemInfo.SHN
        public static SHNFile MobInfo; // MobInfo.SHN
        public static SHNFile ActiveSkill; // ActiveSkill.SHN

        /// <summary>
        /// Maps an item id (column 0 of ItemInfo) to its display name (column 2). It is built once
        /// in Start, so a changed data file needs a restart. Run looks items up through the
        /// indexer, which throws for any id missing here.
        /// </summary>
        private static Dictionary<int, string> ItemNames = new Dictionary<int, string>();
        /// <summary>
        /// Maps a mob id to its name, filled the same way from MobInfo; Run uses it for mob spawn
        /// and mob kill rows, keyed by the nTargetCharNo column.
        /// </summary>
        private static Dictionary<int, string> MobNames = new Dictionary<int, string>();
        /// <summary>
        /// Maps a skill id to its name from ActiveSkill; only skill rows use it, keyed by nInt1.
        /// </summary>
        private static Dictionary<int, string> SkillNames = new Dictionary<int, string>();

        /// <summary>
        /// Highest log number already handled. Start seeds it from the database and Run raises it
        /// after every row, so each query asks only for rows above it. A row at or below it is
        /// never shown, and that includes a lower-numbered row inserted later.
        /// </summary>
        static long nLogNo;
        /// <summary>
        /// Set false at the start of Run and true at its end, so the poll loop skips a tick while a
        /// pass is still running. If Run throws outside the per-row catch, the poll loop sets it
        /// true again.
        /// </summary>
        static bool IsDone = true;

        /// <summary>
        /// Setup runs on the calling thread before the polling thread starts. A failure in Start
        /// (database, config key or data file) therefore ends the program before any polling, and
        /// the thread never sees half-set fields.
        /// </summary>
        static void Main()
        {
            // Set up authentication class, and connect to the database.
            Auth = new Authentication();
            // Must come after Auth is assigned, because Start passes Auth to the Database
            // constructor and reads its config values.
            Start();

            // Start thread to keep checking for new logs.
            Thread GameLogThread = new Thread(() =>
            {
                // Infinite loop.
                while (true)
                {
                    // If the last check is done, let's do another one.
                    if (IsDone)
                    {
                        // An exception escaping Run (connection loss, SQL error, a bad reader
                        // cast) is printed here, and the next pass runs as usual.
                        try { Run(); }
                        catch (Exception Ex)
                        {
                            IsDone = true;
                            // Red marks a failed pass, a failed row and a logout line, so only the
                            // message text tells them apart.
                            Console.ForegroundColor = ConsoleColor.Red;
                            // Prints only the exception message, with no stack trace. The time is
                            // local time, shown as month/day/year and then 24-hour hour:minute,
                            // the same pattern every log line uses.
                            Console.WriteLine("[{0}] :: Log pass failed: {1}", DateTime.Now.ToString("MM/dd/yyyy || HH:mm"), Ex.Message);
                        }
                    }

                    // Sleep for 5 seconds.
                    Thread.Sleep(5000);
                }
            });
            // Run is called on this thread, so a pass and the five-second sleep never overlap; the
            // gap between passes is the pass time plus five seconds.
            GameLogThread.Start();

            // To keep application alive.
            Console.ReadLine();
        }

        /// <summary>
        /// Order matters here. The database object comes first because the log number read needs
        /// it. LoadSHNs must run before the name loops, which walk the tables it fills.
        /// </summary>
        static void Start()
        {
            // Every later query, including the log number read just below and both queries in Run,
            // goes through this instance.
            SQL = new Database(Auth);

            // Set console title.
            Console.Title = string.Format("{0} Filter [Game Log Monitor] :: Corvid Labs :: 2017/2018", Auth.ConfigValues["ServerName"]);

            // Get last log number.
            nLogNo = Convert.ToInt64(SQL.GetValue(Auth.ConfigValues["GameLogDB"], "tGameLog", "nLogNo", true));

            // Load SHNs.
            LoadSHNs();

            // Load item names.
            foreach (System.Data.DataRow row in ItemInfo.Table.Rows)
            {
                // The first row for a given id wins; a later row with the same column 0 value is
                // skipped, so Add never throws on a duplicate key. For example, rows (100, ...,
                // "Sword") and then (100, ..., "Axe") leave 100 mapped to "Sword".
                if(!ItemNames.ContainsKey(Convert.ToInt32(row[0])))
                {
                    // Column 0 is converted to int, so a non-numeric id throws here and stops
                    // start-up; column 2 is taken as the name through Convert.ToString.
                    ItemNames.Add(Convert.ToInt32(row[0]), Convert.ToString(row[2]));
                }
            }

            // Load mob names.
            foreach (System.Data.DataRow row in MobInfo.Table.Rows)
            {
                // Applies the same first-wins rule as the item loop to MobInfo rows.
                if (!MobNames.ContainsKey(Convert.ToInt32(row[0])))
                {
                    // Takes the mob name from column 2; Run looks these ids up from the log's
                    // nTargetCharNo column.
                    MobNames.Add(Convert.ToInt32(row[0]), Convert.ToString(row[2]));
                }
            }

            // Load skill names.
            foreach (System.Data.DataRow row in ActiveSkill.Table.Rows)
            {
                // Applies the same first-wins rule to ActiveSkill rows.
                if (!SkillNames.ContainsKey(Convert.ToInt32(row[0])))
                {
                    // Stores skill names keyed by column 0; skill rows in Run look them up by
                    // nInt1.
                    SkillNames.Add(Convert.ToInt32(row[0]), Convert.ToString(row[2]));
                }
            }
        }

        /// <summary>
        /// Each file is opened with the same decryption method, then gets its text encoding chosen
        /// before being read, because the names are decoded during Read/ReadQuest. Quest-type
        /// files go through ReadQuest instead of Read. After loading, DisallowRowChanges is called,
        /// so the tables that Main walks are not changed afterwards.
        /// </summary>
        public static void LoadSHNs()
        {
            // Get decryption mechanism.
            System.Reflection.MethodInfo Decryption = CS.CSFile.LoadCode(Auth.ConfigValues["SHNCryptoFile"], "SHN.SHNCrypto", Auth.ConfigValues["SHNCryptoName"]);

            // Create SHNFile object for ItemInfo.
            ItemInfo = new SHNFile(string.Format("{0}ItemInfo.shn", Auth.ConfigValues["ServerSHNPath"]), Decryption);

            // If it's a Legacy file, read it as ASCII, else as non-ASCII Latin.
            if (ItemInfo.Type == SHNType.Legacy) { ItemInfo.SHNEncoding = System.Text.Encoding.ASCII; }
            else { ItemInfo.SHNEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1"); }

            // Read SHN into cache.
            if (ItemInfo.Type != SHNType.Quest) { ItemInfo.Read(); }
            else { ItemInfo.ReadQuest(); }

            // Prevent further changes being made to the dataset.
            ItemInfo.DisallowRowChanges();

            // Create SHNFile object for MobInfo.
            MobInfo = new SHNFile(string.Format("{0}MobInfo.shn", Auth.ConfigValues["ServerSHNPath"]), Decryption);

            // If it's a Legacy file, read it as ASCII, else as non-ASCII Latin.
            if (MobInfo.Type == SHNType.Legacy) { MobInfo.SHNEncoding = System.Text.Encoding.ASCII; }
            else { MobInfo.SHNEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1"); }

            // Read SHN into cache.
            if (MobInfo.Type != SHNType.Quest) { MobInfo.Read(); }
            else { MobInfo.ReadQuest(); }

            // Prevent further changes being made to the dataset.
            MobInfo.DisallowRowChanges();

            // Create SHNFile object for ActiveSkill.
            ActiveSkill = new SHNFile(string.Format("{0}ActiveSkill.shn", Auth.ConfigValues["ServerSHNPath"]), Decryption);

            // If it's a Legacy file, read it as ASCII, else as non-ASCII Latin.
            if (ActiveSkill.Type == SHNType.Legacy) { ActiveSkill.SHNEncoding = System.Text.Encoding.ASCII; }
            else { ActiveSkill.SHNEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1"); }

            // Read SHN into cache.
            if (ActiveSkill.Type != SHNType.Quest) { ActiveSkill.Read(); }
            else { ActiveSkill.ReadQuest(); }

            // Prevent further changes being made to the dataset.
            ActiveSkill.DisallowRowChanges();
        }

        /// <summary>
        /// Runs one polling pass. It refreshes the character number-to-name map from tCharacter,
        /// then streams every tGameLog row above nLogNo, prints one line for each row whose type
        /// code is listed, and advances nLogNo row by row. An error in a single row is caught and
        /// printed so the pass goes on. Errors in the queries, or outside the per-row try, escape
        /// to the loop in Main.
        /// </summary>
        static void Run()
        {
            // We are busy doing the check, so the check is not done yet. :)
            IsDone = false;
            
            // Create SQL command.
            using (SqlCommand Command = SQL.Connection.CreateCommand())
            {
                // Character IDs.
                Dictionary<int, string> IDs = new Dictionary<int, string>();

                // Get character IDs.
                Command.CommandText = string.Format("SELECT nCharNo, sID FROM {0}..tCharacter",
                                                    Program.Auth.ConfigValues["CharacterDB"]);
                // The using block ends this reader before the log query runs on the same
                // connection; SqlConnection allows only one open data reader at a time unless
                // multiple active result sets are enabled. The map is rebuilt on every pass, so
                // characters created since the last pass get names. If nCharNo repeats, the first
                // row read wins.
                using (SqlDataReader reader = Command.ExecuteReader())
                {
                    // While readable.
                    while (reader.Read())
                    {
                        // If it doesn't already exist.
                        if (!IDs.ContainsKey(Convert.ToInt32(reader["nCharNo"])))
                        {
                            // Store it.
                            IDs.Add(Convert.ToInt32(reader["nCharNo"]), Convert.ToString(reader["sID"]));
                        }
                    }

                    // Close reader.
                    reader.Close();
                }

                // Retrieve game logs.
                Command.CommandText = string.Format("SELECT * FROM {0}..tGameLog WHERE nLogNo > @nLogNo",
                                                    Program.Auth.ConfigValues["GameLogDB"]);
                // AddWithValue is called on the same command that ran the tCharacter query, and
                // Parameters is never cleared. Reusing Command for a third query that adds @nLogNo
                // again would fail with a duplicate parameter name.
                Command.Parameters.AddWithValue("@nLogNo", nLogNo);
                // Rows arrive in whatever order the server returns, since the query has no ORDER
                // BY. Because nLogNo is raised row by row, an exception that ends the pass midway
                // keeps the rows already handled, and the next pass asks only for rows above the
                // highest number handled so far. The parameter value is captured when AddWithValue
                // runs, so changes to nLogNo inside this loop do not alter the running query.
                using (SqlDataReader reader = Command.ExecuteReader())
                {
                    // While readable.
                    while (reader.Read())
                    {
                        // Handle any type of error.
                        try
                        {
                            // Every lookup below (IDs, ItemNames, MobNames, SkillNames) uses the
                            // dictionary indexer, so an unknown character number or data-file id
                            // throws KeyNotFoundException. The catch then prints the log number
                            // and the error in place of the line; a missing name never prints as
                            // blank.
                            switch (Convert.ToInt32(reader["nType"]))
                            {
                                // Only the type codes listed below print anything. Any other nType
                                // value produces no output, but its log number still advances
                                // nLogNo. The foreground color set in each case is never reset, so
                                // it stays for any later console output.
                                case 10: // Login
                                    {
                                        Console.ForegroundColor = ConsoleColor.Green;
                                        // dDate goes through Convert.ToDateTime, so a null date
                                        // throws and the row is reported by the catch; login and
                                        // logout lines use only this date and the acting
                                        // character's name.
                                        Console.WriteLine("[{0}] :: {1} Logged in.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])]);
                                        break;
                                    }
                                case 11: // Logout
                                    {
                                        Console.ForegroundColor = ConsoleColor.Red;
                                        Console.WriteLine("[{0}] :: {1} Logged out.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])]);
                                        break;
                                    }
                                // Teleport prints the map name and coordinates exactly as stored,
                                // with no lookup, so only the character name can fail.
                                case 15: // Teleport
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} went to {2}. X: {3}. Y: {4}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          reader["sMap"],
                                                          reader["nMapX"],
                                                          reader["nMapY"]);
                                        break;
                                    }
                                case 17: // Create Character
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} was created.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])]);
                                        break;
                                    }
                                // IDs is read from tCharacter at the start of this pass. If the
                                // deleted character's row is no longer in tCharacter, the lookup
                                // throws and the catch prints the log number instead.
                                case 18: // Delete Character
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} was deleted.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])]);
                                        break;
                                    }
                                // The new level is nInt1, printed as stored.
                                case 30: // Level
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} leveled up to {2}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          reader["nInt1"]);
                                        break;
                                    }
                                // Makes two lookups in IDs: nCharNo fills the first name slot and
                                // nTargetCharNo the second. If either is missing, the row goes to
                                // the catch.
                                case 41: // Kill
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} killed {2} at {3}. X: {4}. Y: {5}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          IDs[Convert.ToInt32(reader["nTargetCharNo"])],
                                                          reader["sMap"],
                                                          reader["nMapX"],
                                                          reader["nMapY"]);
                                        break;
                                    }
                                // The skill name comes from SkillNames keyed by nInt1, not from a
                                // target column.
                                case 50: // Skill
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} learned skill {2}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          SkillNames[Convert.ToInt32(reader["nInt1"])]);
                                        break;
                                    }
                                // nTargetID is the item id looked up in ItemNames, nItemKey is
                                // printed raw in parentheses, nTargetCharNo is the other character
                                // and nInt1 is the amount.
                                case 74: // Trade
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} traded {2} ({3}) to {4}. Amount: {5}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          ItemNames[Convert.ToInt32(reader["nTargetID"])],
                                                          reader["nItemKey"],
                                                          IDs[Convert.ToInt32(reader["nTargetCharNo"])],
                                                          reader["nInt1"]);
                                        break;
                                    }
                                // The step is derived as nInt2 minus nInt1. For example, nInt1 = 5
                                // and nInt2 = 7 print "by 2. Old enchant level: 5. New enchant
                                // level: 7." A new level below the old one gives a negative step.
                                // No item name is looked up; only nItemKey is shown.
                                case 82: // Enchant
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} enchanted {2} by {3}. Old enchant level: {4}. New enchant level: {5}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          reader["nItemKey"],
                                                          Convert.ToInt32(reader["nInt2"]) - Convert.ToInt32(reader["nInt1"]),
                                                          Convert.ToInt32(reader["nInt1"]),
                                                          Convert.ToInt32(reader["nInt2"]));
                                        break;
                                    }
                                // Columns as printed: nInt2 is the amount taken, nTargetID the
                                // item id, nItemKey the key in parentheses, nInt1 the new stack
                                // amount and nBigint1 the new item key. nInt2 goes through
                                // Convert.ToInt32, so a null there throws.
                                case 87: // Take Stack
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} took {2} from {3} ({4}). New stack amount: {5}. New item key: {6}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          Convert.ToInt32(reader["nInt2"]),
                                                          ItemNames[Convert.ToInt32(reader["nTargetID"])],
                                                          reader["nItemKey"],
                                                          reader["nInt1"],
                                                          reader["nBigint1"]);
                                        break;
                                    }
                                // Unlike the other item rows, this one reads the item id from
                                // nInt1 and the remaining amount from nInt2.
                                case 89: // Use
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} used {2} ({3}). Left with: {4}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          ItemNames[Convert.ToInt32(reader["nInt1"])],
                                                          reader["nItemKey"],
                                                          reader["nInt2"]);
                                        break;
                                    }
                                // Player-to-player buy: nTargetCharNo is the other character,
                                // nInt1 the amount and nInt2 the price, and nBigint1 is printed
                                // raw as the new balance.
                                case 91: // Buy
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} bought {2} ({3}) from {4}. Amount: {5}. Price: {6}. New balance: {7}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          ItemNames[Convert.ToInt32(reader["nTargetID"])],
                                                          reader["nItemKey"],
                                                          IDs[Convert.ToInt32(reader["nTargetCharNo"])],
                                                          reader["nInt1"],
                                                          reader["nInt2"],
                                                          reader["nBigint1"]);
                                        break;
                                    }
                                // Uses the same column layout as the buy row above, with the
                                // wording reversed.
                                case 92: // Sell
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} sold {2} ({3}) to {4}. Amount: {5}. Price: {6}. New balance: {7}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          ItemNames[Convert.ToInt32(reader["nTargetID"])],
                                                          reader["nItemKey"],
                                                          IDs[Convert.ToInt32(reader["nTargetCharNo"])],
                                                          reader["nInt1"],
                                                          reader["nInt2"],
                                                          reader["nBigint1"]);
                                        break;
                                    }
                                // nInt1 is the amount moved and nBigint1 the resulting balance,
                                // both printed as stored.
                                case 94: // Deposit Penya
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} despoited {2} into storage. New balance: {3}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          reader["nInt1"],
                                                          reader["nBigint1"]);
                                        break;
                                    }
                                // Uses the same column roles as the deposit row.
                                case 95: // Withdraw Penya
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} withdrew {2} from storage. New balance: {3}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          reader["nInt1"],
                                                          reader["nBigint1"]);
                                        break;
                                    }
                                // Reads the other character's number from nInt1, the amount from
                                // nBigint1 and the value shown as the new balance from nItemKey;
                                // an nInt1 missing from IDs sends the row to the catch.
                                case 96: // Receive Penya
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} received {2} from {3}. New balance: {4}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          reader["nBigint1"],
                                                          IDs[Convert.ToInt32(reader["nInt1"])],
                                                          reader["nItemKey"]);
                                        break;
                                    }
                                // Uses the same column layout as the receive row, with nCharNo in
                                // the first name slot and nInt1 in the second.
                                case 97: // Send Penya
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} paid {2} to {3}. New balance: {4}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          reader["nBigint1"],
                                                          IDs[Convert.ToInt32(reader["nInt1"])],
                                                          reader["nItemKey"]);
                                        break;
                                    }
                                // The guild name is taken from the sMap column and nTargetID is
                                // printed in parentheses; neither is looked up.
                                case 140: // Guild Create
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} created guild {2} ({3}).",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          reader["sMap"],
                                                          reader["nTargetID"]);
                                        break;
                                    }
                                // The color is set before the check, so a row with nTargetID 0
                                // prints nothing but still changes the console color and still
                                // advances nLogNo.
                                case 510: // Picked Up
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        
                                        // If the target ID is not 0, it means we have an ID of an item.
                                        if(Convert.ToInt32(reader["nTargetID"]) != 0)
                                        {
                                            // Reached only with a nonzero item id, but ItemNames
                                            // can still throw for an id that is not in ItemInfo.
                                            Console.WriteLine("[{0}] :: {1} picked up {2} ({3}).",
                                                              Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                              IDs[Convert.ToInt32(reader["nCharNo"])],
                                                              ItemNames[Convert.ToInt32(reader["nTargetID"])],
                                                              reader["nItemKey"]);
                                        }
                                        break;
                                    }
                                // Uses the same lookups as pick-up but has no zero check, so an
                                // nTargetID of 0 goes straight to ItemNames and is reported by the
                                // catch unless 0 is an ItemInfo id.
                                case 511: // Drop
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} dropped {2} ({3}).",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          ItemNames[Convert.ToInt32(reader["nTargetID"])],
                                                          reader["nItemKey"]);
                                        break;
                                    }
                                // NPC rows need no second character lookup; the price comes from
                                // nInt3.
                                case 512: // Buy
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} bought {2} ({3}) from NPC. Price: {4}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          ItemNames[Convert.ToInt32(reader["nTargetID"])],
                                                          reader["nItemKey"],
                                                          reader["nInt3"]);
                                        break;
                                    }
                                // Has the same layout as the NPC buy row, with the price again
                                // taken from nInt3.
                                case 513: // Sell
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} sold {2} ({3}) to NPC. Price: {4}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          ItemNames[Convert.ToInt32(reader["nTargetID"])],
                                                          reader["nItemKey"],
                                                          reader["nInt3"]);
                                        break;
                                    }
                                // The names are printed in reverse column order: nTargetCharNo
                                // fills the first slot and nCharNo the second.
                                case 600: // Marriage Proposal Accepted
                                    {
                                        Console.ForegroundColor = ConsoleColor.Magenta;
                                        Console.WriteLine("[{0}] :: {1} accepeted {2} proposal.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nTargetCharNo"])],
                                                          IDs[Convert.ToInt32(reader["nCharNo"])]);
                                        break;
                                    }
                                // No character lookup happens here. The mob id is read from
                                // nTargetCharNo and looked up in MobNames, so a mob id missing
                                // from MobInfo sends the row to the catch.
                                case 910: // Mob Spawn
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} was spawned at {2}. X: {3}. Y: {4}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          MobNames[Convert.ToInt32(reader["nTargetCharNo"])],
                                                          reader["sMap"],
                                                          reader["nMapX"],
                                                          reader["nMapY"]);
                                        break;
                                    }
                                // Uses both maps: nCharNo goes through IDs and nTargetCharNo goes
                                // through MobNames.
                                case 911: // Mob Kill
                                    {
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        Console.WriteLine("[{0}] :: {1} was near {2} when it was killed at {3}. X: {4}. Y: {5}.",
                                                          Convert.ToDateTime(reader["dDate"]).ToString("MM/dd/yyyy || HH:mm"),
                                                          IDs[Convert.ToInt32(reader["nCharNo"])],
                                                          MobNames[Convert.ToInt32(reader["nTargetCharNo"])],
                                                          reader["sMap"],
                                                          reader["nMapX"],
                                                          reader["nMapY"]);
                                        break;
                                    }
                            }
                        }
                        catch (Exception Ex)
                        {
                            // Catches any failure while formatting one row, such as a missing key
                            // or a bad conversion, so one bad row does not end the pass.
                            Console.ForegroundColor = ConsoleColor.Red;
                            // The error line uses the current local time, not the row's dDate. If
                            // nLogNo cannot be read here, the new exception leaves the pass and
                            // reaches the catch in Main. Otherwise the row's log number is still
                            // folded into nLogNo below, so a row that failed to print is not tried
                            // again on the next pass.
                            Console.WriteLine("[{0}] :: Log {1} could not be shown: {2}", DateTime.Now.ToString("MM/dd/yyyy || HH:mm"), reader["nLogNo"], Ex.Message);
                        }

                        // Update log number for optimization; rows may come in any order, so the
                        // highest one read is kept.
                        nLogNo = Math.Max(nLogNo, Convert.ToInt64(reader["nLogNo"]));
                    }
                }
            }

            // Finished checking, allow another instance to start.
            IsDone = true;
        }
    }
}
