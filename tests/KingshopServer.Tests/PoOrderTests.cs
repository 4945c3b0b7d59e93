/*
 * Tests the PO queries and the PO save of the JIT order process, each on a fresh database copy. Po
 * fills GetPOTableStruc's empty schema into the DataSet that SavePoOrder takes. The find tests
 * therefore save POs first, then filter, count and page them.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Core;
using Xunit;

namespace KingshopServer.Tests
{
    public class PoOrderTests : DatabaseTest
    {
        [Fact]
        public void FindUnPickInfo_SumsThePoAndNamesEachSubWarehouse()
        {
            // PO2's rows, all 100, must stay out of PO1's sums.
            Sql(@"INSERT INTO WPH_VipShopWarehouse VALUES ('VIP_NH', '南海仓'), ('VIP_SH', '上海仓');
                  INSERT INTO KS2_JITUnPickInfo (Po_No, Sub_Warehouse, Supply_Num, Pre_Num, WareHouse_Not_Pick) VALUES
                  ('PO1', 'VIP_NH', 10, 2, 3), ('PO1', 'VIP_SH', 20, 4, 5), ('PO2', 'VIP_NH', 100, 100, 100);");

            DataTable dt = process.FindUnPickInfo("PO1").Result;

            Assert.Equal(3, dt.Rows.Count);
            DataRow all = dt.Rows[0];
            // The first row totals PO1's sub-warehouses: 8 = 3 + 5, 30 = 10 + 20 and 6 = 2 + 4.
            Assert.Equal(new object[] { "ALL", "全国", 8L, 30L, 6L }, all.ItemArray);
            DataRow sh = dt.Select("Sub_Warehouse='VIP_SH'").Single();
            // Each sub-warehouse row takes its name from WPH_VipShopWarehouse.
            Assert.Equal("上海仓", sh["SendWareName"]);
            Assert.Equal(20L, sh["Supply_Num"]);
        }

        [Fact]
        public void GetCreatePickInfo_GivesPoAndCoModeOrNothing()
        {
            Sql("INSERT INTO KS2_JitPoOrder (Po_No, Co_Mode) VALUES ('PO1', 'jit_4a'), ('PO2', 'jit')");

            DataTable dt = process.GetCreatePickInfo("PO1");

            Assert.Equal("PO1", dt.Rows.Cast<DataRow>().Single()["Po_No"]);
            Assert.Equal("jit_4a", dt.Rows[0]["Co_Mode"]);
            // An unknown PO gives an empty table, not null.
            Assert.Empty(process.GetCreatePickInfo("PO9").Rows);
        }

        /// <summary>
        /// The digits after "PO" set the day of each date, so PO3's sale starts on day 3 of one
        /// month and ends on day 3 of the next. The vendor name and warehouse also carry the PO
        /// number, so filters can single out one PO. Each PO gets one unpicked row at VIP_NH.
        /// </summary>
        private DataSet Po(params string[] poNos)
        {
            DataSet ds = process.GetPOTableStruc();
            foreach (string poNo in poNos)
            {
                DataRow dr = ds.Tables["KS2_JitPoOrder"].NewRow();
                dr["Po_No"] = poNo;
                dr["Vendor_Name"] = "广州" + poNo + "服饰";
                dr["Stock"] = 100;
                dr["Sell_St_Time"] = new DateTime(2026, 3, int.Parse(poNo.Substring(2)), 10, 0, 0);
                dr["Sell_Et_Time"] = new DateTime(2026, 4, int.Parse(poNo.Substring(2)), 22, 0, 0);
                dr["Po_Start_Time"] = new DateTime(2026, 2, int.Parse(poNo.Substring(2)));
                dr["WareHouse"] = "VIP_" + poNo;
                ds.Tables["KS2_JitPoOrder"].Rows.Add(dr);
                ds.Tables["KS2_JITUnPickInfo"].Rows.Add(poNo, "VIP_NH", 10, 1, 5);
            }
            return ds;
        }

        [Fact]
        public void SavePoOrder_InsertsThenUpdatesAndReplacesOnlyThatPosUnpickedRows()
        {
            DataSet ds = process.GetPOTableStruc();
            // The schema fixes these column lists and their order.
            Assert.Equal("Po_No,KSCustomer_ID,Co_Mode,Sell_St_Time,Sell_Et_Time,Stock,Sales_Volume,Not_Pick,Trade_Mode,Schedule_Id,schedule_name,Vendor_ID,Vendor_Name,Brand_Name,WareHouse,Po_Start_Time,Cooperation_No,inputTime",
                string.Join(",", ds.Tables["KS2_JitPoOrder"].Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            Assert.Equal("Po_No,Sub_Warehouse,Supply_Num,Pre_Num,WareHouse_Not_Pick",
                string.Join(",", ds.Tables["KS2_JITUnPickInfo"].Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            Assert.Empty(ds.Tables[0].Rows);

            process.SavePoOrder(Po("PO1", "PO2"));
            // The first save inserts both POs and leaves LastUpdateTime empty.
            Assert.Equal(2L, Sql("SELECT COUNT(*) FROM KS2_JitPoOrder WHERE LastUpdateTime IS NULL AND Stock = 100"));

            DataSet again = Po("PO1");
            again.Tables["KS2_JitPoOrder"].Rows[0]["Stock"] = 70;
            again.Tables["KS2_JITUnPickInfo"].Rows[0]["Sub_Warehouse"] = "VIP_SH";
            // Saving PO1 again updates its stock to 70 and sets LastUpdateTime. Its unpicked rows
            // are replaced, so VIP_NH goes and VIP_SH remains, while PO2's row is untouched.
            process.SavePoOrder(again);

            Assert.Equal(70, Sql("SELECT Stock FROM KS2_JitPoOrder WHERE Po_No = 'PO1' AND LastUpdateTime IS NOT NULL"));
            Assert.Equal("VIP_SH", Sql("SELECT string_agg(Sub_Warehouse, ',') FROM KS2_JITUnPickInfo WHERE Po_No = 'PO1'"));
            Assert.Equal("VIP_NH", Sql("SELECT string_agg(Sub_Warehouse, ',') FROM KS2_JITUnPickInfo WHERE Po_No = 'PO2'"));
        }

        [Fact]
        public void FindCountAndFindByPageIndex_AgreeAndPage()
        {
            process.SavePoOrder(Po("PO1", "PO2", "PO3"));
            // "PO" matches every vendor name, and the WareHouse table then keeps only POs stored
            // at VIP_PO1 or VIP_PO3.
            DataSet filter = Filter("Supply_Na", "PO");
            DataTable warehouse = Table("Warehouse_No", new object[] { "VIP_PO1" }, new object[] { "VIP_PO3" });
            warehouse.TableName = "WareHouse";
            filter.Tables.Add(warehouse);

            Assert.Equal(2, process.FindCount(filter, "u1").Result.ConvertToInt());
            // Page index 0 ignores the page size of 1 and returns both matches.
            DataTable all = process.FindByPageIndex(filter, 0, 1, "u1").Result.Tables[0];
            Assert.Equal(new[] { "PO1", "PO3" }, all.Rows.Cast<DataRow>().Select(r => (string)r["Po_No"]).OrderBy(p => p));
            DataTable page2 = process.FindByPageIndex(filter, 2, 1, "u1").Result.Tables[0];
            Assert.Equal("PO3", page2.Rows.Cast<DataRow>().Single()["Po_No"]);
            // SellTime joins the sale's start and end with "~", each as year-month-day and
            // hours:minutes:seconds.
            Assert.Equal("2026-03-03 10:00:00~2026-04-03 22:00:00", page2.Rows[0]["SellTime"]);
        }

        [Fact]
        public void FindCount_FiltersVendorNameAndDates()
        {
            process.SavePoOrder(Po("PO1", "PO2", "PO3"));

            // "PO2服" occurs only in PO2's vendor name.
            Assert.Equal(1, process.FindCount(Filter("Supply_Na", "PO2服"), "u1").Result.ConvertToInt());
            // The start dates fall at midnight on days 1, 2 and 3. The range from day 2 to day 3
            // keeps PO2 and PO3, so a bare end date still includes that day's midnight.
            Assert.Equal(2, process.FindCount(Filter("CreateDateBegin", "2026-02-02", "CreateDateEnd", "2026-02-03"), "u1").Result.ConvertToInt());
            // PO3's sale ends after the given end, so only PO1 and PO2 count.
            Assert.Equal(2, process.FindCount(Filter("ShopDateBegin", "2026-03-01", "ShopDateEnd", "2026-04-02 23:00"), "u1").Result.ConvertToInt());
        }
    }
}
