/*
 * Every Interval seconds, a background thread picks a random online character and a random row of
 * Program.WinnableAbstates. If the character is logged in, it gets a (5, 11) packet for that
 * abstate and a (4, 9) message from "Server". Otherwise the message is stored with
 * InsertJoinMessage. Each win is then announced with a (4, 8) packet. Runs follow one another on
 * that single thread, and any error is logged to the console without stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FilterAPI;
using FilterAPI.Networking;
using SHN;
using System.Data;
using System.Data.SqlClient;

namespace FilterTimers.Timers
{
    class RandomAbstateTimer
    {
        private Int32 Interval;
        private String MessageP; private String MessageA;

        public RandomAbstateTimer(Int32 I, String MP, String MA)
        {
            Interval = I;
            MessageP = MP; MessageA = MA;
            new Thread(() =>
            {
                while (true)
                {
                    // Interval is in seconds, and the first run comes one full interval after
                    // construction; for example, 300 means a run every five minutes plus the time
                    // the run itself takes.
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
                List<String> OnlineCharacters = Program.SQL.GetOnlinesIDs();
                Random XRan = new Random();
                // The upper bound of Random.Next is exclusive, so any index from 0 to Count-1 can
                // be picked; with nobody online, Next(0, 0) returns 0, the indexing throws, and
                // the catch logs it.
                String sID = OnlineCharacters[XRan.Next(0, OnlineCharacters.Count)];
                int MessageCharNo = Program.SQL.GetnCharNoFromsID(sID);

                // Columns as used here: column 0 is matched against column 1 of AbStateView and
                // written first, column 1 is written as an Int32, and column 2 as a byte.
                DataRow WinnableAbstatesRow = Program.WinnableAbstates.Table.Rows[XRan.Next(0, Program.WinnableAbstates.Table.Rows.Count)];
                // Column 4 of this row fills ABSTATE_NAME; if no row matches, the row is null and
                // its first use throws into the catch.
                DataRow AbstateRow = (from DataRow ItemArray in Program.AbStateView.Table.Rows where Convert.ToString(ItemArray.ItemArray[1]) == Convert.ToString(WinnableAbstatesRow[0]) select ItemArray).FirstOrDefault();

                // Only logged-in winners receive the (5, 11) packet; offline winners get just the
                // stored message.
                if (Program.SQL.GettLoggedInChar(sID))
                {
                    using (Packet S = new Packet(5, 11))
                    {
                        S.PacketWriter.Write(Convert.ToString(WinnableAbstatesRow[0]));
                        S.PacketWriter.Write(Convert.ToInt32(WinnableAbstatesRow[1]));
                        S.PacketWriter.Write(Convert.ToByte(WinnableAbstatesRow[2]));
                        S.PacketWriter.Write(sID);
                        Program.LocalClient.SendPacket(S);
                    }
                    using (Packet PlayerPacket = new Packet(4, 9))
                    {
                        PlayerPacket.PacketWriter.Write(sID);
                        PlayerPacket.PacketWriter.Write((Byte)0);
                        PlayerPacket.PacketWriter.Write("Server");
                        PlayerPacket.PacketWriter.Write(this.MessageP.Replace("ABSTATE_NAME", Convert.ToString(AbstateRow[4])));
                        Program.LocalClient.SendPacket(PlayerPacket);
                    }
                }
                else
                    Program.SQL.InsertJoinMessage(MessageCharNo, MessageP.Replace("ABSTATE_NAME", Convert.ToString(AbstateRow[4])));

                using (Packet AnnouncementPacket = new Packet(4, 8))
                {
                    AnnouncementPacket.PacketWriter.Write((Byte)1);
                    AnnouncementPacket.PacketWriter.Write("");
                    // The placeholders are replaced in order; for example, "CHARACTER_NAME won
                    // ABSTATE_NAME (IS_ONLINE)" becomes "Alpha won Haste (Online)". The login
                    // state is queried again here, apart from the check above.
                    AnnouncementPacket.PacketWriter.Write(this.MessageA.Replace("CHARACTER_NAME", sID).Replace("IS_ONLINE", Program.SQL.GettLoggedInChar(sID) ? "Online" : "Offline").Replace("ABSTATE_NAME", Convert.ToString(AbstateRow[4])));
                    Program.LocalClient.SendPacket(AnnouncementPacket);
                }
            }
            catch (Exception E)
            {
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Random abstate giver\n{0}", E.ToString());
            }
            // Reset after the catch, so a failed run still leaves the flag ready for the next
            // tick.
            IsDone = true;
        }
    }
}
