/*
 * Every Interval seconds, works out which abstates each online account's character earns from
 * items and sends each one as a packet through Program.LocalClient. Items come from one per-pass
 * snapshot for storage type 8. Each ItemAbstates row is matched to owned items, to AbStateView for
 * the abstate name and to ItemAbstateGroups for group rules. Strengths combine by maximum for "-"
 * items and by a group base plus additions for grouped items. Each abstate goes out with Duration
 * seconds converted to milliseconds.
 */
using FilterAPI;
using FilterAPI.Networking;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace FilterTimers.Timers
{
    internal class ItemAbstateTimer
    {
        private Int32 Interval;
        /// <summary>
        /// How long each sent abstate lasts, in seconds; it is converted to milliseconds when
        /// written.
        /// </summary>
        private Int32 Duration;
        private Boolean IsDone = true;
        public ItemAbstateTimer(Int32 I, Int32 D)
        {
            Interval = I;
            Duration = D;
            Thread T = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep((Interval * 1000));
                    if (IsDone)
                    {
                        Run();
                    }
                }
            });
            T.IsBackground = true;
            T.Start();
        }

        private void Run()
        {
            IsDone = false;
            try
            {
                // The online IDs are taken once per pass, so accounts joining mid-pass wait for
                // the next one.
                String[] OnlinesIDsArray = Program.SQL.GetOnlinesIDs().ToArray();
                // Item IDs per nCharNo, fetched once per pass for all characters; only the values
                // are searched here, through ContainsValue.
                Dictionary<Int32, Dictionary<Byte, UInt16>> InventoryItemIDsFornStorageType = Program.SQL.GetnItemIDsFornStorageType(8);
                foreach (String sID in OnlinesIDsArray)
                {
                    Int32 nCharNo = Program.SQL.GetnCharNoFromsID(sID);
                    // Maps the abstate name from AbStateView column 1 to its strength, built fresh
                    // for each account.
                    Dictionary<String, Byte> GivenAbstates = new Dictionary<String, Byte>();
                    foreach (DataRow Row in Program.ItemAbstates.Table.Rows)
                    {
                        // Column 0 of an ItemAbstates row is the item ID; a character with no
                        // entry in the snapshot earns nothing.
                        if (InventoryItemIDsFornStorageType.ContainsKey(nCharNo) && InventoryItemIDsFornStorageType[nCharNo].ContainsValue(Convert.ToUInt16(Row.ItemArray[0])))
                        {
                            // If no AbStateView row matches column 2, this is null and the next
                            // use throws, ending the pass for all remaining accounts.
                            DataRow ItemAbstateVIEWRow = Program.AbStateView.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToUInt16(ItemArray.ItemArray[0]) == Convert.ToUInt16(Row.ItemArray[2])).FirstOrDefault();
                            // "-" marks an item that grants its abstate alone, using its own
                            // strength; where another item or a group already gives that
                            // abstate, the stronger of the two is kept.
                            if (Convert.ToString(Row.ItemArray[1]) == "-")
                            {
                                String Abstate = Convert.ToString(ItemAbstateVIEWRow.ItemArray[1]);
                                // With 3 already stored and this row's strength 5, the entry
                                // becomes 5; with strength 2 it stays 3.
                                GivenAbstates[Abstate] = Math.Max(GivenAbstates.ContainsKey(Abstate) ? GivenAbstates[Abstate] : (Byte)0, Convert.ToByte(Row.ItemArray[3]));
                            }
                            else
                            {
                                // The group is found by name, comparing column 1 of the item row
                                // with column 0 of the group row.
                                DataRow ItemAbstateGroupsRow = Program.ItemAbstateGroups.Table.Rows.Cast<DataRow>().Where(ItemArray => ItemArray.ItemArray[0].ToString() == Row.ItemArray[1].ToString()).FirstOrDefault();
                                // A group whose column 2 is false needs no full set, so each owned
                                // member counts on its own.
                                if (!Convert.ToBoolean(ItemAbstateGroupsRow.ItemArray[2]))
                                {
                                    if (GivenAbstates.ContainsKey(Convert.ToString(ItemAbstateVIEWRow.ItemArray[1])))
                                    {
                                        GivenAbstates[Convert.ToString(ItemAbstateVIEWRow.ItemArray[1])] += Convert.ToByte(Row.ItemArray[3]);
                                    }
                                    else
                                    {
                                        // The first member adds the group's base strength from
                                        // column 1, and each later member adds its own strength
                                        // from column 3, so a base of 4 and two owned members of
                                        // strength 2 give 4 and then 6.
                                        GivenAbstates.Add(Convert.ToString(ItemAbstateVIEWRow.ItemArray[1]), Convert.ToByte(ItemAbstateGroupsRow.ItemArray[1]));
                                    }
                                }
                                else
                                {
                                    // For a set group, every item row belonging to the group has
                                    // to be owned before anything is given.
                                    DataRow[] ItemAbstatesRows = Program.ItemAbstates.Table.Rows.Cast<DataRow>().Where(ItemArray => ItemArray.ItemArray[1].ToString() == ItemAbstateGroupsRow.ItemArray[0].ToString()).ToArray();
                                    Boolean CompleteGroup = true;
                                    foreach (DataRow row in ItemAbstatesRows)
                                    {
                                        if (!InventoryItemIDsFornStorageType[nCharNo].ContainsValue(Convert.ToUInt16(row.ItemArray[0])))
                                        {
                                            CompleteGroup = false;
                                        }
                                    }
                                    // This check runs again for each owned member row, so a
                                    // complete set of three with base 10 and strength 1 each gives
                                    // 10, then 11, then 12.
                                    if (CompleteGroup)
                                    {
                                        if (GivenAbstates.ContainsKey(Convert.ToString(ItemAbstateVIEWRow.ItemArray[1])))
                                        {
                                            GivenAbstates[Convert.ToString(ItemAbstateVIEWRow.ItemArray[1])] += Convert.ToByte(Row.ItemArray[3]);
                                        }
                                        else
                                        {
                                            GivenAbstates.Add(Convert.ToString(ItemAbstateVIEWRow.ItemArray[1]), Convert.ToByte(ItemAbstateGroupsRow.ItemArray[1]));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    foreach (String abState in GivenAbstates.Keys)
                    {
                        // Fields are written in the order name, duration, strength, sID, and this
                        // order is the packet's layout.
                        using (Packet Packet = new Packet(5, 11))
                        {
                            Packet.PacketWriter.Write(abState);
                            Packet.PacketWriter.Write(Duration * 1000);
                            Packet.PacketWriter.Write(GivenAbstates[abState]);
                            Packet.PacketWriter.Write(sID);
                            Program.LocalClient.SendPacket(Packet);
                        }
                    }
                    GivenAbstates.Clear();
                }
                // The snapshot is dropped here; the next pass fetches a fresh one.
                InventoryItemIDsFornStorageType.Clear();

            }
            catch (Exception ex)
            {
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Gear abstate giver\n{0}", ex.ToString());
            }
            // Reset after the catch so a failed pass does not stop later ones.
            IsDone = true;
        }
    }
}
