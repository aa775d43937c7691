/*
 * Every Interval seconds, reads the tax lottery pot; when it is not zero, it makes
 * WinningPlayerMaximum random picks from the online characters and pays each pick an equal share
 * into storage. A logged-in winner is told with a (4, 9) packet from "Server", and others get a
 * stored join message. Every pick is also announced with a (4, 8) packet. Picks are independent,
 * so one character can win several shares in the same run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FilterAPI;
using FilterAPI.Networking;
using SHN;
using System.Data.SqlClient;

namespace FilterTimers.Timers
{
    class TaxLotteryTimer
    {
        private Int32 Interval;
        private String MessageP; private String MessageA;
        private Int32 WinningPlayerMaximum;

        public TaxLotteryTimer(Int32 I, String MP, String MA, Int32 WPM)
        {
            Interval = I;
            MessageP = MP; MessageA = MA;
            WinningPlayerMaximum = WPM;
            new Thread(() =>
            {
                while (true)
                {
                    // Interval is in seconds; each run starts one full interval after the previous
                    // one ends.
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
                // A pot of zero ends the run without reading the online characters.
                Int64 TaxLottery = Program.SQL.GettTaxLottery();
                if (TaxLottery != 0)
                {
                    List<String> OnlineCharacters = Program.SQL.GetOnlinesIDs();
                    // The pot is wiped before any share is paid, so a failure part way through
                    // can never pay the same pot twice. With nobody online the pick below throws
                    // and the pot is kept for the next run.
                    if (OnlineCharacters.Count > 0) { Program.SQL.WipetTaxLottery(); }
                    Random XRan = new Random();
                    // Each share is TaxLottery / WinningPlayerMaximum in integer division; for
                    // example, a pot of 1000 with a maximum of 3 pays 333 three times, and the
                    // remaining 1 goes to no one.
                    for (Int32 i = 0; i < WinningPlayerMaximum; i++)
                    {
                        String sID = OnlineCharacters[XRan.Next(0, OnlineCharacters.Count)];
                        Int32 MessageCharNo = Program.SQL.GetnCharNoFromsID(sID);
                        // Storage is credited before the winner is notified, so an error during
                        // notification leaves this share paid and the later picks unmade.
                        Program.SQL.PutMoneyInStorage(sID, TaxLottery / WinningPlayerMaximum);
                        if (Program.SQL.GettLoggedInChar(sID))
                        {
                            using (Packet PlayerPacket = new Packet(4, 9))
                            {
                                PlayerPacket.PacketWriter.Write(sID);
                                PlayerPacket.PacketWriter.Write((Byte)0);
                                PlayerPacket.PacketWriter.Write("Server");
                                PlayerPacket.PacketWriter.Write(this.MessageP.Replace("WIN_AMOUNT", FilterAPI.Money.ConvertMoney(TaxLottery / WinningPlayerMaximum)));
                                Program.LocalClient.SendPacket(PlayerPacket);
                            }
                        }
                        else
                            Program.SQL.InsertJoinMessage(MessageCharNo, MessageP.Replace("WIN_AMOUNT", FilterAPI.Money.ConvertMoney(TaxLottery / WinningPlayerMaximum)));

                        using (Packet AnnouncementPacket = new Packet(4, 8))
                        {
                            AnnouncementPacket.PacketWriter.Write((Byte)1);
                            AnnouncementPacket.PacketWriter.Write("");
                            // The announcement is sent once for each pick, so a character drawn
                            // twice is announced twice.
                            AnnouncementPacket.PacketWriter.Write(this.MessageA.Replace("CHARACTER_NAME", sID).Replace("IS_ONLINE", Program.SQL.GettLoggedInChar(sID) ? "Online" : "Offline").Replace("WIN_AMOUNT", FilterAPI.Money.ConvertMoney(TaxLottery / WinningPlayerMaximum)));
                            Program.LocalClient.SendPacket(AnnouncementPacket);
                        }
                    }
                    OnlineCharacters.Clear();
                }
            }
            catch (Exception E)
            {
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Tax lottery\n{0}", E.ToString());
            }
            // Reset after the catch, so a failed run still leaves the flag ready for the next
            // tick.
            IsDone = true;
        }
    }
}
