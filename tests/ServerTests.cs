/*
 * Runs DBAccess against a live database. Each test rebuilds a table named after the subclass and
 * fills it with CreateParamSql inserts, then checks identity results, updates that skip nulls,
 * condition reads, raw parameterised SQL, transactions and the parameter cache. A subclass
 * supplies only the ConnectionInfo and a way to make provider parameters. MySqlServerTests uses
 * type 2 with the connection string from COMMONS_MYSQL, or the local default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using CommonsLib.DB;
using CommonsLib.Settings;
using MySql.Data.MySqlClient;
using Xunit;

namespace CommonsLib.Tests
{
    /// <summary>
    /// The server jobs, written once: each subclass hands in the ConnectionInfo of its server.
    /// </summary>
    public abstract class ServerTests
    {
        public static readonly string MySqlConnectionString = Environment.GetEnvironmentVariable("COMMONS_MYSQL")
            ?? "Server=127.0.0.1;Database=commons_test;User ID=commons;Password=commons";
        private const string Fields = "recid,name,qty,price";

        protected abstract ConnectionInfo Server { get; }

        /// <summary>CacheParameters takes only an array of the provider's own parameter type.</summary>
        protected abstract IDataParameter[] ProviderParams(string name, object value);

        /// <summary>
        /// MySqlServerTests gets t_mysqlservertests, so each subclass drops and recreates only its
        /// own table.
        /// </summary>
        protected string Table => "t_" + GetType().Name.ToLowerInvariant();

        protected DBAccess NewTable()
        {
            DBAccess db = new DBAccess(Server);
            db.ExecuteSql("drop table if exists " + Table);
            // name defaults to 'none', which the first test reads back after inserting a null
            // name.
            db.ExecuteSql("create table " + Table + " (recid int auto_increment primary key, name varchar(40) default 'none', qty int, price decimal(10,2))");
            return db;
        }

        /// <summary>Rows a (qty 1), b (qty 2) and c (qty 1).</summary>
        protected DBAccess NewTableWithThreeRows()
        {
            DBAccess db = NewTable();
            Insert(db, "a", 1);
            Insert(db, "b", 2);
            Insert(db, "c", 1);
            return db;
        }

        private string Insert(DBAccess db, string name, int qty)
        {
            // recid is null so the server assigns it; every row gets price 1.25. The returned
            // string is the new id.
            KeyValuePair<string, IDataParameter[]> kv = db.CreateParamSql(Fields, Table, new object[] { null, name, qty, 1.25m }, DBAccess.LogStatus_Add, "recid", null);
            return db.GetValue(kv.Key, kv.Value);
        }

        private static string[] Names(DataTable table) => table.Rows.Cast<DataRow>().Select(r => (string)r["name"]).ToArray();

        private static string[] Names(DbDataReader reader)
        {
            List<string> names = new List<string>();
            using (reader)
            {
                while (reader.Read()) names.Add(reader.GetString(reader.GetOrdinal("name")));
            }
            return names.ToArray();
        }

        [Fact]
        public void InsertReturnsIdentityAndUpdateLeavesNullsOut()
        {
            using DBAccess db = NewTable();
            // A fresh table numbers from 1. The null name is left out of the insert, so the column
            // default applies.
            Assert.Equal("1", Insert(db, null, 2));
            Assert.Equal("2", Insert(db, "pear", 5));
            Assert.Equal("none", db.GetValue("select name from " + Table + " where recid=1"));

            // Only name and price are set; qty keeps 2 because its null is skipped.
            KeyValuePair<string, IDataParameter[]> update = db.CreateParamSql(Fields, Table, new object[] { null, "apple", null, 3.75m }, DBAccess.LogStatus_Update, "recid", 1);
            db.GetValue(update.Key, update.Value);

            DataRow row = db.GetDataTable("select * from " + Table + " order by recid").Rows[0];
            Assert.Equal(("apple", 2, 3.75m), ((string)row["name"], (int)row["qty"], (decimal)row["price"]));
        }

        [Fact]
        public void TableReadsReturnOnlyTheMatchingRows()
        {
            using DBAccess db = NewTableWithThreeRows();
            Dictionary<string, object> cond = new Dictionary<string, object> { { "qty", 1 } };

            Assert.Equal(new[] { "a", "c" }, Names(db.GetTableData(Table, cond, "recid,name")));
            Assert.Equal(new[] { "a", "c" }, Names(db.GetTableDataReader(Table, cond)));
            // Two rows match, but only the first comes back.
            Assert.Single(Names(db.GetTableDataFirstRow(Table, cond)));
        }

        [Fact]
        public void GivenSqlRunsWithParameters()
        {
            using DBAccess db = NewTableWithThreeRows();
            string sql = "select name from " + Table + " where qty=" + db.ParamSign + "qty order by recid";
            // A local function, so each call below gets its own new parameters instead of sharing
            // one array across commands.
            IDataParameter[] Qty1() => db.CreateCondParam(new Dictionary<string, object> { { "qty", 1 } }).Value;

            Assert.Equal(new[] { "a", "c" }, Names(db.GetDataReader(sql, Qty1())));
            Assert.Equal(new[] { "a" }, Names(db.GetDataFirstRow(sql, Qty1())));
            Assert.Equal(new[] { "a", "c" }, Names(db.GetDataTable(sql, Qty1())));
            Assert.Equal("a", db.GetValue(sql, Qty1()));

            // Deletes a and c, which leaves only b, so the count is 1.
            db.ExecuteSql("delete from " + Table + " where qty=" + db.ParamSign + "qty", Qty1());
            Assert.Equal("1", db.GetValue("select count(*) from " + Table));
        }

        [Fact]
        public void TransactionsRollBackCommitAndCloseRollsBack()
        {
            // No using here: the test closes db itself to show that Close rolls back.
            DBAccess db = NewTable();
            string count = "select count(*) from " + Table;
            db.BeginTrans();
            Insert(db, "a", 1);
            db.RollbackTrans();
            Assert.Equal("0", db.GetValue(count));

            db.BeginTrans();
            Insert(db, "b", 1);
            db.CommitTrans();
            Assert.Equal("1", db.GetValue(count));

            db.BeginTrans();
            Insert(db, "c", 1);
            // Inside the open transaction the uncommitted c is already counted.
            Assert.Equal("2", db.GetValue(count));
            db.Close();
            // A count of 1 after Close shows c was rolled back, and the same db still answers
            // queries.
            Assert.Equal("1", db.GetValue(count));
            db.Close();
        }

        [Fact]
        public void CachedParametersComeBackAsClones()
        {
            using DBAccess db = NewTable();
            Insert(db, "a", 1);
            IDataParameter[] cached = ProviderParams(db.ParamSign + "qty", 1);
            db.CacheParameters(Table, cached);
            // A key that was never cached gives null.
            Assert.Null(db.GetCacheParameters(Table + "_unknown"));

            // Each clone set joins a new command, which the cached originals could do only once.
            for (int i = 0; i < 2; i++)
            {
                IDataParameter[] clones = db.GetCacheParameters(Table);
                Assert.NotSame(cached[0], clones[0]);
                // Only a has qty 1, so both passes count 1.
                Assert.Equal("1", db.GetValue("select count(*) from " + Table + " where qty=" + db.ParamSign + "qty", clones));
            }
        }
    }

    public class MySqlServerTests : ServerTests
    {
        protected override ConnectionInfo Server => new ConnectionInfo { Type = 2, ConnectionString = MySqlConnectionString };

        protected override IDataParameter[] ProviderParams(string name, object value) => new[] { new MySqlParameter(name, value) };
    }
}
