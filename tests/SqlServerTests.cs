using System.Data;
using System.Data.SqlClient;
using CommonsLib.DB;
using CommonsLib.Settings;
using SqlServerStandIn;
using Xunit;

namespace CommonsLib.Tests
{
    /// <summary>
    /// The same server jobs with Type 1, through SqlClient and the SQL Server stand-in, plus the Type 1 only ones.
    /// </summary>
    public class SqlServerTests : ServerTests
    {
        private static readonly TdsServer StandIn = new TdsServer(0, MySqlConnectionString);

        protected override ConnectionInfo Server => new ConnectionInfo
        {
            Type = 1,
            ConnectionString = "Data Source=127.0.0.1," + StandIn.Port + ";User ID=commons;Password=commons;Encrypt=false"
        };

        protected override IDataParameter[] ProviderParams(string name, object value) => new[] { new SqlParameter(name, value) };

        [Fact]
        public void GetValueReadsTheNamedOutputParameter()
        {
            using DBAccess db = NewTableWithThreeRows();
            IDataParameter[] ps = { new SqlParameter("@qty", 1), new SqlParameter("@n", 0) };
            // Expects two of the three rows to have qty=1; the output parameter is named "n"
            // without its @ prefix.
            Assert.Equal("2", db.GetValue("set @n = (select count(*) from " + Table + " where qty=@qty)", ps, "n"));
        }

        [Fact]
        public void SqlErrorSurfacesAsSqlException()
        {
            using DBAccess db = NewTable();
            SqlException e = Assert.Throws<SqlException>(() => db.ExecuteSql("select * from no_such_table"));
            Assert.Contains("no_such_table", e.Message);
            // The same connection still answers after the failed query, and the new table is
            // empty.
            Assert.Equal("0", db.GetValue("select count(*) from " + Table));
        }
    }
}
