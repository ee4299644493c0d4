using System.Data.Common;

namespace CommonsLib.Settings
{
    /// <summary>
    /// 连接信息: the server type and connection string that DBAccess connects with.
    /// </summary>
    public class ConnectionInfo
    {
        /// <summary>
        /// 服务器类型: 1 is SQL Server, any other value is MySQL.
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Names the server for the log: its type, host and database, never the password.
        /// </summary>
        public override string ToString()
        {
            DbConnectionStringBuilder csb = new DbConnectionStringBuilder();
            csb.ConnectionString = ConnectionString ?? string.Empty;
            return string.Format("{0} {1}/{2}", Type == 1 ? "SQL Server" : "MySQL",
                Find(csb, "data source", "server", "host"), Find(csb, "initial catalog", "database"));
        }

        private static string Find(DbConnectionStringBuilder csb, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (csb.TryGetValue(key, out object value))
                {
                    return value.ToString();
                }
            }
            return string.Empty;
        }
    }
}
