/*
 * Marks a PuReceipt bill as posted, with poster and time, inside the caller's connection and
 * transaction. On failure it logs the SQL and rethrows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 仓库收退货单
    /// </summary>
    public static class WareReceiveReturn
    {
        /// <summary>
        /// 过账（在调用方的事务中）
        /// </summary>
        public static void Post(string billId, string userNo, Database db, DbConnection conn, DbTransaction tran)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // If no bill matches billId, no row changes and no error is raised.
                sb.AppendLine("UPDATE PuReceipt SET Posted = 1, Poster = @Poster, Post_Time = GETDATE()");
                sb.AppendLine(" WHERE PuReceiptID = @PuReceiptID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    // The caller's transaction decides whether the posting commits or rolls back
                    // with its other statements.
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "Poster", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "PuReceiptID", DbType.AnsiString, billId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Logs the exception with the UPDATE text, then passes it on.
                Log.Instance.SaveLog("WareReceiveReturn(Post)", ex, sb.ToString());
                throw ex;
            }
        }
    }
}
