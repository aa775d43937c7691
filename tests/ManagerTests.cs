using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using FilterAPI.Networking;

using FilterManager;
using FilterManager.ManagerNetworking;

using GamePeer;

using Xunit;

namespace FilterTests
{
    /// <summary>
    /// FilterManager started once behind the licence check (Service.Start), with central from the
    /// suite; each test has its own world-manager stand-in and a game client stand-in on the listener.
    /// </summary>
    public class ManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test. This flag makes sure the service and its Auth
        /// are started only once.
        /// </summary>
        private static int Started;
        /// <summary>
        /// This fills the bytes before the key in a transfer packet; the key follows as a 64-byte
        /// field.
        /// </summary>
        private static readonly string Zeros = "x:" + new string('0', 0x24);

        private readonly List<Peer> Peers = new List<Peer>();
        private Peer Server;
        private Peer Client;

        public ManagerTests()
        {
            // Exchange returns the old value, so only the first constructor to run sees 0.
            if (Interlocked.Exchange(ref Started, 1) == 0)
            {
                Program.Auth = Suite.NewAuth();
                Program.Auth.ConfigValues["ManagerBindPort"] = Suite.FreePort().ToString();
                new Service().Start();
                Assert.True(Suite.WaitFor(() => Suite.CentralServer.Screen.Contains("[Central] FilterManager connected")));
            }
            Connect(out Server, out Client);
        }

        public void Dispose()
        {
            // Closing every connection opened in this test makes the filter drop its clients
            // before the next test.
            foreach (Peer Each in Peers)
                foreach (Client Connection in Each.ConnectionList())
                    Connection.Dispose();
        }

        [Fact]
        public void PacketsPassBothWaysWithTheClientsDecrypted()
        {
            Client.Send("9 9 s:through the filter");
            Assert.Equal("through the filter", Take(Server, 9, 9).PacketReader.ReadString());
            Server.Send("9 10 s:and back");
            Assert.Equal("and back", Take(Client, 9, 10).PacketReader.ReadString());
        }

        [Fact]
        public void TransferKeysFromCentralLetTheClientIn()
        {
            Peer Server2, Client2;
            Connect(out Server2, out Client2);
            // A key granted by central (3/3) and one reported as succeeded (4/4) both have to let
            // the client in under their nUserNo.
            string Key = Central("3 3 i:42 s:{0}");
            string SucceededKey = Central("4 4 b:1 s:{0} i:43");

            Client.Send(Transfer(Key));
            Client2.Send(Transfer(SucceededKey));

            // An accepted transfer is passed on to the server as 3/15.
            Take(Server, 3, 15);
            Take(Server2, 3, 15);
            Assert.Equal(42, Of(Client).nUserNo);
            Assert.Equal(43, Of(Client2).nUserNo);
        }

