/*
 * Creates a clustered index on a temporary table and reads the SizeCount option as an integer.
 */
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Fgs.DAL;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 数据库工具
    /// </summary>
    public static class Tool
    {
        /// <summary>
        /// 为临时表创建聚集索引
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string table, string column)
        {
            // The caller's builder is cleared and left holding the index statement.
            sb.Clear();
            // Example: table "#T1a2b", column "Po_No" gives "CREATE CLUSTERED INDEX [IX_T1a2b] ON
            // [#T1a2b]([Po_No])"; the "#" is trimmed only from the index name.
            sb.AppendLine("CREATE CLUSTERED INDEX [IX_" + table.TrimStart('#') + "] ON [" + table + "]([" + column + "])");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                // No transaction is set, so the command runs on conn outside any transaction.
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 尺码个数（系统选项 SizeCount）
        /// </summary>
        public static int GetSizeCount()
        {
            // A missing or non-numeric option yields 0.
            return Generic.GetOptions("SizeCount").ConvertToInt();
        }
    }
}
