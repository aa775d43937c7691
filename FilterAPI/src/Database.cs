using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace FilterAPI
{
    /// <summary>
    /// The programs' access to SQL Server. Connection is opened here and shared by the callers' own
    /// commands; the members below each run on a pooled connection of their own, so that threads
    /// never share one.
    /// </summary>
    public class Database
    {
        public SqlConnection Connection;
        public string FilterDB;

        private string ConnectionString;
        private string CharacterDB;
        private string AccountDB;
        private string AccountTable;

        public Database(Authentication Auth)
        {
            ConnectionString = Auth.ConfigValues["SQLConnectionString"];
            CharacterDB = Auth.ConfigValues["CharacterDB"];
            AccountDB = Auth.ConfigValues["AccountDB"];
            AccountTable = Auth.ConfigValues["AccountTable"];
            FilterDB = Auth.ConfigValues["FilterDB"];

            Connection = new SqlConnection(ConnectionString);
            Connection.Open();
        }

        /// <summary>
        /// Runs Action on a command of Text with its parameters (name, value, name, value…), on a
        /// pooled connection of its own.
        /// </summary>
        private T Run<T>(string Text, object[] Parameters, Func<SqlCommand, T> Action)
        {
            using (SqlConnection Pooled = new SqlConnection(ConnectionString))
            using (SqlCommand Command = Pooled.CreateCommand())
            {
                Pooled.Open();
                Command.CommandText = Text;
                for (int I = 0; I < Parameters.Length; I += 2)
                    Command.Parameters.AddWithValue((string)Parameters[I], Parameters[I + 1]);
                return Action(Command);
            }
        }

        /// <summary>
        /// The first column of the first row, or null when there is none.
        /// </summary>
        private object Scalar(string Text, params object[] Parameters)
        {
            return Run(Text, Parameters, Command => Command.ExecuteScalar());
        }

        /// <summary>
        /// The number of rows the statement affected.
        /// </summary>
        private int Execute(string Text, params object[] Parameters)
        {
            return Run(Text, Parameters, Command => Command.ExecuteNonQuery());
        }

        /// <summary>
        /// Every row the query read.
        /// </summary>
        private List<object[]> Rows(string Text, params object[] Parameters)
        {
            return Run(Text, Parameters, Command =>
            {
                List<object[]> Rows = new List<object[]>();
                using (SqlDataReader Reader = Command.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        object[] Row = new object[Reader.FieldCount];
                        Reader.GetValues(Row);
                        Rows.Add(Row);
                    }
                }
                return Rows;
            });
        }

        /// <summary>
        /// True when Table in Db has no rows.
        /// </summary>
        public bool TableEmpty(string Db, string Table)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..{1}", Db, Table))) == 0;
        }

        /// <summary>
        /// The highest (Descending) or lowest value of Column in Db..Table; null when it is empty.
        /// </summary>
        public object GetValue(string Db, string Table, string Column, bool Descending)
        {
            return Scalar(string.Format("SELECT TOP 1 {2} FROM {0}..{1} ORDER BY {2} {3}", Db, Table, Column, Descending ? "DESC" : "ASC"));
        }

        // Characters.

        /// <summary>
        /// True when a character has this name.
        /// </summary>
        public bool sIDTaken(string sID)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tCharacter WHERE sID = @sID", CharacterDB), "@sID", sID)) > 0;
        }

        /// <summary>
        /// The character number of sID; 0 when there is none.
        /// </summary>
        public int GetnCharNoFromsID(string sID)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT TOP 1 nCharNo FROM {0}..tCharacter WHERE sID = @sID", CharacterDB), "@sID", sID));
        }

        /// <summary>
        /// The account number of sID; 0 when there is none.
        /// </summary>
        public int GetnUserNoFromsID(string sID)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT TOP 1 nUserNo FROM {0}..tCharacter WHERE sID = @sID", CharacterDB), "@sID", sID));
        }

        /// <summary>
        /// The stored level of sID.
        /// </summary>
        public byte GetnLevelFromsID(string sID)
        {
            return Convert.ToByte(Scalar(string.Format("SELECT TOP 1 nLevel FROM {0}..tCharacter WHERE sID = @sID", CharacterDB), "@sID", sID));
        }

        /// <summary>
        /// The stored map string of sID (map name followed by any instance).
        /// </summary>
        public string GetsMapFromsID(string sID)
        {
            return Convert.ToString(Scalar(string.Format("SELECT TOP 1 sMap FROM {0}..tCharacter WHERE sID = @sID", CharacterDB), "@sID", sID));
        }

        /// <summary>
        /// The name of character nCharNo; empty when there is none.
        /// </summary>
        public string GetsIDFromnCharNo(int nCharNo)
        {
            return Convert.ToString(Scalar(string.Format("SELECT TOP 1 sID FROM {0}..tCharacter WHERE nCharNo = @nCharNo", CharacterDB), "@nCharNo", nCharNo));
        }

        /// <summary>
        /// The name of the living character in slot nSlotNo of account nUserNo.
        /// </summary>
        public string GetsIDFromnUserNoAndnSlotNo(int nUserNo, byte nSlotNo)
        {
            return Convert.ToString(Scalar(string.Format("SELECT TOP 1 sID FROM {0}..tCharacter WHERE nUserNo = @nUserNo AND nSlotNo = @nSlotNo AND bDeleted = 0", CharacterDB), "@nUserNo", nUserNo, "@nSlotNo", nSlotNo));
        }

        /// <summary>
        /// The names of the characters of account nUserNo.
        /// </summary>
        public IEnumerable<string> GetsIDsFornUserNo(int nUserNo)
        {
            return Rows(string.Format("SELECT sID FROM {0}..tCharacter WHERE nUserNo = @nUserNo", CharacterDB), "@nUserNo", nUserNo).Select(Row => Convert.ToString(Row[0])).ToList();
        }

        /// <summary>
        /// The class of character nCharNo.
        /// </summary>
        public byte GetnClassFromnCharNo(int nCharNo)
        {
            return Convert.ToByte(Scalar(string.Format("SELECT TOP 1 nClass FROM {0}..tCharacter WHERE nCharNo = @nCharNo", CharacterDB), "@nCharNo", nCharNo));
        }

        public void SetnAdminLevelFornCharNo(int nCharNo, byte nAdminLevel)
        {
            Execute(string.Format("UPDATE {0}..tCharacter SET nAdminLevel = @nAdminLevel WHERE nCharNo = @nCharNo", CharacterDB), "@nAdminLevel", nAdminLevel, "@nCharNo", nCharNo);
        }

        public void SetnLevelFornCharNo(int nCharNo, byte nLevel)
        {
            Execute(string.Format("UPDATE {0}..tCharacter SET nLevel = @nLevel WHERE nCharNo = @nCharNo", CharacterDB), "@nLevel", nLevel, "@nCharNo", nCharNo);
        }

        public void AddnFameFornCharNo(int nCharNo, int nFame)
        {
            Execute(string.Format("UPDATE {0}..tCharacter SET nFame = nFame + @nFame WHERE nCharNo = @nCharNo", CharacterDB), "@nFame", nFame, "@nCharNo", nCharNo);
        }

        public void AddnMoneyFornCharNo(int nCharNo, long nMoney)
        {
            Execute(string.Format("UPDATE {0}..tCharacter SET nMoney = nMoney + @nMoney WHERE nCharNo = @nCharNo", CharacterDB), "@nMoney", nMoney, "@nCharNo", nCharNo);
        }

        public void AddnExpFornCharNo(int nCharNo, long nExp)
        {
            Execute(string.Format("UPDATE {0}..tCharacter SET nExp = nExp + @nExp WHERE nCharNo = @nCharNo", CharacterDB), "@nExp", nExp, "@nCharNo", nCharNo);
        }

        /// <summary>
        /// Adds Money to the storage money of sID.
        /// </summary>
        public void PutMoneyInStorage(string sID, long Money)
        {
            Execute(string.Format("UPDATE {0}..tCharacter SET nStorageMoney = nStorageMoney + @nMoney WHERE sID = @sID", CharacterDB), "@nMoney", Money, "@sID", sID);
        }

        // Skills and items.

        public bool HasSkill(int nCharNo, int nSkillID)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tSkill WHERE nCharNo = @nCharNo AND nSkillID = @nSkillID", CharacterDB), "@nCharNo", nCharNo, "@nSkillID", nSkillID)) > 0;
        }

        public void DeleteSkill(int nCharNo, int nSkillID)
        {
            Execute(string.Format("DELETE FROM {0}..tSkill WHERE nCharNo = @nCharNo AND nSkillID = @nSkillID", CharacterDB), "@nCharNo", nCharNo, "@nSkillID", nSkillID);
        }

        public void InserttSkill(int nCharNo, ushort nSkillID)
        {
            Execute(string.Format("INSERT INTO {0}..tSkill (nCharNo, nSkillID) VALUES (@nCharNo, @nSkillID)", CharacterDB), "@nCharNo", nCharNo, "@nSkillID", (int)nSkillID);
        }

        /// <summary>
        /// The learned skills of every character; passives are listed with 30000 added.
        /// </summary>
        public Dictionary<int, List<ushort>> GetnSkillNos()
        {
            Dictionary<int, List<ushort>> SkillNos = new Dictionary<int, List<ushort>>();
            foreach (object[] Row in Rows(string.Format("SELECT nCharNo, nSkillID FROM {0}..tSkill", CharacterDB)).Concat(Rows(string.Format("SELECT nCharNo, nPassiveID + 30000 FROM {0}..tPassive", CharacterDB))))
            {
                if (!SkillNos.ContainsKey(Convert.ToInt32(Row[0])))
                    SkillNos.Add(Convert.ToInt32(Row[0]), new List<ushort>());
                SkillNos[Convert.ToInt32(Row[0])].Add(Convert.ToUInt16(Row[1]));
            }
            return SkillNos;
        }

        /// <summary>
        /// The skills queued in tSkillLearner for nCharNo.
        /// </summary>
        public IEnumerable<ushort> GettSkillLearnerFornCharNo(int nCharNo)
        {
            return Rows(string.Format("SELECT nSkillID FROM {0}..tSkillLearner WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo).Select(Row => Convert.ToUInt16(Row[0])).ToList();
        }

        public void DeletetSkillLearner(int nCharNo)
        {
            Execute(string.Format("DELETE FROM {0}..tSkillLearner WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo);
        }

        /// <summary>
        /// Makes nMasterCharNo the master of nCharNo.
        /// </summary>
        public void InserttHolyPromise(int nCharNo, int nMasterCharNo)
        {
            Execute(string.Format("INSERT INTO {0}..tHolyPromise (nCharNo, nMasterCharNo) VALUES (@nCharNo, @nMasterCharNo)", CharacterDB), "@nCharNo", nCharNo, "@nMasterCharNo", nMasterCharNo);
        }

        public void InserttFriend(int nCharNo, int nFriendCharNo)
        {
            Execute(string.Format("INSERT INTO {0}..tFriend (nCharNo, nFriendCharNo) VALUES (@nCharNo, @nFriendCharNo)", CharacterDB), "@nCharNo", nCharNo, "@nFriendCharNo", nFriendCharNo);
        }

        /// <summary>
        /// The items kept in storage type nStorageType: owner, then slot, then item ID.
        /// </summary>
        public Dictionary<int, Dictionary<byte, ushort>> GetnItemIDsFornStorageType(byte nStorageType)
        {
            Dictionary<int, Dictionary<byte, ushort>> ItemIDs = new Dictionary<int, Dictionary<byte, ushort>>();
            foreach (object[] Row in Rows(string.Format("SELECT nOwner, nStorage, nItemID FROM {0}..tItem WHERE nStorageType = @nStorageType", CharacterDB), "@nStorageType", nStorageType))
            {
                if (!ItemIDs.ContainsKey(Convert.ToInt32(Row[0])))
                    ItemIDs.Add(Convert.ToInt32(Row[0]), new Dictionary<byte, ushort>());
                ItemIDs[Convert.ToInt32(Row[0])][Convert.ToByte(Row[1])] = Convert.ToUInt16(Row[2]);
            }
            return ItemIDs;
        }

        /// <summary>
        /// True when nCharNo has an item in slot nStorage of storage type nStorageType.
        /// </summary>
        public bool HasItemInSlot(int nCharNo, int nStorage, byte nStorageType)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tItem WHERE nOwner = @nOwner AND nStorage = @nStorage AND nStorageType = @nStorageType", CharacterDB), "@nOwner", nCharNo, "@nStorage", nStorage, "@nStorageType", nStorageType)) > 0;
        }

        // Online characters and parties.

        public int GetOnlineCount()
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tLoggedInChars", FilterDB)));
        }

        public List<string> GetOnlinesIDs()
        {
            return Rows(string.Format("SELECT sID FROM {0}..tLoggedInChars", FilterDB)).Select(Row => Convert.ToString(Row[0])).ToList();
        }

        /// <summary>
        /// True when sID is logged in.
        /// </summary>
        public bool GettLoggedInChar(string sID)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tLoggedInChars WHERE sID = @sID", FilterDB), "@sID", sID)) > 0;
        }

        /// <summary>
        /// The characters that are in a party.
        /// </summary>
        public List<int> GettPartiesnCharNos()
        {
            return Rows(string.Format("SELECT nCharNo FROM {0}..tParties", FilterDB)).Select(Row => Convert.ToInt32(Row[0])).ToList();
        }

        /// <summary>
        /// The party of nCharNo and the names of its other members; false when it is in none.
        /// </summary>
        public bool GettPartiesFornCharNo(int nCharNo, out string sPartyID, out List<string> sMembersIDs)
        {
            sPartyID = Convert.ToString(Scalar(string.Format("SELECT TOP 1 sPartyID FROM {0}..tParties WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo));
            sMembersIDs = Rows(string.Format("SELECT sID FROM {0}..tParties WHERE sPartyID = @sPartyID AND nCharNo <> @nCharNo", FilterDB), "@sPartyID", sPartyID, "@nCharNo", nCharNo).Select(Row => Convert.ToString(Row[0])).ToList();
            return sPartyID != string.Empty;
        }

        public void DeletetParties(int nCharNo)
        {
            Execute(string.Format("DELETE FROM {0}..tParties WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo);
        }

        // Chat logs.

        public void InserttNormal(string ZoneID, string sID, string Message)
        {
            Execute(string.Format("INSERT INTO {0}..tNormal (dDate, ZoneID, sID, sMessage) VALUES (GETDATE(), @ZoneID, @sID, @sMessage)", FilterDB), "@ZoneID", ZoneID, "@sID", sID, "@sMessage", Message);
        }

        public void InserttShout(string ZoneID, string sID, string Message)
        {
            Execute(string.Format("INSERT INTO {0}..tShout (dDate, ZoneID, sID, sMessage) VALUES (GETDATE(), @ZoneID, @sID, @sMessage)", FilterDB), "@ZoneID", ZoneID, "@sID", sID, "@sMessage", Message);
        }

        public void InserttRoar(string ZoneID, string sID, string Message)
        {
            Execute(string.Format("INSERT INTO {0}..tRoar (dDate, ZoneID, sID, sMessage) VALUES (GETDATE(), @ZoneID, @sID, @sMessage)", FilterDB), "@ZoneID", ZoneID, "@sID", sID, "@sMessage", Message);
        }

        public void InserttWhisper(string sID, string sIDReceive, string Message)
        {
            Execute(string.Format("INSERT INTO {0}..tWhisper (dDate, sID, sIDReceive, sMessage) VALUES (GETDATE(), @sID, @sIDReceive, @sMessage)", FilterDB), "@sID", sID, "@sIDReceive", sIDReceive, "@sMessage", Message);
        }

        public void InserttParty(string sID, string Message)
        {
            Execute(string.Format("INSERT INTO {0}..tParty (dDate, sID, sMessage) VALUES (GETDATE(), @sID, @sMessage)", FilterDB), "@sID", sID, "@sMessage", Message);
        }

        public void InserttAcademy(string sID, string Message)
        {
            Execute(string.Format("INSERT INTO {0}..tAcademy (dDate, sID, sMessage) VALUES (GETDATE(), @sID, @sMessage)", FilterDB), "@sID", sID, "@sMessage", Message);
        }

        // Permissions.

        /// <summary>
        /// The tPermissions flag "b" + Permission of nCharNo; false when it has no row.
        /// </summary>
        public bool HasPermission(int nCharNo, string Permission)
        {
            return Convert.ToBoolean(Scalar(string.Format("SELECT TOP 1 b{1} FROM {0}..tPermissions WHERE nCharNo = @nCharNo", FilterDB, Permission), "@nCharNo", nCharNo));
        }

        public bool PermissionRowExists(int nCharNo)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tPermissions WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo)) > 0;
        }

        /// <summary>
        /// Adds the permission row of nCharNo with the schema's default flags.
        /// </summary>
        public void InserttPermission(int nCharNo)
        {
            Execute(string.Format("INSERT INTO {0}..tPermissions (nCharNo) VALUES (@nCharNo)", FilterDB), "@nCharNo", nCharNo);
        }

        // Zone extras.

        public bool HastUnlimitedRoars(int nCharNo)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tUnlimitedRoars WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo)) > 0;
        }

        /// <summary>
        /// True when sMap is listed in tNoCommandMaps, that is, commands are NOT allowed there.
        /// </summary>
        public bool CannotCommandForsMap(string sMap)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tNoCommandMaps WHERE sMap = @sMap", FilterDB), "@sMap", sMap)) > 0;
        }

        /// <summary>
        /// The lucky number of nCharNo and when it was drawn; 0 (and DateTime.MinValue) when none.
        /// </summary>
        public int GetnLuckyNo(int nCharNo, out DateTime dDate)
        {
            object[] Row = Rows(string.Format("SELECT TOP 1 nLuckyNo, dDate FROM {0}..tLuckyNumbers WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo).FirstOrDefault();
            dDate = Row == null ? DateTime.MinValue : Convert.ToDateTime(Row[1]);
            return Row == null ? 0 : Convert.ToInt32(Row[0]);
        }

        /// <summary>
        /// Stores nLuckyNo as drawn now for nCharNo.
        /// </summary>
        public void SetnLuckyNo(int nCharNo, int nLuckyNo)
        {
            if (Execute(string.Format("UPDATE {0}..tLuckyNumbers SET nLuckyNo = @nLuckyNo, dDate = GETDATE() WHERE nCharNo = @nCharNo", FilterDB), "@nLuckyNo", nLuckyNo, "@nCharNo", nCharNo) == 0)
                Execute(string.Format("INSERT INTO {0}..tLuckyNumbers (nCharNo, nLuckyNo, dDate) VALUES (@nCharNo, @nLuckyNo, GETDATE())", FilterDB), "@nCharNo", nCharNo, "@nLuckyNo", nLuckyNo);
        }

        /// <summary>
        /// The item and EXP rates of sMap; false (and 0, 0) when the map has none.
        /// </summary>
        public bool GettMapRate(string sMap, out int ItemRate, out int ExpRate)
        {
            object[] Row = Rows(string.Format("SELECT TOP 1 nItemRate, nExpRate FROM {0}..tMapRate WHERE sMap = @sMap", FilterDB), "@sMap", sMap).FirstOrDefault();
            ItemRate = Row == null ? 0 : Convert.ToInt32(Row[0]);
            ExpRate = Row == null ? 0 : Convert.ToInt32(Row[1]);
            return Row != null;
        }

        /// <summary>
        /// The server-wide rate named sName ("EXP", "ITEM"); 0 when it is not set.
        /// </summary>
        public int GetnAmountFromsName(string sName)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT TOP 1 nAmount FROM {0}..tRates WHERE sName = @sName", FilterDB), "@sName", sName));
        }

        public IEnumerable<string> GetJoinCommands(int nCharNo)
        {
            return Rows(string.Format("SELECT sCommand FROM {0}..tJoinCommands WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo).Select(Row => Convert.ToString(Row[0])).ToList();
        }

        public IEnumerable<string> GetJoinMessages(int nCharNo)
        {
            return Rows(string.Format("SELECT sMessage FROM {0}..tJoinMessages WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo).Select(Row => Convert.ToString(Row[0])).ToList();
        }

        public void DeleteJoinCommands(int nCharNo)
        {
            Execute(string.Format("DELETE FROM {0}..tJoinCommands WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo);
        }

        public void DeleteJoinMessages(int nCharNo)
        {
            Execute(string.Format("DELETE FROM {0}..tJoinMessages WHERE nCharNo = @nCharNo", FilterDB), "@nCharNo", nCharNo);
        }

        /// <summary>
        /// Queues Message to be shown to nCharNo when it next joins.
        /// </summary>
        public void InsertJoinMessage(int nCharNo, string Message)
        {
            Execute(string.Format("INSERT INTO {0}..tJoinMessages (nCharNo, sMessage) VALUES (@nCharNo, @sMessage)", FilterDB), "@nCharNo", nCharNo, "@sMessage", Message);
        }

        // Timers.

        /// <summary>
        /// The tax lottery pot.
        /// </summary>
        public long GettTaxLottery()
        {
            return Convert.ToInt64(Scalar(string.Format("SELECT ISNULL(SUM(nAmount), 0) FROM {0}..tTaxLottery", FilterDB)));
        }

        public void WipetTaxLottery()
        {
            Execute(string.Format("DELETE FROM {0}..tTaxLottery", FilterDB));
        }

        public bool tDupeDetectRowExists(int nCharNo, string sReason)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tDupeDetection WHERE nCharNo = @nCharNo AND sReason = @sReason", FilterDB), "@nCharNo", nCharNo, "@sReason", sReason)) > 0;
        }

        public void InserttDupeDetection(int nCharNo, string sReason)
        {
            Execute(string.Format("INSERT INTO {0}..tDupeDetection (nCharNo, sReason) VALUES (@nCharNo, @sReason)", FilterDB), "@nCharNo", nCharNo, "@sReason", sReason);
        }

        // Currencies and payments.

        /// <summary>
        /// Adds Amount to the row of TableName whose SearchBy column (nCharNo or nUserNo) is
        /// SearchID, creating the row on the first credit.
        /// </summary>
        public void AddAmountForCC(string TableName, long Amount, string SearchBy, int SearchID)
        {
            if (Execute(string.Format("UPDATE {0}..{1} SET nAmount = nAmount + @nAmount WHERE {2} = @SearchID", FilterDB, TableName, SearchBy), "@nAmount", Amount, "@SearchID", SearchID) == 0)
                Execute(string.Format("INSERT INTO {0}..{1} ({2}, nAmount) VALUES (@SearchID, @nAmount)", FilterDB, TableName, SearchBy), "@SearchID", SearchID, "@nAmount", Amount);
        }

        /// <summary>
        /// True when account nEMID exists.
        /// </summary>
        public bool nEMIDExists(int nEMID)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..{1} WHERE nEMID = @nEMID", AccountDB, AccountTable), "@nEMID", nEMID)) > 0;
        }

        public string GetsUsernameFromnEMID(int nEMID)
        {
            return Convert.ToString(Scalar(string.Format("SELECT TOP 1 sUsername FROM {0}..{1} WHERE nEMID = @nEMID", AccountDB, AccountTable), "@nEMID", nEMID));
        }

        /// <summary>
        /// True when payment transaction nID is already stored.
        /// </summary>
        public bool nIDExists(long nID)
        {
            return Convert.ToInt32(Scalar(string.Format("SELECT COUNT(*) FROM {0}..tSRPayment WHERE nID = @nID", FilterDB), "@nID", nID)) > 0;
        }

        public void InserttSRPayment(long nID, long nNew, long nTotal, long nOID, string sSig, long nUserNo)
        {
            Execute(string.Format("INSERT INTO {0}..tSRPayment (nID, nNew, nTotal, nOID, sSig, nUserNo) VALUES (@nID, @nNew, @nTotal, @nOID, @sSig, @nUserNo)", FilterDB), "@nID", nID, "@nNew", nNew, "@nTotal", nTotal, "@nOID", nOID, "@sSig", sSig, "@nUserNo", nUserNo);
        }
    }
}
