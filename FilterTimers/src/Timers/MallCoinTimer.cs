/*
 * Every Interval seconds, draws up to WinningPlayerMaximum random online players and credits each
 * an equal share of CoinWinAmount in the currency whose ID is PaymentMCID. Each winner gets a
 * private message, or a stored join message if not logged in, and every player gets an
 * announcement. Exceptions end the run and are sent over the console link.
 */
using System;
using System.Linq;
using System.Threading;
using FilterAPI.Networking;

namespace FilterTimers.Timers
{
    internal class MallCoinTimer
    {
        private int Interval;
        private string MessageP;
        private string MessageA;
        private int CoinWinAmount;
        private int WinningPlayerMaximum;

        private bool IsDone = true;

        /// <summary>
        /// A timer for giving mall coins to random players
        /// </summary>
        /// <param name="I">Interval to run at (in seconds)</param>
        /// <param name="MP">Message to send to winning player</param>
        /// <param name="MA">Message to send to all players</param>
        /// <param name="CWA">Mall coin win amount</param>
        /// <param name="WPM">Winning player maximum</param>
        public MallCoinTimer(int I, string MP, string MA, int CWA, int WPM)
        {
            Interval = I;
            MessageP = MP;
            MessageA = MA;
            CoinWinAmount = CWA;
            WinningPlayerMaximum = WPM;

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
                // A new list and a new Random are made on each run. The list is not shrunk, so one
                // player can be drawn more than once in a run.
                System.Collections.Generic.List<string> sIDs = Program.SQL.GetOnlinesIDs();
                Random Rnd = new Random();

                // Look up the mall coin currency named by PaymentMCID
                FilterAPI.CustomCurrency.Currency CurrencyInfo = Program.Currencies.Currencies.Where(Currency => Currency.CurrencyID == Convert.ToByte(Program.Auth.ConfigValues["PaymentMCID"])).FirstOrDefault();

                // The share uses integer division: CoinWinAmount 1000 with WinningPlayerMaximum 3
                // gives 333 per winner. A maximum of 0 skips the loop, so the division never runs,
                // and an empty online list ends the loop at once.
                for (int I = 0; I < WinningPlayerMaximum && sIDs.Count > 0; I++)
                {
                    // Grab the winning player details
                    string sID = sIDs[Rnd.Next(0, sIDs.Count)];
                    // nCharNo is needed for the stored join message and nUserNo for the currency
                    // credit, which goes to the row keyed by nUserNo.
                    int nCharNo = Program.SQL.GetnCharNoFromsID(sID);
                    int nUserNo = Program.SQL.GetnUserNoFromsID(sID);

                    // Give the user their mall coins
                    Program.SQL.AddAmountForCC(CurrencyInfo.TableName, CoinWinAmount / WinningPlayerMaximum, "nUserNo", nUserNo);

                    // Send messages
                    if (Program.SQL.GettLoggedInChar(sID))
                    {
                        // Sent only when GettLoggedInChar is true. The packet addresses the winner
                        // by sID, followed by a zero byte, the sender name and the message with
                        // WIN_AMOUNT filled in.
                        using (Packet OutPacket = new Packet(4, 9))
                        {
                            OutPacket.PacketWriter.Write(sID);
                            OutPacket.PacketWriter.Write((byte)0);
                            OutPacket.PacketWriter.Write("Server");
                            OutPacket.PacketWriter.Write(MessageP.Replace("WIN_AMOUNT", Convert.ToString(CoinWinAmount / WinningPlayerMaximum)));

                            Program.LocalClient.SendPacket(OutPacket);
                        }
                    }
                    else { Program.SQL.InsertJoinMessage(nCharNo, MessageP.Replace("WIN_AMOUNT", Convert.ToString(CoinWinAmount / WinningPlayerMaximum))); }

                    // The announcement fills CHARACTER_NAME with the sID and queries the online
                    // state again for IS_ONLINE.
                    using (Packet OutPacket = new Packet(4, 8))
                    {
                        OutPacket.PacketWriter.Write((byte)1);
                        OutPacket.PacketWriter.Write("");
                        OutPacket.PacketWriter.Write(MessageA.Replace("CHARACTER_NAME", sID).Replace("IS_ONLINE", Program.SQL.GettLoggedInChar(sID) ? "Online" : "Offline").Replace("WIN_AMOUNT", Convert.ToString(CoinWinAmount / WinningPlayerMaximum)));

                        Program.LocalClient.SendPacket(OutPacket);
                    }
                }
            }
            catch (Exception Ex) { Program.SendConsoleText(ConsoleColor.Red, "Timers error - Mall coin giver timer\n{0}", Ex.ToString()); }

            IsDone = true;
        }
    }
}
