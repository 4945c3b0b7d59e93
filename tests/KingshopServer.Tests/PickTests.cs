/*
 * Tests the pick queries of the JIT order process on the rows the constructor loads. The queries
 * cover paged and counted pick lists with sent quantities, the per-barcode detail of one pick, an
 * order's delivery info and send time, and the receipt and carrier info of orders. Sent quantities
 * come from the delivery details of each pick's order.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Core;
using Xunit;

namespace KingshopServer.Tests
{
    /// <summary>
    /// PO1 has two picks: PICK1 (5 picked: 3 M, 2 L; its order R1 sent 4 M, 1 L) and PICK2 (4 picked; its order
    /// R2 was merged into R3, which sent 3). Goods G1 has the sizes M (S1) and L (S2).
    /// </summary>
    public class PickTests : DatabaseTest
    {
        public PickTests()
        {
            // Every test starts on a fresh database copy, so these rows are all the queries see.
            // PO2 has no picks, and PICK2's barcode rows sum to 4.
            Sql(@"INSERT INTO KS2_JitPoOrder (Po_No, Vendor_ID, Vendor_Name) VALUES ('PO1', 'V1', '广州服饰'), ('PO2', 'V1', '广州服饰');
                  INSERT INTO WPH_VipShopOrderInfo (PickId, PoId, OrderID, VendorID, SellSite, PickNum) VALUES
                  ('PICK1', 'PO1', 'R1', 'V1', 'VIP_NH', 5), ('PICK2', 'PO1', 'R3', 'V1', 'VIP_SH', 4);
                  INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, MergeRetailOrderID, VipPoOrderID, KSCustomer_ID, SendTime) VALUES
                  ('R1', 'PICK1', NULL, 'PO1', 'KS1', '2026-12-01 09:30:00'), ('R2', 'PICK2', 'R3', 'PO1', 'KS1', NULL), ('R3', 'M3', NULL, 'PO1', 'KS1', NULL);
                  INSERT INTO Delivery VALUES ('D1', 'R1'), ('D3', 'R3');
                  INSERT INTO DeliveryGoods VALUES ('DG1', 'D1', 'G1', 5), ('DG3', 'D3', 'G1', 3);
                  INSERT INTO DeliveryDetail (DeliveryGoodsID, ColorID, Long, S1, S2) VALUES ('DG1', 'C1', '', 4, 1), ('DG3', 'C1', '', 2, 1);
                  INSERT INTO Goods (Goods_No, SizeClass) VALUES ('G1', 'SC');
                  INSERT INTO SizeClassDetail VALUES ('SC', 'M', 'S1'), ('SC', 'L', 'S2');
                  INSERT INTO BarCode VALUES ('BCM', 'G1', 'C1', '', 'M'), ('BCL', 'G1', 'C1', '', 'L');
                  INSERT INTO VipShopPickRecordDetail (PickId, BarCode, Size, Pick_num) VALUES
                  ('PICK1', 'BCM', 'M', 3), ('PICK1', 'BCL', 'L', 2), ('PICK2', 'BCM', 'M', 2), ('PICK2', 'BCL', 'L', 2);
                  INSERT INTO WPH_SendWarehouseInfo VALUES ('VIP_NH', '顺丰', 'SF', '020-1', '139', '张三', '粤A1');
                  INSERT INTO WPH_McsOrdersVipShopReceiptNo VALUES ('R1', 'RN1');");
        }

        [Fact]
        public void FindPick_GivesSentQuantitiesAndPages()
        {
            // Page index 0 with size 10 lists both picks, and the count query must agree with that
            // row count.
            DataTable all = process.FindByPageIndexForPick(Filter(), 0, 10, "u1").Result.Tables[0];
            Assert.Equal(all.Rows.Count, process.FindCountForPick(Filter(), "u1").Result.ConvertToInt());
            DataRow pick1 = all.Select("PickID='PICK1'").Single();
            // Boxed values are compared together with their types, so 5L marks a summed bigint and
            // 5 an int. PICK1 picked 5, and R1 sent 4 M and 1 L, which leaves 0 unsent and
            // FinishSend 1.
            Assert.Equal(new object[] { "R1", 5, 5L, 0L, 1 }, new[] { "RetailOrderID", "PickNum", "SendQuantity", "NoSendQuantity", "FinishSend" }.Select(c => pick1[c]));
            // PICK2's 4 picked are more than the 3 its merged order sent, so FinishSend is 0.
            Assert.Equal(0, all.Select("PickID='PICK2'").Single()["FinishSend"]);

            DataTable page2 = process.FindByPageIndexForPick(Filter(), 2, 1, "u1").Result.Tables[0];
            // Page 2 of size 1 holds the second pick, so pages count from 1 with PICK1 first.
            Assert.Equal(new[] { "PICK2" }, PickIDs(page2));
        }

        private static string[] PickIDs(DataTable dt)
        {
            return dt.Rows.Cast<DataRow>().Select(r => (string)r["PickID"]).ToArray();
        }

        [Fact]
        public void FindPick_FinishDeliveryKeepsSentOrUnsentPicks()
        {
            // FinishDelivery 1 keeps only fully sent picks and 0 keeps the others. The count and
            // the page agree each time.
            DataSet sent = Filter("FinishDelivery", "1");
            Assert.Equal(1, process.FindCountForPick(sent, "u1").Result.ConvertToInt());
            Assert.Equal(new[] { "PICK1" }, PickIDs(process.FindByPageIndexForPick(sent, 0, 10, "u1").Result.Tables[0]));
            DataSet unsent = Filter("FinishDelivery", "0");
            Assert.Equal(1, process.FindCountForPick(unsent, "u1").Result.ConvertToInt());
            Assert.Equal(new[] { "PICK2" }, PickIDs(process.FindByPageIndexForPick(unsent, 0, 10, "u1").Result.Tables[0]));
        }

        [Fact]
        public void SelectPickDetail_GivesSentQuantityOfEachBarCode()
        {
            DataTable dt = process.SelectPickDetail("PICK1", "u1").Result.Tables[0];

            Assert.Equal(2, dt.Rows.Count);
            DataRow l = dt.Select("BarCode='BCL'").Single();
            // BCL: 2 picked and 1 L sent, leaving 1 unsent.
            Assert.Equal(new object[] { 2L, 1, 1 }, new[] { "Pick_num", "SendQuantity", "NoSendQuantity" }.Select(c => l[c]));
            DataRow m = dt.Select("BarCode='BCM'").Single();
            // BCM: 3 picked but R1 sent 4 M, so the unsent figure is -1; it is not clamped at
            // zero.
            Assert.Equal(new object[] { 3L, 4, -1 }, new[] { "Pick_num", "SendQuantity", "NoSendQuantity" }.Select(c => m[c]));
        }

        [Fact]
        public void GetJITDeliveryInfo_GivesOrderAndPickSellSiteAndCarrier()
        {
            DataRow dr = process.GetJITDeliveryInfo("R1").Result.Rows.Cast<DataRow>().Single();
            // The row is found from the order number and gives the PO, the pick, the order and the
            // pick's sell site.
            Assert.Equal(new object[] { "PO1", "PICK1", "R1", "VIP_NH" }, dr.ItemArray);

            DataSet ds = process.GetJITDeliveryInfoV1_1("R1").Result;
            Assert.Equal(new object[] { "PO1", "PICK1", "R1", "VIP_NH", "KS1" }, ds.Tables["main"].Rows[0].ItemArray);
            // The carrier table comes from the send-warehouse row of the pick's sell site.
            Assert.Equal(new object[] { "顺丰", "SF" }, ds.Tables["carrier"].Rows.Cast<DataRow>().Single().ItemArray);
        }

        [Fact]
        public void GetDeliveryTime_GivesTheOrdersSendTime()
        {
            DataTable dt = process.GetDeliveryTime("R1").Result;

            // SendTime comes back as a DateTime, not as text.
            Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), dt.Rows.Cast<DataRow>().Single()["SendTime"]);
        }

        [Fact]
        public void GetOrderInfoByCreateDelivery_GivesReceiptAndCarrierOfEachOrder()
        {
            // The input is a table of order numbers. Each order gives one row that joins its
            // receipt number, the pick's sell site, vendor and PO, and the send-warehouse details
            // of that site.
            DataTable dt = process.GetOrderInfoByCreateDelivery(Table("RetailOrderID", new object[] { "R1" }));

            Assert.Equal(new object[] { "R1", "RN1", "VIP_NH", "V1", "PO1", "顺丰", "SF", "020-1", "139", "张三", "粤A1" },
                dt.Rows.Cast<DataRow>().Single().ItemArray);
        }
    }
}
