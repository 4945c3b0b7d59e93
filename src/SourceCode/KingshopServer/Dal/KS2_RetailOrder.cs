/*
 * Creates one retail order row from a warehouse receipt or return bill, inside the transaction the
 * caller already holds. The two public methods differ only in the statuses they pass. One passes
 * an operator status, which also fills checker, check time and finish time. The other passes none
 * and leaves those columns out. AutoBuild takes a new bill number, then runs a single INSERT …
 * SELECT that joins the receipt to its notice and JIT PO; on failure it logs the SQL and rethrows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Fgs.DAL;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 零售订单
    /// </summary>
    public class KS2_RetailOrder
    {
        #region 仓库收退货单过账后自动生成零售单
        /// <summary>
        /// 生成“已复核、已审批、已完成”的零售单，完成时间=复核日期
        /// </summary>
        public void AutoBuildCheckAndDealereturn(Database db, DbConnection conn, DbTransaction tran, string pureceiptID, string userNo, bool isJIT)
        {
            // Passing an operator status makes AutoBuild record userNo as checker and the current
            // time as both check time and finish time.
            AutoBuild(db, conn, tran, pureceiptID, userNo, isJIT, "已完成", "已审批", "AutoBuildCheckAndDealereturn");
        }

        /// <summary>
        /// 生成“已收货”的零售单
        /// </summary>
        public void AutoBuildDealereturn(Database db, DbConnection conn, DbTransaction tran, string pureceiptID, string userNo, bool isJIT)
        {
            // A null operator status drops the Checker, CheckTime and FinishTime columns from the
            // insert.
            AutoBuild(db, conn, tran, pureceiptID, userNo, isJIT, "已收货", null, "AutoBuildDealereturn");
        }

        /// <summary>
        /// 按仓库收退货单生成零售单（在调用方的事务中）；有审批状态时即已复核
        /// </summary>
        private void AutoBuild(Database db, DbConnection conn, DbTransaction tran, string pureceiptID, string userNo, bool isJIT, string orderStatus, string operatorStatus, string method)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // isCheck decides both the column list and the value list, so the three extra
                // columns and three extra values must stay paired.
                bool isCheck = operatorStatus != null;
                string retailOrderID = Generic.GetNewBillNo("R", "KS2_RetailOrder", "RetailOrderID", "");
                sb.AppendLine("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, VipPoOrderID, Warehouse_No, Customer_id, PuReceiptID, IsJIT, OrderStatusID, OperatorStatusID" + (isCheck ? ", Checker, CheckTime, FinishTime" : "") + ")");
                // TOP 1 inserts at most one row even when the joins match several. If no PuReceipt
                // row matches, nothing is inserted and no error is raised.
                sb.AppendLine("SELECT TOP 1 @RetailOrderID, E.KSCustomer_ID, B.VipPoOrderID, A.Warehouse_No, A.Customer_ID, A.PuReceiptID, @IsJIT");
                sb.AppendLine("     , (SELECT ID FROM KS2_OrderStatus WHERE Status = @OrderStatus), (SELECT ID FROM KS2_OperatorStatus WHERE Status = @OperatorStatus)" + (isCheck ? ", @Checker, GETDATE(), GETDATE()" : ""));
                sb.AppendLine("  FROM PuReceipt A");
                // LEFT JOINs keep the receipt when it has no notice or PO; VipPoOrderID and
                // KSCustomer_ID are then NULL.
                sb.AppendLine("  LEFT JOIN Renotice B ON A.RenoticeID = B.RenoticeID");
                sb.AppendLine("  LEFT JOIN KS2_JitPoOrder E ON B.VipPoOrderID = E.Po_No");
                sb.AppendLine(" WHERE A.PuReceiptID = @PuReceiptID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    // Running on the caller's connection and transaction lets the insert commit or
                    // roll back together with the caller's other work.
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "IsJIT", DbType.Boolean, isJIT);
                    db.AddInParameter(cmd, "OrderStatus", DbType.AnsiString, orderStatus);
                    db.AddInParameter(cmd, "OperatorStatus", DbType.AnsiString, operatorStatus);
                    db.AddInParameter(cmd, "Checker", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "PuReceiptID", DbType.AnsiString, pureceiptID);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // The log source carries the calling method's name and the SQL text before the
                // exception is passed on.
                Log.Instance.SaveLog("KS2_RetailOrder(" + method + ")", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
