/*
 * Filters whisper and party chat from a client before relaying it to the server. Both paths
 * replace the typographic apostrophe, can reject forbidden symbols, can log the message through
 * SQL, and can run the slander filter, whose rows either rewrite a word in the packet or block the
 * message. Whispers also require the receiver to be an online manager client. Each check has its
 * own ManagerFeature config key, and a blocked message leads to a server whisper to the sender.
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
    internal class Manager8Handle
    {
        [ManagerPacketHandler(0x08, 0x0C)]
        public static void HandleWhisperMessage(ManagerNetworking.ManagerClient ClientSocket, Packet ClientPacket)
        {
            string Receiver = string.Empty;
            string Message = string.Empty;

            // The receiver is a fixed 16-byte field. An empty receiver or an empty message is
            // dropped with no reply.
            if ((Receiver = ClientPacket.ReadString(16)) != string.Empty)
            {
                if ((Message = ClientPacket.PacketReader.ReadString()) != string.Empty)
                {
                    // Online means that a connected manager client currently has that sID, which
                    // HandleCharacterSelect sets and HandleBackToCharacterSelect clears.
                    if (
                        Program.ManagerClients
                        .Where(sID => sID.Value.sID == Receiver)
                        .FirstOrDefault()
                        .Value == null)
                    {
                        GlobalPacket.SendWhisperMessageFromServer(ClientSocket, "Server", string.Format("{0} is not online.", Receiver));
                        return;
                    }

                    // Only the local Message is converted. The packet keeps the original text
                    // unless the slander filter rewrites it.
                    Message = Message.Replace("’", "'");

                    bool Cont = true;
                    if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeatureWCBP"]))
                    {
                        char Char;
                        if (Injection.ContainsInvalidSymbol(Message, out Char))
                        {
                            GlobalPacket.SendWhisperMessageFromServer(ClientSocket, "Server", "Please do not use \"{0}\" in your message." , Char);
                            Cont = false;
                        }
                    }

                    if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeatureWCL"]))
                    {
                        // The log records the sender, the receiver and the text before any slander
                        // replacement, even when the symbol check has blocked it.
                        Program.SQL.InserttWhisper(ClientSocket.sID, Receiver, Message);
                    }

                    if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeatureWSF"]))
                    {
                        // Column 3 turns a row on for whispers; academy chat uses column 6 and
                        // party chat uses column 4.
                        foreach (DataRow DataRow in Program.SlanderFilter.Table.Rows)
                        {
                            // The match test lowercases the message, and the word is replaced
                            // whatever its case.
                            if (Convert.ToBoolean(DataRow.ItemArray[3]) && Message.ToLower().Contains(Convert.ToString(DataRow.ItemArray[0])))
                            {
                                if (Convert.ToBoolean(DataRow.ItemArray[2]))
                                {
                                    // The replaced message is written back over the packet's
                                    // own (after the receiver), so the packet forwarded below
                                    // carries it.
                                    Message = Regex.Replace(Message, Regex.Escape(Convert.ToString(DataRow.ItemArray[0])), Found => Convert.ToString(DataRow.ItemArray[1]), RegexOptions.IgnoreCase);
                                    // Example: 0x12 is 18 bytes, the 2 bytes before the receiver
                                    // plus its 16. Cutting the stream there keeps the receiver and
                                    // replaces only the message.
                                    ClientPacket.PacketWriter.BaseStream.SetLength(0x12);
                                    ClientPacket.PacketWriter.Write(Message);
                                }
                                else
                                {
                                    GlobalPacket.SendWhisperMessageFromServer(ClientSocket, "Server",
                                        "You are not allowed to say {0} in your message.", DataRow.ItemArray[0]);

                                    // The later rows are still checked, so each blocked word found
                                    // sends its own whisper.
                                    Cont = false;
                                }
                            }
                        }
                    }

                    // The packet is relayed only when no check rejected it; a rejected sender
                    // gets the server whisper and nothing else.
                    if (Cont)
                    {
                        ClientSocket.SendPacketServer(ClientPacket);
                    }
                }
            }
        }

        [ManagerPacketHandler(0x08, 0x14)]
        public static void HandlePartyMessage(ManagerNetworking.ManagerClient ClientSocket, Packet ClientPacket)
        {
            string Message = string.Empty;

            if ((Message = ClientPacket.PacketReader.ReadString()) != string.Empty)
            {
                // Only the local Message is converted; the forwarded packet changes only if the
                // slander filter rewrites it.
                Message = Message.Replace("’", "'");

                bool Cont = true;
                if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeaturePCBP"]))
                {
                    char Char = '\0';
                    if (Injection.ContainsInvalidSymbol(Message, out Char))
                    {
                        GlobalPacket.SendWhisperMessageFromServer(ClientSocket, "Server", "Please do not use \"{0}\" in your message.", Char);
                        Cont = false;
                    }
                }

                if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeaturePCL"]))
                {
                    // Logging runs even when the symbol check has blocked the message, and it
                    // records the text before any slander replacement.
                    Program.SQL.InserttParty(ClientSocket.sID, Message);
                }

                if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeaturePSF"]))
                {
                    foreach (DataRow DataRow in Program.SlanderFilter.Table.Rows)
                    {
                        // Column 4 turns a slander row on for party chat.
                        if (Convert.ToBoolean(DataRow.ItemArray[4]) && Message.ToLower().Contains(Convert.ToString(DataRow.ItemArray[0])))
                        {
                            if (Convert.ToBoolean(DataRow.ItemArray[2]))
                            {
                                Message = Regex.Replace(Message, Regex.Escape(Convert.ToString(DataRow.ItemArray[0])), Found => Convert.ToString(DataRow.ItemArray[1]), RegexOptions.IgnoreCase);
                                // A party packet has no receiver field, so the message starts
                                // after 2 bytes, and the stream is cut there before the rewritten
                                // text is written.
                                ClientPacket.PacketWriter.BaseStream.SetLength(0x02);
                                ClientPacket.PacketWriter.Write(Message);
                            }
                            else
                            {
                                GlobalPacket.SendWhisperMessageFromServer(ClientSocket, "Server",
                                    "You are not allowed to say {0} in your message.", DataRow.ItemArray[0]);

                                // The later rows are still checked, so every blocked word found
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
