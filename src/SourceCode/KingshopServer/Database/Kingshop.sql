-- Kingshop schema for the JIT order data layer, on PostgreSQL (the stand-in for SQL Server).
-- Ids and codes varchar(50), names varchar(200), quantities int, prices numeric(18,4), BIT flags int.

-- 系统选项
CREATE TABLE Options (Key varchar(50) PRIMARY KEY, Data varchar(200));
INSERT INTO Options (Key, Data) VALUES ('SizeCount', '10'), ('BillGoodsIDWidth', '13');

-- 单号流水（按表、前缀、日期）
CREATE TABLE BillNoSerial (TableName varchar(50), NoPrefix varchar(50), Serial int, PRIMARY KEY (TableName, NoPrefix));

-- 基础资料
CREATE TABLE Warehouse (Warehouse_No varchar(50) PRIMARY KEY, Warehouse_Na varchar(200));
CREATE TABLE Customer (Customer_ID varchar(50) PRIMARY KEY, Abbrev varchar(200));
CREATE TABLE Goods (Goods_No varchar(50) PRIMARY KEY, Goods_Name varchar(200), UnitPrice numeric(18,4), TaxRate numeric(18,4), SizeClass varchar(50));
CREATE TABLE SizeClassDetail (SizeClass varchar(50), Size varchar(50), FieldName varchar(50));
CREATE TABLE DictColor (ColorID varchar(50) PRIMARY KEY, Color varchar(200));
CREATE TABLE GoodsColor (Goods_No varchar(50), ColorID varchar(50));
CREATE TABLE GoodsDpPrice (Goods_No varchar(50), Customer_ID varchar(50), DpPriceByBatch numeric(18,4));
CREATE TABLE BarCode (BarCode varchar(50) PRIMARY KEY, Goods_No varchar(50), ColorID varchar(50), Long varchar(50), Size varchar(50));
CREATE TABLE GoodsLabel (LabelNo varchar(50), Goods_No varchar(50), ColorID varchar(50), Long varchar(50), Size varchar(50), Quantity int);
CREATE TABLE GoodsLabelBill (LabelNo varchar(50), AccBillType varchar(50), AccBillNo varchar(50), CartonMark varchar(50), ScanTime timestamp);

CREATE VIEW vGoodsColor AS
SELECT A.Goods_No, A.ColorID, B.Color FROM GoodsColor A INNER JOIN DictColor B ON A.ColorID = B.ColorID;
CREATE VIEW vGoodsSize AS
SELECT A.Goods_No, B.Size, B.FieldName FROM Goods A INNER JOIN SizeClassDetail B ON A.SizeClass = B.SizeClass;
CREATE VIEW vGoodsDpPrice AS
SELECT Goods_No, Customer_ID, DpPriceByBatch FROM GoodsDpPrice;

-- 店铺、平台、状态
CREATE TABLE KS2_Platform (ID int PRIMARY KEY, PlatformName varchar(200));
CREATE TABLE KS2_Customer (KSCustomer_ID varchar(50) PRIMARY KEY, SellerNo varchar(50), PlatformID int, Status int);
CREATE TABLE KS2_Options (KSCustomer_ID varchar(50), Key varchar(50), Data varchar(200));
CREATE TABLE KS2_OrderStatus (ID int PRIMARY KEY, Status varchar(50));
CREATE TABLE KS2_OperatorStatus (ID int PRIMARY KEY, Status varchar(50));
INSERT INTO KS2_OrderStatus (ID, Status) VALUES (1, '已收货'), (2, '已完成');
INSERT INTO KS2_OperatorStatus (ID, Status) VALUES (1, '已审批');

-- 唯品会 JIT 订单（PO）
CREATE TABLE KS2_JitPoOrder (Po_No varchar(50) PRIMARY KEY, KSCustomer_ID varchar(50), Co_Mode varchar(50),
  Sell_St_Time timestamp, Sell_Et_Time timestamp, Stock int, Sales_Volume int, Not_Pick int, Trade_Mode varchar(50),
  Schedule_Id varchar(50), schedule_name varchar(200), Vendor_ID varchar(50), Vendor_Name varchar(200), Brand_Name varchar(200),
  WareHouse varchar(50), Po_Start_Time timestamp, Cooperation_No varchar(50), inputTime timestamp, LastUpdateTime timestamp,
  CreateTime timestamp DEFAULT LOCALTIMESTAMP);
