// Stand-in for the Discord client library and Discord: there is no sign-in and no network. What the bot sends
// and the channel topics it sets are written to the console; HandDirectMessage hands the bot a direct message.
using System;
using System.Threading.Tasks;

using DSharpPlus.Entities;
using DSharpPlus.EventArgs;

namespace DSharpPlus
{
    public enum TokenType { Bot }

    public enum LogLevel { Info }

    public class DiscordConfiguration
    {
        public string Token;
        public TokenType TokenType;
        public bool AutoReconnect;
        public LogLevel LogLevel;
        public bool UseInternalLogHandler;
    }

    public class DiscordClient
    {
        public DiscordUser CurrentUser = new DiscordUser { Id = 100000000000000001 };

        public event Func<ReadyEventArgs, Task> Ready;
        public event Func<MessageCreateEventArgs, Task> MessageCreated;

        public DiscordClient(DiscordConfiguration Config)
        { }

        public void SetWebSocketClient<T>() where T : new()
        { }

        public async Task ConnectAsync()
        {
            Console.WriteLine("[Discord] Connected.");
            if (Ready != null)
                await Ready(new ReadyEventArgs());
        }

        /// <summary>
        /// The guild has two text channels, general and stats.
        /// </summary>
        public Task<DiscordGuild> GetGuildAsync(ulong Id)
        {
            DiscordGuild Guild = new DiscordGuild();
            Guild.Channels.Add(new DiscordChannel { Name = "#general", Position = 0 });
            Guild.Channels.Add(new DiscordChannel { Name = "#stats", Position = 1 });
            return Task.FromResult(Guild);
        }

        /// <summary>
        /// Hands the bot a direct message from the user AuthorId, as Discord would.
        /// </summary>
        public async Task HandDirectMessage(ulong AuthorId, string Content)
        {
            DiscordUser Author = new DiscordUser { Id = AuthorId };
            DiscordChannel Channel = new DiscordChannel { Name = $"@{AuthorId}", IsPrivate = true };
            DiscordMessage Message = new DiscordMessage { Channel = Channel, Content = Content };
            if (MessageCreated != null)
                await MessageCreated(new MessageCreateEventArgs { Message = Message, Author = Author, Channel = Channel });
        }
    }
}

namespace DSharpPlus.Net.WebSocket
{
    public class WebSocketSharpClient
    { }
}

namespace DSharpPlus.EventArgs
{
    public class ReadyEventArgs
    { }

    public class MessageCreateEventArgs
    {
        public DiscordMessage Message;
        public DiscordUser Author;
        public DiscordChannel Channel;
    }
}
