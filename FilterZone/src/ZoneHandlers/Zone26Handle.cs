/*
 * Checks vendor opening and editing before the client's packets reach the server. HandleOpenVendor
 * runs its checks in order: a retry cooldown kept in OpenDateTime, the CanVend permission, an
 * optional area check against CustomVendorAreas, and, when ZoneFeatureVIC is on, a parse of the
 * item list. That parse confirms each slot in the database and rejects repeated slots.
 * HandleVendorOpened and HandleCloseVendor keep IsVending in step with the server's answer and the
 * client's close, and HandleEditVendor limits how often edits go through using EditDateTime. Each
 * feature is switched by a configuration value that is read as a boolean on every call.
 */
using System;
using System.Linq;
using FilterAPI.Networking;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class Zone26Handle
    {
        [ZonePacketHandler(26, 1)]
        public static void HandleOpenVendor(ZoneClient ClientSocket, Packet ClientPacket)
        {
            // Starts true, so the area check only restricts maps that have CustomVendorAreas rows.
            // The bounds use the same columns as the trade areas, with exclusive upper and
            // inclusive lower limits.
            bool bIsVendable = true;

            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureACAS"]))
            {
                foreach (var Iterate in Program.CustomVendorAreas.Table.Rows.Cast<System.Data.DataRow>().Where(ItemArray => ItemArray.ItemArray[0].ToString() == ClientSocket.sMap))
                {
                    if (ClientSocket.X < Convert.ToInt32(Iterate.ItemArray[1]) && ClientSocket.X >= Convert.ToInt32(Iterate.ItemArray[3]) && ClientSocket.Y < Convert.ToInt32(Iterate.ItemArray[2]) && ClientSocket.Y >= Convert.ToInt32(Iterate.ItemArray[4]))
                    {
                        bIsVendable = true;
                        break;
                    }
                    else
                    {
                        bIsVendable = false;
                    }
                }
            }

            // A future OpenDateTime means the last accepted open was less than 3 seconds ago. Each
            // early retry pushes it 3 seconds further: an open at T sets T+3, and a retry at T+1
            // moves it to T+6. Once more than 60 seconds are outstanding, after about twenty quick
            // retries, the client is disconnected.
            if (ClientSocket.OpenDateTime > DateTime.Now)
            {
                if ((ClientSocket.OpenDateTime - DateTime.Now).TotalSeconds > 60)
                {
                    ClientSocket.Dispose();
                    return;
                }

                ClientSocket.OpenDateTime = ClientSocket.OpenDateTime.AddSeconds(3);

                GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Please wait 3 seconds before trying to open your vendor again.");
            }
            else
            {
                // Permission is checked only after the cooldown. A refused open sends the client a
                // vendor-close packet and a message.
                if (!Program.SQL.HasPermission(ClientSocket.nCharNo, "CanVend"))
                {
                    GlobalPacket.SendNearNPCVendor(ClientSocket);

                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Sorry \"{0}\", you are not allowed to open your vendor.", ClientSocket.sID);

                    return;
                }

                if (bIsVendable == true)
                {
                    if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureVIC"]))
                    {
                        string sTitle = "hWUIQMurh5XTYUSgCbIlrtVjC2tNHC";
                        byte[] nCheck = null;

                        // The 29-byte title is compared with the literal that sTitle was set to,
                        // and a match closes the connection.
                        if ((sTitle = ClientPacket.ReadString(29)) == "hWUIQMurh5XTYUSgCbIlrtVjC2tNHC")
                        {
                            ClientSocket.Dispose();
                            return;
                        }

                        // Two bytes follow the title before the item entries start.
                        if ((nCheck = ClientPacket.PacketReader.ReadBytes(2)) == null)
                        {
                            ClientSocket.Dispose();
                            return;
                        }

                        bool DuplicateSlot = false;

                        System.Collections.Generic.List<byte> Slots = new System.Collections.Generic.List<byte>();
                        // At most 25 entries are read, and reading stops early once no bytes
                        // remain, so an empty list goes straight on to forwarding.
                        for (int itemCount = 0; itemCount < 25; itemCount++)
                        {
                            if (ClientPacket.PacketReader.BaseStream.Length - ClientPacket.PacketReader.BaseStream.Position == 0)
                            {
                                break;
                            }

                            // Each entry is a slot byte, a type byte, a 64-bit amount and two
                            // trailing bytes, 12 bytes in all.
                            ushort nSlot = 0xFFFF;
                            ushort nType = 0xFFFF;
                            long nAmount = -1;

                            if ((nSlot = ClientPacket.PacketReader.ReadByte()) != 0xFFFF)
                            {
                                if ((nType = ClientPacket.PacketReader.ReadByte()) != 0xFFFF)
                                {
                                    if ((nAmount = ClientPacket.PacketReader.ReadInt64()) != -1)
                                    {
                                        if ((nCheck = ClientPacket.PacketReader.ReadBytes(2)) != null)
                                        {
                                            // Every listed slot must pass HasItemInSlot with the
                                            // constant 9, or the connection is closed.
                                            bool bFound = Program.SQL.HasItemInSlot(ClientSocket.nCharNo, nSlot, 9);

                                            if (bFound == false)
                                            {
                                                ClientSocket.Dispose();
                                                return;
                                            }

                                            // A repeated slot does not stop the parse; it is
                                            // reported after every entry has been checked.
                                            if (!Slots.Contains(Convert.ToByte(nSlot)))
                                            {
                                                Slots.Add(Convert.ToByte(nSlot));
                                            }
                                            else
                                            {
                                                DuplicateSlot = true;
                                            }

                                            // continue skips the disconnect below, which is
                                            // reached only by an entry that fails one of the
                                            // nested reads.
                                            continue;
                                        }
                                    }
                                }
                            }


                            ClientSocket.Dispose();
                            return;
                        }

                        // On duplicates the vendor is closed on the client and the packet is never
                        // forwarded, so no cooldown is set.
                        if (DuplicateSlot)
                        {
                            GlobalPacket.SendNearNPCVendor(ClientSocket);

                            GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Same item detected in vendor please correct this.");
                            return;
                        }

                        // On this path the cooldown starts only when an open is actually
                        // forwarded.
                        ClientSocket.OpenDateTime = DateTime.Now.AddSeconds(3);

                        ClientSocket.SendPacketServer(ClientPacket);
                    }
                    else
                    {
                        // With ZoneFeatureVIC off, the packet is forwarded without the content
                        // check and OpenDateTime is not moved.
                        ClientSocket.SendPacketServer(ClientPacket);
                    }
                }
                else
                {
                    // Outside every listed area, the packet is dropped and only a message is sent.
                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Sorry you cannot open a vendor at your current location, please go to a vendable location.");
                }
            }
        }

        [ZonePacketHandler(26, 2)]
        public static void HandleVendorOpened(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            // After forwarding, the first 16-bit value of the server's reply is read. When it
            // equals 0xA41, the StaImmortal abstate is applied with 7500 and IsVending is set.
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureVOI"]))
            {
                ushort nType = ServerPacket.PacketReader.ReadUInt16();

                if (nType == 0xA41)
                {
                    Command.SetAbstate(ClientSocket, "StaImmortal", 7500);

                    ClientSocket.IsVending = true;
                }
            }
        }

        [ZonePacketHandler(26, 4)]
        public static void HandleCloseVendor(ZoneClient ClientSocket, Packet ClientPacket)
        {
            ClientSocket.SendPacketServer(ClientPacket);

            // IsVending is cleared on the client's close whether or not ZoneFeatureVOI is on.
            ClientSocket.IsVending = false;
        }

        [ZonePacketHandler(26, 16)]
        public static void HandleEditVendor(ZoneClient ClientSocket, Packet ClientPacket)
        {
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ZoneFeatureVEBP"]))
            {
                // Works like the open cooldown but in 5-second steps: each early press adds 5
                // seconds, and more than 60 outstanding seconds disconnects the client.
                if (ClientSocket.EditDateTime > DateTime.Now)
                {
                    if ((ClientSocket.EditDateTime - DateTime.Now).TotalSeconds > 60)
                    {
                        ClientSocket.Dispose();
                        return;
                    }

                    ClientSocket.EditDateTime = ClientSocket.EditDateTime.AddSeconds(5);

                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Please wait 5 seconds before pressing the edit button again.");
                }
                else
                {
                    ClientSocket.EditDateTime = DateTime.Now.AddSeconds(5);

                    ClientSocket.SendPacketServer(ClientPacket);
                }
            }
            else
            {
                // With ZoneFeatureVEBP off, edits pass straight through.
                ClientSocket.SendPacketServer(ClientPacket);
            }
        }
    }
}
