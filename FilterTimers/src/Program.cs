/*
 * Holds the process-wide state that the service and its timers share: authentication and config,
 * the database, currencies, the local client link and the SHN tables. Main runs Service.Init
 * directly when started interactively, and otherwise hands a Service to the service control
 * manager. SendConsoleText formats a line and forwards it over LocalClient, dropping it while no
 * client exists. LoadSHNs reads every table and then builds ClassSkills and ClassPassives from
 * ItemInfo rows, so it must run after Auth is set and before any timer reads these fields.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Reflection;
using System.ServiceProcess;
using FilterAPI;
using FilterAPI.CustomCurrency;
using FilterAPI.Networking;
using FilterTimers.LocalNetworking;
using FilterTimers.Timers;
using FilterTimers.LocalHandlers;
using SHN;
using CS;

namespace FilterTimers
{
    internal class Program
    {
        public static Authentication Auth;
        public static Database SQL;
        public static FilterAPI.CustomCurrency.CurrencyLoader Currencies;
        public static SHNFile AbStateView;
        public static SHNFile ActiveSkill;
        public static SHNFile ItemInfo;
        public static SHNFile PassiveSkill;
        public static SHNFile ItemAbstateGroups;
        public static SHNFile ItemAbstates;
        public static SHNFile WinnableAbstates;
        public static SHNFile Rebirth;
        public static SHNFile AntiAutoSkillLearn;
        public static SHNFile AntiAutoPassiveLearn;
        public static SHNFile PartyAbstates;
        public static LocalClient LocalClient;
        public static LocalHandlerLoader LocalHandlers;
        /// <summary>
        /// Maps a class ID to {ReqLevel (byte), SkillID (int)} pairs filled by LoadSHNs. A key can
        /// hold an empty list, because keys are added before the AntiAutoSkillLearn and ClassID
        /// checks.
        /// </summary>
        public static Dictionary<byte, List<object[]>> ClassSkills = new Dictionary<byte, List<object[]>>();
        /// <summary>
        /// Same shape as ClassSkills, holding {ReqLevel, PassiveID} pairs taken from PassiveSkill
        /// and filtered by AntiAutoPassiveLearn.
        /// </summary>
        public static Dictionary<byte, List<object[]>> ClassPassives = new Dictionary<byte, List<object[]>>();

        /// <summary>
        /// Sent as the second field of every console packet built by SendConsoleText.
        /// </summary>
        public static string ServiceName = "Timers";

        private static void Main()
        {
            Service Service;

            // Interactive runs skip the service manager and call Init directly. The sleep loop
            // keeps Main from returning, since the timer threads set IsBackground and would not
            // keep the process alive on their own.
            if (Environment.UserInteractive)
            {
                Service = new Service();
                Service.Init();

                while (true)
                {
                    Thread.Sleep(1);
                }
            }
            else
            {
                // As a service, ServiceBase.Run blocks while the manager calls OnStart, which runs
                // the same Init.
                ServiceBase[] ServicesToRun;

                ServicesToRun = new ServiceBase[]
                {
                    new Service()
                };

                ServiceBase.Run(ServicesToRun);
            }
        }

        /// <summary>
        /// Callers pass a format string and arguments. The crash handler passes "{0}" with the
        /// exception text as the argument, so braces inside that text are not read as format items.
        /// Format runs before the null check, so a bad format string throws even when nothing would
        /// be sent.
        /// </summary>
        public static void SendConsoleText(ConsoleColor WriteColor, string Text, params object[] Args)
        {
            string FormattedText = String.Format(Text, Args);

            // The packet carries, in order, the color ID from ConsoleColorConverter, ServiceName
            // and the formatted text. The using disposes it whether or not it was sent.
            using (Packet OutPacket = new Packet(2, 3))
            {
                OutPacket.PacketWriter.Write(ConsoleColorConverter.ConsoleColorToID(WriteColor));
                OutPacket.PacketWriter.Write(ServiceName);
                OutPacket.PacketWriter.Write(FormattedText);
                // LocalClient is null until Service.Init creates it, so lines sent before that are
                // dropped.
                if (LocalClient != null) { LocalClient.SendPacket(OutPacket); }
            }
        }

        /// <summary>
        /// Every table follows the same steps: construct, choose the encoding from the type byte
        /// (Legacy gives ASCII, anything else ISO-8859-1), then Read, or ReadQuest for Quest. The
        /// encoding is set before reading so the rows are decoded with it. All tables must be
        /// loaded before the loop below, which queries ItemInfo, ActiveSkill, PassiveSkill and both
        /// AntiAuto tables.
        /// </summary>
        public static void LoadSHNs()
        {
            // The crypto method is loaded once from the file named by SHNCryptoFile and passed to
            // every SHNFile constructor below.
            MethodInfo CryptoMethod = CSFile.LoadCode(Auth.ConfigValues["SHNCryptoFile"], "SHN.SHNCrypto", Auth.ConfigValues["SHNCryptoName"]);
            // The first four tables come from ServerSHNPath and the rest from FilterSHNPath. The
            // path value is used as a plain prefix, so it must end with its own separator.
            AbStateView = new SHNFile(String.Format("{0}AbStateView.shn", Auth.ConfigValues["ServerSHNPath"]), CryptoMethod);
            if (AbStateView.Type == SHNType.Legacy) { AbStateView.SHNEncoding = Encoding.ASCII; } else { AbStateView.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (AbStateView.Type != SHNType.Quest) { AbStateView.Read(); } else { AbStateView.ReadQuest(); }
            ActiveSkill = new SHNFile(String.Format("{0}ActiveSkill.shn", Auth.ConfigValues["ServerSHNPath"]), CryptoMethod);
            if (ActiveSkill.Type == SHNType.Legacy) { ActiveSkill.SHNEncoding = Encoding.ASCII; } else { ActiveSkill.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (ActiveSkill.Type != SHNType.Quest) { ActiveSkill.Read(); } else { ActiveSkill.ReadQuest(); }
            ActiveSkill.DisallowRowChanges();
            ItemInfo = new SHNFile(String.Format("{0}ItemInfo.shn", Auth.ConfigValues["ServerSHNPath"]), CryptoMethod);
            if (ItemInfo.Type == SHNType.Legacy) { ItemInfo.SHNEncoding = Encoding.ASCII; } else { ItemInfo.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (ItemInfo.Type != SHNType.Quest) { ItemInfo.Read(); } else { ItemInfo.ReadQuest(); }
            ItemInfo.DisallowRowChanges();
            PassiveSkill = new SHNFile(String.Format("{0}PassiveSkill.shn", Auth.ConfigValues["ServerSHNPath"]), CryptoMethod);
            if (PassiveSkill.Type == SHNType.Legacy) { PassiveSkill.SHNEncoding = Encoding.ASCII; } else { PassiveSkill.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (PassiveSkill.Type != SHNType.Quest) { PassiveSkill.Read(); } else { PassiveSkill.ReadQuest(); }
            PassiveSkill.DisallowRowChanges();
            ItemAbstateGroups = new SHNFile(String.Format("{0}ItemAbstateGroups.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (ItemAbstateGroups.Type == SHNType.Legacy) { ItemAbstateGroups.SHNEncoding = Encoding.ASCII; } else { ItemAbstateGroups.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (ItemAbstateGroups.Type != SHNType.Quest) { ItemAbstateGroups.Read(); } else { ItemAbstateGroups.ReadQuest(); }
            ItemAbstates = new SHNFile(String.Format("{0}ItemAbstates.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (ItemAbstates.Type == SHNType.Legacy) { ItemAbstates.SHNEncoding = Encoding.ASCII; } else { ItemAbstates.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (ItemAbstates.Type != SHNType.Quest) { ItemAbstates.Read(); } else { ItemAbstates.ReadQuest(); }
            WinnableAbstates = new SHNFile(String.Format("{0}WinnableAbstates.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (WinnableAbstates.Type == SHNType.Legacy) { WinnableAbstates.SHNEncoding = Encoding.ASCII; } else { WinnableAbstates.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (WinnableAbstates.Type != SHNType.Quest) { WinnableAbstates.Read(); } else { WinnableAbstates.ReadQuest(); }
            Rebirth = new SHNFile(String.Format("{0}Rebirth.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (Rebirth.Type == SHNType.Legacy) { Rebirth.SHNEncoding = Encoding.ASCII; } else { Rebirth.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (Rebirth.Type != SHNType.Quest) { Rebirth.Read(); } else { Rebirth.ReadQuest(); }
            AntiAutoSkillLearn = new SHNFile(String.Format("{0}AntiAutoSkillLearn.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (AntiAutoSkillLearn.Type == SHNType.Legacy) { AntiAutoSkillLearn.SHNEncoding = Encoding.ASCII; } else { AntiAutoSkillLearn.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (AntiAutoSkillLearn.Type != SHNType.Quest) { AntiAutoSkillLearn.Read(); } else { AntiAutoSkillLearn.ReadQuest(); }
            AntiAutoSkillLearn.DisallowRowChanges();
            AntiAutoPassiveLearn = new SHNFile(String.Format("{0}AntiAutoPassiveLearn.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (AntiAutoPassiveLearn.Type == SHNType.Legacy) { AntiAutoPassiveLearn.SHNEncoding = Encoding.ASCII; } else { AntiAutoPassiveLearn.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (AntiAutoPassiveLearn.Type != SHNType.Quest) { AntiAutoPassiveLearn.Read(); } else { AntiAutoPassiveLearn.ReadQuest(); }
            AntiAutoPassiveLearn.DisallowRowChanges();
            PartyAbstates = new SHNFile(String.Format("{0}PartyAbstates.shn", Auth.ConfigValues["FilterSHNPath"]), CryptoMethod);
            if (PartyAbstates.Type == SHNType.Legacy) { PartyAbstates.SHNEncoding = Encoding.ASCII; } else { PartyAbstates.SHNEncoding = Encoding.GetEncoding("ISO-8859-1"); }
            if (PartyAbstates.Type != SHNType.Quest) { PartyAbstates.Read(); } else { PartyAbstates.ReadQuest(); }
            PartyAbstates.DisallowRowChanges();

            // Only ItemInfo rows whose fifth column equals 11 are taken, materialized with ToList.
            // For each one, column 1 is matched by name against ActiveSkill and PassiveSkill, and
            // column 9 gives the required level. Column 29 gives the class value that
            // Classes.ConvertToClassID turns into ClassID and the ItemAllowGod flag. The
            // dictionaries are not cleared here, so each call appends to what earlier calls added.
            foreach (System.Data.DataRow Item in ItemInfo.Table.Rows.Cast<System.Data.DataRow>().Where(ItemArray => Convert.ToByte(ItemArray.ItemArray[4]) == 11).ToList())
            {
                string InxName = Item.ItemArray[1].ToString();
                byte ReqLevel = Convert.ToByte(Item.ItemArray[9]);
                int ReqClass = Convert.ToInt32(Item.ItemArray[29]);
                bool ItemAllowGod;
                byte ClassID = Classes.ConvertToClassID(ReqClass, out ItemAllowGod);

                // Skill formatting
                System.Data.DataRow SkillData = ActiveSkill.Table.Rows.Cast<System.Data.DataRow>().Where(ItemArray => Convert.ToString(ItemArray.ItemArray[1]) == InxName).FirstOrDefault();
                // Only the first ActiveSkill row with a matching name is used, and each item scans
                // the whole table. Items with no match add nothing.
                if (SkillData != null)
                {
                    int SkillID = Convert.ToInt32(SkillData.ItemArray[0]);

                    // Both the ClassID and ClassID + 1 keys are created before any filter, so a
                    // blocked skill or a ClassID of 0 still leaves empty lists under those keys.
                    // Convert.ToByte throws for a ClassID of 255.
                    if (!ClassSkills.ContainsKey(ClassID)) { ClassSkills.Add(ClassID, new List<object[]>()); }
                    if (!ClassSkills.ContainsKey(Convert.ToByte(ClassID + 1))) { ClassSkills.Add(Convert.ToByte(ClassID + 1), new List<object[]>()); }
                    // Skills whose ID appears in the first column of AntiAutoSkillLearn are left
                    // out of both lists.
                    if (AntiAutoSkillLearn.Table.Rows.Cast<System.Data.DataRow>().Where(ItemArray => Convert.ToInt32(ItemArray.ItemArray[0]) == SkillID).FirstOrDefault() == null)
                    {
                        // Example: ClassID 5, ItemAllowGod true, ReqLevel 20 and SkillID 3000 add
                        // {20, 3000} to both ClassSkills[5] and ClassSkills[6]. With ItemAllowGod
                        // false only list 5 gets it, and ClassID 0 adds nothing.
                        if (ClassID != 0) { ClassSkills[ClassID].Add(new object[] { ReqLevel, SkillID }); }
                        if (ClassID != 0 & ItemAllowGod) { ClassSkills[Convert.ToByte(ClassID + 1)].Add(new object[] { ReqLevel, SkillID }); }
                    }
                }

                // Passive formatting
                System.Data.DataRow PassiveData = PassiveSkill.Table.Rows.Cast<System.Data.DataRow>().Where(ItemArray => Convert.ToString(ItemArray.ItemArray[1]) == InxName).FirstOrDefault();
                // An item can match both tables, in which case it adds a skill entry above and a
                // passive entry here.
                if (PassiveData != null)
                {
                    int PassiveID = Convert.ToInt32(PassiveData.ItemArray[0]);

                    // Mirrors the skill branch: keys for ClassID and ClassID + 1 come first, then
                    // the AntiAutoPassiveLearn filter, then the same ClassID and ItemAllowGod
                    // rules.
                    if (!ClassPassives.ContainsKey(ClassID)) { ClassPassives.Add(ClassID, new List<object[]>()); }
                    if (!ClassPassives.ContainsKey(Convert.ToByte(ClassID + 1))) { ClassPassives.Add(Convert.ToByte(ClassID + 1), new List<object[]>()); }
                    if (AntiAutoPassiveLearn.Table.Rows.Cast<System.Data.DataRow>().Where(ItemArray => Convert.ToInt32(ItemArray.ItemArray[0]) == PassiveID).FirstOrDefault() == null)
                    {
                        if (ClassID != 0) { ClassPassives[ClassID].Add(new object[] { ReqLevel, PassiveID }); }
                        if (ClassID != 0 & ItemAllowGod) { ClassPassives[Convert.ToByte(ClassID + 1)].Add(new object[] { ReqLevel, PassiveID }); }
                    }
                }
            }
        }
    }
}
