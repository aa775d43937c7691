using System;
using System.Data;
using System.Data.SqlClient;

using FilterAPI;

using Xunit;

namespace FilterTests
{
    public class DatabaseTests
    {
        private static void Run(Database SQL, string Text)
        {
            using (SqlCommand Command = SQL.Connection.CreateCommand())
            {
                Command.CommandText = Text;
                Command.ExecuteNonQuery();
            }
        }

        private static object Scalar(Database SQL, string Text)
        {
            using (SqlCommand Command = SQL.Connection.CreateCommand())
            {
                Command.CommandText = Text;
                return Command.ExecuteScalar();
            }
        }

        [Fact]
        public void OpensFromConfigAndReadsBackAFlagTheEditorWrote()
        {
            Database SQL = new Database(Suite.NewAuth());
            Assert.Equal(ConnectionState.Open, SQL.Connection.State);
            if (!SQL.PermissionRowExists(900003))
                SQL.InserttPermission(900003);

            // The permissions editor's own UPDATE form, with the flag's bool written as text.
            Run(SQL, string.Format("UPDATE {0}..tPermissions SET {1} = '{2}' WHERE nCharNo = '{3}'", SQL.FilterDB, "bCanTrade", false, 900003));
            Assert.False(SQL.HasPermission(900003, "CanTrade"));
            Run(SQL, string.Format("UPDATE {0}..tPermissions SET {1} = '{2}' WHERE nCharNo = '{3}'", SQL.FilterDB, "bCanTrade", true, 900003));
            Assert.True(SQL.HasPermission(900003, "CanTrade"));
        }

        [Fact]
        public void LuckyNumberIsNoneUntilSetThenOneRowIsKept()
        {
            Database SQL = new Database(Suite.NewAuth());
            DateTime Drawn;

            Assert.Equal(0, SQL.GetnLuckyNo(900001, out Drawn));

            SQL.SetnLuckyNo(900001, 7);
            SQL.SetnLuckyNo(900001, 8);
            Assert.Equal(8, SQL.GetnLuckyNo(900001, out Drawn));
            Assert.True(Math.Abs((DateTime.Now - Drawn).TotalMinutes) < 1);
            Assert.Equal(1, Convert.ToInt32(Scalar(SQL, "SELECT COUNT(*) FROM Filter..tLuckyNumbers WHERE nCharNo = 900001")));
        }

        [Fact]
        public void MapRateIsAbsentUnlessTheMapHasARow()
        {
            Database SQL = new Database(Suite.NewAuth());
            int ItemRate, ExpRate;
            Run(SQL, "INSERT INTO Filter..tMapRate (sMap, nItemRate, nExpRate) VALUES ('DbRateMap', 3, 4)");

            Assert.False(SQL.GettMapRate("DbNoRateMap", out ItemRate, out ExpRate));
            Assert.True(SQL.GettMapRate("DbRateMap", out ItemRate, out ExpRate));
            Assert.Equal(3, ItemRate);
            Assert.Equal(4, ExpRate);
        }

        [Fact]
        public void FirstCreditCreatesTheCurrencyRowLaterCreditsAddToIt()
        {
            Database SQL = new Database(Suite.NewAuth());

            SQL.AddAmountForCC("tMallCoins", 10, "nUserNo", 900002);
            SQL.AddAmountForCC("tMallCoins", 5, "nUserNo", 900002);
            SQL.AddAmountForCC("tEventCoins", 2, "nCharNo", 900002);

            Assert.Equal(1, Convert.ToInt32(Scalar(SQL, "SELECT COUNT(*) FROM Filter..tMallCoins WHERE nUserNo = 900002")));
            Assert.Equal(15L, Convert.ToInt64(Scalar(SQL, "SELECT nAmount FROM Filter..tMallCoins WHERE nUserNo = 900002")));
            Assert.Equal(2L, Convert.ToInt64(Scalar(SQL, "SELECT nAmount FROM Filter..tEventCoins WHERE nCharNo = 900002")));
        }

        [Fact]
        public void CanCommandForsMapIsTrueOnlyForMapsWhereCommandsAreBarred()
        {
            Database SQL = new Database(Suite.NewAuth());
            Run(SQL, "INSERT INTO Filter..tNoCommandMaps (sMap) VALUES ('DbNoCommandMap')");

            Assert.True(SQL.CanCommandForsMap("DbNoCommandMap"));
            Assert.False(SQL.CanCommandForsMap("DbCommandMap"));
        }
    }
}
