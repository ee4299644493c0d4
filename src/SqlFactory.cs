/*
 * Builds SQL Server connections, commands, data adapters and parameterized SQL text for DBAccess,
 * naming parameters "@field". It also keeps a process-wide cache of parameter arrays, keyed by
 * string. CreateParamSql turns a comma-separated field list and a parallel value array into an
 * insert or an update. It skips the recid and recstamp columns and any value AbleToEdit rejects,
 * and it ends the SQL with a select that gives GetValue a result. CreateCondParam turns a
 * dictionary into equality conditions joined by "and". All members are static.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using CommonsLib.Utility;
using System.Collections.Generic;
using System.Linq;

namespace CommonsLib.DB
{
    public class SqlFactory
    {


        #region 变量

        //Hashtable变量来记录缓存的参数.
        private static Hashtable parmCache = Hashtable.Synchronized(new Hashtable());

        #endregion

        #region 参数缓存        

        public static void CacheParameters(string cacheKey, params SqlParameter[] cmdParms)
        {
            // Stores the array itself under the key, replacing any earlier entry for that key.
            parmCache[cacheKey] = cmdParms;
        }

        public static SqlParameter[] GetCacheParameters(string cacheKey)
        {
            SqlParameter[] cachedParms = (SqlParameter[])parmCache[cacheKey];

            // An unknown key yields null.
            if (cachedParms == null)
                return null;

            SqlParameter[] clonedParms = new SqlParameter[cachedParms.Length];
            // Clones are needed because a SqlParameter already held by one command's parameter
            // collection cannot be added to another, and because callers set values on what they
            // get.
            for (int i = 0, j = cachedParms.Length; i < j; i++)
                clonedParms[i] = (SqlParameter)((ICloneable)cachedParms[i]).Clone();

            return clonedParms;
        }

        #endregion

        #region 工厂方法

        public static DbConnection CreateDbConnection(string strConn)
        {
            return new SqlConnection(strConn);
        }

        public static DbCommand CreateCommand(DbConnection dbCon)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = (SqlConnection)dbCon;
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
            // Spaces and line breaks are stripped before splitting on commas. dr[i] must hold the
            // value for field i, so dr needs at least as many elements as there are fields.
            strFieldName = strFieldName.Replace(" ", "");
            strFieldName = strFieldName.Replace("\r", "");
            strFieldName = strFieldName.Replace("\n", "");
            string[] arrFieldName = strFieldName.Split(',');
            List<SqlParameter> lstParams = new List<SqlParameter>(arrFieldName.Length);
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
                        // recid and recstamp, compared ignoring case, are never inserted, whatever
                        // their values.
                        if (arrFieldName[i].Equals("recid", StringComparison.InvariantCultureIgnoreCase)) { continue; }
                        if (arrFieldName[i].Equals("recstamp", StringComparison.InvariantCultureIgnoreCase)) { continue; }
                        // Values rejected by AbleToEdit leave the column out entirely, so it gets
                        // the table's default.
                        if (!AbleToEdit(dr[i])) { continue; }


                        sb.AppendFormat("{0},", arrFieldName[i]);
                        sbValue.AppendFormat("@{0},", arrFieldName[i]);

                        lstParams.Add(new SqlParameter(string.Format("@{0}", arrFieldName[i]), dr[i]));
                    }
                    string strFields = sb.ToString();
                    // The loop writes a comma after every field. The index of the last one is
                    // passed to CvtFunc.ToLeftString before ")" is appended; the same is done for
                    // the value list.
                    int lastCommaIndex = strFields.LastIndexOf(',');
                    strFields = CvtFunc.ToLeftString(strFields, lastCommaIndex);
                    strFields += ")";

                    string strValues = sbValue.ToString();
                    lastCommaIndex = strValues.LastIndexOf(',');
                    strValues = CvtFunc.ToLeftString(strValues, lastCommaIndex);
                    strValues += ")";

                    // Returns this insert's identity value, not one made by a trigger, through
                    // ExecuteScalar in GetValue.
                    strTextSql = string.Format("{0} \r\n {1} \r\n ;select  scope_identity() ", strFields, strValues);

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

                        // recid and recstamp are never updated either.
                        if (arrFieldName[i].Equals("recid", StringComparison.InvariantCultureIgnoreCase)) { continue; }
                        if (arrFieldName[i].Equals("recstamp", StringComparison.InvariantCultureIgnoreCase)) { continue; }
                        if (!AbleToEdit(dr[i]))
                        { continue; }

                        // Each assignment is followed by a comma and a line break, for example
                        // "name=@name,".
                        sb.AppendFormat("{0}=@{0}", arrFieldName[i]);
                        sb.AppendLine(",");

                        lstParams.Add(new SqlParameter(string.Format("@{0}", arrFieldName[i]), dr[i]));
                    }

                    strTextSql = sb.ToString();

                    int lastCommaIndex = strTextSql.LastIndexOf(',');
                    strTextSql = CvtFunc.ToLeftString(strTextSql, lastCommaIndex);

                    // The trailing "select 1" gives ExecuteScalar in GetValue the value 1 once the
                    // update has run. Example: "update  t set name=@name" followed by " where
                    // id=@id;select 1".
                    strTextSql += string.Format(" where {0}=@{0};select 1", strKeyFieldName);

                    // The key value is added as a parameter even when it is null.
                    lstParams.Add(new SqlParameter(string.Format("@{0}", strKeyFieldName), objKeyFieldValue));
                }
                // A logStatus other than 0 or 1 reaches here with empty SQL and an empty parameter
                // array.
                return new KeyValuePair<string, IDataParameter[]>(strTextSql, lstParams.ToArray<IDataParameter>());
            }
            else
                return new KeyValuePair<string, IDataParameter[]>(string.Empty, null);
        }
        private static bool AbleToEdit(object obj)
        {
            // Non-DateTime values pass unless they are null or DBNull. A DateTime is formatted and
            // parsed back before being compared with DateTime.MinValue, so default(DateTime)
            // returns false.
            return (obj != null && obj != DBNull.Value && !(obj is DateTime && DateTime.Parse(obj.ToString()) <= DateTime.MinValue));
        }
        public static KeyValuePair<string, IDataParameter[]> CreateCondParam(Dictionary<string, object> dictCond)
        {
            List<SqlParameter> lstParam = new List<SqlParameter>();
            string strCond = string.Empty;
            foreach (var j in dictCond)
            {
                if (strCond.Length == 0)
                {
                    // Example: {a=1, b=2} gives "a=@a and b=@b" with parameters @a=1 and @b=2.
                    // Keys go into the SQL text exactly as given, and an empty dictionary gives an
                    // empty string.
                    strCond = string.Format("{0}=@{0}", j.Key);
                }
                else
                {
                    strCond += string.Format(" and {0}=@{0}", j.Key);
                }
                lstParam.Add(new SqlParameter(string.Format("@{0}", j.Key), j.Value));
            }
            return new KeyValuePair<string, IDataParameter[]>(strCond, lstParam.ToArray<IDataParameter>());
        }

        public static DbDataAdapter CreateDataAdapter(string strSql, DbConnection dbCon)
        {
            // The given connection must be a SqlConnection for the cast to succeed; the adapter's
            // SelectCommand holds this SQL text.
            return new SqlDataAdapter(strSql, (SqlConnection)dbCon);
        }

        #endregion
    }
}
