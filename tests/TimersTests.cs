using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;

using FilterAPI;
using FilterAPI.CustomCurrency;
using FilterAPI.Networking;
using FilterTimers;
using FilterTimers.LocalHandlers;
using FilterTimers.LocalNetworking;
using FilterTimers.Timers;

using Xunit;

namespace FilterTests
{
    /// <summary>
    /// FilterTimers behind the licence check: Service.Init's lines after "new Authentication()" (without
    /// the looping threads), then one timer's Run at a time. What a timer sends is read by a second
    /// client of the central stand-in, up to a marker packet sent after the run.
    /// </summary>
    public class TimersTests
    {
        /// <summary>
        /// A second client of the central server. On connecting it names itself with 2/1, which
        /// central prints as "TimersTests connected", and it keeps each body it receives, in order.
        /// </summary>
        private class Receiver : Client
        {
            public BlockingCollection<byte[]> Bodies = new BlockingCollection<byte[]>();

            public Receiver(int Port) : base(IPAddress.Loopback, Port, false) { }

            public override void Connected()
            {
                using (Packet Name = new Packet(2, 1))
                {
                    Name.PacketWriter.Write("TimersTests");
                    byte[] Framed;
                    Name.ToArray(out Framed);
                    Send(Framed);
                }
            }

            public override void Received(byte[] Buffer) { Bodies.Add(Buffer); }
            public override void Disconnected() { }
        }

        /// <summary>
        /// Static, so the setup in Start runs once for all tests of the class; later calls only
        /// drain what is left.
        /// </summary>
        private static Receiver Peer;
        private static int ScreenStart;

        private static void Start()
        {
            if (Peer == null)
            {
                Program.Auth = Suite.NewAuth();
                Program.SQL = new Database(Program.Auth);
                Program.Currencies = new CurrencyLoader(Program.Auth);
                Program.LocalHandlers = new LocalHandlerLoader();
                Program.LocalClient = new LocalClient();
                Program.LoadSHNs();
                Peer = new Receiver(Suite.CentralPort);
                // Both connections must be up before any run, or what a run sends could go out
                // before the receiver is listening.
                Assert.True(Suite.WaitFor(() => Screen().Contains("[Central] FilterTimers connected") && Screen().Contains("[Central] TimersTests connected")));
            }
            byte[] Body;
            // Bodies left by an earlier test would otherwise be read as this run's.
            while (Peer.Bodies.TryTake(out Body)) { }
            // From here on, Screen() shows only what central printed since this Start.
            ScreenStart = Suite.CentralServer.Screen.Count;
        }

        private static List<string> Screen()
        {
            return Suite.CentralServer.Screen.Skip(ScreenStart).ToList();
        }

        private static int Character(string sID, bool Online, byte Class = 1, byte Level = 1, int UserNo = 0)
        {
            Suite.Sql("INSERT INTO Character..tCharacter (sID, nClass, nLevel, nUserNo) VALUES (@sID, @nClass, @nLevel, @nUserNo)", "@sID", sID, "@nClass", Class, "@nLevel", Level, "@nUserNo", UserNo);
            if (Online)
                Suite.Sql("INSERT INTO Filter..tLoggedInChars (sID) VALUES (@sID)", "@sID", sID);
            return Program.SQL.GetnCharNoFromsID(sID);
        }

        private static long Storage(string sID)
        {
            return Convert.ToInt64(Suite.Sql("SELECT nStorageMoney FROM Character..tCharacter WHERE sID = @sID", "@sID", sID));
        }

        private static object Timer(Type Type, params object[] Fields)
        {
            // No constructor runs, so every field not named in Fields keeps its default value.
            object Made = FormatterServices.GetUninitializedObject(Type);
            // Fields are name and value pairs, e.g. ("Duration", 7) sets the private field
            // Duration to 7. An odd count reads past the end.
            for (int I = 0; I < Fields.Length; I += 2)
                Type.GetField((string)Fields[I], BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Made, Fields[I + 1]);
            return Made;
        }

