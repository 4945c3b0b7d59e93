/*
 * Tests the JIT return-notice queries and the warehouse receipt that closes them, each on a fresh
 * database copy loaded by the constructor. In these tests a return notice shows as finished once
 * its receive notices have posted receipts, and shop KS9, whose status is 1, stays out of every
 * list. Received builds the client's DataSet of received quantities from
 * GetJITReturnInfoByReturnSn. The two receipt tests post that DataSet and check the bills, goods,
 * label links and retail orders it produces.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Core;
using Xunit;

namespace KingshopServer.Tests
{
    /// <summary>
    /// Return notice RS1 (shop KS1) has the receive notices RN1 (PO1: 3 M and 2 L of G1) and RN3 (PO2 of shop KS2:
    /// 1 M); RS2 has RN2 (PO1: 4 M); RS9 belongs to a disabled shop.
    /// </summary>
    public class ReturnTests : DatabaseTest
    {
        public ReturnTests()
        {
            // Every line is priced 50, and RS1 reaches into PO2, which belongs to shop KS2.
            Sql(@"INSERT INTO KS2_Customer (KSCustomer_ID, SellerNo, Status) VALUES ('KS1', 'S1', 0), ('KS2', 'S2', 0), ('KS9', 'S9', 1);
                  INSERT INTO KS2_JitPoOrder (Po_No, KSCustomer_ID, Cooperation_No) VALUES ('PO1', 'KS1', 'C1'), ('PO2', 'KS2', 'C2');
                  INSERT INTO KS2_JItReturnInfo (ReturnSn, KSCustomer_ID, VendorID, WareHouseCode, PayType) VALUES
                  ('RS1', 'KS1', 'V1', 'VIP_NH', 0), ('RS2', 'KS1', 'V1', 'VIP_NH', 1), ('RS9', 'KS9', 'V1', 'VIP_NH', 0);
                  INSERT INTO KS2_JItReturnInfoGoods (ReturnSn, RenoticeID, VipPoOrderID, Goods_no, ColorID, Long, Size, BarCode, Quantity, UnitPrice) VALUES
                  ('RS1', 'RN1', 'PO1', 'G1', 'C1', '', 'M', 'BCM', 3, 50), ('RS1', 'RN1', 'PO1', 'G1', 'C1', '', 'L', 'BCL', 2, 50),
                  ('RS1', 'RN3', 'PO2', 'G1', 'C1', '', 'M', 'BCM', 1, 50), ('RS2', 'RN2', 'PO1', 'G1', 'C1', '', 'M', 'BCM', 4, 50);
                  INSERT INTO Renotice VALUES ('RN1', 'PO1', 'W01', 'CU1', '2026-12-01'), ('RN2', 'PO1', 'W01', 'CU1', '2026-12-05'), ('RN3', 'PO2', 'W01', 'CU1', '2026-12-01');
                  INSERT INTO Warehouse VALUES ('W01', '北京总仓');
                  INSERT INTO Goods (Goods_No, Goods_Name, UnitPrice, TaxRate, SizeClass) VALUES ('G1', '连衣裙', 199, 0.13, 'SC'), ('G2', '衬衫', 99, 0.13, 'SC');
                  INSERT INTO SizeClassDetail VALUES ('SC', 'M', 'S1'), ('SC', 'L', 'S2');
                  INSERT INTO DictColor VALUES ('C1', '红色');
                  INSERT INTO GoodsColor VALUES ('G1', 'C1'), ('G2', 'C1');");
        }

        private void ReceivedAndPosted(string renoticeID)
        {
            // Adds a posted receipt of type 3 for the notice, whose ID is "W" followed by the
            // notice number.
            Sql("INSERT INTO PuReceipt (PuReceiptID, Type, RenoticeID, Posted, Receipt_Date) VALUES ('W' || '" + renoticeID + "', 3, '" + renoticeID + "', 1, '2026-12-06')");
        }

        private string[] ReturnSns(DataTable dt)
        {
            return dt.Rows.Cast<DataRow>().Select(r => (string)r["ReturnSn"]).OrderBy(r => r).ToArray();
        }

        private DataTable Notices(DataSet filter)
        {
            return process.FindByPageIndexForReturnInfo(filter, 0, 10, "u1").Result.Tables["KS2_JItReturnInfo"];
        }

        [Fact]
        public void FindReturnInfo_FiltersCountsAndPagesNotices()
        {
            ReceivedAndPosted("RN2");

            Assert.Equal(2, process.FindCountForReturnInfo(Filter(), "u1").Result.ConvertToInt());
            DataSet page = process.FindByPageIndexForReturnInfo(Filter(), 0, 10, "u1").Result;
            DataRow rs1 = page.Tables["KS2_JItReturnInfo"].Select("ReturnSn='RS1'").Single();
            // RS1 joins both of its POs, counts 3 + 2 + 1 = 6 pieces and totals 6 × 50 = 300 as a
            // decimal. PayType 0 shows as a text label.
            Assert.Equal(new object[] { "PO1,PO2", "未完成", "货到付款", 6L, 300m }, new[] { "VipPoOrderID", "FinishStatus", "PayType", "TotalQuantity", "TotalUnitPrice" }.Select(c => rs1[c]));
            // RN2 has a posted receipt, so RS2 counts as finished.
            Assert.Equal("已完成", page.Tables["KS2_JItReturnInfo"].Select("ReturnSn='RS2'").Single()["FinishStatus"]);
            // The goods table holds RS1's three lines and RS2's one.
            Assert.Equal(4, page.Tables["KS2_JItReturnInfoGoods"].Rows.Count);
            // Each receive notice takes its warehouse name from Warehouse.
            Assert.Equal("RN1,RN2,RN3", string.Join(",", page.Tables["ReturnInfo"].Select("Warehouse_Na='北京总仓'", "RenoticeID").Select(r => r["RenoticeID"])));

            // Page 2 of size 1 holds RS2, after RS1.
            Assert.Equal(new[] { "RS2" }, ReturnSns(process.FindByPageIndexForReturnInfo(Filter(), 2, 1, "u1").Result.Tables["KS2_JItReturnInfo"]));
            Assert.Equal(new[] { "RS2" }, ReturnSns(Notices(Filter("Status", "1"))));
            // Status 0 keeps unfinished notices and 1 keeps finished ones. VipPoOrderID matches a
            // notice through any of its lines.
            Assert.Equal(1, process.FindCountForReturnInfo(Filter("Status", "0"), "u1").Result.ConvertToInt());
            Assert.Equal(new[] { "RS1" }, ReturnSns(Notices(Filter("Status", "0"))));
            Assert.Equal(new[] { "RS1" }, ReturnSns(Notices(Filter("VipPoOrderID", "PO2"))));
            DataSet otherShop = Filter();
            DataTable customers = Table("KSCustomer_ID", new object[] { "KS2" });
            customers.TableName = "dtKSCustomer_ID";
            otherShop.Tables.Add(customers);
            // Filtering by shop KS2 finds nothing, because both listed notices belong to KS1, even
            // though RS1 has a line of KS2's PO2.
            Assert.Equal(0, process.FindCountForReturnInfo(otherShop, "u1").Result.ConvertToInt());
        }

        [Fact]
        public void GetJITReturnInfoByReturnSn_GivesNoticeAndGoodsNotYetReceived()
        {
            // A receipt that is not posted still takes RN3 out of the goods left to receive.
            Sql("INSERT INTO PuReceipt (PuReceiptID, Type, RenoticeID) VALUES ('W1', 3, 'RN3')");

            DataSet ds = process.GetJITReturnInfoByReturnSn("RS1", "u1").Result;

            DataRow main = ds.Tables["Main"].Rows.Cast<DataRow>().Single();
            // TotalQuantity stays 6, which still includes RN3's piece.
            Assert.Equal(new object[] { "RS1", "W01", "CU1", 6L }, new[] { "ReturnSn", "RenoticeWarehouse_No", "RenoticeCustomer_id", "TotalQuantity" }.Select(c => main[c]));
            // Only RN1's two barcodes remain, each with its expected quantity, 0 received, and its
            // goods and color names.
            Assert.Equal("BCL:2:0:连衣裙:红色,BCM:3:0:连衣裙:红色", string.Join(",", ds.Tables["Goods"].Select("", "BarCode").Select(r => $"{r["BarCode"]}:{r["CYQuantity"]}:{r["SSQuantity"]}:{r["Goods_name"]}:{r["Color"]}")));
            // The label table comes back empty but with these columns, ready for scanned labels.
            Assert.Equal("RenoticeID,LabelNo,ScanTime,Goods_No,ColorID,Long,Size,Quantity,FieldName", string.Join(",", ds.Tables["GoodsLabel"].Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            Assert.Empty(ds.Tables["GoodsLabel"].Rows);
        }

        [Fact]
        public void GetJITReturnOrder_GivesNoticesWithGoodsNotReceived()
        {
            // RN2 now has a receipt, so RS2 has nothing left to receive.
            Sql("INSERT INTO PuReceipt (PuReceiptID, Type, RenoticeID) VALUES ('W1', 3, 'RN2')");

            DataTable dt = process.GetJITReturnOrder("u1").Result.Tables["Main"];

            Assert.Equal(new[] { "RS1" }, ReturnSns(dt));
            Assert.Equal("PO1,PO2", dt.Rows[0]["VipPoOrderID"]);
        }

        /// <summary>
        /// RS1 received, its rows in notice order as the client lists them: of RN1 2 M and 2 L, of RN3 1 M; one M
        /// of G2 came without a notice (ISNEWROW) and belongs to RN1, the notice with room for it.
        /// </summary>
        private DataSet Received()
        {
            DataSet ds = process.GetJITReturnInfoByReturnSn("RS1", "u1").Result;
            DataTable goods = ds.Tables["Goods"];
            // Removing and re-adding each row in RenoticeID order leaves the table's rows in
            // notice order.
            foreach (DataRow dr in goods.Select("", "RenoticeID"))
            {
                object[] values = dr.ItemArray;
                goods.Rows.Remove(dr);
                goods.Rows.Add(values);
            }
            // RN1 receives 2 of its 3 M and 2 of its 2 L, and RN3 receives its 1 M.
            goods.Select("RenoticeID='RN1' AND BarCode='BCM'").Single()["SSQuantity"] = 2;
            goods.Select("RenoticeID='RN1' AND BarCode='BCL'").Single()["SSQuantity"] = 2;
            goods.Select("RenoticeID='RN3'").Single()["SSQuantity"] = 1;
            DataRow other = goods.NewRow();
            // The values follow the Goods columns in order: a row with no notice that brings one
            // piece of G2.
            other.ItemArray = new object[] { "", "", "", null, "G2", "衬衫", "C1", "红色", "", "M", "BCX", 50m, 0m, 0, 1, 0, 1, 1 };
            goods.Rows.Add(other);
            // Adds an RN1 label scanned for 2 pieces of G1 in size M.
            ds.Tables["GoodsLabel"].Rows.Add("RN1", "L1", new DateTime(2026, 12, 9, 15, 0, 0), "G1", "C1", "", "M", 2, "S1");
            return ds;
        }

        [Fact]
        public void CreateWarehouseReceiverReturn_PostsOneBillPerNoticeAndBuildsRetailOrders()
        {
            // Turns on KS2_SystemVersion and gives each shop one KS2_Options key set to 1.
            Sql(@"INSERT INTO Options VALUES ('KS2_SystemVersion', '1');
                  INSERT INTO KS2_Options VALUES ('KS1', 'KS2_PureceiptPostedBuildOrder', '1'), ('KS2', 'KS2_PureceiptPostedBuildDealeReturn', '1');");

            Assert.Equal(1, process.JITReturnInfoCreateWarehouseReceiverReturnBat(Received(), "u1").Code);

            string day = DateTime.Now.ToString("yyMMdd");
            // A receipt number is W, today's yyMMdd and a three-digit serial. Only the first nine
            // characters are compared, so the serial's last digit does not matter; it is 1 or 2
            // depending on which notice was numbered first.
            Assert.Equal($"RN1:W{day}00x:1:W01:CU1:u1,RN3:W{day}00x:1:W01:CU1:u1", Sql(
                "SELECT string_agg(concat_ws(':', RenoticeID, left(PuReceiptID, 9) || 'x', Posted, Warehouse_No, Customer_ID, Poster), ',' ORDER BY RenoticeID) FROM PuReceipt WHERE Type = 3 AND Receipt_Date = to_char(LOCALTIMESTAMP, 'YYYY-MM-DD')"));
            // There is one bill per receive notice, two in all.
            Assert.Equal(2L, Sql("SELECT COUNT(DISTINCT PuReceiptID) FROM PuReceipt"));
            // PuReceiptGoods keeps the notice quantities: RN1 5 (3 M, 2 L) and RN3 1.
            Assert.Equal("RN1 G1 5 3 2|RN3 G1 1 1 0", Sql(
                "SELECT string_agg(concat_ws(' ', P.RenoticeID, G.Goods_No, G.Quantity, D.S1, D.S2), '|' ORDER BY P.RenoticeID) FROM PuReceipt P JOIN PuReceiptGoods G ON G.PuReceiptID = P.PuReceiptID JOIN PuReceiptDetail D ON D.PuReceiptGoodsID = G.PuReceiptGoodsID"));
            // The received goods are RN1 4 (2 M, 2 L), the G2 piece, and RN3 1. G2 goes to RN1,
            // which expected 5 and got 4, while RN3 got everything it expected.
            Assert.Equal("RN1 G1 4 2 2|RN1 G2 1 1 0|RN3 G1 1 1 0", Sql(
                "SELECT string_agg(concat_ws(' ', P.RenoticeID, G.Goods_No, G.Quantity, D.S1, D.S2), '|' ORDER BY P.RenoticeID, G.Goods_No) FROM PuReceipt P JOIN PuReceiptSSGoods G ON G.PuReceiptID = P.PuReceiptID JOIN PuReceiptSSDetail D ON D.PuReceiptSSGoodsID = G.PuReceiptSSGoodsID"));
            // The scanned label is linked to RN1's receipt, with its scan time.
            Assert.Equal("L1 店铺收退货单 RN1 2026-12-09 15:00:00", Sql(
                "SELECT concat_ws(' ', B.LabelNo, B.AccBillType, P.RenoticeID, B.ScanTime) FROM GoodsLabelBill B JOIN PuReceipt P ON P.PuReceiptID = B.AccBillNo"));
            // RN1's order, for KS1, gets both statuses with equal finish and check times. RN3's
            // order, for KS2, gets only an order status.
            Assert.Equal("RN1 KS1 PO1 已完成 已审批 1|RN3 KS2 PO2 已收货  0", Sql(
                @"SELECT string_agg(concat_ws(' ', P.RenoticeID, R.KSCustomer_ID, R.VipPoOrderID, S.Status, COALESCE(O.Status, ''), COALESCE((R.FinishTime = R.CheckTime)::int, 0)), '|' ORDER BY P.RenoticeID)
                  FROM KS2_RetailOrder R JOIN PuReceipt P ON P.PuReceiptID = R.PuReceiptID JOIN KS2_OrderStatus S ON S.ID = R.OrderStatusID LEFT JOIN KS2_OperatorStatus O ON O.ID = R.OperatorStatusID"));

            Assert.Equal("已完成", Notices(Filter("ReturnSn", "RS1")).Rows[0]["FinishStatus"]);
            // RS1 has nothing left to receive, and RS2 still has.
            Assert.Equal(new[] { "RS2" }, ReturnSns(process.GetJITReturnOrder("u1").Result.Tables["Main"]));
        }

        [Fact]
        public void CreateWarehouseReceiverReturn_WithoutSystemVersionLeavesBillsUnposted()
        {
            DataSet ds = Received();
            ds.Tables["Goods"].Select("RenoticeID='RN3'").Single()["SSQuantity"] = 0;    // RN3 has room too: G2 stays with RN1
            process.JITReturnInfoCreateWarehouseReceiverReturnBat(ds, "u1");

            // Without KS2_SystemVersion the bill stays unposted, and RN3, which received nothing,
            // gets no bill.
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM PuReceipt WHERE Type = 3 AND Posted = 0"));
            Assert.Equal("RN1 G1 4|RN1 G2 1", Sql(
                "SELECT string_agg(concat_ws(' ', P.RenoticeID, G.Goods_No, G.Quantity), '|' ORDER BY G.Goods_No) FROM PuReceipt P JOIN PuReceiptSSGoods G ON G.PuReceiptID = P.PuReceiptID WHERE P.Type = 3 AND P.Posted = 0"));
            // Without posting no retail orders are built, and RS1 stays unfinished.
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM KS2_RetailOrder"));
            Assert.Equal("未完成", Notices(Filter("ReturnSn", "RS1")).Rows[0]["FinishStatus"]);
        }
    }
}
