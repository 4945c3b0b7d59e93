/*
 * Tests for JIT upload bookkeeping and JITX warehouse-change requests. Each test seeds its own
 * rows through Sql, makes one or more calls on process, and then checks either the returned
 * DataSet or tables read back with aggregate queries. UploadedOrders and JitxOrders are the two
 * seed sets. FailedOrders and Apply are shortcuts: one reads the failure list and the other builds
 * a one-row request.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace KingshopServer.Tests
{
    public class UploadAndJitxTests : DatabaseTest
    {
        /// <summary>
        /// R1, R2 of the VIP JIT shop KS1 (platform 17) and R3 of a Taobao shop, each with a receipt number and an
        /// upload log; R2's delivery was uploaded.
        /// </summary>
        private void UploadedOrders()
        {
            // R4 has no receipt number and no upload log, and R3 belongs to the Taobao shop with
            // no PO. Together with the delivered R2, these are the rows the failure query must
            // drop.
            Sql(@"INSERT INTO KS2_Platform VALUES (17, '唯品会JIT'), (1, '淘宝');
                  INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID) VALUES ('KS1', 17), ('KS2', 1);
                  INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, VipPoOrderID, KSCustomer_ID, OrderStatusID, OperatorStatusID) VALUES
                  ('R1', 'PICK1', 'PO1', 'KS1', 2, 1), ('R2', 'PICK2', 'PO1', 'KS1', 2, 1), ('R3', 'T3', NULL, 'KS2', 2, 1), ('R4', 'PICK4', 'PO1', 'KS1', 2, 1);
                  INSERT INTO WPH_McsOrdersVipShopReceiptNo VALUES ('R1', 'RN1'), ('R2', 'RN2'), ('R3', 'RN3');
                  INSERT INTO KS2_JITOrderUploadLog (RetailOrderID, DetailStatus, DeliveryStatus, ErrorMsg) VALUES
                  ('R1', 1, 0, '超时'), ('R2', 1, 1, NULL), ('R3', 1, 0, NULL);");
        }

        private string[] FailedOrders()
        {
            // Only the RetailOrderID column is kept, so asserts can compare order ids without
            // depending on the column layout.
            return process.FindSyncFailOrder(Filter(), "u1").Result.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["RetailOrderID"]).ToArray();
        }

        [Fact]
        public void FindSyncFailOrder_GivesVipOrdersWhoseDeliveryUploadFailed()
        {
            UploadedOrders();

            // Single() fails if anything besides R1 comes back, so this call checks the exclusions
            // as well as the row's content.
            DataRow dr = process.FindSyncFailOrder(Filter(), "u1").Result.Tables[0].Rows.Cast<DataRow>().Single();

            // The two status words stand where the seed has OrderStatusID 2 and OperatorStatusID
            // 1, so the query returns names in place of those codes.
            Assert.Equal(new object[] { 0, 17, "KS1", "唯品会JIT", "R1", "PICK1", "PO1", "RN1", "已完成", "已审批", 1, 0, "超时" }, dr.ItemArray);
        }

        [Fact]
        public void SaveUploadStatus_UpdatesOrInsertsDetailAndSetsDelivery()
        {
            UploadedOrders();

            // R1 already has a log row, so it is updated. R4 has none, so a row is inserted.
            process.SaveUploadDetailStatus(Table("RetailOrderID,DetailStatus,ErrorMsg", new object[] { "R1", 2, "明细失败" }, new object[] { "R4", 1, "" }));
            // The filter keeps rows whose DetailTime was set plus R2 and R3. The result therefore
            // shows R1 and R4 stamped by the save while R2 and R3 are unchanged. COALESCE prints a
            // NULL and an empty ErrorMsg the same way.
            Assert.Equal("R1:2:明细失败,R2:1:,R3:1:,R4:1:", Sql("SELECT string_agg(RetailOrderID || ':' || DetailStatus || ':' || COALESCE(ErrorMsg, ''), ',' ORDER BY RetailOrderID) FROM KS2_JITOrderUploadLog WHERE DetailTime IS NOT NULL OR RetailOrderID IN ('R2', 'R3')"));

            // Delivery status is keyed by the receipt number, here R1's RN1. The failure message
            // replaces the earlier one, as the next read of the first failed row shows.
            process.SaveUploadDeliveryStatus("RN1", false, "仓库未收");
            Assert.Equal("仓库未收", process.FindSyncFailOrder(Filter(), "u1").Result.Tables[0].Rows[0]["ErrorMsg"]);
            // Success sets DeliveryStatus to 1, which takes R1 out of the failure list and stamps
            // DeliveryTime.
            process.SaveUploadDeliveryStatus("RN1", true, "");
            Assert.Empty(FailedOrders());
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM KS2_JITOrderUploadLog WHERE RetailOrderID = 'R1' AND DeliveryStatus = 1 AND DeliveryTime IS NOT NULL"));
        }

        [Fact]
        public void GetPoCooperationNo_GivesTheCustomersContractNumbers()
        {
            // PO3 uses KS1's contract C1 but is not asked for. PO2 is asked for, but its contract
            // C2 belongs to KS2. Only PO1 meets both conditions.
            Sql(@"INSERT INTO KS2_JitPoOrder (Po_No, Cooperation_No) VALUES ('PO1', 'C1'), ('PO2', 'C2'), ('PO3', 'C1');
                  INSERT INTO KS2_JITCooperationNo VALUES ('C1', 'KS1'), ('C2', 'KS2');");

            DataTable dt = process.GetPoCooperationNo(Table("Po_No", new object[] { "PO1" }, new object[] { "PO2" }), "KS1").Tables[0];

            Assert.Equal(new object[] { "PO1", "C1" }, dt.Rows.Cast<DataRow>().Single().ItemArray);
        }

        private void JitxOrders()
        {
            // VIP_MD is the only code flagged 1 and maps to the customer CU1 instead of a
            // warehouse. Accordingly R1 fills Warehouse_No and R2 fills Customer_id. KS1 has
            // cooperation numbers only for VIP_BJ and VIP_MD.
            Sql(@"INSERT INTO Warehouse VALUES ('W01', '北京总仓'), ('W02', '广州总仓');
                  INSERT INTO Customer VALUES ('CU1', '天河店');
                  INSERT INTO KS2_JitXWarehouse VALUES ('VIP_BJ', '北京仓', 'W01', 0), ('VIP_GZ', '广州仓', 'W02', 0), ('VIP_MD', '门店仓', 'CU1', 1);
                  INSERT INTO KS2_JitXCooperationNoWarehouse VALUES ('KS1', 'VIP_BJ', 'CO1'), ('KS1', 'VIP_MD', 'CO2');
                  INSERT INTO KS2_JitXDeliveryOrder VALUES ('X1', 'KS1', 'V1', 'VIP_BJ', 'W01', 0, '待发货', NULL), ('X2', 'KS1', 'V1', 'VIP_MD', 'CU1', 1, '待发货', NULL);
                  INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, KSCustomer_ID, Warehouse_No, Customer_id, WarehouseCode, IsLock) VALUES
                  ('R1', 'X1', 'KS1', 'W01', '', 'VIP_BJ', 0), ('R2', 'X2', 'KS1', '', 'CU1', 'VIP_MD', 0);");
        }

        [Fact]
        public void GetJITXChangeWarhouseData_GivesOrderWarehousesOfItsTypeAndMappings()
        {
            JitxOrders();

            DataSet ds = process.GetJITXChangeWarhouseData("R1", "X1").Result;
            // CO1 comes through KS1 and VIP_BJ, and the name in the eighth column comes through
            // W01.
            Assert.Equal(new object[] { "X1", "KS1", "V1", "CO1", "VIP_BJ", "北京仓", "W01", "北京总仓", DBNull.Value, 0, "待发货", DBNull.Value },
                ds.Tables["JitXChangeWarhouse"].Rows.Cast<DataRow>().Single().ItemArray);
            // Only codes with the order's own flag are offered, so the non-store order X1 sees the
            // two codes flagged 0.
            Assert.Equal("VIP_BJ,VIP_GZ", string.Join(",", ds.Tables["WphShopWarehouse"].Rows.Cast<DataRow>().Select(r => r["WarehouseCode"]).OrderBy(c => c)));
            // Names are drawn from both the Warehouse and Customer tables and sorted by code.
            Assert.Equal("北京总仓,广州总仓,天河店", string.Join(",", ds.Tables["JitXWarehouse"].Select("", "WarehouseCode").Select(r => r["ItemDescription"])));

            DataSet store = process.GetJITXChangeWarhouseData("R2", "X2").Result;
            Assert.Equal("天河店", store.Tables["JitXChangeWarhouse"].Rows[0]["Abbrev"]);
            Assert.Equal("VIP_MD", store.Tables["WphShopWarehouse"].Rows.Cast<DataRow>().Single()["WarehouseCode"]);
        }

        private static DataSet Apply(string retailOrderID, string eOrderID, int isStoreDelivery, string newCode, string newWarehouse)
        {
            DataSet ds = new DataSet();
            // Only the order ids, the store flag and the new targets vary between calls. Customer,
            // contract, vendor and old warehouse values are fixed.
            ds.Tables.Add(Table("EOrderID,RetailOrderID,KsCustomerID,CooperationNo,VendorID,Is_Store_Delivery,OldWarehouseCode,OldWarehouseNo,NewSendWarehouseCode,NewKsWarehouse,ApplyReason,ApplyRemark,ApplyTime,ApplyWorkflow_sn,ApplyRequest_id,ApplyError_code,ApplyError_msg,ApplyResult",
                new object[] { eOrderID, retailOrderID, "KS1", "CO1", "V1", isStoreDelivery, "VIP_BJ", "W01", newCode, newWarehouse, "缺货", "", new DateTime(2026, 12, 10, 8, 0, 0), "WF1", "REQ1", "", "", "1" }));
            return ds;
        }

        [Fact]
        public void JITXChangeWarhouseApply_RecordsLocksAndMovesTheOrder()
        {
            JitxOrders();

            process.JITXChangeWarhouseApply(Apply("R1", "X1", 0, "VIP_GZ", "W02"), "u1");
            // The store order moves to CU2, which exists in no seeded table.
            process.JITXChangeWarhouseApply(Apply("R2", "X2", 1, "VIP_MD", "CU2"), "u1");

            Assert.Equal("X1 R1 u1 VIP_GZ W02 2026-12-10 08:00:00|X2 R2 u1 VIP_MD CU2 2026-12-10 08:00:00",
                Sql("SELECT string_agg(concat_ws(' ', Order_Sn, RetailOrderID, Operator, NewWarehouseCode, NewWarehouseNo, ApplyTime), '|' ORDER BY Order_Sn) FROM KS2_JitXChangeWarehouseApply"));
            // concat_ws keeps empty strings, so each double space marks an empty column. For R1
            // the new number goes to Warehouse_No, while for the store order it goes to
            // Customer_id. Both orders end up locked.
            Assert.Equal("R1 1 W02  VIP_GZ|R2 1  CU2 VIP_MD",
                Sql("SELECT string_agg(concat_ws(' ', RetailOrderID, IsLock, Warehouse_No, Customer_id, WarehouseCode), '|' ORDER BY RetailOrderID) FROM KS2_RetailOrder"));
            // Each apply also writes one remark log row with LogType 1 for its order.
            Assert.Equal("R1 u1 1|R2 u1 1",
                Sql("SELECT string_agg(concat_ws(' ', RetailOrderID, Operator, LogType), '|' ORDER BY RetailOrderID) FROM KS2_RetailOrderRemarkLog WHERE Remark = '唯品会JITX订单改仓工单申请' AND ModifyTime IS NOT NULL"));
        }
    }
}
