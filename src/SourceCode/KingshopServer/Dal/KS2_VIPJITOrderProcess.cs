/*
 * Serves the database side of JIT purchase orders, return notices, pick orders, upload status and
 * JITX warehouse-change requests, using Enterprise Library's Database object against SQL Server.
 * Search features work in two stages: a private GetFind* method writes the matching keys into a
 * new temp table on an open connection, and a public count or page method reads from that table.
 * The page methods then pass the chosen keys to a detail query. Save methods load the caller's
 * DataTables into temp tables and run set-based UPDATE, INSERT or DELETE statements, inside one
 * transaction where several writes must succeed together. Most public methods log the failing SQL
 * text and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using Torvoza.Fgs.DAL;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.DataTableEx;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// The class has no fields. Each public call creates its own Database and its own connection,
    /// so calls share no state. Temp table names are only passed between steps that run on the one
    /// connection opened inside that call.
    /// </summary>
    public class KS2_VIPJITOrderProcess
    {
        
        #region 返利订单
        /// <summary>
        /// 查询总数
        /// </summary>
        /// <param name="dsFilter"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public ResultObject FindCount(DataSet dsFilter, string userNo)
        {
            // Counts the rows of the key table that GetFindTemp builds. That table holds DISTINCT
            // Po_No values, so the count is the number of matching purchase orders, which is the
            // total that FindByPageIndex pages over. If GetFindTemp fails, sb is still empty here,
            // so only GetFindTemp's own log entry holds the failing SQL.
            StringBuilder sb = new StringBuilder();
            ResultObject result = new ResultObject();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // The connection must be open before GetFindTemp runs, because the temp table
                    // and the COUNT query below both use this same connection.
                    conn.Open();
                    string tempTable = GetFindTemp(dsFilter, db, conn, userNo);

                    sb.Clear();
                    sb.AppendLine("SELECT COUNT(1)");
                    sb.AppendLine(" FROM [" + tempTable + "] A");
                    sb.AppendLine(" WHERE 1=1");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // ExecuteScalar returns the count boxed as an object, and Result stores it
                        // that way. The caller has to convert it.
                        result.Result = dbCommand.ExecuteScalar();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindCount)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 退货通知单查询总数
        /// </summary>
        /// <param name="dsFilter"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public ResultObject FindCountForReturnInfo(DataSet dsFilter, string userNo)
        {
            // Returns the number of distinct ReturnSn values that pass the return-notice filters.
            // GetFindTempForReturnInfo is called with isPage left false, so no RowNumber column is
            // built just for a count. FindByPageIndexForReturnInfo pages over the same set of
            // keys.
            ResultObject Res = new ResultObject();
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tempTable = GetFindTempForReturnInfo(dsFilter, db, conn, userNo);

                    sb.Length = 0;
                    sb.AppendLine("SELECT COUNT(1)");
                    sb.AppendLine("  FROM [" + tempTable + "] A");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // Here the count runs through db.ExecuteScalar with the command already
                        // bound to the open connection. FindCount calls the command directly; both
                        // read a single scalar.
                        Res.Result = db.ExecuteScalar(cmd);
                    }
                }

                return Res;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindCountForReturnInfo)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 生成临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="isPage"></param>
        /// <returns></returns>
        private string GetFindTemp(DataSet dsFilter, Database db, DbConnection conn, string userNo, bool isPage = false)
        {
            // Builds a temp table of DISTINCT Po_No values from KS2_JITPoOrder that pass the
            // caller's filters, and returns its name. When isPage is true it also adds a 1-based
            // RowNumber ordered by Po_No, which the paging query filters on. The userNo argument
            // is not read in this method.
            StringBuilder sb = new StringBuilder();
            try
            {
                string tempMainTable = DatabaseService.NewTempTableName();
                // FindHelper ties each filter key in dsFilter to a column of alias A. The SQL
                // fragment from GetConditionSQL and the values in cf.Parameters come from the same
                // helper, so both must be applied to the same command.
                FindHelper cf = new FindHelper(dsFilter);
                cf.AddCondition("PoOrderID", "A.Po_No", DbType.AnsiString);
                cf.AddCondition("Supply_No", "A.Vendor_ID", DbType.AnsiString);
                cf.AddCondition("Supply_Na", "A.Vendor_Name", DbType.AnsiString);
                cf.AddCondition("Cooperation_no", "A.Cooperation_No", DbType.AnsiString);
                cf.AddCondition("Schedule_No", "A.Schedule_Id", DbType.AnsiString);
                cf.AddCondition("Schedule_Na", "A.schedule_name", DbType.AnsiString);
                // The CreateDate pair bounds one column, Po_Start_Time, from both sides. The
                // ShopDate pair bounds two different columns: Begin tests Sell_St_Time >= and End
                // tests Sell_Et_Time <=. So with a range of the 1st to the 10th, a sale from the
                // 3rd to the 8th passes, but a sale from the 3rd to the 12th fails on its end
                // time.
                cf.AddCondition("CreateDateBegin", "A.Po_Start_Time", DbType.DateTime, ">=");
                cf.AddCondition("CreateDateEnd", "A.Po_Start_Time", DbType.DateTime, "<=");
                cf.AddCondition("ShopDateBegin", "A.Sell_St_Time", DbType.DateTime, ">=");
                cf.AddCondition("ShopDateEnd", "A.Sell_Et_Time", DbType.DateTime, "<=");

                string warehouseTable = string.Empty;
                // The warehouse filter applies only when the caller sends a table named WareHouse.
                // That table needs a Warehouse_No column, because the EXISTS below matches on it.
                // Unlike the customer table in GetFindTempForReturnInfo, no row-count check is
                // made here before the table is converted.
                if (dsFilter.Tables.Contains("WareHouse"))
                {
                    warehouseTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFilter.Tables["WareHouse"]);
                }

                sb.Clear();
                sb.AppendLine("SELECT DISTINCT A.Po_No");
                if (isPage)
                {
                    // ROW_NUMBER starts at 1 and follows Po_No order. FindByPageIndex selects rows
                    // with RowNumber > begin and <= end, so this column must exist whenever paging
                    // is used.
                    sb.AppendLine(" ,ROW_NUMBER() OVER (ORDER BY A.Po_No) AS RowNumber");
                }
                sb.AppendLine(" INTO [" + tempMainTable + "]");
                sb.AppendLine(" FROM KS2_JITPoOrder A");
                // Starting with WHERE 1=1 lets every optional fragment after it begin with AND,
                // whichever filters are present.
                sb.AppendLine(" Where 1=1");
                if (!string.IsNullOrEmpty(warehouseTable))
                {
                    sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTable + "] CA where CA.Warehouse_No=A.WareHouse)");
                }
                sb.AppendLine(cf.GetConditionSQL());
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    // Each helper parameter is bound by name, so the @ names inside the fragment
                    // from GetConditionSQL line up with these values.
                    foreach (FindParameter fp in cf.Parameters)
                        db.AddInParameter(dbCommand, fp.Name, fp.DbType, fp.Value);
                    dbCommand.ExecuteNonQuery();
                }
                return tempMainTable;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetFindTemp)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 退货通知执行SQL临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="isPage"></param>
        /// <returns></returns>
        private string GetFindTempForReturnInfo(DataSet dsFilter, Database db, DbConnection conn, string userNo, bool isPage = false)
        {
            // Builds the return-notice key table in up to four steps. It filters the notice
            // tables, optionally keeps only finished or unfinished notices, rebuilds the result
            // with an optional RowNumber, then adds a clustered index. tempTableName always holds
            // the newest table, and its final value is returned.
            StringBuilder sbSql = new StringBuilder();
            try
            {
                string tempTableName = string.Empty;
                FindHelper cf = new FindHelper(dsFilter);

                string FinishStatus = string.Empty;
                string KSCustomer_ID_tmpTable = string.Empty;
                // These conditions use aliases A to D, which exist together only in the step 1
                // query. So the one helper serves only that statement.
                cf.AddCondition("ReturnSn", "A.ReturnSn", DbType.AnsiString);
                cf.AddCondition("RenoticeID", "C.RenoticeID", DbType.AnsiString);
                cf.AddCondition("VipPoOrderID", "B.VipPoOrderID", DbType.AnsiString);
                cf.AddCondition("PuReceiptID", "D.PuReceiptID", DbType.AnsiString);
                cf.AddCondition("WareHouseCode", "A.WareHouseCode", DbType.AnsiString);

                cf.AddCondition("beginEsti_Date", "C.Esti_Date", DbType.DateTime, ">=");
                cf.AddCondition("endEsti_Date", "C.Esti_Date", DbType.DateTime, "<=");
                cf.AddCondition("beginReceipt_Date", "D.Receipt_Date", DbType.DateTime, ">=");
                cf.AddCondition("endReceipt_Date", "D.Receipt_Date", DbType.DateTime, "<=");

                // The finish filter comes from the row whose ID is 'Status' in the first filter
                // table, read from its Data column. If there is no such row, FinishStatus stays
                // empty and step 2 is skipped.
                DataRow drStatus = dsFilter.Tables[0].FirstRow("ID='Status'");
                if (drStatus != null)
                {
                    FinishStatus = drStatus["Data"].ToString();
                }
                // The customer filter applies only when the table exists and has at least one row.
                // An empty table means no customer restriction, not "match nothing".
                if (dsFilter.Tables.Contains("dtKSCustomer_ID"))
                {
                    if (dsFilter.Tables["dtKSCustomer_ID"].Rows.Count > 0)
                    {
                        KSCustomer_ID_tmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFilter.Tables["dtKSCustomer_ID"]);
                    }
                }

                #region Step 1: 筛选主表
                string strTable1 = DatabaseService.NewTempTableName();
                #region SQL
                sbSql.Length = 0;
                // DISTINCT is needed because the LEFT JOINs repeat a notice once per goods line,
                // renotice and receipt. A filter on a C or D column keeps only notices that have a
                // matching joined row.
                sbSql.AppendLine("SELECT DISTINCT A.ReturnSn");
                sbSql.AppendLine("INTO [" + strTable1 + "]");
                sbSql.AppendLine("FROM KS2_JItReturnInfo A");
                sbSql.AppendLine("LEFT JOIN KS2_JItReturnInfoGoods B ON A.ReturnSn=B.ReturnSn");
                sbSql.AppendLine("LEFT JOIN Renotice C ON B.RenoticeID=C.RenoticeID");
                sbSql.AppendLine("LEFT JOIN PuReceipt D ON C.RenoticeID=D.RenoticeID");
                sbSql.AppendLine("LEFT JOIN KS2_Customer ksc ON ksc.KSCustomer_ID=a.KSCustomer_ID");
                // ISNULL(ksc.Status,0) <> 1 drops notices whose customer row has Status 1. A
                // notice with no customer row is kept, because its null Status becomes 0.
                sbSql.AppendLine("WHERE 1=1 and ISNULL(ksc.Status,0) <> 1 ");
                sbSql.AppendLine(cf.GetConditionSQL());
                if (!string.IsNullOrEmpty(KSCustomer_ID_tmpTable))
                {
                    sbSql.AppendLine("AND EXISTS(SELECT 1 FROM [" + KSCustomer_ID_tmpTable + "] CA WHERE A.KSCustomer_ID = CA.KSCustomer_ID)");
                }
                #endregion
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;

                    foreach (FindParameter fp in cf.Parameters)
                    {
                        db.AddInParameter(cmd, fp.Name, fp.DbType, fp.Value);
                    }

                    cmd.ExecuteNonQuery();
                }
                tempTableName = strTable1;
                #endregion

                #region 储存已完成/未完成的单
                // Step 2 runs only for a non-empty Status. It copies the step 1 keys into
                // strTable2 with an added finish condition.
                if (!string.IsNullOrEmpty(FinishStatus))
                {
                    string strTable2 = DatabaseService.NewTempTableName();
                    #region SQL
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.ReturnSn");
                    sbSql.AppendLine("INTO [" + strTable2 + "]");
                    sbSql.AppendLine("FROM [" + tempTableName + "] A");
                    sbSql.AppendLine("WHERE 1=1");
                    // In both branches, the LEFT JOIN puts D.Posted=1 in its ON clause, so a goods
                    // line whose receipt is missing or unposted shows D.PuReceiptID as null. "1"
                    // keeps notices with no such line; "0" keeps notices with at least one. For
                    // example, a notice with line L1 posted and L2 unposted appears only under
                    // "0". A notice with no goods lines passes "1", because NOT EXISTS finds
                    // nothing.
                    if (FinishStatus == "1")//已完成
                    {
                        sbSql.AppendLine("AND NOT EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods B LEFT JOIN Renotice C ON B.RenoticeID=C.RenoticeID");
                        sbSql.AppendLine("LEFT JOIN PuReceipt D ON C.RenoticeID=D.RenoticeID AND D.Posted=1 WHERE B.ReturnSn=A.ReturnSn AND D.PuReceiptID IS NULL)");
                    }
                    else if (FinishStatus == "0")//未完成
                    {
                        sbSql.AppendLine("AND EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods B LEFT JOIN Renotice C ON B.RenoticeID=C.RenoticeID");
                        sbSql.AppendLine("LEFT JOIN PuReceipt D ON C.RenoticeID=D.RenoticeID AND D.Posted=1 WHERE B.ReturnSn=A.ReturnSn AND D.PuReceiptID IS NULL)");
                    }

                    #endregion
                    // For any Status value other than "1" or "0", no clause is added, and
                    // strTable2 is a plain copy of the step 1 keys.
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                    tempTableName = strTable2;
                }
                #endregion

                #region Step 3: 创建 RowNumber 列
                // This step runs whether or not paging is asked for, so the returned table is
                // always a fresh DISTINCT set. RowNumber is added only when isPage is true,
                // ordered by ReturnSn.
                string tempMainTable = DatabaseService.NewTempTableName();

                #region SQL
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT DISTINCT A.ReturnSn");
                if (isPage)
                {
                    sbSql.AppendLine("     , ROW_NUMBER() OVER (ORDER BY A.ReturnSn) AS RowNumber");
                }
                sbSql.AppendLine("  INTO [" + tempMainTable + "]");
                sbSql.AppendLine("  FROM [" + tempTableName + "] A ");
                #endregion

                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

                tempTableName = tempMainTable;
                #endregion

                #region Step 4: 创建索引
                // The clustered index on ReturnSn supports the later joins and EXISTS lookups from
                // the page and detail queries on this table.
                Tool.CreateClusteredIndex(db, conn, sbSql, tempTableName, "ReturnSn");
                #endregion

                return tempTableName;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetFindTempForReturnInfo)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 分页显示
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public ResultDataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize, string userNo)
        {
            // Returns one page of purchase-order rows, or every matching row when pageIndex is 0
            // or less. GetFindTemp is always called with isPage true, so RowNumber exists even
            // when no page filter uses it.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            ResultDataSet result = new ResultDataSet();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tempTable = GetFindTemp(dsFindCondition, db, conn, userNo, true);

                    if (pageIndex > 0)
                    {
                        //分页取数，分页条件先取单号
                        string tempPoNo = DatabaseService.NewTempTableName();
                        sb.Clear();
                        sb.AppendLine("SELECT distinct A.Po_No");
                        sb.AppendLine(" INTO [" + tempPoNo + "] ");
                        sb.AppendLine(" FROM [" + tempTable + "] A");
                        sb.AppendLine(" Where 1=1");
                        sb.AppendLine("   AND A.RowNumber > @PageBegin");
                        sb.AppendLine("   AND A.RowNumber <= @PageEnd");
                        using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCommand.Connection = conn;
                            // For a page, rows with numbers above pageSize*(pageIndex-1) up to
                            // pageSize*pageIndex are kept. With pageIndex 3 and pageSize 20,
                            // PageBegin is 40 and PageEnd is 60, so rows 41 to 60 are returned.
                            db.AddInParameter(dbCommand, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                            db.AddInParameter(dbCommand, "PageEnd", DbType.Int32, pageSize * pageIndex);
                            dbCommand.ExecuteNonQuery();
                        }

                        // From here on, tempTable names the page's smaller key table. FindPoNo
                        // reads whichever table it is given.
                        tempTable = tempPoNo;
                        Tool.CreateClusteredIndex(db, conn, sb, tempTable, "Po_No");
                    }

                    DataSet resultData = new DataSet();
                    // FindPoNo clears and refills the shared sb. If it throws, both its own catch
                    // and this method's catch log its SQL.
                    resultData.Tables.Add(FindPoNo(db, conn, sb, tempTable));
                    result.Result = resultData;
                    return result;
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindByPageIndex)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 退货通知单分页显示
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public ResultDataSet FindByPageIndexForReturnInfo(DataSet dsFindCondition, int pageIndex, int pageSize, string userNo)
        {
            // Returns the notice header, goods and receipt tables for one page, or for every match
            // when pageIndex is 0 or less. pageIndex > 0 is passed as isPage, so RowNumber is
            // built only when a page is actually cut.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tempTable = GetFindTempForReturnInfo(dsFindCondition,
                                                                  db,
                                                                  conn,
                                                                  userNo,
                                                                  pageIndex > 0);

                    if (pageIndex > 0)
                    {
                        #region 筛选分页数据
                        string tempClsTable = DatabaseService.NewTempTableName();
                        sb.Length = 0;
                        sb.AppendLine("SELECT A.ReturnSn");
                        sb.AppendLine("  INTO [" + tempClsTable + "]");
                        sb.AppendLine("  FROM [" + tempTable + "] A");
                        sb.AppendLine(" WHERE A.RowNumber > @PageBegin");
                        sb.AppendLine("   AND A.RowNumber <= @PageEnd");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                            db.AddInParameter(cmd, "PageEnd", DbType.Int32, pageSize * pageIndex);
                            cmd.ExecuteNonQuery();
                        }
                        // 换表
                        tempTable = tempClsTable;
                        Tool.CreateClusteredIndex(db, conn, sb, tempTable, "ReturnSn");
                        #endregion
                    }

                    // All three tables are read for the same set of ReturnSn keys, so a caller can
                    // relate them by ReturnSn. They are named KS2_JItReturnInfo,
                    // KS2_JItReturnInfoGoods and ReturnInfo, in that order.
                    result.Result = new DataSet();

                    result.Result.Tables.Add(GetJITReturnInfo(db, conn, tempTable));
                    result.Result.Tables.Add(GetJItReturnInfoGoods(db, conn, tempTable)); 
                    result.Result.Tables.Add(GetPuReceiptInfo(db, conn, tempTable));
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindByPageIndexForReturnInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Reads the full purchase-order rows whose Po_No is in tbPoNo. The caller's sb is reused,
        /// so after a call it holds this query text.
        /// </summary>
        private DataTable FindPoNo(Database db, DbConnection conn, StringBuilder sb, string tbPoNo)
        {
            try
            {
                sb.Clear();
                sb.AppendLine("SELECT Distinct");
                sb.AppendLine(" A.Po_No");
                sb.AppendLine(",A.Co_Mode");
                sb.AppendLine(",A.Brand_Name");
                sb.AppendLine(",A.Vendor_ID");
                sb.AppendLine(",A.Vendor_Name");
                sb.AppendLine(",A.Schedule_Id");
                sb.AppendLine(",A.schedule_name");
                // SellTime joins the two selling times as style-20 text (yyyy-mm-dd hh:mi:ss)
                // around a "~". A missing time becomes an empty string, so an order with only a
                // start time shows "<start>~".
                sb.AppendLine(",ISNULL(CONVERT(VARCHAR(32),A.Sell_St_Time,20),'')+'~'+ISNULL(CONVERT(VARCHAR(32),A.Sell_Et_Time,20),'') AS SellTime");
                sb.AppendLine(",A.[Stock]");
                sb.AppendLine(",A.Sales_Volume");
                sb.AppendLine(",A.Not_Pick");
                sb.AppendLine(",A.WareHouse");
                // IsFinshPick is 1 when Not_Pick is null or 0, and 0 otherwise. It is cast to BIT,
                // so the result column is boolean.
                sb.AppendLine(",CAST( CASE WHEN ISNULL(A.Not_Pick,0)=0 THEN 1 ELSE 0 END AS BIT) AS IsFinshPick");
                sb.AppendLine(",A.KSCustomer_ID");
                sb.AppendLine(" FROM KS2_JITPoOrder A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tbPoNo + "] CA WHERE CA.Po_No=A.Po_No)");
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    // Copy makes a separate DataTable with the same rows and schema, which is
                    // returned in place of the DataSet's own table.
                    return db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindPoNo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Builds one header row per ReturnSn in tbReturnSn, with totals taken from its goods
        /// lines. There is no catch here, so an error goes to the caller's catch, which logs the
        /// caller's sb and not this SQL.
        /// </summary>
        private DataTable GetJITReturnInfo(Database db, DbConnection conn, string tbReturnSn)
        {
            StringBuilder sb = new StringBuilder();

            sb.Length = 0;
            // MIN over the two status texts picks one label for each notice, following the
            // collation's sort order of those texts. A line counts as unfinished when its receipt
            // is missing or its Posted flag is 0 or null.
            sb.AppendLine("SELECT A.KSCustomer_ID,E.SellerNo,A.VendorID,A.ReturnSn,MIN(CASE WHEN D.PuReceiptID IS NULL OR isnull(D.Posted,0)=0 THEN '未完成' ELSE  '已完成' END) FinishStatus");
            // The correlated subquery groups the notice's goods lines by VipPoOrderID and joins
            // the values with commas. STUFF then removes the leading comma. Lines with P1, P1 and
            // P2 give a two-value list of P1 and P2; the order is not fixed by the query.
            sb.AppendLine(",VipPoOrderID = stuff((SELECT ',' + VipPoOrderID FROM  KS2_JItReturnInfoGoods WHERE ReturnSn= A.ReturnSn GROUP BY VipPoOrderID FOR XML PATH('')),1,1,''),A.WareHouseCode,A.ReturnType");
            // PayType 0 and 1 become fixed text labels. Any other value is shown as its number
            // cast to text.
            sb.AppendLine(",CASE WHEN A.PayType=0 THEN '货到付款' WHEN A.PayType=1 THEN '现付月结' ELSE CAST(A.PayType AS VARCHAR(20)) END PayType,A.Consignee,A.Country,A.State,A.City,A.Region,A.Town,A.Address,A.PostCode");
            sb.AppendLine(",A.Telephone,A.Mobile,A.ToEmail,A.CcEmail,CAST(ISNULL(A.SelfReference,0) AS Bit) SelfReference,A.OutTime,A.TotalCases");
            // TotalQuantity adds up the line quantities, and TotalUnitPrice adds up Quantity ×
            // UnitPrice for each line, over every row the joins produce for the notice.
            sb.AppendLine(",A.TotalSkus,SUM(B.Quantity) TotalQuantity,SUM(B.Quantity*B.UnitPrice) TotalUnitPrice");
            sb.AppendLine("FROM KS2_JItReturnInfo A");
            sb.AppendLine("INNER JOIN [" + tbReturnSn + "] Re ON Re.ReturnSn=A.ReturnSn");
            sb.AppendLine("LEFT JOIN KS2_JItReturnInfoGoods B ON A.ReturnSn=B.ReturnSn");
            sb.AppendLine("LEFT JOIN Renotice C ON B.RenoticeID=C.RenoticeID");
            sb.AppendLine("LEFT JOIN PuReceipt D ON C.RenoticeID=D.RenoticeID");
            sb.AppendLine("LEFT JOIN KS2_Customer E ON A.KSCustomer_ID=E.KSCustomer_ID");
            // Every non-aggregated column in the select list must appear in this GROUP BY. Add
            // both together when changing the columns.
            sb.AppendLine("GROUP BY A.KSCustomer_ID,E.SellerNo,A.VendorID,A.ReturnSn");
            sb.AppendLine(",A.WareHouseCode,A.ReturnType");
            sb.AppendLine(",A.PayType,A.Consignee,A.Country,A.State,A.City,A.Region,A.Town,A.Address,A.PostCode");
            sb.AppendLine(",A.Telephone,A.Mobile,A.ToEmail,A.CcEmail,A.SelfReference,A.OutTime,A.TotalCases,A.TotalSkus");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;

                DataTable dtResult = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtResult.TableName = "KS2_JItReturnInfo";
                return dtResult;
            }
        }

        /// <summary>
        /// Returns every goods line for the keyed notices. UnitPrice comes from the Goods table,
        /// while SettlePrice is the line's own price. With quantity 3, a goods price of 100 and a
        /// line price of 80, UnitAmount is 300 and SettleAmount is 240.
        /// </summary>
        private DataTable GetJItReturnInfoGoods(Database db, DbConnection conn, string tbReturnSn)
        {
            StringBuilder sb = new StringBuilder();

            sb.Length = 0;
            sb.AppendLine("SELECT A.WebGoodsName,A.BarCode,A.Grade,A.Goods_no,B.Goods_name,A.ColorID,C.color");
            sb.AppendLine(",A.Long,A.Size,A.Quantity,B.UnitPrice,A.UnitPrice SettlePrice,(A.Quantity * B.UnitPrice) UnitAmount,(A.Quantity * A.UnitPrice) SettleAmount");
            sb.AppendLine(",A.NotTaxPrice,A.BoxNo,A.VipPoOrderID,A.ReturnSn");
            sb.AppendLine("FROM KS2_JItReturnInfoGoods A");
            sb.AppendLine("INNER JOIN [" + tbReturnSn + "] Re ON Re.ReturnSn=A.ReturnSn");
            sb.AppendLine("LEFT JOIN Goods B ON A.Goods_no=B.Goods_no");
            sb.AppendLine("LEFT JOIN DictColor C ON A.ColorID=C.ColorID");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;

                DataTable dtResult = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtResult.TableName = "KS2_JItReturnInfoGoods";
                return dtResult;
            }
        }

        /// <summary>
        /// Lists the renotice and receipt data behind each keyed notice's goods lines, with
        /// warehouse name and the purchase order's customer and cooperation number. Lines without a
        /// renotice or receipt keep nulls in those columns.
        /// </summary>
        private DataTable GetPuReceiptInfo(Database db, DbConnection conn, string tbReturnSn)
        {
            StringBuilder sb = new StringBuilder();

            sb.Length = 0;
            sb.AppendLine("SELECT B.RenoticeID,B.Esti_Date,B.Warehouse_No,D.Warehouse_Na");
            sb.AppendLine(",C.PuReceiptID,C.Receipt_Date,B.VipPoOrderID,A.ReturnSn, E.KSCustomer_ID, E.Cooperation_No");
            sb.AppendLine("FROM KS2_JItReturnInfoGoods A");
            sb.AppendLine("INNER JOIN [" + tbReturnSn + "] Re ON Re.ReturnSn=A.ReturnSn");
            sb.AppendLine(" LEFT JOIN Renotice B ON A.RenoticeID=B.RenoticeID");
            sb.AppendLine(" LEFT JOIN PuReceipt C ON B.RenoticeID=C.RenoticeID");
            sb.AppendLine(" LEFT JOIN Warehouse D ON B.Warehouse_No=D.Warehouse_No");
            sb.AppendLine(" LEFT JOIN KS2_JitPoOrder E ON B.VipPoOrderID=E.Po_No");
            // Every selected column is grouped, so the GROUP BY acts as DISTINCT and collapses the
            // repeats that come from many goods lines sharing one renotice.
            sb.AppendLine(" GROUP BY B.RenoticeID,B.Esti_Date,B.Warehouse_No,D.Warehouse_Na,C.PuReceiptID,C.Receipt_Date,B.VipPoOrderID,A.ReturnSn, E.KSCustomer_ID, E.Cooperation_No");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;

                DataTable dtResult = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtResult.TableName = "ReturnInfo";
                return dtResult;
            }
        }

        /// <summary>
        /// Excel导入结构
        /// </summary>
        /// <returns></returns>
        public DataSet GetPOTableStruc()
        {
            // Returns empty tables that describe the import shape: one for KS2_JitPoOrder and one
            // for KS2_JITUnPickInfo. A caller can fill them and hand them to SavePoOrder.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DataSet result = new DataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    sb.Clear();
                    // TOP 0 returns no rows but still yields the column list and types. That is
                    // all this query is used for.
                    sb.AppendLine(" SELECT TOP 0 ");
                    sb.AppendLine("  A.Po_No          ");
                    sb.AppendLine(" ,A.KSCustomer_ID");
                    sb.AppendLine(" ,A.Co_Mode       ");
                    sb.AppendLine(" ,A.Sell_St_Time  ");
                    sb.AppendLine(" ,A.Sell_Et_Time  ");
                    sb.AppendLine(" ,A.Stock         ");
                    sb.AppendLine(" ,A.Sales_Volume  ");
                    sb.AppendLine(" ,A.Not_Pick      ");
                    sb.AppendLine(" ,A.Trade_Mode    ");
                    sb.AppendLine(" ,A.Schedule_Id   ");
                    sb.AppendLine(" ,A.schedule_name ");
                    sb.AppendLine(" ,A.Vendor_ID     ");
                    sb.AppendLine(" ,A.Vendor_Name   ");
                    sb.AppendLine(" ,A.Brand_Name    ");
                    sb.AppendLine(" ,A.WareHouse     ");
                    sb.AppendLine(" ,A.Po_Start_Time ");
                    sb.AppendLine(" ,A.Cooperation_No");
                    sb.AppendLine(" ,A.inputTime     ");
                    sb.AppendLine(" FROM KS2_JitPoOrder A");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // Clone copies only the structure, so each returned table is empty but
                        // typed.
                        DataTable dtResult = db.ExecuteDataSet(cmd).Tables[0].Clone();
                        // SavePoOrder reads the tables by exactly these names, so renaming one
                        // breaks the import.
                        dtResult.TableName = "KS2_JitPoOrder";
                        result.Tables.Add(dtResult);
                    }

                    sb.Clear();
                    sb.AppendLine(" SELECT TOP 0 ");
                    sb.AppendLine(" A.Po_No");
                    sb.AppendLine(" ,A.Sub_Warehouse");
                    sb.AppendLine(" ,A.Supply_Num");
                    sb.AppendLine(" ,A.Pre_Num");
                    sb.AppendLine(" ,A.WareHouse_Not_Pick");
                    sb.AppendLine(" FROM KS2_JITUnPickInfo A");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        DataTable dtResult = db.ExecuteDataSet(cmd).Tables[0].Clone();
                        dtResult.TableName = "KS2_JITUnPickInfo";
                        result.Tables.Add(dtResult);
                    }

                    return result;
                }


            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetPOTableStruc)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="info"></param>
        public void SavePoOrder(DataSet info)
        {
            // Imports purchase orders and their unpicked-quantity lines in one transaction.
            // Existing orders are updated, new ones inserted, and all unpicked lines for each
            // imported Po_No are replaced. Nothing is committed unless every step reaches Commit.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Both temp tables are created under the transaction, so their loads are part
                    // of the same unit of work as the writes below.
                    DbTransaction tran = conn.BeginTransaction();

                    string tmpTableOrder = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, info.Tables["KS2_JitPoOrder"]);
                    string tmpTablePick = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, info.Tables["KS2_JITUnPickInfo"]);


                    #region 更新Order
                    // Update runs before insert. The insert adds only Po_Nos that are still
                    // missing, so freshly inserted rows are not touched by this UPDATE and do not
                    // get a LastUpdateTime.
                    sb.Clear();
                    sb.AppendLine(" UPDATE A");
                    sb.AppendLine(" SET");
                    sb.AppendLine(" A.KSCustomer_ID  =B.KSCustomer_ID");
                    sb.AppendLine(" ,A.Co_Mode       =B.Co_Mode");
                    sb.AppendLine(" ,A.Sell_St_Time  =B.Sell_St_Time");
                    sb.AppendLine(" ,A.Sell_Et_Time  =B.Sell_Et_Time");
                    sb.AppendLine(" ,A.Stock         =B.Stock");
                    sb.AppendLine(" ,A.Sales_Volume  =B.Sales_Volume");
                    sb.AppendLine(" ,A.Not_Pick      =B.Not_Pick");
                    sb.AppendLine(" ,A.Trade_Mode    =B.Trade_Mode");
                    sb.AppendLine(" ,A.Schedule_Id   =B.Schedule_Id");
                    sb.AppendLine(" ,A.schedule_name =B.schedule_name");
                    sb.AppendLine(" ,A.Vendor_ID     =B.Vendor_ID");
                    sb.AppendLine(" ,A.Vendor_Name   =B.Vendor_Name");
                    sb.AppendLine(" ,A.Brand_Name    =B.Brand_Name");
                    sb.AppendLine(" ,A.WareHouse     =B.WareHouse");
                    sb.AppendLine(" ,A.Po_Start_Time =B.Po_Start_Time");
                    sb.AppendLine(" ,A.Cooperation_No=B.Cooperation_No");
                    sb.AppendLine(" ,A.InputTime     =B.InputTime");
                    sb.AppendLine(" ,A.LastUpdateTime =GETDATE()");
                    sb.AppendLine(" FROM KS2_JitPoOrder A");
                    sb.AppendLine(" INNER JOIN [" + tmpTableOrder + "] B ON A.Po_No=B.Po_No");
                    sb.AppendLine(" WHERE 1=1");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = tran;
                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion

                    #region 新增Order
                    sb.Clear();
                    sb.AppendLine(" INSERT KS2_JitPoOrder(Po_No,KSCustomer_ID, Co_Mode, Sell_St_Time, Sell_Et_Time, Stock, Sales_Volume, Not_Pick, Trade_Mode, Schedule_Id, schedule_name, Vendor_ID, Vendor_Name, Brand_Name, WareHouse, Po_Start_Time, Cooperation_No, inputTime)");
                    sb.AppendLine(" SELECT A.Po_No,A.KSCustomer_ID, A.Co_Mode, A.Sell_St_Time, A.Sell_Et_Time, A.Stock, A.Sales_Volume, A.Not_Pick, A.Trade_Mode, A.Schedule_Id, A.schedule_name, A.Vendor_ID, A.Vendor_Name, A.Brand_Name, A.WareHouse, A.Po_Start_Time, A.Cooperation_No, A.inputTime");
                    sb.AppendLine(" FROM [" + tmpTableOrder + "] A");
                    sb.AppendLine(" WHERE 1=1");
                    // NOT EXISTS checks only the target table. Two import rows with the same new
                    // Po_No both pass this check in the same statement.
                    sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_JitPoOrder CA WHERE CA.Po_No=A.Po_No)");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = tran;
                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion

                    #region 处理未拣货JIT订单信息表
                    sb.Clear();
                    // Every stored unpicked line for an imported Po_No is deleted before the
                    // import's lines are inserted, so the import replaces those lines rather than
                    // merging. Po_Nos that appear only in the order table keep their old lines.
                    sb.AppendLine("DELETE KS2_JITUnPickInfo WHERE EXISTS(SELECT 1 FROM [" + tmpTablePick + "] CA WHERE KS2_JITUnPickInfo.Po_No=CA.Po_No)");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = tran;
                        dbCommand.ExecuteNonQuery();
                    }
                    sb.Clear();
                    sb.AppendLine(" INSERT KS2_JITUnPickInfo(Po_No, Sub_Warehouse, Supply_Num, WareHouse_Not_Pick,Pre_Num)");
                    sb.AppendLine(" SELECT A.Po_No, A.Sub_Warehouse, A.Supply_Num, A.WareHouse_Not_Pick,Pre_Num");
                    sb.AppendLine(" From [" + tmpTablePick + "] A");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = tran;
                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion
                    // Commit is the last step. An exception before it leaves the transaction
                    // uncommitted, and the catch logs the SQL of the statement that was running.
                    tran.Commit();
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(SavePoOrder)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取未拣货信息
        /// </summary>
        /// <param name="PoNo"></param>
        /// <returns></returns>
        public ResultDataTable FindUnPickInfo(string PoNo)
        {
            // Returns the unpicked quantities for one Po_No: first one total row labelled 'ALL',
            // then one row per sub-warehouse.
            ResultDataTable result = new ResultDataTable();
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sbSql.Clear();
                    // This aggregate has no GROUP BY, so it always returns exactly one row. For a
                    // Po_No with no lines, that row still appears, with null sums.
                    sbSql.AppendLine(" Select 'ALL' Sub_Warehouse, '全国' SendWareName");
                    sbSql.AppendLine(" ,Sum(A.WareHouse_Not_Pick) WareHouse_Not_Pick");
                    sbSql.AppendLine(" ,Sum(A.Supply_Num) Supply_Num");
                    sbSql.AppendLine(" ,Sum(A.Pre_Num) Pre_Num");
                    sbSql.AppendLine(" From KS2_JITUnPickInfo A");
                    sbSql.AppendLine(" Where 1=1");
                    sbSql.AppendLine(" And A.Po_No=@PoNo");
                    // UNION ALL keeps the total row and the detail rows together without removing
                    // duplicates. The LEFT JOIN gives a null warehouse name when the code has no
                    // match.
                    sbSql.AppendLine(" UNION ALL");
                    sbSql.AppendLine(" Select ");
                    sbSql.AppendLine(" A.Sub_Warehouse,B.SendWareName");
                    sbSql.AppendLine(" ,A.WareHouse_Not_Pick");
                    sbSql.AppendLine(" ,A.Supply_Num");
                    sbSql.AppendLine(" ,A.Pre_Num");
                    sbSql.AppendLine(" From KS2_JITUnPickInfo A");
                    sbSql.AppendLine(" Left JOin WPH_VipShopWarehouse B On A.Sub_Warehouse=B.SendWareCode");
                    sbSql.AppendLine(" Where 1=1");
                    sbSql.AppendLine(" And A.Po_No=@PoNo");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "PoNo", DbType.AnsiString, PoNo);
                        result.Result = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindUnPickInfo)", ex, sbSql.ToString());
                throw ex;
            }
        }


        #endregion

        //------------------------------------------

        /// <summary>
        /// 查询总数
        /// </summary>
        /// <param name="dsFilter"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public ResultObject FindCountForPick(DataSet dsFilter, string userNo)
        {
            // Counts the rows in the pick key table, which holds one row per (PickId, DeliveryID)
            // pair. A pick with two deliveries therefore counts twice, the same unit that
            // FindByPageIndexForPick pages by.
            StringBuilder sb = new StringBuilder();
            ResultObject result = new ResultObject();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tempTable = GetFindTempForPick(dsFilter, db, conn, userNo);

                    sb.Clear();
                    sb.AppendLine("SELECT COUNT(1)");
                    sb.AppendLine(" FROM [" + tempTable + "] A");
                    sb.AppendLine(" WHERE 1=1");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        result.Result = dbCommand.ExecuteScalar();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindCountForPick)", ex, sb.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// 分页显示
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public ResultDataSet FindByPageIndexForPick(DataSet dsFindCondition, int pageIndex, int pageSize, string userNo)
        {
            // Returns the pick rows for one page, or for every match when pageIndex is 0 or less.
            // The page is cut by RowNumber, which counts (PickId, DeliveryID) pairs rather than
            // picks.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            ResultDataSet result = new ResultDataSet();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tempTable = GetFindTempForPick(dsFindCondition, db, conn, userNo, true);
                    if (pageIndex > 0)
                    {
                        //分页取数，分页条件先取单号
                        string tempPoNo = DatabaseService.NewTempTableName();
                        sb.Clear();
                        // The page table keeps both PickId and DeliveryID, because FindPick joins
                        // delivery totals on DeliveryID and filters picks on PickId.
                        sb.AppendLine("SELECT Distinct A.PickId,A.DeliveryID");
                        sb.AppendLine(" INTO [" + tempPoNo + "] ");
                        sb.AppendLine(" FROM [" + tempTable + "] A");
                        sb.AppendLine(" Where 1=1");
                        sb.AppendLine("   AND A.RowNumber > @PageBegin");
                        sb.AppendLine("   AND A.RowNumber <= @PageEnd");
                        using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCommand.Connection = conn;
                            db.AddInParameter(dbCommand, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                            db.AddInParameter(dbCommand, "PageEnd", DbType.Int32, pageSize * pageIndex);
                            dbCommand.ExecuteNonQuery();
                        }

                        tempTable = tempPoNo;
                        // After the swap, tempTable holds only this page's pairs, indexed on
                        // PickId for FindPick's EXISTS lookup.
                        Tool.CreateClusteredIndex(db, conn, sb, tempTable, "PickId");
                    }

                    DataSet resultData = new DataSet();
                    resultData.Tables.Add(FindPick(db, conn, sb, tempTable));
                    result.Result = resultData;
                    return result;
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindByPageIndexForPick)", ex, sb.ToString());
                throw ex;
            }
        }


        #region  拣货**************************************************************************************
        /// <summary>
        /// Builds the pick key table in three chained steps: picks joined to their purchase orders,
        /// then the retail orders for those picks, then their deliveries with an optional
        /// delivered-quantity filter. It returns the final table name. RowNumber is added in step 3
        /// whatever isPage is.
        /// </summary>
        private string GetFindTempForPick(DataSet dsFilter, Database db, DbConnection conn, string userNo, bool isPage = false)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                FindHelper cf = new FindHelper(dsFilter);

                // These conditions refer to alias A, the pick order table, and alias B,
                // KS2_JITPoOrder. The creation-time range is taken from B.
                cf.AddCondition("PoOrderID", "A.PoId", DbType.AnsiString);
                cf.AddCondition("PickID", "A.PickId", DbType.AnsiString);
                cf.AddCondition("SellSite", "A.SellSite", DbType.AnsiString, "=");
                cf.AddCondition("Co_Mode", "B.Co_Mode", DbType.AnsiString, "=");
                cf.AddCondition("Schedule_No", "A.Schedule_Id", DbType.AnsiString);
                cf.AddCondition("Schedule_Na", "A.schedule_name", DbType.AnsiString);
                cf.AddCondition("CreateTimeBegin", "b.CreateTime", DbType.DateTime, ">=");
                cf.AddCondition("CreateTimeEnd", "b.CreateTime", DbType.DateTime, "<=");

                #region 第一步：创建首次关联表返利订单表
                string strFirstFindTable = DatabaseService.NewTempTableName();

                sb.Clear();
                // Step 1 keeps each pick's PickNum, because the finish check in step 3 compares
                // delivered quantity against it.
                sb.AppendLine("SELECT DISTINCT A.PickId, A.PickNum");
                sb.AppendLine(" INTO " + strFirstFindTable);
                sb.AppendLine("     From WPH_VipShopOrderInfo A");
                sb.AppendLine("         INNER JOIN KS2_JITPoOrder B on A.PoId = B.Po_No");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(cf.GetConditionSQL());

                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    foreach (FindParameter fp in cf.Parameters)
                        db.AddInParameter(dbCommand, fp.Name, fp.DbType, fp.Value);
                    dbCommand.ExecuteNonQuery();
                }
                #endregion

                #region 第二步：创建二次关联表零售单表
                // RetailOrderID is filtered in its own helper, because alias a exists only in the
                // step 2 query.
                FindHelper cfRetailOrder = new FindHelper(dsFilter);
                cfRetailOrder.AddCondition("RetailOrderID", "a.RetailOrderID", DbType.AnsiString);
                string tmpFindRetailOrders = DatabaseService.NewTempTableName();

                sb.Clear();
                // A merged retail order is reported under its MergeRetailOrderID, so the step 3
                // join finds deliveries made for the merged order. When the merge id is empty or
                // null, the order's own id is kept.
                sb.AppendLine("SELECT DISTINCT (CASE WHEN ISNULL(a.MergeRetailOrderID,'') = '' THEN a.RetailorderID ELSE a.MergeRetailOrderID END) RetailorderID, x.PickId, x.PickNum");
                sb.AppendLine(" INTO " + tmpFindRetailOrders);
                sb.AppendLine("    FROM KS2_RetailOrder a");
                sb.AppendLine("        INNER JOIN " + strFirstFindTable + " x ON x.PickId = a.EOrderID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(cfRetailOrder.GetConditionSQL());

                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    foreach (FindParameter fp in cfRetailOrder.Parameters)
                        db.AddInParameter(dbCommand, fp.Name, fp.DbType, fp.Value);
                    dbCommand.ExecuteNonQuery();
                }
                #endregion

                #region 第三步：创建三次关联表发货单表
                string strFinalTable = DatabaseService.NewTempTableName();
                // The ?. operator yields null when there is no FinishDelivery row, which leaves
                // the string null or empty, and the delivered-quantity filter is skipped.
                string FinishDelivery = Table.FirstRow(dsFilter.Tables[0], "ID='FinishDelivery'")?["Data"].ConvertToString();

                sb.Clear();
                // RowNumber is computed before DISTINCT is applied, so every (PickId, DeliveryID)
                // row gets its own number in PickId order.
                sb.AppendLine("SELECT DISTINCT a.PickId PickID, d.DeliveryID, ROW_NUMBER() OVER (ORDER BY a.PickId) AS RowNumber");
                sb.AppendLine(" INTO " + strFinalTable);
                sb.AppendLine(" FROM " + tmpFindRetailOrders + " a");
                // The LEFT JOIN keeps picks that have no delivery yet, with a null DeliveryID, as
                // long as no finish filter is set.
                sb.AppendLine("     LEFT JOIN Delivery d on a.RetailOrderID = d.RetailOrderID");
                sb.AppendLine(" Where 1=1");

                #region 发货完成判断
                // With the filter set, EXISTS needs delivery goods for D, so picks without a
                // delivery drop out. "1" keeps deliveries whose goods total is at least PickNum;
                // any other value keeps those below it. With PickNum 10 and delivered lines of 6
                // and 4, the total of 10 passes "1".
                if (!string.IsNullOrEmpty(FinishDelivery))
                {
                    sb.AppendLine(" AND EXISTS ( ");
                    sb.AppendLine("  Select 1 From DeliveryGoods Gc Where D.DeliveryID=Gc.DeliveryID");
                    sb.AppendLine("  Group By Gc.DeliveryID");
                    if (FinishDelivery.Trim() == "1")
                    {

                        sb.AppendLine(" Having Sum(Gc.Quantity)>=A.PickNum");
                    }
                    else
                    {
                        sb.AppendLine(" Having Sum(Gc.Quantity) < A.PickNum");
                    }
                    sb.AppendLine("             )");
                }
                #endregion

                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    dbCommand.ExecuteNonQuery();
                }
                #endregion

                return strFinalTable;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetFindTempForPick)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// First sums the sent quantity for each delivery on the page, then returns the pick rows
        /// with their purchase-order, retail-order and sent figures. The caller's sb is reused for
        /// both statements.
        /// </summary>
        private DataTable FindPick(Database db, DbConnection conn, StringBuilder sb, string tbPick)//拣货
        {
            try
            {
                string tmpTableName = DatabaseService.NewTempTableName();
                sb.Clear();
                // The totals cover only the DeliveryIDs listed in tbPick. Any other delivery of
                // the same pick gets a null SendQuantity in the main query.
                sb.AppendLine(" Select A.DeliveryID,Sum(A.Quantity) SendQuantity");
                sb.AppendLine(" into " + tmpTableName);
                sb.AppendLine(" From DeliveryGoods A");
                sb.AppendLine(" Inner join " + tbPick + " B On A.DeliveryID=B.DeliveryID");
                sb.AppendLine(" where 1=1");
                sb.AppendLine(" Group By  A.DeliveryID");

                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    dbCommand.ExecuteNonQuery();
                }

                sb.Clear();
                sb.AppendLine(" Select A.PoId,A.OrderCate,A.PickId PickID,A.CreateTime");
                // NoSendQuantity is PickNum minus SendQuantity, with nulls treated as 0, and
                // FinishSend is 1 when that difference is 0 or less. A pick of 10 with 7 sent
                // gives 3 and 0.
                sb.AppendLine(" ,C.RetailOrderID,B.Vendor_ID,B.Vendor_Name,A.SellSite,A.PickNum,E.SendQuantity,isNull(A.PickNum,0)-IsNull(E.SendQuantity,0) as NoSendQuantity");
                sb.AppendLine(" ,B.Schedule_Id Schedule_No,B.schedule_name Schedule_Na,case when isNull(A.PickNum,0)-IsNull(E.SendQuantity,0)<=0 then 1 else 0 end FinishSend");
                sb.AppendLine(" , ISNULL(A.PriorityDelivery,0) PriorityDelivery, ISNULL(A.QualityCheckFlag,0) QualityCheckFlag");

                sb.AppendLine(" From WPH_VipShopOrderInfo A");
                sb.AppendLine(" inner join KS2_JITPoOrder B on A.PoId=B.Po_No");
                // The retail order is matched through the database function
                // dbo.GetEOrderIDByRetailOrderID rather than the EOrderID column. A pick can
                // therefore return one row per matched retail order and delivery.
                sb.AppendLine(" left join KS2_RetailOrder C On dbo.GetEOrderIDByRetailOrderID(C.RetailOrderID) =A.PickId");
                sb.AppendLine(" left join Delivery D on C.RetailOrderID=D.RetailOrderID");
                sb.AppendLine(" left join " + tmpTableName + " E on D.DeliveryID=E.DeliveryID");
                // Rows are chosen by PickId alone, so all joined retail orders and deliveries of a
                // listed pick come back, even those not named in tbPick.
                sb.AppendLine(" Where exists(select 1 from " + tbPick + " CA where CA.PickId=A.PickId)");
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    return db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindPick)", ex, sb.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// Returns the picked lines of one pick, grouped by barcode and size, with sent and unsent
        /// quantities worked out from its delivery details. The userNo argument is not read in this
        /// method.
        /// </summary>
        public ResultDataSet SelectPickDetail(string PickID, string userNo)
        {

            StringBuilder sb = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tmpShop = DatabaseService.NewTempTableName();
                    string tmpDelivery = DatabaseService.NewTempTableName();
                    // sizeCount sets how many size columns the delivery-detail sum expression
                    // covers.
                    int sizeCount = Tool.GetSizeCount();
                    #region SQL
                    sb.Clear();
                    // SendQuantity and NoSendQuantity start as int 0 so the later UPDATE can fill
                    // them. A line that finds no delivery match keeps 0 in both columns, not its
                    // Pick_num.
                    sb.AppendLine("Select A.PickId,A.BarCode,A.sn,A.Product_name,A.Size,sum(A.Pick_num) Pick_num ,cast( 0 as int ) SendQuantity, cast( 0 as int ) NoSendQuantity");
                    sb.AppendLine("     , ISNULL(A.PriorityDelivery,0) PriorityDelivery, ISNULL(A.QualityCheckFlag,0) QualityCheckFlag, A.ProblemDesc, A.OrderLabel");
                    sb.AppendLine(" into " + tmpDelivery);
                    sb.AppendLine(" From VipShopPickRecordDetail A");

                    sb.AppendLine(" where 1=1");
                    sb.AppendLine(" And A.PickId =@PickId");
                    sb.AppendLine(" Group By A.PickId,A.BarCode,A.sn,A.Product_name,A.Size");
                    sb.AppendLine("     , A.PriorityDelivery, A.QualityCheckFlag, A.ProblemDesc, A.OrderLabel");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "PickId", DbType.AnsiString, PickID);
                        dbCommand.ExecuteNonQuery();
                    }

                    sb.Clear();
                    // This sums the delivered size columns per pick, goods, colour and length
                    // across every delivery of the pick's retail orders. The inner joins leave the
                    // table empty when nothing has been delivered.
                    sb.AppendLine(" select A.PickId,Dg.Goods_No,DD.ColorID,DD.Long," + SizeField.GetSizeSinglSumField(sizeCount, "DD.", ""));
                    sb.AppendLine(" into " + tmpShop);
                    sb.AppendLine(" From WPH_VipShopOrderInfo A");
                    sb.AppendLine(" Inner join [KS2_RetailOrder] B on B.EOrderID=A.PickId");
                    sb.AppendLine(" Inner join Delivery C ON B.RetailOrderID=C.RetailOrderID");
                    sb.AppendLine(" inner join DeliveryGoods Dg on C.DeliveryID=dg.DeliveryID");
                    sb.AppendLine(" inner join DeliveryDetail DD on Dg.DeliveryGoodsID=dd.DeliveryGoodsID");
                    sb.AppendLine(" Where 1=1");
                    sb.AppendLine(" And A.PickId=@PickId");
                    sb.AppendLine(" Group By  A.PickId,Dg.Goods_No,DD.ColorID,DD.Long");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "PickId", DbType.AnsiString, PickID);
                        dbCommand.ExecuteNonQuery();
                    }

                    string tmpCol = DatabaseService.NewTempTableName();
                    sb.Clear();

                    // The stored procedure gets both temp table names as quoted text. It reads
                    // tmpShop and writes tmpCol, which the UPDATE below joins on PickId, Goods_No,
                    // ColorID, Long, Size and Quantity.
                    sb.AppendLine("exec p_GetColDataFromSize '" + tmpShop + "', '" + tmpCol + "'");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.ExecuteNonQuery();
                    }

                    sb.Clear();
                    // Each picked barcode is mapped to goods, colour, length and size through the
                    // BarCode table, so it can meet the per-size delivered quantity. With 5 picked
                    // and 3 delivered, SendQuantity becomes 3 and NoSendQuantity becomes 2.
                    sb.AppendLine(" update A ");
                    sb.AppendLine(" Set A.SendQuantity=B.Quantity");
                    sb.AppendLine(" ,A.NoSendQuantity=isnull(A.Pick_num,0)-isnull(B.Quantity,0)");
                    sb.AppendLine(" From " + tmpDelivery + " A");
                    sb.AppendLine(" inner join BarCode BC ON A.BarCode = BC.BarCode");
                    sb.AppendLine(" inner join " + tmpCol + " B on A.PickId=B.PickId And BC.Goods_No=B.Goods_No And BC.ColorID=B.ColorID And BC.Long=B.Long And BC.Size=B.Size");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion

                    sb.Clear();
                    // The whole result set is copied into the returned DataSet, so the one table
                    // keeps the column names built in the first statement.
                    sb.AppendLine(" Select * from " + tmpDelivery);
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        result.Result = db.ExecuteDataSet(dbCommand).Copy();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(SelectPickDetail)", ex, sb.ToString());
                throw ex;
            }

        }
        #endregion
        #region  拣货**************************************************************************************

        /// <summary>
        /// 获取创建拣货单的信息
        /// </summary>
        /// <param name="poNo"></param>
        /// <returns></returns>
        public DataTable GetCreatePickInfo(string poNo)
        {
            // Returns Po_No and Co_Mode for one purchase order. No row comes back when the order
            // does not exist.
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    sbSql.AppendLine("Select A.Po_No,A.Co_Mode");
                    sbSql.AppendLine(" From KS2_JitPoOrder A");
                    sbSql.AppendLine(" Where 1=1");
                    sbSql.AppendLine(" And A.Po_No=@Po_No");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "Po_No", DbType.AnsiString, poNo);

                        return db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetCreatePickInfo)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取JIT交货单信息
        /// </summary>
        /// <returns></returns>
        public ResultDataTable GetJITDeliveryInfo(string retailOrderID)
        {
            // Looks up a retail order's purchase-order id, pick id and the pick's SellSite,
            // returned as WareHouse. The pick is matched through dbo.GetEOrderIDByRetailOrderID
            // applied to the retail order id.
            ResultDataTable result = new ResultDataTable();
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sbSql.Clear();
                    sbSql.AppendLine("Select A.VipPoOrderID,A.EOrderID,A.RetailOrderID,B.SellSite WareHouse");
                    sbSql.AppendLine(" From KS2_RetailOrder A");
                    // The inner join drops the retail order when the function's result matches no
                    // pick, so an empty table means no linked pick.
                    sbSql.AppendLine(" inner join WPH_VipShopOrderInfo b on dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID)=b.PickId");
                    sbSql.AppendLine(" Where A.RetailOrderID=@RetailOrderID");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, retailOrderID);

                        result.Result = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetJITDeliveryInfo)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取JIT交货单信息
        /// </summary>
        /// <returns></returns>
        public ResultDataSet GetJITDeliveryInfoV1_1(string retailOrderID)
        {
            // Returns two tables: "main" with the retail order's pick data and customer, and
            // "carrier" with the carriers for the pick's SellSite. Unlike GetJITDeliveryInfo,
            // "main" joins on the stored EOrderID column.
            ResultDataSet result = new ResultDataSet { Result = new DataSet() };
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sbSql.Clear();
                    sbSql.AppendLine("Select A.VipPoOrderID,A.EOrderID,A.RetailOrderID,B.SellSite WareHouse,A.KSCustomer_ID");
                    sbSql.AppendLine(" From KS2_RetailOrder A");
                    sbSql.AppendLine(" inner join WPH_VipShopOrderInfo b on A.EOrderID=b.PickId");
                    sbSql.AppendLine(" Where A.RetailOrderID=@RetailOrderID");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, retailOrderID);

                        DataTable dt = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dt.TableName = "main";
                        result.Result.Tables.Add(dt);
                    }

                    sbSql.Clear();
                    sbSql.AppendLine("Select a.Carrier,a.CarrierCode");
                    sbSql.AppendLine(" From WPH_SendWarehouseInfo a");
                    // The carrier query matches the pick through the function applied to
                    // @RetailOrderID, then keeps sender rows whose DeliveryWarehouse equals that
                    // pick's SellSite. A site with several carriers returns several rows.
                    sbSql.AppendLine(" Inner Join WPH_VipShopOrderInfo B On dbo.GetEOrderIDByRetailOrderID(@RetailOrderID)=b.PickId and b.SellSite=a.DeliveryWarehouse");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, retailOrderID);

                        DataTable dt = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dt.TableName = "carrier";
                        result.Result.Tables.Add(dt);
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetJITDeliveryInfo)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取JIT交货单信息
        /// </summary>
        /// <returns></returns>
        public ResultDataTable GetDeliveryTime(string TranSportMode)
        {
            // Returns the SendTime of one retail order. The TranSportMode argument is bound to
            // @RetailOrderID, and the inner join drops retail orders whose VipPoOrderID matches no
            // purchase order.
            ResultDataTable result = new ResultDataTable();
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sbSql.Clear();
                    sbSql.AppendLine("Select A.SendTime");
                    sbSql.AppendLine(" From KS2_RetailOrder A");
                    sbSql.AppendLine(" Inner Join KS2_JitPoOrder B On A.VipPoOrderID=B.Po_No");
                    sbSql.AppendLine(" Where A.RetailOrderID=@RetailOrderID");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, TranSportMode);

                        result.Result = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetDeliveryTime)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Takes a table of RetailOrderID values and returns, for each matching pick order, its
        /// receipt number, site, vendor, purchase order and the sender and carrier details for that
        /// site.
        /// </summary>
        public DataTable GetOrderInfoByCreateDelivery(DataTable dsOrderID)
        {
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {

                    conn.Open();
                    // The input table must have a RetailOrderID column, because the EXISTS below
                    // compares it with the pick table's OrderID.
                    string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsOrderID);
                    sbSql.Clear();
                    // DISTINCT removes the repeats that the two LEFT JOINs can produce. Several
                    // receipt numbers or sender rows for one order still give several rows.
                    sbSql.AppendLine("select DISTINCT oi.orderid,rn.VipShopReceiptNo,oi.SellSite,vendorid,PoId,wi.Carrier,wi.CarrierCode,wi.Tel,wi.DriverTel,wi.Driver,wi.PlateNum from WPH_VipShopOrderInfo oi");
                    sbSql.AppendLine("                        left join WPH_McsOrdersVipShopReceiptNo rn on oi.OrderID = rn.OrderId");
                    sbSql.AppendLine("                        left join WPH_SendWarehouseInfo wi on wi.DeliveryWarehouse = oi.SellSite ");
                    sbSql.AppendLine("                        where 1=1");
                    sbSql.AppendLine("                        and exists(select 1 from [" + tempTable + "] CA WHERE CA.RetailOrderID=OI.orderid)");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;

                        return db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetDeliveryTime)", ex, sbSql.ToString());
                throw ex;
            }

        }
        #endregion

        #region JIT失败订单
        /// <summary>
        /// 分页显示
        /// </summary>
        /// <param name="dsFilter"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public ResultDataSet FindSyncFailOrder(DataSet dsFilter, string userNo)
        {
            // Lists retail orders whose upload log does not show a delivery status of 1, limited
            // to customers whose platform id is 17. Selected starts as a false bit on every row.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            ResultDataSet result = new ResultDataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("SELECT CAST(0 AS BIT) AS Selected,D.ID PlatformID,A.KSCustomer_ID,D.PlatformName,A.RetailOrderID,A.EOrderID,A.VipPoOrderID");
                    sb.AppendLine(",B.VipShopReceiptNo,E.Status OrderStatus,F.Status OperatorStatus,G.DetailStatus,G.DeliveryStatus,G.ErrorMsg");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN WPH_McsOrdersVipShopReceiptNo B ON A.RetailOrderID = B.OrderId");
                    sb.AppendLine("LEFT JOIN KS2_Customer C ON A.KSCustomer_ID = C.KSCustomer_ID");
                    sb.AppendLine("LEFT JOIN KS2_Platform D ON C.PlatformID = D.ID");
                    sb.AppendLine("LEFT JOIN KS2_OrderStatus E ON A.OrderStatusID = E.ID");
                    sb.AppendLine("LEFT JOIN KS2_OperatorStatus F ON A.OperatorStatusID = F.ID");
                    // Both the receipt-number table and the upload log are inner joins, so an
                    // order without a receipt number or a log row never appears here.
                    sb.AppendLine("INNER JOIN KS2_JITOrderUploadLog G ON A.RetailOrderID = G.RetailOrderID");
                    sb.AppendLine("WHERE ISNULL(G.DeliveryStatus,0) <> 1 AND D.ID = 17");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        result.Result = db.ExecuteDataSet(cmd);
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(FindSyncFailOrder)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Records the detail upload status for each retail order in the given table. Existing log
        /// rows are updated and new orders get a log row, and both writes commit together.
        /// </summary>
        public void SaveUploadDetailStatus(DataTable dt)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbTransaction tran = null;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The temp table is loaded before BeginTransaction, so only the UPDATE and
                    // INSERT below belong to the transaction.
                    string tmpTableOrder = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                    tran = conn.BeginTransaction();

                    sb.Length = 0;
                    // The update comes first. The insert adds only orders that still have no log
                    // row, so each RetailOrderID ends with its status written once, whether it was
                    // new or not.
                    sb.AppendLine("UPDATE [KS2_JITOrderUploadLog] SET [DetailStatus] = B.[DetailStatus]");
                    sb.AppendLine("      ,[ErrorMsg] = B.ErrorMsg");
                    sb.AppendLine("      ,[DetailTime] = GETDATE()");
                    sb.AppendLine(" FROM [KS2_JITOrderUploadLog] A");
                    sb.AppendLine(" INNER JOIN [" + tmpTableOrder + "] B ON A.RetailOrderID = B.RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;

                        cmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO KS2_JITOrderUploadLog(RetailOrderID, DetailStatus, DetailTime, ErrorMsg)");
                    sb.AppendLine("SELECT RetailOrderID, DetailStatus,  GETDATE(), ErrorMsg");
                    sb.AppendLine(" FROM [" + tmpTableOrder + "] A");
                    sb.AppendLine(" WHERE NOT EXISTS (SELECT 1 FROM [KS2_JITOrderUploadLog] CA");
                    sb.AppendLine("              WHERE CA.RetailOrderID = A.RetailOrderID)");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;

                        cmd.ExecuteNonQuery();
                    }

                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveUploadDetailStatus)", ex, sb.ToString());
                throw ex;
            }
        }

        public void SaveUploadDeliveryStatus(string vipShopReceiptNo, bool isSuccess, string msg)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine(" UPDATE KS2_JITOrderUploadLog SET DeliveryStatus = @DeliveryStatus ,DeliveryTime = GETDATE(),ErrorMsg = @ErrorMsg");
                    sb.AppendLine(" FROM KS2_JITOrderUploadLog A");
                    sb.AppendLine(" INNER JOIN WPH_McsOrdersVipShopReceiptNo B ON A.RetailOrderID = B.OrderId");
                    // If no retail order carries this receipt number, no row is updated, and the
                    // call returns without error.
                    sb.AppendLine(" WHERE B.VipShopReceiptNo = @VipShopReceiptNo");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "VipShopReceiptNo", DbType.AnsiString, vipShopReceiptNo);
                        db.AddInParameter(cmd, "DeliveryStatus", DbType.AnsiString, isSuccess);
                        db.AddInParameter(cmd, "ErrorMsg", DbType.AnsiString, msg);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveUploadDeliveryStatus)", ex, sb.ToString());
                throw ex;
            }
        }

        #endregion

        #region JIT换仓
        /// <summary>
        /// Loads one return notice for the receipt-creation screen. It returns the header as
        /// "Main", the goods still without a type 3 receipt as "Goods", and an empty "GoodsLabel"
        /// structure. The userNo argument is not read in this method.
        /// </summary>
        public ResultDataSet GetJITReturnInfoByReturnSn(string ReturnSn, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            result.Result = new DataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    #region 退货通知单主表
                    sb.Clear();
                    // PuReceiptManual and PuReceiptRemark start empty for the caller to fill.
                    // JITReturnInfoCreateWarehouseReceiverReturnBat reads them, and the two
                    // Renotice columns, from the first row of this table.
                    sb.AppendLine("SELECT A.*,'' PuReceiptManual,'' PuReceiptRemark");
                    // Each TOP 1 subquery takes the warehouse or customer from one renotice of the
                    // notice and skips empty RenoticeIDs. When the notice's renotices differ, only
                    // one value is chosen, with no ordering given.
                    sb.AppendLine(",(SELECT TOP 1 CB.Warehouse_No FROM KS2_JItReturnInfoGoods CA INNER JOIN Renotice CB ON CB.RenoticeID=CA.RenoticeID WHERE CA.ReturnSn=@ReturnSn AND CA.RenoticeID<>'') RenoticeWarehouse_No");
                    sb.AppendLine(",(SELECT TOP 1 CB.Customer_id FROM KS2_JItReturnInfoGoods CA INNER JOIN Renotice CB ON CB.RenoticeID=CA.RenoticeID WHERE CA.ReturnSn=@ReturnSn AND CA.RenoticeID<>'') RenoticeCustomer_id");
                    sb.AppendLine(",(SELECT TOP 1 SUM(CA.Quantity) FROM KS2_JItReturnInfoGoods CA  WHERE CA.ReturnSn=@ReturnSn) TotalQuantity");
                    sb.AppendLine(" FROM KS2_JItReturnInfo A");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND A.ReturnSn=@ReturnSn");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "ReturnSn", DbType.AnsiString, ReturnSn);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "Main";
                        result.Result.Tables.Add(dt);
                    }
                    #endregion

                    #region 获取退货通知单商品信息
                    sb.Clear();
                    // GoodsID starts empty and SSQuantity at 0, CYQuantity copies Quantity, and
                    // ISNEWROW is 0. The create method later fills GoodsID and SSQuantity, and
                    // JITMatchOtherGoods looks for rows whose ISNEWROW is 1.
                    sb.AppendLine("SELECT '' GoodsID,A.VipPoOrderID,A.RenoticeID,A.BoxNo,A.Goods_no,G.Goods_name,A.ColorID,VGC.Color,A.Long,A.Size,A.BarCode,A.UnitPrice");
                    sb.AppendLine(",ISNULL(A.UnitPrice,0)*ISNULL(A.Quantity,0) UnitAmount,A.Quantity,CAST(0 AS INT) SSQuantity,A.Quantity CYQuantity,CAST(1 AS INT) OrderCol,CAST(0 AS INT) ISNEWROW");
                    sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
                    sb.AppendLine(" LEFT JOIN Goods G ON A.Goods_no=G.Goods_no");
                    sb.AppendLine(" LEFT JOIN vGoodsColor VGC ON VGC.Goods_no=A.Goods_no AND VGC.ColorID=A.ColorID");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND A.ReturnSn=@ReturnSn");
                    // Lines whose renotice already has a type 3 receipt are left out. That is the
                    // receipt type the create method inserts, so received lines drop off this
                    // list.
                    sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM PuReceipt CA WHERE CA.[Type]=3 AND A.RenoticeID=CA.RenoticeID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "ReturnSn", DbType.AnsiString, ReturnSn);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "Goods";
                        result.Result.Tables.Add(dt);
                    }
                    #endregion

                    #region 获取退货通知单标签信息
                    sb.Clear();
                    // TOP (0) yields only the label columns. The caller fills this table, and the
                    // create method reads it by the name GoodsLabel.
                    sb.AppendLine("SELECT TOP (0) A.AccBillNo RenoticeID, A.LabelNo, A.ScanTime, B.Goods_No, B.ColorID, B.Long, B.Size, B.Quantity, GS.FieldName");
                    sb.AppendLine("FROM GoodsLabelBill A");
                    sb.AppendLine("INNER JOIN GoodsLabel B ON A.LabelNo = B.LabelNo");
                    sb.AppendLine("LEFT JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_No AND B.Size = GS.Size;");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "GoodsLabel";
                        result.Result.Tables.Add(dt);
                    }
                    #endregion
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(GetJITReturnInfoByReturnSn)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// For each renotice in the edited goods table, creates one type 3 receipt with goods and
        /// size-detail rows, optional SS goods and detail rows, and label links. It can then post
        /// the receipt and build retail documents. Every receipt is written in one transaction that
        /// commits only after the last renotice.
        /// </summary>
        public ResultString JITReturnInfoCreateWarehouseReceiverReturnBat(DataSet dsInfo, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            ResultString result = new ResultString();
            int sizeCount = Tool.GetSizeCount();
            // Matching runs before the try block, so an exception from JITMatchOtherGoods reaches
            // the caller without this method's log entry.
            DataSet JITMatch = JITMatchOtherGoods(dsInfo);
            // Rows are grouped by their RenoticeID text, including any rows that
            // JITMatchOtherGoods moved to another renotice.
            var JitReturnInfoRenoticeIDGroups = JITMatch.Tables[1].GroupRowsBy(a => a["RenoticeID"].ConvertToString());
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The KS2_SystemVersion option, converted to bool, decides whether each
                    // receipt is posted and the retail-order building step runs.
                    bool IsOpen = Generic.GetOptions("KS2_SystemVersion").ConvertToBool();

                    // All goods rows, for every renotice, go into one temp table. Each statement
                    // below selects its renotice with @RenoticeID.
                    string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, JITMatch.Tables[1]);
                    //JIT订单产生的二级订单流水的长度需要减去JIT订单ID的长度
                    int JItMaxLengh = Generic.GetBillGoodsIDWidth() - 10;
                    // The transaction starts after the temp table load, so every write from here
                    // to Commit is undone together if any step fails.
                    DbTransaction tran = conn.BeginTransaction();
                    #region 单据逐个写入
                    foreach (var gdrRenotice in JitReturnInfoRenoticeIDGroups)
                    {
                        // A group is skipped when its key is blank, or when none of its rows has a
                        // non-zero SSQuantity. So a renotice with only ordinary Quantity gets no
                        // receipt here.
                        if (string.IsNullOrWhiteSpace(gdrRenotice.Key)) continue;
                        var firstSSQuantity = gdrRenotice.FirstOrDefault(x => x["SSQuantity"].ConvertToInt() != 0);
                        if (firstSSQuantity == null) continue;
                        // These header values are taken from the first "Main" row for every
                        // renotice. Every receipt in one call therefore gets the same warehouse,
                        // customer, manual number and remark.
                        string Warehouse_No = JITMatch.Tables[0].Rows[0]["RenoticeWarehouse_No"].ConvertToString();
                        string Customer_id = JITMatch.Tables[0].Rows[0]["RenoticeCustomer_id"].ConvertToString();
                        string Manual_ID = JITMatch.Tables[0].Rows[0]["PuReceiptManual"].ConvertToString();
                        string Remark = JITMatch.Tables[0].Rows[0]["PuReceiptRemark"].ConvertToString();
                        // The new receipt number comes from Generic.GetNewBillNo, which is not
                        // passed the connection or transaction.
                        string PureceiptID = Generic.GetNewBillNo("W", "PuReceipt", "PuReceiptID", "");

                        #region 创建仓库收退货单主表PuReceipt
                        sb.Clear();
                        sb.AppendLine("INSERT  INTO PuReceipt ( PureceiptID, Warehouse_No, Receipt_Date,");
                        sb.AppendLine("                         Operator, Type, Customer_ID,");
                        sb.AppendLine("                         ReturnType,");
                        sb.AppendLine("                         PriceType, ");
                        sb.AppendLine("                         Input_Date,Input_Time,RenoticeID,Manual_ID,Remark)");
                        // Receipt_Date and Input_Date hold today's date as style-23 text
                        // (yyyy-mm-dd), while Input_Time keeps the full time. The receipt type is
                        // fixed at 3.
                        sb.AppendLine(" VALUES (@PureceiptID, @Warehouse_No, Convert(VARCHAR(10),GETDATE(),23), @Operator,3, @Customer_ID ");
                        sb.AppendLine("       , @ReturnType, @PriceType, Convert(VARCHAR(10),GETDATE(),23),GETDATE(),@RenoticeID,@Manual_ID,@Remark)");

                        using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                        {
                            db.AddInParameter(dbCommand, "RenoticeID", DbType.AnsiString , gdrRenotice.Key);
                            db.AddInParameter(dbCommand, "ReturnType", DbType.AnsiString, "批发");
                            db.AddInParameter(dbCommand, "PriceType", DbType.AnsiString, "补货");
                            db.AddInParameter(dbCommand, "Warehouse_No", DbType.AnsiString, Warehouse_No);
                            db.AddInParameter(dbCommand, "Customer_ID", DbType.AnsiString, Customer_id);
                            db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, userNo);
                            db.AddInParameter(dbCommand, "PureceiptID", DbType.AnsiString, PureceiptID);
                            db.AddInParameter(dbCommand, "Manual_ID", DbType.AnsiString, Manual_ID);
                            db.AddInParameter(dbCommand, "Remark", DbType.AnsiString, Remark);
                            dbCommand.Connection = conn;
                            dbCommand.Transaction = tran;
                            dbCommand.ExecuteNonQuery();
                        }
                        #endregion

                        #region  更新明细表流水码
                        // Gives each distinct Goods_No of this renotice a line id: the receipt
                        // number plus a zero-padded sequence cut to JItMaxLengh characters. If
                        // JItMaxLengh were 4, the third goods would get the suffix 0003. The
                        // UPDATE then writes the id onto every temp row of that goods.
                        string newGoodsIDTable = DatabaseService.NewTempTableName();
                        sb.Clear();
                        sb.AppendLine("SELECT  Goods_No ,");
                        sb.AppendFormat("        '{0}' + RIGHT('0000000000'+ CAST(ROW_NUMBER() OVER (PARTITION BY RenoticeID ORDER BY Goods_no ) AS VARCHAR(10)) , {1}) AS NewPuReceiptGoodsID \n", PureceiptID, JItMaxLengh);
                        sb.AppendLine("INTO    " + newGoodsIDTable);
                        sb.AppendLine("FROM    " + tempTable);
                        sb.AppendLine(" WHERE 1=1");
                        sb.AppendLine(" AND RenoticeID=@RenoticeID");
                        sb.AppendLine(" AND Quantity<>0");
                        sb.AppendLine(" Group by RenoticeID,Goods_No");
                        sb.AppendLine("");
                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("SET GoodsID=b.NewPuReceiptGoodsID");
                        sb.AppendFormat("FROM {0} a \n" , tempTable);
                        sb.AppendFormat("       INNER JOIN {0} b ON a.Goods_No = b.Goods_No \n" , newGoodsIDTable);
                        sb.AppendLine(" WHERE 1=1");
                        sb.AppendLine(" AND A.RenoticeID=@RenoticeID");

                        using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                        {
                            db.AddInParameter(dbCommand, "RenoticeID", DbType.AnsiString, gdrRenotice.Key);
                            dbCommand.Connection = conn;
                            dbCommand.Transaction = tran;
                            dbCommand.ExecuteNonQuery();
                        }
                        #endregion

                        #region 创建仓库收退货单商品主表PuReceiptGoods
                        sb.Clear();
                        // Quantity is the goods total. BalancePrice is
                        // SUM(UnitPrice)/SUM(Quantity), or AVG(UnitPrice) when the total is 0.
                        // With two rows priced 120 and each of quantity 1, BalancePrice is 240/2 =
                        // 120. A customer batch price of 150 becomes UnitPrice, and Discount is
                        // 240/(150+150) = 0.8. With TaxRate 0.2, NotTaxPrice is 120/1.2 = 100.
                        sb.AppendLine("insert into PuReceiptGoods (PureceiptGoodsID,PureceiptID,Goods_No,Quantity,UnitPrice,Discount,BalancePrice,TaxRate,NotTaxPrice)");
                        sb.AppendLine("Select A.GoodsID,@PureceiptID ,A.Goods_No");
                        sb.AppendLine("     ,SUM(A.Quantity),  CASE WHEN ISNULL(vdp.DpPriceByBatch,0)=0 THEN CASE WHEN ISNULL(SUM(A.Quantity),0)=0 THEN AVG(A.UnitPrice) ELSE SUM(A.UnitPrice)/SUM(A.Quantity) END ELSE vdp.DpPriceByBatch END");
                        sb.AppendLine("     ,  CASE WHEN ISNULL(vdp.DpPriceByBatch,0)=0 THEN 1 ELSE SUM(A.UnitPrice)/SUM(vdp.DpPriceByBatch) END");
                        sb.AppendLine("     , CASE WHEN ISNULL(SUM(A.Quantity),0)=0 THEN AVG(A.UnitPrice) ELSE SUM(A.UnitPrice)/SUM(A.Quantity) END");
                        sb.AppendLine("     , G.TaxRate");
                        sb.AppendLine("     ,Case when isnull(G.TaxRate,0)=0 then CASE WHEN ISNULL(SUM(A.Quantity),0)=0 THEN AVG(A.UnitPrice) ELSE SUM(A.UnitPrice)/SUM(A.Quantity) END else CASE WHEN ISNULL(SUM(A.Quantity),0)=0 THEN AVG(A.UnitPrice) ELSE SUM(A.UnitPrice)/SUM(A.Quantity)/(1+G.TaxRate) END end");
                        sb.AppendLine("FROM [" + tempTable + "] A ");
                        sb.AppendLine(" LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No=A.Goods_No AND vdp.Customer_ID=@Customer_ID");
                        sb.AppendLine(" left join Goods G on A.Goods_No=G.Goods_No");
                       sb.AppendLine("Where A.RenoticeID=@RenoticeID");
                        sb.AppendLine(" AND A.Quantity<>0");
                        sb.AppendLine(" Group by A.GoodsID,A.Goods_No,vdp.DpPriceByBatch,G.TaxRate");

                        using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCommand.Connection = conn;
                            db.AddInParameter(dbCommand, "PureceiptID", DbType.AnsiString, PureceiptID);
                            db.AddInParameter(dbCommand, "RenoticeID", DbType.AnsiString, gdrRenotice.Key);
                            db.AddInParameter(dbCommand, "Customer_ID", DbType.AnsiString, Customer_id);
                            dbCommand.Transaction = tran;
                            dbCommand.ExecuteNonQuery();
                        }
                        #endregion

                        #region 创建仓库收退货单商品二级表PuReceiptDetail
                        sb.Clear();
                        // The size columns are named by Commons.GetListSizeString, and each one is
                        // filled by the matching SUM from GetRowSizeStringForCol, so both must use
                        // the same sizeCount. Rows join the new goods lines by Goods_No within
                        // this receipt.
                        sb.AppendLine("INSERT INTO PuReceiptDetail (PureceiptGoodsID, ColorID, Long, " + Commons.GetListSizeString(sizeCount, "", false) + ")");
                        // GetRowSizeStringForCol turns each row's Size, through
                        // vGoodsSize.FieldName, into the matching S1 to Sn column. A row whose
                        // size maps to S2 adds its Quantity only to the second column.
                        sb.AppendLine(" SELECT C.PureceiptGoodsID, A.ColorID, A.Long," + GetRowSizeStringForCol(sizeCount, "B.", "A.", ""));
                        sb.AppendLine(" FROM [" + tempTable + "] A INNER JOIN PuReceiptGoods C ON A.Goods_No = C.Goods_No");
                        sb.AppendLine(" LEFT JOIN vGoodsSize B ON A.Goods_No=B.Goods_no AND B.Size=A.Size");
                        sb.AppendLine(" WHERE C.PureceiptID = @PureceiptID");
                        sb.AppendLine(" AND A.RenoticeID = @RenoticeID");
                        sb.AppendLine(" AND A.Quantity<>0");
                        sb.AppendLine(" GROUP BY  C.PureceiptGoodsID, A.ColorID, A.Long ");

                        using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                        {
                            db.AddInParameter(dbCommand, "PureceiptID", DbType.AnsiString, PureceiptID);
                            db.AddInParameter(dbCommand, "RenoticeID", DbType.AnsiString, gdrRenotice.Key);
                            dbCommand.Connection = conn;
                            dbCommand.Transaction = tran;
                            dbCommand.ExecuteNonQuery();
                        }
                        #endregion

                        #region 判定是否存在批零 是的话才写入数据
                        int IsExistTable = 0;
                        // SS goods and detail rows are written only when a user table named
                        // dbo.PuReceiptSSGoods exists in the database.
                        using (DbCommand dbCommand = db.GetSqlStringCommand("SELECT COUNT(*) FROM dbo.sysobjects WHERE id=object_id('dbo.PuReceiptSSGoods') AND xtype='U'"))
                        {
                            dbCommand.Connection = conn;
                            dbCommand.Transaction = tran;
                            IsExistTable = dbCommand.ExecuteScalar().ConvertToInt();
                        }



                        if (IsExistTable > 0)
                        {
                            #region  更新明细表流水码
                            // The SS pass renumbers GoodsID over rows with non-zero SSQuantity and
                            // overwrites the ids that the normal pass set. It must therefore run
                            // after the PuReceiptGoods and PuReceiptDetail inserts above have used
                            // those ids.
                            newGoodsIDTable = DatabaseService.NewTempTableName();
                            sb.Clear();
                            sb.AppendLine("SELECT  Goods_No ,");
                            sb.AppendFormat("        '{0}' + RIGHT('0000000000'+ CAST(ROW_NUMBER() OVER (PARTITION BY RenoticeID ORDER BY Goods_no ) AS VARCHAR(10)) , {1}) AS NewPuReceiptGoodsID \n", PureceiptID, JItMaxLengh);
                            sb.AppendLine("INTO    " + newGoodsIDTable);
                            sb.AppendLine("FROM    " + tempTable);
                            sb.AppendLine(" WHERE 1=1");
                            sb.AppendLine(" AND RenoticeID=@RenoticeID");
                            sb.AppendLine(" AND SSQuantity<>0");
                            sb.AppendLine(" Group by RenoticeID,Goods_No");
                            sb.AppendLine("");
                            sb.AppendLine("UPDATE a");
                            sb.AppendLine("SET GoodsID=b.NewPuReceiptGoodsID");
                            sb.AppendFormat("FROM {0} a \n", tempTable);
                            sb.AppendFormat("       INNER JOIN {0} b ON a.Goods_No = b.Goods_No \n", newGoodsIDTable);
                            sb.AppendLine(" WHERE 1=1");
                            sb.AppendLine(" AND A.RenoticeID=@RenoticeID");

                            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                            {
                                db.AddInParameter(dbCommand, "RenoticeID", DbType.AnsiString, gdrRenotice.Key);
                                dbCommand.Connection = conn;
                                dbCommand.Transaction = tran;
                                dbCommand.ExecuteNonQuery();
                            }
                            #endregion

                            #region 创建仓库收退货单批零商品主表PuReceiptSSGoods
                            sb.Clear();
                            sb.AppendLine("insert into PuReceiptSSGoods (PureceiptSSGoodsID,PureceiptID,Goods_No,Quantity,UnitPrice,Discount,BalancePrice,TaxRate,NotTaxPrice)");
                            // Quantity 批零标记 using SSQuantity
                            sb.AppendLine("Select A.GoodsID,@PureceiptID ,A.Goods_No");
                            // These columns use the same price rules as the PuReceiptGoods insert,
                            // with SSQuantity in place of Quantity. Rows whose SSQuantity is 0 are
                            // skipped.
                            sb.AppendLine("     ,SUM(A.SSQuantity),  CASE WHEN ISNULL(vdp.DpPriceByBatch,0)=0 THEN CASE WHEN ISNULL(SUM(A.SSQuantity),0)=0 THEN AVG(A.UnitPrice) ELSE SUM(A.UnitPrice)/SUM(A.SSQuantity) END ELSE vdp.DpPriceByBatch END");
                            sb.AppendLine("     ,  CASE WHEN ISNULL(vdp.DpPriceByBatch,0)=0 THEN 1 ELSE SUM(A.UnitPrice)/SUM(vdp.DpPriceByBatch) END");
                            sb.AppendLine("     , CASE WHEN ISNULL(SUM(A.SSQuantity),0)=0 THEN AVG(A.UnitPrice) ELSE SUM(A.UnitPrice)/SUM(A.SSQuantity) END");
                            sb.AppendLine("     , G.TaxRate");
                            sb.AppendLine("     ,Case when isnull(G.TaxRate,0)=0 then CASE WHEN ISNULL(SUM(A.SSQuantity),0)=0 THEN AVG(A.UnitPrice) ELSE SUM(A.UnitPrice)/SUM(A.SSQuantity) END else CASE WHEN ISNULL(SUM(A.SSQuantity),0)=0 THEN AVG(A.UnitPrice) ELSE SUM(A.UnitPrice)/SUM(A.SSQuantity)/(1+G.TaxRate) END end");
                            sb.AppendLine("FROM [" + tempTable + "] A ");
                            sb.AppendLine(" LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No=A.Goods_No AND vdp.Customer_ID=@Customer_ID");
                            sb.AppendLine(" left join Goods G on A.Goods_No=G.Goods_No");
                            sb.AppendLine("Where A.RenoticeID=@RenoticeID");
                            sb.AppendLine(" AND A.SSQuantity<>0");
                            sb.AppendLine(" Group by A.GoodsID,A.Goods_No,vdp.DpPriceByBatch,G.TaxRate");

                            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                            {
                                dbCommand.Connection = conn;
                                db.AddInParameter(dbCommand, "PureceiptID", DbType.AnsiString, PureceiptID);
                                db.AddInParameter(dbCommand, "RenoticeID", DbType.AnsiString, gdrRenotice.Key);
                                db.AddInParameter(dbCommand, "Customer_ID", DbType.AnsiString, Customer_id);
                                dbCommand.Transaction = tran;
                                dbCommand.ExecuteNonQuery();
                            }
                            #endregion

                            #region 创建仓库收退货单批零商品二级表PuReceiptSSDetail
                            sb.Clear();
                            sb.AppendLine("INSERT INTO PuReceiptSSDetail (PureceiptSSGoodsID, ColorID, Long, " + Commons.GetListSizeString(sizeCount, "", false) + ")");
                            // The "A.SS" prefix makes each size sum read A.SSQuantity. For
                            // sizeCount 2, the first expression is SUM((CASE WHEN B.FieldName='S1'
                            // THEN A.SSQuantity ELSE 0 END)).
                            sb.AppendLine(" SELECT C.PureceiptSSGoodsID, A.ColorID, A.Long," + GetRowSizeStringForCol(sizeCount, "B.", "A.SS", ""));
                            sb.AppendLine(" FROM [" + tempTable + "] A INNER JOIN PuReceiptSSGoods C ON A.Goods_No = C.Goods_No");
                            sb.AppendLine(" LEFT JOIN vGoodsSize B ON A.Goods_No=B.Goods_no AND B.Size=A.Size");
                            sb.AppendLine(" WHERE C.PureceiptID = @PureceiptID");
                            sb.AppendLine(" AND A.RenoticeID = @RenoticeID");
                            sb.AppendLine(" AND A.SSQuantity<>0");
                            sb.AppendLine(" GROUP BY  C.PureceiptSSGoodsID, A.ColorID, A.Long ");

                            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                            {
                                db.AddInParameter(dbCommand, "PureceiptID", DbType.AnsiString, PureceiptID);
                                db.AddInParameter(dbCommand, "RenoticeID", DbType.AnsiString, gdrRenotice.Key);
                                dbCommand.Connection = conn;
                                dbCommand.Transaction = tran;
                                dbCommand.ExecuteNonQuery();
                            }
                            #endregion
                        }
                        #endregion

                        #region 标签箱唛
                        // Label rows are linked only when the caller sends a GoodsLabel table. A
                        // row belongs to this renotice when its RenoticeID matches the group key,
                        // after trimming and ignoring case.
                        if (dsInfo.Tables.Contains("GoodsLabel"))
                        {
                            //找出当前提货单的集合
                            var drLabel = dsInfo.Tables["GoodsLabel"].AsEnumerable().Where(x => x["RenoticeID"].ConvertToString().Trim().Equals(gdrRenotice.Key.Trim(), StringComparison.OrdinalIgnoreCase));
                            if (drLabel != null && drLabel.Count() > 0)
                            {
                                DataTable dtLabel = drLabel.CopyToDataTable();
                                DbCommand dbCommand = null;
                                // IF NOT EXISTS skips a label already linked to this receipt, so
                                // duplicate label rows in the input insert only once.
                                string cmdSql = @" IF NOT EXISTS( SELECT 1 FROM GoodsLabelBill WHERE AccBillType = @AccBillType AND AccBillNo = @AccBillNo AND LabelNo = @LabelNo ) INSERT INTO GoodsLabelBill(LabelNo, AccBillType, AccBillNo, CartonMark, ScanTime) VALUES(@LabelNo, @AccBillType, @AccBillNo, @CartonMark, @ScanTime)";
                                bool haveCartonMark = dtLabel.Columns.Contains("CartonMark");
                                bool haveScanTime = dtLabel.Columns.Contains("ScanTime");
                                foreach (DataRow drLabelBill in dtLabel.Rows)
                                {
                                    string LabelNo = DataConvert.ToString(drLabelBill["LabelNo"]).Trim();
                                    string CartonMark = string.Empty;
                                    if (haveCartonMark) CartonMark = DataConvert.ToString(drLabelBill["CartonMark"]);
                                    DateTime? ScanTime = null;
                                    if (haveScanTime && drLabelBill["ScanTime"] != DBNull.Value)
                                    {
                                        ScanTime = DataConvert.ToDateTime(drLabelBill["ScanTime"]);
                                    }
                                    // One command is created for the first label and then reused,
                                    // and Parameters.Clear removes the previous label's values
                                    // before each new binding.
                                    if (dbCommand == null)
                                    {
                                        dbCommand = db.GetSqlStringCommand(cmdSql);
                                        dbCommand.Connection = conn;
                                        dbCommand.Transaction = tran;
                                    }
                                
                                    dbCommand.Parameters.Clear();
                                    db.AddInParameter(dbCommand, "LabelNo", DbType.AnsiString, LabelNo);
                                    db.AddInParameter(dbCommand, "AccBillType", DbType.AnsiString, "店铺收退货单");
                                    db.AddInParameter(dbCommand, "AccBillNo", DbType.AnsiString, PureceiptID);
                                    db.AddInParameter(dbCommand, "CartonMark", DbType.AnsiString, CartonMark);
                                    db.AddInParameter(dbCommand, "ScanTime", DbType.DateTime, ScanTime);
                                    dbCommand.ExecuteNonQuery();
                                }
                            }
                        }

                        #endregion

                        // When the option is on, the receipt is posted through
                        // WareReceiveReturn.Post on this connection and transaction. The
                        // retail-order options are then checked using the receipt's first
                        // purchase-order id.
                        if (IsOpen)
                        {

                            //仓库收退货单过账
                            WareReceiveReturn.Post(PureceiptID, userNo, db, conn, tran);

                            #region 更新退货通知单至已完成状态
                            //JIT订单ID
                            string VipPoOrderID = string.Empty;
                            //JIT订单主单号
                            string PoNp = string.Empty;
                            sb.Clear();
                            sb.AppendLine("SELECT TOP 1 ISNULL(a.VipPoOrderID, '') VipPoOrderID");
                            sb.AppendFormat("   FROM {0} a \n", tempTable);
                            sb.AppendLine("     WHERE 1=1");
                            sb.AppendLine("         AND a.RenoticeID = @RenoticeID");
                            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                            {
                                db.AddInParameter(dbCommand, "RenoticeID", DbType.AnsiString, gdrRenotice.Key);
                                dbCommand.Connection = conn;
                                dbCommand.Transaction = tran;
                                // The first temp row of this renotice supplies VipPoOrderID, with
                                // null turned into an empty string. An empty value skips the
                                // retail-order building step.
                                VipPoOrderID = dbCommand.ExecuteScalar().ConvertToString().Trim();
                            }
                            // Only the text before the first comma is used as the Po_No for the
                            // option lookup.
                            if (!string.IsNullOrWhiteSpace(VipPoOrderID))
                            {
                                //还原JIT订单ID
                                
                                PoNp = VipPoOrderID.Split(',')[0];
                                //通过JIT订单ID判断是否生成需要自动生成零售单
                                bool IsOpenbuild = false;
                                // Both flags are on only when the option's Data value, trimmed, is
                                // exactly "1". With no purchase-order row, or no option row, a
                                // flag stays false.
                                bool IsOpenbuildDealeReturn = false;
                                sb.Clear();
                                sb.AppendLine("SELECT TOP 1 B.[Data] as BuildOrderData, d2.[Data] as BuildDealeReturnData");
                                sb.AppendLine("     FROM KS2_JITPoOrder A");
                                sb.AppendLine("     LEFT JOIN KS2_Options B ON A.KSCustomer_ID = B.KSCustomer_ID AND B.[Key]='KS2_PureceiptPostedBuildOrder'");
                                sb.AppendLine("     LEFT JOIN KS2_Options d2 ON A.KSCustomer_ID = d2.KSCustomer_ID AND d2.[Key]='KS2_PureceiptPostedBuildDealeReturn'");
                                sb.AppendLine("WHERE A.Po_No = @Po_No");
                                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                                {
                                    db.AddInParameter(dbCommand, "Po_No", DbType.AnsiString, PoNp);
                                    dbCommand.Connection = conn;
                                    dbCommand.Transaction = tran;
                                    var NewDS = db.ExecuteDataSet(dbCommand, tran);
                                    if (NewDS.Tables.Count>0 && NewDS.Tables[0].Rows.Count > 0)
                                    {
                                        IsOpenbuild = NewDS.Tables[0].Rows[0]["BuildOrderData"].ConvertToString().Trim().Equals("1");
                                        IsOpenbuildDealeReturn = NewDS.Tables[0].Rows[0]["BuildDealeReturnData"].ConvertToString().Trim().Equals("1");
                                    }
                                    
                                 }
                                //JIT用户设置为生成JIT零售订单，自动生成零售单
                                if (IsOpenbuild)
                                {
                                    //默认创建的JIT零售单为”已复核、已审批、已完成“的单据,其中：完成时间=复核日期,
                                    //零售单编辑后为“未审批”

                                    var retailorder = new KS2_RetailOrder();
                                    // When both options are on, only this branch runs. The retail
                                    // order is built, with its check and return steps, from the
                                    // posted receipt inside the same transaction.
                                    retailorder.AutoBuildCheckAndDealereturn(db, conn, tran, PureceiptID, userNo, true);
                                }
                                else if (IsOpenbuildDealeReturn)
                                {
                                    //默认创建的JIT零售单为”已收货”的单据
                                    var retailorder = new KS2_RetailOrder();
                                    retailorder.AutoBuildDealereturn(db, conn, tran, PureceiptID, userNo, true);
                                }
                            }
                            #endregion
                        }
                    }
                    #endregion
                    // A single Commit covers every renotice, so a failure on the last group also
                    // undoes the receipts written for the earlier ones.
                    tran.Commit();
                }
                // Code 1 with an empty message is returned only after the commit. A failure
                // rethrows instead of returning a code.
                result.Code = 1;
                result.Message = "";
                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(JITReturnInfoCreateWarehouseReceiverReturnBat)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Builds one SUM(CASE ...) expression for each size number from 1 to sizeCount, with a
        /// line break before each and commas between them. With sizeCount 3, SizePre "B." and
        /// QuePre "A.", it gives three sums testing B.FieldName against 'S1', 'S2' and 'S3' and
        /// adding A.Quantity.
        /// </summary>
        private string GetRowSizeStringForCol(int sizeCount, string SizePre, string QuePre, string asName)
        {
            StringBuilder s = new StringBuilder();
            s.Clear();
            for (int j = 1; j <= sizeCount; j++)
            {
                s.AppendLine();
                if (j > 1)
                {
                    s.Append(",");
                }
                s.Append(string.Format("SUM((CASE WHEN {0}FieldName='S{1}' THEN {2}Quantity ELSE 0 END)) {3}", SizePre, j, QuePre, asName));
            }
            return s.ToString();
        }

        /// <summary>
        /// 匹配多余批零
        /// </summary>
        /// <param name="dsInfo"></param>
        /// <returns></returns>
        private DataSet JITMatchOtherGoods(DataSet dsInfo)
        {
            // Shares the SSQuantity of rows marked ISNEWROW=1 out to existing renotices. Each
            // renotice can take up to its total Quantity minus its SSQuantity. Matched rows are
            // moved or split, any remainder goes to the last renotice visited, and leftover marked
            // rows are removed. All of this works on a copy, so the caller's DataSet keeps its
            // rows.
            DataSet ds = dsInfo.Copy();

            DataTable dt = ds.Tables[1];         //商品数据

            string FilterStr = "ISNEWROW=1";
            DataRow[] drOtherRows = dt.Select(FilterStr);
            string OtherLotNo = "";
            //如果不需要匹配，则直接返回
            if (drOtherRows.Length == 0) return dsInfo;
            // Groups are built once, before any row is moved. Rows assigned later do not join a
            // group's set of rows during this loop.
            var groups = dt.GroupRowsBy(s => s["RenoticeID"].ConvertToString().Trim());
            foreach (var gdrRenotice in groups)
            {
                // The marked rows are selected again for each renotice, so rows already assigned
                // to an earlier renotice are left out.
                drOtherRows = dt.Select(FilterStr);    //已匹配到前面提货单的行不再参与
                int allNewQuantity = drOtherRows.Sum(sum => sum["SSQuantity"].ConvertToInt()); //新增的JIT多余批零
                // The loop stops when the marked rows hold no positive SSQuantity in total.
                if (allNewQuantity <= 0) break;

                if (string.IsNullOrWhiteSpace(gdrRenotice.Key)) continue;
                OtherLotNo = gdrRenotice.Key;
                int comparSSQuantity = gdrRenotice.Sum(sum => sum["SSQuantity"].ConvertToInt());    //提货单下的批零
                int complsQuantity = gdrRenotice.Sum(sum => sum["Quantity"].ConvertToInt());    //提货单下的配货
                // The room for each renotice is its Quantity total minus its SSQuantity total.
                // With Quantity 10 and SSQuantity 6, it can take 4 more.
                int curCheckSSQuantity = complsQuantity - comparSSQuantity;   //当前提货单下的可用批零数
                foreach (DataRow drOther in drOtherRows)
                {
                    if (curCheckSSQuantity <= 0) break;    //当前的可用批零数用完

                    string otherBarCode = drOther["BarCode"].ConvertToString();    //当前货单的条形码
                    //if a first 如果没有找到与正在循环的JIT货单中的条码相同的数据，则可能存在可匹配的单
                    DataRow dr = gdrRenotice.FirstOrDefault(a => otherBarCode.Equals(a["BarCode"].ConvertToString()));
                    if (dr == null)
                    {
                        int thisOrderOtherSSQuantity = drOther["SSQuantity"].ConvertToInt();
                        if (thisOrderOtherSSQuantity > 0)
                        {
                            // When a row holds more than the remaining room, a new row carrying
                            // only the room is added to this renotice, and the marked row keeps
                            // the rest. With room 1 and a row of 5, the new row gets 1 and the
                            // marked row is left with 4. The new row copies only goods, colour,
                            // length, size and barcode, so its other columns keep the table's
                            // defaults.
                            if (thisOrderOtherSSQuantity > curCheckSSQuantity)
                            {
                                DataRow drinsert = dt.NewRow();
                                drinsert["RenoticeID"] = gdrRenotice.Key;
                                drinsert["ISNEWROW"] = 0;
                                drinsert["SSQuantity"] = curCheckSSQuantity;
                                drOther.CopyTo(drinsert, new string[] { "Goods_no", "ColorID", "Long", "Size", "BarCode" });
                                dt.Rows.Add(drinsert);
                                thisOrderOtherSSQuantity -= curCheckSSQuantity;
                                drOther["SSQuantity"] = thisOrderOtherSSQuantity;
                                break;
                            }
                            //Else b 否则单据内匹配多余商品即可，并写回值
                            else
                            {
                                // A row that fits is moved whole into this renotice, and the room
                                // shrinks by its amount. With room 4 and a row of 3, 1 is left for
                                // the next marked row.
                                drOther["RenoticeID"] = gdrRenotice.Key;
                                drOther["ISNEWROW"] = 0;
                                curCheckSSQuantity -= thisOrderOtherSSQuantity;
                            }
                        }
                    }
                }
            }
            //循环处理没能成功匹配的数据
            var ndrOtherRows = drOtherRows.Where(a => a["ISNEWROW"].ConvertToInt() == 1 && a["SSQuantity"].ConvertToInt() > 0);
            // Marked rows still left with a positive SSQuantity go to OtherLotNo, the last
            // non-blank renotice visited. That value is empty if none was visited.
            foreach (var aDr in ndrOtherRows)
            {
                aDr["RenoticeID"] = OtherLotNo;
                aDr["ISNEWROW"] = 0;
            }

            //清除掉所有的多余数据的行
            drOtherRows = dt.Select(FilterStr);
            // Rows still marked at this point have no positive SSQuantity. They are removed from
            // the end backwards, so removing one does not shift the rows still to be removed.
            for (int i = drOtherRows.Length - 1; i >= 0; i--)
            {
                dt.Rows.Remove(drOtherRows[i]);
            }
            // AcceptChanges makes the added, edited and removed rows the table's current state,
            // with no pending row changes.
            ds.AcceptChanges();
            return ds;
        }
        /// <summary>
        /// 获取需要形成退货通知单的 订单号集方
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public ResultDataSet GetJITReturnOrder(string userNo)
        {
            // Lists notices that still have at least one goods line without a type 3 receipt,
            // meaning notices still waiting for the receipt that the create method writes. The
            // userNo argument is not read in this method.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            result.Result = new DataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    #region 退货通知单主表
                    sb.Clear();
                    sb.AppendLine("SELECT A.KSCustomer_ID,E.SellerNo,A.VendorID,A.ReturnSn");
                    // The purchase-order list is the same comma-joined, distinct set built in
                    // GetJITReturnInfo.
                    sb.AppendLine(",VipPoOrderID = stuff((SELECT ',' + VipPoOrderID FROM  KS2_JItReturnInfoGoods WHERE ReturnSn= A.ReturnSn GROUP BY VipPoOrderID FOR XML PATH('')),1,1,''),A.WareHouseCode,A.ReturnType");
                    sb.AppendLine(",CASE WHEN A.PayType=0 THEN '货到付款' WHEN A.PayType=1 THEN '现付月结' ELSE CAST(A.PayType AS VARCHAR(20)) END PayType,A.Consignee,A.Country,A.State,A.City,A.Region,A.Town,A.Address,A.PostCode");
                    sb.AppendLine(",A.Telephone,A.Mobile,A.ToEmail,A.CcEmail,CAST(ISNULL(A.SelfReference,0) AS Bit) SelfReference,A.OutTime,A.TotalCases");
                    sb.AppendLine("FROM KS2_JItReturnInfo A");
                    sb.AppendLine("LEFT JOIN KS2_Customer E ON A.KSCustomer_ID=E.KSCustomer_ID");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods CA WHERE CA.ReturnSn=A.ReturnSn AND NOT EXISTS(SELECT 1 FROM PuReceipt CB WHERE CB.[Type]=3 AND CA.RenoticeID=CB.RenoticeID))");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "Main";
                        result.Result.Tables.Add(dt);
                    }
                    #endregion
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(GetJITReturnInfoByReturnSn)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion 
        #region JIT修改销售合同号

        /// <summary>
        /// 根据PO获取销售合同号
        /// </summary>
        /// <param name="dtPickNo"></param>
        /// <returns></returns>
        public DataSet GetPoCooperationNo(DataTable dtPickNo, string ksCustomer_ID)
        {
            // Returns Po_No and Cooperation_No for each given purchase order whose cooperation
            // number belongs to the given customer. The input table must have a Po_No column.
            DataSet result = new DataSet();
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string NtmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtPickNo);
                    sb.Clear();
                    sb.AppendLine(" SELECT A.Po_No, A.Cooperation_No");
                    sb.AppendLine(" FROM KS2_JitPoOrder A");
                    sb.AppendLine(" INNER JOIN [" + NtmpTable + "] B ON A.Po_No=B.Po_No");
                    // Both joins are inner, so an order whose cooperation number is not registered
                    // for this customer is left out rather than returned with a null.
                    sb.AppendLine(" INNER JOIN KS2_JITCooperationNo C ON A.Cooperation_No=C.CooperationNo");
                    sb.AppendLine(" WHERE 1 = 1");
                    sb.AppendLine("     AND C.KSCustomer_ID = @KSCustomer_ID ");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        result.Tables.Add(db.ExecuteDataSet(dbCommand).Tables[0].Copy());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetPoCooperationNo)", ex, sb.ToString());
                throw ex;
            }
            // The result is returned after the using block. An exception never reaches this line,
            // because the catch rethrows.
            return result;
        }

        #endregion

        #region JITX 改仓申请工单

        public ResultDataSet GetJITXChangeWarhouseData(string retailOrderID, string sEOrderID)
        {
            // Returns three tables for a JITX warehouse-change screen: the order's current data,
            // the platform warehouses of the same type, and the full list of mapped warehouses.
            // The first two read the order by @EOrderID.
            ResultDataSet result = new ResultDataSet();
            result.Result = new DataSet();
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sbSql.Clear();
                    sbSql.AppendLine("SELECT A.OrderSn, A.KSCustomer_ID, A.VendorID, cw.CooperationNo");
                    sbSql.AppendLine("     , A.WarehouseCode, WphWh.Warehouse_Name SendWareName, A.Warehouse_No, wh.Warehouse_Na, ct.Abbrev");
                    sbSql.AppendLine("     , ISNULL(A.Is_Store_Delivery, 0) Is_Store_Delivery, A.[Status], A.Reason");
                    sbSql.AppendLine(" FROM KS2_JitXDeliveryOrder A");
                    // The inner join to the cooperation-warehouse mapping drops orders whose
                    // warehouse code has no mapping for their customer.
                    sbSql.AppendLine("     INNER JOIN KS2_JitXCooperationNoWarehouse cw ON cw.KSCustomer_ID = a.KSCustomer_ID AND cw.WarehouseCode = a.WarehouseCode");
                    sbSql.AppendLine("     LEFT JOIN KS2_JitXWarehouse WphWh ON WphWh.WarehouseCode = a.WarehouseCode");
                    // Warehouse_No holds a warehouse number when Is_Store_Delivery is 0 and a
                    // customer id when it is 1. Each LEFT JOIN fires only for its own case, so
                    // only one of Warehouse_Na and Abbrev is filled.
                    sbSql.AppendLine("     LEFT JOIN Warehouse wh ON wh.Warehouse_No = a.Warehouse_No AND a.Is_Store_Delivery = 0");
                    sbSql.AppendLine("     LEFT JOIN Customer ct ON ct.Customer_ID = a.Warehouse_No AND a.Is_Store_Delivery = 1");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine("     AND a.OrderSn = @EOrderID ");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "EOrderID", DbType.AnsiString, sEOrderID);

                        DataTable dt = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dt.TableName = "JitXChangeWarhouse";
                        result.Result.Tables.Add(dt);
                    }

                    sbSql.Clear();
                    sbSql.AppendLine("SELECT a.WarehouseCode, a.Warehouse_Name SendWareName ");
                    sbSql.AppendLine("     From KS2_JitXWarehouse a");
                    sbSql.AppendLine(" WHERE 1=1");
                    // Only warehouses whose Warehouse_Type equals the order's Is_Store_Delivery
                    // are offered, with null treated as 0 on both sides.
                    sbSql.AppendLine("     AND Exists(SELECT 1 FROM KS2_JitXDeliveryOrder WHERE ISNULL(Is_Store_Delivery, 0) = ISNULL(a.Warehouse_Type, 0) AND OrderSn = @EOrderID )");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "EOrderID", DbType.AnsiString, sEOrderID);

                        DataTable dt = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dt.TableName = "WphShopWarehouse";
                        result.Result.Tables.Add(dt);
                    }

                    sbSql.Clear();
                    // ItemDescription takes the warehouse name for type 0 and the customer short
                    // name for type 1. This follows the same rule as the joins below.
                    sbSql.AppendLine("SELECT a.WarehouseCode, a.Warehouse_No, (CASE WHEN ISNULL(a.Warehouse_Type, 0) = '0' THEN wh.Warehouse_Na ELSE ct.Abbrev END) ItemDescription, a.Warehouse_Type");
                    sbSql.AppendLine("     From KS2_JitXWarehouse a");
                    sbSql.AppendLine("         LEFT JOIN Warehouse wh ON wh.Warehouse_No = a.Warehouse_No AND a.Warehouse_Type = 0");
                    sbSql.AppendLine("         LEFT JOIN Customer ct ON ct.Customer_ID = a.Warehouse_No AND a.Warehouse_Type = 1");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;

                        DataTable dt = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dt.TableName = "JitXWarehouse";
                        result.Result.Tables.Add(dt);
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_VIPJITOrderProcess(GetJITXChangeWarhouseData)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 审核操作（申请工单、修改防止自动派单发货、修改改仓配置信息)
        /// </summary>
        /// <param name="ds">改仓申请信息</param>
        /// <param name="userNo">操作人id</param>
        /// <returns></returns>
        public ResultString JITXChangeWarhouseApply(DataSet ds, string userNo)
        {
            // Saves a warehouse-change request. It inserts every request row, then locks the
            // retail order from the first row and changes its warehouse, and writes a remark log
            // entry. All three steps commit together. The returned result is never filled.
            ResultString result = new ResultString();
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            DbCommand dbCommand;
            StringBuilder sbSql = new StringBuilder();
            string retailOrderID = string.Empty;
            int is_Store_Delivery = 0;
            string eOrderID = string.Empty;
            string newKsWarehouse = string.Empty;
            string newSendWarehouseCode = string.Empty;
            try
            {
                using (conn = db.CreateConnection())
                {
                    conn.Open();
                    // The request table is loaded before BeginTransaction, so only the three
                    // writes below belong to the transaction.
                    string apply_tmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, ds.Tables[0]);
                    DbTransaction tran = conn.BeginTransaction();

                    #region 创建工单申请记录
                    sbSql.Clear();
                    sbSql.AppendLine("INSERT INTO [KS2_JitXChangeWarehouseApply] ( Order_Sn, RetailOrderID, KSCustomer_ID, Operator, CooperationNo, Vendor_ID ");
                    sbSql.AppendLine("                 , Is_Store_Delivery, OldWarehouseCode, OldWarehouseNo, NewWarehouseCode, NewWarehouseNo ");
                    sbSql.AppendLine("                 , ApplyReason, ApplyRemark, ApplyTime, ApplyWorkflow_sn, ApplyRequest_id, ApplyError_code, ApplyError_msg, ApplyResult ");
                    sbSql.AppendLine("                 ) ");
                    // The request columns map by position: EOrderID becomes Order_Sn,
                    // NewSendWarehouseCode becomes NewWarehouseCode, and NewKsWarehouse becomes
                    // NewWarehouseNo. The input table needs every column named in this SELECT.
                    sbSql.AppendLine("SELECT a.EOrderID, a.RetailOrderID, a.KsCustomerID, @Operator, a.CooperationNo, a.VendorID");
                    sbSql.AppendLine("                 , a.Is_Store_Delivery, a.OldWarehouseCode, a.OldWarehouseNo, a.NewSendWarehouseCode, a.NewKsWarehouse");
                    sbSql.AppendLine("                 , a.ApplyReason, a.ApplyRemark, a.ApplyTime, a.ApplyWorkflow_sn, a.ApplyRequest_id, a.ApplyError_code, a.ApplyError_msg, a.ApplyResult ");
                    sbSql.AppendLine("FROM [" + apply_tmpTable + "] a ");
                    using (dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, userNo);
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = tran;
                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion
                    // Only the first request row decides which retail order is locked and changed.
                    // Further rows are stored in the insert above but leave their orders
                    // untouched.
                    retailOrderID = ds.Tables[0].Rows[0]["RetailOrderID"].ConvertToString().Trim();
                    eOrderID = ds.Tables[0].Rows[0]["EOrderID"].ConvertToString().Trim();
                    newKsWarehouse = ds.Tables[0].Rows[0]["NewKsWarehouse"].ConvertToString().Trim();
                    is_Store_Delivery = ds.Tables[0].Rows[0]["Is_Store_Delivery"].ConvertToInt();
                    newSendWarehouseCode = ds.Tables[0].Rows[0]["NewSendWarehouseCode"].ConvertToString();

                    #region 修改仓库信息/防止系统自动派单发货
                    string whSql = "";
                    // A warehouse delivery, value 0, stores the new value as Warehouse_No and
                    // clears Customer_id. Any other value stores it as Customer_id and clears
                    // Warehouse_No.
                    if (is_Store_Delivery == 0) whSql = ", Warehouse_No = @NewKsWarehouse, Customer_id = ''";
                    else whSql = ", Warehouse_No = '', Customer_id = @NewKsWarehouse";
                    sbSql.Clear();
                    sbSql.AppendLine("UPDATE KS2_RetailOrder");
                    // IsLock is set to 1 in the same UPDATE as the new warehouse. The order
                    // changes only when both RetailOrderID and EOrderID match.
                    sbSql.AppendFormat("     SET IsLock = 1 {0} \n", whSql);
                    sbSql.AppendFormat("       , WarehouseCode = @NewSendWarehouseCode \n");
                    sbSql.AppendLine("WHERE RetailOrderID = @RetailOrderID");
                    sbSql.AppendLine("     AND EOrderID = @EOrderID");

                    using (dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        db.AddInParameter(dbCommand, "EOrderID", DbType.AnsiString, eOrderID);

                        db.AddInParameter(dbCommand, "NewSendWarehouseCode", DbType.AnsiString, newSendWarehouseCode);
                        db.AddInParameter(dbCommand, "NewKsWarehouse", DbType.AnsiString, newKsWarehouse);

                        dbCommand.Connection = conn;
                        dbCommand.Transaction = tran;
                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion

                    #region 插入改仓log日志
                    //插入log日志
                    sbSql.Clear();
                    // The log row gets a new GUID id, the server time and LogType 1, with a fixed
                    // remark text.
                    sbSql.AppendLine("INSERT INTO [KS2_RetailOrderRemarkLog] ([AutoID], [RetailOrderID], [Remark], [Operator], [LogType], [ModifyTime]");
                    sbSql.AppendLine("         ) VALUES ( newID(), @RetailOrderID, @Remark, @Operator, @LogType, GETDATE() )");

                    using (dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        db.AddInParameter(dbCommand, "Remark", DbType.AnsiString, "唯品会JITX订单改仓工单申请");
                        db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, userNo);
                        db.AddInParameter(dbCommand, "LogType", DbType.Int32, 1);

                        dbCommand.Connection = conn;
                        dbCommand.Transaction = tran;
                        dbCommand.ExecuteNonQuery();
                    }
                    #endregion

                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("VIPJITOrderProcess(JITXChangeWarhouseApply)", ex, sbSql.ToString());
                throw ex;
            }
            return result;
        }

        #endregion
    }
}
