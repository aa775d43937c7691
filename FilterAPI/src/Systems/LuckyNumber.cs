using System;

namespace FilterAPI.Systems
{
    public class LuckyNumber
    {
        private static readonly Random Generator = new Random();

        /// <summary>
        /// A number from 1 to 100; 0 is kept for "no lucky number".
        /// </summary>
        public static int GetRandomNumber()
        {
            lock (Generator)
            {
                return Generator.Next(1, 101);
            }
        }
    }
}
