using System.Data;
using System.Linq;
using Xunit;

namespace KingshopServer.Tests
{
    public class PoOrderTests : DatabaseTest
    {
        [Fact]
        public void FindUnPickInfo_SumsThePoAndNamesEachSubWarehouse()
        {
            Sql(@"INSERT INTO WPH_VipShopWarehouse VALUES ('VIP_NH', '南海仓'), ('VIP_SH', '上海仓');
                  INSERT INTO KS2_JITUnPickInfo (Po_No, Sub_Warehouse, Supply_Num, Pre_Num, WareHouse_Not_Pick) VALUES
                  ('PO1', 'VIP_NH', 10, 2, 3), ('PO1', 'VIP_SH', 20, 4, 5), ('PO2', 'VIP_NH', 100, 100, 100);");

            DataTable dt = process.FindUnPickInfo("PO1").Result;

            Assert.Equal(3, dt.Rows.Count);
            DataRow all = dt.Rows[0];
            Assert.Equal(new object[] { "ALL", "全国", 8L, 30L, 6L }, all.ItemArray.Select(v => v is int ? (long)(int)v : v));
            DataRow sh = dt.Select("Sub_Warehouse='VIP_SH'").Single();
            Assert.Equal("上海仓", sh["SendWareName"]);
            Assert.Equal(20L, System.Convert.ToInt64(sh["Supply_Num"]));
        }

        [Fact]
        public void GetCreatePickInfo_GivesPoAndCoModeOrNothing()
        {
            Sql("INSERT INTO KS2_JitPoOrder (Po_No, Co_Mode) VALUES ('PO1', 'jit_4a'), ('PO2', 'jit')");

            DataTable dt = process.GetCreatePickInfo("PO1");

            Assert.Equal("PO1", dt.Rows.Cast<DataRow>().Single()["Po_No"]);
            Assert.Equal("jit_4a", dt.Rows[0]["Co_Mode"]);
            Assert.Empty(process.GetCreatePickInfo("PO9").Rows);
        }
    }
}
