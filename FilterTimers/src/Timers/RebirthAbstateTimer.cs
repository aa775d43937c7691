/*
 * Every Interval seconds, counts the tRebirth rows for each nCharNo in the database named by the
 * FilterDB config value. For each counted character who is online, it scans Program.Rebirth for
 * rows whose count matches, whose kind is "ABSTATE", and whose class is 0 or the character's
 * class. Each matching row sends its own (5, 11) packet, with the abstate mapped through
 * AbStateView and a duration field of Duration * 1000. Any error ends the run and is logged, and
 * the thread keeps going.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FilterAPI;
using FilterAPI.Networking;
using System.Data;
using System.Data.SqlClient;

namespace FilterTimers.Timers
{
    class RebirthAbstateTimer
    {
        private Int32 Interval;
        private Int32 Duration;

        public RebirthAbstateTimer(Int32 I, Int32 D)
        {
            Interval = I;
            Duration = D;
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(Interval * 1000);
                    if (IsDone)
                        Run();
                }
            }) { IsBackground = true }.Start();
        }

        private Boolean IsDone = true;
        private void Run()
        {
            IsDone = false;
            try
            {
                using (SqlCommand Command = Program.SQL.Connection.CreateCommand())
                {
                    Command.CommandText = String.Format("SELECT nCharNo FROM {0}..tRebirth", Program.Auth.ConfigValues["FilterDB"]);

                    // Counts are Bytes, so in the default unchecked context a 256th row for one
                    // character wraps the count back to 0.
                    Dictionary<Int32, Byte> RebirthCounts = new Dictionary<Int32, Byte>();
                    using (SqlDataReader Reader = Command.ExecuteReader())
                    {
                        while (Reader.Read())
                        {
                            // A character's first row adds it with 0, and the increment then makes
                            // it 1; for example, three rows for nCharNo 42 give a count of 3.
                            if (!RebirthCounts.ContainsKey(Convert.ToInt32(Reader["nCharNo"])))
                                RebirthCounts.Add(Convert.ToInt32(Reader["nCharNo"]), 0);
                            RebirthCounts[Convert.ToInt32(Reader["nCharNo"])]++;
                        }
                    }

                    List<String> OnlineCharacters = Program.SQL.GetOnlinesIDs();

                    foreach (Int32 nCharNo in RebirthCounts.Keys)
                    {
                        String sID = Program.SQL.GetsIDFromnCharNo(nCharNo);
                        // Offline characters get nothing, whatever their count.
                        if (OnlineCharacters.Contains(sID))
                        {
                            Byte nClass = Program.SQL.GetnClassFromnCharNo(nCharNo);
                            foreach (DataRow Row in Program.Rebirth.Table.Rows)
                            {
                                // Row columns as read: 0 is the required count, 1 a class where 0
                                // matches any class, 2 the reward kind, 3 an id looked up in
                                // AbStateView, and 4 a byte sent as the third field.
                                if (Convert.ToByte(Row[0]) == RebirthCounts[nCharNo] && Convert.ToString(Row[2]) == "ABSTATE" && (Convert.ToByte(Row[1]) == 0 || nClass == Convert.ToByte(Row[1])))
                                {
                                    using (Packet S = new Packet(5, 11))
                                    {
                                        // The AbStateView row whose column 0 equals Row[3] as
                                        // UInt16 supplies its column 1 here; if none matches,
                                        // FirstOrDefault gives null, the access throws, and the
                                        // rest of the run is abandoned.
                                        S.PacketWriter.Write(Convert.ToString((from DataRow ItemArray in Program.AbStateView.Table.Rows where Convert.ToUInt16(ItemArray.ItemArray[0]) == Convert.ToUInt16(Row[3]) select ItemArray).FirstOrDefault().ItemArray[1]));
                                        S.PacketWriter.Write(Duration * 1000);
                                        S.PacketWriter.Write(Convert.ToByte(Row[4]));
                                        S.PacketWriter.Write(Program.SQL.GetsIDFromnCharNo(nCharNo));
                                        Program.LocalClient.SendPacket(S);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception E)
            {
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Rebirth abstate giver\n{0}", E.ToString());
            }
            IsDone = true;
        }
    }
}
