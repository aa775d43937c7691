/*
 * Runs a recurring cleanup of the database named by the "CharacterDB" config value on a background
 * thread that wakes every Interval seconds. Each pass goes through four stages in fixed order.
 * First it removes tItemMobList rows and then tItemOptions rows whose nItemKey has no tItem row.
 * Next it removes guilds that have no tGuildMember rows, along with their academy rows, and last
 * it removes characters that pass the deletion test, along with their dependent rows. One command
 * streams each outer SELECT while a second runs the per-row checks and deletes, and row totals are
 * printed after each stage.
 */
using System;
using System.Data.SqlClient;
using System.Threading;

namespace FilterTimers.Timers
{
    /// <summary>
    /// Creating an instance starts its worker thread; the constructor is the only member reachable
    /// from outside.
    /// </summary>
    internal class DBCheckerTimer
    {
        /// <summary>
        /// Seconds between passes; the loop sleeps Interval * 1000 milliseconds, so 60 gives 60000
        /// ms.
        /// </summary>
        private Int32 Interval;
        /// <summary>
        /// True while no pass is running; Run clears it on entry and sets it again on exit, and the
        /// loop only starts a pass when it is true.
        /// </summary>
        private Boolean IsDone = true;
        /// <summary>
        /// Starts the worker at once, but the first pass only runs after one full interval, since
        /// the loop sleeps before each check.
        /// </summary>
        public DBCheckerTimer(Int32 I)
        {
            Interval = I;
            Thread T = new Thread(() =>
            {
                // The loop has no exit, so the thread lives until the process ends.
                while (true)
                {
                    Thread.Sleep((Interval * 1000));
                    if (IsDone)
                    {
                        Run();
                    }
                }
            });
            // Marked as background so this endless thread does not keep the process alive at
            // shutdown.
            T.IsBackground = true;
            T.Start();
        }