CREATE TABLE KS2_JITUnPickInfo (Po_No varchar(50), Sub_Warehouse varchar(50), Supply_Num int, Pre_Num int, WareHouse_Not_Pick int);
CREATE TABLE KS2_JITCooperationNo (CooperationNo varchar(50), KSCustomer_ID varchar(50));
CREATE TABLE WPH_VipShopWarehouse (SendWareCode varchar(50) PRIMARY KEY, SendWareName varchar(200));
CREATE TABLE WPH_SendWarehouseInfo (DeliveryWarehouse varchar(50), Carrier varchar(200), CarrierCode varchar(50), Tel varchar(50),
  DriverTel varchar(50), Driver varchar(200), PlateNum varchar(50));

-- 拣货单、交货单
CREATE TABLE WPH_VipShopOrderInfo (PickId varchar(50), PoId varchar(50), OrderID varchar(50), VendorID varchar(50), OrderCate varchar(50),
  SellSite varchar(50), PickNum int, Schedule_Id varchar(50), schedule_name varchar(200), CreateTime timestamp,
  PriorityDelivery int, QualityCheckFlag int);
CREATE TABLE VipShopPickRecordDetail (PickId varchar(50), BarCode varchar(50), sn varchar(50), Product_name varchar(200), Size varchar(50),
  Pick_num int, PriorityDelivery int, QualityCheckFlag int, ProblemDesc varchar(200), OrderLabel varchar(200));
CREATE TABLE WPH_McsOrdersVipShopReceiptNo (OrderId varchar(50), VipShopReceiptNo varchar(50));
CREATE TABLE KS2_JITOrderUploadLog (RetailOrderID varchar(50) PRIMARY KEY, DetailStatus int, DetailTime timestamp,
  DeliveryStatus int, DeliveryTime timestamp, ErrorMsg varchar(2000));

-- 零售订单、发货单
CREATE TABLE KS2_RetailOrder (RetailOrderID varchar(50) PRIMARY KEY, EOrderID varchar(50), MergeRetailOrderID varchar(50),
  VipPoOrderID varchar(50), KSCustomer_ID varchar(50), Warehouse_No varchar(50), Customer_id varchar(50), WarehouseCode varchar(50),
  IsLock int, IsJIT int, SendTime timestamp, OrderStatusID int, OperatorStatusID int, Checker varchar(50), CheckTime timestamp,
  FinishTime timestamp, PuReceiptID varchar(50));
CREATE TABLE KS2_RetailOrderRemarkLog (AutoID varchar(50) PRIMARY KEY, RetailOrderID varchar(50), Remark varchar(2000),
  Operator varchar(50), LogType int, ModifyTime timestamp);
CREATE TABLE Delivery (DeliveryID varchar(50) PRIMARY KEY, RetailOrderID varchar(50));
CREATE TABLE DeliveryGoods (DeliveryGoodsID varchar(50) PRIMARY KEY, DeliveryID varchar(50), Goods_No varchar(50), Quantity int);
CREATE TABLE DeliveryDetail (DeliveryGoodsID varchar(50), ColorID varchar(50), Long varchar(50),
  S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);

-- 退货通知、仓库收退货单
CREATE TABLE KS2_JItReturnInfo (ReturnSn varchar(50) PRIMARY KEY, KSCustomer_ID varchar(50), VendorID varchar(50), WareHouseCode varchar(50),
  ReturnType varchar(50), PayType int, Consignee varchar(200), Country varchar(200), State varchar(200), City varchar(200),
  Region varchar(200), Town varchar(200), Address varchar(200), PostCode varchar(50), Telephone varchar(50), Mobile varchar(50),
  ToEmail varchar(200), CcEmail varchar(200), SelfReference int, OutTime timestamp, TotalCases int, TotalSkus int);
CREATE TABLE KS2_JItReturnInfoGoods (ReturnSn varchar(50), RenoticeID varchar(50), VipPoOrderID varchar(50), BoxNo varchar(50),
  WebGoodsName varchar(200), Grade varchar(50), Goods_no varchar(50), ColorID varchar(50), Long varchar(50), Size varchar(50),
  BarCode varchar(50), Quantity int, UnitPrice numeric(18,4), NotTaxPrice numeric(18,4));
CREATE TABLE Renotice (RenoticeID varchar(50) PRIMARY KEY, VipPoOrderID varchar(50), Warehouse_No varchar(50), Customer_id varchar(50),
  Esti_Date timestamp);
