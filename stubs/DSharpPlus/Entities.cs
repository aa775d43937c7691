// Stand-in for the Discord client library's entities: channels write what is sent to them to the console.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DSharpPlus.Entities
{
    public class DiscordUser
    {
        public ulong Id;
    }

    public class DiscordMessage
    {
        public DiscordChannel Channel;
        public string Content;
    }

    public class DiscordGuild
    {
        public List<DiscordChannel> Channels = new List<DiscordChannel>();
    }

    public class DiscordChannel
    {
        public string Name;
        public int Position;
        public bool IsPrivate;

        public Task SendMessageAsync(string Content)
        {
            // Writes to the console here; DSharpPlus sends to Discord.
            Console.WriteLine($"[Discord {Name}] {Content}");
            return Task.CompletedTask;
        }

        public Task ModifyAsync(string Name, int Position, string Topic)
        {
            this.Name = Name;
            this.Position = Position;
            Console.WriteLine($"[Discord {Name}] Topic: {Topic}");
            return Task.CompletedTask;
        }
    }
}
