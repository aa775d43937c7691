/*
 * Holds one currency record. CurrencyLoader fills its properties from columns 0 through 15 of a
 * row in the currency table, in declaration order.
 */
namespace FilterAPI.CustomCurrency
{
    public class Currency
    {
        public byte CurrencyID { get; set; }
        public string CurrencyName { get; set; }
        public string TableName { get; set; }
        public bool IsCharacter { get; set; }
        public bool IsDateSpecific { get; set; }
        /// <summary>
        /// Dates and times stay as the raw strings read from the table. Nothing here parses or
        /// checks them.
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public bool IsTimeSpecific { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public bool IsQuestSpecific { get; set; }
        public short QuestID { get; set; }
        public bool HasDiscount { get; set; }
        public byte Discount { get; set; }
        public bool HasMaximum { get; set; }
        public short Maximum { get; set; }
    }
}
