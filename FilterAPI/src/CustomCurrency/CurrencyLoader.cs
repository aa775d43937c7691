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
        public List<Currency> Currencies = new List<Currency>();
        public List<CurrencyItem> CurrencyItemIDs = new List<CurrencyItem>();

        public CurrencyLoader(Authentication Auth)
        {
            MethodInfo self = CSFile.LoadCode(Auth.ConfigValues["SHNCryptoFile"], "SHN.SHNCrypto", Auth.ConfigValues["SHNCryptoName"]);
            SHNFile shn = new SHNFile(string.Format("{0}Currencys.shn", Auth.ConfigValues["FilterSHNPath"]), self);
            if (shn.Type == SHNType.Legacy)
            {
                shn.SHNEncoding = Encoding.ASCII;
            }
            else
            {
                shn.SHNEncoding = Encoding.GetEncoding("ISO-8859-1");
            }
            if (shn.Type != SHNType.Quest)
            {
                shn.Read();
            }
            else
            {
                shn.ReadQuest();
            }
            shn.DisallowRowChanges();
            foreach (DataRow Dr in shn.Table.Rows)
            {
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

            SHNFile shnB = new SHNFile(string.Format("{0}CurrencyItems.shn", Auth.ConfigValues["FilterSHNPath"]), self);
            if (shnB.Type == SHNType.Legacy)
            {
                shnB.SHNEncoding = Encoding.ASCII;
            }
            else
            {
                shnB.SHNEncoding = Encoding.GetEncoding("ISO-8859-1");
            }
            if (shnB.Type != SHNType.Quest)
            {
                shnB.Read();
            }
            else
            {
                shnB.ReadQuest();
            }
            shnB.DisallowRowChanges();
            foreach (DataRow Dr in shnB.Table.Rows)
            {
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
                CurrencyItemIDs.Add(NewCurrencyItem);
            }
        }
    }
}