        [Fact]
        public void UnknownFailedOrShortKeysAndHighSlotsClose()
        {
            string FailedKey = Central("4 4 b:0 s:{0}");
            string Key = Central("3 3 i:44 s:{0}");

            // Each case gets its own connection: a key central never sent, a failed key, a key
            // shorter than 64 bytes, and a good key followed by a request for slot 5. Every one
            // must end with the filter closing the client.
            foreach (string[] Lines in new[]
            {
                new[] { Transfer(Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")) },
                new[] { Transfer(FailedKey) },
                new[] { string.Format("3 15 {0} f64:short", Zeros) },
                new[] { Transfer(Key), "4 1 y:5" }
            })
            {
                Peer Server2, Client2;
                Connect(out Server2, out Client2);
                foreach (string Line in Lines)
                    Client2.Send(Line);
                // Lines[0] names the failing case.
                Assert.True(Suite.WaitFor(() => Client2.ConnectionList().Count == 0), Lines[0]);
            }
        }

        [Fact]
        public void SelectRecordsTheCharacterAndBackToSelectClearsIt()
        {
            int nCharNo = LogIn(Server, Client, "Selecter");
            ManagerClient Manager = Of(Client);
            Assert.Equal("Selecter", Manager.sID);
            Assert.Equal(nCharNo, Manager.nCharNo);
            Suite.Sql("INSERT INTO Filter..tParties (nCharNo, sID, sPartyID) VALUES (@nCharNo, @sID, @sPartyID)", "@nCharNo", nCharNo, "@sID", "Selecter", "@sPartyID", "P1");

            Client.Send("3 24");

            Take(Server, 3, 24);
            // Going back to select has to reset both fields and remove the character's tParties
            // rows.
            Assert.Equal(-1, Manager.nCharNo);
            Assert.Equal(string.Empty, Manager.sID);
            Assert.Equal(0, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tParties WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
        }

        [Fact]
        public void TheZoneAddressIsTheTransferAddress()
        {
            Server.Send("4 3 f16:10.1.2.3 H:9123");

            Packet Address = Take(Client, 4, 3);
            // The world manager's zone address is replaced with ManagerTransferIP, and the port is
            // passed on unchanged.
            Assert.Equal(Program.Auth.ConfigValues["ManagerTransferIP"], Address.ReadString(16));
            Assert.Equal(9123, Address.PacketReader.ReadUInt16());
        }

        [Fact]
        public void CreateRefusesTakenOrOddNamesAndSeedsTheCreatedCharacter()
        {
            Suite.Sql("INSERT INTO Character..tCharacter (sID) VALUES (@sID)", "@sID", "Taken");

            // JobGender 132: male, class 1.
            Client.Send("5 1 y:1 f16:Taken y:132 y:1 y:1 y:1");
            // A taken name, or one with a character the filter refuses, is answered with 5/4 and
            // never reaches the server.
            Take(Client, 5, 4);
            Client.Send("5 1 y:1 f16:Odd_Name y:132 y:1 y:1 y:1");
            Take(Client, 5, 4);
            Client.Send("5 1 y:1 f16:Created y:132 y:1 y:1 y:1");
            Packet Request = Take(Server, 5, 1);
            Request.PacketReader.ReadByte();
            Assert.Equal("Created", Request.ReadString(16));

            // The row the world manager would write is inserted here, so the 5/6 reply can find
            // the new character.
            Suite.Sql("INSERT INTO Character..tCharacter (sID) VALUES (@sID)", "@sID", "Created");
            int nCharNo = Program.SQL.GetnCharNoFromsID("Created");
            Server.Send("5 6 y:1");

            Take(Client, 5, 6);
            // The seeded values come from the CharacterCreate table the suite loads.
            Assert.Equal(10, Convert.ToInt32(Suite.Sql("SELECT nLevel FROM Character..tCharacter WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(101000, Convert.ToInt32(Suite.Sql("SELECT nMoney FROM Character..tCharacter WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(1000, Convert.ToInt32(Suite.Sql("SELECT nExp FROM Character..tCharacter WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(50, Convert.ToInt32(Suite.Sql("SELECT nFame FROM Character..tCharacter WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT nAdminLevel FROM Character..tCharacter WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(7, Convert.ToInt32(Suite.Sql("SELECT nMasterCharNo FROM Character..tHolyPromise WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(8, Convert.ToInt32(Suite.Sql("SELECT nFriendCharNo FROM Character..tFriend WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
            Assert.Equal(2, Convert.ToInt32(Suite.Sql("SELECT nSkillID FROM Character..tSkill WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo)));
        }

        [Fact]
        public void ChatIsLoggedAndItsWordsReplacedOnTheWayToTheServer()
        {
            Peer Server2, Client2;
            Connect(out Server2, out Client2);
            LogIn(Server, Client, "Talker");
            LogIn(Server2, Client2, "Hearer");

            Client.Send("8 12 f16:Hearer s:you stupid one");
            // The curly apostrophe must reach the server and the log as a straight one.
            Client.Send("8 20 s:it’s a stupid plan");
            Client.Send("38 104 s:so stupid");

            Packet Whispered = Take(Server, 8, 12);
            Assert.Equal("Hearer", Whispered.ReadString(16));
            Assert.Equal("you silly one", Whispered.PacketReader.ReadString());
            Assert.Equal("it's a silly plan", Take(Server, 8, 20).PacketReader.ReadString());
            Assert.Equal("so silly", Take(Server, 38, 104).PacketReader.ReadString());
            // The logs keep the words as typed; only the copy sent to the server has the
            // replacement.
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tWhisper WHERE sID = @sID AND sIDReceive = @sIDReceive AND sMessage = @sMessage", "@sID", "Talker", "@sIDReceive", "Hearer", "@sMessage", "you stupid one")));
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tParty WHERE sID = @sID AND sMessage = @sMessage", "@sID", "Talker", "@sMessage", "it's a stupid plan")));
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tAcademy WHERE sID = @sID AND sMessage = @sMessage", "@sID", "Talker", "@sMessage", "so stupid")));
        }

        [Fact]
        public void RefusedChatIsAnsweredAndKeptFromTheServer()
        {
            // Each refusal is answered as a 8/13 whisper from "Server", and nothing goes to the
            // server.
            Client.Send("8 12 f16:Nobody s:hello");
            Assert.Equal("Server: Nobody is not online.", Whisper(Take(Client, 8, 13)));
            Client.Send("8 20 s:café");
            Assert.Equal("Server: Please do not use \"é\" in your message.", Whisper(Take(Client, 8, 13)));
            Client.Send("38 104 s:a badword");
            Assert.Equal("Server: You are not allowed to say badword in your message.", Whisper(Take(Client, 8, 13)));

            // With ManagerFeaturePSF off, the text passes through with no replacement or refusal.
            // Auth is shared by every test in the class, so it is set back afterwards.
            Program.Auth.ConfigValues["ManagerFeaturePSF"] = "False";
            Client.Send("8 20 s:a stupid badword");
            Assert.Equal("a stupid badword", Take(Server, 8, 20).PacketReader.ReadString());
            Program.Auth.ConfigValues["ManagerFeaturePSF"] = "True";
        }

        [Fact]
        public void AcademyRewardsOverTheCapOrOfUnknownLevelsAreRefused()
        {
            // 100001 is one over the level-20 cap, and the 100000 in the last packet is accepted.
            Client.Send("38 57 y:1 y:20 l:100001");
            Assert.Equal("Server: The reward for level 20 may be at most 10 silver.", Whisper(Take(Client, 8, 13)));
            // Levels 21 and 255 have no cap entry, so these packets are dropped without a reply.
            Client.Send("38 57 y:1 y:21 l:5");
            Client.Send("38 57 y:1 y:255 l:999999999");
            Client.Send("38 57 y:2 y:20 l:100000 y:40 l:500000");

            // Only the two-entry packet gets through; its first byte is that count.
            Assert.Equal(2, Take(Server, 38, 57).PacketReader.ReadByte());
            Assert.True(Client.Received.IsEmpty);
        }

        [Fact]
        public void CentralMessagesReachEveryPlayerOrOne()
        {
            Peer Server2, Client2;
            Connect(out Server2, out Client2);
            LogIn(Server, Client, "Reader");

            // A 0 flag goes out as a whisper (8/13) and a 1 as 8/17. 4/9 goes only to the named
            // character.
            Central("4 8 y:0 s:Admin s:to all");
            Central("4 8 y:1 s:Admin s:world news");
            Central("4 9 s:Reader y:0 s:Admin s:to you");
            Central("4 9 s:Reader y:1 s:Admin s:world you");

            foreach (Peer Each in new[] { Client, Client2 })
            {
                Assert.Equal("Admin: to all", Whisper(Take(Each, 8, 13)));
                Assert.Equal("world news", Take(Each, 8, 17).PacketReader.ReadString());
            }
            Assert.Equal("Admin: to you", Whisper(Take(Client, 8, 13)));
            Assert.Equal("world you", Take(Client, 8, 17).PacketReader.ReadString());
            // Client2 never logged in as Reader, so it gets nothing from the 4/9 messages.
            Assert.True(Client2.Received.IsEmpty);
        }

        [Fact]
        public void CentralDisconnectsOnePlayerOrAll()
        {
            Peer Server2, Client2, Server3, Client3;
            Connect(out Server2, out Client2);
            Connect(out Server3, out Client3);
            LogIn(Server, Client, "Kicked");

            Central("4 7 s:Kicked b:1 s:Admin s:bye");

            Assert.Equal("Admin: bye", Whisper(Take(Client, 8, 13)));
            Assert.True(Suite.WaitFor(() => Client.ConnectionList().Count == 0));
            Assert.Single(Client2.ConnectionList());

            Central("4 6 b:0 s:Admin s:unsent");

            // 4/6 has to close every remaining client and leave ManagerClients empty.
            Assert.True(Suite.WaitFor(() => Client2.ConnectionList().Count + Client3.ConnectionList().Count == 0 && Program.ManagerClients.IsEmpty));
        }

        [Fact]
        public void ReloadWarnsThePlayersAndReloadsTheTables()
        {
            // A reload is detected by comparing references, because it replaces the SlanderFilter
            // object.
            object Before = Program.SlanderFilter;

            Central("2 4");

            Assert.StartsWith("Server: The server is initializing a reload", Whisper(Take(Client, 8, 13)));
            Assert.True(Suite.WaitFor(() => Program.SlanderFilter != Before && Program.CharacterCreate.Table.Rows.Count > 0));
        }

        /// <summary>
        /// A world-manager stand-in on a free port, and a game client through the filter to it, past
        /// the crypto hand-off.
        /// </summary>
        private void Connect(out Peer NewServer, out Peer NewClient)
        {
            int Port = Suite.FreePort();
            // This is set before the client connects, so the link the filter opens for it goes to
            // this NewServer.
            Program.Auth.ConfigValues["ManagerConnectPort"] = Port.ToString();
            NewServer = Peer.StartServer(Port);
            NewClient = Peer.StartClient("127.0.0.1", Convert.ToInt32(Program.Auth.ConfigValues["ManagerBindPort"]));
            Peers.Add(NewServer);
            Peers.Add(NewClient);
            // 2/7 has to arrive before anything else is sent.
            Take(NewClient, 2, 7);
        }

        /// <summary>
        /// Logs a new account in with a key from central and selects its character sID in slot 0.
        /// </summary>
        private int LogIn(Peer ToServer, Peer FromClient, string sID)
        {
            // Starting at 1000 keeps this account away from the fixed numbers other tests use.
            int nUserNo = new Random().Next(1000, int.MaxValue);
            Suite.Sql("INSERT INTO Character..tCharacter (nUserNo, sID, nSlotNo) VALUES (@nUserNo, @sID, 0)", "@nUserNo", nUserNo, "@sID", sID);
            FromClient.Send(Transfer(Central("3 3 i:" + nUserNo + " s:{0}")));
            // Slot 0 matches the nSlotNo the row was inserted with.
            FromClient.Send("4 1 y:0");
            Take(ToServer, 3, 15);
            Take(ToServer, 4, 1);
            return Program.SQL.GetnCharNoFromsID(sID);
        }

        /// <summary>
        /// Sends Line from central to FilterManager, with a new 64-character key in place of {0};
        /// returns the key once FilterManager holds it.
        /// </summary>
        private static string Central(string Line)
        {
            // Two GUIDs in "N" form give 64 hex characters, enough to fill the f64 field.
            string Key = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Suite.CentralServer.Send("@FilterManager " + string.Format(Line, Key));
            if (Line.Contains("{0}"))
                Assert.True(Suite.WaitFor(() => Program.GrabbednUserNos.ContainsKey(Key)));
            return Key;
        }

        private static string Transfer(string Key)
        {
            return string.Format("3 15 {0} f64:{1}", Zeros, Key);
        }

        private static Packet Take(Peer From, byte Header, byte Type)
        {
            Packet Next = null;
            // Received is filled by the peer's own thread, so the queue is polled until a packet
            // arrives.
            Assert.True(Suite.WaitFor(() => From.Received.TryDequeue(out Next)), string.Format("no {0}/{1}", Header, Type));
            Assert.Equal(Header + "/" + Type, Next.Header + "/" + Next.Type);
            return Next;
        }

        /// <summary>
        /// "Sender: Message" of a whisper to the client.
        /// </summary>
        private static string Whisper(Packet Whispered)
        {
            string Sender = Whispered.ReadString(16);
            // There is one byte between the sender's name and the message.
            Whispered.PacketReader.ReadByte();
            return Sender + ": " + Whispered.PacketReader.ReadString();
        }

        private static ManagerClient Of(Peer GameClient)
        {
            // The client's local endpoint is what the filter records as ClientEndPoint.
            System.Net.EndPoint Local = GameClient.ConnectionList()[0].ClientSocket.LocalEndPoint;
            return Program.ManagerClients.Values.First(Manager => Manager.ClientEndPoint.Equals(Local));
        }
    }
}
