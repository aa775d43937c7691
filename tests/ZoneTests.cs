using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using FilterAPI.Networking;

using FilterZone;
using FilterZone.ZoneNetworking;

using GamePeer;

using Xunit;

namespace FilterTests
{
    /// <summary>
    /// FilterZone as zone 1, started by its own Service code behind the licence check, between
    /// game-client stand-ins and one zone-server stand-in; central is the suite's stand-in.
    /// </summary>
    public class ZoneTests : IDisposable
    {
        /// <summary>
        /// Every test instance runs this constructor. The lock makes the first one start the
        /// filter, and the rest reuse it.
        /// </summary>
        private static readonly object StartLock = new object();
        private static Peer Server;
        private static int BindPort;

        private readonly List<Peer> Clients = new List<Peer>();

        public ZoneTests()
        {
            lock (StartLock)
            {
                if (Server == null)
                {
                    FilterAPI.Authentication Auth = Suite.NewAuth();
                    // Clients connect to BindPort, and the filter connects to the zone server on
                    // ConnectPort. That is why the server is listening before Start.
                    BindPort = Suite.FreePort();
                    int ConnectPort = Suite.FreePort();
                    Auth.ConfigValues["Zone1BindPort"] = BindPort.ToString();
                    Auth.ConfigValues["Zone1ConnectPort"] = ConnectPort.ToString();
                    Server = Peer.StartServer(ConnectPort);

                    Program.ZoneID = "1";
                    Program.Auth = Auth;
                    new Service().Start();
                    Assert.True(Suite.WaitFor(() => Suite.CentralServer.Screen.Contains("[Central] FilterZone1 connected")));

                    // These rows are inserted once per run of the suite, not once per test. Alice
                    // is class 1 under user 9101; Bob is class 2 under 9102.
                    foreach (string[] Character in new string[][] { new[] { "ZoneAlice", "9101", "1" }, new[] { "ZoneBob", "9102", "2" } })
                    {
                        Suite.Sql("INSERT INTO Character..tCharacter (nUserNo, sID, nClass) VALUES (@nUserNo, @sID, @nClass)", "@nUserNo", Convert.ToInt32(Character[1]), "@sID", Character[0], "@nClass", Convert.ToInt32(Character[2]));
                    }
                }
            }
            Packet Dropped;
            // Packets left by the previous test would otherwise match this test's Expect calls.
            while (Server.Received.TryDequeue(out Dropped)) { }
        }

        public void Dispose()
        {
            foreach (Peer Client in Clients)
            {
                // Closing every client, then waiting until the filter and the zone server see
                // none, lets the next test's first Login be connection 0 again.
                Client.ConnectionList().ForEach(Connection => Connection.Dispose());
            }
            Assert.True(Suite.WaitFor(() => Program.ZoneClients.IsEmpty && Server.ConnectionList().Count == 0));
        }

        // Helpers: the players, the packets each side sees, and the database.

        /// <summary>
        /// Connects a client stand-in and logs sID in (6/1); it is server connection number
        /// Clients.Count - 1 as long as players log in one after another.
        /// </summary>
        private Peer Login(string sID)
        {
            Peer Client = Peer.StartClient("127.0.0.1", BindPort);
            Clients.Add(Client);
            // Waiting for the server to count this connection keeps ConnectionList indexes in
            // login order.
            Assert.True(Suite.WaitFor(() => Client.Ready && Server.ConnectionList().Count == Clients.Count));
            Client.Send("6 1 H:0 f16:" + sID);
            Assert.True(Suite.WaitFor(() => Player(sID) != null && Player(sID).nCharNo != 0));
            // The forwarded 6/1 is taken off the queue so later reads do not meet it.
            Expect(Server, 6, 1);
            return Client;
        }

        private static ZoneClient Player(string sID)
        {
            // Null while the filter has not registered the name.
            return Program.ZoneClients.Values.FirstOrDefault(Client => Client.sID == sID);
        }

        /// <summary>
        /// Sends a packet from the zone server to one player's connection only.
        /// </summary>
        private void SendTo(int Connection, byte Header, byte Type, Action<Packet> Write)
        {
            using (Packet OutPacket = new Packet(Header, Type))
            {
                Write(OutPacket);
                Server.ConnectionList()[Connection].SendPacket(OutPacket);
            }
        }

        /// <summary>
        /// Puts the player on Map at X, Y (4/56) with its map object ID (6/2), as the zone server does.
        /// </summary>
        private void Place(int Connection, string sID, string Map, int X, int Y, ushort MapObjectID)
        {
            // 58 zero bytes, then the map name in 12 bytes, then X and Y as 32-bit integers.
            SendTo(Connection, 4, 56, OutPacket => { OutPacket.PacketWriter.Write(new byte[58]); OutPacket.WriteString(Map, 12); OutPacket.PacketWriter.Write(X); OutPacket.PacketWriter.Write(Y); });
            SendTo(Connection, 6, 2, OutPacket => OutPacket.PacketWriter.Write(MapObjectID));
            // The filter reads both packets on its own threads, so the test waits until all four
            // values are in.
            Assert.True(Suite.WaitFor(() => Player(sID).sMap == Map && Player(sID).X == X && Player(sID).Y == Y && Player(sID).MapObjectID == MapObjectID));
        }

        /// <summary>
        /// The next packet of that header and type that Receiver gets; the ones before it are skipped.
        /// </summary>
        private static Packet Expect(Peer Receiver, byte Header, byte Type)
        {
            Packet Found = null;
            Assert.True(Suite.WaitFor(() =>
            {
                Packet Next;
                // Packets before the match are dequeued and lost to later calls.
                while (Found == null && Receiver.Received.TryDequeue(out Next))
                {
                    if (Next.Header == Header && Next.Type == Type)
                        Found = Next;
                }
                return Found != null;
            }), string.Format("no {0}/{1}", Header, Type));
            return Found;
        }

        /// <summary>
        /// Everything the zone server gets from Client up to a marker packet (1/1) sent after it, which
        /// the filter forwards as it is: what was blocked is not in the list.
        /// </summary>
        private static List<Packet> ServerGetsUntilMarker(Peer Client)
        {
            // The filter passes 1/1 on as it is, so anything it forwarded for this client comes
            // before it.
            Client.Send("1 1 s:marker");
            List<Packet> Before = new List<Packet>();
            Packet Next = null;
            Assert.True(Suite.WaitFor(() =>
            {
                while (Server.Received.TryDequeue(out Next))
                {
                    if (Next.Header == 1 && Next.Type == 1)
                        return true;
                    Before.Add(Next);
                }
                return false;
            }));
            return Before;
        }

        /// <summary>
        /// Sends Line from Client and gives what the zone server got for it.
        /// </summary>
        private static List<Packet> Try(Peer Client, string Line)
        {
            Client.Send(Line);
            return ServerGetsUntilMarker(Client);
        }

        /// <summary>
        /// Everything Client gets up to a marker packet (1/3) the zone server sends on Connection after it.
        /// </summary>
        private List<Packet> ClientGetsUntilMarker(Peer Client, int Connection)
        {
            // An empty 1/3 from the zone server on that connection marks the end.
            SendTo(Connection, 1, 3, OutPacket => { });
            List<Packet> Before = new List<Packet>();
            Packet Next = null;
            Assert.True(Suite.WaitFor(() =>
            {
                while (Client.Received.TryDequeue(out Next))
                {
                    if (Next.Header == 1 && Next.Type == 3)
                        return true;
                    Before.Add(Next);
                }
                return false;
            }));
            return Before;
        }

