/*
 * Wraps one lazily created database connection, SQL Server or MySQL depending on
 * ConnectionInfo.Type, and runs SQL through it to return readers, a single value, a row count or a
 * filled DataTable. Each query method follows the same steps. It logs the SQL and parameter
 * values, opens the connection if it is closed, builds a command or adapter from SqlFactory or
 * MySqlFactory, and attaches the current transaction when one is active. The same factory pair
 * builds the SQL text and parameters for inserts, updates and equality conditions. BeginTrans,
 * followed by CommitTrans or RollbackTrans, brackets work on the shared connection. Dispose or
 * Close rolls back any transaction still open and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using MySql.Data.MySqlClient;
using CommonsLib.Settings;
using CommonsLib.Utility;

namespace CommonsLib.DB
{
    /// <summary>
    /// 数据库操作类
    /// </summary>
    public class DBAccess : IDisposable
    {
        
        /// <summary>
        /// Values for the logStatus argument of CreateParamSql: 0 builds an insert and 1 an update.
        /// For 2 or any other value the factories build no statement and return empty SQL.
        /// </summary>
        public const int LogStatus_Add = 0;
        public const int LogStatus_Update = 1;
        public const int LogStatus_Delete = 2;
        /// <summary>
        /// 服务器类型 
        /// </summary>
        private ConnectionInfo _server = null;
        
        /// <summary>
        /// 数据库连接
        /// </summary>
        private DbConnection _conn = null;
        /// <summary>
        /// 事务处理
        /// </summary>
        private DbTransaction _Trans = null;
        /// <summary>
        /// 是否启用事务
        /// </summary>
        private bool _blnInTrans = false;

        /// <summary>
        /// 私有构造函数
        /// </summary>
        private DBAccess()
        {
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="server">连接信息</param>
        public DBAccess(ConnectionInfo server)
        {
            // Only stores the connection info; no connection is created or opened until Connection
            // is first read.
            _server = server;
        }

        /// <summary>
        /// 数据库连接
        /// </summary>
        public DbConnection Connection
        {
            get
            {
                // Created once on first use and kept for the life of this object, so every
                // command, adapter and transaction made here shares this one connection.
                if (_conn == null)
                {
                    _conn = CreateDbConnection(_server.Type, _server.ConnectionString);
                    
                }
                return _conn;
            }
        }

        /// <summary>
        /// 创建数据连接 
        /// </summary>
        /// <param name="serverType"></param>
        /// <returns></returns>
        private DbConnection CreateDbConnection(int serverType, string strConn)
        {
            // Type 1 selects SQL Server; any other value falls through to MySQL.
            if (serverType == 1)
            {
                return SqlFactory.CreateDbConnection(strConn);
            }
            else
            {
                return MySqlFactory.CreateDbConnection(strConn);
            }
        }

        /// <summary>
        /// 创建一个Command
        /// </summary>
        /// <returns></returns>
        private DbCommand CreateCommand(int serverType)
        {
            if (serverType == 1)
            {
                // The factories set a 500-second timeout, which the query methods here replace
                // with 60 seconds.
                return SqlFactory.CreateCommand(this.Connection);
            }
            else
            {
                return MySqlFactory.CreateCommand(this.Connection);
            }            
        }

        /// <summary>
        /// 创建执行的SQL语句及参数
        /// </summary>
        /// <param name="strFieldName">字段名称</param>
        /// <param name="strTableName">表名称</param>
        /// <param name="dr">数据</param>
        /// <param name="logStatus">
        /// <para>0：表示 insert 语句</para>
        /// <para>1：表示 update 语句</para>
        /// </param>
        /// <param name="strKeyFieldName"></param>
        /// <param name="objKeyFieldValue"></param>
        /// <returns></returns>
        public KeyValuePair<string, IDataParameter[]> CreateParamSql(string strFieldName, string strTableName, object[] dr, int logStatus, string strKeyFieldName, object objKeyFieldValue)
        {
            
            // Returns the statement text as Key and its parameters as Value; the factories decide
            // which columns are left out.
            if (this._server.Type == 1)
            {
                return SqlFactory.CreateParamSql(strFieldName, strTableName, dr, logStatus, strKeyFieldName, objKeyFieldValue);
            }
            else
            {
                return MySqlFactory.CreateParamSql(strFieldName, strTableName, dr, logStatus, strKeyFieldName, objKeyFieldValue);
            }
        }

        /// <summary>
        /// 返回硬数据库参数符号
        /// </summary>
        public string ParamSign
        {
            get
            {
                // Only Type 2 yields "?"; every other Type, including 1, yields "@".
                if (this._server.Type == 2)
                {
                    return "?";
                }
                else
                {
                    return "@";
                }
            }
        }

        #region 返回DataReader

        /// <summary>
        /// 执行SQL返回一个DataReader
        /// </summary>
        /// <param name="strSql">执行的SQL语句</param>
        /// <returns></returns>
        public DbDataReader GetDataReader(string strSql)
        {
            return this.GetDataReader(strSql, null);
        }

        /// <summary>
        /// 执行SQL返回一个DataReader
        /// </summary>
        /// <param name="strSql">执行的SQL语句</param>
        /// <param name="arrParam">参数</param>
        public DbDataReader GetDataReader(string strSql, IDataParameter[] arrParam)
        {
            // Reads the whole first result set; only the first-row methods pass true.
            return GetDataReader(strSql, arrParam, false);
        }

        /// <summary>
        /// 执行SQL语句返回数据对象DataReader
        /// </summary>
        /// <param name="strSql">执行的SQL语句</param>
        /// <param name="arrParam">参数</param>
        /// <param name="blnFirstRow">仅返回第一行返回的结果集</param>
        /// <returns></returns>
        public DbDataReader GetDataReader(string strSql, IDataParameter[] arrParam, bool blnFirstRow)
        {
            // Logs the server and SQL text, then the parameter values, before the database is
            // touched.
            LogManager.Debug(string.Format("[{0}] {1}", this._server.ToString(), strSql));
            if (arrParam != null)
            {
                LogManager.Debug(GetParamLog(arrParam));
            }

            // The connection is left open afterwards because the returned reader still needs it;
            // this class closes it only in Close or Dispose.
            if (Connection.State == ConnectionState.Closed)
            {
                Connection.Open();
            }

            DbCommand dbCommand = this.CreateCommand(this._server.Type);
            // Replaces the 500 seconds set by the factory.
            dbCommand.CommandTimeout = 60;

            // SqlClient rejects a command that is not enlisted in the connection's pending local
            // transaction. CommitTrans and RollbackTrans clear _blnInTrans, so later commands run
            // outside any transaction.
            if (this._blnInTrans)
            {
                dbCommand.Transaction = this._Trans;
            }
            dbCommand.CommandText = strSql;
            if (dbCommand.Parameters.Count > 0)
            {
                dbCommand.Parameters.Clear();
            }

            if (arrParam != null)
            {
                dbCommand.Parameters.AddRange(arrParam);
            }
            // SingleRow tells the provider only the first row is wanted, and SingleResult limits
            // the reader to the first result set. The caller owns the reader, and an open reader
            // can block further commands on the same connection until it is disposed.
            return dbCommand.ExecuteReader(blnFirstRow ? CommandBehavior.SingleRow : CommandBehavior.SingleResult);
        }


        /// <summary>
        /// 通过strFieldName获取指定表指定条件查询的数据
        /// </summary>
        /// <param name="strTable">表名称</param>
        /// <param name="dictCond">条件语句字段名+值</param>
        /// <returns></returns>
        public DbDataReader GetTableDataReader(string strTable, Dictionary<string, object> dictCond)
        {
            return GetTableDataReader(strTable, dictCond, "*");
        }

        /// <summary>
        /// 通过strFieldName获取指定表指定条件查询的数据
        /// </summary>
        /// <param name="strTable">表名称</param>
        /// <param name="dictCond">条件语句字段名+值</param>
        /// <param name="strFieldName">查询字段名称</param>
        /// <returns></returns>
        public DbDataReader GetTableDataReader(string strTable, Dictionary<string, object> dictCond, string strFieldName)
        {
            KeyValuePair<string, IDataParameter[]> kv = this.CreateCondParam(dictCond);
            // Example: strTable "t" and dictCond {a=1, b=2} give "select * from t  where a=@a and
            // b=@b" on SQL Server, with parameters @a=1 and @b=2.
            string strSql = string.Format("select {0} from {1}  where {2}", strFieldName, strTable, kv.Key);

            return this.GetDataReader(strSql, kv.Value);
        }

        /// <summary>
        /// 执行SQL返回一个DataReader
        /// </summary>
        /// <param name="strSql">执行的SQL语句</param>
        /// <returns></returns>
        public DbDataReader GetDataFirstRow(string strSql)
        {
            return this.GetDataFirstRow(strSql, null);
        }

        /// <summary>
        /// 执行SQL返回一个DataReader
        /// </summary>
        /// <param name="strSql">执行的SQL语句</param>
        /// <param name="arrParam">参数</param>
        public DbDataReader GetDataFirstRow(string strSql, IDataParameter[] arrParam)
        {
            // Same path as GetDataReader, but the reader is opened with CommandBehavior.SingleRow.
            return GetDataReader(strSql, arrParam, true);
        }

        /// <summary>
        /// 通过strFieldName获取指定表指定条件查询的数据
        /// </summary>
        /// <param name="strTable">表名称</param>
        /// <param name="dictCond">条件语句字段名+值</param>
        /// <returns></returns>
        public DbDataReader GetTableDataFirstRow(string strTable, Dictionary<string, object> dictCond)
        {
            return GetTableDataFirstRow(strTable, dictCond, "*");
        }

        /// <summary>
        /// 通过strFieldName获取指定表指定条件查询的数据
        /// </summary>
        /// <param name="strTable">表名称</param>
        /// <param name="dictCond">条件语句字段名+值</param>
        /// <param name="strFieldName">查询字段名称</param>
        /// <returns></returns>
        public DbDataReader GetTableDataFirstRow(string strTable, Dictionary<string, object> dictCond, string strFieldName)
        {
            KeyValuePair<string, IDataParameter[]> kv = this.CreateCondParam(dictCond);
            string strSql = string.Format("select {0} from {1}  where {2}", strFieldName, strTable, kv.Key);

            // Same SQL as GetTableDataReader, read with SingleRow.
            return this.GetDataReader(strSql, kv.Value, true);
        }
        #endregion

        /// <summary>
        /// 返回一个顶一返回值
        /// </summary>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public string GetValue(string strSql)
        {
            return GetValue(strSql, null);
        }

        /// <summary>
        /// 返回一个顶一返回值
        /// </summary>
        /// <param name="strSql"></param>
        /// <param name="arrParam"></param>
        /// <returns></returns>
        public string GetValue(string strSql, IDataParameter[] arrParam)
        {
            return GetValue(strSql, arrParam, string.Empty);
        }

        /// <summary>
        /// 返回一个顶一返回值
        /// </summary>
        /// <param name="strSql"></param>
        /// <param name="arrParam"></param>
        /// <param name="strOutputParaName"></param>
        /// <returns></returns>
        public string GetValue(string strSql, IDataParameter[] arrParam, string strOutputParaName)
        {
            // With a matching output parameter name, returns that parameter's value after
            // execution; otherwise returns the first column of the first row through
            // ExecuteScalar.
            return Execute(strSql, arrParam, true, strOutputParaName);
        }

        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="strSql">执行的SQL语句</param>
        public void ExecuteSql(string strSql)
        {
            ExecuteSql(strSql, null);
        }

        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="strSql">执行的SQL语句</param>
        /// <param name="arrParam">参数</param>
        public void ExecuteSql(string strSql, IDataParameter[] arrParam)
        {
            // The affected-row count that Execute returns as text is discarded.
            Execute(strSql, arrParam, false);
        }


        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="strSql"></param>
        /// <param name="arrParam"></param>
        /// <returns></returns>
        private string Execute(string strSql, IDataParameter[] arrParam, bool blnNeedRt)
        {
            // An empty output name means no parameter is treated as output.
            return Execute(strSql, arrParam, blnNeedRt, string.Empty);
        }

        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="strSql"></param>
        /// <param name="arrParam"></param>
        /// <param name="blnNeedRt"></param>
        /// <param name="strOutputParaName"></param>
        /// <returns></returns>
        private string Execute(string strSql,
                                IDataParameter[] arrParam,
                                bool blnNeedRt,
                                string strOutputParaName)
        {

            LogManager.Debug(string.Format("[{0}] {1}", this._server.ToString(), strSql));
            if (arrParam != null)
            {
                LogManager.Debug(GetParamLog(arrParam));
            }

            // Opened here and left open, so that commands in an active transaction keep using the
            // same connection.
            if (Connection.State == ConnectionState.Closed)
            {
                Connection.Open();
            }

            DbCommand dbCommand = this.CreateCommand(this._server.Type);
            dbCommand.CommandTimeout = 60;

            if (this._blnInTrans)
            {
                dbCommand.Transaction = this._Trans;
            }
            dbCommand.CommandText = strSql;
            if (dbCommand.Parameters.Count > 0)
            {
                dbCommand.Parameters.Clear();
            }
            // Index of the parameter whose value is returned. It stays -1 when no name was given
            // or no parameter matched.
            int iRtIndex = -1;
            if (arrParam != null)
            {
                if (strOutputParaName.Length > 0)
                {
                    for (int i = 0; i < arrParam.Length; i++)
                    {
                        // The comparison adds the provider's prefix and ignores case, so
                        // strOutputParaName "newId" matches "@NewId" on Type 1 and "?newid"
                        // otherwise. A match is switched to Output in the caller's own array, and
                        // if several match, the last one is used.
                        if (arrParam[i].ParameterName.Equals((this._server.Type == 1 ? "@" : "?") + strOutputParaName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            arrParam[i].Direction = ParameterDirection.Output;
                            iRtIndex = i;
                        }
                    }
                }
                dbCommand.Parameters.AddRange(arrParam);
            }
            // When blnNeedRt is false the method returns the affected-row count as text, for
            // example "3" after updating three rows.
            if (blnNeedRt)
            {
                // If a name was given but no parameter matched, this falls back to ExecuteScalar.
                if (strOutputParaName.Length > 0 && iRtIndex >= 0)
                {
                    
                    dbCommand.ExecuteNonQuery();
                    // The provider fills the Value of the caller's parameter object during
                    // ExecuteNonQuery. A DBNull output becomes an empty string.
                    return arrParam[iRtIndex].Value.ToString();
                }
                else
                    return CvtFunc.ToString(dbCommand.ExecuteScalar());
            }
            else
                return dbCommand.ExecuteNonQuery().ToString();
        }
        /// <summary>
        /// 获取参数值列表
        /// </summary>
        /// <returns></returns>
        private string GetParamLog(IDataParameter[] arrParam)
        {
            // Lists values only, without names and in array order; for example, values 1 and "abc"
            // give "1,abc,". A null value adds an empty entry.
            StringBuilder sb = new StringBuilder();
            foreach (IDataParameter p in arrParam)
            {
                sb.AppendFormat("{0},", p.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 生成条件语句及参数
        /// </summary>
        /// <param name="dictCond">条件语句字段名+值</param>
        /// <returns></returns>
        public KeyValuePair<string, IDataParameter[]> CreateCondParam(Dictionary<string, object> dictCond)
        {
            // Builds equality conditions joined by "and"; an empty dictionary gives an empty
            // condition and no parameters.
            if (this._server.Type == 1)
            {
                return SqlFactory.CreateCondParam(dictCond);
            }
            else
            {
                return MySqlFactory.CreateCondParam(dictCond);
            }
        }

        #region 事务

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            // Same as Dispose. The object can still be used afterwards, because the query methods
            // reopen the closed connection on their next call.
            this.Dispose();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // An uncommitted transaction is rolled back before it is disposed. _Trans is then
            // nulled, so a second Dispose does not touch it again.
            if (_Trans != null)
            {
                if (this._blnInTrans)
                {
                    this._blnInTrans = false;
                    this._Trans.Rollback();
                }
                _Trans.Dispose();
                _Trans = null;
            }
            if (_conn != null)
            {
                // The connection object is kept after closing, so Connection returns it and later
                // calls can reopen it.
                _conn.Close();
            }
        }

        /// <summary>
        /// 启动事务
        /// </summary>
        public void BeginTrans()
        {
            // BeginTransaction needs an open connection, so the connection is opened first if it
            // is closed.
            if (this.Connection.State == ConnectionState.Closed)
            {
                Connection.Open();
            }
            this._Trans = Connection.BeginTransaction();
            // From here on, every command, reader and adapter this object creates is enlisted in
            // _Trans.
            this._blnInTrans = true;
        }

        /// <summary>
        /// 发送事务回滚信息,数据被还原至原始点
        /// </summary>
        public void RollbackTrans()
        {
            // Has no effect when no transaction is active. _Trans itself stays set until Dispose.
            if (this._blnInTrans)
            {
                this._blnInTrans = false;
                this._Trans.Rollback();
            }
        }

        /// <summary>
        /// 事务提交
        /// </summary>
        public void CommitTrans()
        {
            if (this._blnInTrans)
            {
                // The flag is cleared before committing, so even if Commit throws, later commands
                // are no longer enlisted and Dispose will not roll back.
                this._blnInTrans = false;
                this._Trans.Commit();
            }
        }

        #endregion
        #region 参数缓存        
        /// <summary>
        /// 缓存参数
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <param name="cmdParms"></param>
        public void CacheParameters(string cacheKey, params IDataParameter[] cmdParms)
        {
            // The array is cast, not converted, so it must be a SqlParameter[] (Type 1) or
            // MySqlParameter[] at runtime. Passing separate arguments through params creates an
            // IDataParameter[], which fails the cast with InvalidCastException.
            if (this._server.Type == 1)
            {
                SqlFactory.CacheParameters(cacheKey, (SqlParameter[])cmdParms);
            }
            else
            {
                MySqlFactory.CacheParameters(cacheKey, (MySqlParameter[])cmdParms);
            }
        }

        /// <summary>
        /// 获取缓存的参数
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public IDataParameter[] GetCacheParameters(string cacheKey)
        {
            // Returns fresh clones of the cached parameters, or null for an unknown key.
            if (this._server.Type == 1)
            {
                return SqlFactory.GetCacheParameters(cacheKey);
            }
            else
            {
                return MySqlFactory.GetCacheParameters(cacheKey);
            }
        }

       

        #endregion

        #region 返回Table

        public DataTable GetTableData(string strTable, Dictionary<string, object> dictCond)
        {
            return GetTableData(strTable, dictCond, "*");
        }
        
        public DataTable GetTableData(string strTable, Dictionary<string, object> dictCond, string strFieldName)
        {
            KeyValuePair<string, IDataParameter[]> kv = this.CreateCondParam(dictCond);
            // Same SELECT as GetTableDataReader, but the whole result is loaded into a DataTable.
            string strSql = string.Format("select {0} from {1}  where {2}", strFieldName, strTable, kv.Key);

            return this.GetDataTable(strSql, kv.Value);
        }


        public DataTable GetDataTable(string strSql)
        {
            return this.GetDataTable(strSql, null);
        }
        /// <summary>
        /// Unlike the reader path, this does not open the connection itself; the adapter handles
        /// that during Fill.
        /// </summary>
        public DataTable GetDataTable(string strSql, IDataParameter[] arrParam)
        {            
            LogManager.Debug(string.Format("[{0}] {1}", this._server.ToString(), strSql));
            
            if (arrParam != null)
            {
                LogManager.Debug(GetParamLog(arrParam));

            }
            // The adapter's SelectCommand runs on the shared connection. Both the command and the
            // adapter are disposed once the table has been filled.
            using (DbDataAdapter dda = this.CreateDataAdapter(this._server.Type, strSql))
            {
                using (DbCommand dbCommand = dda.SelectCommand)
                {
                    // 60 seconds, as for readers and Execute, instead of the factory's 500.
                    dbCommand.CommandTimeout = 60;

                    if (this._blnInTrans)
                    {
                        dbCommand.Transaction = this._Trans;
                    }
                    if (dbCommand.Parameters.Count > 0)
                    {
                        dbCommand.Parameters.Clear();
                    }
                    if (arrParam != null)
                    {
                        dbCommand.Parameters.AddRange(arrParam);
                    }
                    DataSet ds = new DataSet();
                    // Fill opens a closed connection and closes it again afterwards, and leaves an
                    // already open connection, for example one holding a transaction, open.
                    dda.Fill(ds);
                    // Only the first table is returned, so later result sets of a batch are
                    // dropped.
                    return ds.Tables[0];
                }
            }
        }

        private DbDataAdapter CreateDataAdapter(int serverType, string strSql)
        {
            // Type 1 builds a SqlDataAdapter, and any other Type a MySqlDataAdapter.
            if (serverType == 1)
            {
                return SqlFactory.CreateDataAdapter(strSql, this.Connection);
            }
            else
            {
                return MySqlFactory.CreateDataAdapter(strSql, this.Connection);
            }
        }
        #endregion
    }
}
