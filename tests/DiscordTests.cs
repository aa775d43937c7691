using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using DSharpPlus;
using DSharpPlus.EventArgs;
using DSharpPlus.Net.WebSocket;
using FilterAPI;
using FilterAPI.Networking;
using FilterDiscord;
using FilterDiscord.LocalHandlers;
using FilterDiscord.LocalNetworking;

using Xunit;

namespace FilterTests
{
    /// <summary>
    /// FilterDiscord behind the licence check and the bot token: Program's statics as Main sets them after
    /// Auth, and DClient a stand-in client carrying Program's own handlers, as RunBotAsync wires them.
    /// </summary>
    public class DiscordTests
    {
        /// <summary>
        /// The first line of DiscordAdminIDs.txt in the test output folder gives the id that every
        /// "admin" case sends as.
        /// </summary>
        private static readonly ulong Admin = Convert.ToUInt64(File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DiscordAdminIDs.txt"))[0]);
        /// <summary>
        /// Built once for the whole class, so every test shares this client, Program's statics and
        /// the central link.
        /// </summary>
        private static readonly DiscordClient Bot = StartBot();

        private static DiscordClient StartBot()
        {
            Program.Auth = Suite.NewAuth();
            Program.SQL = new Database(Program.Auth);
            Program.LocalHandlers = new LocalHandlerLoader();
            Program.LocalClient = new LocalClient();

            DiscordClient Client = new DiscordClient(new DiscordConfiguration { TokenType = TokenType.Bot, AutoReconnect = true });
            // DClient is a private static, so it is set by reflection before any handler can read
            // it.
            typeof(Program).GetField("DClient", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Client);
            Client.SetWebSocketClient<WebSocketSharpClient>();
            Client.Ready += (Func<ReadyEventArgs, Task>)Delegate.CreateDelegate(typeof(Func<ReadyEventArgs, Task>), typeof(Program).GetMethod("DClient_Ready", BindingFlags.NonPublic | BindingFlags.Static));
            // DClient_MessageCreated is an instance method, so it has to be bound to a Program
            // object.
            Client.MessageCreated += (Func<MessageCreateEventArgs, Task>)Delegate.CreateDelegate(typeof(Func<MessageCreateEventArgs, Task>), new Program(), typeof(Program).GetMethod("DClient_MessageCreated", BindingFlags.NonPublic | BindingFlags.Instance));
            // Waits for LocalClient to connect before any test sends to the central through it.
            Suite.WaitFor(() => Program.LocalClient.ClientSocket.Connected);
            return Client;
        }

        [Fact]
        public void DisconnectPlayerSendsTheDisconnectPacketToCentralAndAnswers()
        {
            Assert.Contains("for the sID 'Alice', with the message 'You have been disconnected by server.'.", Tell(Admin, "&DP Alice true"));
            Assert.True(CentralGot("Alice", true, "You have been disconnected by server."));

            Assert.Contains("for the sID 'Bob', with the message 'See you soon'", Tell(Admin, "&DisconnectPlayer Bob true See you soon"));
            Assert.True(CentralGot("Bob", true, "See you soon"));
        }

        [Fact]
        public async Task DeleteSkillRemovesTheSkillAndWithTrueFirstDisconnects()
        {
            int nCharNo = Character("Skilled");
            Program.SQL.InserttSkill(nCharNo, 1001);
            Program.SQL.InserttSkill(nCharNo, 1002);

            Assert.Contains("'Skilled' no longer has the skill with ID '1001'. Please tell them to relog.", Tell(Admin, "&DS Skilled 1001"));
            Assert.False(Program.SQL.HasSkill(nCharNo, 1001));

            // The command runs on another task because with true it disconnects first; the skill
            // must still exist while the relayed packet is checked, and the answer comes only
            // after the removal.
            Task<string> Answer = Task.Run(() => Tell(Admin, "&DeleteSkill Skilled 1002 true"));
            Assert.True(CentralGot("Skilled", true, "You have been disconnected by the server to remove a skill."));
            Assert.True(Program.SQL.HasSkill(nCharNo, 1002));
            Assert.Contains("'Skilled' no longer has the skill with ID '1002'. They can now login to the server.", await Answer);
            Assert.False(Program.SQL.HasSkill(nCharNo, 1002));
        }

        [Theory]
        [InlineData("admin", "&DP", "You appear to have used the command incorrectly.\nCorrect useage: &DisconnectPlayer/&DP [Required: Charname]")]
        [InlineData("admin", "&DP Alice maybe", "The value you entered for 'SendMessage' is not a valid Boolean.")]
        [InlineData("admin", "&DS Skilled", "You appear to have used the command incorrectly.\nCorrect useage: &DeleteSkill/&DS [Required: Charname]")]
        [InlineData("admin", "&DS Nobody 1", "'Nobody' does not appear to be in the database.")]
        [InlineData("admin", "&DS Skilled 9999", "'Skilled' does not appear to have a skill with the ID '9999'.")]
        [InlineData("admin", "&DS Skilled 1 maybe", "The value you entered for 'DisconnectPlayer' is not a valid Boolean.")]
        [InlineData("admin", "&DS Skilled abc", "'Skilled' does not appear to have a skill with the ID 'abc'.")]
        [InlineData("admin", "&DS Skilled abc true", "'Skilled' does not appear to have a skill with the ID 'abc'.")]
        [InlineData("other", "&DP Alice", "Sorry you are not authorized to use any of my private commands.")]
        [InlineData("admin", "hello", "Sorry I have no idea what to do with what you have asked me.")]
        [InlineData("bot", "&DP Alice", null)]
        public void AnswersUsageRefusalsAndUnknownInput(string Who, string Text, string Expected)
        {
            Character("Skilled");
            // 1 stands for any author who is neither the admin nor the bot itself.
            ulong Author = Who == "admin" ? Admin : Who == "bot" ? Bot.CurrentUser.Id : 1UL;
            string Screen = Tell(Author, Text);
            // With no expected text, the bot must not answer at all, since its own messages are
            // ignored.
            if (Expected == null)
                Assert.DoesNotContain("[Discord @", Screen);
            else
                Assert.Contains($"[Discord @{Author}] {Expected}", Screen);
        }

        [Fact]
        public async Task ReadySetsEveryChannelTopicOfTheGuildToTheServerStats()
        {
            StringWriter Screen = new StringWriter();
            TextWriter Before = Console.Out;
            Console.SetOut(Screen);
            try
            {
                await Bot.ConnectAsync();
                await Bot.ConnectAsync(); // a reconnect fires Ready again
                string Stats = $"{Program.Auth.ConfigValues["ServerName"]} stats || {Suite.Sql("SELECT COUNT(*) FROM Filter..tLoggedInChars")} Online || {Suite.Sql("SELECT COUNT(*) FROM Account..tUser")} Accounts || {Suite.Sql("SELECT COUNT(*) FROM Character..tCharacter")} Characters || {Suite.Sql("SELECT COUNT(*) FROM Character..tGuild")} Guilds";
                Assert.True(Suite.WaitFor(() => Screen.ToString().Contains($"[Discord #general] Topic: {Stats}") && Screen.ToString().Contains($"[Discord #stats] Topic: {Stats}")));
                // Leaves a second before counting, so that a late duplicate topic update from the
                // second Ready has time to show.
                System.Threading.Thread.Sleep(1000);
                // Splitting on the marker gives 2 parts only when exactly one general topic line
                // was printed, even though Ready fired twice.
                Assert.Equal(2, Screen.ToString().Split(new[] { "[Discord #general] Topic:" }, StringSplitOptions.None).Length);
            }
            finally
            {
                Console.SetOut(Before);
            }
        }

        [Fact]
        public void AfterTheCentralLinkIsLostTheBotsCommandsReachCentralAgain()
        {
            LocalClient Before = Program.LocalClient;
            // Disposing the link should make Program replace LocalClient with a new, connected
            // one.
            Before.Dispose();
            Assert.True(Suite.WaitFor(() => Program.LocalClient != Before && Program.LocalClient.ClientSocket.Connected));

            Tell(Admin, "&DP Reconnected true");
            Assert.True(CentralGot("Reconnected", true, "You have been disconnected by server."));
        }

        /// <summary>
        /// Hands the bot a direct message and gives what was written to the console meanwhile.
        /// </summary>
        private static string Tell(ulong Author, string Text)
        {
            StringWriter Screen = new StringWriter();
            TextWriter Before = Console.Out;
            Console.SetOut(Screen);
            try
            {
                // Waits for the handler to finish, so its output lands in Screen before
                // Console.Out is restored.
                Bot.HandDirectMessage(Author, Text).Wait();
            }
            finally
            {
                Console.SetOut(Before);
            }
            return Screen.ToString();
        }

        /// <summary>
        /// Whether the central relayed the disconnect packet 4/7 (sID, show-message, "Server", message).
        /// </summary>
        private static bool CentralGot(string sID, bool ShowMessage, string Message)
        {
            using (Packet Expected = new Packet(4, 7))
            {
                Expected.PacketWriter.Write(sID);
                Expected.PacketWriter.Write(ShowMessage);
                Expected.PacketWriter.Write("Server");
                Expected.PacketWriter.Write(Message);
                byte[] Body;
                Expected.ToArray(out Body);
                // The central prints the packet's bytes after the first three as lowercase hex
                // following "4 7".
                string Line = "-> all: 4 7 " + string.Concat(Body.Skip(3).Select(Value => Value.ToString("x2")));
                return Suite.WaitFor(() => Suite.CentralServer.Screen.Any(Printed => Printed.EndsWith(Line)));
            }
        }

        private static int Character(string sID)
        {
            // The character is inserted only when the sID is free, so tests that share it reuse
            // one row and one nCharNo.
            if (!Program.SQL.sIDTaken(sID))
                Suite.Sql("INSERT INTO Character..tCharacter (sID) VALUES (@sID)", "@sID", sID);
            return Program.SQL.GetnCharNoFromsID(sID);
        }
    }
}
