using System;
using System.Data.SqlClient;

using FilterAPI;

namespace FilterZone.SQL
{
    /// <summary>
    /// Puts items straight into a character's storage in CharacterDB (tItem, tItemOptions), each
    /// call on its own pooled connection.
    /// </summary>
    class ItemCreator
    {
        private string ConnectionString;
        private string CharacterDB;

        public ItemCreator(Authentication Auth)
        {
            ConnectionString = Auth.ConfigValues["SQLConnectionString"];
            CharacterDB = Auth.ConfigValues["CharacterDB"];
        }

        /// <summary>
        /// Creates the item in the first free slot of that storage and returns its new key.
        /// </summary>
        public long CreateItem(int nCharNo, int nItemID, byte nStorageType)
        {
            using (SqlConnection Connection = new SqlConnection(ConnectionString))
            using (SqlCommand Command = Connection.CreateCommand())
            {
                Connection.Open();
                // The new key is the highest existing key plus 1, or 1 when tItem is empty.
                Command.CommandText = string.Format("SELECT ISNULL(MAX(nItemKey), 0) + 1 FROM {0}..tItem", CharacterDB);
                long nItemKey = Convert.ToInt64(Command.ExecuteScalar());
                // The slot is one past the owner's highest slot in that storage type, or 0 if
                // there is none. With 0, 1 and 4 used it is 5, so gaps are not reused.
                Command.CommandText = string.Format("INSERT INTO {0}..tItem (nItemKey, nOwner, nStorageType, nStorage, nItemID, dDate) VALUES (@nItemKey, @nOwner, @nStorageType, (SELECT ISNULL(MAX(nStorage) + 1, 0) FROM {0}..tItem WHERE nOwner = @nOwner AND nStorageType = @nStorageType), @nItemID, GETDATE())", CharacterDB);
                Command.Parameters.AddWithValue("@nItemKey", nItemKey);
                Command.Parameters.AddWithValue("@nOwner", nCharNo);
                Command.Parameters.AddWithValue("@nStorageType", nStorageType);
                Command.Parameters.AddWithValue("@nItemID", nItemID);
                Command.ExecuteNonQuery();
                return nItemKey;
            }
        }

        /// <summary>
        /// Writes the options as rows of tItemOptions, one option type each.
        /// </summary>
        public void InsertOptions(long nItemKey, ItemOptions Options)
        {
            // The array index is the stored nOptionType: Type is 0, Amount 1, Upgrade 2, STR 3, up
            // to Durability 10. Reordering changes what saved rows mean. Zero options are written
            // too, so every item gets 11 rows.
            long[] Values = new long[] { Options.Type, Options.Amount, Options.Upgrade, Options.STR, Options.END, Options.DEX, Options.INT, Options.SPR, Options.RunOut, Options.LeftToUse, Options.Durability };
            using (SqlConnection Connection = new SqlConnection(ConnectionString))
            using (SqlCommand Command = Connection.CreateCommand())
            {
                Connection.Open();
                Command.CommandText = string.Format("INSERT INTO {0}..tItemOptions (nItemKey, nOptionType, nOptionData) VALUES (@nItemKey, @nOptionType, @nOptionData)", CharacterDB);
                Command.Parameters.AddWithValue("@nItemKey", nItemKey);
                // Added once with placeholder values and reset on each pass. Every row is its own
                // INSERT, so a failure partway keeps the rows before it.
                Command.Parameters.AddWithValue("@nOptionType", 0);
                Command.Parameters.AddWithValue("@nOptionData", 0L);
                for (int OptionType = 0; OptionType < Values.Length; OptionType++)
                {
                    Command.Parameters["@nOptionType"].Value = OptionType;
                    Command.Parameters["@nOptionData"].Value = Values[OptionType];
                    Command.ExecuteNonQuery();
                }
            }
        }
    }
}
