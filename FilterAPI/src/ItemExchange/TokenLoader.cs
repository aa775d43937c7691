/*
 * Reads two SHN data tables at construction and turns each row into a Token or a TokenItem, kept
 * in the two public lists in file row order. Both files use one decryption method loaded from
 * configuration through CSFile.LoadCode. Each file goes through the same steps: pick a text
 * encoding by file type, read with the reader that type needs, lock the rows, then map columns by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using CS;
using SHN;
using System.Data;

namespace FilterAPI.ItemExchange
{
    public class TokenLoader
    {
        public List<Token> TokenInfo = new List<Token>();
        public List<TokenItem> TokenItemIDs = new List<TokenItem>();

        public TokenLoader(Authentication Auth)
        {
            // Loaded once and handed to both SHNFile instances below.
            MethodInfo ShineCrypto = CSFile.LoadCode(Auth.ConfigValues["SHNCryptoFile"], "SHN.SHNCrypto", Auth.ConfigValues["SHNCryptoName"]);

            // FilterSHNPath is joined without a separator, so it must end with one: "Data/" gives
            // "Data/Tokens.shn".
            SHNFile TokenFile = new SHNFile(String.Format("{0}Tokens.shn", Auth.ConfigValues["FilterSHNPath"]), ShineCrypto);

            if (TokenFile.Type.Equals(SHNType.Legacy))
            {
                TokenFile.SHNEncoding = Encoding.ASCII;
            }
            else
            {
                // ISO-8859-1 maps each byte from 0 to 255 to one character, so non-ASCII bytes
                // survive decoding.
                TokenFile.SHNEncoding = Encoding.GetEncoding("ISO-8859-1");
            }

            // Quest-type files need ReadQuest, and every other type goes through Read.
            if (!TokenFile.Type.Equals(SHNType.Quest))
            {
                TokenFile.Read();
            }
            else
            {
                TokenFile.ReadQuest();
            }

            TokenFile.DisallowRowChanges();

            // Columns are read by index 0 to 3. A value that does not fit its target, such as 300
            // for a Byte, makes Convert throw and aborts the constructor. Convert.ToBoolean gives
            // true for any non-zero numeric value.
            foreach (DataRow Row in TokenFile.Table.Rows)
            {
                Token Token = new Token
                {
                    TokenID = Convert.ToByte(Row.ItemArray[0]),
                    TokenName = Convert.ToString(Row.ItemArray[1]),
                    TableName = Convert.ToString(Row.ItemArray[2]),
                    IsCharacter = Convert.ToBoolean(Row.ItemArray[3]),
                };

                this.TokenInfo.Add(Token);
            }

            SHNFile TokenItemFile = new SHNFile(String.Format("{0}TokenItems.shn", Auth.ConfigValues["FilterSHNPath"]), ShineCrypto);

            if (TokenItemFile.Type.Equals(SHNType.Legacy))
            {
                TokenItemFile.SHNEncoding = Encoding.ASCII;
            }
            else
            {
                TokenItemFile.SHNEncoding = Encoding.GetEncoding("ISO-8859-1");
            }

            if (!TokenItemFile.Type.Equals(SHNType.Quest))
            {
                TokenItemFile.Read();
            }
            else
            {
                TokenItemFile.ReadQuest();
            }

            TokenItemFile.DisallowRowChanges();

            foreach (DataRow DataRow in TokenItemFile.Table.Rows)
            {
                // Columns 0 to 7 map in this order, so the file's column layout must match it.
                TokenItem TokenItem = new TokenItem
                {
                    ItemID = Convert.ToUInt32(DataRow.ItemArray[0]),
                    IsMainHandle = Convert.ToBoolean(DataRow.ItemArray[1]),
                    TokenID = Convert.ToByte(DataRow.ItemArray[2]),
                    TokenWorth = Convert.ToInt32(DataRow.ItemArray[3]),
                    TokenCost = Convert.ToInt32(DataRow.ItemArray[4]),
                    IsCharacterCreated = Convert.ToBoolean(DataRow.ItemArray[5]),
                    HasUpgrade = Convert.ToBoolean(DataRow.ItemArray[6]),
                    Upgrade = Convert.ToByte(DataRow.ItemArray[7])
                };

                // Duplicate rows, and rows pointing at TokenIDs missing from TokenInfo, are kept
                // as they are.
                this.TokenItemIDs.Add(TokenItem);
            }
        }
    }
}