        /// <summary>
        /// The normal chat lines (8/1) in Packets: the game commands the filter sent as the player.
        /// </summary>
        private static List<string> Chat(IEnumerable<Packet> Packets)
        {
            return Packets.Where(InPacket => InPacket.Header == 8 && InPacket.Type == 1).Select(InPacket => { InPacket.SetHeaderAndType(); return InPacket.PacketReader.ReadString(); }).ToList();
        }

        /// <summary>
        /// The text of the "Server" shouts (8/31) in Packets.
        /// </summary>
        private static List<string> Shouts(IEnumerable<Packet> Packets)
        {
            // Skips a 16-byte name and one byte to reach the text.
            return Packets.Where(InPacket => InPacket.Header == 8 && InPacket.Type == 31).Select(InPacket => { InPacket.SetHeaderAndType(); InPacket.ReadString(16); InPacket.PacketReader.ReadByte(); return InPacket.PacketReader.ReadString(); }).ToList();
        }

        /// <summary>
        /// Sends Line from central to this zone: the game commands that reached the zone server for it.
        /// </summary>
        private static List<string> FromCentral(string Line)
        {
            return Marked(() => Suite.CentralServer.Send("@FilterZone1 " + Line));
        }

        /// <summary>
        /// Runs Send, then central's RunCommand "&mark" for ZoneAlice and ZoneBob: the game commands
        /// that reached the zone server in between, sorted.
        /// </summary>
        private static List<string> Marked(Action Send)
        {
            Send();
            // Central sends &mark for each player, so two marks arrive. The lines before the
            // second mark are the ones Send caused.
            Suite.CentralServer.Send("@FilterZone1 5 13 s:ZoneAlice s:&mark");
            Suite.CentralServer.Send("@FilterZone1 5 13 s:ZoneBob s:&mark");
            List<string> Lines = new List<string>();
            int Marks = 0;
            Packet Next;
            Assert.True(Suite.WaitFor(() =>
            {
                while (Marks < 2 && Server.Received.TryDequeue(out Next))
                {
                    if (Next.Header == 8 && Next.Type == 1)
                    {
                        string Text = Next.PacketReader.ReadString();
                        if (Text == "&mark") Marks++; else Lines.Add(Text);
                    }
                }
                return Marks == 2;
            }));
            // Sorted because the commands for the two players may arrive in either order.
            Lines.Sort();
            return Lines;
        }