        /// <summary>
        /// Runs one tick of the timer and gives the packets it sent to central, in order.
        /// </summary>
        private static List<Packet> Run(object Made)
        {
            Made.GetType().GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Made, null);
            // The marker goes out on the same client after the run, so whatever arrives before it
            // is what this tick sent.
            using (Packet Marker = new Packet(63, 63))
                Program.LocalClient.SendPacket(Marker);
            List<Packet> Sent = new List<Packet>();
            byte[] Body;
            // Each wait lasts up to 5 seconds. If the marker never comes back, the test fails with
            // TimeoutException.
            while (Peer.Bodies.TryTake(out Body, 5000))
            {
                Packet Read = new Packet(Body);
                Read.SetHeaderAndType();
                if (Read.Header == 63 && Read.Type == 63)
                    return Sent;
                Sent.Add(Read);
            }
            throw new TimeoutException("no marker from central");
        }

        private static string Config(string Key)
        {
            return Program.Auth.ConfigValues[Key];
        }

        /// <summary>
        /// The fields of a 5/11 abstate packet as the timers write them: index, milliseconds, strength, sID.
        /// </summary>
        private static string Abstate(Packet Read)
        {
            // C# evaluates arguments left to right, so the reads follow the packet's field order.
            return string.Format("{0} {1} {2} {3}", Read.PacketReader.ReadString(), Read.PacketReader.ReadInt32(), Read.PacketReader.ReadByte(), Read.PacketReader.ReadString());
        }

        private static string Chat(Packet Read)
        {
            // Type 9 is addressed to one character and starts with its sID. Type 8 has none, so
            // that field is empty, e.g. "TmCoins|0|Server|..." against "|1||...".
            return string.Join("|", Read.Type == 9 ? Read.PacketReader.ReadString() : "", Read.PacketReader.ReadByte(), Read.PacketReader.ReadString(), Read.PacketReader.ReadString());
        }

        [Fact]
        public void LoadSHNsListsClassSkillBooksWithoutTheAntiAutoOnesAndAMultiClassBookUnderBothClasses()
        {
            Start();
            // Each entry prints as its first and second value, e.g. "5:5001".
            Func<Dictionary<byte, List<object[]>>, byte, string> List = (Lists, Class) => string.Join(" ", Lists[Class].Select(Entry => Entry[0] + ":" + Entry[1]));

            Assert.Equal("5:5001", List(Program.ClassSkills, 1));
            Assert.Equal("1:6002", List(Program.ClassPassives, 1));
            // IronSkin01's book is for classes 4 and 5 and comes before any book of class 5.
            Assert.Equal("10:6001", List(Program.ClassPassives, 4));
            Assert.Equal("10:6001", List(Program.ClassPassives, 5));
        }

        [Fact]
        public void MoneyTimerPaysEveryOnlineCharacterThenAnnouncesOnce()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            Character("TmMoneyOn", true);
            Character("TmMoneyOff", false);

            List<Packet> Sent = Run(Timer(typeof(MoneyTimer), "MoneyToGive", Convert.ToInt64(Config("TimersMT1A")), "Message", Config("TimersMT1M")));

