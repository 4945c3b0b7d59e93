// Imports two VIP JIT POs, then reads them back: the count, the page of POs and one PO's unpicked quantities.
using System;
using System.Data;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.NewDal;

// DatabaseService.NewDatabase builds each database from this static value, so it is set before any
// call that reaches the database.
DatabaseService.ConnectionString = Environment.GetEnvironmentVariable("KINGSHOP_DB");
KS2_VIPJITOrderProcess process = new KS2_VIPJITOrderProcess();

// Rows below are added by position, so each object array must follow the column order of the table
// structure returned here.
DataSet po = process.GetPOTableStruc();
DataTable orders = po.Tables["KS2_JitPoOrder"];
// Values in the order of the KS2_JitPoOrder columns: PO number, a code, mode, two dates, then
// three quantities.
orders.Rows.Add(new object[] { "PO1001", "KS01", "jit_4a", new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), 500, 120, 30 });
orders.Rows.Add(new object[] { "PO1002", "KS01", "jit", new DateTime(2026, 12, 5), new DateTime(2026, 12, 20), 200, 80, 0 });
// Two unpicked lines, both for PO1001; PO1002 gets none, so reading its unpicked quantities would
// give no rows.
po.Tables["KS2_JITUnPickInfo"].Rows.Add("PO1001", "VIP_NH", 20, 5, 10);
po.Tables["KS2_JITUnPickInfo"].Rows.Add("PO1001", "VIP_SH", 30, 5, 20);
process.SavePoOrder(po);

// Filter table with the ID and Data columns that FindHelper reads from Tables[0]; with no rows,
// FindHelper.AddCondition adds no condition at all.
DataTable filter = new DataTable();
filter.Columns.Add("ID");
filter.Columns.Add("Data");
DataSet dsFilter = new DataSet();
dsFilter.Tables.Add(filter);
Console.WriteLine("FindCount: " + process.FindCount(dsFilter, "admin").Result);
foreach (DataRow dr in process.FindByPageIndex(dsFilter, 1, 20, "admin").Result.Tables[0].Rows)
    Console.WriteLine($"{dr["Po_No"]}  {dr["Co_Mode"]}  {dr["SellTime"]}  stock {dr["Stock"]}  not picked {dr["Not_Pick"]}");
Console.WriteLine("Unpicked of PO1001:");
foreach (DataRow dr in process.FindUnPickInfo("PO1001").Result.Rows)
    Console.WriteLine($"  {dr["Sub_Warehouse"]}  {dr["SendWareName"]}  supply {dr["Supply_Num"]}  not picked {dr["WareHouse_Not_Pick"]}");
