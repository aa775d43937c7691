/*
 * Holds one item record. CurrencyLoader fills its properties from columns 0 through 17 of a row in
 * the item table, in declaration order.
 */
namespace FilterAPI.CustomCurrency
{
    public class CurrencyItem
    {
        public uint ItemID { get; set; }
        public bool IsMainHandle { get; set; }
        public bool IsCoin { get; set; }
        public bool IsAutoAdd { get; set; }
        public bool IsAbstate { get; set; }
        public string AbstateIndex { get; set; }
        public int AbstateDuration { get; set; }
        public byte AbstateEffect { get; set; }
        public bool IsMob { get; set; }
        public string MobIndex { get; set; }
        public byte MobAmount { get; set; }
        public bool IsTrigger { get; set; }
        public byte TriggerID { get; set; }
        /// <summary>
        /// Ties the item to the Currency with the same CurrencyID. Neither this class nor the
        /// loader checks that such a currency exists.
        /// </summary>
        public byte CurrencyID { get; set; }
        public int CurrencyWorth { get; set; }
        public bool IsCharacterCreated { get; set; }
        public bool HasUpgrade { get; set; }
        public byte Upgrade { get; set; }
    }
}
