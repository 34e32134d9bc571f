using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace ZenriVel
{
    /// <summary>
    /// 数据库操作（通用库）
    /// </summary>
    public class DBOperation : IDisposable
    {
        protected SqlConnection conn;

        public DBOperation() : this("DB_ConnStr")
        {
        }

        protected DBOperation(string settingKey)
        {
            conn = new SqlConnection(AppSettingEx.ReadSetting(settingKey));
        }

        /// <summary>
        /// 第一行记录转为JSON对象，没有记录时返回"{}"
        /// </summary>
        public string GetMultiColumnRecord(string sql)
        {
            DataRow dr = GetDataRow(sql);
            return dr == null ? "{}" : ToJson(dr).ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// 第一行记录，没有记录时返回null
        /// </summary>
        public DataRow GetDataRow(string sql)
        {
            DataTable dt = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
            {
                da.Fill(dt);
            }
            return dt.Rows.Count == 0 ? null : dt.Rows[0];
        }

        public string ExecuteSqlWithTran(string sql)
        {
            return ExecuteSqlWithTran(new List<string> { sql });
        }

        public string ExecuteSqlWithTran(List<string> lstSQL)
        {
            return ExecuteSqlWithTran(lstSQL, new List<SqlParameter[]>());
        }

        /// <summary>
        /// 在一个事务内执行全部语句，lstParams[i]为第i条语句的参数（缺省或null为无参数），出错时回滚并抛出异常
        /// </summary>
        public string ExecuteSqlWithTran(List<string> lstSQL, List<SqlParameter[]> lstParams)
        {
            JArray rows = new JArray();
            conn.Open();
            SqlTransaction tran = conn.BeginTransaction();
            try
            {
                for (int i = 0; i < lstSQL.Count; i++)
                {
                    DataTable dt = new DataTable();
                    using (SqlCommand cmd = new SqlCommand(lstSQL[i], conn, tran))
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        if (i < lstParams.Count && lstParams[i] != null)
                        {
                            cmd.Parameters.AddRange(lstParams[i]);
                        }
                        da.Fill(dt);
                    }
                    foreach (DataRow dr in dt.Rows)
                    {
                        rows.Add(ToJson(dr));
                    }
                }
                tran.Commit();
            }
            catch (Exception e)
            {
                Global.log4.Error("[数据库事务]回滚:" + e.Message);
                tran.Rollback();
                throw;
            }
            finally
            {
                conn.Close();
            }
            return MyUtil.SetResultJoson("0", "", rows);
        }

        private static JObject ToJson(DataRow dr)
        {
            JObject jo = new JObject();
            foreach (DataColumn dc in dr.Table.Columns)
            {
                jo[dc.ColumnName] = dr[dc].ToString();
            }
            return jo;
        }

        public void Dispose()
        {
            conn.Dispose();
        }
    }
}
