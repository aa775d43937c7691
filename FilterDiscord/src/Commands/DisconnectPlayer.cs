/*
 * Handles the DisconnectPlayer command by sending a disconnect packet for a character name through
 * Program.LocalClient and confirming in the channel. With only a name, no message is sent. A
 * second argument must parse as a Boolean and decides whether the player is shown a message, and
 * any further words replace the default message text.
 */
using System;
using DSharpPlus.EventArgs;
using DSharpPlus.Entities;
using FilterAPI.Networking;
using FilterAPI.External;

namespace FilterDiscord.Commands
{
    class DisconnectPlayer
    {
        /// <summary>
        /// The branch is chosen by word count, and the final else covers four or more words, which
        /// is where a custom message starts.
        /// </summary>
        public async void HandleCommand(string CommandPrefix, MessageCreateEventArgs Args, string[] MessageSplit)
        {
            //Useage:
            if (MessageSplit.Length == 1)
                await Args.Channel.SendMessageAsync($"You appear to have used the command incorrectly.\nCorrect useage: {CommandPrefix}DisconnectPlayer/{CommandPrefix}DP [Required: Charname] [Optional: ShowMessage (Default: False)] [Optional: Message (Default: You have been disconnected by server.)]");
            else if (MessageSplit.Length == 2)
            {
                // With only a name given, the flag is false and the message is empty.
                SendDisconnectPacket(MessageSplit[1], false, string.Empty);
                await Args.Channel.SendMessageAsync($"I have sent a disconnect packet to the 'Filter API' for the sID '{MessageSplit[1]}'.");
            }
            else if (MessageSplit.Length == 3)
            {
                // Whether Convert.ToBoolean throws is how a ShowMessage value that isn't a
                // Boolean, such as 'yes', gets detected.
                bool IsBoolean;

                try
                {
                    Convert.ToBoolean(MessageSplit[2]);
                    IsBoolean = true;
                } catch
                {
                    IsBoolean = false;
                }

                if (IsBoolean)
                {
                    // The parsed flag goes into the packet as given, so with 'false' the default
                    // message text is still written, next to a false flag.
                    SendDisconnectPacket(MessageSplit[1], Convert.ToBoolean(MessageSplit[2]), "You have been disconnected by server.");
                    if (Convert.ToBoolean(MessageSplit[2]))
                        await Args.Channel.SendMessageAsync($"I have sent a disconnect packet to the 'Filter API' for the sID '{MessageSplit[1]}', with the message 'You have been disconnected by server.'.");
                    else
                        await Args.Channel.SendMessageAsync($"I have sent a disconnect packet to the 'Filter API' for the sID '{MessageSplit[1]}'.");
                }
                else
                    await Args.Channel.SendMessageAsync($"The value you entered for 'SendMessage' is not a valid Boolean. Booleans are True/False.");
            }
            else
            {
                bool IsBoolean;

                try
                {
                    Convert.ToBoolean(MessageSplit[2]);
                    IsBoolean = true;
                }
                catch
                {
                    IsBoolean = false;
                }

                if (IsBoolean)
                {
                    // The message is the raw content with the prefix, the first three words and
                    // one trailing space removed, which keeps the user's own spacing. For example,
                    // prefix '!' with words 'DP', 'Bob', 'true' turns '!DP Bob true Come  back'
                    // into 'Come  back'. If that exact text isn't present, the whole content is
                    // sent.
                    string DisconnectMessage = Args.Message.Content.Replace($"{CommandPrefix}{MessageSplit[0]} {MessageSplit[1]} {MessageSplit[2]} ", string.Empty);
                    SendDisconnectPacket(MessageSplit[1], Convert.ToBoolean(MessageSplit[2]), DisconnectMessage);
                    if (Convert.ToBoolean(MessageSplit[2]))
                        await Args.Channel.SendMessageAsync($"I have sent a disconnect packet to the 'Filter API' for the sID '{MessageSplit[1]}', with the message '{DisconnectMessage}'");
                    else
                        await Args.Channel.SendMessageAsync($"I have sent a disconnect packet to the 'Filter API' for the sID '{MessageSplit[1]}'.");
                }
                else
                    await Args.Channel.SendMessageAsync($"The value you entered for 'SendMessage' is not a valid Boolean. Booleans are True/False.");
            }
        }
        /// <summary>
        /// Writes the name, the flag, the fixed sender label "Server" and the message in that
        /// order, then sends the packet before the using block disposes it.
        /// </summary>
        private void SendDisconnectPacket(string sID, bool SendMessage, string Message)
        {
            using (var DisconnectPacket = new FilterAPI.Networking.Packet(4, 7))
            {
                DisconnectPacket.PacketWriter.Write(sID);
                DisconnectPacket.PacketWriter.Write(SendMessage);
                DisconnectPacket.PacketWriter.Write("Server");
                DisconnectPacket.PacketWriter.Write(Message);
                Program.LocalClient.SendPacket(DisconnectPacket);
            }
        }
    }
}
