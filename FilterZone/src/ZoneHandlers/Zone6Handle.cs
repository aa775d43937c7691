/*
 * Handles group 6 packets between a game client and the zone server: character identification, the
 * player's own object ID, readiness, map changes and zone transfer addresses. HandleSHNHashes and
 * HandleOwnMapObjectID fill sID, nCharNo, nUserNo and MapObjectID on the ZoneClient, and
 * HandleChangeMap sets sMap, InstanceID and position. HandleClientReady reads all of these, so its
 * checks match the current map only after those handlers have run. HandleChangeMap and
 * HandleZoneIP clear IsReady, and HandleClientReady sets it again. HandleZoneIP sends a rewritten
 * copy instead of the server's packet.
 */
using System;
using System.Data;
using System.Linq;
using FilterAPI;
using FilterAPI.Networking;
using FilterAPI.Systems;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class Zone6Handle
    {
        /// <summary>
        /// Reads a 16-bit value and then a 16-byte name. Because &amp;&amp; short-circuits, the
        /// name is read only when the value is not 65535. The packet is forwarded only when the
        /// name is non-empty and sIDTaken finds it. Before forwarding, nCharNo and nUserNo are
        /// cached for the later handlers. Otherwise the packet is dropped.
        /// </summary>
        [ZonePacketHandler(6, 1)]
        public static void HandleSHNHashes(ZoneClient ClientSocket, Packet ClientPacket)
        {

            ushort NPCID = 65535;
            string sID = string.Empty;
            if((NPCID = ClientPacket.PacketReader.ReadUInt16()) != ushort.MaxValue && (sID = ClientPacket.ReadString(16)) != string.Empty)
            {
                ClientSocket.sID = sID;
                if (Program.SQL.sIDTaken(ClientSocket.sID))
                {
                    ClientSocket.nCharNo = Program.SQL.GetnCharNoFromsID(sID);
                    ClientSocket.nUserNo = Program.SQL.GetnUserNoFromsID(sID);
                    ClientSocket.SendPacketServer(ClientPacket);
                }
            }
        }

        /// <summary>
        /// Passes the packet to the client, then keeps its first 16-bit value as MapObjectID, which
        /// HandleClientReady puts into MapObjects.
        /// </summary>
        [ZonePacketHandler(6, 2)]
        public static void HandleOwnMapObjectID(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);
            ClientSocket.MapObjectID = ServerPacket.PacketReader.ReadUInt16();
        }

        /// <summary>
        /// Runs when the client reports it is ready on a map. Does the per-map setup in a fixed
        /// order: admin level, forwarding, colour, player cap, lucky number, tracking reset, rate
        /// bonuses, welcome text, first-login grants and queued messages.
        /// </summary>
        [ZonePacketHandler(6, 3)]
        public static void HandleClientReady(ZoneClient ClientSocket, Packet ClientPacket)
        {
            // The first ready packet of a connection only sets ReadySinceHidePlayers. Each later
            // one turns on ShowPlayers, which HandleNormalMessage requires before it accepts
            // normal chat.
            if (ClientSocket.ReadySinceHidePlayers == false)
            {
                ClientSocket.ReadySinceHidePlayers = true;
            }
            else
            {
                ClientSocket.ShowPlayers = true;
            }
            // Maps listed in RemoveAdminLevelMapIndexes get admin level 0 and every other map gets
            // 100. This is written on each ready packet, before the packet is forwarded.
            if (Program.RemoveAdminLevelMapIndexes.ContainsKey(ClientSocket.sMap))
            {
                Program.SQL.SetnAdminLevelFornCharNo(ClientSocket.nCharNo, 0);
            }
            else
            {
                Program.SQL.SetnAdminLevelFornCharNo(ClientSocket.nCharNo, 100);
            }
            ClientSocket.SendPacketServer(ClientPacket);
            ClientSocket.IsReady = true;
            ClientSocket.AutoAttacking = false;
            GlobalPacket.SendRGB(ClientSocket, Program.R, Program.G, Program.B);
            DataRow MapMaximumRow;
            // MapMaximum columns as read here: 0 map name, 1 per-instance flag, 2 player cap, 3
            // target map, 4 and 5 target X and Y. A map without a row has no cap.
            if ((MapMaximumRow = Program.MapMaximum.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToString(ItemArray.ItemArray[0]) == ClientSocket.sMap).FirstOrDefault()) != null)
            {
                if (Convert.ToBoolean(MapMaximumRow.ItemArray[1]))
                {
                    // Per-instance mode counts only clients with the same map and InstanceID. With
                    // a cap of 10, the redirect fires once 11 or more such clients are counted.
                    // Without the flag, all instances of the map share one count.
                    if (Program.ZoneClients.Values.Where(sMap => sMap.sMap == ClientSocket.sMap).Where(InstanceID => InstanceID.InstanceID == ClientSocket.InstanceID).Count() > Convert.ToByte(MapMaximumRow.ItemArray[2]))
                    {
                        GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "The map you just tried to enter has a maximum of {0} players.", MapMaximumRow.ItemArray[2]);
                        Command.Linkto(ClientSocket, Convert.ToString(MapMaximumRow.ItemArray[3]), Convert.ToInt32(MapMaximumRow.ItemArray[4]), Convert.ToInt32(MapMaximumRow.ItemArray[5]));
                    }
                }
                else
                {
                    if (Program.ZoneClients.Values.Where(sMap => sMap.sMap == ClientSocket.sMap).Count() > Convert.ToByte(MapMaximumRow.ItemArray[2]))
                    {
                        GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "The map you just tried to enter has a maximum of {0} players.", MapMaximumRow.ItemArray[2]);
                        Command.Linkto(ClientSocket, Convert.ToString(MapMaximumRow.ItemArray[3]), Convert.ToInt32(MapMaximumRow.ItemArray[4]), Convert.ToInt32(MapMaximumRow.ItemArray[5]));
                    }
                }
            }
            DateTime LuckyNumberDate;
            int LuckyNumber = Program.SQL.GetnLuckyNo(ClientSocket.nCharNo, out LuckyNumberDate);
            // A new number is drawn when the stored one is 0 or its date is more than a day old.
            // If it was stored at 09:00, a ready packet at 09:01 the next day draws again, while
            // one at 08:59 keeps the old number.
            if (DateTime.Now > LuckyNumberDate.AddDays(1.00) || LuckyNumber == 0)
            {
                LuckyNumber = FilterAPI.Systems.LuckyNumber.GetRandomNumber();
                Program.SQL.SetnLuckyNo(ClientSocket.nCharNo, LuckyNumber);
            }
            // Tracking restarts on every map with only the player's own object, and the clicked
            // object and mount state are reset, so no IDs from the previous map are matched.
            ClientSocket.MapObjects.Clear();
            ClientSocket.MapObjects.Add(new FilterZone.ZoneNetworking.MapObject() { MapObjectID = ClientSocket.MapObjectID, sID = ClientSocket.sID });
            ClientSocket.ClickedMapObjectID = ushort.MaxValue;
            ClientSocket.RidingID = ushort.MaxValue;
            ClientSocket.IsMounted = false;

            // With EIR on, the map's own EXP and item rates are used when GettMapRate finds them;
            // otherwise the global amounts stored under "EXP" and "ITEM" are used.
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureEIR"]))
            {
                int MapItemRate, MapEXPR;
                if (!Program.SQL.GettMapRate(ClientSocket.sMap, out MapItemRate, out MapEXPR))
                {
                    Command.ExpBonus(ClientSocket, ClientSocket.sMap, Program.SQL.GetnAmountFromsName("EXP"));
                    Command.ItemBonus(ClientSocket, ClientSocket.sMap, Program.SQL.GetnAmountFromsName("ITEM"));
                }
                else
                {
                    Command.ExpBonus(ClientSocket, ClientSocket.sMap, MapEXPR);
                    Command.ItemBonus(ClientSocket, ClientSocket.sMap, MapItemRate);
                }
            }
            // SentMessages limits the welcome shout to the first ready packet of a connection.
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureJM"]) && ClientSocket.SentMessages == false)
            {
                GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Hello {0} (:. There are currently {1} online (including you) and your lucky number is: {2}.", ClientSocket.sID, Program.SQL.GetOnlineCount(), LuckyNumber);
                ClientSocket.SentMessages = true;
            }
            byte nClass = Program.SQL.GetnClassFromnCharNo(ClientSocket.nCharNo);
            // A missing permission row marks the character's first ready packet. The row is
            // inserted before the grants, so they are given once per character, not once per
            // connection.
            if (Program.SQL.PermissionRowExists(ClientSocket.nCharNo) == false)
            {
                Program.SQL.InserttPermission(ClientSocket.nCharNo);
                if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureCCC"]))
                {
                    // Each CharacterCreate row holds class (0 means every class), type, ID,
                    // amount, plus value and message. Rows with an unlisted type do nothing. ID
                    // goes through ToUInt16, so a value outside 0 to 65535 throws.
                    foreach (DataRow row in Program.CharacterCreate.Table.Rows)
                    {
                        byte ConfignClass = Convert.ToByte(row.ItemArray[0]);
                        string ConfigType = Convert.ToString(row.ItemArray[1]);
                        int ID = Convert.ToUInt16(row.ItemArray[2]);
                        uint Amount = Convert.ToUInt32(row.ItemArray[3]);
                        uint Plus = Convert.ToUInt32(row.ItemArray[4]);
                        string Message = Convert.ToString(row.ItemArray[5]);
                        if (ConfignClass == 0 || nClass == ConfignClass)
                        {
                            switch (ConfigType)
                            {
                                case "ABSTATE":
                                    DataRow AbStateRow;
                                    if ((AbStateRow = Program.AbStateView.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToInt32(ItemArray.ItemArray[0]) == ID).FirstOrDefault()) != null)
                                    {
                                        // Amount is multiplied by 1000 before SetAbstate, so 30
                                        // becomes 30000. Plus must fit in a byte.
                                        Command.SetAbstate(ClientSocket, Convert.ToString(AbStateRow.ItemArray[1]), Convert.ToInt32(Amount) * 1000, Convert.ToByte(Plus));
                                    }
                                    break;
                                case "ITEM":
                                    DataRow ItemRow;
                                    if ((ItemRow = Program.ItemInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToInt32(ItemArray.ItemArray[0]) == ID).FirstOrDefault()) != null)
                                    {
                                        // An amount of 0 calls Makeitem without a count. Any other
                                        // amount is passed as a byte, so it must be 1 to 255.
                                        if (Amount == 0)
                                        {
                                            Command.Makeitem(ClientSocket, Convert.ToString(ItemRow.ItemArray[1]));
                                        }
                                        else
                                        {
                                            Command.Makeitem(ClientSocket, Convert.ToString(ItemRow.ItemArray[1]), Convert.ToByte(Amount));
                                        }
                                    }
                                    break;
                                case "MOB":
                                    DataRow MobRow;
                                    if ((MobRow = Program.MobInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToInt32(ItemArray.ItemArray[0]) == ID).FirstOrDefault()) != null)
                                    {
                                        for (int i = 0; i < Amount; i++)
                                        {
                                            Command.Mobbreed(ClientSocket, Convert.ToString(MobRow.ItemArray[1]), 1, 0, false, 1);
                                        }
                                    }
                                    break;
                                case "SKILL":
                                    Command.LearnSkill(ClientSocket, ID);
                                    break;
                                case "PASSIVE":
                                    Command.LearnPassive(ClientSocket, ID);
                                    break;
                                case "MESSAGE":
                                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", Message);
                                    break;
                            }
                        }
                    }
                }
            }
            // Each queued join command is sent as a normal client message, then all are deleted,
            // so a later ready packet does not send them again.
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureJCS"]))
            {
                foreach (string Message in Program.SQL.GetJoinCommands(ClientSocket.nCharNo))
                {
                    GlobalPacket.SendNormalMessageClient(ClientSocket, Message);
                }
                Program.SQL.DeleteJoinCommands(ClientSocket.nCharNo);
            }
            // Queued join messages are shown as server shouts and deleted in the same way.
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureJMS"]))
            {
                foreach (string Message in Program.SQL.GetJoinMessages(ClientSocket.nCharNo))
                {
                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", Message);
                }
                Program.SQL.DeleteJoinMessages(ClientSocket.nCharNo);
            }
        }

        /// <summary>
        /// Server notice of a map change. A pending trade request is rejected, or else an open
        /// trade is closed. The new map name, instance and position are stored before the packet is
        /// passed on.
        /// </summary>
        [ZonePacketHandler(6, 9)]
        public static void HandleChangeMap(ZoneClient ClientSocket, Packet ServerPacket)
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
            ushort MapID = ServerPacket.PacketReader.ReadUInt16();
            int X = ServerPacket.PacketReader.ReadInt32();
            int Y = ServerPacket.PacketReader.ReadInt32();
            // The map name is column 1 of the MapInfo row whose column 0 equals MapID.
            ClientSocket.sMap = Convert.ToString(Program.MapInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToUInt16(ItemArray.ItemArray[0]) == MapID).FirstOrDefault().ItemArray[1]);
            // InstanceID is the character's stored map string with the map name removed. A stored
            // "MapA2" on map "MapA" gives "2", and a plain "MapA" gives an empty string.
            ClientSocket.InstanceID = Program.SQL.GetsMapFromsID(ClientSocket.sID).Replace(ClientSocket.sMap, "");
            ClientSocket.X = X;
            ClientSocket.Y = Y;
            ClientSocket.IsReady = false;
            ClientSocket.SendPacketClient(ServerPacket);
        }

        /// <summary>
        /// Rewrites the zone transfer packet. The 16-byte address from the server is replaced by
        /// ZoneTransferIP, while the leading 10 bytes, the port and the trailing 2 bytes are copied
        /// unchanged.
        /// </summary>
        [ZonePacketHandler(6, 10)]
        public static void HandleZoneIP(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.IsReady = false;
            byte[] Unknown00 = ServerPacket.PacketReader.ReadBytes(10);
            string sIP = ServerPacket.ReadString(16);
            ushort nPort = ServerPacket.PacketReader.ReadUInt16();
            byte[] Unknown01 = ServerPacket.PacketReader.ReadBytes(2);
            using (Packet ClientPacket = new Packet(6, 10))
            {
                ClientPacket.PacketWriter.Write(Unknown00);
                ClientPacket.WriteString(Program.Auth.ConfigValues["ZoneTransferIP"], 16);
                ClientPacket.PacketWriter.Write(nPort);
                ClientPacket.PacketWriter.Write(Unknown01);
                ClientSocket.SendPacketClient(ClientPacket);
            }
        }
    }
}
