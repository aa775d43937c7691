using System;
using System.Collections.Generic;
using System.Linq;

using FilterAPI.Networking;

using FilterZone.ZoneNetworking;

namespace FilterZone
{
    /// <summary>
    /// The players' &amp; commands, and the game's own admin commands that the filter sends on a
    /// player's behalf (every player gets admin level 100 on ready, see Zone6Handle).
    /// </summary>
    class Command
    {
        /// <summary>
        /// The filter's own commands: the tPermissions flag each needs and its usage.
        /// </summary>
        private static readonly Dictionary<string, string[]> Commands = new Dictionary<string, string[]>()
        {
            { "spawnmoball", new[] { "SpawnMobAll", "&spawnmoball <mob> <count> <shout 0|1>" } },
            { "spawnmobplayer", new[] { "SpawnMobPlayer", "&spawnmobplayer <player> <mob> <count> <shout 0|1>" } },
            { "itemall", new[] { "ItemAll", "&itemall <item> <amount, 0 for the item's own> <upgrade, 0 for none> <shout 0|1>" } },
            { "giveitem", new[] { "GiveItem", "&giveitem <player> <item> <amount, 0 for the item's own> <upgrade, 0 for none> <times> <shout 0|1>" } },
            { "tp", new[] { "Tp", "&tp <player> <to player>" } },
            { "tpall", new[] { "TpAll", "&tpall <to player>" } },
            { "map", new[] { "Map", "&map <player> <map> [<x> <y>]" } },
            { "setlevel", new[] { "SetLevel", "&setlevel <player> <level>" } },
            { "abstate", new[] { "Abstate", "&abstate <player> <abstate> [<time ms> [<strength>]]" } },
            { "kqreward", new[] { "KQReward", "&kqreward <player> <value>" } },
            { "runcommand", new[] { "RunCommand", "&runcommand <player> <command>" } },
            { "canwalk", new[] { "CanWalk", "&canwalk <player> <0|1>" } },
            { "disconnect", new[] { "Disconnect", "&disconnect <player> [<message>]" } },
            { "spawnmob", new[] { "SpawnMob", "&spawnmob <mob> <count>" } },
            { "item", new[] { "Item", "&item <item> [<amount> [<upgrade>]]" } },
            { "hideplayers", new[] { "HidePlayers", "&hideplayers" } }
        };

        /// <summary>
        /// Runs a &amp; line typed in normal chat, each command behind its tPermissions flag;
        /// SkipCheck (central's RunCommand) runs it without the check. Any other &amp; line goes to
        /// the server unchanged for players with OtherCommands.
        /// </summary>
        public static void HandleCommand(ZoneClient ClientSocket, string Message, bool SkipCheck = false)
        {
            // Empty entries are dropped, so repeated spaces never shift argument positions;
            // Args[0] is the command itself.
            string[] Args = Message.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Substring(1) drops the leading &, and lower case makes names match in any case: "&TP
            // a b" gives "tp". An empty line gives an empty name, which matches nothing.
            string Name = Args.Length == 0 ? string.Empty : Args[0].Substring(1).ToLower();
            string[] Entry;

            // Not one of the filter's commands: permitted players' lines go to the server
            // unchanged, all others fall through to the error shout below.
            if (!Commands.TryGetValue(Name, out Entry))
            {
                if (SkipCheck || Program.SQL.HasPermission(ClientSocket.nCharNo, "OtherCommands"))
                {
                    GlobalPacket.SendNormalMessageClient(ClientSocket, Message);
                    return;
                }
            }
            else if (SkipCheck || Program.SQL.HasPermission(ClientSocket.nCharNo, Entry[0]))
            {
                // Only argument errors become the usage shout: a missing argument
                // (IndexOutOfRange), text where a number belongs (Format), or a number too big for
                // its type, such as 300 as a byte count (Overflow). Anything else propagates.
                try
                {
                    RunCommand(ClientSocket, Name, Args);
                }
                catch (Exception Ex) when (Ex is IndexOutOfRangeException || Ex is FormatException || Ex is OverflowException)
                {
                    GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Usage: {0}", Entry[1]);
                }
                return;
            }

            // Reached both for unknown commands without OtherCommands and for commands the player
            // lacks the flag for; the text does not tell them apart.
            GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "The command \"{0}\" is unknown or you are not allowed to use it.", Args.Length == 0 ? Message : Args[0]);
        }