CREATE TABLE PuReceipt (PuReceiptID varchar(50) PRIMARY KEY, Type int, RenoticeID varchar(50), Warehouse_No varchar(50),
  Customer_ID varchar(50), Receipt_Date varchar(10), Input_Date varchar(10), Input_Time timestamp, Operator varchar(50),
  ReturnType varchar(50), PriceType varchar(50), Manual_ID varchar(50), Remark varchar(2000), Posted int DEFAULT 0,
  Poster varchar(50), Post_Time timestamp);
CREATE TABLE PuReceiptGoods (PuReceiptGoodsID varchar(50) PRIMARY KEY, PuReceiptID varchar(50), Goods_No varchar(50), Quantity int,
  UnitPrice numeric(18,4), Discount numeric(18,4), BalancePrice numeric(18,4), TaxRate numeric(18,4), NotTaxPrice numeric(18,4));
CREATE TABLE PuReceiptDetail (PuReceiptGoodsID varchar(50), ColorID varchar(50), Long varchar(50),
  S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);
CREATE TABLE PuReceiptSSGoods (PuReceiptSSGoodsID varchar(50) PRIMARY KEY, PuReceiptID varchar(50), Goods_No varchar(50), Quantity int,
  UnitPrice numeric(18,4), Discount numeric(18,4), BalancePrice numeric(18,4), TaxRate numeric(18,4), NotTaxPrice numeric(18,4));
CREATE TABLE PuReceiptSSDetail (PuReceiptSSGoodsID varchar(50), ColorID varchar(50), Long varchar(50),
  S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);

-- 唯品会 JITX 改仓
CREATE TABLE KS2_JitXWarehouse (WarehouseCode varchar(50) PRIMARY KEY, Warehouse_Name varchar(200), Warehouse_No varchar(50), Warehouse_Type int);
CREATE TABLE KS2_JitXCooperationNoWarehouse (KSCustomer_ID varchar(50), WarehouseCode varchar(50), CooperationNo varchar(50));
CREATE TABLE KS2_JitXDeliveryOrder (OrderSn varchar(50) PRIMARY KEY, KSCustomer_ID varchar(50), VendorID varchar(50), WarehouseCode varchar(50),
  Warehouse_No varchar(50), Is_Store_Delivery int, Status varchar(50), Reason varchar(2000));
CREATE TABLE KS2_JitXChangeWarehouseApply (Order_Sn varchar(50), RetailOrderID varchar(50), KSCustomer_ID varchar(50), Operator varchar(50),
  CooperationNo varchar(50), Vendor_ID varchar(50), Is_Store_Delivery int, OldWarehouseCode varchar(50), OldWarehouseNo varchar(50),
  NewWarehouseCode varchar(50), NewWarehouseNo varchar(50), ApplyReason varchar(2000), ApplyRemark varchar(2000), ApplyTime timestamp,
  ApplyWorkflow_sn varchar(50), ApplyRequest_id varchar(50), ApplyError_code varchar(50), ApplyError_msg varchar(2000), ApplyResult varchar(50));

-- 零售单的电商单号
CREATE FUNCTION GetEOrderIDByRetailOrderID(retailOrderID varchar) RETURNS varchar LANGUAGE sql STABLE AS
$$ SELECT EOrderID FROM KS2_RetailOrder WHERE RetailOrderID = $1 $$;

-- 尺码列转行：target = source 的行，S1..Sn 各成一行（其他列, Size, Quantity），尺码取自 vGoodsSize
CREATE PROCEDURE p_GetColDataFromSize(source varchar, target varchar) LANGUAGE plpgsql AS $$
DECLARE
  cols text;
  sizes text;
BEGIN
  SELECT string_agg('s.' || quote_ident(attname), ', ' ORDER BY attnum) FILTER (WHERE attname !~ '^s\d+$'),
         string_agg(format('(%L, s.%I)', upper(attname), attname), ', ' ORDER BY attnum) FILTER (WHERE attname ~ '^s\d+$')
    INTO cols, sizes
    FROM pg_attribute
   WHERE attrelid = quote_ident(source)::regclass AND attnum > 0 AND NOT attisdropped;
  EXECUTE format('CREATE TEMP TABLE %I AS SELECT %s, g.Size, v.Quantity FROM %I s CROSS JOIN LATERAL (VALUES %s) v(FieldName, Quantity)'
              || ' INNER JOIN vGoodsSize g ON g.Goods_No = s.Goods_No AND g.FieldName = v.FieldName WHERE v.Quantity <> 0',
                 target, cols, source, sizes);
END $$;
