/*
 * Sends a server-wide color to the local client every Interval seconds, stepping R, G and B
 * together by one between 255 and 155.
 */
using System;
using System.Threading;
using FilterAPI.Networking;

namespace FilterTimers.Timers
{
    internal class DayNightTimer
    {
        private int Interval;
        private bool Brightening;

        // Default color values
        private byte R = 255;
        private byte G = 255;
        private byte B = 255;

        private bool IsDone = true;

        /// <summary>
        /// A timer for day/night server color changing
        /// </summary>
        /// <param name="I">Interval to run at (in seconds)</param>
        public DayNightTimer(int I)
        {
            Interval = I;

            Thread Thread = new Thread(() =>
            {
                while (true)
                {
                    // Sleeps before the first run, so the first packet goes out one interval after
                    // start.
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
                // Send packet
                using (Packet OutPacket = new Packet(5, 17))
                {
                    // The current color is written before it is stepped, so the first packet
                    // carries 255, 255, 255. Starting with Brightening false, the values fall to
                    // 155 over 100 runs and then rise back, so a full cycle takes 200 runs.
                    OutPacket.PacketWriter.Write(R);
                    OutPacket.PacketWriter.Write(G);
                    OutPacket.PacketWriter.Write(B);

                    Program.LocalClient.SendPacket(OutPacket);
                }

                // Change the color
                if (Brightening) { R++; G++; B++; }
                else { R--; G--; B--; }

                // Ranges
                if (!(R != 155 && G != 155) || B == 155) // Dark mode
                {
                    // This branch is reached once all three channels hit 155, since they always
                    // move together. The else branch flips direction again at 255.
                    Brightening = true;
                }
                else if (!(R != 255 && G != 255) || B == 255) // Light mode
                {
                    Brightening = false;
                }
            }
            catch (Exception Ex) { Program.SendConsoleText(ConsoleColor.Red, "Timers error - Day night timer\n{0}", Ex.ToString()); }

            IsDone = true;
        }
    }
}
