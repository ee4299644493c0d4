/*
 * Checks the exact statement text and parameter names built by SqlFactory (SQL Server, @ names)
 * and MySqlFactory (MySQL, ? names), and the parameter sign DBAccess picks for each server type.
 * It also checks the trace line DBAccess writes for a statement. Only the logging test tries to
 * connect, and it expects that attempt to fail.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommonsLib.DB;
using CommonsLib.Settings;
using Xunit;

namespace CommonsLib.Tests
{
    /// <summary>
    /// The SQL-building rules; no server needed.
    /// </summary>
    public class FactoryTests
    {
        private static string[] Names(IDataParameter[] ps) => ps.Select(p => p.ParameterName).ToArray();

        [Fact]
        public void SqlServerInsertLeavesOutRecidRecstampNullsAndMinimumDates()
        {
            // The field list has spaces and a CRLF. Of the six values only qty's 3 survives: recid
            // is the key, recstamp is dropped, null and DBNull are skipped, and DateTime.MinValue
            // is treated as empty.
            var kv = SqlFactory.CreateParamSql("recid, recstamp,name,\r\n qty,made,price", "t",
                new object[] { 5, new byte[8], null, 3, DateTime.MinValue, DBNull.Value }, DBAccess.LogStatus_Add, "recid", null);
            Assert.Equal("insert into t (qty) \r\n values (@qty) \r\n ;select  scope_identity() ", kv.Key);
            Assert.Equal(new[] { "@qty" }, Names(kv.Value));
        }

        [Fact]
        public void SqlServerUpdatePutsTheKeyOnlyInTheWhereAndEndsWithSelect1()
        {
            // Neither id nor recid is set. The where takes 7 from the last argument, not the row's
            // 9, and the update text joins with Environment.NewLine, while inserts use a fixed
            // CRLF.
            var kv = SqlFactory.CreateParamSql("id,recid,name,qty", "t", new object[] { 9, 4, "x", 2 }, DBAccess.LogStatus_Update, "ID", 7);
            Assert.Equal("update  t set name=@name," + Environment.NewLine + "qty=@qty where ID=@ID;select 1", kv.Key);
            Assert.Equal(new[] { "@name", "@qty", "@ID" }, Names(kv.Value));
            Assert.Equal(7, kv.Value[2].Value);
        }

        [Fact]
        public void MySqlUsesQuestionMarkNamesAndKeepsRecid()
        {
            // Unlike SQL Server, MySQL keeps recid when it has a value, and the insert ends by
            // selecting @@identity.
            var insert = MySqlFactory.CreateParamSql("recid,name,qty", "t", new object[] { 5, null, 2 }, DBAccess.LogStatus_Add, "recid", null);
            Assert.Equal("insert into t (recid,qty) \r\n values (?recid,?qty) \r\n  ;select  @@identity", insert.Key);
            Assert.Equal(new[] { "?recid", "?qty" }, Names(insert.Value));

            // The null qty drops out of the set, and the MySQL update ends with no select.
            var update = MySqlFactory.CreateParamSql("id,name,qty", "t", new object[] { 1, "x", null }, DBAccess.LogStatus_Update, "id", 3);
            Assert.Equal("update  t set name=?name where id=?id", update.Key);
            Assert.Equal(new[] { "?name", "?id" }, Names(update.Value));
        }

        [Fact]
        public void ConditionsAreJoinedWithAnd()
        {
            var cond = new System.Collections.Generic.Dictionary<string, object> { { "a", 1 }, { "b", "x" } };
            Assert.Equal("a=@a and b=@b", SqlFactory.CreateCondParam(cond).Key);
            var my = MySqlFactory.CreateCondParam(cond);
            Assert.Equal("a=?a and b=?b", my.Key);
            Assert.Equal(new object[] { 1, "x" }, my.Value.Select(p => p.Value).ToArray());
        }

        [Fact]
        public void DeleteAndNullRowsGiveNoStatement()
        {
            // A delete builds no statement, only empty text with an empty parameter array for SQL
            // Server.
            var delete = SqlFactory.CreateParamSql("a", "t", new object[] { 1 }, DBAccess.LogStatus_Delete, "a", 1);
            Assert.Equal((string.Empty, 0), (delete.Key, delete.Value.Length));
            var mysqlDelete = MySqlFactory.CreateParamSql("a", "t", new object[] { 1 }, DBAccess.LogStatus_Delete, "a", 1);
            Assert.Equal(string.Empty, mysqlDelete.Key);

            // A null row gives empty text and a null array rather than an empty one.
            var nullRow = SqlFactory.CreateParamSql("a", "t", null, DBAccess.LogStatus_Add, "a", null);
            Assert.Equal((string.Empty, (IDataParameter[])null), (nullRow.Key, nullRow.Value));
            Assert.Null(MySqlFactory.CreateParamSql("a", "t", null, DBAccess.LogStatus_Update, "a", 1).Value);
        }

        [Theory]
        [InlineData(1, "@")]
        [InlineData(2, "?")]
        public void ParamSignFollowsTheServerType(int type, string sign)
        {
            // Only Type decides the sign; no connection string is needed.
            Assert.Equal(sign, new DBAccess(new ConnectionInfo { Type = type }).ParamSign);
        }

        [Fact]
        public void EachStatementIsLoggedWithItsServerButNotThePassword()
        {
            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                // Nothing is expected to listen on port 1, so GetDataReader throws. The statement
                // must still be logged with type, host and database, and without the password.
                DBAccess db = new DBAccess(new ConnectionInfo { Type = 2, ConnectionString = "Server=127.0.0.1;Port=1;Database=shop;User ID=u;Password=secret" });
                Assert.ThrowsAny<Exception>(() => db.GetDataReader("select 1"));
            }
            finally
            {
                // Removed in finally so the listener does not collect other tests' trace output.
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("[MySQL 127.0.0.1/shop] select 1", log.ToString());
            Assert.DoesNotContain("secret", log.ToString());
        }
    }
}
