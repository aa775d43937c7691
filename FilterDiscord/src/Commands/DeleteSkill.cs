/*
 * Handles the DeleteSkill command. It checks the argument count, then uses Program.SQL to confirm
 * that the character name exists and owns the skill, deletes the skill and replies in the channel.
 * If a fourth argument is true, it first sends a disconnect packet and waits two seconds; if it is
 * false, it deletes at once.
 */
using System;
using System.Threading;

using DSharpPlus.EventArgs;
using DSharpPlus.Entities;
using FilterAPI.External;

namespace FilterDiscord.Commands
{
    class DeleteSkill
    {
        public async void HandleCommand(string CommandPrefix, MessageCreateEventArgs Args, string[] MessageSplit)
        {
            // Only three or four words are accepted: the command, the character name, the skill ID
            // and an optional DisconnectPlayer flag. Any other count gets the usage text.
            if (MessageSplit.Length < 3 || MessageSplit.Length > 4)
                await Args.Channel.SendMessageAsync($"You appear to have used the command incorrectly.\nCorrect useage: {CommandPrefix}DeleteSkill/{CommandPrefix}DS [Required: Charname] [Required: SkillID] [Optional: DisconnectPlayer]");
            else if (MessageSplit.Length == 3)
            {
                // The name is checked first, so GetnCharNoFromsID runs only for a name the
                // database knows.
                if (!Program.SQL.sIDTaken(MessageSplit[1]))
                    await Args.Channel.SendMessageAsync($"'{MessageSplit[1]}' does not appear to be in the database.");
                else
                {
                    int nCharNo = Program.SQL.GetnCharNoFromsID(MessageSplit[1]);
                    // A skill ID that isn't an integer, such as 'abc', fails TryParse and stops
                    // before HasSkill is called, so it gets the same reply as a skill the
                    // character lacks.
                    if (!int.TryParse(MessageSplit[2], out int SkillID) || !Program.SQL.HasSkill(nCharNo, SkillID))
                        await Args.Channel.SendMessageAsync($"'{MessageSplit[1]}' does not appear to have a skill with the ID '{MessageSplit[2]}'.");
                    else
                    {
                        // Convert.ToInt32 parses the same text that TryParse already accepted, so
                        // it yields SkillID and can't throw.
                        Program.SQL.DeleteSkill(nCharNo, Convert.ToInt32(MessageSplit[2]));
                        await Args.Channel.SendMessageAsync($"'{MessageSplit[1]}' no longer has the skill with ID '{MessageSplit[2]}'. Please tell them to relog.");
                    }
                }
            }
            else if (MessageSplit.Length == 4)
            {
                // Convert.ToBoolean accepts 'true' or 'false' in any letter case and throws on
                // anything else, such as 'yes' or '1'. That throw is what sets IsBoolean to false.
                bool IsBoolean;
                try
                {
                    Convert.ToBoolean(MessageSplit[3]);
                    IsBoolean = true;
                }
                catch
                {
                    IsBoolean = false;
                }

                if (IsBoolean)
                {
                    if (!Program.SQL.sIDTaken(MessageSplit[1]))
                        await Args.Channel.SendMessageAsync($"'{MessageSplit[1]}' does not appear to be in the database.");
                    else
                    {
                        int nCharNo = Program.SQL.GetnCharNoFromsID(MessageSplit[1]);
                        if (!int.TryParse(MessageSplit[2], out int SkillID) || !Program.SQL.HasSkill(nCharNo, SkillID))
                            await Args.Channel.SendMessageAsync($"'{MessageSplit[1]}' does not appear to have a skill with the ID '{MessageSplit[2]}'.");
                        else
                        {
                            if (Convert.ToBoolean(MessageSplit[3]))
                            {
                                // The order matters here: the disconnect packet goes first, then
                                // Thread.Sleep(2000) blocks this thread for two seconds, and only
                                // then is the skill deleted, so the reply can say the player may
                                // log in again.
                                SendDisconnectPacket(MessageSplit[1], true, "You have been disconnected by the server to remove a skill.");
                                await Args.Channel.SendMessageAsync($"'{MessageSplit[1]}' has been disconnected from the server with the message 'You have been disconnected by the server to remove a skill.'");
                                await Args.Channel.SendMessageAsync($"Waiting 2 seconds before removing skill from '{MessageSplit[1]}'...");
                                Thread.Sleep(2000);
                                Program.SQL.DeleteSkill(nCharNo, Convert.ToInt32(MessageSplit[2]));
                                await Args.Channel.SendMessageAsync($"'{MessageSplit[1]}' no longer has the skill with ID '{MessageSplit[2]}'. They can now login to the server.");
                            }
                            else
                            {
                                Program.SQL.DeleteSkill(nCharNo, Convert.ToInt32(MessageSplit[2]));
                                await Args.Channel.SendMessageAsync($"'{MessageSplit[1]}' no longer has the skill with ID '{MessageSplit[2]}'. Please tell them to relog.");
                            }
                        }
                    }
                }
                else
                    await Args.Channel.SendMessageAsync($"The value you entered for 'DisconnectPlayer' is not a valid Boolean. Booleans are True/False.");
            }
        }
        /// <summary>
        /// Builds and sends the disconnect packet with the same code as
        /// DisconnectPlayer.SendDisconnectPacket, so both commands send the same packet for the
        /// same arguments.
        /// </summary>
        private void SendDisconnectPacket(string sID, bool SendMessage, string Message)
        {
            using (var DisconnectPacket = new FilterAPI.Networking.Packet(4, 7))
            {
                // The fields are written in a fixed order: name, show-message flag, the sender
                // label "Server", then the message text. Changing the order or the count changes
                // the packet layout.
                DisconnectPacket.PacketWriter.Write(sID);
                DisconnectPacket.PacketWriter.Write(SendMessage);
                DisconnectPacket.PacketWriter.Write("Server");
                DisconnectPacket.PacketWriter.Write(Message);
                Program.LocalClient.SendPacket(DisconnectPacket);
            }
        }
    }
}
