using System;
using System.Collections.Generic;
using System.Data.SqlClient;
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
                    BindPort = Suite.FreePort();
                    int ConnectPort = Suite.FreePort();
                    Auth.ConfigValues["Zone1BindPort"] = BindPort.ToString();
                    Auth.ConfigValues["Zone1ConnectPort"] = ConnectPort.ToString();
                    Server = Peer.StartServer(ConnectPort);

                    Program.ZoneID = "1";
                    Program.Auth = Auth;
                    new Service().Start();
                    Assert.True(Suite.WaitFor(() => Suite.CentralServer.Screen.Contains("[Central] FilterZone1 connected")));

                    foreach (string[] Character in new string[][] { new[] { "ZoneAlice", "1", "1" }, new[] { "ZoneBob", "2", "2" }, new[] { "ZoneCarol", "3", "3" } })
                    {
                        Sql("INSERT INTO Character..tCharacter (nUserNo, sID, nClass) VALUES (@nUserNo, @sID, @nClass)", "@nUserNo", Convert.ToInt32(Character[1]), "@sID", Character[0], "@nClass", Convert.ToInt32(Character[2]));
                    }
                }
            }
            Packet Dropped;
            while (Server.Received.TryDequeue(out Dropped)) { }
        }

        public void Dispose()
        {
            foreach (Peer Client in Clients)
            {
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
            Assert.True(Suite.WaitFor(() => Client.Ready && Server.ConnectionList().Count == Clients.Count));
            Client.Send("6 1 H:0 f16:" + sID);
            Assert.True(Suite.WaitFor(() => Player(sID) != null && Player(sID).nCharNo != 0));
            Expect(Server, 6, 1);
            return Client;
        }

        private static ZoneClient Player(string sID)
        {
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
            SendTo(Connection, 4, 56, P => { P.PacketWriter.Write(new byte[58]); P.WriteString(Map, 12); P.PacketWriter.Write(X); P.PacketWriter.Write(Y); });
            SendTo(Connection, 6, 2, P => P.PacketWriter.Write(MapObjectID));
            Assert.True(Suite.WaitFor(() => Player(sID).sMap == Map && Player(sID).MapObjectID == MapObjectID));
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
        /// Everything Client gets up to a marker packet (1/3) the zone server sends on Connection after it.
        /// </summary>
        private List<Packet> ClientGetsUntilMarker(Peer Client, int Connection)
        {
            SendTo(Connection, 1, 3, P => { });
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
            return Packets.Where(P => P.Header == 8 && P.Type == 1).Select(P => { P.SetHeaderAndType(); return P.PacketReader.ReadString(); }).ToList();
        }

        /// <summary>
        /// The text of the "Server" shouts (8/31) in Packets.
        /// </summary>
        private static List<string> Shouts(IEnumerable<Packet> Packets)
        {
            return Packets.Where(P => P.Header == 8 && P.Type == 31).Select(P => { P.SetHeaderAndType(); P.ReadString(16); P.PacketReader.ReadByte(); return P.PacketReader.ReadString(); }).ToList();
        }

        private static object Sql(string Text, params object[] Parameters)
        {
            using (SqlConnection Connection = new SqlConnection(Program.Auth.ConfigValues["SQLConnectionString"]))
            using (SqlCommand Command = Connection.CreateCommand())
            {
                Connection.Open();
                Command.CommandText = Text;
                for (int I = 0; I < Parameters.Length; I += 2)
                    Command.Parameters.AddWithValue((string)Parameters[I], Parameters[I + 1]);
                return Command.ExecuteScalar();
            }
        }

        private static void SetPermission(string sID, string Permission, bool Value)
        {
            int nCharNo = Convert.ToInt32(Sql("SELECT nCharNo FROM Character..tCharacter WHERE sID = @sID", "@sID", sID));
            if (Convert.ToInt32(Sql("SELECT COUNT(*) FROM Filter..tPermissions WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)) == 0)
                Sql("INSERT INTO Filter..tPermissions (nCharNo) VALUES (@nCharNo)", "@nCharNo", nCharNo);
            Sql(string.Format("UPDATE Filter..tPermissions SET b{0} = @Value WHERE nCharNo = @nCharNo", Permission), "@Value", Value, "@nCharNo", nCharNo);
        }

        // Login and ready.

        [Fact]
        public void LoginPassesOnlyCharactersThatExist()
        {
            Peer Alice = Login("ZoneAlice");
            Assert.Equal(Convert.ToInt32(Sql("SELECT nCharNo FROM Character..tCharacter WHERE sID = 'ZoneAlice'")), Player("ZoneAlice").nCharNo);
            Assert.Equal(1, Player("ZoneAlice").nUserNo);

            Peer Nobody = Peer.StartClient("127.0.0.1", BindPort);
            Clients.Add(Nobody);
            Assert.True(Suite.WaitFor(() => Nobody.Ready));
            Nobody.Send("6 1 H:0 f16:ZoneNobody");
            Assert.DoesNotContain(ServerGetsUntilMarker(Nobody), P => P.Header == 6 && P.Type == 1);
        }

        [Fact]
        public void ReadyGivesAdminLevelColourGreetingRewardsAndJoinQueues()
        {
            Peer Alice = Login("ZoneAlice");
            int nCharNo = Player("ZoneAlice").nCharNo;
            Sql("DELETE FROM Filter..tPermissions WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo);
            Sql("INSERT INTO Filter..tJoinCommands (nCharNo, sCommand) VALUES (@nCharNo, '&notice joined')", "@nCharNo", nCharNo);
            Sql("INSERT INTO Filter..tJoinMessages (nCharNo, sMessage) VALUES (@nCharNo, 'Welcome back')", "@nCharNo", nCharNo);
            Sql("DELETE FROM Filter..tMapRate WHERE sMap = 'Rou'");
            Sql("INSERT INTO Filter..tMapRate (sMap, nItemRate, nExpRate) VALUES ('Rou', 3, 2)");
            Place(0, "ZoneAlice", "Rou", 150, 150, 1);

            Alice.Send("6 3");

            List<Packet> AtServer = ServerGetsUntilMarker(Alice);
            Assert.Equal(6, AtServer[0].Header);
            Assert.Equal(3, AtServer[0].Type);
            // Map rates, the first-login item of class 1 (CharacterCreate), then the join command.
            Assert.Equal(new[] { "&expbonus Rou 2", "&itembonus Rou 3", "&makeitem ShortSword 1", "&notice joined" }, Chat(AtServer));
            List<Packet> AtClient = ClientGetsUntilMarker(Alice, 0);
            Packet Colour = AtClient.First(P => P.Header == 6 && P.Type == 14);
            Assert.Equal(new byte[] { 255, 255, 255 }, Colour.PacketReader.ReadBytes(3));
            int LuckyNumber = Convert.ToInt32(Sql("SELECT nLuckyNo FROM Filter..tLuckyNumbers WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo));
            Assert.Contains(Shouts(AtClient), Text => Text.StartsWith("Hello ZoneAlice (:") && Text.EndsWith("your lucky number is: " + LuckyNumber + "."));
            Assert.Contains("Welcome back", Shouts(AtClient));
            Assert.Equal(100, Convert.ToInt32(Sql("SELECT nAdminLevel FROM Character..tCharacter WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(1, Convert.ToInt32(Sql("SELECT COUNT(*) FROM Filter..tPermissions WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(0, Convert.ToInt32(Sql("SELECT COUNT(*) FROM Filter..tJoinCommands WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(0, Convert.ToInt32(Sql("SELECT COUNT(*) FROM Filter..tJoinMessages WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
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
            Assert.Equal(0, Convert.ToInt32(Sql("SELECT nAdminLevel FROM Character..tCharacter WHERE sID = 'ZoneAlice'")));
        }
    }
}
