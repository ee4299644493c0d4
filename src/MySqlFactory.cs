/*
 * Builds MySQL connections, commands, data adapters and parameterized SQL text for DBAccess,
 * naming parameters "?field". It also keeps a process-wide cache of parameter arrays, keyed by
 * string, in a synchronized Hashtable. CreateParamSql turns a comma-separated field list and a
 * parallel value array into an insert or an update, and CreateCondParam turns a dictionary into
 * equality conditions joined by "and". Both return the SQL as Key and the parameters as Value. All
 * members are static.
 */
using System;
using System.Collections;
using MySql.Data.MySqlClient;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonsLib.Utility;
using System.Collections.Generic;
using System.Linq;

namespace CommonsLib.DB
{
    public class MySqlFactory
    {

        #region 变量

        //Hashtable变量来记录缓存的参数.
        private static Hashtable parmCache = Hashtable.Synchronized(new Hashtable());

        #endregion

        #region 参数缓存        

        public static void CacheParameters(string cacheKey, params MySqlParameter[] cmdParms)
        {
            // Stores the array itself under the key, replacing any earlier entry. Later changes to
            // those parameter objects show up in the clones GetCacheParameters hands out.
            parmCache[cacheKey] = cmdParms;
        }

        public static MySqlParameter[] GetCacheParameters(string cacheKey)
        {
            // A Hashtable returns null for a missing key, so an unknown key yields null here.
            MySqlParameter[] cachedParms = (MySqlParameter[])parmCache[cacheKey];

            if (cachedParms == null)
                return null;

            MySqlParameter[] clonedParms = new MySqlParameter[cachedParms.Length];
            // Each call returns new clones, so callers can set values on them and add them to a
            // command without changing the cached originals.
            for (int i = 0, j = cachedParms.Length; i < j; i++)
                clonedParms[i] = (MySqlParameter)((ICloneable)cachedParms[i]).Clone();

            return clonedParms;
        }

        #endregion

        #region 工厂方法

        public static DbConnection CreateDbConnection(string strConn)
        {
            return new MySqlConnection(strConn);
        }

        public static DbCommand CreateCommand(DbConnection dbCon)
        {
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = (MySqlConnection)dbCon;
            // DBAccess replaces this timeout with 60 seconds on every command it runs.
            cmd.CommandTimeout = 500;
            return cmd;
        }