            Assert.Equal(10000, Storage("TmMoneyOn"));
            Assert.Equal(0, Storage("TmMoneyOff"));
            Assert.Equal(new[] { "|0|Server|" + Config("TimersMT1M") }, Sent.Where(Relayed => Relayed.Header == 4 && Relayed.Type == 8).Select(Chat));
        }

        [Fact]
        public void TaxLotterySplitsThePotAmongItsPicksDropsTheRemainderAndWipesThePot()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            Suite.Sql("DELETE FROM Filter..tTaxLottery");
            Suite.Sql("INSERT INTO Filter..tTaxLottery (nAmount) VALUES (600)");
            Suite.Sql("INSERT INTO Filter..tTaxLottery (nAmount) VALUES (400)");
            Character("TmTaxA", true);
            Character("TmTaxB", true);

            List<Packet> Sent = Run(Timer(typeof(TaxLotteryTimer), "MessageP", "You have won WIN_AMOUNT, from the tax lottery!", "MessageA", "\"CHARACTER_NAME\" who is IS_ONLINE has won WIN_AMOUNT.", "WinningPlayerMaximum", 3));

            // The pot is 600 + 400 = 1000. Split over 3 picks, each gets 1000 / 3 = 333, and the 1
            // left over is paid to no one, so the two characters hold 999 between them.
            Assert.Equal(999, Storage("TmTaxA") + Storage("TmTaxB"));
            Assert.Equal(0L, Program.SQL.GettTaxLottery());
            // Picks are drawn from the two online characters, so one of them may be told twice.
            List<string> Told = Sent.Where(Relayed => Relayed.Header == 4 && Relayed.Type == 9).Select(Chat).ToList();
            Assert.Equal(3, Told.Count);
            Assert.All(Told, Line => Assert.Matches("^TmTax[AB]\\|0\\|Server\\|You have won 333 Copper, from the tax lottery!$", Line));
            Assert.All(Sent.Where(Relayed => Relayed.Header == 4 && Relayed.Type == 8).Select(Chat), Line => Assert.Matches("^\\|1\\|\\|\"TmTax[AB]\" who is Online has won 333 Copper.$", Line));
        }

        [Fact]
        public void RebirthAbstatesGoToOnlineCharactersByTheirRebirthCount()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            Suite.Sql("DELETE FROM Filter..tRebirth");
            // TmReTwice has two tRebirth rows and TmReOnce has one. TmReOff has a row but is
            // offline and gets nothing.
            int Twice = Character("TmReTwice", true);
            foreach (int nCharNo in new[] { Character("TmReOnce", true), Twice, Twice, Character("TmReOff", false) })
                Suite.Sql("INSERT INTO Filter..tRebirth (nCharNo) VALUES (@nCharNo)", "@nCharNo", nCharNo);

            List<Packet> Sent = Run(Timer(typeof(RebirthAbstateTimer), "Duration", Convert.ToInt32(Config("TimersREATD"))));

            // Sorted, because the order the characters are sent in is not fixed.
            Assert.Equal(new[] { "StaPowerUp 600000 1 TmReOnce", "StaSpeedUp 600000 2 TmReTwice" }, Sent.Where(Relayed => Relayed.Header == 5 && Relayed.Type == 11).Select(Abstate).OrderBy(Text => Text));
        }

        [Fact]
        public void RebirthMoneyGoesToOnlineCharactersOfExactlyItsRebirthLevel()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            Suite.Sql("DELETE FROM Filter..tRebirth");
            int Once = Character("TmReMoney1", true);
            int Twice = Character("TmReMoney2", true);
            foreach (int nCharNo in new[] { Once, Twice, Twice })
                Suite.Sql("INSERT INTO Filter..tRebirth (nCharNo) VALUES (@nCharNo)", "@nCharNo", nCharNo);
            // The first MONEY row is taken. Its column 0 is used as the rebirth level and column 3
            // as the amount.
            DataRow Row = Program.Rebirth.Table.Rows.Cast<DataRow>().First(Reward => Convert.ToString(Reward[2]) == "MONEY");

            List<Packet> Sent = Run(Timer(typeof(RebirthMoneyTimer), "MoneyToGive", Convert.ToInt64(Row[3]), "Message", "Rebirth money", "RebirthLevel", Convert.ToByte(Row[0])));

            Assert.Equal(50000, Storage("TmReMoney1"));
            // TmReMoney2 has two rows, one more than the level paid here, and gets nothing.
            Assert.Equal(0, Storage("TmReMoney2"));
            Assert.Equal(new[] { "TmReMoney1|0|Server|Rebirth money" }, Sent.Where(Relayed => Relayed.Header == 4 && Relayed.Type == 9).Select(Chat));
        }

        [Fact]
        public void LevelUpSkillsSendsQueuedSkillsAndTheClassSkillsItLacksThenEmptiesTheQueue()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            int nCharNo = Character("TmSkills", true, 1, 5);
            Suite.Sql("INSERT INTO Character..tSkill (nCharNo, nSkillID) VALUES (@nCharNo, 5001)", "@nCharNo", nCharNo);
            Suite.Sql("INSERT INTO Filter..tSkillLearner (nCharNo, nSkillID) VALUES (@nCharNo, 5002)", "@nCharNo", nCharNo);

            List<Packet> Sent = Run(Timer(typeof(LevelUpSkillsTimer)));

            // 5002 was queued, and 6002 is the class 1 passive the character lacks. 5001 is
            // already in tSkill and is not sent again.
            Assert.Equal(new[] { "5 15 TmSkills 5002", "5 16 TmSkills 6002" }, Sent.Where(Relayed => Relayed.Header == 5).Select(Relayed => string.Format("{0} {1} {2} {3}", Relayed.Header, Relayed.Type, Relayed.PacketReader.ReadString(), Relayed.PacketReader.ReadInt32())));
            Assert.Equal(0, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tSkillLearner WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Contains("[Timers] Added skills for TmSkills", Screen());
        }

        [Fact]
        public void PermanentAbstatesGoToOnlineCharactersOnly()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            Suite.Sql("DELETE FROM Filter..tPermanentAbstates");
            foreach (int nCharNo in new[] { Character("TmPermOn", true), Character("TmPermOff", false) })
                Suite.Sql("INSERT INTO Filter..tPermanentAbstates (nCharNo, sIndex, nEffect) VALUES (@nCharNo, 'StaSpeedUp', 3)", "@nCharNo", nCharNo);

            List<Packet> Sent = Run(Timer(typeof(PermanentAbstateTimer), "Duration", Convert.ToInt32(Config("TimersPATD"))));

            Assert.Equal(new[] { "StaSpeedUp 600000 3 TmPermOn" }, Sent.Where(Relayed => Relayed.Header == 5 && Relayed.Type == 11).Select(Abstate));
        }

        [Fact]
        public void PartyAbstatesGoToEveryMemberByPartySize()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tParties");
            foreach (string sID in new[] { "TmPartyA", "TmPartyB" })
                Suite.Sql("INSERT INTO Filter..tParties (nCharNo, sID, sPartyID) VALUES (@nCharNo, @sID, 'TmParty')", "@nCharNo", Character(sID, false), "@sID", sID);

            // Duration is in seconds: 7 goes out as 7000 milliseconds. Neither member is in
            // tLoggedInChars, yet both get the abstate.
            List<Packet> Sent = Run(Timer(typeof(PartyAbstateTimer), "Duration", 7));

            Assert.Equal(new[] { "StaSpeedUp 7000 1 TmPartyA", "StaSpeedUp 7000 1 TmPartyB" }, Sent.Where(Relayed => Relayed.Header == 5 && Relayed.Type == 11).Select(Abstate));
        }

        [Theory]
        [InlineData(156, false, "156 155 156")]
        [InlineData(254, true, "254 255 254")]
        public void DayNightTurnsAt155And255(byte Colour, bool Brightening, string Colours)
        {
            Start();
            // At 156 and dimming, the colour goes 155, turns, then 156. At 254 and brightening, it
            // goes 255, turns, then 254. The same object runs three times, so its colour carries
            // over between runs.
            object DayNight = Timer(typeof(DayNightTimer), "R", Colour, "G", Colour, "B", Colour, "Brightening", Brightening);

            List<Packet> Sent = Run(DayNight).Concat(Run(DayNight)).Concat(Run(DayNight)).Where(Relayed => Relayed.Header == 5 && Relayed.Type == 17).ToList();

            // Distinct().Single() requires R, G and B to be equal in each packet.
            Assert.Equal(Colours, string.Join(" ", Sent.Select(Relayed => Relayed.PacketReader.ReadBytes(3).Distinct().Single())));
        }

        [Fact]
        public void MallCoinWinsAreAddedToTheAccountsCurrencyAndTheWinnerIsTold()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            // The coins are booked in tMallCoins under this user number.
            Character("TmCoins", true, 1, 1, 900300);

            List<Packet> Sent = Run(Timer(typeof(MallCoinTimer), "MessageP", "You have won WIN_AMOUNT mall coins!", "MessageA", "\"CHARACTER_NAME\" who is IS_ONLINE has won WIN_AMOUNT mall coins.", "CoinWinAmount", Convert.ToInt32(Config("TimersMCT1CWA")), "WinningPlayerMaximum", Convert.ToInt32(Config("TimersMCT1WPM"))));

            // Two wins of 5 each, as the two messages below show.
            Assert.Equal(10, Convert.ToInt32(Suite.Sql("SELECT nAmount FROM Filter..tMallCoins WHERE nUserNo = 900300")));
            Assert.Equal(new[] { "TmCoins|0|Server|You have won 5 mall coins!", "TmCoins|0|Server|You have won 5 mall coins!" }, Sent.Where(Relayed => Relayed.Header == 4 && Relayed.Type == 9).Select(Chat));
            Assert.Equal(2, Sent.Count(Relayed => Relayed.Header == 4 && Relayed.Type == 8 && Chat(Relayed) == "|1||\"TmCoins\" who is Online has won 5 mall coins."));
        }

        [Fact]
        public void DatabaseBackupWritesANewFolderAndRemovesThoseOlderThanTheNewestKept()
        {
            Start();
            string Backups = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database Backups");
            if (Directory.Exists(Backups))
                Directory.Delete(Backups, true);
            // Old1 to Old6 are dated 9 down to 4 days back. The run removes only Old1, the oldest,
            // and keeps the other five next to the new folder.
            for (int I = 1; I <= 6; I++)
                Directory.SetCreationTime(Directory.CreateDirectory(Path.Combine(Backups, "Old" + I)).FullName, DateTime.Now.AddDays(I - 10));

            Run(Timer(typeof(DBBackupTimer)));

            Assert.Equal(new[] { "Old2", "Old3", "Old4", "Old5", "Old6" }, Directory.GetDirectories(Backups, "Old*").Select(Path.GetFileName).OrderBy(Text => Text));
            string Made = Directory.GetDirectories(Backups).Single(Folder => !Path.GetFileName(Folder).StartsWith("Old"));
            Assert.True(File.Exists(Path.Combine(Made, "Filter.bak")));
            Assert.Contains("[Timers] Backed up database Filter.", Screen());
        }

        [Fact]
        public void DatabaseCheckerPurgesOrphanedRowsEmptyGuildsAndCharactersDeletedOverAWeekAgo()
        {
            Start();
            int Gone = Character("Tm~Gone", false);
            int Recent = Character("Tm~Recent", false);
            // Eight days back is over a week, so that character is purged; three days back is
            // kept.
            Suite.Sql("UPDATE Character..tCharacter SET dDeletedDate = @dDate WHERE nCharNo = @nCharNo", "@dDate", DateTime.Now.AddDays(-8), "@nCharNo", Gone);
            Suite.Sql("UPDATE Character..tCharacter SET dDeletedDate = @dDate WHERE nCharNo = @nCharNo", "@dDate", DateTime.Now.AddDays(-3), "@nCharNo", Recent);
            Suite.Sql("INSERT INTO Character..tSkill (nCharNo, nSkillID) VALUES (@nCharNo, 5001)", "@nCharNo", Gone);
            Suite.Sql("INSERT INTO Character..tItem (nItemKey, nOwner, nStorageType, nItemID) VALUES (910001, @nCharNo, 0, 250)", "@nCharNo", Gone);
            Suite.Sql("INSERT INTO Character..tItem (nItemKey, nOwner, nStorageType, nItemID) VALUES (910002, @nCharNo, 1, 250)", "@nCharNo", Gone);
            Suite.Sql("INSERT INTO Character..tItemMobList (nItemKey) VALUES (910001)");
            Suite.Sql("INSERT INTO Character..tItemMobList (nItemKey) VALUES (910003)");
            Suite.Sql("INSERT INTO Character..tItemOptions (nItemKey, nOptionType, nOptionData) VALUES (910003, 1, 1)");
            Suite.Sql("INSERT INTO Character..tGuild (sName) VALUES ('TmEmptyGuild')");

            Run(Timer(typeof(DBCheckerTimer)));

            Assert.Equal("Tm~Recent", Program.SQL.GetsIDFromnCharNo(Recent));
            Assert.Equal("", Program.SQL.GetsIDFromnCharNo(Gone));
            Assert.Equal(0, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Character..tSkill WHERE nCharNo = @nCharNo", "@nCharNo", Gone)));
            // Of the two items, only 910001 (storage type 0) should be left. The sum would be
            // 1820003 if both stayed.
            Assert.Equal(910001, Convert.ToInt32(Suite.Sql("SELECT SUM(nItemKey) FROM Character..tItem WHERE nOwner = @nCharNo", "@nCharNo", Gone)));
            // 910001 still has its item, so it keeps its mob-list row. 910003 has no item, so it
            // loses both that row and its options.
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Character..tItemMobList WHERE nItemKey IN (910001, 910003)")));
            Assert.Equal(0, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Character..tItemOptions WHERE nItemKey = 910003")));
            Assert.Equal(0, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Character..tGuild WHERE sName = 'TmEmptyGuild'")));
            Assert.Contains("[Timers] Cleaned up 1 tCharacters.", Screen());
        }

        [Fact]
        public void DupeDetectorRecordsQuestRepeatsAndNonTradeableTradesOnce()
        {
            Start();
            Suite.Sql("DELETE FROM GameLog..tGameLog WHERE nType = 62 OR nType = 74");
            Suite.Sql("DELETE FROM Filter..tDupeDetection");
            // 920001 logs the same quest twice and is recorded; 920002 logs it once and is not.
            Suite.Sql("INSERT INTO GameLog..tGameLog (nType, nCharNo, nInt1, nInt2) VALUES (62, 920001, 100, 2)");
            Suite.Sql("INSERT INTO GameLog..tGameLog (nType, nCharNo, nInt1, nInt2) VALUES (62, 920001, 100, 2)");
            Suite.Sql("INSERT INTO GameLog..tGameLog (nType, nCharNo, nInt1, nInt2) VALUES (62, 920002, 100, 2)");
            // Of these three trades, only the one of item 3002 is recorded.
            Suite.Sql("INSERT INTO GameLog..tGameLog (nType, nCharNo, nTargetID) VALUES (74, 920003, 9999)");
            Suite.Sql("INSERT INTO GameLog..tGameLog (nType, nCharNo, nTargetID) VALUES (74, 920003, 3002)");
            Suite.Sql("INSERT INTO GameLog..tGameLog (nType, nCharNo, nTargetID) VALUES (74, 920003, 250)");
            object Duper = Timer(typeof(DBDupeCheckerTimer));

            Run(Duper);
            // A second pass over the same log rows adds nothing: there are still two rows and one
            // console line.
            Run(Duper);

            Assert.Equal(2, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tDupeDetection")));
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tDupeDetection WHERE nCharNo = 920001 AND sReason = 'QUEST'")));
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tDupeDetection WHERE nCharNo = 920003 AND sReason = 'TRADED NON TRADEABLE ITEM (3002)'")));
            Assert.Single(Screen(), Line => Line.StartsWith("[Timers] Trade duper detected"));
        }

        [Fact]
        public void ItemAbstatesGoToOnlineCharactersForTheirStorageType8Items()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            int nCharNo = Character("TmGear", true);
            foreach (int ItemID in new[] { 250, 3002, 1001 })
                Suite.Sql("INSERT INTO Character..tItem (nItemKey, nOwner, nStorageType, nStorage, nItemID) VALUES (@nItemKey, @nCharNo, 8, @nStorage, @nItemID)", "@nItemKey", 930000 + ItemID, "@nCharNo", nCharNo, "@nStorage", ItemID % 7, "@nItemID", ItemID);

            List<Packet> Sent = Run(Timer(typeof(ItemAbstateTimer), "Duration", Convert.ToInt32(Config("TimersIATD"))));

            // The set's base 5 comes with its first item, and the second adds its own 2.
            Assert.Equal(new[] { "StaPowerUp 600000 7 TmGear", "StaSpeedUp 600000 3 TmGear" }, Sent.Where(Relayed => Relayed.Header == 5 && Relayed.Type == 11).Select(Abstate).OrderBy(Text => Text));

            // Two items that each grant Speed Up alone: the stronger is given, and the pass goes on.
            DataRow Second = Program.ItemAbstates.Table.Rows.Add(3000, "-", 10, 4);
            nCharNo = Character("TmGear2", true);
            foreach (int ItemID in new[] { 250, 3000 })
                Suite.Sql("INSERT INTO Character..tItem (nItemKey, nOwner, nStorageType, nStorage, nItemID) VALUES (@nItemKey, @nCharNo, 8, @nStorage, @nItemID)", "@nItemKey", 931000 + ItemID, "@nCharNo", nCharNo, "@nStorage", ItemID % 7, "@nItemID", ItemID);
            try
            {
                Sent = Run(Timer(typeof(ItemAbstateTimer), "Duration", Convert.ToInt32(Config("TimersIATD"))));
            }
            finally
            {
                Program.ItemAbstates.Table.Rows.Remove(Second);
            }

            // TmGear is still online, so it gets its two abstates again.
            Assert.Equal(new[] { "StaPowerUp 600000 7 TmGear", "StaSpeedUp 600000 3 TmGear", "StaSpeedUp 600000 4 TmGear2" }, Sent.Where(Relayed => Relayed.Header == 5 && Relayed.Type == 11).Select(Abstate).OrderBy(Text => Text));
        }

        [Fact]
        public void RandomAbstateGoesToOneOnlineCharacterAndIsAnnounced()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            Character("TmRandom", true);
            List<Packet> Sent = Run(Timer(typeof(RandomAbstateTimer), "MessageP", "You have won ABSTATE_NAME, from the random abstate!", "MessageA", "\"CHARACTER_NAME\" who is IS_ONLINE has won ABSTATE_NAME."));

            string Given = Abstate(Sent.Single(Relayed => Relayed.Header == 5 && Relayed.Type == 11));
            Assert.Contains(Given, new[] { "StaSpeedUp 600000 1 TmRandom", "StaPowerUp 600000 2 TmRandom" });
            string Name = Given.StartsWith("StaSpeedUp") ? "Speed Up" : "Power Up";
            Assert.Equal("TmRandom|0|Server|You have won " + Name + ", from the random abstate!", Chat(Sent.Single(Relayed => Relayed.Header == 4 && Relayed.Type == 9)));
            Assert.Equal("|1||\"TmRandom\" who is Online has won " + Name + ".", Chat(Sent.Single(Relayed => Relayed.Header == 4 && Relayed.Type == 8)));
        }

        [Fact]
        public void AnErrorInsideATimerIsReportedAsConsoleTextAndTheNextTickStillRuns()
        {
            Start();
            Suite.Sql("DELETE FROM Filter..tLoggedInChars");
            // No one is online, so the timer fails. The error must reach the console and still
            // leave IsDone set.
            object Random = Timer(typeof(RandomAbstateTimer), "MessageP", "", "MessageA", "");

            Run(Random);

            Assert.Contains(Screen(), Line => Line.StartsWith("[Timers] Timers error - Random abstate giver"));
            Assert.True((bool)typeof(RandomAbstateTimer).GetField("IsDone", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Random));
        }
    }
}