        /// <summary>
        /// The commands for every zone go to central in the layouts that Local5Handle (and, for
        /// disconnect, the manager's 4/7) read, with the caller's name where a shout names it; the
        /// others act for the caller here. A missing or bad argument throws before anything is sent.
        /// </summary>
        private static void RunCommand(ZoneClient ClientSocket, string Name, string[] Args)
        {
            switch (Name)
            {
                case "spawnmoball":
                    SendCentral(5, 3, Args[1], Convert.ToInt32(Args[2]), Flag(Args[3]), ClientSocket.sID);
                    break;
                case "spawnmobplayer":
                    SendCentral(5, 4, Args[1], Args[2], Convert.ToInt32(Args[3]), Flag(Args[4]), ClientSocket.sID);
                    break;
                case "itemall":
                    // Amount and upgrade each go as a has-value bool followed by the byte:
                    // "&itemall 250 0 5 1" sends "250", false, 0, true, 5, true.
                    SendCentral(5, 5, Args[1], Convert.ToByte(Args[2]) != 0, Convert.ToByte(Args[2]), Convert.ToByte(Args[3]) != 0, Convert.ToByte(Args[3]), Flag(Args[4]), ClientSocket.sID);
                    break;
                case "giveitem":
                    SendCentral(5, 6, Args[1], Args[2], Convert.ToByte(Args[3]) != 0, Convert.ToByte(Args[3]), Convert.ToByte(Args[4]) != 0, Convert.ToByte(Args[4]), Convert.ToByte(Args[5]), Flag(Args[6]), ClientSocket.sID);
                    break;
                case "tp":
                    SendCentral(5, 7, Args[1], Args[2]);
                    break;
                case "tpall":
                    SendCentral(5, 8, Args[1]);
                    break;
                case "map":
                    // The map goes first and the player last. Coordinates are sent only with more
                    // than three arguments, so an X without a Y fails as a usage error.
                    SendCentral(5, 9, Args[2], Args.Length > 3, Args.Length > 3 ? Convert.ToInt32(Args[3]) : 0, Args.Length > 3 ? Convert.ToInt32(Args[4]) : 0, Args[1]);
                    break;
                case "setlevel":
                    SendCentral(5, 10, Args[1], Convert.ToByte(Args[2]));
                    break;
                case "abstate":
                    // An omitted time or strength is sent as 0; the player is sent last.
                    SendCentral(5, 11, Args[2], Args.Length > 3 ? Convert.ToInt32(Args[3]) : 0, Args.Length > 4 ? Convert.ToByte(Args[4]) : (byte)0, Args[1]);
                    break;
                case "kqreward":
                    SendCentral(5, 12, Args[1], Convert.ToByte(Args[2]));
                    break;
                case "runcommand":
                    // The command is rejoined with single spaces: "&runcommand Bob &item 100 5"
                    // sends "&item 100 5".
                    SendCentral(5, 13, Args[1], Args[2] + string.Concat(Args.Skip(3).Select(Arg => " " + Arg)));
                    break;
                case "canwalk":
                    SendCentral(5, 14, Args[1], Flag(Args[2]));
                    break;
                case "disconnect":
                    // The bool tells whether a message was given; without one, an empty string is
                    // still sent.
                    SendCentral(4, 7, Args[1], Args.Length > 2, "Server", string.Join(" ", Args.Skip(2)));
                    break;
                case "spawnmob":
                    Mobbreed(ClientSocket, Args[1], Convert.ToByte(Args[2]));
                    break;
                case "item":
                    // By argument count: item only, item and amount, or item, amount and upgrade.
                    // Extra arguments are ignored, and a bare &item fails as a usage error.
                    if (Args.Length == 2)
                    {
                        Makeitem(ClientSocket, Args[1]);
                    }
                    else if (Args.Length == 3)
                    {
                        Makeitem(ClientSocket, Args[1], Convert.ToByte(Args[2]));
                    }
                    else
                    {
                        Makeitem(ClientSocket, Args[1], Convert.ToByte(Args[2]), Convert.ToByte(Args[3]));
                    }
                    break;
                case "hideplayers":
                    ClientSocket.ShowPlayers = false;
                    ClientSocket.ReadySinceHidePlayers = false;
                    break;
            }
        }

        /// <summary>
        /// A 0 or 1 argument.
        /// </summary>
        private static bool Flag(string Arg)
        {
            // Convert.ToByte already rejects non-numbers and values over 255; 2 to 255 become a
            // FormatException too, so every bad flag shows the usage.
            byte Value = Convert.ToByte(Arg);
            if (Value > 1)
            {
                throw new FormatException();
            }
            return Value == 1;
        }

