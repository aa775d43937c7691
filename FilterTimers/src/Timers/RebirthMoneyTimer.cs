/*
 * Every Interval seconds, counts the tRebirth rows for each nCharNo in the FilterDB database. Each
 * online character whose count equals RebirthLevel gets MoneyToGive through PutMoneyInStorage and
 * then receives Message in a (4, 9) packet from "Server". Runs follow one another on a single
 * background thread, and an error ends only the current run, which is logged to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FilterAPI;
using FilterAPI.Networking;
using System.Data.SqlClient;

namespace FilterTimers.Timers
{
    class RebirthMoneyTimer
    {
        private Int32 Interval;
        private Int64 MoneyToGive;
        private String Message;
        private Byte RebirthLevel;

        public RebirthMoneyTimer(Int32 I, Int64 MTG, String M, Byte RL)
        {
            Interval = I;
            MoneyToGive = MTG;
            Message = M;
            RebirthLevel = RL;
            new Thread(() =>
                {
                    while (true)
                    {
                        // Interval is in seconds, and the product in milliseconds must fit an
                        // Int32, so Interval must stay below 2,147,484.
                        Thread.Sleep(Interval * 1000);
                        if (IsDone)
                            Run();
                    }
                }) { IsBackground = true }.Start();
        }

        private void Run()
        {
            IsDone = false;
            try
            {
                using (SqlCommand Command = Program.SQL.Connection.CreateCommand())
                {
                    Command.CommandText = String.Format("SELECT nCharNo FROM {0}..tRebirth", Program.Auth.ConfigValues["FilterDB"]);

                    // A character's count goes up by one for each of its rows, starting from 0
                    // when it is first seen, and is held in a Byte.
                    Dictionary<Int32, Byte> RebirthCounts = new Dictionary<Int32, Byte>();
                    using (SqlDataReader Reader = Command.ExecuteReader())
                    {
                        while (Reader.Read())
                        {
                            if (!RebirthCounts.ContainsKey(Convert.ToInt32(Reader["nCharNo"])))
                                RebirthCounts.Add(Convert.ToInt32(Reader["nCharNo"]), 0);
                            RebirthCounts[Convert.ToInt32(Reader["nCharNo"])]++;
                        }
                    }

                    List<String> OnlineCharacters = Program.SQL.GetOnlinesIDs();

                    foreach (Int32 nCharNo in RebirthCounts.Keys)
                    {
                        // Only an exact match pays: with RebirthLevel 2, a character with three
                        // rows gets nothing.
                        if (OnlineCharacters.Contains(Program.SQL.GetsIDFromnCharNo(nCharNo)) && RebirthCounts[nCharNo] == RebirthLevel)
                        {
                            // The money is stored before the message is built, so an error while
                            // sending leaves that character already paid and skips the remaining
                            // characters.
                            Program.SQL.PutMoneyInStorage(Program.SQL.GetsIDFromnCharNo(nCharNo), MoneyToGive);
                            using (Packet S = new Packet(4, 9))
                            {
                                S.PacketWriter.Write(Program.SQL.GetsIDFromnCharNo(nCharNo));
                                S.PacketWriter.Write((Byte)0);
                                S.PacketWriter.Write("Server");
                                S.PacketWriter.Write(Message);
                                Program.LocalClient.SendPacket(S);
                            }
                        }
                    }
                }
            } catch (Exception E) {
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Rebirth money giver\n{0}", E.ToString());
            }
            IsDone = true;
        }

        private Boolean IsDone = true;
    }
}
