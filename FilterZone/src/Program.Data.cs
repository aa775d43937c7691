using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;

using FilterAPI.CustomCurrency;
using FilterAPI.Portals;

using FilterZone.LocalHandlers;
using FilterZone.LocalNetworking;
using FilterZone.SQL;
using FilterZone.ZoneHandlers;
using FilterZone.ZoneNetworking;

using SHN;
using CS;

namespace FilterZone
{
    /// <summary>
    /// The statics the handlers use: the central link, the handler tables, the connected players,
    /// the screen colour, the loaders and the data tables (filled by LoadSHNs at start and on 2/4).
    /// </summary>
    partial class Program
    {
        public static LocalClient LocalClient;
        public static LocalHandlerLoader LocalHandlers;
        public static ZoneHandlerLoader ZoneHandlers;

        /// <summary>
        /// Every connected player by ClientGUID; handlers enumerate it while clients join and leave.
        /// </summary>
        public static ConcurrentDictionary<Guid, ZoneClient> ZoneClients = new ConcurrentDictionary<Guid, ZoneClient>();

        public static byte R = 255;
        public static byte G = 255;
        public static byte B = 255;

        /// <summary>
        /// Map indexes where a ready player gets admin level 0 instead of 100.
        /// </summary>
        public static Dictionary<string, bool> RemoveAdminLevelMapIndexes = new Dictionary<string, bool>();

        public static CurrencyLoader Currencies;
        public static PortalLoader Portals;
        public static ItemCreator ItemCreator;

        public static SHNFile MapMaximum;
        public static SHNFile CharacterCreate;
        public static SHNFile AbStateView;
        public static SHNFile MapInfo;
        public static SHNFile MobInfo;
        public static SHNFile ItemInfo;
        public static SHNFile ActiveSkill;
        public static SHNFile LevelUpMobSpawns;
        public static SHNFile LevelUpItemSpawns;
        public static SHNFile LevelUpAbstates;
        public static SHNFile MobCurrencies;
        public static SHNFile MobDeathSpawn;
        public static SHNFile SlanderFilter;
        public static SHNFile CustomTradeAreas;
        public static SHNFile CustomVendorAreas;

        /// <summary>
        /// Game tables come from ServerSHNPath, the filter's own from FilterSHNPath.
        /// </summary>
        public static void LoadSHNs()
        {
            MethodInfo CryptoMethod = CSFile.LoadCode(Auth.ConfigValues["SHNCryptoFile"], "SHN.SHNCrypto", Auth.ConfigValues["SHNCryptoName"]);
            string ServerPath = Auth.ConfigValues["ServerSHNPath"];
            string FilterPath = Auth.ConfigValues["FilterSHNPath"];

            AbStateView = LoadSHN(ServerPath, "AbStateView", CryptoMethod);
            MapInfo = LoadSHN(ServerPath, "MapInfo", CryptoMethod);
            MobInfo = LoadSHN(ServerPath, "MobInfo", CryptoMethod);
            ItemInfo = LoadSHN(ServerPath, "ItemInfo", CryptoMethod);
            ActiveSkill = LoadSHN(ServerPath, "ActiveSkill", CryptoMethod);
            MapMaximum = LoadSHN(FilterPath, "MapMaximum", CryptoMethod);
            CharacterCreate = LoadSHN(FilterPath, "CharacterCreate", CryptoMethod);
            LevelUpMobSpawns = LoadSHN(FilterPath, "LevelUpMobSpawns", CryptoMethod);
            LevelUpItemSpawns = LoadSHN(FilterPath, "LevelUpItemSpawns", CryptoMethod);
            LevelUpAbstates = LoadSHN(FilterPath, "LevelUpAbstates", CryptoMethod);
            MobCurrencies = LoadSHN(FilterPath, "MobCurrencies", CryptoMethod);
            MobDeathSpawn = LoadSHN(FilterPath, "MobDeathSpawn", CryptoMethod);
            SlanderFilter = LoadSHN(FilterPath, "SlanderFilter", CryptoMethod);
            CustomTradeAreas = LoadSHN(FilterPath, "CustomTradeAreas", CryptoMethod);
            CustomVendorAreas = LoadSHN(FilterPath, "CustomVendorAreas", CryptoMethod);

            Dictionary<string, bool> MapIndexes = new Dictionary<string, bool>();
            foreach (DataRow Row in LoadSHN(FilterPath, "RemoveALMapIndexs", CryptoMethod).Table.Rows)
            {
                MapIndexes[Convert.ToString(Row.ItemArray[0])] = true;
            }
            RemoveAdminLevelMapIndexes = MapIndexes;
        }

        /// <summary>
        /// As every loader does it: Legacy files are read as ASCII, others as ISO-8859-1; Quest
        /// files with ReadQuest.
        /// </summary>
        private static SHNFile LoadSHN(string Path, string Name, MethodInfo CryptoMethod)
        {
            SHNFile File = new SHNFile(string.Format("{0}{1}.shn", Path, Name), CryptoMethod);
            if (File.Type == SHNType.Legacy) { File.SHNEncoding = Encoding.ASCII; } else { File.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (File.Type != SHNType.Quest) { File.Read(); } else { File.ReadQuest(); }
            File.DisallowRowChanges();
            return File;
        }
    }
}
