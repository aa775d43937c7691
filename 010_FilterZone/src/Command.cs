using System;
using System.Linq;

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
        /// Runs a &amp; line typed in normal chat (or sent by central's RunCommand with SkipCheck).
        /// </summary>
        public static void HandleCommand(ZoneClient ClientSocket, string Message, bool SkipCheck = false)
        {
            if (SkipCheck || Program.SQL.HasPermission(ClientSocket.nCharNo, "OtherCommands"))
            {
                GlobalPacket.SendNormalMessageClient(ClientSocket, Message);
            }
            else
            {
                GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "The command \"{0}\" is unknown or you are not allowed to use it.", Message.Split(' ')[0]);
            }
        }

        /// <summary>
        /// Sends one game command as the player's normal chat: &amp; and the name, then the
        /// arguments in order (a bool as 1 or 0).
        /// </summary>
        private static void SendGameCommand(ZoneClient ClientSocket, string Name, params object[] Args)
        {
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

        public static void KQReward(ZoneClient ClientSocket, byte Doesnt)
        {
            SendGameCommand(ClientSocket, "kqreward", Doesnt);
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
