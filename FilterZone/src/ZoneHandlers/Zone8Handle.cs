/*
 * Handles group 8 packets between client and zone server: chat, object interaction, movement,
 * mounting and roars. The three chat paths share one pipeline: swap the typographic apostrophe for
 * ASCII, optionally reject listed symbols, optionally log, apply the SlanderFilter table (replace
 * or block), then send only if nothing blocked. Normal chat is re-sent through
 * SendNormalMessageClient, while shouts and roars are rebuilt as new packets for the server.
 * ShowPlayers, MapObjects, sMap and position come from the group 6 handlers. Portal, RoarDateTime
 * and the map counters are kept here for each connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FilterAPI.Networking;
using System.Timers;
using System.Data;
using FilterZone.ZoneNetworking;

using FilterAPI.Systems;
using FilterAPI;

namespace FilterZone.ZoneHandlers
{
    class Zone8Handle
    {
        /// <summary>
        /// Normal chat is accepted only after ShowPlayers is set, which HandleClientReady does on
        /// the second and later ready packets. Until then the user gets a notice and nothing is
        /// sent. Text starting with "&amp;" is treated as a command; any other text goes through
        /// the chat pipeline.
        /// </summary>
        [ZonePacketHandler(8, 1)]
        public static void HandleNormalMessage(ZoneClient ClientSocket, Packet ClientPacket)
        {
                if (ClientSocket.ShowPlayers == true)
                {
                    string Message = string.Empty;
                    // An empty message ends the handler with nothing sent.
                    if ((Message = ClientPacket.PacketReader.ReadString()) != string.Empty)
                    {
                        if (Message.StartsWith("&"))
                        {
                            // With TVCP on, commands are refused during a trade, while vending, or
                            // on maps the database marks. These are checked in that order, so only
                            // the first matching reason is shown. With TVCP off, every command
                            // goes to HandleCommand.
                            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureTVCP"]))
                            {
                                if (ClientSocket.InTrade == true)
                                {
                                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Commands cannot be used during a trade.");
                                }
                                else if (ClientSocket.IsVending == true)
                                {
                                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Commands cannot be used while vending.");
                                }
                                else if (Program.SQL.CannotCommandForsMap(ClientSocket.sMap))
                                {
                                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Commands cannot be used in this map.");
                                }
                                else
                                {
                                    Command.HandleCommand(ClientSocket, Message);
                                }
                            }
                            else
                            {
                                Command.HandleCommand(ClientSocket, Message);
                            }
                        }
                        else
                        {
                            // The apostrophe swap happens before every later check, the log and
                            // the send.
                            Message = Message.Replace("’", "'");
                            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureBONC"]))
                            {
                                // Any casing of "buff" anywhere in the text counts; for example,
                                // "Buffs please" matches. ZoneNCBD is multiplied by 1000, so 5
                                // becomes 5000. The message itself still continues through the
                                // pipeline.
                                if (Message.ToLower().Contains("buff"))
                                {
                                    Command.SetAbstate(ClientSocket, Program.Auth.ConfigValues["ZoneNCBI"], (Convert.ToInt32(Program.Auth.ConfigValues["ZoneNCBD"]) * 1000), Convert.ToByte(Program.Auth.ConfigValues["ZoneNCBE"]));
                                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "A buff has been applied to you! (:");
                                }
                            }
                            // CanSendMessage gathers every veto. Logging below runs even for
                            // vetoed text, and it records the text before any slander replacement.
                            bool CanSendMessage = true;
                            if(Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureNCBP"]))
                            {
                                char CharacterFound;
                                if (Injection.ContainsInvalidSymbol(Message, out CharacterFound))
                                {
                                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Please do not use \"{0}\" in your message.", CharacterFound);
                                    CanSendMessage = false;
                                }
                            }
                            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureNCL"]))
                            {
                                Program.SQL.InserttNormal(Program.ZoneID, ClientSocket.sID, Message);
                            }
                            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureNSF"]))
                            {
                                // SlanderFilter columns: 0 phrase, 1 replacement, 2 replace (true)
                                // or block (false), and 7 active for normal chat. Every row is
                                // checked, so one message can get several replacements, or several
                                // block notices.
                                foreach (DataRow row in Program.SlanderFilter.Table.Rows)
                                {
                                    if (Convert.ToBoolean(row.ItemArray[7]) == true && Message.ToLower().Contains(Convert.ToString(row.ItemArray[0])))
                                    {
                                        if (Convert.ToBoolean(row.ItemArray[2]))
                                        {
                                            // The phrase is escaped so regex symbols in it match
                                            // literally. The evaluator returns the replacement
                                            // verbatim, so "$" in it is not read as substitution
                                            // syntax. Matching ignores case.
                                            Message = Regex.Replace(Message, Regex.Escape(Convert.ToString(row.ItemArray[0])), Found => Convert.ToString(row.ItemArray[1]), RegexOptions.IgnoreCase);
                                        }
                                        else
                                        {
                                            GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "You are not allowed to say {0} in your message.", row.ItemArray[0]);
                                            CanSendMessage = false;
                                        }
                                    }
                                }
                            }
                            if (CanSendMessage)
                            {
                                GlobalPacket.SendNormalMessageClient(ClientSocket, Message);
                            }
                        }
                    }
                }
                else
                {
                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Sorry the normal chat is disabled when you are in hide players mode. Please change map if you want this disabled.");
                }
            }

        /// <summary>
        /// Records the clicked object unless its ID is 65535. If the object is tracked in
        /// MapObjects and its MobID matches a multi-portal for this map, the portal is stored and a
        /// three-choice question is sent instead of forwarding. Any other click is forwarded to the
        /// server.
        /// </summary>
        [ZonePacketHandler(8, 10)]
        public static void HandleBeginInteraction(ZoneClient ClientSocket, Packet ClientPacket)
        {
            ushort MapObjectID = ushort.MaxValue;
            if ((MapObjectID = ClientPacket.PacketReader.ReadUInt16()) != ushort.MaxValue)
            {
                ClientSocket.ClickedMapObjectID = MapObjectID;
                if (ClientSocket.MapObjects == null)
                {
                    ClientSocket.Dispose();
                }
                else
                {
                    MapObject MO;
                    // The search runs over an array copy of MapObjects rather than the list
                    // itself.
                    if ((MO = ClientSocket.MapObjects.ToArray().Where(MOID => MOID.MapObjectID == MapObjectID).FirstOrDefault()) != null)
                    {
                        FilterAPI.Portals.MultiPortal Portal;
                        if ((Portal = Program.Portals.MultiPortals.Where(MapIndex => MapIndex.MapIndex == ClientSocket.sMap).Where(MobID => MobID.MobID == MO.MobID).FirstOrDefault()) != null)
                        {
                            ClientSocket.Portal = Portal;
                            GlobalPacket.SendQuestion(ClientSocket, Portal.Question, new List<string>() { Portal.Map1Text, Portal.Map2Text, Portal.Map3Text }); //Send the packet
                        }
                        else
                        {
                            ClientSocket.SendPacketServer(ClientPacket); //Send the clients request to the server
                        }
                    }
                    else
                    {
                        ClientSocket.SendPacketServer(ClientPacket); //Send the clients request to the server
                    }
                }
            }
        }

        /// <summary>
        /// Parses status text from the server before deciding whether to forward it. "Mob : 120"
        /// sets MapMobs to 120. "MapA ply:5/mob:40" sets MapPlayers 5 and MapMobs 40 when MapA is
        /// the client's map. A line starting "Total" fills the zone-wide counts instead.
        /// </summary>
        [ZonePacketHandler(8, 17)]
        public static void HandleWorldMessage(ZoneClient ClientSocket, Packet ServerPacket)
        {
            string WorldMessage = ServerPacket.PacketReader.ReadString();
            if (WorldMessage.StartsWith("Mob : "))
            {
                ClientSocket.MapMobs = Convert.ToUInt16(WorldMessage.Replace("Mob : ", ""));
            }
            if (WorldMessage.Contains("ply:") && WorldMessage.Contains("mob:"))
            {
                string[] Data = WorldMessage.Split(new char[] { ' ' });
                string Map = Data[0];
                if (Map == ClientSocket.sMap)
                {
                    string[] StringData = Data[1].Split(new char[] { '/' });
                    ClientSocket.MapPlayers = Convert.ToUInt16(StringData[0].Replace("ply:", ""));
                    ClientSocket.MapMobs = Convert.ToUInt16(StringData[1].Replace("mob:", ""));
                }
                if (Map == "Total")
                {
                    string[] StringData = Data[1].Split(new char[] { '/' });
                    ClientSocket.ZoneTotalPlayers = Convert.ToUInt16(StringData[0].Replace("ply:", ""));
                    ClientSocket.ZoneTotalMobs = Convert.ToUInt16(StringData[1].Replace("mob:", ""));
                    // SentWarning is set on the first "Total" line whether or not the warning is
                    // shown, so the warning can appear only if that first count is already above
                    // 7350.
                    if (ClientSocket.SentWarning == false && ClientSocket.ZoneTotalMobs > 7350)
                    {
                        GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Please note that the zone you are currently on has more than 7350 mobs in it, this could cause problems with instances so please notify an admin if it happens to break! The maximum amount a zone can have is 8000.");
                        ClientSocket.SentWarning = true;
                    }
                    else if (ClientSocket.SentWarning == false)
                    {
                        ClientSocket.SentWarning = true;
                    }
                }
            }
            // The two dungeon entry texts always reach the client. Other world messages are
            // forwarded only to characters with the SendWorldMessages permission.
            if (WorldMessage == "You can not enter because Instance Dungeon is currently full.")
            {
                ClientSocket.SendPacketClient(ServerPacket);
            }
            else if (WorldMessage == "You must belong in a party to enter.")
            {
                ClientSocket.SendPacketClient(ServerPacket);
            }
            else if (Program.SQL.HasPermission(ClientSocket.nCharNo, "SendWorldMessages") == true)
            {
                ClientSocket.SendPacketClient(ServerPacket);
            }
        }

        /// <summary>
        /// With WKTP on, walking rejects a pending trade request, or else closes an open trade. If
        /// CanWalk is false, the client is sent back to the stored X, Y, told why, and the packet
        /// is dropped.
        /// </summary>
        [ZonePacketHandler(8, 18)]
        public static void HandleWalkWithKeyboard(ZoneClient ClientSocket, Packet ClientPacket)
        {
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureWKTP"]))
            {
                if (ClientSocket.TradeWaitAccept == true)
                {
                    ClientSocket.TradeWaitAccept = false;
                    GlobalPacket.SendRejectTrade(ClientSocket);
                }
                else if (ClientSocket.InTrade == true)
                {
                    ClientSocket.InTrade = false;
                    GlobalPacket.SendCloseTrade(ClientSocket);
                }
            }
            if (ClientSocket.CanWalk == false)
            {
                GlobalPacket.SendCannotWalkHere(ClientSocket, ClientSocket.X, ClientSocket.Y);
                GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "You are not allowed to walk currently.");
            }
            else
            {
                int X = -1, Y = -1;
                // Y is read only when X is not -1. A -1 in either field drops the packet without
                // updating the position.
                if ((X = ClientPacket.PacketReader.ReadInt32()) != -1 && (Y = ClientPacket.PacketReader.ReadInt32()) != -1)
                {
                    ClientSocket.X = X;
                    ClientSocket.Y = Y;
                    ClientSocket.SendPacketServer(ClientPacket);
                }
            }
        }

        /// <summary>
        /// Walking clears any portal choice stored by HandleBeginInteraction. Trade and CanWalk
        /// handling match HandleWalkWithKeyboard, using the AWTP setting.
        /// </summary>
        [ZonePacketHandler(8, 25)]
        public static void HandleAutoWalk(ZoneClient ClientSocket, Packet ClientPacket)
        {
            if (ClientSocket.Portal != null)
            {
                ClientSocket.Portal = null;
            }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureAWTP"]))
            {
                if (ClientSocket.TradeWaitAccept == true)
                {
                    ClientSocket.TradeWaitAccept = false;
                    GlobalPacket.SendRejectTrade(ClientSocket);
                }
                else if (ClientSocket.InTrade == true)
                {
                    ClientSocket.InTrade = false;
                    GlobalPacket.SendCloseTrade(ClientSocket);
                }
            }
            if (ClientSocket.CanWalk == false)
            {
                GlobalPacket.SendCannotWalkHere(ClientSocket, ClientSocket.X, ClientSocket.Y);
                GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "You are not allowed to walk currently.");
            }
            else
            {
                int X = -1, Y = -1, FX = -1, FY = -1;
                // Four values are read in order, and any -1 drops the packet. Only the last two
                // become the stored position: 100, 200, 150, 260 sets X 150 and Y 260.
                if ((X = ClientPacket.PacketReader.ReadInt32()) != -1 && (Y = ClientPacket.PacketReader.ReadInt32()) != -1 && (FX = ClientPacket.PacketReader.ReadInt32()) != -1 && (FY = ClientPacket.PacketReader.ReadInt32()) != -1)
                {
                    ClientSocket.X = FX;
                    ClientSocket.Y = FY;
                    ClientSocket.SendPacketServer(ClientPacket);
                }
            }
        }

        /// <summary>
        /// Shouts use the same pipeline with the SCBP, SCL and SSF settings and slander column 9.
        /// There is no ShowPlayers check. A fresh 8/30 packet carrying the filtered text is sent,
        /// so the client's own packet never reaches the server.
        /// </summary>
        [ZonePacketHandler(8, 30)]
        public static void HandleShoutMessage(ZoneClient ClientSocket, Packet ClientPacket)
        {
            string Message = string.Empty;
            if ((Message = ClientPacket.PacketReader.ReadString()) != string.Empty)
            {
                Message = Message.Replace("’", "'");
                bool CanSendMessage = true;
                if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureSCBP"]))
                {
                    char CharacterFound;
                    if (Injection.ContainsInvalidSymbol(Message, out CharacterFound))
                    {
                        GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Please do not use \"{0}\" in your message.", CharacterFound);
                        CanSendMessage = false;
                    }
                }
                if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureSCL"]))
                {
                    Program.SQL.InserttShout(Program.ZoneID, ClientSocket.sID, Message);
                }
                if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureSSF"]))
                {
                    foreach (DataRow row in Program.SlanderFilter.Table.Rows)
                    {
                        if (Convert.ToBoolean(row.ItemArray[9]) == true && Message.ToLower().Contains(Convert.ToString(row.ItemArray[0])))
                        {
                            if (Convert.ToBoolean(row.ItemArray[2]))
                            {
                                Message = Regex.Replace(Message, Regex.Escape(Convert.ToString(row.ItemArray[0])), Found => Convert.ToString(row.ItemArray[1]), RegexOptions.IgnoreCase);
                            }
                            else
                            {
                                GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "You are not allowed to say {0} in your message.", row.ItemArray[0]);
                                CanSendMessage = false;
                            }
                        }
                    }
                }
                if (CanSendMessage)
                {
                    using (Packet ShoutPacket = new Packet(0x08, 0x1E))
                    {
                        // PacketWriter.Write(string) writes a length prefix followed by the text.
                        ShoutPacket.PacketWriter.Write(Message);
                        ClientSocket.SendPacketServer(ShoutPacket);
                    }
                }
            }
        }

        /// <summary>
        /// The packet is forwarded first. With MA on, its first 16-bit value becomes RidingID
        /// unless it is 65535.
        /// </summary>
        [ZonePacketHandler(8, 63)]
        public static void HandleMounting(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureMA"]))
            {
                ushort RidingID = ushort.MaxValue;
                if ((RidingID = ServerPacket.PacketReader.ReadUInt16()) != ushort.MaxValue)
                {
                    ClientSocket.RidingID = RidingID;
                    ClientSocket.IsMounted = true;
                }
            }
        }

        /// <summary>
        /// Forwards the packet, then with MA on clears the riding state that HandleMounting set.
        /// </summary>
        [ZonePacketHandler(8, 66)]
        public static void HandleUnmounting(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureMA"]))
            {
                ClientSocket.RidingID = ushort.MaxValue;
                ClientSocket.IsMounted = false;
            }
        }

        /// <summary>
        /// Reads an inventory slot byte and a size byte, then a text of size minus 1 bytes. While
        /// RoarDateTime is in the future, the roar is refused with a notice.
        /// </summary>
        [ZonePacketHandler(8, 75)]
        public static void HandleRoarMessage(ZoneClient ClientSocket, Packet ClientPacket)
        {
            short InventorySlot = -1, RoarSize = -1;
            string RoarMessage = string.Empty;
            if((InventorySlot = ClientPacket.PacketReader.ReadByte()) != -1 && (RoarSize = ClientPacket.PacketReader.ReadByte()) != -1 && (RoarMessage = ClientPacket.ReadString(RoarSize - 1)) != string.Empty)
            {
                if(ClientSocket.RoarDateTime > DateTime.Now)
                {
                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Please wait 2 minutes before using the roar again.");
                }
                else
                {
                    RoarMessage = RoarMessage.Replace("’", "'");
                    bool CanSendMessage = true;
                    if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureRCBP"]))
                    {
                        char CharacterFound;
                        // Unlike the other chat paths, this calls the ContainsInvalidSymbol
                        // overload with the extra true argument.
                        if (Injection.ContainsInvalidSymbol(RoarMessage, true, out CharacterFound))
                        {
                            GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Please do not use \"{0}\" in your message.", CharacterFound);
                            CanSendMessage = false;
                        }
                    }
                    if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureRCL"]))
                    {
                        Program.SQL.InserttRoar(Program.ZoneID, ClientSocket.sID, RoarMessage);
                    }
                    if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureRSF"]))
                    {
                        foreach (DataRow row in Program.SlanderFilter.Table.Rows)
                        {
                            // Roars use slander column 8, with the same replace-or-block rules as
                            // the other chat paths.
                            if (Convert.ToBoolean(row.ItemArray[8]) == true && RoarMessage.ToLower().Contains(Convert.ToString(row.ItemArray[0])))
                            {
                                if (Convert.ToBoolean(row.ItemArray[2]))
                                {
                                    RoarMessage = Regex.Replace(RoarMessage, Regex.Escape(Convert.ToString(row.ItemArray[0])), Found => Convert.ToString(row.ItemArray[1]), RegexOptions.IgnoreCase);
                                }
                                else
                                {
                                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "You are not allowed to say {0} in your message.", row.ItemArray[0]);
                                    CanSendMessage = false;
                                }
                            }
                        }
                    }
                    if (CanSendMessage)
                    {
                        // The roar is rebuilt from the filtered text. For "hi" the size byte is 3
                        // and the text field is 3 bytes, so the field keeps one byte beyond the
                        // text.
                        using (Packet RoarPacket = new Packet(0x08, 0x4B))
                        {
                            RoarPacket.PacketWriter.Write((byte)InventorySlot);
                            RoarPacket.PacketWriter.Write((byte)(RoarMessage.Length + 1));
                            RoarPacket.WriteString(RoarMessage, RoarMessage.Length + 1);
                            ClientSocket.SendPacketServer(RoarPacket);
                        }
                        // The two-minute cooldown starts only after a roar is actually sent, and
                        // never for characters with unlimited roars. A blocked roar does not start
                        // it.
                        if (!Program.SQL.HastUnlimitedRoars(ClientSocket.nCharNo))
                        {
                            ClientSocket.RoarDateTime = DateTime.Now.AddMinutes(2.00);
                        }
                    }
                }
            }
        }
    }
}
