/*
 * Sits between a game client and the zone server and handles one group of packets, all registered
 * with ZonePacketHandler(9, n). Handlers named with a ClientPacket parameter pass the packet on
 * with SendPacketServer, and those with a ServerPacket pass it back with SendPacketClient,
 * sometimes holding it back. They share per-client state on ZoneClient: AutoAttacking,
 * ClickedMapObjectID, the trade flags and the MapObjects list. Combat events that involve the
 * trade partner cancel the trade. Config flags turn on level-up rewards and skill-target checks,
 * and both read in-memory DataTables by column index.
 */
using FilterAPI;
using FilterAPI.Networking;
using FilterZone.SQL;
using FilterZone.ZoneNetworking;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;

namespace FilterZone.ZoneHandlers
{
    class Zone9Handle
    {
        [ZonePacketHandler(9, 1)]
        public static void HandleClickEntity(ZoneClient ClientSocket, Packet ClientPacket)
        {
            // 0xFFFF is the "no object" value here, matching what HandleUnclickEntity stores.
            ushort MapObjectID = 0xFFFF;
            ClientSocket.AutoAttacking = false;
            // The packet is forwarded before its payload is read, so the server sees the click
            // even when the read ID is 0xFFFF.
            ClientSocket.SendPacketServer(ClientPacket);
            // A read of 0xFFFF leaves ClickedMapObjectID at its previous value rather than
            // clearing it.
            if ((MapObjectID = ClientPacket.PacketReader.ReadUInt16()) != 0xFFFF) {
                ClientSocket.ClickedMapObjectID = MapObjectID;
            }
        }
        [ZonePacketHandler(9, 8)]
        public static void HandleUnclickEntity(ZoneClient ClientSocket, Packet ClientPacket)
        {
            ClientSocket.AutoAttacking = false;
            ClientSocket.SendPacketServer(ClientPacket);
            // Resetting to the 0xFFFF value means no later death packet can match it in
            // HandleDieAnimation, so auto-attack is no longer cleared by a target dying.
            ClientSocket.ClickedMapObjectID = 0xFFFF;
        }
        [ZonePacketHandler(9, 12)]
        public static void HandleLevelUp(ZoneClient ClientSocket, Packet ServerPacket)
        {
            // The level-up packet always reaches the client first; the rewards below are extra and
            // run only if the feature flag is set.
            ClientSocket.SendPacketClient(ServerPacket);
            byte NewLevel = ServerPacket.PacketReader.ReadByte();
            // Looked up once per level-up. Item and abstate rows match when their column 1 is 0,
            // meaning any class, or equals this value. Mob rows ignore class.
            byte StoredClass = Program.SQL.GetnClassFromnCharNo(ClientSocket.nCharNo);
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureLUCR"])) { //Check if we need to do all the spawning and stuff
                //Mobs
                foreach (DataRow Row in Program.LevelUpMobSpawns.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToByte(ItemArray.ItemArray[0]) == NewLevel)) {
                    // Column 2 is a count; each pass breeds one mob by the name in column 1. For
                    // example, a count of 3 makes three Mobbreed calls.
                    for (int i = 0; i < Convert.ToInt32(Row.ItemArray[2]); i++) {
                        Command.Mobbreed(ClientSocket, Convert.ToString(Row.ItemArray[1]), 1);
                    }
                    if (Convert.ToString(Row.ItemArray[3]) != "-") { //if shout
                        GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", Convert.ToString(Row.ItemArray[3]));
                    }
                }
                //IsCharacter, ItemID, Amount, Upgrade, STR, END, DEX, INT, SPR, RunOut, LeftToUse, Durability, Shout
                foreach (DataRow Row in Program.LevelUpItemSpawns.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToByte(ItemArray.ItemArray[0]) == NewLevel && (Convert.ToByte(ItemArray.ItemArray[1]) == 0  || Convert.ToByte(ItemArray.ItemArray[1]) == StoredClass))) {
                    // Column 2 holds the item ID. It goes through ToUInt16 first, so IDs above
                    // 65535 throw instead of being created.
                    long ItemKey = Program.ItemCreator.CreateItem(ClientSocket.nCharNo, Convert.ToInt32(Convert.ToUInt16(Row.ItemArray[2])), 2);
                    // Every item ID in the level-up table needs a row in ItemInfo. FirstOrDefault
                    // gives null when none matches, and reading ItemArray from it then throws. The
                    // type comes from column 4 of that row.
                    byte ItemType = Convert.ToByte(Program.ItemInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToUInt16(ItemArray.ItemArray[0]) == Convert.ToUInt16(Row.ItemArray[2])).FirstOrDefault().ItemArray[4]);
                    // Columns 3 to 12 fill the options in order: Amount, Upgrade, STR, END, DEX,
                    // INT, SPR, RunOut, LeftToUse and Durability. The item is created first, then
                    // updated by its key.
                    FilterAPI.ItemOptions UpdateOptions = new FilterAPI.ItemOptions() { Type = ItemType, Amount = Convert.ToByte(Row.ItemArray[3]), Upgrade = Convert.ToByte(Row.ItemArray[4]), STR = Convert.ToInt16(Row.ItemArray[5]), END = Convert.ToInt16(Row.ItemArray[6]), DEX = Convert.ToInt16(Row.ItemArray[7]), INT = Convert.ToInt16(Row.ItemArray[8]), SPR = Convert.ToInt16(Row.ItemArray[9]), RunOut = Convert.ToInt64(Row.ItemArray[10]), LeftToUse = Convert.ToInt32(Row.ItemArray[11]), Durability = Convert.ToInt32(Row.ItemArray[12]) };
                    Program.ItemCreator.InsertOptions(ItemKey, UpdateOptions);
                    if (Convert.ToString(Row.ItemArray[13]) != "-") { //if shout
                        GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", Convert.ToString(Row.ItemArray[13]));
                    }
                }
                //Abstates
                foreach (DataRow Row in Program.LevelUpAbstates.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToByte(ItemArray.ItemArray[0]) == NewLevel && (Convert.ToByte(ItemArray.ItemArray[1]) == 0  || Convert.ToByte(ItemArray.ItemArray[1]) == StoredClass))) {
                    // Column 2 is the abstate ID looked up in AbStateView. Column 1 of the match
                    // is the name passed to SetAbstate, so an ID with no row there throws.
                    DataRow AbInfo = Program.AbStateView.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToUInt16(ItemArray.ItemArray[0]) == Convert.ToUInt16(Row.ItemArray[2])).FirstOrDefault();
                    int Time = Convert.ToInt32(Row.ItemArray[3]);
                    byte Level = Convert.ToByte(Row.ItemArray[4]);
                    // The overload depends on which values are set. With Time 0 and Level 0,
                    // SetAbstate gets the name alone. With Time 60 and Level 0, it gets a time
                    // only. With Time 0 and Level 2, the last branch runs and passes Time 0 with
                    // Level 2.
                    if (Time == 0 && Level == 0) {
                        Command.SetAbstate(ClientSocket, Convert.ToString(AbInfo.ItemArray[1]));
                    }
                    else if (Time != 0 && Level == 0) {
                        Command.SetAbstate(ClientSocket, Convert.ToString(AbInfo.ItemArray[1]), Time);
                    }
                    else {
                        Command.SetAbstate(ClientSocket, Convert.ToString(AbInfo.ItemArray[1]), Time, Level);
                    }
                }
            }
        }
        [ZonePacketHandler(9, 14)]
        public static void HandleSetHP(ZoneClient ClientSocket, Packet ServerPacket)
        {
            uint HP = ServerPacket.PacketReader.ReadUInt32();
            // The else-if chain does at most one thing: reject a pending trade, close an open one,
            // or, with no trade at all, handle vending.
            if (HP == 0) {
                if (ClientSocket.TradeWaitAccept) {
                    ClientSocket.TradeWaitAccept = false;
                    GlobalPacket.SendRejectTrade(ClientSocket);
                }
                else if (ClientSocket.InTrade) {
                    ClientSocket.InTrade = false;
                    GlobalPacket.SendCloseTrade(ClientSocket);
                }
                else if (ClientSocket.IsVending) {
                    // The return skips forwarding, so a vending client whose HP hits 0 never
                    // receives this HP packet.
                    ClientSocket.Dispose();
                    return;
                }
            }
            ClientSocket.SendPacketClient(ServerPacket);
        }
        [ZonePacketHandler(9, 43)]
        public static void HandleAttackEntityMelee(ZoneClient ClientSocket, Packet ClientPacket)
        {
            ClientSocket.SendPacketServer(ClientPacket);
            // The flag is set only after forwarding. Clicking, unclicking, stopping and the death
            // of the clicked target all clear it again.
            ClientSocket.AutoAttacking = true;
        }
        [ZonePacketHandler(9, 50)]
        public static void HandleStopAttackingMelee(ZoneClient ClientSocket, Packet ClientPacket)
        {
            ClientSocket.SendPacketServer(ClientPacket);
            ClientSocket.AutoAttacking = false;
        }
        [ZonePacketHandler(9, 64)]
        public static void HandleUseSkill(ZoneClient ClientSocket, Packet ClientPacket)
        {
            // The packet reaches the server only after the checks below, so a disconnected
            // client's skill use never takes effect.
            // Using a skill cancels this client's own pending or open trade.
            if (ClientSocket.TradeWaitAccept) {
                ClientSocket.TradeWaitAccept = false;
                GlobalPacket.SendRejectTrade(ClientSocket);
            } else if (ClientSocket.InTrade) {
                ClientSocket.InTrade = false;
                GlobalPacket.SendCloseTrade(ClientSocket);
            }
            ushort SkillID = 0xFFFF; //This is always there
            ushort MapObjectID = 0xFFFF; //This is only there when it is a targetable skill.
            // The && short-circuits, so if SkillID reads as 0xFFFF the target is never read.
            // Either value at 0xFFFF skips the checks, and the packet is forwarded unchanged.
            if ((SkillID = ClientPacket.PacketReader.ReadUInt16()) != 0xFFFF && (MapObjectID = ClientPacket.PacketReader.ReadUInt16()) != 0xFFFF) {
                if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureGSP"])) {
                    // Skills missing from ActiveSkill are forwarded without checks.
                    DataRow Skill = Program.ActiveSkill.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToUInt16(ItemArray.ItemArray[0]) == SkillID).FirstOrDefault();
                    if (Skill == null) {
                        ClientSocket.SendPacketServer(ClientPacket);
                        return;
                    }
                    // There are five matching (column 16, column 17) pairs: (1,0), (1,1), (1,2),
                    // (1,3) and (2,2). For these the target must be the client's own map object,
                    // or the client is disposed and the packet dropped.
                    if (Convert.ToByte(Skill.ItemArray[16]) == 1 && Convert.ToByte(Skill.ItemArray[17]) == 0 || Convert.ToByte(Skill.ItemArray[16]) == 1 && Convert.ToByte(Skill.ItemArray[17]) == 1 || Convert.ToByte(Skill.ItemArray[16]) == 1 && Convert.ToByte(Skill.ItemArray[17]) == 2 || Convert.ToByte(Skill.ItemArray[16]) == 1 && Convert.ToByte(Skill.ItemArray[17]) == 3 || Convert.ToByte(Skill.ItemArray[16]) == 2 && Convert.ToByte(Skill.ItemArray[17]) == 2) {
                        if (MapObjectID != ClientSocket.MapObjectID) { //Dont p on players, just p on targeted mobs, ground and own char'
                            ClientSocket.Dispose();
                            return;
                        }
                    }
                    else if (Convert.ToByte(Skill.ItemArray[16]) == 7 && Convert.ToByte(Skill.ItemArray[17]) == 7) {
                        // ZoneClients is searched by map object. If no connected client owns the
                        // target, FirstOrDefault gives a default pair whose Value is null, and the
                        // client is disposed.
                        if (Program.ZoneClients.Where(MOID => MOID.Value.MapObjectID == MapObjectID).FirstOrDefault().Value == null) {
                            ClientSocket.Dispose();
                            return;
                        }
                    }
                }
            }
            ClientSocket.SendPacketServer(ClientPacket);
        }
        [ZonePacketHandler(9, 71)]
        public static void HandleAttackAnimation(ZoneClient ClientSocket, Packet ServerPacket)
        {
            // Forwarded before the check, so the client always sees the animation. The ID read
            // first is compared against the trade partner.
            ClientSocket.SendPacketClient(ServerPacket);
            ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16();
            if (ClientSocket.TradeMapObjectID == MapObjectID) {
                if (ClientSocket.TradeWaitAccept) {
                    ClientSocket.TradeWaitAccept = false;
                    GlobalPacket.SendRejectTrade(ClientSocket);
                } else if (ClientSocket.InTrade) {
                    ClientSocket.InTrade = false;
                    GlobalPacket.SendCloseTrade(ClientSocket);
                }
            }
        }
        [ZonePacketHandler(9, 72)]
        public static void HandleAttackDamage(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16(); //Attackers MapID
            ushort ToMapObject = ServerPacket.PacketReader.ReadUInt16(); //Defenders MapID
            byte HitType = ServerPacket.PacketReader.ReadByte(); //TypeOfHit
            ushort Effect = ServerPacket.PacketReader.ReadUInt16(); //Some kind of effect
            uint Damage = ServerPacket.PacketReader.ReadUInt32(); //Damage
            // Unlike the animation handler, this also matches when the partner is the one being
            // hit. The packet is forwarded only after any trade cancel has been sent.
            if (ClientSocket.TradeMapObjectID == MapObjectID || ClientSocket.TradeMapObjectID == ToMapObject) { //Attacked!
                if (ClientSocket.TradeWaitAccept) {
                    ClientSocket.TradeWaitAccept = false;
                    GlobalPacket.SendRejectTrade(ClientSocket);
                } else if (ClientSocket.InTrade) {
                    ClientSocket.InTrade = false;
                    GlobalPacket.SendCloseTrade(ClientSocket);
                }
            }
            ClientSocket.SendPacketClient(ServerPacket);
        }
        [ZonePacketHandler(9, 74)]
        public static void HandleDieAnimation(ZoneClient ClientSocket, Packet ServerPacket)
        {
            // The client gets the death packet first. Then the first field is treated as the dead
            // object and the second as the killer.
            ClientSocket.SendPacketClient(ServerPacket);
            ushort MobMapObjectID = ServerPacket.PacketReader.ReadUInt16();
            ushort KilledByMapObjectID = ServerPacket.PacketReader.ReadUInt16();
            if (MobMapObjectID == ClientSocket.ClickedMapObjectID) {
                ClientSocket.AutoAttacking = false;
            }
            // The search runs on a ToArray snapshot of MapObjects. A dead object not in this
            // client's list gets no rewards and is not removed.
            MapObject MO = ClientSocket.MapObjects.ToArray().Where(MOID => MOID.MapObjectID == MobMapObjectID).FirstOrDefault();
            if (MO != null && KilledByMapObjectID == ClientSocket.MapObjectID) { //If we killed and MO != null, else we are being killed, do stuff!
                foreach (DataRow Row in Program.MobCurrencies.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToUInt16(ItemArray.ItemArray[0]) == MO.MobID)) { //Working with those killed with ks too, since we killed it!
                    // Row[1] picks the currency, Row[2] is the amount added, and Row[3] decides
                    // whether a shout is sent. IsCharacter chooses whether the balance is keyed by
                    // character number or user number.
                    FilterAPI.CustomCurrency.Currency Currency = Program.Currencies.Currencies.Where(CurrencyID => CurrencyID.CurrencyID == Convert.ToByte(Row[1])).FirstOrDefault();
                    string SearchBy = Currency.IsCharacter ? "nCharNo" : "nUserNo";
                    int SearchID = Currency.IsCharacter ? ClientSocket.nCharNo : ClientSocket.nUserNo;
                    Program.SQL.AddAmountForCC(Currency.TableName, Convert.ToInt64(Row[2]), SearchBy, SearchID);
                    if (Convert.ToBoolean(Row[3])) {
                        // For example, an amount of 5 builds a message like: You obtained 5x"name"
                        // for killing 1x"mob name". The mob name comes from column 2 of MobInfo.
                        GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "You obtained {0}x\"{1}\" for killing 1x\"{2}\".", Row[2], Currency.CurrencyName, Program.MobInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToUInt16(ItemArray.ItemArray[0]) == MO.MobID).FirstOrDefault().ItemArray[2]);
                    }
                }
                // Only the first death-spawn row for the mob is used. Column 1 is the mob name
                // bred, and column 2 is a count that goes through ToByte.
                DataRow MobSpawn = Program.MobDeathSpawn.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToUInt16(ItemArray.ItemArray[0]) == MO.MobID).FirstOrDefault();
                if (MobSpawn != null) {
                    for (byte i = 0; i < Convert.ToByte(MobSpawn.ItemArray[2]); i++) {
                        Command.Mobbreed(ClientSocket, Convert.ToString(MobSpawn.ItemArray[1]), 1);
                    }
                }
            }
            // Removal happens whoever the killer was, so MapObjects drops dead objects even when
            // this client gets no reward.
            if (MO != null) {
                ClientSocket.MapObjects.Remove(MO);
            }
        }
        [ZonePacketHandler(9, 78)]
        public static void HandleSkillUsePrepareSelf(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16();
            // Same rule as HandleAttackAnimation, but the cancel is sent before the packet is
            // forwarded. The others variant below does the same.
            if (ClientSocket.TradeMapObjectID == MapObjectID) {
                if (ClientSocket.TradeWaitAccept) {
                    ClientSocket.TradeWaitAccept = false;
                    GlobalPacket.SendRejectTrade(ClientSocket);
                }
                else if (ClientSocket.InTrade) {
                    ClientSocket.InTrade = false;
                    GlobalPacket.SendCloseTrade(ClientSocket);
                }
            }
            ClientSocket.SendPacketClient(ServerPacket);
        }
        [ZonePacketHandler(9, 79)]
        public static void HandleSkillUsePrepareOthers(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16();
            if (ClientSocket.TradeMapObjectID == MapObjectID) {
                if (ClientSocket.TradeWaitAccept) {
                    ClientSocket.TradeWaitAccept = false;
                    GlobalPacket.SendRejectTrade(ClientSocket);
                } else if (ClientSocket.InTrade) {
                    ClientSocket.InTrade = false;
                    GlobalPacket.SendCloseTrade(ClientSocket);
                }
            }
            ClientSocket.SendPacketClient(ServerPacket);
        }
    }
}
