/*
 * Filters trade requests sent by the client and copies trade progress reported by the server into
 * per-connection fields. HandleSendTrade looks up the requested map object ID in
 * ClientSocket.MapObjects, which the spawn handlers fill. It checks the CanTrade permission of
 * both players and, when ZoneFeatureATAS is on, their positions against CustomTradeAreas, and only
 * then forwards the request. The other handlers forward each packet first and then update
 * TradeWaitAccept, InTrade and TradeMapObjectID, where 65535 means no partner. An item placement
 * reported by the server is passed on only when the database confirms the slot.
 */
using System;
using System.Linq;
using FilterAPI.Networking;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class Zone19Handle
    {

        [ZonePacketHandler(19, 1)]
        public static void HandleSendTrade(ZoneClient ClientSocket, Packet ClientPacket)
        {
            // 65535 is the no-target value. A request carrying it skips the sender permission
            // check and goes straight to the map object lookup below.
            ushort MapObjectID = 65535;
            MapObject MO = null;

            // Without a map object cache the target cannot be looked up, so the connection is
            // closed.
            if(ClientSocket.MapObjects == null)
            {
                ClientSocket.Dispose();
                return;
            }

            if ((MapObjectID = ClientPacket.PacketReader.ReadUInt16()) != 65535)
            {
                if (!Program.SQL.HasPermission(ClientSocket.nCharNo, "CanTrade"))
                {
                    // 0x13 and 0x04 equal 19 and 4, the same pair HandleTradeRejected forwards
                    // from the server. The client gets that packet with the target ID, and the
                    // request never reaches the server.
                    using (Packet CancelTradePacket = new Packet(0x13, 0x04))
                    {
                        CancelTradePacket.PacketWriter.Write(MapObjectID);
                        ClientSocket.SendPacketClient(CancelTradePacket);
                    }

                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Sorry \"{0}\", you are not allowed to trade.", ClientSocket.sID);
                    return;
                }
            }

            // ToArray takes a snapshot of the list before it is searched. The target's permission
            // is checked by converting its name to a character number.
            if (ClientSocket.MapObjects != null && (MO = ClientSocket.MapObjects.ToArray().Where(MOID => MOID.MapObjectID == MapObjectID).FirstOrDefault()) != null)
            {
                if (!Program.SQL.HasPermission(Program.SQL.GetnCharNoFromsID(MO.sID), "CanTrade"))
                {
                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Sorry, \"{0}\" is not allowed to trade.", MO.sID);
                    return;
                }
            }

            // A target ID that is not in the cache closes the connection.
            if (MO == null)
            {
                ClientSocket.Dispose();
                return;
            }

            ZoneClient Partner = null;

            // The partner is the connected client whose MapObjectID matches. When none does,
            // FirstOrDefault returns a default pair whose Value is null, and the else branch
            // closes the connection.
            if((Partner = Program.ZoneClients.Where(MOID => MOID.Value.MapObjectID == MapObjectID).FirstOrDefault().Value) != null)
            {
                // Both flags start true, so trading is allowed when ZoneFeatureATAS is off or the
                // map has no CustomTradeAreas rows.
                bool SenderInArea = true, PartnerInArea = true;

                if(Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureATAS"]))
                {
                    // Columns 1 and 2 are exclusive upper X and Y bounds, and 3 and 4 are
                    // inclusive lower bounds. For a row 100, 200, 50, 150, a player at X 99, Y 150
                    // is inside and one at X 100 is not. A match on any row sets the flag true and
                    // stops; otherwise the last row checked leaves it false.
                    foreach (var Iterate in Program.CustomTradeAreas.Table.Rows.Cast<System.Data.DataRow>().Where(ItemArray => ItemArray.ItemArray[0].ToString() == ClientSocket.sMap))
                    {
                        if (ClientSocket.X < Convert.ToInt32(Iterate.ItemArray[1]) && ClientSocket.X >= Convert.ToInt32(Iterate.ItemArray[3]) && ClientSocket.Y < Convert.ToInt32(Iterate.ItemArray[2]) && ClientSocket.Y >= Convert.ToInt32(Iterate.ItemArray[4]))
                        {
                            SenderInArea = true;
                            break;
                        }
                        else
                        {
                            SenderInArea = false;
                        }
                    }

                    // The partner's position is tested against the rows chosen by the sender's
                    // map.
                    foreach (var Iterate in Program.CustomTradeAreas.Table.Rows.Cast<System.Data.DataRow>().Where(ItemArray => ItemArray.ItemArray[0].ToString() == ClientSocket.sMap))
                    {
                        if (Partner.X < Convert.ToInt32(Iterate.ItemArray[1]) && Partner.X >= Convert.ToInt32(Iterate.ItemArray[3]) && Partner.Y < Convert.ToInt32(Iterate.ItemArray[2]) && Partner.Y >= Convert.ToInt32(Iterate.ItemArray[4]))
                        {
                            PartnerInArea = true;
                            break;
                        }
                        else
                        {
                            PartnerInArea = false;
                        }
                    }
                }

                if (SenderInArea && PartnerInArea)
                {
                    // TradeWaitAccept is set before the request goes on to the server.
                    ClientSocket.TradeWaitAccept = true;

                    ClientSocket.SendPacketServer(ClientPacket);
                }
                else
                {
                    // When both players are outside, only the message about the sender's own
                    // location is sent.
                    if (!SenderInArea)
                    {
                        GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Sorry you cannot open a trade at your current location, please go to a tradeable location.");
                    }
                    else if (!PartnerInArea)
                    {
                        GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Sorry \"{0}\" is not within a tradeable location, please tell them to get closer to you.", Partner.sID);
                    }
                }
            }
            else
            {
                ClientSocket.Dispose();
                return;
            }
        }

        [ZonePacketHandler(19, 2)]
        public static void HandleReceiveTrade(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            // The ID read here is stored as the trade partner while the invitation waits for an
            // answer.
            ClientSocket.TradeMapObjectID = ServerPacket.PacketReader.ReadUInt16();
            ClientSocket.TradeWaitAccept = true;
        }

        [ZonePacketHandler(19, 3)]
        public static void HandleRejectTrade(ZoneClient ClientSocket, Packet ClientPacket)
        {
            ClientSocket.SendPacketServer(ClientPacket);

            // 65535 clears the partner after the client rejects. HandleTradeRejected does the same
            // when the server rejects.
            ClientSocket.TradeMapObjectID = 65535;
            ClientSocket.TradeWaitAccept = false;
        }

        [ZonePacketHandler(19, 4)]
        public static void HandleTradeRejected(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            ClientSocket.TradeMapObjectID = 65535;
            ClientSocket.TradeWaitAccept = false;
        }

        [ZonePacketHandler(19, 9)]
        public static void HandleTradeOpened(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            // Opening ends the waiting state and records the partner ID from the packet.
            ClientSocket.TradeWaitAccept = false;
            ClientSocket.InTrade = true;
            ClientSocket.TradeMapObjectID = ServerPacket.PacketReader.ReadUInt16();
        }

        [ZonePacketHandler(19, 11)]
        public static void HandleTradeClosedSender(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            ClientSocket.InTrade = false;
            ClientSocket.TradeMapObjectID = 65535;
        }

        [ZonePacketHandler(19, 12)]
        public static void HandleTradeClosedReceiver(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            ClientSocket.InTrade = false;
            ClientSocket.TradeMapObjectID = 65535;
        }

        [ZonePacketHandler(19, 15)]
        public static void HandleItemPutInTradeServer(ZoneClient ClientSocket, Packet ServerPacket)
        {
            // The slot byte is checked with HasItemInSlot and the constant 9. When the check
            // fails, the packet is dropped and the connection closed.
            byte nSlot = ServerPacket.PacketReader.ReadByte();

            bool bFound = Program.SQL.HasItemInSlot(ClientSocket.nCharNo, nSlot, 9);

            if (bFound == false)
            {
                ClientSocket.Dispose();
                return;
            }

            ClientSocket.SendPacketClient(ServerPacket);
        }

        [ZonePacketHandler(19, 36)]
        public static void HandleTradeComplete(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            // Completion clears InTrade and the partner, just as the two close handlers do.
            ClientSocket.InTrade = false;
            ClientSocket.TradeMapObjectID = 65535;
        }
    }
}
