/*
 * Reads system options by key from the Options table and issues new bill numbers. GetNewBillNo
 * keeps one serial per table and number prefix in BillNoSerial. It seeds that serial once from the
 * numbers already in the target table, then raises and reads it in one transaction that is
 * committed before the number is returned. Both methods log the SQL text with the exception before
 * rethrowing.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 通用：系统选项、单号
    /// </summary>
    public static class Generic
    {
        /// <summary>
        /// 系统选项的值，无则为 null
        /// </summary>
        public static string GetOptions(string key)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    sb.AppendLine("SELECT [Data] FROM Options WHERE [Key]=@Key");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "Key", DbType.AnsiString, key);
                        // The cast gives null when no row matches or the stored value is not a
                        // string.
                        return db.ExecuteScalar(cmd) as string;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Generic(GetOptions)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 单据明细流水号的宽度
        /// </summary>
        public static int GetBillGoodsIDWidth()
        {
            return GetOptions("BillGoodsIDWidth").ConvertToInt();
        }

        /// <summary>
        /// 新单号：前缀 + extra + yyMMdd + 3位流水。流水按表、前缀、日期计数，首次从表中已有的最大单号起，
        /// 在自己的连接上提交，同一未提交事务中生成的单号也不会重复
        /// </summary>
        public static string GetNewBillNo(string prefix, string tableName, string keyColumn, string extra)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            // The prefix carries today's local date, so each day and each extra value starts its
            // own serial.
            string noPrefix = prefix + extra + DateTime.Now.ToString("yyMMdd");
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // Opened here because the command runs through cmd.ExecuteScalar directly with
                    // a transaction, which needs an open connection.
                    conn.Open();
                    DbTransaction tran = conn.BeginTransaction();
                    sb.AppendLine("INSERT INTO BillNoSerial (TableName, NoPrefix, Serial)");
                    // Inserts only when BillNoSerial has no row for this table and prefix. The
                    // seed is the largest last-three-digit number among the table's keys that
                    // start with the prefix, or 0 if there are none.
                    sb.AppendLine("SELECT @TableName, @NoPrefix, (SELECT ISNULL(MAX(CAST(RIGHT(" + keyColumn + ", 3) AS INT)), 0) FROM " + tableName + " WHERE " + keyColumn + " LIKE @NoPrefix + '%')");
                    sb.AppendLine("  FROM (SELECT 1 AS n WHERE NOT EXISTS (SELECT 1 FROM BillNoSerial WHERE TableName = @TableName AND NoPrefix = @NoPrefix)) A;");
                    // For example, if the largest existing key ends in 007, the row is seeded with
                    // 7, raised to 8 here, and the number ends in 008. Later calls raise the
                    // stored serial without reading the table again.
                    sb.AppendLine("UPDATE BillNoSerial SET Serial = Serial + 1 WHERE TableName = @TableName AND NoPrefix = @NoPrefix;");
                    sb.AppendLine("SELECT Serial FROM BillNoSerial WHERE TableName = @TableName AND NoPrefix = @NoPrefix");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                        db.AddInParameter(cmd, "NoPrefix", DbType.AnsiString, noPrefix);
                        // The UPDATE holds the serial row until Commit, so a concurrent caller
                        // with the same table and prefix waits and then reads the next value. If
                        // anything throws first, nothing is committed.
                        int serial = cmd.ExecuteScalar().ConvertToInt();
                        tran.Commit();
                        return noPrefix + serial.ToString("000");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Generic(GetNewBillNo)", ex, sb.ToString());
                throw ex;
            }
        }
    }
}
