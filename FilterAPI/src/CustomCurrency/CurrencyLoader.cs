/*
 * Builds in-memory lists of currencies and currency items by reading two SHN tables from the
 * configured folder when the loader is constructed. Both files are opened with one crypto method
 * loaded from config. Each file gets an encoding by its type, is read in quest or normal layout
 * and locked against row changes. Each row then becomes one object. A value that fails to convert
 * throws, and the loader is never built.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Data;
using SHN;
using CS;

namespace FilterAPI.CustomCurrency
{
    public class CurrencyLoader
    {
        /// <summary>
        /// Keeps the table's row order, duplicates included. Only the constructor fills this list.
        /// </summary>
        public List<Currency> Currencies = new List<Currency>();
        public List<CurrencyItem> CurrencyItemIDs = new List<CurrencyItem>();

        /// <summary>
        /// Auth is used only for config values: the crypto source file, the crypto name and the SHN
        /// folder.
        /// </summary>
        public CurrencyLoader(Authentication Auth)
        {
            // Loaded once and reused for both files, so both tables must use the same crypto
            // method.
            MethodInfo ShineCrypto = CSFile.LoadCode(Auth.ConfigValues["SHNCryptoFile"], "SHN.SHNCrypto", Auth.ConfigValues["SHNCryptoName"]);
            // The folder is joined by plain formatting, so FilterSHNPath must end with a
            // separator. For example, "shn\\" gives "shn\\Currencys.shn".
            SHNFile CurrencyFile = new SHNFile(string.Format("{0}Currencys.shn", Auth.ConfigValues["FilterSHNPath"]), ShineCrypto);
            // Legacy files are decoded as ASCII and every other type as ISO-8859-1. ISO-8859-1
            // maps each byte to one character.
            if (CurrencyFile.Type == SHNType.Legacy)
            {
                CurrencyFile.SHNEncoding = Encoding.ASCII;
            }
            else
            {
                CurrencyFile.SHNEncoding = Encoding.GetEncoding("ISO-8859-1");
            }
            // Quest-type files go through ReadQuest, and every other type goes through Read.
            if (CurrencyFile.Type != SHNType.Quest)
            {
                CurrencyFile.Read();
            }
            else
            {
                CurrencyFile.ReadQuest();
            }
            CurrencyFile.DisallowRowChanges();
            foreach (DataRow Dr in CurrencyFile.Table.Rows)
            {
                // Columns are read by position, not by name, so the file's column order must
                // match. Convert throws on a value it can't fit. For example, a CurrencyID of 300
                // overflows byte.
                Currency NewCurrency = new Currency
                {
                    CurrencyID = Convert.ToByte(Dr.ItemArray[0]),
                    CurrencyName = Convert.ToString(Dr.ItemArray[1]),
                    TableName = Convert.ToString(Dr.ItemArray[2]),
                    IsCharacter = Convert.ToBoolean(Dr.ItemArray[3]),
                    IsDateSpecific = Convert.ToBoolean(Dr.ItemArray[4]),
                    StartDate = Convert.ToString(Dr.ItemArray[5]),
                    EndDate = Convert.ToString(Dr.ItemArray[6]),
                    IsTimeSpecific = Convert.ToBoolean(Dr.ItemArray[7]),
                    StartTime = Convert.ToString(Dr.ItemArray[8]),
                    EndTime = Convert.ToString(Dr.ItemArray[9]),
                    IsQuestSpecific = Convert.ToBoolean(Dr.ItemArray[10]),
                    QuestID = Convert.ToInt16(Dr.ItemArray[11]),
                    HasDiscount = Convert.ToBoolean(Dr.ItemArray[12]),
                    Discount = Convert.ToByte(Dr.ItemArray[13]),
                    HasMaximum = Convert.ToBoolean(Dr.ItemArray[14]),
                    Maximum = Convert.ToInt16(Dr.ItemArray[15]),
                };
                Currencies.Add(NewCurrency);
            }

            // Same sequence as the currency file, using the same folder and crypto method.
            SHNFile CurrencyItemFile = new SHNFile(string.Format("{0}CurrencyItems.shn", Auth.ConfigValues["FilterSHNPath"]), ShineCrypto);
            if (CurrencyItemFile.Type == SHNType.Legacy)
            {
                CurrencyItemFile.SHNEncoding = Encoding.ASCII;
            }
            else
            {
                CurrencyItemFile.SHNEncoding = Encoding.GetEncoding("ISO-8859-1");
            }
            if (CurrencyItemFile.Type != SHNType.Quest)
            {
                CurrencyItemFile.Read();
            }
            else
            {
                CurrencyItemFile.ReadQuest();
            }
            CurrencyItemFile.DisallowRowChanges();
            foreach (DataRow Dr in CurrencyItemFile.Table.Rows)
            {
                // Eighteen columns are mapped by position. CurrencyID is copied as it stands and
                // is not matched against Currencies.
                CurrencyItem NewCurrencyItem = new CurrencyItem
                {
                    ItemID = Convert.ToUInt32(Dr.ItemArray[0]),
                    IsMainHandle = Convert.ToBoolean(Dr.ItemArray[1]),
                    IsCoin = Convert.ToBoolean(Dr.ItemArray[2]),
                    IsAutoAdd = Convert.ToBoolean(Dr.ItemArray[3]),
                    IsAbstate = Convert.ToBoolean(Dr.ItemArray[4]),
                    AbstateIndex = Convert.ToString(Dr.ItemArray[5]),
                    AbstateDuration = Convert.ToInt32(Dr.ItemArray[6]),
                    AbstateEffect = Convert.ToByte(Dr.ItemArray[7]),
                    IsMob = Convert.ToBoolean(Dr.ItemArray[8]),
                    MobIndex = Convert.ToString(Dr.ItemArray[9]),
                    MobAmount = Convert.ToByte(Dr.ItemArray[10]),
                    IsTrigger = Convert.ToBoolean(Dr.ItemArray[11]),
                    TriggerID = Convert.ToByte(Dr.ItemArray[12]),
                    CurrencyID = Convert.ToByte(Dr.ItemArray[13]),
                    CurrencyWorth = Convert.ToInt32(Dr.ItemArray[14]),
                    IsCharacterCreated = Convert.ToBoolean(Dr.ItemArray[15]),
                    HasUpgrade = Convert.ToBoolean(Dr.ItemArray[16]),
                    Upgrade = Convert.ToByte(Dr.ItemArray[17])
                };
                // There is no duplicate check on ItemID, so every row becomes its own entry.
                CurrencyItemIDs.Add(NewCurrencyItem);
            }
        }
    }
}