        private void Run()
        {
            IsDone = false;
            try
            {
                // Both commands come from the one shared connection, and Command2 executes while a
                // reader on Command is still open, which needs that connection to allow multiple
                // active result sets.
                using (SqlCommand Command = Program.SQL.Connection.CreateCommand())
                using (SqlCommand Command2 = Program.SQL.Connection.CreateCommand())
                {
                    // "{0}..table" names the table in the configured database under its default
                    // schema.
                    Command.CommandText = String.Format("SELECT nItemKey FROM {0}..tItemMobList", Program.Auth.ConfigValues["CharacterDB"]);
                    using (SqlDataReader Reader = Command.ExecuteReader())
                    {
                        Int32 Count = 0;
                        while (Reader.Read())
                        {
                            Command2.CommandText = String.Format("SELECT COUNT(*) FROM {0}..tItem WHERE nItemKey = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nItemKey"]);
                            // COUNT(*) is converted to Byte, so more than 255 tItem rows with one
                            // key throw OverflowException, which ends the whole pass through the
                            // catch below.
                            Byte _Count = Convert.ToByte(Command2.ExecuteScalar());
                            if (_Count == 0)
                            {
                                Command2.CommandText = String.Format("DELETE FROM {0}..tItemMobList WHERE nItemKey = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nItemKey"]);
                                // Count sums rows actually removed, not keys: a key listed twice
                                // in tItemMobList gives 2 from the first DELETE and 0 from the
                                // second, for a total of 2.
                                Count += Command2.ExecuteNonQuery();
                            }
                        }
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tItemMobLists.", Count);
                    }
                    // DISTINCT means each orphaned key is checked and deleted once, however many
                    // option rows it has; Count still totals the deleted rows.
                    Command.CommandText = String.Format("SELECT DISTINCT nItemKey FROM {0}..tItemOptions", Program.Auth.ConfigValues["CharacterDB"]);
                    using (SqlDataReader Reader = Command.ExecuteReader())
                    {
                        Int32 Count = 0;
                        while (Reader.Read())
                        {
                            Command2.CommandText = String.Format("SELECT COUNT(*) FROM {0}..tItem WHERE nItemKey = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nItemKey"]);
                            Byte _Count = Convert.ToByte(Command2.ExecuteScalar());
                            if (_Count == 0)
                            {
                                Command2.CommandText = String.Format("DELETE FROM {0}..tItemOptions WHERE nItemKey = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nItemKey"]);
                                Count += Command2.ExecuteNonQuery();
                            }
                        }
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tItemOptions.", Count);
                    }
                    // A guild counts as orphaned when no tGuildMember row has its nNo; its rows in
                    // the guild and academy tables are removed with it.
                    Command.CommandText = String.Format("SELECT nNo FROM {0}..tGuild", Program.Auth.ConfigValues["CharacterDB"]);
                    using (SqlDataReader Reader = Command.ExecuteReader())
                    {
                        Int32 Count = 0;
                        while (Reader.Read())
                        {
                            Command2.CommandText = String.Format("SELECT COUNT(*) FROM {0}..tGuildMember WHERE nNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nNo"]);
                            Int32 _Count = Convert.ToInt32(Command2.ExecuteScalar());
                            if (_Count == 0)
                            {
                                Command2.CommandText = String.Format("DELETE FROM {0}..tGuild WHERE nNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nNo"]);
                                Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tGuildAcademy WHERE nNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nNo"]);
                                Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tGuildAcademyMember WHERE nNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nNo"]);
                                Command2.ExecuteNonQuery();
                                // The ranking table refers to the guild through nGuildNo rather
                                // than nNo.
                                Command2.CommandText = String.Format("DELETE FROM {0}..tGuildAcademyRanking WHERE nGuildNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nNo"]);
                                Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tGuildMember WHERE nNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nNo"]);
                                Command2.ExecuteNonQuery();
                                // This stage counts guilds removed, one per guild, not rows
                                // deleted across the five tables.
                                Count += 1;
                            }
                        }
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} Guilds.", Count);
                    }
                    // Every tCharacter row is read and tested in memory, so the whole table is
                    // scanned on each pass.
                    Command.CommandText = String.Format("SELECT nCharNo, sID, dCreateDate, dDeletedDate FROM {0}..tCharacter", Program.Auth.ConfigValues["CharacterDB"]);
                    using (SqlDataReader Reader = Command.ExecuteReader())
                    {
                        Int32 Count1 = 0;
                        Int32 Count2 = 0;
                        Int32 Count3 = 0;
                        Int32 Count4 = 0;
                        Int32 Count5 = 0;
                        Int32 Count6 = 0;
                        Int32 Count7 = 0;
                        Int32 Count8 = 0;
                        Int32 Count9 = 0;
                        Int32 Count10 = 0;
                        Int32 Count11 = 0;
                        Int32 Count12 = 0;
                        Int32 Count13 = 0;
                        Int32 Count14 = 0;
                        Int32 Count15 = 0;
                        Int32 Count16 = 0;
                        while (Reader.Read())
                        {
                            // Convert.ToDateTime throws on a NULL date column, which ends the pass
                            // through the catch.
                            DateTime CreateCharDate = Convert.ToDateTime(Reader["dCreateDate"]);
                            DateTime DeletedCharDate = Convert.ToDateTime(Reader["dDeletedDate"]);
                            // A character is purged only if all three hold: its deleted date
                            // differs from its create date, that date is more than seven days
                            // before the local current time, and its sID contains "~". With now on
                            // the 20th, a deletion on the 10th qualifies and one on the 15th does
                            // not.
                            if (CreateCharDate != DeletedCharDate && DeletedCharDate < DateTime.Now.AddDays(-7) && Convert.ToString(Reader["sID"]).Contains("~"))
                            {
                                // Dependent rows go first and the tCharacter row last, so if any
                                // delete throws, the character still matches on the next pass and
                                // is tried again.
                                Command2.CommandText = String.Format("DELETE FROM {0}..tCharacterChargedBuffer WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count1 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tCharacterOptions WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count2 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tCharacterShape WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count3 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tCharacterSingleOption WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count4 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tCharacterState WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count5 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tCharacterTitle WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count6 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tChatBlock WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count7 += Command2.ExecuteNonQuery();
                                // Friend links are removed in both directions and both results add
                                // into Count8, as the two marriage deletes do into Count13 further
                                // down.
                                Command2.CommandText = String.Format("DELETE FROM {0}..tFriend WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count8 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tFriend WHERE nFriendCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count8 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tGuildMember WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count9 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tHolyPromise WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count10 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tHolyPromiseReward WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count11 += Command2.ExecuteNonQuery();
                                // Only this owner's items whose nStorageType is neither 0 nor 6
                                // are deleted; items with either of those two storage types stay.
                                Command2.CommandText = String.Format("DELETE FROM {0}..tItem WHERE nStorageType != '0' AND nStorageType != '6' AND nOwner = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count12 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tMarriage WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count13 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tMarriage WHERE nPartnerCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count13 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tQuest WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count14 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tSkill WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count15 += Command2.ExecuteNonQuery();
                                Command2.CommandText = String.Format("DELETE FROM {0}..tCharacter WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["CharacterDB"], Reader["nCharNo"]);
                                Count16 += Command2.ExecuteNonQuery();
                            }
                        }
                        // These totals are rows deleted per table across all purged characters,
                        // printed once after the whole scan.
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tCharacterChargedBuffers.", Count1);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tCharacterOptions.", Count2);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tCharacterShapes.", Count3);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tCharacterSingleOptions.", Count4);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tCharacterStates.", Count5);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tCharacterTitles.", Count6);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tChatBlocks.", Count7);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tFriends.", Count8);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tGuildMembrs.", Count9);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tHolyPromises.", Count10);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tHolyPromiseRewards.", Count11);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tItems.", Count12);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tMarriages.", Count13);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tQuests.", Count14);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tSKills.", Count15);
                        Program.SendConsoleText(ConsoleColor.Green, "Cleaned up {0} tCharacters.", Count16);
                    }
                }
            }
            catch (Exception ex)
            {
                // No transaction wraps the pass, so deletes already run before the exception stay
                // in place.
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Database checker\n{0}", ex.ToString());
            }
            // Reset outside the try so that a failed pass does not block every later one.
            IsDone = true;
        }
    }
}
