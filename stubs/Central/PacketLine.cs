// Shared by the stand-ins for the central server (stubs/Central) and for the game's servers and client
// (stubs/GamePeer, which compiles this file by link): the typed-line packet format, the printed form of a
// packet, and the plain reading of Conf/Config.txt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using FilterAPI.Networking;

namespace StandIns
{
    internal static class PacketLine
    {
        /// <summary>
        /// Reads Conf/Config.txt beside the exe as plain "Name: Value" lines.
        /// </summary>
        public static Dictionary<string, string> ReadConfig()
        {
            Dictionary<string, string> Values = new Dictionary<string, string>();
            foreach (string Line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Conf", "Config.txt")))
            {
                int Split = Line.IndexOf(": ");
                if (Split > 0)
                    Values[Line.Substring(0, Split)] = Line.Substring(Split + 2);
            }
            return Values;
        }

        /// <summary>
        /// "<header> <type> <field> <field>…" with fields y: byte, b: bool, h: Int16, H: UInt16, i: Int32,
        /// l: Int64, s: BinaryWriter string, f<n>: fixed string of n bytes, x: hex bytes. A word that
        /// starts with no field prefix continues the string before it, so strings may hold spaces.
        /// </summary>
        public static Packet Parse(string Line)
        {
            string[] Words = Line.Trim().Split(' ');
            Packet Result = new Packet(Convert.ToByte(Words[0]), Convert.ToByte(Words[1]));
            List<string> Fields = new List<string>();
            foreach (string Word in Words.Skip(2))
            {
                if (IsField(Word) || Fields.Count == 0)
                    Fields.Add(Word);
                else
                    Fields[Fields.Count - 1] += " " + Word;
            }

            foreach (string Field in Fields)
            {
                string Kind = Field.Substring(0, Field.IndexOf(':'));
                string Value = Field.Substring(Kind.Length + 1);
                switch (Kind)
                {
                    case "y": Result.PacketWriter.Write(Convert.ToByte(Value)); break;
                    case "b": Result.PacketWriter.Write(Value == "1" || Value.ToLower() == "true"); break;
                    case "h": Result.PacketWriter.Write(Convert.ToInt16(Value)); break;
                    case "H": Result.PacketWriter.Write(Convert.ToUInt16(Value)); break;
                    case "i": Result.PacketWriter.Write(Convert.ToInt32(Value)); break;
                    case "l": Result.PacketWriter.Write(Convert.ToInt64(Value)); break;
                    case "s": Result.PacketWriter.Write(Value); break;
                    case "x":
                        for (int I = 0; I + 1 < Value.Length; I += 2)
                            Result.PacketWriter.Write(byte.Parse(Value.Substring(I, 2), NumberStyles.HexNumber));
                        break;
                    default: Result.WriteString(Value, Convert.ToInt32(Kind.Substring(1))); break;
                }
            }
            return Result;
        }

        private static bool IsField(string Word)
        {
            int Colon = Word.IndexOf(':');
            if (Colon < 1)
                return false;
            string Kind = Word.Substring(0, Colon);
            return "y b h H i l s x".Split(' ').Contains(Kind) || (Kind[0] == 'f' && Kind.Length > 1 && Kind.Substring(1).All(char.IsDigit));
        }

        /// <summary>
        /// "header type hex-body" of a received body; the hex is what an x: field takes back.
        /// </summary>
        public static string Format(byte[] Body)
        {
            int OpCode = Body.Length < 2 ? 0 : BitConverter.ToUInt16(Body, 0);
            StringBuilder Hex = new StringBuilder();
            for (int I = 2; I < Body.Length; I++)
                Hex.Append(Body[I].ToString("x2"));
            return string.Format("{0} {1} {2}", OpCode >> 10, OpCode & 0x3FF, Hex);
        }
    }
}
