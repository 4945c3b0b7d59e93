/*
 * Holds the connection string, creates databases from it, and copies a DataTable into a newly
 * named local temporary table. The copy first creates the table with column types mapped from the
 * .NET column types. It then inserts one parameterized row at a time. All of this runs on the
 * caller's connection and optional transaction, because a local temporary table is visible only to
 * its own session. The returned name is what later statements on that connection use; failures are
 * logged with their SQL and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 数据库服务
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// 连接字符串，由宿主程序设置
        /// </summary>
        public static string ConnectionString { get; set; }

        public static Database NewDatabase()
        {
            // Each call yields a new database object that reads ConnectionString as it is at that
            // moment.
            return new SqlDatabase(ConnectionString);
        }

        /// <summary>
        /// 新的本地临时表名
        /// </summary>
        public static string NewTempTableName()
        {
            // The "#" makes the table session-local; format "N" gives 32 hex digits with no
            // hyphens, so "#T" plus those digits is a plain identifier.
            return "#T" + Guid.NewGuid().ToString("N");
        }

        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            // Same copy with no transaction on the commands.
            return DataTableToSqlTmpTable(db, conn, null, dt);
        }

        /// <summary>
        /// 把 DataTable 写入新的临时表，返回表名
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DbTransaction tran, DataTable dt)
        {
            string tableName = NewTempTableName();
            StringBuilder sb = new StringBuilder();
            try
            {
                List<string> columns = new List<string>();
                List<string> definitions = new List<string>();
                foreach (DataColumn column in dt.Columns)
                {
                    columns.Add(column.ColumnName);
                    // Column names go unquoted into the DDL and become parameter names, so they
                    // must be valid identifiers.
                    definitions.Add(column.ColumnName + " " + SqlType(column.DataType));
                }

                sb.AppendLine("CREATE TABLE [" + tableName + "] (" + string.Join(", ", definitions) + ")");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();
                }

                // The builder is reused for the insert text, so a failure during the row inserts
                // logs the INSERT, not the CREATE.
                sb.Clear();
                sb.AppendLine("INSERT INTO [" + tableName + "] (" + string.Join(", ", columns) + ")");
                sb.AppendLine(" VALUES (@" + string.Join(", @", columns) + ")");
                // With zero rows the table is still created empty and its name returned.
                foreach (DataRow dr in dt.Rows)
                {
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        foreach (DataColumn column in dt.Columns)
                            db.AddInParameter(cmd, column.ColumnName, DbType.Object, dr[column]);
                        cmd.ExecuteNonQuery();
                    }
                }
                return tableName;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("DatabaseService(DataTableToSqlTmpTable)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// int, short and byte map to INT; decimal keeps 4 places. string and any unlisted type,
        /// for example Guid, fall through to NVARCHAR(MAX).
        /// </summary>
        private static string SqlType(Type type)
        {
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return "INT";
            if (type == typeof(long)) return "BIGINT";
            if (type == typeof(decimal)) return "DECIMAL(18,4)";
            if (type == typeof(double) || type == typeof(float)) return "FLOAT";
            if (type == typeof(DateTime)) return "DATETIME";
            if (type == typeof(bool)) return "BIT";
            return "NVARCHAR(MAX)";
        }
    }
}
