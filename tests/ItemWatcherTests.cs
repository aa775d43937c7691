using System;
using System.Threading;

using FilterItemWatcher;

using Xunit;

namespace FilterTests
{
    /// <summary>
    /// FilterItemWatcher: Program.Start is the rest of Main after the licence check up to its
    /// checking thread, reading the shipped ItemIDs.txt; Program.RunChecker is one pass of that
    /// thread.
    /// </summary>
    public class ItemWatcherTests
    {
        /// <summary>
        /// Keys start from the current ticks so they don't collide with rows from earlier runs.
        /// Interlocked keeps them unique if tests run in parallel.
        /// </summary>
        private static long LastKey = DateTime.Now.Ticks;

        private static int Character(string sID)
        {
            Suite.Sql("INSERT INTO Character..tCharacter (sID) VALUES (@sID)", "@sID", sID);
            return Convert.ToInt32(Suite.Sql("SELECT TOP 1 nCharNo FROM Character..tCharacter WHERE sID = @sID ORDER BY nCharNo DESC", "@sID", sID));
        }

        private static long Item(int nOwner, int nItemID)
        {
            long nItemKey = Interlocked.Increment(ref LastKey);
            Suite.Sql("INSERT INTO Character..tItem (nItemKey, nOwner, nItemID) VALUES (@nItemKey, @nOwner, @nItemID)", "@nItemKey", nItemKey, "@nOwner", nOwner, "@nItemID", nItemID);
            return nItemKey;
        }

        private static void Vanish(long nItemKey)
        {
            Suite.Sql("DELETE FROM Character..tItem WHERE nItemKey = @nItemKey", "@nItemKey", nItemKey);
        }

        private static ConsoleCapture Check()
        {
            ConsoleCapture Output = new ConsoleCapture();
            ConsoleCapture.Call(typeof(Program), "RunChecker");
            return Output;
        }

        private static void Start()
        {
            Program.Auth = Suite.NewAuth();
            ConsoleCapture.Call(typeof(Program), "Start");
        }

        [Fact]
        public void ReportsInRedOnceAnItemThatVanishedWithoutALog()
        {
            int Owner = Character("WatcherAlice");
            Start();
            long Key = Item(Owner, 3000);
            // This first pass records the item as present. Only after that can its disappearance
            // be noticed.
            Check().Dispose();
            Vanish(Key);

            using (ConsoleCapture Output = Check())
            {
                // The second pass, in the same capture, shows that the report is printed only
                // once.
                ConsoleCapture.Call(typeof(Program), "RunChecker");

                Assert.Single(Output.With(Key.ToString()));
                Assert.Equal(ConsoleColor.Red, Output.With(Key.ToString())[0].Item1);
                Assert.EndsWith(string.Format("WatcherAlice's item was deleted, but was never destoryed/used/dropped. nItemKey: {0}. nItemID: 3000. nCharNo: {1}.", Key, Owner), Output.With(Key.ToString())[0].Item2);
            }
        }

        [Fact]
        public void ReportsInMagentaOnceAnItemWithANonZeroOption1001()
        {
            int Owner = Character("WatcherBob");
            Start();
            long Key = Item(Owner, 3001);
            // Option type 1001 with non-zero data is what the Magenta report is about.
            Suite.Sql("INSERT INTO Character..tItemOptions (nItemKey, nOptionType, nOptionData) VALUES (@nItemKey, 1001, 5)", "@nItemKey", Key);

            using (ConsoleCapture Output = Check())
            {
                ConsoleCapture.Call(typeof(Program), "RunChecker");

                Assert.Single(Output.With(Key.ToString()));
                Assert.Equal(ConsoleColor.Magenta, Output.With(Key.ToString())[0].Item1);
                Assert.EndsWith(string.Format("WatcherBob's item has value that isn't 0, it is set to \"5\". nItemKey: {0}. nItemID: 3001. nCharNo: {1}.", Key, Owner), Output.With(Key.ToString())[0].Item2);
            }
        }

        [Fact]
        public void SaysNothingOfAVanishedItemThatWasLoggedOrWhoseOwnerIsDeleted()
        {
            int Owner = Character("WatcherCarol");
            int Deleted = Character("WatcherDave");
            // The owner is marked deleted before Start, so its item's disappearance is expected to
            // be ignored.
            Suite.Sql("UPDATE Character..tCharacter SET bDeleted = 1 WHERE nCharNo = @nCharNo", "@nCharNo", Deleted);
            Start();
            long Dropped = Item(Owner, 3002);
            long Orphan = Item(Deleted, 3002);
            Check().Dispose();
            // A tGameLog row for this key accounts for the item leaving, so no report is expected.
            Suite.Sql("INSERT INTO GameLog..tGameLog (nType, nCharNo, nItemKey) VALUES (511, @nCharNo, @nItemKey)", "@nCharNo", Owner, "@nItemKey", Dropped);
            Vanish(Dropped);
            Vanish(Orphan);

            using (ConsoleCapture Output = Check())
            {
                Assert.Empty(Output.With(Dropped.ToString()));
                Assert.Empty(Output.With(Orphan.ToString()));
            }
        }
    }
}