        private static void SetPermission(string sID, string Permission, bool Value)
        {
            int nCharNo = Convert.ToInt32(Suite.Sql("SELECT nCharNo FROM Character..tCharacter WHERE sID = @sID", "@sID", sID));
            // A row is inserted first, so the update always has a row to change.
            if (Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tPermissions WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)) == 0)
                Suite.Sql("INSERT INTO Filter..tPermissions (nCharNo) VALUES (@nCharNo)", "@nCharNo", nCharNo);
            // Permission goes into the SQL text as a column name after "b", e.g. "CanTrade" sets
            // bCanTrade.
            Suite.Sql(string.Format("UPDATE Filter..tPermissions SET b{0} = @Value WHERE nCharNo = @nCharNo", Permission), "@Value", Value, "@nCharNo", nCharNo);
        }

        // Login and ready.

        [Fact]
        public void LoginPassesOnlyCharactersThatExist()
        {
            Peer Alice = Login("ZoneAlice");
            Assert.Equal(Convert.ToInt32(Suite.Sql("SELECT nCharNo FROM Character..tCharacter WHERE sID = 'ZoneAlice'")), Player("ZoneAlice").nCharNo);
            Assert.Equal(9101, Player("ZoneAlice").nUserNo);

            Peer Nobody = Peer.StartClient("127.0.0.1", BindPort);
            Clients.Add(Nobody);
            Assert.True(Suite.WaitFor(() => Nobody.Ready));
            Nobody.Send("6 1 H:0 f16:ZoneNobody");
            // ZoneNobody has no tCharacter row, so its 6/1 is not passed on.
            Assert.DoesNotContain(ServerGetsUntilMarker(Nobody), InPacket => InPacket.Header == 6 && InPacket.Type == 1);
        }

        [Fact]
        public void ReadyGivesAdminLevelColourGreetingRewardsAndJoinQueues()
        {
            Peer Alice = Login("ZoneAlice");
            int nCharNo = Player("ZoneAlice").nCharNo;
            // There is no permission row before ready. One exists afterwards, along with admin
            // level 100.
            Suite.Sql("DELETE FROM Filter..tPermissions WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo);
            Suite.Sql("INSERT INTO Filter..tJoinCommands (nCharNo, sCommand) VALUES (@nCharNo, '&notice joined')", "@nCharNo", nCharNo);
            Suite.Sql("INSERT INTO Filter..tJoinMessages (nCharNo, sMessage) VALUES (@nCharNo, 'Welcome back')", "@nCharNo", nCharNo);
            Suite.Sql("DELETE FROM Filter..tMapRate WHERE sMap = 'Rou'");
            Suite.Sql("INSERT INTO Filter..tMapRate (sMap, nItemRate, nExpRate) VALUES ('Rou', 3, 2)");
            Place(0, "ZoneAlice", "Rou", 150, 150, 1);

            Alice.Send("6 3");

            List<Packet> AtServer = ServerGetsUntilMarker(Alice);
            Assert.Equal(6, AtServer[0].Header);
            Assert.Equal(3, AtServer[0].Type);
            // Map rates, the first-login item of class 1 (CharacterCreate), then the join command.
            Assert.Equal(new[] { "&expbonus Rou 2", "&itembonus Rou 3", "&makeitem ShortSword 1", "&notice joined" }, Chat(AtServer));
            List<Packet> AtClient = ClientGetsUntilMarker(Alice, 0);
            Packet Colour = AtClient.First(InPacket => InPacket.Header == 6 && InPacket.Type == 14);
            // The colour sent on ready is the filter's current R, G and B.
            Assert.Equal(new byte[] { Program.R, Program.G, Program.B }, Colour.PacketReader.ReadBytes(3));
            int LuckyNumber = Convert.ToInt32(Suite.Sql("SELECT nLuckyNo FROM Filter..tLuckyNumbers WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo));
            Assert.Contains(Shouts(AtClient), Text => Text.StartsWith("Hello ZoneAlice (:") && Text.EndsWith("your lucky number is: " + LuckyNumber + "."));
            Assert.Contains("Welcome back", Shouts(AtClient));
            Assert.Equal(100, Convert.ToInt32(Suite.Sql("SELECT nAdminLevel FROM Character..tCharacter WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tPermissions WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(0, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tJoinCommands WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(0, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tJoinMessages WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.True(Player("ZoneAlice").IsReady);
        }

        [Fact]
        public void MapMaximumSendsTheExtraPlayerAwayAndAdminLevelIsRemovedOnListedMaps()
        {
            Peer Alice = Login("ZoneAlice");
            Peer Bob = Login("ZoneBob");
            Place(0, "ZoneAlice", "Eld", 10, 10, 1);
            Place(1, "ZoneBob", "Eld", 10, 10, 2);

            // Eld allows one player (MapMaximum): the second one is sent to Rou 100 100.
            Bob.Send("6 3");
            Assert.Contains("&linkto Rou 100 100", Chat(ServerGetsUntilMarker(Bob)));
            Assert.Contains("The map you just tried to enter has a maximum of 1 players.", Shouts(ClientGetsUntilMarker(Bob, 1)));

            // Arena is listed in RemoveALMapIndexs.
            Place(0, "ZoneAlice", "Arena", 10, 10, 1);
            Alice.Send("6 3");
            Assert.DoesNotContain(Chat(ServerGetsUntilMarker(Alice)), Line => Line.StartsWith("&linkto"));
            Assert.Equal(0, Convert.ToInt32(Suite.Sql("SELECT nAdminLevel FROM Character..tCharacter WHERE sID = 'ZoneAlice'")));
        }

        [Fact]
        public void MapChangeEndsTheTradeAndHandOffGivesTheTransferAddress()
        {
            Peer Alice = Login("ZoneAlice");
            // 19/9 puts Alice in a trade, so the map change below has one to end.
            SendTo(0, 19, 9, OutPacket => OutPacket.PacketWriter.Write((ushort)2));
            Assert.True(Suite.WaitFor(() => Player("ZoneAlice").InTrade));

            // The map change is map 2 with X 10 and Y 20. The client still gets the number 2, and
            // the filter records "Eld".
            SendTo(0, 6, 9, OutPacket => { OutPacket.PacketWriter.Write((ushort)2); OutPacket.PacketWriter.Write(10); OutPacket.PacketWriter.Write(20); });
            Packet Change = Expect(Alice, 6, 9);
            Assert.Equal(2, Change.PacketReader.ReadUInt16());
            // Ending the trade shows up at the zone server as 19/10.
            Expect(Server, 19, 10);
            Assert.Equal("Eld", Player("ZoneAlice").sMap);
            Assert.Equal(10, Player("ZoneAlice").X);
            Assert.False(Player("ZoneAlice").InTrade);

            SendTo(0, 6, 10, OutPacket => { OutPacket.PacketWriter.Write(new byte[10]); OutPacket.WriteString("10.1.2.3", 16); OutPacket.PacketWriter.Write((ushort)9500); OutPacket.PacketWriter.Write(new byte[2]); });
            Packet HandOff = Expect(Alice, 6, 10);
            HandOff.PacketReader.ReadBytes(10);
            Assert.Equal("127.0.0.1", HandOff.ReadString(16));
            Assert.Equal(9500, HandOff.PacketReader.ReadUInt16());
        }

        // Chat.

        [Fact]
        public void ChatIsLoggedCheckedForSymbolsAndPassedOn()
        {
            Peer Alice = Login("ZoneAlice");
            Suite.Sql("DELETE FROM Filter..tNormal WHERE sID = 'ZoneAlice'");

            // The curly apostrophe comes out as a plain one. The é line is stopped, and the player
            // is told why.
            Alice.Send("8 1 s:it\u2019s me");
            Alice.Send("8 1 s:caf\u00e9");
            Alice.Send("8 30 s:shout out");
            Alice.Send("8 75 y:0 y:5 f4:roar");

            List<Packet> AtServer = ServerGetsUntilMarker(Alice);
            // Only one normal line is passed, so the shout and the roar are the next two packets.
            Assert.Equal(new[] { "it's me" }, Chat(AtServer));
            AtServer[1].SetHeaderAndType();
            Assert.Equal("shout out", AtServer[1].PacketReader.ReadString());
            AtServer[2].SetHeaderAndType();
            AtServer[2].PacketReader.ReadBytes(2);
            Assert.Equal("roar", AtServer[2].ReadString(4));
            Assert.Contains("Please do not use \"\u00e9\" in your message.", Shouts(ClientGetsUntilMarker(Alice, 0)));
            // Both normal lines are logged, the stopped one too.
            Assert.Equal(2, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tNormal WHERE sID = 'ZoneAlice' AND ZoneID = '1'")));
            Assert.Equal("shout out", Suite.Sql("SELECT TOP 1 sMessage FROM Filter..tShout WHERE sID = 'ZoneAlice' ORDER BY nID DESC"));
            Assert.Equal("roar", Suite.Sql("SELECT TOP 1 sMessage FROM Filter..tRoar WHERE sID = 'ZoneAlice' ORDER BY nID DESC"));
        }

        [Fact]
        public void SlanderIsReplacedOrBlockedInNormalShoutAndRoar()
        {
            Peer Alice = Login("ZoneAlice");

            Alice.Send("8 1 s:you are stupid");
            Alice.Send("8 1 s:badword here");
            Alice.Send("8 30 s:stupid shout");
            // The second byte is the text length plus one: "stupid" is 6 characters and sends 7;
            // "silly" is 5 and goes out with 6.
            Alice.Send("8 75 y:4 y:7 f6:stupid");

            List<Packet> AtServer = ServerGetsUntilMarker(Alice);
            Assert.Equal(new[] { "you are silly" }, Chat(AtServer));
            AtServer[1].SetHeaderAndType();
            Assert.Equal("silly shout", AtServer[1].PacketReader.ReadString());
            AtServer[2].SetHeaderAndType();
            Assert.Equal(new byte[] { 4, 6 }, AtServer[2].PacketReader.ReadBytes(2));
            Assert.Equal("silly", AtServer[2].ReadString(5));
            Assert.Contains("You are not allowed to say badword in your message.", Shouts(ClientGetsUntilMarker(Alice, 0)));
        }

        [Fact]
        public void RoarWaitsTwoMinutesUnlessUnlimited()
        {
            Peer Alice = Login("ZoneAlice");
            Peer Bob = Login("ZoneBob");
            // Deleted first so the insert leaves exactly one row however often the suite runs.
            Suite.Sql("DELETE FROM Filter..tUnlimitedRoars WHERE nCharNo = @nCharNo", "@nCharNo", Player("ZoneBob").nCharNo);
            Suite.Sql("INSERT INTO Filter..tUnlimitedRoars (nCharNo) VALUES (@nCharNo)", "@nCharNo", Player("ZoneBob").nCharNo);

            Alice.Send("8 75 y:0 y:4 f3:one");
            Alice.Send("8 75 y:0 y:4 f3:two");
            // The second roar within two minutes is dropped. Bob, who is listed in
            // tUnlimitedRoars, sends both.
            Assert.Single(ServerGetsUntilMarker(Alice), InPacket => InPacket.Header == 8 && InPacket.Type == 75);
            Assert.Contains("Please wait 2 minutes before using the roar again.", Shouts(ClientGetsUntilMarker(Alice, 0)));

            Bob.Send("8 75 y:0 y:4 f3:one");
            Bob.Send("8 75 y:0 y:4 f3:two");
            Assert.Equal(2, ServerGetsUntilMarker(Bob).Count(InPacket => InPacket.Header == 8 && InPacket.Type == 75));
        }

        [Fact]
        public void WorldMessagesAreReadAndShownOnlyWhenAllowed()
        {
            Peer Alice = Login("ZoneAlice");
            SetPermission("ZoneAlice", "SendWorldMessages", false);
            Place(0, "ZoneAlice", "Rou", 150, 150, 1);

            // Only one of these four reaches the client, but the counts are still read from them:
            // 3 players and 40 mobs on Rou, and 8000 in the zone, which is above the 7350 in the
            // warning.
            foreach (string Message in new[] { "Mob : 12", "Rou ply:3/mob:40", "Total ply:5/mob:8000", "You must belong in a party to enter." })
                SendTo(0, 8, 17, OutPacket => OutPacket.PacketWriter.Write(Message));
            List<Packet> AtClient = ClientGetsUntilMarker(Alice, 0);
            Assert.Single(AtClient, InPacket => InPacket.Header == 8 && InPacket.Type == 17);
            Assert.Contains(Shouts(AtClient), Text => Text.Contains("more than 7350 mobs"));
            Assert.Equal(3, Player("ZoneAlice").MapPlayers);
            Assert.Equal(40, Player("ZoneAlice").MapMobs);
            Assert.Equal(8000, Player("ZoneAlice").ZoneTotalMobs);

            SetPermission("ZoneAlice", "SendWorldMessages", true);
            SendTo(0, 8, 17, OutPacket => OutPacket.PacketWriter.Write("Mob : 12"));
            Expect(Alice, 8, 17);
        }

        // Walking and portals.

        [Fact]
        public void WalkingFollowsCentralsCanWalk()
        {
            Peer Alice = Login("ZoneAlice");
            Place(0, "ZoneAlice", "Rou", 150, 150, 1);
            Alice.Send("8 18 i:160 i:170");
            Expect(Server, 8, 18);
            Assert.True(Suite.WaitFor(() => Player("ZoneAlice").X == 160 && Player("ZoneAlice").Y == 170));

            // 5/14 with 0 turns walking off for the named player.
            Suite.CentralServer.Send("@FilterZone1 5 14 s:ZoneAlice b:0");
            Assert.True(Suite.WaitFor(() => !Player("ZoneAlice").CanWalk));
            // This is a move from 160, 170 to 180, 190. While walking is off it is dropped, and
            // the client is stopped (8/24) at 160, 170.
            Alice.Send("8 25 i:160 i:170 i:180 i:190");
            Assert.DoesNotContain(ServerGetsUntilMarker(Alice), InPacket => InPacket.Header == 8 && InPacket.Type == 25);
            List<Packet> AtClient = ClientGetsUntilMarker(Alice, 0);
            Packet Stop = AtClient.First(InPacket => InPacket.Header == 8 && InPacket.Type == 24);
            Assert.Equal(160, Stop.PacketReader.ReadInt32());
            Assert.Equal(170, Stop.PacketReader.ReadInt32());
            Assert.Contains("You are not allowed to walk currently.", Shouts(AtClient));

            Suite.CentralServer.Send("@FilterZone1 5 14 s:ZoneAlice b:1");
            Assert.True(Suite.WaitFor(() => Player("ZoneAlice").CanWalk));
            Alice.Send("8 25 i:160 i:170 i:180 i:190");
            Expect(Server, 8, 25);
            Assert.True(Suite.WaitFor(() => Player("ZoneAlice").X == 180 && Player("ZoneAlice").Y == 190));
        }

        [Fact]
        public void PortalNpcAsksAndLinksToTheChosenMap()
        {
            Peer Alice = Login("ZoneAlice");
            Place(0, "ZoneAlice", "Rou", 150, 150, 1);
            // Object 60 is mob 100, the one that asks; object 61 is mob 1.
            SendTo(0, 7, 8, OutPacket => { OutPacket.PacketWriter.Write((ushort)60); OutPacket.PacketWriter.Write((byte)0); OutPacket.PacketWriter.Write((ushort)100); });
            SendTo(0, 7, 8, OutPacket => { OutPacket.PacketWriter.Write((ushort)61); OutPacket.PacketWriter.Write((byte)0); OutPacket.PacketWriter.Write((ushort)1); });
            Assert.True(Suite.WaitFor(() => Player("ZoneAlice").MapObjects.ToArray().Count(Seen => Seen.MapObjectID >= 60) == 2));

            Alice.Send("8 10 H:60");
            Packet Question = Expect(Alice, 15, 1);
            Assert.Equal("Where do you want to go?", Question.ReadString(128));
            // The answer 0 picks Eld 500 600. The answer never reaches the zone server; only the
            // click on 61 does.
            Alice.Send("15 2 y:0");
            Alice.Send("8 10 H:61");
            List<Packet> AtServer = ServerGetsUntilMarker(Alice);
            Assert.Equal(new[] { "&linkto Eld 500 600" }, Chat(AtServer));
            Assert.DoesNotContain(AtServer, InPacket => InPacket.Header == 15);
            Packet Click = Assert.Single(AtServer, InPacket => InPacket.Header == 8 && InPacket.Type == 10);
            Assert.Equal(61, Click.PacketReader.ReadUInt16());
        }

        // Permissions, trade and vendor rules.

        [Fact]
        public void StorageAndGuildStorageOpenOnlyWithPermission()
        {
            Peer Alice = Login("ZoneAlice");
            SetPermission("ZoneAlice", "CanStorage", false);
            SetPermission("ZoneAlice", "CanGuildStorage", false);
            // Without permission the open packets are held back, and the client gets 15/12 and
            // 38/111 in their place.
            SendTo(0, 15, 8, OutPacket => OutPacket.PacketWriter.Write((byte)1));
            SendTo(0, 38, 110, OutPacket => OutPacket.PacketWriter.Write((byte)1));
            List<Packet> AtClient = ClientGetsUntilMarker(Alice, 0);
            Assert.DoesNotContain(AtClient, InPacket => (InPacket.Header == 15 && InPacket.Type == 8) || (InPacket.Header == 38 && InPacket.Type == 110));
            Assert.Contains(AtClient, InPacket => InPacket.Header == 15 && InPacket.Type == 12);
            Assert.Contains(AtClient, InPacket => InPacket.Header == 38 && InPacket.Type == 111);
            Assert.Equal(new[] { "Sorry \"ZoneAlice\", you are not allowed to open your storage.", "Sorry \"ZoneAlice\", you are not allowed to open your guild's storage." }, Shouts(AtClient));

            SetPermission("ZoneAlice", "CanStorage", true);
            SetPermission("ZoneAlice", "CanGuildStorage", true);
            SendTo(0, 15, 8, OutPacket => OutPacket.PacketWriter.Write((byte)1));
            SendTo(0, 38, 110, OutPacket => OutPacket.PacketWriter.Write((byte)1));
            Expect(Alice, 15, 8);
            Expect(Alice, 38, 110);
        }

        [Fact]
        public void AdminLevelReachesOnlyPlayersWithSendAdmin()
        {
            Peer Alice = Login("ZoneAlice");
            SetPermission("ZoneAlice", "SendAdmin", false);
            SendTo(0, 4, 198, OutPacket => OutPacket.PacketWriter.Write((byte)100));
            Assert.DoesNotContain(ClientGetsUntilMarker(Alice, 0), InPacket => InPacket.Header == 4 && InPacket.Type == 198);

            SetPermission("ZoneAlice", "SendAdmin", true);
            SendTo(0, 4, 198, OutPacket => OutPacket.PacketWriter.Write((byte)100));
            Assert.Equal(100, Expect(Alice, 4, 198).PacketReader.ReadByte());
        }

        [Fact]
        public void TradeNeedsBothPlayersAllowedAndInsideATradeArea()
        {
            Peer Alice = Login("ZoneAlice");
            Peer Bob = Login("ZoneBob");
            SetPermission("ZoneAlice", "CanTrade", true);
            SetPermission("ZoneBob", "CanTrade", true);
            Place(0, "ZoneAlice", "Rou", 100, 100, 1);
            Place(1, "ZoneBob", "Rou", 199, 199, 2);
            // Object 2 is ZoneBob, so "19 1 H:2" below asks him to trade.
            SendTo(0, 7, 6, OutPacket => { OutPacket.PacketWriter.Write((ushort)2); OutPacket.WriteString("ZoneBob", 16); });
            Assert.True(Suite.WaitFor(() => Player("ZoneAlice").MapObjects.ToArray().Any(Seen => Seen.sID == "ZoneBob")));

            Alice.Send("19 1 H:2");
            Expect(Server, 19, 1);
            Assert.True(Player("ZoneAlice").TradeWaitAccept);
            Alice.Send("19 3");
            Expect(Server, 19, 3);

            // The area includes its minimum and excludes its maximum.
            Place(0, "ZoneAlice", "Rou", 200, 150, 1);
            Assert.DoesNotContain(Try(Alice, "19 1 H:2"), InPacket => InPacket.Header == 19);
            Place(0, "ZoneAlice", "Rou", 150, 150, 1);
            Place(1, "ZoneBob", "Rou", 99, 150, 2);
            Assert.DoesNotContain(Try(Alice, "19 1 H:2"), InPacket => InPacket.Header == 19);
            Place(1, "ZoneBob", "Rou", 150, 150, 2);
            SetPermission("ZoneBob", "CanTrade", false);
            Assert.DoesNotContain(Try(Alice, "19 1 H:2"), InPacket => InPacket.Header == 19);
            SetPermission("ZoneAlice", "CanTrade", false);
            Assert.DoesNotContain(Try(Alice, "19 1 H:2"), InPacket => InPacket.Header == 19);
            // One shout per refused request, in the order they were tried.
            List<Packet> AtClient = ClientGetsUntilMarker(Alice, 0);
            Assert.Equal(new[]
            {
                "Sorry you cannot open a trade at your current location, please go to a tradeable location.",
                "Sorry \"ZoneBob\" is not within a tradeable location, please tell them to get closer to you.",
                "Sorry, \"ZoneBob\" is not allowed to trade.",
                "Sorry \"ZoneAlice\", you are not allowed to trade."
            }, Shouts(AtClient));
            Assert.Equal(2, AtClient.Single(InPacket => InPacket.Header == 19 && InPacket.Type == 4).PacketReader.ReadUInt16());
        }

        [Fact]
        public void VendorNeedsPermissionAreaOwnedDistinctItemsAndWaitsBetweenOpens()
        {
            Peer Alice = Login("ZoneAlice");
            Peer Bob = Login("ZoneBob");
            SetPermission("ZoneAlice", "CanVend", true);
            SetPermission("ZoneBob", "CanVend", true);
            foreach (string sID in new[] { "ZoneAlice", "ZoneBob" })
            {
                Suite.Sql("DELETE FROM Character..tItem WHERE nOwner = @nOwner AND nStorageType = 9", "@nOwner", Player(sID).nCharNo);
                // Two copies of item 1001 go in slots 0 and 1 of storage type 9. Each key is the
                // table's largest plus one.
                for (int Slot = 0; Slot < 2; Slot++)
                    Suite.Sql("INSERT INTO Character..tItem (nItemKey, nOwner, nStorageType, nStorage, nItemID) VALUES ((SELECT ISNULL(MAX(nItemKey), 0) + 1 FROM Character..tItem), @nOwner, 9, @nStorage, 1001)", "@nOwner", Player(sID).nCharNo, "@nStorage", Slot);
            }
            Place(0, "ZoneAlice", "Rou", 150, 150, 1);
            Place(1, "ZoneBob", "Rou", 50, 50, 2);
            const string TwoItems = "26 1 f29:My shop x:0000 y:0 y:1 l:100 x:0000 y:1 y:1 l:200 x:0000";

            Alice.Send(TwoItems);
            // The second open within 3 seconds is dropped.
            Alice.Send(TwoItems);
            Assert.Single(ServerGetsUntilMarker(Alice), InPacket => InPacket.Header == 26 && InPacket.Type == 1);
            Assert.Contains("Please wait 3 seconds before trying to open your vendor again.", Shouts(ClientGetsUntilMarker(Alice, 0)));
            // After the zone server's 26/2, the filter sends &setabstate StaImmortal 7500 and
            // marks the player as vending.
            SendTo(0, 26, 2, OutPacket => OutPacket.PacketWriter.Write((ushort)0xA41));
            ClientGetsUntilMarker(Alice, 0);
            Assert.Contains("&setabstate StaImmortal 7500", Chat(ServerGetsUntilMarker(Alice)));
            Assert.True(Player("ZoneAlice").IsVending);

            // Bob at 50, 50 is outside the vendor area.
            Assert.DoesNotContain(Try(Bob, TwoItems), InPacket => InPacket.Header == 26);
            Place(1, "ZoneBob", "Rou", 150, 150, 2);
            // Slot 0 appears twice, so the same item is listed two times.
            Assert.DoesNotContain(Try(Bob, "26 1 f29:My shop x:0000 y:0 y:1 l:100 x:0000 y:0 y:1 l:200 x:0000"), InPacket => InPacket.Header == 26);
            SetPermission("ZoneBob", "CanVend", false);
            Assert.DoesNotContain(Try(Bob, TwoItems), InPacket => InPacket.Header == 26);
            List<Packet> AtClient = ClientGetsUntilMarker(Bob, 1);
            Assert.Equal(new[]
            {
                "Sorry you cannot open a vendor at your current location, please go to a vendable location.",
                "Same item detected in vendor please correct this.",
                "Sorry \"ZoneBob\", you are not allowed to open your vendor."
            }, Shouts(AtClient));
            Assert.Equal(2, AtClient.Count(InPacket => InPacket.Header == 26 && InPacket.Type == 2));
        }

        // Rewards and spawns.

        [Fact]
        public void LevelUpGivesTheLevelsMobsItemsAndAbstates()
        {
            Peer Alice = Login("ZoneAlice");
            int nCharNo = Player("ZoneAlice").nCharNo;
            Suite.Sql("DELETE FROM Character..tItem WHERE nOwner = @nOwner AND nStorageType = 2", "@nOwner", nCharNo);

            // Reaching level 10 sends that level's rewards.
            SendTo(0, 9, 12, OutPacket => OutPacket.PacketWriter.Write((byte)10));
            Expect(Alice, 9, 12);
            Assert.Equal(new[] { "Two slimes for reaching level 10!", "Five HP potions for reaching level 10!" }, Shouts(ClientGetsUntilMarker(Alice, 0)));
            Assert.Equal(new[] { "&mobbreed Slime 1", "&mobbreed Slime 1", "&setabstate StaSpeedUp 60000 1" }, Chat(ServerGetsUntilMarker(Alice)));
            long nItemKey = Convert.ToInt64(Suite.Sql("SELECT nItemKey FROM Character..tItem WHERE nOwner = @nOwner AND nStorageType = 2 AND nItemID = 1001", "@nOwner", nCharNo));
            // The potions are one item row with option data 5, the five in the message.
            Assert.Equal(5, Convert.ToInt32(Suite.Sql("SELECT nOptionData FROM Character..tItemOptions WHERE nItemKey = @nItemKey AND nOptionType = 1", "@nItemKey", nItemKey)));
        }

        [Fact]
        public void KillingAMobPaysItsCurrencyAndSpawnsItsDeathSpawns()
        {
            Peer Alice = Login("ZoneAlice");
            int nCharNo = Player("ZoneAlice").nCharNo;
            object EventCoins = Suite.Sql("SELECT nAmount FROM Filter..tEventCoins WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo);
            object MallCoins = Suite.Sql("SELECT nAmount FROM Filter..tMallCoins WHERE nUserNo = 9101");
            Place(0, "ZoneAlice", "Rou", 150, 150, 1);
            // Object 50 is mob 1 and object 51 is mob 2.
            SendTo(0, 7, 8, OutPacket => { OutPacket.PacketWriter.Write((ushort)50); OutPacket.PacketWriter.Write((byte)0); OutPacket.PacketWriter.Write((ushort)1); });
            SendTo(0, 7, 8, OutPacket => { OutPacket.PacketWriter.Write((ushort)51); OutPacket.PacketWriter.Write((byte)0); OutPacket.PacketWriter.Write((ushort)2); });

            SendTo(0, 9, 74, OutPacket => { OutPacket.PacketWriter.Write((ushort)50); OutPacket.PacketWriter.Write((ushort)1); });
            SendTo(0, 9, 74, OutPacket => { OutPacket.PacketWriter.Write((ushort)51); OutPacket.PacketWriter.Write((ushort)1); });

            Assert.Contains("You obtained 5x\"Event Coins\" for killing 1x\"Slime\".", Shouts(ClientGetsUntilMarker(Alice, 0)));
            Assert.Equal(new[] { "&mobbreed Slime 1", "&mobbreed Slime 1" }, Chat(ServerGetsUntilMarker(Alice)));
            // A missing row counts as 0 coins before the kill.
            Assert.Equal(Convert.ToInt64(EventCoins ?? 0L) + 5, Convert.ToInt64(Suite.Sql("SELECT nAmount FROM Filter..tEventCoins WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(Convert.ToInt64(MallCoins ?? 0L) + 10, Convert.ToInt64(Suite.Sql("SELECT nAmount FROM Filter..tMallCoins WHERE nUserNo = 9101")));
            // Killed objects are dropped from the player's list.
            Assert.DoesNotContain(Player("ZoneAlice").MapObjects.ToArray(), Seen => Seen.MapObjectID == 50 || Seen.MapObjectID == 51);
        }

        [Fact]
        public void SpawnListsAreShownAndRemembered()
        {
            Peer Alice = Login("ZoneAlice");
            // Two players, each sent as an ID, a 16-byte name and 129 zero bytes.
            SendTo(0, 7, 7, OutPacket => { OutPacket.PacketWriter.Write((byte)2); foreach (string sID in new[] { "P10", "P11" }) { OutPacket.PacketWriter.Write((ushort)(sID == "P10" ? 10 : 11)); OutPacket.WriteString(sID, 16); OutPacket.PacketWriter.Write(new byte[129]); } });
            SendTo(0, 7, 9, OutPacket => { OutPacket.PacketWriter.Write((byte)1); OutPacket.PacketWriter.Write((ushort)20); OutPacket.PacketWriter.Write((byte)0); OutPacket.PacketWriter.Write((ushort)2); OutPacket.PacketWriter.Write(5); OutPacket.PacketWriter.Write(6); OutPacket.PacketWriter.Write(new byte[54]); });
            SendTo(0, 7, 11, OutPacket => { OutPacket.PacketWriter.Write((byte)1); OutPacket.PacketWriter.Write((ushort)30); OutPacket.PacketWriter.Write((ushort)1001); OutPacket.PacketWriter.Write(new byte[11]); });

            List<Packet> AtClient = ClientGetsUntilMarker(Alice, 0);
            // All three lists reach the client, in order.
            Assert.Equal(new[] { 7, 9, 11 }, AtClient.Where(InPacket => InPacket.Header == 7).Select(InPacket => (int)InPacket.Type));
            MapObject[] Objects = Player("ZoneAlice").MapObjects.ToArray();
            Assert.Equal(new[] { "P10", "P11" }, Objects.Where(Seen => Seen.sID != null).Select(Seen => Seen.sID));
            Assert.Contains(Objects, Seen => Seen.MapObjectID == 20 && Seen.MobID == 2 && Seen.X == 5 && Seen.Y == 6);
            Assert.Contains(Objects, Seen => Seen.MapObjectID == 30 && Seen.ItemID == 1001);
        }

        [Fact]
        public void PremiumRequestsAreThrottledAndFloodingDisconnects()
        {
            Peer Alice = Login("ZoneAlice");
            Alice.Send("12 32 y:1");
            Alice.Send("12 32 y:1");
            // The second premium request is dropped.
            Assert.Single(ServerGetsUntilMarker(Alice), InPacket => InPacket.Header == 12 && InPacket.Type == 32);

            // Thirteen more in a row disconnect the player.
            for (int I = 0; I < 13; I++)
                Alice.Send("12 32 y:1");
            Assert.True(Suite.WaitFor(() => Program.ZoneClients.IsEmpty));
        }

        /// <summary>
        /// Waits until the filter has dropped Client (both its connections) and forgets it, so that
        /// the next Login is again server connection Clients.Count - 1.
        /// </summary>
        private void Dropped(Peer Client)
        {
            // Each client has two connections, one on each side. The test then forgets the client
            // so the next Login's numbering holds.
            Assert.True(Suite.WaitFor(() => Client.ConnectionList().Count == 0 && Program.ZoneClients.Count == Clients.Count - 1 && Server.ConnectionList().Count == Clients.Count - 1));
            Clients.Remove(Client);
        }

        [Fact]
        public void ForeignSkillTargetsDeathWhileVendingEmptyTradeSlotsAndEditFloodingDisconnect()
        {
            // 9/64 under ZoneFeatureGSP: Heal (ActiveSkill 5002, target 1/0) only on oneself, Fire
            // Bolt (0/0) on anything.
            Peer Alice = Login("ZoneAlice");
            Place(0, "ZoneAlice", "Rou", 150, 150, 1);
            // Object 1 is Alice herself, so Heal on 1 passes and Fire Bolt on 7 passes. Heal on 7
            // drops her.
            Alice.Send("9 64 H:5002 H:1");
            Alice.Send("9 64 H:5001 H:7");
            Assert.Equal(2, ServerGetsUntilMarker(Alice).Count(InPacket => InPacket.Header == 9 && InPacket.Type == 64));
            Alice.Send("9 64 H:5002 H:7");
            Dropped(Alice);
            // The two 9/64 packets that passed were taken by the marker read, so any 9/64 here
            // would be the one that dropped her.
            Assert.DoesNotContain(Server.Received, InPacket => InPacket.Header == 9 && InPacket.Type == 64);

            // HP 0 (9/14) rejects the trade asked for, closes the open one, and drops a vendor
            // without passing the HP on.
            Alice = Login("ZoneAlice");
            // Bob (object 2) asks to trade. At HP 0 the filter answers the zone server with 19/3
            // for 2.
            SendTo(0, 19, 2, OutPacket => OutPacket.PacketWriter.Write((ushort)2));
            SendTo(0, 9, 14, OutPacket => OutPacket.PacketWriter.Write(0u));
            Assert.Equal(2, Expect(Server, 19, 3).PacketReader.ReadUInt16());
            Expect(Alice, 9, 14);
            SendTo(0, 19, 9, OutPacket => OutPacket.PacketWriter.Write((ushort)2));
            SendTo(0, 9, 14, OutPacket => OutPacket.PacketWriter.Write(0u));
            Expect(Server, 19, 10);
            Expect(Alice, 9, 14);
            // An open vendor at HP 0 drops the player, and the 9/14 is not passed on.
            SendTo(0, 26, 2, OutPacket => OutPacket.PacketWriter.Write((ushort)0xA41));
            SendTo(0, 9, 14, OutPacket => OutPacket.PacketWriter.Write(0u));
            Dropped(Alice);
            Assert.DoesNotContain(Alice.Received, InPacket => InPacket.Header == 9 && InPacket.Type == 14);

            // An item put in the trade (19/15) must be in that inventory slot.
            Alice = Login("ZoneAlice");
            Suite.Sql("DELETE FROM Character..tItem WHERE nOwner = @nOwner AND nStorageType = 9", "@nOwner", Player("ZoneAlice").nCharNo);
            Suite.Sql("INSERT INTO Character..tItem (nItemKey, nOwner, nStorageType, nStorage, nItemID) VALUES ((SELECT ISNULL(MAX(nItemKey), 0) + 1 FROM Character..tItem), @nOwner, 9, 0, 1001)", "@nOwner", Player("ZoneAlice").nCharNo);
            // Slot 0 holds the item, so it passes. Slot 1 is empty, so it drops her.
            SendTo(0, 19, 15, OutPacket => OutPacket.PacketWriter.Write((byte)0));
            Expect(Alice, 19, 15);
            SendTo(0, 19, 15, OutPacket => OutPacket.PacketWriter.Write((byte)1));
            Dropped(Alice);
            Assert.DoesNotContain(Alice.Received, InPacket => InPacket.Header == 19 && InPacket.Type == 15);

            // Vendor edits (26/16, ZoneFeatureVEBP): one each 5 seconds, each early press adds 5
            // more, and past 60 seconds ahead the player is dropped.
            Alice = Login("ZoneAlice");
            Alice.Send("26 16");
            Alice.Send("26 16");
            Assert.Single(ServerGetsUntilMarker(Alice), InPacket => InPacket.Header == 26 && InPacket.Type == 16);
            Assert.Equal(new[] { "Please wait 5 seconds before pressing the edit button again." }, Shouts(ClientGetsUntilMarker(Alice, 0)));
            // Each of these fifteen early presses adds 5 seconds, 75 in all, which is beyond the
            // 60 allowed.
            for (int Press = 0; Press < 15; Press++)
                Alice.Send("26 16");
            Dropped(Alice);
        }

        // Central.

        [Fact]
        public void CentralCommandsReachTheRightPlayers()
        {
            Peer Alice = Login("ZoneAlice");
            Peer Bob = Login("ZoneBob");
            // Setting Bob from level 4 to 10 gives &levelup 6, the difference.
            Suite.Sql("UPDATE Character..tCharacter SET nLevel = 4 WHERE sID = 'ZoneBob'");

            // 5/3 with count 2 reaches both players, with one &mobbreed of 1 per mob each, so four
            // lines.
            Assert.Equal(Enumerable.Repeat("&mobbreed Slime 1 0 0 1", 4), FromCentral("5 3 s:Slime i:2 b:1 s:GM"));
            Assert.Equal(new[] { "&mobbreed Goblin 1 0 0 1" }, FromCentral("5 4 s:ZoneBob s:Goblin i:1 b:1 s:GM"));
            Assert.Equal(new[] { "&makeitem HPPotion 3", "&makeitem HPPotion 3" }, FromCentral("5 5 s:HPPotion b:1 y:3 b:0 y:0 b:1 s:GM"));
            Assert.Equal(new[] { "&makeitem HPPotion 1 5", "&makeitem HPPotion 1 5" }, FromCentral("5 6 s:ZoneBob s:HPPotion b:0 y:0 b:1 y:5 y:2 b:0 s:GM"));
            Assert.Equal(new[] { "&pfind ZoneBob" }, FromCentral("5 7 s:ZoneAlice s:ZoneBob"));
            Assert.Equal(new[] { "&pfind ZoneAlice" }, FromCentral("5 8 s:ZoneAlice"));
            Assert.Equal(new[] { "&linkto Eld 5 6" }, FromCentral("5 9 s:Eld b:1 i:5 i:6 s:ZoneBob"));
            Assert.Equal(new[] { "&levelup 6" }, FromCentral("5 10 s:ZoneBob y:10"));
            Assert.Equal(new[] { "&setabstate StaSpeedUp" }, FromCentral("5 11 s:StaSpeedUp i:0 y:0 s:ZoneAlice"));
            Assert.Equal(new[] { "&kqreward 1" }, FromCentral("5 12 s:ZoneAlice y:1"));
            Assert.Equal(new[] { "&learnskill 5001" }, FromCentral("5 15 s:ZoneBob i:5001"));
            Assert.Equal(new[] { "&learnpassive 6001" }, FromCentral("5 16 s:ZoneBob i:6001"));
            // A mob or item missing from the tables still reaches the zone server.
            Assert.Equal(new[] { "&mobbreed Nobody 1 0 0 1", "&mobbreed Nobody 1 0 0 1" }, FromCentral("5 3 s:Nobody i:1 b:0 s:GM"));
            Assert.Equal(new[] { "&makeitem Nothing" }, FromCentral("5 6 s:ZoneBob s:Nothing b:0 y:0 b:0 y:0 y:1 b:0 s:GM"));

            // Shouts went to the players named, the colour to everyone.
            Assert.Equal(new[] { "GM has spawned 2x Slime at your location.", "GM has given you 3x HP Potion." }, Shouts(ClientGetsUntilMarker(Alice, 0)));
            Assert.Equal(new[] { "GM has spawned 2x Slime at your location.", "GM has spawned 1x Goblin at your location.", "GM has given you 3x HP Potion." }, Shouts(ClientGetsUntilMarker(Bob, 1)));
            Suite.CentralServer.Send("@FilterZone1 5 17 y:200 y:201 y:202");
            Assert.Equal(new byte[] { 200, 201, 202 }, Expect(Alice, 6, 14).PacketReader.ReadBytes(3));
            Assert.Equal(new byte[] { 200, 201, 202 }, Expect(Bob, 6, 14).PacketReader.ReadBytes(3));
            // 5/17 set the colour that every later ready sends, so it is put back to 255 for the
            // tests that follow.
            Program.R = Program.G = Program.B = 255;

            SharedTablesReload();
        }

        private static void SharedTablesReload()
        {
            SHN.SHNFile Before = Program.MapInfo;
            Suite.CentralServer.Send("@FilterZone1 2 4");
            // 2/4 loads the tables again, giving a new MapInfo object with the same rows.
            Assert.True(Suite.WaitFor(() => Program.MapInfo != Before));
            Assert.Equal(Before.Table.Rows.Count, Program.MapInfo.Table.Rows.Count);
        }

        // Commands.

        /// <summary>
        /// What this zone sent to central, as central prints it: "header type hex".
        /// </summary>
        private static string SentToCentral(Action Send)
        {
            int Seen = Suite.CentralServer.Screen.Count;
            Send();
            string Line = null;
            // The first line this zone sent to central after Send.
            Assert.True(Suite.WaitFor(() => (Line = Suite.CentralServer.Screen.Skip(Seen).FirstOrDefault(Text => Text.StartsWith("[Central] FilterZone1 -> all: "))) != null));
            return Line.Substring("[Central] FilterZone1 -> all: ".Length);
        }

        [Fact]
        public void CentralCommandsGoToCentralInTheLayoutsTheZonesRead()
        {
            Peer Alice = Login("ZoneAlice");
            Peer Bob = Login("ZoneBob");
            foreach (string Flag in new[] { "SpawnMobAll", "SpawnMobPlayer", "ItemAll", "GiveItem", "Tp", "TpAll", "Map", "SetLevel", "Abstate", "KQReward", "RunCommand", "CanWalk", "Disconnect" })
                SetPermission("ZoneAlice", Flag, true);

            // Central relays each one to every zone, this one included.
            Func<string, List<string>> Relay = Line => Marked(() => SentToCentral(() => Alice.Send("8 1 s:" + Line)));
            Assert.Equal(new[] { "&mobbreed Slime 1 0 0 1", "&mobbreed Slime 1 0 0 1" }, Relay("&spawnmoball Slime 1 0"));
            Assert.Equal(new[] { "&makeitem HPPotion 4 2" }, Relay("&giveitem ZoneBob HPPotion 4 2 1 0"));
            Assert.Equal(new[] { "&pfind ZoneAlice" }, Relay("&tp ZoneBob ZoneAlice"));
            Assert.Equal(new[] { "&linkto Eld 7 8" }, Relay("&map ZoneBob Eld 7 8"));
            Assert.Equal(new[] { "&setabstate StaSpeedUp 5000" }, Relay("&abstate ZoneBob StaSpeedUp 5000"));

            // The others' layouts, as Local5Handle reads them (what it does with them:
            // CentralCommandsReachTheRightPlayers).
            Func<string, string> Layout = Line => { string Sent = null; Marked(() => Sent = SentToCentral(() => Alice.Send("8 1 s:" + Line))); return Sent; };
            // These are the exact bytes the other zones read. Changing the field order or types
            // here breaks their reading.
            Assert.Equal("5 4 075a6f6e65426f6205536c696d650200000001095a6f6e65416c696365", Layout("&spawnmobplayer ZoneBob Slime 2 1"));
            Assert.Equal("5 5 084850506f74696f6e0103010200095a6f6e65416c696365", Layout("&itemall HPPotion 3 2 0"));
            Assert.Equal("5 8 095a6f6e65416c696365", Layout("&tpall ZoneAlice"));
            Assert.Equal("5 10 075a6f6e65426f6209", Layout("&setlevel ZoneBob 9"));
            Assert.Equal("5 12 075a6f6e65426f6201", Layout("&kqreward ZoneBob 1"));
            Assert.Equal("5 13 075a6f6e65426f6210266e6f74696365206869207468657265", Layout("&runcommand ZoneBob &notice hi there"));

            Relay("&canwalk ZoneBob 0");
            Assert.True(Suite.WaitFor(() => !Player("ZoneBob").CanWalk));

            // Disconnect as FilterDiscord sends it: sID, with message, "Server", message.
            Assert.Equal("4 7 075a6f6e65426f6201065365727665720462796521", SentToCentral(() => Alice.Send("8 1 s:&disconnect ZoneBob bye!")));
        }

        [Fact]
        public void LocalCommandsActForTheCaller()
        {
            Peer Alice = Login("ZoneAlice");
            foreach (string Flag in new[] { "SpawnMob", "Item", "HidePlayers" })
                SetPermission("ZoneAlice", Flag, true);

            Alice.Send("8 1 s:&spawnmob Slime 3");
            Alice.Send("8 1 s:&item HPPotion");
            // Command names are matched regardless of case.
            Alice.Send("8 1 s:&ITEM HPPotion 2 1");
            Assert.Equal(new[] { "&mobbreed Slime 3", "&makeitem HPPotion", "&makeitem HPPotion 2 1" }, Chat(ServerGetsUntilMarker(Alice)));

            // Hidden players are neither shown nor remembered, and normal chat is off until the
            // second ready after the command.
            Assert.Empty(Try(Alice, "8 1 s:&hideplayers"));
            SendTo(0, 7, 6, OutPacket => { OutPacket.PacketWriter.Write((ushort)12); OutPacket.WriteString("ZoneBob", 16); });
            Assert.Empty(Try(Alice, "8 1 s:hello"));
            List<Packet> AtClient = ClientGetsUntilMarker(Alice, 0);
            Assert.DoesNotContain(AtClient, InPacket => InPacket.Header == 7);
            Assert.Contains(Shouts(AtClient), Text => Text.StartsWith("Sorry the normal chat is disabled"));
            Assert.DoesNotContain(Player("ZoneAlice").MapObjects.ToArray(), Seen => Seen.MapObjectID == 12);
            // The first ready after the command keeps players hidden; the second shows them again.
            Try(Alice, "6 3");
            Assert.False(Player("ZoneAlice").ShowPlayers);
            Try(Alice, "6 3");
            Assert.True(Player("ZoneAlice").ShowPlayers);
        }

        [Fact]
        public void CommandsWithoutTheFlagAreRefusedAndOtherCommandsPassOnlyWithTheirFlag()
        {
            Peer Alice = Login("ZoneAlice");
            foreach (string Flag in new[] { "SpawnMob", "Tp", "OtherCommands" })
                SetPermission("ZoneAlice", Flag, false);
            Suite.Sql("DELETE FROM Filter..tNoCommandMaps WHERE sMap = 'Arena'");
            Suite.Sql("INSERT INTO Filter..tNoCommandMaps (sMap) VALUES ('Arena')");

            Assert.Empty(Try(Alice, "8 1 s:&spawnmob Slime 1"));
            // Without Tp, nothing goes to central either.
            Assert.Empty(SentToCentralOrNothing(() => Try(Alice, "8 1 s:&tp ZoneBob ZoneAlice")));
            Assert.Empty(Try(Alice, "8 1 s:&notice hello"));
            // Arena is in tNoCommandMaps, so even with OtherCommands the command is refused there.
            Place(0, "ZoneAlice", "Arena", 1, 1, 1);
            SetPermission("ZoneAlice", "OtherCommands", true);
            Assert.Empty(Try(Alice, "8 1 s:&notice hello"));
            Place(0, "ZoneAlice", "Rou", 1, 1, 1);
            Assert.Equal(new[] { "&notice hello" }, Chat(Try(Alice, "8 1 s:&notice hello")));
            Assert.Equal(new[]
            {
                "The command \"&spawnmob\" is unknown or you are not allowed to use it.",
                "The command \"&tp\" is unknown or you are not allowed to use it.",
                "The command \"&notice\" is unknown or you are not allowed to use it.",
                "Commands cannot be used in this map."
            }, Shouts(ClientGetsUntilMarker(Alice, 0)));
        }

        /// <summary>
        /// Runs Send and gives what this zone sent to central meanwhile: nothing, when nothing was sent.
        /// </summary>
        private static List<string> SentToCentralOrNothing(Action Send)
        {
            int Seen = Suite.CentralServer.Screen.Count;
            Send();
            return Suite.CentralServer.Screen.Skip(Seen).Where(Text => Text.StartsWith("[Central] FilterZone1 -> all: ")).ToList();
        }

        [Fact]
        public void CentralsRunCommandSkipsThePermissionCheck()
        {
            Peer Alice = Login("ZoneAlice");
            Peer Bob = Login("ZoneBob");
            SetPermission("ZoneAlice", "SpawnMob", false);
            // Central's 5/13 runs the command although SpawnMob is off.
            Assert.Equal(new[] { "&mobbreed Slime 2" }, FromCentral("5 13 s:ZoneAlice s:&spawnmob Slime 2"));
        }

        [Fact]
        public void BadOrMissingArgumentsGetTheUsage()
        {
            Peer Alice = Login("ZoneAlice");
            foreach (string Flag in new[] { "SpawnMob", "SetLevel", "CanWalk" })
                SetPermission("ZoneAlice", Flag, true);

            // None of these bad forms reaches the zone server or central, and each gets its usage
            // line. A level of 300 is refused while 9 passes in the layout test, and &canwalk
            // takes only 0 or 1.
            Assert.Empty(SentToCentralOrNothing(() =>
            {
                Assert.Empty(Try(Alice, "8 1 s:&spawnmob Slime"));
                Assert.Empty(Try(Alice, "8 1 s:&spawnmob Slime many"));
                Assert.Empty(Try(Alice, "8 1 s:&setlevel ZoneBob 300"));
                Assert.Empty(Try(Alice, "8 1 s:&canwalk ZoneBob 2"));
            }));
            Assert.Equal(new[]
            {
                "Usage: &spawnmob <mob> <count>",
                "Usage: &spawnmob <mob> <count>",
                "Usage: &setlevel <player> <level>",
                "Usage: &canwalk <player> <0|1>"
            }, Shouts(ClientGetsUntilMarker(Alice, 0)));
        }
    }
}
