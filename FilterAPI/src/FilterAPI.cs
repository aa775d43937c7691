/*
 * Maps numeric codes to compact bytes. Classes turns a demand class value from a packet into a
 * class ID and a multi-class flag, and ConsoleColorConverter converts ConsoleColor values to and
 * from byte IDs 0 to 15. Every method is a static switch lookup with no shared state.
 */
using System;
using Microsoft.Win32;

namespace FilterAPI
{
    public class Classes
    {
        /// <summary>
        /// ConvertToClassID takes the demand class and determines if its multi class, then sends it back as a byte which corresponds to a class used in cs
        /// </summary>
        /// <param name="DemandClass">The demand class from the packet</param>
        /// <param name="IsMultiClass">It determines whether it is multi class (advanced class) as a bool</param>
        public static byte ConvertToClassID(int DemandClass, out bool IsMultiClass)
        {
            // Only exact values match. The cases form five groups of six, returning IDs 1–5, 6–10,
            // 11–15, 16–20 and 21–25. Each group repeats the first group's values 62, 60, 56, 16,
            // 48, 32 shifted left by 5 more bits, so 1984 = 62 × 32 gives ID 6. Within a group,
            // the 16 and 48 shapes share one ID, and only the 48 shape sets IsMultiClass.
            switch (DemandClass)
            {
                case 62: IsMultiClass = false; return 1;
                case 60: IsMultiClass = false; return 2;
                case 56: IsMultiClass = false; return 3;
                case 16: IsMultiClass = false; return 4;
                case 48: IsMultiClass = true; return 4;
                case 32: IsMultiClass = false; return 5;
                case 1984: IsMultiClass = false; return 6;
                case 1920: IsMultiClass = false; return 7;
                case 1792: IsMultiClass = false; return 8;
                case 512: IsMultiClass = false; return 9;
                case 1536: IsMultiClass = true; return 9;
                case 1024: IsMultiClass = false; return 10;
                case 63488: IsMultiClass = false; return 11;
                case 61440: IsMultiClass = false; return 12;
                case 57344: IsMultiClass = false; return 13;
                case 16384: IsMultiClass = false; return 14;
                case 49152: IsMultiClass = true; return 14;
                case 32768: IsMultiClass = false; return 15;
                case 2031616: IsMultiClass = false; return 16;
                case 1966080: IsMultiClass = false; return 17;
                case 1835008: IsMultiClass = false; return 18;
                case 524288: IsMultiClass = false; return 19;
                case 1572864: IsMultiClass = true; return 19;
                case 1048576: IsMultiClass = false; return 20;
                case 65011712: IsMultiClass = false; return 21;
                case 62914560: IsMultiClass = false; return 22;
                case 58720256: IsMultiClass = false; return 23;
                case 16777216: IsMultiClass = false; return 24;
                case 50331648: IsMultiClass = true; return 24;
                case 33554432: IsMultiClass = false; return 25;
                // 67108862 is the bitwise OR of 62, 1984, 63488, 2031616 and 65011712. It returns
                // ID 0 like the default case, but it sets IsMultiClass to true.
                case 67108862: IsMultiClass = true; return 0;
                default: IsMultiClass = false; return 0;
            }
        }
    }
    /// <summary>
    /// IDs follow the alphabetical order of the color names, not ConsoleColor's own numeric values.
    /// Blue is 1 here, while (int)ConsoleColor.Blue is 9, so convert with these methods rather than
    /// with casts.
    /// </summary>
    public class ConsoleColorConverter
    {
        public static byte ConsoleColorToID(ConsoleColor CC)
        {
            switch (CC)
            {
                case ConsoleColor.Black: return 0;
                case ConsoleColor.Blue: return 1;
                case ConsoleColor.Cyan: return 2;
                case ConsoleColor.DarkBlue: return 3;
                case ConsoleColor.DarkCyan: return 4;
                case ConsoleColor.DarkGray: return 5;
                case ConsoleColor.DarkGreen: return 6;
                case ConsoleColor.DarkMagenta: return 7;
                case ConsoleColor.DarkRed: return 8;
                case ConsoleColor.DarkYellow: return 9;
                case ConsoleColor.Gray: return 10;
                case ConsoleColor.Green: return 11;
                case ConsoleColor.Magenta: return 12;
                case ConsoleColor.Red: return 13;
                case ConsoleColor.White: return 14;
                case ConsoleColor.Yellow: return 15;
                // Named ConsoleColor members never reach this case. An integer cast outside the
                // enum's range gets 0, the same ID as Black.
                default: return 0;
            }
        }
        public static ConsoleColor IDToConsoleColor(byte ID)
        {
            switch(ID)
            {
                case 0: return ConsoleColor.Black;
                case 1: return ConsoleColor.Blue;
                case 2: return ConsoleColor.Cyan;
                case 3: return ConsoleColor.DarkBlue;
                case 4: return ConsoleColor.DarkCyan;
                case 5: return ConsoleColor.DarkGray;
                case 6: return ConsoleColor.DarkGreen;
                case 7: return ConsoleColor.DarkMagenta;
                case 8: return ConsoleColor.DarkRed;
                case 9: return ConsoleColor.DarkYellow;
                case 10: return ConsoleColor.Gray;
                case 11: return ConsoleColor.Green;
                case 12: return ConsoleColor.Magenta;
                case 13: return ConsoleColor.Red;
                case 14: return ConsoleColor.White;
                case 15: return ConsoleColor.Yellow;
                // IDs 16 to 255 fall back to Black. So ConsoleColorToID(IDToConsoleColor(x))
                // returns x only for 0 to 15, and 0 for any other x.
                default: return ConsoleColor.Black;
            }
        }
    }
}
