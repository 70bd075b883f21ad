/*
 * Runs SQL against MySQL through one static connection that all instances share. GetConnection
 * opens it on demand. The query methods run the SQL and, on failure, log it under the "error" log
 * name and rethrow. GetList turns a result into typed objects by serialising the DataTable to JSON
 * with Json.NET and reading it back as a list of T, so column names must match T's property names.
 * The static Dispose closes the shared connection for the whole process.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;

namespace EntityContrast.Helper
{
    public class MysqlHelper
    {
        /// <summary>
        /// Read once when the class is initialised, so edits to appsettings.json after that do not
        /// change it, even with reload enabled.
        /// </summary>
        public static string connStr = AppConfigService.ConnectionString;
        private static MySqlConnection mySqlConnection = null;
        private static object obj = new object();

        /// <summary>
        /// Every instance shares one static connection, opened lazily on first use and opened anew
        /// when it is found closed, after Dispose or a dropped connection.
        /// </summary>
        public MySqlConnection GetConnection()
        {
            if (mySqlConnection == null || mySqlConnection.State != ConnectionState.Open)
            {
                lock (obj)
                {
                    // Rechecked inside the lock so that two threads that both saw a closed
                    // connection do not each open a new one.
                    if (mySqlConnection == null || mySqlConnection.State != ConnectionState.Open)
                    {
                        mySqlConnection = new MySqlConnection(connStr);
                        mySqlConnection.Open();
                    }
                }
            }
            return mySqlConnection;
        }

        public string GetFolderPath(string sql, List<MySqlParameter> mySqlParameters)
        {
            try
            {
                var conn = GetConnection();
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    if (mySqlParameters != null && mySqlParameters.Count > 0)
                    {
                        cmd.Parameters.AddRange(mySqlParameters.ToArray());
                    }
                    // ExecuteScalar gives the first column of the first row, or null when there
                    // are no rows. Both that null and a database NULL end up as an empty string.
                    var scalar = cmd.ExecuteScalar();
                    return scalar == null ? string.Empty : scalar.ToString();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WritterLog("执行sql：" + sql + "出错，信息：" + ex.Message, "error");
                // A bare throw rethrows the original exception with its stack trace after the
                // error is logged.
                throw;
            }
        }

        public int ExecuteNonQuery(string sql)
        {
            try
            {
                // Logged before the statement runs, so it appears in the info log even when
                // execution fails.
                LogHelper.WritterLog("ExecuteNonQuery，执行sql：" + sql, "info");
                var conn = GetConnection();
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WritterLog("执行sql：" + sql + "出错，信息：" + ex.Message, "error");
                throw;
            }
        }

        /// <summary>
        /// Uses the connection passed in by the caller rather than calling GetConnection itself.
        /// Parameters are attached only when the list is non-empty.
        /// </summary>
        public DataTable ExecuteDataTable(string sql, MySqlConnection connection , List<MySqlParameter> mySqlParameters)
        {
            DataTable dt = null;
            DataSet ds = new DataSet();
            try
            {
                using (var mySqlCommand = new MySqlCommand(sql, connection))
                {
                    if (mySqlParameters != null && mySqlParameters.Count > 0)
                    {
                        mySqlCommand.Parameters.AddRange(mySqlParameters.ToArray());
                    }
                    using (var sda = new MySqlDataAdapter(mySqlCommand))
                    {
                        sda.Fill(ds);
                        // dt stays null when the query yields no result set. When there are
                        // several result sets, only the first table is kept.
                        if (ds != null && ds.Tables.Count > 0)
                        {
                            dt = ds.Tables[0];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WritterLog("执行sql：" + sql + "出错，信息：" + ex.Message, "error");
                throw;
            }
            return dt;
        }

        public List<T> GetList<T>(string sql, List<MySqlParameter> mySqlParameters = null) where T : new()
        {
            LogHelper.WritterLog("GetList，执行sql：" + sql, "info");
            List<T> lists = new List<T>();
            DataTable dataTable = ExecuteDataTable(sql, GetConnection(), mySqlParameters);
            try
            {
                // Json.NET writes a DataTable as an array of row objects keyed by column name, so
                // each row fills the T properties of the same name. If deserialisation fails, the
                // error is logged and the empty list created above is returned.
                lists = JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(dataTable));
            }
            catch (Exception ex)
            {
                LogHelper.WritterLog($"ExecuteSqlT反序列化T:{typeof(T)}出错，,{ex.Message}：{sql}", "error");
            }
            return lists;
        }

        /// <summary>
        /// Closes the shared connection but leaves the reference in place; GetConnection opens a
        /// new one afterwards.
        /// </summary>
        public static void Dispose()
        {
            // Only an open connection is closed. The reference stays, and GetConnection replaces
            // it with a new connection on its next call.
            if (mySqlConnection != null && mySqlConnection.State == ConnectionState.Open)
            {
                mySqlConnection.Close();
            }
        }

    }
}
