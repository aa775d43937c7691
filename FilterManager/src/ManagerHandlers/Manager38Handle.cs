/*
 * Filters two academy packets from a client before they reach the server. When the ARM feature is
 * on, reward settings are checked against the AcademyMoneyRewards table and forwarded only if
 * every level exists there and no reward is above its limit. Academy chat gets the same checks as
 * whisper and party chat in Manager8Handle: a forbidden-symbol check, optional logging through
 * SQL, and the slander filter, which either rewrites a word in the packet or blocks the message.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

using FilterAPI;
using FilterAPI.Networking;
using FilterAPI.Networking.ServerData.Conversion;

namespace FilterManager.ManagerHandlers
{
    internal class Manager38Handle
    {
        [ManagerPacketHandler(0x26, 0x39)]
        public static void HandleSetAcademyRewards(ManagerNetworking.ManagerClient ClientSocket, Packet ClientPacket)
        { 
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeatureARM"]))
            {
                int RewardsCount = 0xFF;
                // A count of 0xFF disconnects the client. Any other count is looped over, and a
                // count of 0 forwards the packet unchanged.
                if ((RewardsCount = ClientPacket.PacketReader.ReadByte()) != 0xFF)
                {
                    bool Cont = true;
                    
                    for (byte i = 0x00; i < RewardsCount; i++)
                    {
                        // Both fields are read for every entry, so a level of 0xFF is checked
                        // like any other and the entries after it stay aligned.
                        byte StartLevel = ClientPacket.PacketReader.ReadByte();
                        long Reward = ClientPacket.PacketReader.ReadInt64();

                        // Column 0 is matched to the start level, column 1 is the highest reward
                        // allowed, and column 2 is the whisper sent when that limit is exceeded.
                        DataRow DataRow = Program.AcademyMoneyRewards.Table.Rows.Cast<DataRow>()
                            .Where(ItemArray => Convert.ToByte(ItemArray.ItemArray[0x00]) == StartLevel)
                            .FirstOrDefault();

                        if (DataRow == null)
                        {
                            // A level with no row blocks the packet and sends no message to the
                            // sender.
                            Cont = false;
                        }
                        else if (Reward > Convert.ToInt64(DataRow.ItemArray[0x01]))
                        {
                            // Example: a row with limit 1000 and a reward of 1500 whispers that
                            // row's text and blocks the packet. The loop keeps going, so several
                            // bad entries each send a whisper.
                            GlobalPacket.SendWhisperMessageFromServer(ClientSocket, "Server", DataRow.ItemArray[0x02].ToString());

                            Cont = false;
                        }
                    }

                    if (Cont)
                    {
                        ClientSocket.SendPacketServer(ClientPacket);
                    }
                }
                else
                {
                    ClientSocket.Dispose();
                }
            }
            else
            {
                // With the feature off, every packet passes unchecked, including one with a count
                // of 0xFF.
                ClientSocket.SendPacketServer(ClientPacket);
            }
        }

        [ManagerPacketHandler(0x26, 0x68)]
        public static void HandleAcademyMessage(ManagerNetworking.ManagerClient ClientSocket, Packet ClientPacket)
        {
            string Message = string.Empty;

            // An empty message is neither checked nor forwarded.
            if ((Message = ClientPacket.PacketReader.ReadString()) != string.Empty)
            {
                // Only the local Message is converted. The packet keeps the original text unless
                // the slander filter below rewrites it.
                Message = Message.Replace("’", "'");

                bool Cont = true;
                if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeatureACBP"]))
                {
                    char Char = '\0';
                    if (Injection.ContainsInvalidSymbol(Message, out Char))
                    {
                        GlobalPacket.SendWhisperMessageFromServer(ClientSocket, "Server", "Please do not use \"{0}\" in your message.", Char);
                        Cont = false;
                    }
                }

                if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeatureACL"]))
                {
                    // Logging runs even when the symbol check has already blocked the message, and
                    // it records the text as it was before any slander replacement.
                    Program.SQL.InserttAcademy(ClientSocket.sID, Message);
                }

                if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeatureASF"]))
                {
                    foreach (DataRow DataRow in Program.SlanderFilter.Table.Rows)
                    {
                        // Column 6 turns a slander row on for academy chat. Column 0 is the word,
                        // searched for in the lowercased message.
                        if (Convert.ToBoolean(DataRow.ItemArray[6]) && Message.ToLower().Contains(Convert.ToString(DataRow.ItemArray[0])))
                        {
                            // Column 2 decides between replacing the word with column 1, matched
                            // in any case, and blocking the message.
                            if (Convert.ToBoolean(DataRow.ItemArray[2]))
                            {
                                Message = Regex.Replace(Message, Regex.Escape(Convert.ToString(DataRow.ItemArray[0])), Found => Convert.ToString(DataRow.ItemArray[1]), RegexOptions.IgnoreCase);
                                // Cutting the stream to 2 bytes keeps everything before the
                                // message, and the rewritten text is written after it. Each later
                                // match works on the already rewritten Message, so the
                                // replacements add up.
                                ClientPacket.PacketWriter.BaseStream.SetLength(0x02);
                                ClientPacket.PacketWriter.Write(Message);
                            }
                            else
                            {
                                GlobalPacket.SendWhisperMessageFromServer(ClientSocket, "Server",
                                    "You are not allowed to say {0} in your message.", DataRow.ItemArray[0]);

                                // Blocking does not stop the loop, so every blocked word found
                                // sends its own whisper.
                                Cont = false;
                            }
                        }
                    }
                }

                if (Cont)
                {
                    ClientSocket.SendPacketServer(ClientPacket);
                }
            }
        }
    }
}
