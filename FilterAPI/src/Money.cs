using System.Collections.Generic;

namespace FilterAPI
{
    public class Money
    {
        /// <summary>
        /// Copper for display: 1000 copper make a silver, 1000 silver a gold and 100 gold a gem,
        /// e.g. 1500000 gives "1 Gold 500 Silver". Units that are zero are left out.
        /// </summary>
        public static string ConvertMoney(long Amount)
        {
            List<string> Parts = new List<string>();
            long[] Values = { Amount / 100000000, Amount / 1000000 % 100, Amount / 1000 % 1000, Amount % 1000 };
            string[] Names = { "Gem", "Gold", "Silver", "Copper" };

            for (int I = 0; I < Values.Length; I++)
            {
                if (Values[I] != 0)
                    Parts.Add(string.Format("{0} {1}", Values[I], Names[I]));
            }

            return Parts.Count == 0 ? "0 Copper" : string.Join(" ", Parts);
        }
    }
}
