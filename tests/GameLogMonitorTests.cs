using System;

using FilterGameLogMonitor;

using Xunit;

namespace FilterTests
{
    /// <summary>
    /// FilterGameLogMonitor: Program.Start is the rest of Main after the licence check up to
    /// its polling thread; Program.Run is one poll of that thread.
    /// </summary>
    public class GameLogMonitorTests
    {
        /// <summary>
        /// The newest nCharNo is taken because the same sID may already be in the table from
        /// earlier runs.
        /// </summary>
        private static int Character(string sID)
        {
            Suite.Sql("INSERT INTO Character..tCharacter (sID) VALUES (@sID)", "@sID", sID);
            return Convert.ToInt32(Suite.Sql("SELECT TOP 1 nCharNo FROM Character..tCharacter WHERE sID = @sID ORDER BY nCharNo DESC", "@sID", sID));
        }

        private static void Log(int nType, int nCharNo, int nTargetCharNo, int nTargetID, int nInt1)
        {
            // The fixed dDate gives every printed line the same time prefix, and nItemKey 77 is
            // the item named in the trade line.
            Suite.Sql("INSERT INTO GameLog..tGameLog (nType, nCharNo, nTargetCharNo, nTargetID, nItemKey, nInt1, sMap, dDate) VALUES (@nType, @nCharNo, @nTargetCharNo, @nTargetID, 77, @nInt1, 'Rou', '2018-01-02 13:14:15')", "@nType", nType, "@nCharNo", nCharNo, "@nTargetCharNo", nTargetCharNo, "@nTargetID", nTargetID, "@nInt1", nInt1);
        }

        private static void Start()
        {
            Program.Auth = Suite.NewAuth();
            ConsoleCapture.Call(typeof(Program), "Start");
        }

        [Fact]
        public void PrintsNewLogRowsWithCharacterItemMobAndSkillNames()
        {
            int Alice = Character("MonitorAlice");
            int Bob = Character("MonitorBob");
            // This row is written before Start, so Start treats it as already seen and Run must
            // not print it.
            Log(11, Alice, 0, 0, 0);
            Start();
            Log(10, Alice, 0, 0, 0);
            Log(74, Alice, Bob, 250, 1);
            Log(50, Alice, 0, 0, 5001);
            Log(911, Alice, 2, 0, 0);

            using (ConsoleCapture Output = new ConsoleCapture())
            {
                ConsoleCapture.Call(typeof(Program), "Run");

                Assert.Empty(Output.With("MonitorAlice Logged out."));
                Assert.Equal(Tuple.Create(ConsoleColor.Green, "[01/02/2018 || 13:14] :: MonitorAlice Logged in."), Output.With("Logged in")[0]);
                Assert.Equal("[01/02/2018 || 13:14] :: MonitorAlice traded Short Sword (77) to MonitorBob. Amount: 1.", Output.With("traded")[0].Item2);
                Assert.Equal("[01/02/2018 || 13:14] :: MonitorAlice learned skill Fire Bolt.", Output.With("learned")[0].Item2);
                Assert.Equal("[01/02/2018 || 13:14] :: MonitorAlice was near Goblin when it was killed at Rou. X: 0. Y: 0.", Output.With("killed")[0].Item2);
            }
        }

        [Fact]
        public void SkipsARowWhoseNameIsUnknownAndGoesOn()
        {
            int Carol = Character("MonitorCarol");
            Start();
            // No name is known for this row, and Run has to skip it without stopping at it, so the
            // login after it is still printed.
            Log(89, Carol, 0, 0, 9);
            Log(10, Carol, 0, 0, 0);

            using (ConsoleCapture Output = new ConsoleCapture())
            {
                ConsoleCapture.Call(typeof(Program), "Run");
                // The second Run must not print anything again; Assert.Single checks this.
                ConsoleCapture.Call(typeof(Program), "Run");

                Assert.Empty(Output.With("used"));
                Assert.Single(Output.With("MonitorCarol Logged in."));
            }
        }
    }
}
