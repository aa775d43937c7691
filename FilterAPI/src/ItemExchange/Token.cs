/*
 * Plain data rows that TokenLoader fills from two SHN tables by column order. A TokenItem refers
 * to its Token through the shared TokenID byte.
 */
using System;

namespace FilterAPI.ItemExchange
{
    public class Token
    {
        public Byte TokenID { get; set; }
        public String TokenName { get; set; }
        public String TableName { get; set; }
        public Boolean IsCharacter { get; set; }
    }

    public class TokenItem
    {
        public UInt32 ItemID { get; set; }
        public Boolean IsMainHandle { get; set; }
        /// <summary>
        /// Matches Token.TokenID, but nothing here checks that such a token exists.
        /// </summary>
        public Byte TokenID { get; set; }
        public Int32 TokenWorth { get; set; }
        public Int32 TokenCost { get; set; }
        public Boolean IsCharacterCreated { get; set; }
        public Boolean HasUpgrade { get; set; }
        public Byte Upgrade { get; set; }
    }
}
