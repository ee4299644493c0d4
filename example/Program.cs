// CommonsLib example: dotnet run --project example -- TYPE "CONNECTION STRING"
// TYPE 1 is SQL Server, any other number MySQL. The SQL it logs goes to the console.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using CommonsLib.DB;
using CommonsLib.Settings;

// Builds the table example_item, inserts two rows using statements from CreateParamSql and prints
// each returned id, then sets the first row's qty to 7. It then reads shelf A into a DataTable and
// reads the first row's name and qty through a reader. Last, it inserts one row in a rolled-back
// transaction and one in a committed transaction, printing the row count after each. All calls go
// through one DBAccess, which is closed at the end.
Trace.Listeners.Add(new ConsoleTraceListener());
// Fewer than two arguments, or a non-numeric type, makes this line throw.
ConnectionInfo server = new ConnectionInfo { Type = int.Parse(args[0]), ConnectionString = args[1] };
DBAccess db = new DBAccess(server);
const string fields = "recid,name,qty,shelf";

db.ExecuteSql("drop table if exists example_item");
db.ExecuteSql("create table example_item (recid int auto_increment primary key, name varchar(40), qty int, shelf varchar(10))");

string firstId = null;
foreach (object[] row in new[] { new object[] { null, "apple", 3, "A" }, new object[] { null, "pear", 5, "A" } })
{
    // recid is null, so the insert leaves it out and the server assigns it; GetValue returns that
    // id as text.
    KeyValuePair<string, IDataParameter[]> insert = db.CreateParamSql(fields, "example_item", row, DBAccess.LogStatus_Add, "recid", null);
    string id = db.GetValue(insert.Key, insert.Value);
    firstId = firstId ?? id;
    Console.WriteLine("inserted {0} with id {1}", row[1], id);
}

// Only qty changes: the null values are left out of the update.
KeyValuePair<string, IDataParameter[]> update = db.CreateParamSql(fields, "example_item", new object[] { null, null, 7, null }, DBAccess.LogStatus_Update, "recid", int.Parse(firstId));
db.GetValue(update.Key, update.Value);

foreach (DataRow row in db.GetTableData("example_item", new Dictionary<string, object> { { "shelf", "A" } }).Rows)
{
    Console.WriteLine("row {0}: {1} x {2}", row["recid"], row["name"], row["qty"]);
}
using (DbDataReader reader = db.GetTableDataFirstRow("example_item", new Dictionary<string, object> { { "recid", int.Parse(firstId) } }, "name,qty"))
{
    while (reader.Read())
    {
        Console.WriteLine("first row by id {0}: {1} x {2}", firstId, reader.GetString(0), reader.GetInt32(1));
    }
}

// Starting from two rows, the rollback discards plum and the count stays 2; the commit keeps fig
// and the count becomes 3.
foreach (bool commit in new[] { false, true })
{
    db.BeginTrans();
    KeyValuePair<string, IDataParameter[]> insert = db.CreateParamSql(fields, "example_item", new object[] { null, commit ? "fig" : "plum", 1, "B" }, DBAccess.LogStatus_Add, "recid", null);
    db.GetValue(insert.Key, insert.Value);
    if (commit) db.CommitTrans(); else db.RollbackTrans();
    Console.WriteLine("after {0}: {1} rows", commit ? "commit" : "rollback", db.GetValue("select count(*) from example_item"));
}
db.Close();
