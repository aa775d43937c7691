/*
 * Every Interval seconds, looks up each character recorded in a party and sends one packet per
 * PartyAbstates row that matches that party's size, targeting the character by sID. Characters for
 * which GettPartiesFornCharNo returns false are skipped. Exceptions end the run and are reported
 * over the console link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading;
using FilterAPI.Networking;

namespace FilterTimers.Timers
{
    internal class PartyAbstateTimer
    {
        private int Interval;
        private int Duration;
        private bool IsDone = true;

        /// <summary>
        /// A timer for giving party abstates to players
        /// </summary>
        /// <param name="I">Interval to run at (in seconds)</param>
        /// <param name="D">Duration to run for (in seconds)</param>
        public PartyAbstateTimer(int I, int D)
        {
            Interval = I;
            Duration = D;

            Thread Thread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(Interval * 1000);
                    if (IsDone) { Run(); }
                }
            });
            Thread.IsBackground = true;
            Thread.Start();
        }

        private void Run()
        {
            IsDone = false;

            try
            {
                List<int> nCharNos = Program.SQL.GettPartiesnCharNos();
                foreach (int nCharNo in nCharNos)
                {
                    List<string> sMembersIDs;

                    string sPartyID;
                    if (Program.SQL.GettPartiesFornCharNo(nCharNo, out sPartyID, out sMembersIDs))
                    {
                        // Party size is the member list count plus one, so three listed members
                        // select rows whose first column is 4. A size over 255 makes
                        // Convert.ToByte throw, which ends the run.
                        foreach (DataRow ItemArray in Program.PartyAbstates.Table.Rows.Cast<DataRow>().Where(ItemArray => Convert.ToByte(ItemArray.ItemArray[0]) == Convert.ToByte(sMembersIDs.Count + 1)))
                        {
                            using (Packet OutPacket = new Packet(5, 11))
                            {
                                OutPacket.PacketWriter.Write(Convert.ToString(ItemArray.ItemArray[1]));
                                // Duration is given in seconds and sent in milliseconds. With the
                                // 5 and 7 set in Service.Init, each 7-second grant outlasts the
                                // 5-second sleep before the next run.
                                OutPacket.PacketWriter.Write(Duration * 1000);
                                OutPacket.PacketWriter.Write(Convert.ToByte(ItemArray.ItemArray[2]));
                                OutPacket.PacketWriter.Write(Program.SQL.GetsIDFromnCharNo(nCharNo));

                                Program.LocalClient.SendPacket(OutPacket);
                            }
                        }
                    }
                }
            }
            catch (Exception Ex) { Program.SendConsoleText(ConsoleColor.Red, "Timers error - Party abstate giver\n{0}", Ex.ToString()); }

            IsDone = true;
        }
    }
}
