using System;

using FilterAPI;

using Xunit;

namespace FilterTests
{
    public class DatabaseTests
    {
        [Fact]
        public void LuckyNumberIsNoneUntilSetThenOneRowIsKept()
        {
            Database SQL = new Database(Suite.NewAuth());
            DateTime Drawn;

            Assert.Equal(0, SQL.GetnLuckyNo(900001, out Drawn));

            SQL.SetnLuckyNo(900001, 7);
            // The second set replaces the first, so only 8 is read back and one row remains for
            // the character.
            SQL.SetnLuckyNo(900001, 8);
            Assert.Equal(8, SQL.GetnLuckyNo(900001, out Drawn));
            Assert.True(Math.Abs((DateTime.Now - Drawn).TotalMinutes) < 1);
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tLuckyNumbers WHERE nCharNo = 900001")));
        }
    }
}