        /// <summary>
        /// 生成 insert 或者update 语句
        /// </summary>
        /// <param name="strFieldName">表的字段名</param>
        /// <param name="strTableName">表明</param>
        /// <param name="dr">数据值</param>
        /// <param name="logStatus">
        /// <para>0：表示 insert 语句</para>
        /// <para>1：表示 update 语句</para>
        /// </param>
        /// <param name="strKeyFieldName">自动增长键值</param>
        /// <param name="objKeyFieldValue">自动增长主键的值</param>
        /// <returns></returns>
        public static KeyValuePair<string, IDataParameter[]> CreateParamSql(string strFieldName, string strTableName, object[] dr, int logStatus, string strKeyFieldName, object objKeyFieldValue)
        {
            string strTextSql = string.Empty;
            // Spaces and line breaks are stripped, so "id, name,\r\n qty" splits into "id", "name"
            // and "qty". dr[i] holds the value for field i, so dr needs at least as many elements
            // as there are fields.
            strFieldName = strFieldName.Replace(" ", "");
            strFieldName = strFieldName.Replace("\r", "");
            strFieldName = strFieldName.Replace("\n", "");
            string[] arrFieldName = strFieldName.Split(',');
            List<MySqlParameter> lstParams = new List<MySqlParameter>(arrFieldName.Length);
            // A null dr gives empty SQL and a null parameter array.
            if (null != dr)
            {
                if (logStatus == DBAccess.LogStatus_Add)
                {
                    StringBuilder sb = new StringBuilder("");
                    StringBuilder sbValue = new StringBuilder("");

                    sb.AppendFormat("insert into {0} (", strTableName);
                    sbValue.AppendFormat("values (");

                    for (int i = 0; i < arrFieldName.Length; i++)
                    {
                        // Null and DBNull values are left out of both the column list and the
                        // value list. Unlike SqlFactory, no column is excluded by name.
                        if (dr[i] != null && dr[i] != DBNull.Value)
                        {
                            sb.AppendFormat("{0},", arrFieldName[i]);
                            sbValue.AppendFormat("?{0},", arrFieldName[i]);

                            lstParams.Add(new MySqlParameter(string.Format("?{0}", arrFieldName[i]), dr[i]));
                        }
                    }
                    string strFields = sb.ToString();
                    // The loop writes a comma after every field. The index of the last one is
                    // passed to CvtFunc.ToLeftString before the closing parenthesis is appended.
                    int lastCommaIndex = strFields.LastIndexOf(',');
                    strFields = CvtFunc.ToLeftString(strFields, lastCommaIndex);
                    strFields += ")";

                    string strValues = sbValue.ToString();
                    lastCommaIndex = strValues.LastIndexOf(',');
                    strValues = CvtFunc.ToLeftString(strValues, lastCommaIndex);
                    strValues += ")";

                    // Example: table t, fields "id,name" and dr {null, "x"} give "insert into t
                    // (name) \r\n values (?name) \r\n  ;select  @@identity", with ?name="x". The
                    // trailing select is what GetValue reads through ExecuteScalar.
                    strTextSql = string.Format("{0} \r\n {1} \r\n  ;select  @@identity", strFields, strValues);

                }
                else if (logStatus == DBAccess.LogStatus_Update)
                {
                    StringBuilder sb = new StringBuilder("");

                    sb.AppendFormat("update  {0} set ", strTableName);

                    for (int i = 0; i < arrFieldName.Length; i++)
                    {
                        // The key column is never assigned; it appears only in the where clause.
                        if (arrFieldName[i].Equals(strKeyFieldName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            continue;
                        }
                        if (dr[i] != null && dr[i] != DBNull.Value)
                        {
                            // Each assignment is followed by a comma and a line break, for example
                            // "update  t set name=?name,". The last comma is handled below.
                            sb.AppendFormat("{0}=?{0}", arrFieldName[i]);
                            sb.AppendLine(",");

                            lstParams.Add(new MySqlParameter(string.Format("?{0}", arrFieldName[i]), dr[i]));
                        }
                    }

                    strTextSql = sb.ToString();

                    int lastCommaIndex = strTextSql.LastIndexOf(',');
                    strTextSql = CvtFunc.ToLeftString(strTextSql, lastCommaIndex);

                    // No trailing select is added to the update here.
                    strTextSql += string.Format(" where {0}=?{0}", strKeyFieldName);

                    // The key value is always added as a parameter, even when it is null.
                    lstParams.Add(new MySqlParameter(string.Format("?{0}", strKeyFieldName), objKeyFieldValue));
                }
                // A logStatus other than 0 or 1 reaches here with empty SQL and an empty parameter
                // array.
                return new KeyValuePair<string, IDataParameter[]>(strTextSql, lstParams.ToArray<IDataParameter>());
            }
            else
                return new KeyValuePair<string, IDataParameter[]>(string.Empty, null);
        }
        public static KeyValuePair<string, IDataParameter[]> CreateCondParam(Dictionary<string, object> dictCond)
        {
            List<MySqlParameter> lstParam = new List<MySqlParameter>();
            string strCond = string.Empty;
            foreach (var j in dictCond)
            {
                if (strCond.Length == 0)
                {
                    // Example: {a=1, b=2} gives "a=?a and b=?b" with parameters ?a=1 and ?b=2.
                    // Keys go into the SQL text exactly as given, and an empty dictionary gives an
                    // empty string.
                    strCond = string.Format("{0}=?{0}", j.Key);
                }
                else
                {
                    strCond += string.Format(" and {0}=?{0}", j.Key);
                }
                lstParam.Add(new MySqlParameter(string.Format("?{0}", j.Key), j.Value));
            }
            return new KeyValuePair<string, IDataParameter[]>(strCond, lstParam.ToArray<IDataParameter>());
        }

        public static DbDataAdapter CreateDataAdapter(string strSql, DbConnection dbCon)
        {
            // The adapter's SelectCommand uses this SQL text on the given connection, which must
            // be a MySqlConnection for the cast to succeed.
            return new MySqlDataAdapter(strSql, (MySqlConnection)dbCon);
        }

        #endregion
    }
}
