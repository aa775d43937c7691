/*
 * Carries out header 5 packets that arrive over the local link, each handler serving one type
 * number from 3 to 17. Every handler reads its fields from the packet in a fixed order that must
 * match the order the sender wrote them. Most then find one player in Program.ZoneClients by sID,
 * or loop over all of them, and pass the values on to a Command helper or to GlobalPacket. The
 * item and mob handlers also look up display names in the Program.MobInfo and Program.ItemInfo
 * tables, and the colour handler writes the shared Program.R, G and B values.
 */
using FilterAPI.Networking;
using FilterZone.LocalNetworking;
using FilterZone.ZoneNetworking;
using System;
using System.Data;
using System.Linq;

namespace FilterZone.LocalHandlers
{
    /// <summary>
    /// All members are static and tagged with LocalPacketHandler under header 5 and their own type
    /// number, so no instance state is kept between packets.
    /// </summary>
    class Local5Handle
    {
        //Central to Zone
        [LocalPacketHandler(5, 3)]
        public static void HandleSpawnMobAll(LocalClient ClientSocket, Packet ClientPacket)
        {
            // The reads run string, Int32, bool, string; changing their order or type
            // desynchronises every field after it.
            string MobIndex = ClientPacket.PacketReader.ReadString();
            int MobCount = ClientPacket.PacketReader.ReadInt32();
            bool Shout = ClientPacket.PacketReader.ReadBoolean();
            string Name = ClientPacket.PacketReader.ReadString();

            // Column 1 of the mob table holds the index and column 2 the display name; an unknown
            // index gives an empty name.
            string MobName = Convert.ToString(Program.MobInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => ItemArray.ItemArray[1].ToString() == MobIndex).FirstOrDefault()?.ItemArray[2]);

            // Spawns happen at every connected player, so the total is MobCount times the number
            // of players.
            foreach (ZoneClient Client in Program.ZoneClients.Values)
            {
                // A zero or negative MobCount skips spawning entirely, but the shout below can
                // still go out reporting that count.
                for (int i = 0; i < MobCount; i++)
                {
                    // Each call spawns a single mob at this player, so MobCount calls give
                    // MobCount mobs; the other arguments are passed as given.
                    Command.Mobbreed(Client, MobIndex, 1, 0, false, 1);
                }

                if (Shout)
                {
                    // Name is the sender-supplied name read from the packet, not a looked-up
                    // player.
                    GlobalPacket.SendShoutMessageServer(Client, "Server", "{0} has spawned {1}x {2} at your location.", new object[] { Name, MobCount, MobName });
                }
            }
        }

        /// <summary>
        /// Works like the spawn-all handler, but only for the one player whose sID comes first in
        /// the packet.
        /// </summary>
        [LocalPacketHandler(5, 4)]
        public static void HandleSpawnMobPlayer(LocalClient ClientSocket, Packet ClientPacket)
        {
            // TargetsID is read before the mob fields, which is the reverse of nothing in the
            // spawn-all layout, so the two packet types are not interchangeable.
            string TargetsID = ClientPacket.PacketReader.ReadString();
            string MobIndex = ClientPacket.PacketReader.ReadString();
            int MobCount = ClientPacket.PacketReader.ReadInt32();
            bool Shout = ClientPacket.PacketReader.ReadBoolean();
            string Name = ClientPacket.PacketReader.ReadString();

            // If two rows share the same index in column 1, the name from the first matching row
            // is used.
            string MobName = Convert.ToString(Program.MobInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => ItemArray.ItemArray[1].ToString() == MobIndex).FirstOrDefault()?.ItemArray[2]);

