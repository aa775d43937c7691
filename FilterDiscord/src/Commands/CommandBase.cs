/*
 * Defines an empty HandleCommand that takes the same parameters as the command classes' handlers.
 */
using DSharpPlus.EventArgs;
using DSharpPlus.Entities;
using FilterAPI.Networking;

namespace FilterDiscord.Commands
{
    class CommandBase
    {
        public async void HandleCommand(string CommandPrefix, MessageCreateEventArgs Args, string[] MessageSplit)
        {
        }
    }
}