        /// <summary>
        /// Sends a packet of these fields (BinaryWriter strings, bools, bytes, ints) to central.
        /// </summary>
        private static void SendCentral(byte Header, byte Type, params object[] Fields)
        {
            using (Packet CentralPacket = new Packet(Header, Type))
            {
                foreach (object Field in Fields)
                {
                    // Field order is the wire layout. Anything that is not a string, bool or byte
                    // must be a boxed int: unboxing a long or short throws InvalidCastException,
                    // which HandleCommand does not catch.
                    if (Field is string) { CentralPacket.PacketWriter.Write((string)Field); }
                    else if (Field is bool) { CentralPacket.PacketWriter.Write((bool)Field); }
                    else if (Field is byte) { CentralPacket.PacketWriter.Write((byte)Field); }
                    else { CentralPacket.PacketWriter.Write((int)Field); }
                }
                Program.LocalClient.SendPacket(CentralPacket);
            }
        }

        /// <summary>
        /// Sends one game command as the player's normal chat: &amp; and the name, then the
        /// arguments in order (a bool as 1 or 0).
        /// </summary>
        private static void SendGameCommand(ZoneClient ClientSocket, string Name, params object[] Args)
        {
            // Bools become bytes because string.Join would write "True": SendGameCommand(c,
            // "makeitem", "100", true, (byte)5) sends "&makeitem 100 1 5".
            GlobalPacket.SendNormalMessageClient(ClientSocket, string.Join(" ", new object[] { "&" + Name }.Concat(Args.Select(Arg => Arg is bool ? (object)Convert.ToByte(Arg) : Arg))));
        }

        public static void Linkto(ZoneClient ClientSocket, string Map)
        {
            SendGameCommand(ClientSocket, "linkto", Map);
        }

        public static void Linkto(ZoneClient ClientSocket, string Map, int X, int Y)
        {
            SendGameCommand(ClientSocket, "linkto", Map, X, Y);
        }

        public static void Makeitem(ZoneClient ClientSocket, string Item)
        {
            SendGameCommand(ClientSocket, "makeitem", Item);
        }

        public static void Makeitem(ZoneClient ClientSocket, string Item, byte Amount)
        {
            SendGameCommand(ClientSocket, "makeitem", Item, Amount);
        }

        public static void Makeitem(ZoneClient ClientSocket, string Item, bool One, byte Plus)
        {
            SendGameCommand(ClientSocket, "makeitem", Item, One, Plus);
        }

        public static void Makeitem(ZoneClient ClientSocket, string Item, byte Amount, byte Plus)
        {
            SendGameCommand(ClientSocket, "makeitem", Item, Amount, Plus);
        }

        public static void Mobbreed(ZoneClient ClientSocket, string Mob, byte Amount)
        {
            SendGameCommand(ClientSocket, "mobbreed", Mob, Amount);
        }

        public static void Mobbreed(ZoneClient ClientSocket, string Mob, byte Amount, byte Unknown00, bool Unknown01, byte Unknown02)
        {
            SendGameCommand(ClientSocket, "mobbreed", Mob, Amount, Unknown00, Unknown01, Unknown02);
        }

        public static void Pfind(ZoneClient ClientSocket, string Character)
        {
            SendGameCommand(ClientSocket, "pfind", Character);
        }

        public static void Levelup(ZoneClient ClientSocket, byte Levels)
        {
            SendGameCommand(ClientSocket, "levelup", Levels);
        }

        public static void SetAbstate(ZoneClient ClientSocket, string Abstate)
        {
            SendGameCommand(ClientSocket, "setabstate", Abstate);
        }

        public static void SetAbstate(ZoneClient ClientSocket, string Abstate, int Time)
        {
            SendGameCommand(ClientSocket, "setabstate", Abstate, Time);
        }

        public static void SetAbstate(ZoneClient ClientSocket, string Abstate, int Time, byte Strength)
        {
            SendGameCommand(ClientSocket, "setabstate", Abstate, Time, Strength);
        }

        public static void KQReward(ZoneClient ClientSocket, byte Reward)
        {
            SendGameCommand(ClientSocket, "kqreward", Reward);
        }

        public static void LearnSkill(ZoneClient ClientSocket, int Skill)
        {
            SendGameCommand(ClientSocket, "learnskill", Skill);
        }

        public static void LearnPassive(ZoneClient ClientSocket, int Passive)
        {
            SendGameCommand(ClientSocket, "learnpassive", Passive);
        }

        public static void ExpBonus(ZoneClient ClientSocket, string Map, int Rate)
        {
            SendGameCommand(ClientSocket, "expbonus", Map, Rate);
        }

        public static void ItemBonus(ZoneClient ClientSocket, string Map, int Rate)
        {
            SendGameCommand(ClientSocket, "itembonus", Map, Rate);
        }
    }
}