            ZoneClient Client;
            // sID selects the one target player; when nobody on this zone matches, the command is
            // ignored.
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == TargetsID).FirstOrDefault()) != null)
            {
                for (int i = 0; i < MobCount; i++)
                {
                    Command.Mobbreed(Client, MobIndex, 1, 0, false, 1);
                }

                if (Shout)
                {
                    // Only the target receives the shout; other players are not told.
                    GlobalPacket.SendShoutMessageServer(Client, "Server", "{0} has spawned {1}x {2} at your location.", new object[] { Name, MobCount, MobName });
                }
            }
        }

        /// <summary>
        /// Grants the item to every connected player, using the same four-way choice of Makeitem
        /// overload for each of them.
        /// </summary>
        [LocalPacketHandler(5, 5)]
        public static void HandleItemAll(LocalClient ClientSocket, Packet ClientPacket)
        {
            string ItemIndex = ClientPacket.PacketReader.ReadString();
            bool Method = ClientPacket.PacketReader.ReadBoolean();
            // Amount and AmountPlus are single bytes, so they are limited to 0 through 255.
            byte Amount = ClientPacket.PacketReader.ReadByte();
            bool Plus = ClientPacket.PacketReader.ReadBoolean();
            byte AmountPlus = ClientPacket.PacketReader.ReadByte();
            bool Shout = ClientPacket.PacketReader.ReadBoolean();
            string Name = ClientPacket.PacketReader.ReadString();

            string ItemName = Convert.ToString(Program.ItemInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => ItemArray.ItemArray[1].ToString() == ItemIndex).FirstOrDefault()?.ItemArray[2]);

            foreach (ZoneClient Client in Program.ZoneClients.Values)
            {
                // Method picks the amount overload and Plus the upgrade overload; the four
                // combinations map to the four Makeitem calls.
                if (!Method && !Plus)
                {
                    // Neither flag set: the item is granted with no amount and no upgrade
                    // argument.
                    Command.Makeitem(Client, ItemIndex);
                }
                else if ((Method) && !Plus)
                {
                    Command.Makeitem(Client, ItemIndex, Amount);
                }
                else if (!Method & Plus)
                {
                    // The literal true sits where the amount goes in the two-argument upgrade
                    // overload, so AmountPlus is the only value sent.
                    Command.Makeitem(Client, ItemIndex, true, AmountPlus);
                }
                else
                {
                    // Both flags set: the explicit amount and the upgrade level are passed
                    // together.
                    Command.Makeitem(Client, ItemIndex, Amount, AmountPlus);
                }

                if (Shout)
                {
                    // Without an explicit amount the shout reports the item table's column 5
                    // instead, which also overwrites Amount for the remaining players in the loop.
                    if (!Method)
                    {
                        // When no row matches, Convert.ToByte on null gives 0, so the shout
                        // reports 0; a column 5 value above 255 throws OverflowException here
                        // after the grant has already happened.
                        Amount = Convert.ToByte(Program.ItemInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => ItemArray.ItemArray[1].ToString() == ItemIndex).FirstOrDefault()?.ItemArray[5]);
                    }

                    // Shout is already true inside this block, so Plus alone decides whether the
                    // message includes the upgrade level.
                    if (Shout & Plus)
                    {
                        GlobalPacket.SendShoutMessageServer(Client, "Server", "{0} has given you {1}x {2} [+{3}].", new object[] { Name, Amount, ItemName, AmountPlus });
                    }
                    else if (Shout)
                    {
                        GlobalPacket.SendShoutMessageServer(Client, "Server", "{0} has given you {1}x {2}.", new object[] { Name, Amount, ItemName });
                    }
                }
            }
        }

        /// <summary>
        /// Grants an item to one player by sID, repeating the chosen Makeitem overload Times times
        /// and reporting the total in a single shout.
        /// </summary>
        [LocalPacketHandler(5, 6)]
        public static void HandleGiveItem(LocalClient ClientSocket, Packet ClientPacket)
        {
            string TargetsID = ClientPacket.PacketReader.ReadString();
            string ItemIndex = ClientPacket.PacketReader.ReadString();
            bool Method = ClientPacket.PacketReader.ReadBoolean();
            byte TheAmount = ClientPacket.PacketReader.ReadByte();
            bool Plus = ClientPacket.PacketReader.ReadBoolean();
            byte AmountPlus = ClientPacket.PacketReader.ReadByte();
            // Times is read after the upgrade byte and before the shout flag, and as a byte it
            // allows at most 255 repeats.
            byte Times = ClientPacket.PacketReader.ReadByte();
            bool Shout = ClientPacket.PacketReader.ReadBoolean();
            string Name = ClientPacket.PacketReader.ReadString();

            string ItemName = Convert.ToString(Program.ItemInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => ItemArray.ItemArray[1].ToString() == ItemIndex).FirstOrDefault()?.ItemArray[2]);

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == TargetsID).FirstOrDefault()) != null)
            {
                // The flag combinations match those in the give-all handler, one overload per
                // combination.
                if (!Method && !Plus)
                {
                    // Each branch repeats the grant Times times; zero Times gives nothing but can
                    // still shout.
                    for (byte i = 0; i < Times; i++)
                    {
                        Command.Makeitem(Client, ItemIndex);
                    }
                }
                else if ((Method) && !Plus)
                {
                    for (byte i = 0; i < Times; i++)
                    {
                        // With Method set, each repeat grants TheAmount, so the player gets
                        // TheAmount times Times in total.
                        Command.Makeitem(Client, ItemIndex, TheAmount);

                    }
                }
                else if (!Method & Plus)
                {
                    for (byte i = 0; i < Times; i++)
                    {
                        Command.Makeitem(Client, ItemIndex, true, AmountPlus);

                    }
                }
                else
                {
                    for (byte i = 0; i < Times; i++)
                    {
                        // Amount and upgrade are both applied on every repeat.
                        Command.Makeitem(Client, ItemIndex, TheAmount, AmountPlus);
                    }                   
                }

                if (Shout)
                {
                    if (!Method)
                    {
                        // All grants are finished by this point, so overwriting TheAmount changes
                        // only the reported figure.
                        TheAmount = Convert.ToByte(Program.ItemInfo.Table.Rows.Cast<DataRow>().Where(ItemArray => ItemArray.ItemArray[1].ToString() == ItemIndex).FirstOrDefault()?.ItemArray[5]);
                    }
                    if (Shout & Plus)
                    {
                        // The shout total is amount times repetitions, e.g. 5 per grant with Times
                        // 3 reports 15.
                        GlobalPacket.SendShoutMessageServer(Client, "Server", "{0} has given you {1}x\"{2}\" [+{3}].", new object[] { Name, TheAmount * Times, ItemName, AmountPlus });
                    }
                    else if (Shout)
                    {
                        // The item name is wrapped in escaped double quotes in this message,
                        // unlike in the give-all handler.
                        GlobalPacket.SendShoutMessageServer(Client, "Server", "{0} has given you {1}x\"{2}\".", new object[] { Name, TheAmount * Times, ItemName });
                    }
                }
            }
        }

        /// <summary>
        /// Hands the character name to Command.Pfind on behalf of the player whose sID matches; if
        /// no one on this zone matches, nothing happens.
        /// </summary>
        [LocalPacketHandler(5, 7)]
        public static void HandleTp(LocalClient ClientSocket, Packet ClientPacket)
        {
            // The player's sID comes first, then the character name.
            string sID = ClientPacket.PacketReader.ReadString();
            string Character = ClientPacket.PacketReader.ReadString();

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == sID).FirstOrDefault()) != null)
            {
                Command.Pfind(Client, Character);
            }
        }

        /// <summary>
        /// Calls Command.Pfind with the same character name for every connected player except any
        /// whose sID equals that name.
        /// </summary>
        [LocalPacketHandler(5, 8)]
        public static void HandleTpAll(LocalClient ClientSocket, Packet ClientPacket)
        {
            string Character = ClientPacket.PacketReader.ReadString();

            foreach (ZoneClient Client in Program.ZoneClients.Values)
            {
                // The named character is skipped so they are not sent to themselves.
                if (Client.sID != Character)
                {
                    Command.Pfind(Client, Character);
                } 
            }
        }

        /// <summary>
        /// Moves one player by sID to a map, either to given sector coordinates or to the map's
        /// default position.
        /// </summary>
        [LocalPacketHandler(5, 9)]
        public static void HandleMap(LocalClient ClientSocket, Packet ClientPacket)
        {
            string Map = ClientPacket.PacketReader.ReadString();
            bool HasPosition = ClientPacket.PacketReader.ReadBoolean();
            // Both sector values are always in the packet and must be read even when HasPosition
            // is false, because TargetsID comes after them.
            int xSector = ClientPacket.PacketReader.ReadInt32();
            int ySector = ClientPacket.PacketReader.ReadInt32();
            string TargetsID = ClientPacket.PacketReader.ReadString();

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == TargetsID).FirstOrDefault()) != null)
            {
                // HasPosition true links to the given sector coordinates; false uses the map's
                // default position.
                if (HasPosition)
                {
                    Command.Linkto(Client, Map, xSector, ySector);
                }
                else
                {
                    Command.Linkto(Client, Map);
                }
            }
        }


        /// <summary>
        /// Sets one player's level by sID, reaching the target only through Levelup increments.
        /// </summary>
        [LocalPacketHandler(5, 10)]
        public static void HandleSetLevel(LocalClient ClientSocket, Packet ClientPacket)
        {
            string sID = ClientPacket.PacketReader.ReadString();
            byte nLevel = ClientPacket.PacketReader.ReadByte();

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == sID).FirstOrDefault()) != null)
            {
                // The starting point is the level stored in the database for this sID, not a value
                // held on the client object.
                var nFileLevel = Program.SQL.GetnLevelFromsID(sID);

                // Levelup adds levels, so raising from the stored level adds the difference, e.g.
                // 20 to 35 adds 15.
                if (nLevel > nFileLevel)
                {
                    // The difference is between 1 and 255 here, because nLevel is a byte and
                    // strictly larger than the stored level.
                    Command.Levelup(Client, Convert.ToByte(nLevel - nFileLevel));
                }
                else
                {
                    // Lowering first adds 256 minus the stored level, relying on the level
                    // wrapping back round to zero, then adds the target; 256 - 0 does not fit in a
                    // byte and throws.
                    Command.Levelup(Client, Convert.ToByte(256 - nFileLevel));
                    // Worked example: stored 40, target 10 adds 216 to wrap to 0 and then 10; an
                    // equal target such as 30 to 30 also takes this path, adding 226 and then 30.
                    Command.Levelup(Client, nLevel);
                }
            }
        }

        /// <summary>
        /// Applies a named abstate to one player by sID, choosing the SetAbstate overload from
        /// which optional values are nonzero.
        /// </summary>
        [LocalPacketHandler(5, 11)]
        public static void HandleAbstate(LocalClient ClientSocket, Packet ClientPacket)
        {
            string Abstate = ClientPacket.PacketReader.ReadString();
            int Time = ClientPacket.PacketReader.ReadInt32();
            byte Strength = ClientPacket.PacketReader.ReadByte();
            string sID = ClientPacket.PacketReader.ReadString();

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == sID).FirstOrDefault()) != null)
            {
                // Zero for Time or Strength means "not given": both zero uses the shortest
                // overload, Time alone the middle one, and any nonzero Strength the full one.
                if (Time == 0 && Strength == 0)
                {
                    Command.SetAbstate(Client, Abstate);
                }
                else if (Time != 0 && Strength == 0)
                {
                    Command.SetAbstate(Client, Abstate, Time);
                }
                else
                {
                    // This branch also covers Time 0 with a nonzero Strength, for example Time 0
                    // and Strength 3 passes Time 0 explicitly.
                    Command.SetAbstate(Client, Abstate, Time, Strength);
                }
            }
        }


        /// <summary>
        /// Forwards the one-byte reward number to Command.KQReward for the player whose sID
        /// matches.
        /// </summary>
        [LocalPacketHandler(5, 12)]
        public static void HandleKQReward(LocalClient ClientSocket, Packet ClientPacket)
        {
            string sID = ClientPacket.PacketReader.ReadString();
            byte Reward = ClientPacket.PacketReader.ReadByte();

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == sID).FirstOrDefault()) != null)
            {
                Command.KQReward(Client, Reward);
            }
        }

        /// <summary>
        /// Runs arbitrary command text on behalf of the player whose sID matches.
        /// </summary>
        [LocalPacketHandler(5, 13)]
        public static void HandleRunCommand(LocalClient ClientSocket, Packet ClientPacket)
        {
            string sID = ClientPacket.PacketReader.ReadString();
            string Content = ClientPacket.PacketReader.ReadString();

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == sID).FirstOrDefault()) != null)
            {
                // The content is run as a chat command for this player; the final true is passed
                // on as given.
                Command.HandleCommand(Client, Content, true);
            }
        }

        /// <summary>
        /// Sets the CanWalk flag on the player whose sID matches.
        /// </summary>
        [LocalPacketHandler(5, 14)]
        public static void HandleCanWalk(LocalClient ClientSocket, Packet ClientPacket)
        {
            string sID = ClientPacket.PacketReader.ReadString();
            bool Perm = ClientPacket.PacketReader.ReadBoolean();

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == sID).FirstOrDefault()) != null)
            {
                // Only the flag is set; nothing is sent to the player here.
                Client.CanWalk = Perm;
            }
        }

        /// <summary>
        /// Forwards the Int32 slot number to Command.LearnSkill for the player whose sID matches.
        /// </summary>
        [LocalPacketHandler(5, 15)]
        public static void HandleLearnSkill(LocalClient ClientSocket, Packet ClientPacket)
        {
            string sID = ClientPacket.PacketReader.ReadString();
            int Slot = ClientPacket.PacketReader.ReadInt32();

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == sID).FirstOrDefault()) != null)
            {
                Command.LearnSkill(Client, Slot);
            }
        }

        /// <summary>
        /// Same packet layout as the skill handler, but forwards the slot to Command.LearnPassive
        /// instead.
        /// </summary>
        [LocalPacketHandler(5, 16)]
        public static void HandleLearnPassive(LocalClient ClientSocket, Packet ClientPacket)
        {
            string sID = ClientPacket.PacketReader.ReadString();
            int Slot = ClientPacket.PacketReader.ReadInt32();

            ZoneClient Client;
            if ((Client = Program.ZoneClients.Values.Where(Value => Value.sID == sID).FirstOrDefault()) != null)
            {
                Command.LearnPassive(Client, Slot);
            }
        }

        /// <summary>
        /// Sets a colour for the whole zone, taking it from three bytes read in red, green, blue
        /// order.
        /// </summary>
        [LocalPacketHandler(5, 17)]
        public static void HandleSetRGB(LocalClient ClientSocket, Packet ClientPacket)
        {
            byte R = ClientPacket.PacketReader.ReadByte();
            byte G = ClientPacket.PacketReader.ReadByte();
            byte B = ClientPacket.PacketReader.ReadByte();

            // Stored globally so players who connect later can be given the same colour.
            Program.R = R;
            Program.G = G;
            Program.B = B;

            // Players already connected get the new colour at once.
            foreach (var Client in Program.ZoneClients.Values)
            {
                // The new colour is sent to each player separately, in whatever order the
                // ZoneClients values are enumerated.
                GlobalPacket.SendRGB(Client, R, G, B);
            }
        }
    }
}
