/*
 * Runs a chat bot that takes admin commands by private message and keeps server statistics in the
 * channel topics of one guild. Main builds the shared Auth, SQL, handler loader and local client
 * as statics before connecting, and the command classes and the stats loop rely on them. Commands
 * are only acted on when the sender's id appears in a file beside the executable.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using DSharpPlus;
using DSharpPlus.Entities;
using DSharpPlus.EventArgs;
using DSharpPlus.Net.WebSocket;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using FilterAPI;
using FilterDiscord.LocalNetworking;
using FilterDiscord.LocalHandlers;
using FilterAPI.Networking;
using System.Linq;

namespace FilterDiscord
{
    class Program
    {
        static DiscordClient DClient;
        public static Authentication Auth;
        public static Database SQL;
        public static LocalClient LocalClient;
        public static LocalHandlerLoader LocalHandlers;
        private static string CommandPrefix = "&";
        private static bool StatsLoopStarted;

        static void Main()
        {
            Auth = new Authentication();
            // Database is built from Auth, so Auth must exist first.
            SQL = new Database(Auth);
            LocalHandlers = new LocalHandlerLoader();
            LocalClient = new LocalClient();

            Program Instance = new Program();
            // Blocks Main on the bot task, which never completes because RunBotAsync ends by
            // waiting forever.
            Instance.RunBotAsync().GetAwaiter().GetResult();
        }
        public async Task RunBotAsync()
        {
            var DConfig = new DiscordConfiguration
            {
                Token = FilterAPI.External.Encryption.DecryptText("ENCRYPTED_BOT_TOKEN_PLACEHOLDER",
                "ENCRYPTION_KEY_PLACEHOLDER"),
                TokenType = TokenType.Bot,
                AutoReconnect = true,
                LogLevel = DSharpPlus.LogLevel.Info,
                UseInternalLogHandler = true
            };
            DClient = new DiscordClient(DConfig);
            // The socket client must be chosen before ConnectAsync is called.
            DClient.SetWebSocketClient<WebSocketSharpClient>();
            DClient.Ready += DClient_Ready;
            DClient.MessageCreated += DClient_MessageCreated;
            await DClient.ConnectAsync();
            // A delay of -1 never finishes, which keeps the bot connected for the life of the
            // process.
            await Task.Delay(-1);
        }
        private async Task DClient_MessageCreated(MessageCreateEventArgs Args)
        {
            // Messages in guild channels are ignored with no reply.
            if (Args.Message.Channel.IsPrivate) //Allow private message commands.
            {
                if (Args.Author.Id != DClient.CurrentUser.Id) //Make sure we aren't responding to ourself.
                {
                    // A private message without the prefix gets the "no idea" reply below.
                    if (Args.Message.Content.StartsWith(CommandPrefix)) //Make sure the message actually starts with the command prefix.
                    {
                        List<ulong> DiscordAdminIDs = new List<ulong>();
                        
                        // The admin list is read again for every prefixed message, so edits to the
                        // file apply without a restart; a line that is not a UInt64, such as a
                        // blank line, makes Convert throw.
                        foreach (string Line in File.ReadAllLines($"{AppDomain.CurrentDomain.BaseDirectory}DiscordAdminIDs.txt"))
                            DiscordAdminIDs.Add(Convert.ToUInt64(Line));

                        if (DiscordAdminIDs.Contains(Args.Author.Id)) //Check if the user id is in our list of allowed commanders.
                        {
                            // TrimStart removes every leading '&', so "&&DP Name" becomes "DP
                            // Name" and splits into ["DP", "Name"]; two spaces in a row leave an
                            // empty entry.
                            string[] MessageSplit = Args.Message.Content.TrimStart(CommandPrefix.ToCharArray()[0]).Split(' ');

                            // Lower-casing makes "&DP" and "&dp" match alike; each handler gets
                            // the whole split array, so its arguments start at index 1.
                            switch (MessageSplit[0].ToLower())
                            {
                                case "disconnectplayer":
                                case "dp": //&DisconnectPlayer or &DP: Sends a disconnect packet to the FilterAPI with the sID you provide.
                                    new Commands.DisconnectPlayer().HandleCommand(CommandPrefix, Args, MessageSplit);
                                    break;
                                case "deleteskill":
                                case "ds": //&DeleteSkill or &DS: Deletes the skill (needs to be valid) from the character.
                                    new Commands.DeleteSkill().HandleCommand(CommandPrefix, Args, MessageSplit);
                                    break;
                                // Unknown commands from admins get no reply.
                                default: //Invalid command.
                                    break;
                            }
                        }
                        else
                            await Args.Channel.SendMessageAsync("Sorry you are not authorized to use any of my private commands.");
                    }
                    else
                        await Args.Channel.SendMessageAsync("Sorry I have no idea what to do with what you have asked me.");
                }
            }
        }
        private static async Task DClient_Ready(ReadyEventArgs Args)
        {
            if (StatsLoopStarted) //Ready fires again on every reconnect: the stats loop is started once.
                return;
            StatsLoopStarted = true;
            // The thread only runs the loop up to its first await; after that, each pass resumes
            // wherever the awaited calls finish.
            Thread StatsThread = new Thread(new ThreadStart(async delegate
            {
                while (true) //Updates the channel topics with the server stats
                {
                    // One command object is reused for all three counts by changing only its text;
                    // none of the queries take parameters.
                    using (SqlCommand Command = SQL.Connection.CreateCommand())
                    {
                        Command.CommandText = $"SELECT COUNT(*) FROM {Auth.ConfigValues["AccountDB"]}..{Auth.ConfigValues["AccountTable"]}";
                        int AccountCount = Convert.ToInt32(Command.ExecuteScalar());

                        Command.CommandText = $"SELECT COUNT(*) FROM {Auth.ConfigValues["CharacterDB"]}..tCharacter";
                        int CharacterCount = Convert.ToInt32(Command.ExecuteScalar());

                        Command.CommandText = $"SELECT COUNT(*) FROM {Auth.ConfigValues["CharacterDB"]}..tGuild";
                        int GuildCount = Convert.ToInt32(Command.ExecuteScalar());

                        int OnlineCount = SQL.GetOnlineCount();

                        // The guild id is read again from the first line of the file on each pass.
                        DiscordGuild Guild = await DClient.GetGuildAsync(Convert.ToUInt64(File.ReadAllLines($"{AppDomain.CurrentDomain.BaseDirectory}DiscordServerID.txt")[0]));
                        // Every channel in the guild gets the same topic, with its name and
                        // position kept as they are.
                        foreach (var Channel in Guild.Channels)
                            await Channel.ModifyAsync(Channel.Name, Channel.Position, $"{Auth.ConfigValues["ServerName"]} stats || {OnlineCount} Online || {AccountCount} Accounts || {CharacterCount} Characters || {GuildCount} Guilds");
                    }

                    // The sleep starts after all updates, so a pass begins about every 20 seconds
                    // plus the time the updates take.
                    Thread.Sleep(20000); //Refresh every 20 seconds
                }
            }));
            StatsThread.Start();
        }
    }
}
