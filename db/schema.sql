-- Schema shared by the desktop program (001_RalveDor) and the mobile gateway (002_MelroliaMobileGateway).
-- Load as MariaDB root through the local socket: mysql < db/schema.sql
-- The server runs with lower_case_table_names=1 (run-tests.sh sets it), as on the Windows servers the
-- program is written for: the given SQL names tables and aliases in mixed case.
-- It creates the database `melrolia` and the user melrolia/melrolia that both programs use on 127.0.0.1.
CREATE DATABASE IF NOT EXISTS melrolia CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE USER IF NOT EXISTS 'melrolia'@'127.0.0.1' IDENTIFIED BY 'melrolia';
CREATE USER IF NOT EXISTS 'melrolia'@'localhost' IDENTIFIED BY 'melrolia';
GRANT ALL PRIVILEGES ON *.* TO 'melrolia'@'127.0.0.1' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'melrolia'@'localhost' WITH GRANT OPTION;
USE melrolia;

-- =====================================================================================
-- Mobile gateway (002_MelroliaMobileGateway): the tables and views its SQL reads and writes.
-- Re-runnable: CREATE TABLE IF NOT EXISTS, CREATE OR REPLACE VIEW, INSERT IGNORE.
-- =====================================================================================

-- Sign-in, roles and permissions
CREATE TABLE IF NOT EXISTS roles (
  RoleID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  RoleName VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS users (
  UserID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UserName VARCHAR(100) NOT NULL,
  FullName VARCHAR(200) NULL,
  PasswordHash VARCHAR(255) NULL,
  RoleID INT NULL,
  IsActive TINYINT NOT NULL DEFAULT 1,
  UNIQUE KEY UX_USERS_AUTHKEY (UserName)
);
-- Per-user defaults (store and cash drawer), read by the user id.
CREATE TABLE IF NOT EXISTS systemusers (
  SystemAccountID INT NOT NULL PRIMARY KEY,
  DefaltStoreID INT NULL,
  DefaltCashDrawrID INT NULL
);
CREATE TABLE IF NOT EXISTS role_policy (
  RoleID INT NOT NULL PRIMARY KEY,
  MaxDiscountPctLine DECIMAL(9,3) NULL,
  MaxDiscountPctInvoice DECIMAL(9,3) NULL,
  MaxPriceChangePct DECIMAL(9,3) NULL,
  BackdateMaxDays INT NULL
);
CREATE TABLE IF NOT EXISTS role_permissions (
  RoleID INT NOT NULL,
  FormName VARCHAR(100) NOT NULL,
  CanView TINYINT NULL, CanAdd TINYINT NULL, CanEdit TINYINT NULL, CanDelete TINYINT NULL,
  CanPrint TINYINT NULL, CanExport TINYINT NULL, CanApprove TINYINT NULL, CanPost TINYINT NULL,
  CanViewCost TINYINT NULL, CanViewDashboardData TINYINT NULL, CanSellCash TINYINT NULL, CanSellCredit TINYINT NULL,
  CanChangePrice TINYINT NULL, CanDiscountHeader TINYINT NULL, CanDiscountLine TINYINT NULL,
  CanSellNegativeStock TINYINT NULL, CanChangeStore TINYINT NULL, CanChangeCashAccount TINYINT NULL,
  CanChangeCostCenter TINYINT NULL,
  PRIMARY KEY (RoleID, FormName)
);
CREATE TABLE IF NOT EXISTS user_permissions (
  UserID INT NOT NULL,
  FormName VARCHAR(100) NOT NULL,
  CanView TINYINT NULL, CanAdd TINYINT NULL, CanEdit TINYINT NULL, CanDelete TINYINT NULL,
  CanPrint TINYINT NULL, CanExport TINYINT NULL, CanApprove TINYINT NULL, CanPost TINYINT NULL,
  CanViewCost TINYINT NULL, CanViewDashboardData TINYINT NULL, CanSellCash TINYINT NULL, CanSellCredit TINYINT NULL,
  CanChangePrice TINYINT NULL, CanDiscountHeader TINYINT NULL, CanDiscountLine TINYINT NULL,
  CanSellNegativeStock TINYINT NULL, CanChangeStore TINYINT NULL, CanChangeCashAccount TINYINT NULL,
  CanChangeCostCenter TINYINT NULL,
  PRIMARY KEY (UserID, FormName)
);
CREATE TABLE IF NOT EXISTS systemrecords (
  SysRecordID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SysRecordRef BIGINT NULL,
  SysRecordUserID INT NULL,
  SysRecordDate DATETIME NULL,
  SysRecordSN VARCHAR(100) NULL,
  SysRecordTitel VARCHAR(500) NULL,
  SysRecordDetails TEXT NULL,
  SysRecordMacAdd VARCHAR(100) NULL,
  SysDeviceName VARCHAR(200) NULL,
  SysRecordLevel INT NULL,
  Operation VARCHAR(100) NULL,
  EntityName VARCHAR(100) NULL,
  EntityRef VARCHAR(100) NULL,
  AppVersion VARCHAR(50) NULL,
  CorrelationId VARCHAR(100) NULL,
  SourceService VARCHAR(100) NULL
);

-- Company, fiscal years, currencies, cost centers, stores
CREATE TABLE IF NOT EXISTS companyinfo (
  CompanyID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CompanyName VARCHAR(200) NULL,
  CurrName VARCHAR(50) NULL,
  Phone VARCHAR(50) NULL,
  Address VARCHAR(300) NULL,
  BaseCurrencyID INT NULL,
  DefaltStoreID INT NULL,
  DefaltCashDrawrID INT NULL
);
CREATE TABLE IF NOT EXISTS fiscal_years (
  FiscalYearID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NULL,
  StartDate DATETIME NULL,
  EndDate DATETIME NULL,
  IsClosed TINYINT NULL DEFAULT 0,
  BaseCurrencyID INT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS currencies (
  CurrencyID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CurrencyName VARCHAR(100) NULL,
  CurrencyCode VARCHAR(10) NULL,
  ExchangeRate DECIMAL(18,6) NULL,
  IsBase TINYINT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS costcenters (
  CenterID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CenterName VARCHAR(200) NULL
);
CREATE TABLE IF NOT EXISTS stores (
  StoreID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  StoreName VARCHAR(200) NULL,
  IsDefault TINYINT NULL DEFAULT 0
);

-- Chart of accounts and journal entries (regs_h header, regs_b lines)
CREATE TABLE IF NOT EXISTS accounts (
  AccountID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  AccountCode VARCHAR(50) NULL,
  AccLevel INT NULL,
  AccountName VARCHAR(300) NULL,
  ParentAccountID INT NULL,
  AccountType VARCHAR(50) NULL,
  DMType INT NULL,
  AccountCatID INT NULL,
  Notes VARCHAR(500) NULL,
  IsMainAccount BIT(1) NULL DEFAULT b'0',
  Phone VARCHAR(50) NULL,
  Address VARCHAR(300) NULL,
  CurrencyPolicy INT NULL,
  IsMonetary TINYINT NULL,
  AllowRevaluation TINYINT NULL,
  CreditLimit DECIMAL(18,3) NULL DEFAULT 0,
  DefaultPriceTier INT NULL,
  IsSystem TINYINT NULL DEFAULT 0,
  UasFamily VARCHAR(20) NULL,
  KEY ix_accounts_code (AccountCode),
  KEY ix_accounts_parent (ParentAccountID)
);
CREATE TABLE IF NOT EXISTS regs_h (
  RegHeadID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  RegHeadRef BIGINT NULL,
  RegHeadCode VARCHAR(50) NULL,
  RegHeadType INT NULL,
  RegHeadNotes VARCHAR(1000) NULL,
  RegHeadStatus VARCHAR(50) NULL,
  CreatedDate DATETIME NULL,
  UpdatedDate DATETIME NULL,
  UserID INT NULL,
  FiscalYearID INT NULL,
  CenterID INT NULL,
  CurrencyID INT NULL,
  BaseCurrencyID INT NULL,
  ExchangeRate DECIMAL(18,6) NULL,
  RateDate DATETIME NULL,
  RateType VARCHAR(50) NULL,
  IsClosed TINYINT NULL DEFAULT 0,
  IsFxRevaluation TINYINT NULL DEFAULT 0,
  SourceDocType VARCHAR(100) NULL,
  SourceDocID BIGINT NULL,
  SyncGuid VARCHAR(64) NULL,
  SourceStationID VARCHAR(100) NULL,
  KEY ix_regs_h_source (SourceDocType, SourceDocID)
);
CREATE TABLE IF NOT EXISTS regs_b (
  RegID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  RegHeadID INT NOT NULL,
  RegAccID INT NULL,
  RegNotes VARCHAR(1000) NULL,
  RegNoPaper VARCHAR(100) NULL,
  CurrencyID INT NULL,
  BaseCurrencyID INT NULL,
  ExchangeRate DECIMAL(18,6) NULL,
  RegM DECIMAL(18,3) NULL DEFAULT 0,
  RegMFC DECIMAL(18,3) NULL DEFAULT 0,
  RegD DECIMAL(18,3) NULL DEFAULT 0,
  RegDFC DECIMAL(18,3) NULL DEFAULT 0,
  RegType VARCHAR(50) NULL,
  RegNo INT NULL,
  CostCenterID INT NULL,
  KEY ix_regs_b_head (RegHeadID),
  KEY ix_regs_b_acc (RegAccID)
);
-- One row per journal line with its header and cost center, as the statements read it.
CREATE OR REPLACE VIEW vw_accountsregs AS
SELECT b.RegAccID AS AccountID, h.RegHeadID, h.RegHeadCode, h.RegHeadType, h.RegHeadStatus,
       h.CreatedDate AS RegHeadCreated, b.RegType, b.RegNo, b.RegNotes, b.RegNoPaper, b.RegM, b.RegD,
       cc.CenterName AS CostCenterName
FROM regs_b b
JOIN regs_h h ON h.RegHeadID = b.RegHeadID
LEFT JOIN costcenters cc ON cc.CenterID = b.CostCenterID;
CREATE TABLE IF NOT EXISTS posting_account_rules (
  RuleKey VARCHAR(100) NOT NULL PRIMARY KEY,
  DefaultAccountID INT NULL,
  DefaultAccountCode VARCHAR(50) NULL,
  OverrideAccountID INT NULL,
  IsEnabled TINYINT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS cashflow_classification_rules (
  RuleID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SourceModule VARCHAR(100) NULL,
  MatchMode VARCHAR(50) NULL,
  MatchValue VARCHAR(200) NULL,
  CashFlowBucket VARCHAR(100) NULL,
  Priority INT NULL,
  IsActive TINYINT NULL DEFAULT 1
);

-- Vouchers (sanad_h header, sanad_b lines)
CREATE TABLE IF NOT EXISTS sanad_h (
  ShID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ShRef BIGINT NULL,
  ShCode VARCHAR(50) NULL,
  ShType INT NULL,
  ShDate DATETIME NULL,
  ShNotes VARCHAR(1000) NULL,
  ShNoPaper VARCHAR(100) NULL,
  ShCashBoxID INT NULL,
  ShCostCenterID INT NULL,
  UserID INT NULL,
  CreatedBy VARCHAR(200) NULL,
  FiscalYearID INT NULL,
  CenterID INT NULL,
  CurrencyID INT NULL,
  BaseCurrencyID INT NULL,
  CurrencyRate DECIMAL(18,6) NULL,
  RateDate DATETIME NULL,
  RateSource VARCHAR(50) NULL,
  RateType VARCHAR(50) NULL,
  EntrySource VARCHAR(100) NULL,
  SyncGuid VARCHAR(64) NULL,
  SourceStationID VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS sanad_b (
  SbID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ShID INT NOT NULL,
  SbAccID INT NULL,
  SbAmount DECIMAL(18,3) NULL,
  SbAmountBC DECIMAL(18,3) NULL,
  SbAmountFC DECIMAL(18,3) NULL,
  SbNotes VARCHAR(1000) NULL,
  CenterID INT NULL,
  CurrencyID INT NULL,
  BaseCurrencyID INT NULL,
  ExchangeRate DECIMAL(18,6) NULL,
  KEY ix_sanad_b_sh (ShID)
);

-- Items, units, stock movements and cost layers
CREATE TABLE IF NOT EXISTS itemcategories (
  CategoryID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CategoryName VARCHAR(200) NULL
);
CREATE TABLE IF NOT EXISTS units (
  UnitID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UnitName VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS items (
  ItemID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemCode VARCHAR(50) NULL,
  ItemName VARCHAR(300) NULL,
  CategoryID INT NULL,
  ItemType VARCHAR(20) NULL,
  IsActive TINYINT NULL DEFAULT 1,
  ReorderQty DECIMAL(18,3) NULL DEFAULT 0,
  Notes VARCHAR(500) NULL,
  BasePrice1 DECIMAL(18,3) NULL,
  KEY ix_items_code (ItemCode)
);
CREATE TABLE IF NOT EXISTS itemsunit (
  ItemUnitID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemUnitRef BIGINT NULL,
  ItemID INT NOT NULL,
  UnitID INT NULL,
  UnitFactory DECIMAL(18,6) NULL DEFAULT 1,
  Barcode VARCHAR(100) NULL,
  IsDefault TINYINT NULL DEFAULT 1,
  IsDeleted TINYINT NULL DEFAULT 0,
  PurPrice DECIMAL(18,3) NULL DEFAULT 0,
  SalePrice1 DECIMAL(18,3) NULL DEFAULT 0,
  SalePrice2 DECIMAL(18,3) NULL DEFAULT 0,
  SalePrice3 DECIMAL(18,3) NULL DEFAULT 0,
  SalePrice4 DECIMAL(18,3) NULL DEFAULT 0,
  TrackExpiry TINYINT NULL DEFAULT 0,
  TracksSerial TINYINT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL,
  KEY ix_itemsunit_item (ItemID),
  KEY ix_itemsunit_barcode (Barcode)
);
CREATE TABLE IF NOT EXISTS itemunit_barcodes (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemUnitID INT NOT NULL,
  Barcode VARCHAR(100) NULL,
  IsActive TINYINT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS itemstore_levels (
  ItemUnitID INT NOT NULL,
  StoreID INT NOT NULL,
  ReorderQty DECIMAL(18,3) NULL,
  MinQty DECIMAL(18,3) NULL,
  PRIMARY KEY (ItemUnitID, StoreID)
);
CREATE TABLE IF NOT EXISTS itemtransactions (
  TransID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TransDate DATETIME NULL,
  TransType INT NULL,
  OpType INT NULL,
  ItemUnitID INT NULL,
  StoreID INT NULL,
  Quantity DECIMAL(18,4) NULL,
  Cost DECIMAL(18,4) NULL,
  CostFC DECIMAL(18,4) NULL,
  TotalCostBC DECIMAL(18,4) NULL,
  TotalCostFC DECIMAL(18,4) NULL,
  CurrencyID INT NULL,
  ExchangeRate DECIMAL(18,6) NULL,
  InvoiceID INT NULL,
  InvoiceDetailID INT NULL,
  RefType BIGINT NULL,
  RefID BIGINT NULL,
  LineKind INT NULL,
  Notes VARCHAR(500) NULL,
  UserID INT NULL,
  AffectsStock BIT(1) NULL DEFAULT b'1',
  AffectsCost BIT(1) NULL DEFAULT b'1',
  OperationalOnly BIT(1) NULL DEFAULT b'0',
  KEY ix_it_unit_store (ItemUnitID, StoreID),
  KEY ix_it_invoice (InvoiceID)
);
CREATE TABLE IF NOT EXISTS item_cost_layers (
  LayerID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemUnitID INT NULL,
  StoreID INT NULL,
  LayerDate DATETIME NULL,
  OriginalQty DECIMAL(18,4) NULL,
  RemainingQty DECIMAL(18,4) NULL,
  UnitCost DECIMAL(18,4) NULL,
  SourceDocType VARCHAR(100) NULL,
  SourceDocID BIGINT NULL,
  CreatedAt DATETIME NULL,
  KEY ix_icl_unit_store (ItemUnitID, StoreID)
);
CREATE TABLE IF NOT EXISTS item_cost_consumptions (
  ConsumptionID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  LayerID BIGINT NULL,
  ItemUnitID INT NULL,
  StoreID INT NULL,
  Qty DECIMAL(18,4) NULL,
  UnitCost DECIMAL(18,4) NULL,
  TotalCost DECIMAL(18,4) NULL,
  SourceDocType VARCHAR(100) NULL,
  SourceDocID BIGINT NULL,
  InvoiceDetailID INT NULL,
  ConsumedAt DATETIME NULL
);
-- One row per item unit and store, as the item card reads it.
CREATE OR REPLACE VIEW view_items_detailed AS
SELECT iu.ItemUnitID, i.ItemID, i.ItemCode, i.ItemName, u.UnitName, iu.Barcode, s.StoreID, s.StoreName,
       iu.SalePrice1, iu.SalePrice2, iu.PurPrice, i.ReorderQty
FROM itemsunit iu
JOIN items i ON i.ItemID = iu.ItemID
LEFT JOIN units u ON u.UnitID = iu.UnitID
CROSS JOIN stores s;

-- Invoices
CREATE TABLE IF NOT EXISTS invoices (
  InvoiceID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  InvoiceRef BIGINT NULL,
  InvoiceCode VARCHAR(50) NULL,
  InvoiceSeqNo BIGINT NULL,
  InvoiceNumberScope VARCHAR(50) NULL,
  InvoiceType INT NULL,
  InvoicePayType INT NULL,
  InvoiceDate DATETIME NULL,
  AccID INT NULL,
  AccName VARCHAR(300) NULL,
  Phone VARCHAR(50) NULL,
  Address VARCHAR(300) NULL,
  StoreID INT NULL,
  CashBoxID INT NULL,
  CenterID INT NULL,
  UserID INT NULL,
  FiscalYearID INT NULL,
  CurrencyID INT NULL,
  BaseCurrencyID INT NULL,
  CurrencyRate DECIMAL(18,6) NULL,
  RateDate DATETIME NULL,
  RateType VARCHAR(50) NULL,
  TotalAmount DECIMAL(18,3) NULL DEFAULT 0,
  TotalAmountFC DECIMAL(18,3) NULL DEFAULT 0,
  TotalDiscount DECIMAL(18,3) NULL DEFAULT 0,
  TotalDiscountFC DECIMAL(18,3) NULL DEFAULT 0,
  TaxAmount DECIMAL(18,3) NULL DEFAULT 0,
  TaxAmountFC DECIMAL(18,3) NULL DEFAULT 0,
  WithholdingTaxAmount DECIMAL(18,3) NULL DEFAULT 0,
  WithholdingTaxAmountFC DECIMAL(18,3) NULL DEFAULT 0,
  Additions DECIMAL(18,3) NULL DEFAULT 0,
  AdditionsFC DECIMAL(18,3) NULL DEFAULT 0,
  Expenses DECIMAL(18,3) NULL DEFAULT 0,
  ExpensesFC DECIMAL(18,3) NULL DEFAULT 0,
  ExpensesBearerId INT NULL,
  InstallmentInterestBC DECIMAL(18,3) NULL DEFAULT 0,
  PaidAmount DECIMAL(18,3) NULL DEFAULT 0,
  PaidAmountFC DECIMAL(18,3) NULL DEFAULT 0,
  Rimining DECIMAL(18,3) NULL DEFAULT 0,
  RiminingFC DECIMAL(18,3) NULL DEFAULT 0,
  PricesIncludeTax TINYINT NULL DEFAULT 0,
  SaleMode INT NULL,
  DocVersion INT NULL,
  Notes VARCHAR(1000) NULL,
  ClientOperationKey VARCHAR(64) NULL,
  SyncGuid VARCHAR(64) NULL,
  SourceStationID VARCHAR(100) NULL,
  UNIQUE KEY uq_invoices_opkey (ClientOperationKey)
);
CREATE TABLE IF NOT EXISTS invoicedetails (
  DetailID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  InvoiceID INT NOT NULL,
  LineNo INT NULL,
  LineKind INT NULL,
  ItemUnitID INT NULL,
  StoreID INT NULL,
  Quantity DECIMAL(18,4) NULL,
  UnitPrice DECIMAL(18,4) NULL,
  UnitPriceBC DECIMAL(18,4) NULL,
  UnitPriceFC DECIMAL(18,4) NULL,
  Discount DECIMAL(18,3) NULL DEFAULT 0,
  DiscountBC DECIMAL(18,3) NULL DEFAULT 0,
  DiscountFC DECIMAL(18,3) NULL DEFAULT 0,
  Total DECIMAL(18,3) NULL,
  TotalBC DECIMAL(18,3) NULL,
  TotalFC DECIMAL(18,3) NULL,
  Cost DECIMAL(18,4) NULL,
  CostBC DECIMAL(18,4) NULL,
  CostFC DECIMAL(18,4) NULL,
  TotalCost DECIMAL(18,4) NULL,
  TotalCostBC DECIMAL(18,4) NULL,
  TotalCostFC DECIMAL(18,4) NULL,
  CurrencyID INT NULL,
  BaseCurrencyID INT NULL,
  ExchangeRate DECIMAL(18,6) NULL,
  IsGift TINYINT NULL DEFAULT 0,
  MovementDate DATETIME NULL,
  DisplayItemCode VARCHAR(50) NULL,
  DisplayItemName VARCHAR(300) NULL,
  DisplayBarcode VARCHAR(100) NULL,
  KEY ix_invoicedetails_inv (InvoiceID)
);
CREATE TABLE IF NOT EXISTS invoice_number_sequences (
  ScopeKind VARCHAR(20) NOT NULL,
  FiscalYearID INT NOT NULL,
  InvoiceType INT NOT NULL,
  YearCode VARCHAR(10) NOT NULL,
  UserID INT NOT NULL DEFAULT 0,
  PosID INT NOT NULL DEFAULT 0,
  LastNo BIGINT NOT NULL DEFAULT 0,
  CreatedAt DATETIME NULL,
  UpdatedAt DATETIME NULL,
  PRIMARY KEY (ScopeKind, FiscalYearID, InvoiceType, YearCode, UserID, PosID)
);
CREATE TABLE IF NOT EXISTS pos_payment_methods (
  PaymentMethodID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  MethodName VARCHAR(100) NOT NULL,
  MethodKind VARCHAR(50) NULL,
  IsCashDrawer TINYINT NULL DEFAULT 1,
  SettlementAccountID INT NULL,
  DisplayOrder INT NULL DEFAULT 0,
  IsActive TINYINT NULL DEFAULT 1
);

-- Stock counts from the mobile app
CREATE TABLE IF NOT EXISTS melrolia_stock_count_sessions (
  SessionID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  StoreID INT NOT NULL,
  StartedBy INT NULL,
  StartedAt DATETIME NULL,
  ExpiresAt DATETIME NULL,
  Status VARCHAR(50) NULL,
  Notes VARCHAR(1000) NULL,
  ClosedAt DATETIME NULL,
  ClosedBy INT NULL,
  CountID INT NULL
);
CREATE TABLE IF NOT EXISTS melrolia_stock_counts (
  CountID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CountCode VARCHAR(50) NULL,
  StoreID INT NULL,
  CountDate DATETIME NULL,
  Status VARCHAR(50) NULL,
  PlusCost DECIMAL(18,3) NULL DEFAULT 0,
  MinusCost DECIMAL(18,3) NULL DEFAULT 0,
  RegHeadIDPlus INT NULL,
  RegHeadIDMinus INT NULL,
  FiscalYearID INT NULL,
  UserID INT NULL,
  Notes VARCHAR(1000) NULL,
  CreatedAt DATETIME NULL
);
CREATE TABLE IF NOT EXISTS melrolia_stock_count_lines (
  LineID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CountID INT NOT NULL,
  ItemUnitID INT NULL,
  SystemQty DECIMAL(18,4) NULL,
  CountedQty DECIMAL(18,4) NULL,
  DiffQty DECIMAL(18,4) NULL,
  UnitCost DECIMAL(18,4) NULL,
  DiffCost DECIMAL(18,4) NULL
);

-- Rows the gateway needs to start: the administrator (user admin, password admin123, BCrypt
-- hash as LoginAsync verifies it), role 1, the company, the open fiscal year of the current
-- calendar year, base currency, cost center 1 and store 1.
INSERT IGNORE INTO roles (RoleID, RoleName) VALUES (1, 'مدير النظام');
INSERT IGNORE INTO users (UserID, UserName, FullName, PasswordHash, RoleID, IsActive)
VALUES (1, 'admin', 'مدير النظام', '$2a$10$Q2w8qS5b5cKvflWZyg/K6.A9q7zIBp2kfksazzJHflgFjg.GlbWAa', 1, 1);
INSERT IGNORE INTO companyinfo (CompanyID, CompanyName, CurrName, BaseCurrencyID) VALUES (1, 'Melrolia', 'IQD', 1);
INSERT IGNORE INTO currencies (CurrencyID, CurrencyName, CurrencyCode, ExchangeRate, IsBase) VALUES (1, 'دينار عراقي', 'IQD', 1, 1);
INSERT IGNORE INTO fiscal_years (FiscalYearID, Name, StartDate, EndDate, IsClosed, BaseCurrencyID)
VALUES (1, CAST(YEAR(CURDATE()) AS CHAR), MAKEDATE(YEAR(CURDATE()), 1), TIMESTAMP(MAKEDATE(YEAR(CURDATE()) + 1, 1)) - INTERVAL 1 SECOND, 0, 1);
INSERT IGNORE INTO costcenters (CenterID, CenterName) VALUES (1, 'المركز الرئيسي');
INSERT IGNORE INTO stores (StoreID, StoreName, IsDefault) VALUES (1, 'المخزن الرئيسي', 1);
-- A minimal chart of accounts (main accounts carry IsMainAccount = 1) with the cash box, cash
-- customer/supplier, inventory, revenue, cost and expense leaves the postings use, the posting
-- rules that point at them, and one unit, category and cash payment method.
INSERT IGNORE INTO accounts (AccountID, AccountCode, AccLevel, AccountName, ParentAccountID, AccountType, IsMainAccount, AccountCatID) VALUES
 (1, '1', 1, 'الموجودات', NULL, 'Asset', b'1', NULL),
 (2, '13', 2, 'الموجودات المتداولة', 1, 'Asset', b'1', NULL),
 (3, '132', 3, 'المدينون', 2, 'Asset', b'1', NULL),
 (4, '1321', 4, 'الزبائن', 3, 'CUSTOMERS', b'1', 156),
 (5, '132140001', 5, 'زبون نقدي', 4, 'CUSTOMERS', b'0', 156),
 (6, '134', 3, 'النقدية', 2, 'Asset', b'1', NULL),
 (7, '1341', 4, 'الصناديق', 6, 'Asset', b'1', NULL),
 (8, '134101', 5, 'الصندوق الرئيسي', 7, 'Asset', b'0', NULL),
 (9, '136', 3, 'المخزون', 2, 'Asset', b'1', NULL),
 (10, '13601', 4, 'مخزون البضاعة', 9, 'Asset', b'0', NULL),
 (11, '2', 1, 'المطلوبات', NULL, 'Liability', b'1', NULL),
 (12, '232', 2, 'الدائنون', 11, 'Liability', b'1', NULL),
 (13, '2321', 3, 'الموردون', 12, 'SUPPLIERS', b'1', 172),
 (14, '232140001', 4, 'مورد نقدي', 13, 'SUPPLIERS', b'0', 172),
 (15, '26', 2, 'رأس المال', 11, 'Equity', b'1', NULL),
 (16, '2601', 3, 'أرصدة افتتاحية', 15, 'Equity', b'0', NULL),
 (17, '3', 1, 'المصروفات', NULL, 'Expense', b'1', NULL),
 (18, '327', 2, 'المصروفات الخدمية', 17, 'Expense', b'1', NULL),
 (19, '3272', 3, 'الكهرباء', 18, 'Expense', b'0', NULL),
 (20, '381', 2, 'كلفة البضاعة المباعة', 17, 'Expense', b'0', NULL),
 (21, '382', 2, 'خصم مسموح به', 17, 'Expense', b'0', NULL),
 (22, '383', 2, 'عجز المخزون', 17, 'Expense', b'0', NULL),
 (23, '384', 2, 'هدايا ومواد تغليف', 17, 'Expense', b'0', NULL),
 (24, '4', 1, 'الإيرادات', NULL, 'Revenue', b'1', NULL),
 (25, '411', 2, 'إيرادات المبيعات', 24, 'Revenue', b'0', NULL),
 (26, '492', 2, 'إيرادات عرضية ومخلفات', 24, 'Revenue', b'0', NULL),
 (27, '493', 2, 'فائض المخزون', 24, 'Revenue', b'0', NULL),
 (28, '494', 2, 'خصم مكتسب', 24, 'Revenue', b'0', NULL),
 (29, '2331', 2, 'ضريبة المبيعات', 11, 'Liability', b'0', NULL),
 (30, '1391', 3, 'ضريبة المشتريات', 2, 'Asset', b'0', NULL);
INSERT IGNORE INTO posting_account_rules (RuleKey, DefaultAccountID, DefaultAccountCode, IsEnabled) VALUES
 ('POS_CASH_CUSTOMER', 5, '132140001', 1), ('POS_CASH_SUPPLIER', 14, '232140001', 1),
 ('INV_INVENTORY_GOODS', 10, '13601', 1), ('STR_INVENTORY', 10, '13601', 1),
 ('INV_SALES_REVENUE_GOODS', 25, '411', 1), ('INV_COGS_GOODS', 20, '381', 1),
 ('INV_ALLOWED_DISCOUNT', 21, '382', 1), ('INV_EARNED_DISCOUNT', 28, '494', 1),
 ('INV_SALES_TAX_PAYABLE', 29, '2331', 1), ('INV_PURCHASE_TAX_RECEIVABLE', 30, '1391', 1),
 ('INV_GIFT_EXPENSE', 23, '384', 1), ('STR_ADJUSTMENT_GAIN', 27, '493', 1),
 ('STR_SHORTAGE_NORMAL', 22, '383', 1), ('OPENING_BALANCE_OFFSET', 16, '2601', 1);
INSERT IGNORE INTO systemusers (SystemAccountID) VALUES (1);
INSERT IGNORE INTO units (UnitID, UnitName) VALUES (1, 'قطعة');
INSERT IGNORE INTO itemcategories (CategoryID, CategoryName) VALUES (1, 'عام');
INSERT IGNORE INTO pos_payment_methods (PaymentMethodID, MethodName, MethodKind, IsCashDrawer, SettlementAccountID, DisplayOrder, IsActive) VALUES (1, 'نقدي', 'Cash', 1, 8, 1, 1);

-- =====================================================================================
-- Desktop (001_RalveDor): sign-in.
-- What the desktop reads from the connection check to the main window, on the gateway's tables
-- above (the two programs share one database): users and roles through vw_users_full and
-- dbo_approles, the company row through the view company over companyinfo, the active fiscal year
-- through the view accounting_fiscal_years over fiscal_years and the table accounting_app_state,
-- role_policy, role_permissions / user_permissions (vw_user_permissions), systemrecords (the
-- sign-in log) and setup_registration (whose presence marks a database built from the schema).
-- Sign-in: user admin, password admin123 (the gateway's row above; FrmLogin and
-- HybridAuthenticationService check the same BCrypt hash).
-- =====================================================================================

ALTER TABLE users
  ADD COLUMN IF NOT EXISTS Image LONGBLOB NULL,
  ADD COLUMN IF NOT EXISTS CashBoxID INT NULL,
  ADD COLUMN IF NOT EXISTS DefaultCostCenterID INT NULL;

-- The role name is a subquery, not a join, so the view stays updatable (User.Delete deletes through it).
CREATE OR REPLACE VIEW vw_users_full AS
SELECT u.UserID, u.UserName, u.FullName, u.PasswordHash, u.RoleID,
       (SELECT r.RoleName FROM roles r WHERE r.RoleID = u.RoleID) AS RoleName, u.IsActive, u.Image,
       u.CashBoxID, u.DefaultCostCenterID
FROM users u;

-- PermissionRepository.GetRoleName reads the role name from dbo_approles.
CREATE OR REPLACE VIEW dbo_approles AS SELECT RoleID, RoleName FROM roles;

ALTER TABLE role_policy
  ADD COLUMN IF NOT EXISTS RoleName VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS MaxExpensesPct DECIMAL(9,3) NULL,
  ADD COLUMN IF NOT EXISTS MaxGiftValuePct DECIMAL(9,3) NULL,
  ADD COLUMN IF NOT EXISTS EditLockMinutes INT NULL,
  ADD COLUMN IF NOT EXISTS GrantSource VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS SourceRoleID INT NULL;

-- The permission flags of PermissionSchema beyond the gateway's.
ALTER TABLE role_permissions
  ADD COLUMN IF NOT EXISTS CanReprint TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanClosePeriod TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSellPartial TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSellDelivery TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanBackdate TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanChangeInvoiceCode TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSetExpenses TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSetAdditions TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSetTax TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanAllocateExpenses TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSellBelowCost TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanExceedCreditLimit TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorHighDisc TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorCreditOver TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorEdit TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorNavigate TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorChangePayType TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorChangeCustomer TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorBelowCost TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorChangePrice TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanViewProfit TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanDeleteInvoiceLine TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanChangePayTypeAfterSave TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanChangeCustomerAfterSave TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanGift TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanConvertQuotation TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanUnpost TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanVoid TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanNavigate TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanUseForeignCurrency TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanOverrideExchangeRate TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanOpenCashDrawer TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanDiscount TINYINT NULL;
ALTER TABLE user_permissions
  ADD COLUMN IF NOT EXISTS CanReprint TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanClosePeriod TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSellPartial TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSellDelivery TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanBackdate TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanChangeInvoiceCode TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSetExpenses TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSetAdditions TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSetTax TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanAllocateExpenses TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanSellBelowCost TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanExceedCreditLimit TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorHighDisc TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorCreditOver TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorEdit TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorNavigate TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorChangePayType TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorChangeCustomer TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorBelowCost TINYINT NULL,
  ADD COLUMN IF NOT EXISTS RequireSupervisorChangePrice TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanViewProfit TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanDeleteInvoiceLine TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanChangePayTypeAfterSave TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanChangeCustomerAfterSave TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanGift TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanConvertQuotation TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanUnpost TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanVoid TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanNavigate TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanUseForeignCurrency TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanOverrideExchangeRate TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanOpenCashDrawer TINYINT NULL,
  ADD COLUMN IF NOT EXISTS CanDiscount TINYINT NULL;

-- User.Delete removes a user's rows through this name.
CREATE OR REPLACE VIEW vw_user_permissions AS SELECT * FROM user_permissions;

ALTER TABLE systemrecords
  ADD COLUMN IF NOT EXISTS IPAddress VARCHAR(64) NULL,
  ADD COLUMN IF NOT EXISTS SessionId VARCHAR(64) NULL;

-- CompanyInfo reads and writes the company row as company.
ALTER TABLE companyinfo
  ADD COLUMN IF NOT EXISTS Email VARCHAR(150) NULL,
  ADD COLUMN IF NOT EXISTS Activity VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS Logo LONGBLOB NULL,
  ADD COLUMN IF NOT EXISTS StampImage LONGBLOB NULL,
  ADD COLUMN IF NOT EXISTS SignatureImage LONGBLOB NULL,
  ADD COLUMN IF NOT EXISTS SocialQrImage LONGBLOB NULL,
  ADD COLUMN IF NOT EXISTS AllowMultiCurrency TINYINT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RealizedFxGainAccID INT NULL,
  ADD COLUMN IF NOT EXISTS RealizedFxLossAccID INT NULL,
  ADD COLUMN IF NOT EXISTS UnrealizedFxGainAccID INT NULL,
  ADD COLUMN IF NOT EXISTS UnrealizedFxLossAccID INT NULL;
CREATE OR REPLACE VIEW company AS
SELECT CompanyID, CompanyName, Address, Phone, Email, CurrName, Logo, StampImage, SignatureImage, SocialQrImage,
       Activity, BaseCurrencyID, AllowMultiCurrency, RealizedFxGainAccID, RealizedFxLossAccID,
       UnrealizedFxGainAccID, UnrealizedFxLossAccID
FROM companyinfo;

-- DaqiqFiscalYearContext reads the fiscal years as accounting_fiscal_years and the active one
-- from accounting_app_state.
ALTER TABLE fiscal_years ADD COLUMN IF NOT EXISTS IsDeleted TINYINT NOT NULL DEFAULT 0;
CREATE OR REPLACE VIEW accounting_fiscal_years AS
SELECT FiscalYearID AS fiscal_year_id, Name AS name, StartDate AS start_date, EndDate AS end_date,
       IsClosed AS is_closed, IsDeleted AS is_deleted
FROM fiscal_years;
CREATE TABLE IF NOT EXISTS accounting_app_state (
  state_id INT NOT NULL PRIMARY KEY,
  active_fiscal_year_id INT NULL
);

-- DaqiqSchemaContract.ValidateApplicationSchema only checks that this table exists.
CREATE TABLE IF NOT EXISTS setup_registration (
  RegistrationID INT NOT NULL AUTO_INCREMENT PRIMARY KEY
);

-- Rows: the owner role's limits (those PermissionRepository gives role 1 by default) and the
-- open fiscal year above as the active one.
INSERT IGNORE INTO role_policy (RoleID, RoleName, MaxDiscountPctLine, MaxDiscountPctInvoice, MaxPriceChangePct,
  MaxExpensesPct, MaxGiftValuePct, BackdateMaxDays, EditLockMinutes)
VALUES (1, 'مدير النظام', 100, 100, 100, 100, 100, 365, 0);
INSERT IGNORE INTO accounting_app_state (state_id, active_fiscal_year_id) VALUES (1, 1);

-- =====================================================================================
-- desktop: sales, purchases and invoices; inventory and items.
-- Typed from the plain SQL of MelroliaSerialService (serial numbers of invoice lines,
-- transfers, write-offs and stock counts) and LetterOfCreditService (letters of credit), on the
-- gateway's tables above (itemsunit, stores, invoices).
-- =====================================================================================

-- Serial settings of an item unit: MelroliaSerialService reads them from item_unit by its ID.
ALTER TABLE itemsunit
  ADD COLUMN IF NOT EXISTS serial_required_on_in TINYINT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS serial_required_on_out TINYINT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS warranty_months INT NOT NULL DEFAULT 0;
CREATE OR REPLACE VIEW item_unit AS
SELECT ItemUnitID AS ID, ItemID AS item_id, UnitID AS unit_id, TracksSerial AS tracks_serial,
       serial_required_on_in, serial_required_on_out, warranty_months
FROM itemsunit;

-- One row per serial number; Status follows SerialStatus (0 in stock ... ).
CREATE TABLE IF NOT EXISTS item_serials (
  ID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  item_id INT NULL,
  item_unit_id INT NOT NULL,
  serial_no VARCHAR(100) NOT NULL,
  current_store_id INT NULL,
  Status INT NOT NULL DEFAULT 0,
  unit_cost DECIMAL(18,4) NOT NULL DEFAULT 0,
  layer_id BIGINT NULL,
  in_invoice_id INT NULL,
  received_date DATETIME NULL,
  Inbound_invoice_id INT NULL,
  Inbound_detail_id INT NULL,
  Inbound_store_id INT NULL,
  Inbound_account_id INT NULL,
  Outbound_invoice_id INT NULL,
  Outbound_detail_id INT NULL,
  Outbound_account_id INT NULL,
  Outbound_date DATETIME NULL,
  customer_account_id INT NULL,
  warranty_months INT NOT NULL DEFAULT 0,
  warranty_start_date DATETIME NULL,
  KEY ix_item_serials_unit_no (item_unit_id, serial_no),
  KEY ix_item_serials_store (item_unit_id, current_store_id, Status)
);

-- Serials of invoice lines: ID is the invoice id, qty_sign +1 in / -1 out.
CREATE TABLE IF NOT EXISTS invoice_serials (
  RowID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ID INT NOT NULL,
  invoice_detail_id INT NULL,
  lineNo INT NULL,
  item_unit_id INT NOT NULL,
  Store_cs_id INT NULL,
  serial_id BIGINT NOT NULL DEFAULT 0,
  SerialNo VARCHAR(100) NULL,
  unit_cost DECIMAL(18,4) NOT NULL DEFAULT 0,
  layer_id BIGINT NULL,
  qty_sign INT NOT NULL DEFAULT 1,
  KEY ix_invoice_serials_invoice (ID)
);

-- Serial movements: m_type is SerialMoveType, m_key the document (invoice, transfer, count); a
-- count-balancing movement carries no document key.
CREATE TABLE IF NOT EXISTS `inventory_transactions_serials` (
  `ID` BIGINT NOT NULL AUTO_INCREMENT,
  `serial_id` BIGINT NOT NULL,
  `m_type` INT NOT NULL,
  `Store_cs_id` INT NULL,
  `Store_cs_id_to` INT NULL,
  `Status_from` INT NULL,
  `Status_to` INT NULL,
  `m_key` INT NULL,
  `User_ID` INT NULL,
  `center_id` INT NULL,
  `m_cmnt` VARCHAR(500) NULL,
  `m_Date` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`ID`),
  KEY `ix_its_key` (`m_key`,`m_type`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Letters of credit (LC-yyyy-MM-nnn) and their goods.
CREATE TABLE IF NOT EXISTS letters_of_credit (
  lc_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  lc_code VARCHAR(30) NOT NULL,
  title VARCHAR(300) NULL,
  product_code VARCHAR(100) NULL,
  supplier_account_id INT NULL,
  cost_center_id INT NULL,
  issue_date DATE NULL,
  acceptance_date DATE NULL,
  expiry_date DATE NULL,
  currency_id INT NULL,
  exchange_rate DECIMAL(18,6) NOT NULL DEFAULT 1,
  total_fob_amount DECIMAL(18,4) NOT NULL DEFAULT 0,
  total_landed_cost DECIMAL(18,4) NOT NULL DEFAULT 0,
  total_landed_cost_egp DECIMAL(18,4) NOT NULL DEFAULT 0,
  status INT NOT NULL DEFAULT 0,
  notes VARCHAR(1000) NULL,
  meta_json LONGTEXT NULL,
  created_by INT NULL,
  updated_by INT NULL,
  KEY ix_letters_of_credit_code (lc_code)
);
CREATE TABLE IF NOT EXISTS letters_of_credit_items (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  lc_id INT NOT NULL,
  line_no INT NOT NULL,
  item_unit_id INT NULL,
  item_name VARCHAR(300) NULL,
  quantity DECIMAL(18,4) NOT NULL DEFAULT 0,
  unit_price_fob DECIMAL(18,4) NOT NULL DEFAULT 0,
  total_landed_cost DECIMAL(18,4) NOT NULL DEFAULT 0,
  notes VARCHAR(500) NULL,
  KEY ix_lc_items_lc (lc_id)
);
-- desktop: area C (fixed assets, contracts, leases, projects, payroll; restaurant and POS,
-- production, concrete, workshop, warranty, pharmacy insurance claims).
-- One table per name the services' plain SQL reads and writes, each typed from its use there
-- (ids INT, dates DATETIME, amounts DECIMAL(18,4), flags TINYINT(1), status text). The
-- pharmacy prescription/patient/doctor SQL is hidden behind UiStrings and has no table here.
-- Re-runnable: CREATE TABLE IF NOT EXISTS.
-- =====================================================================================
CREATE TABLE IF NOT EXISTS `asset_classes` (
  `asc_id` INT NOT NULL AUTO_INCREMENT,
  `asc_accum_acc` INT NULL,
  `asc_active` TINYINT(1) NOT NULL DEFAULT 0,
  `asc_asset_acc` INT NULL,
  `asc_code` VARCHAR(255) NULL,
  `asc_depreciable` TINYINT(1) NOT NULL DEFAULT 0,
  `asc_exp_acc` INT NULL,
  `asc_group` VARCHAR(255) NULL,
  `asc_life_months` INT NULL,
  `asc_method` VARCHAR(255) NULL,
  `asc_name` VARCHAR(255) NULL,
  `asc_notes` TEXT NULL,
  `asc_rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `asc_residual_pct` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `asc_sort` INT NULL,
  `asc_system` TINYINT(1) NOT NULL DEFAULT 0,
  `asc_tax_rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
  PRIMARY KEY (`asc_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fixed_asset_events` (
  `EventID` INT NOT NULL AUTO_INCREMENT,
  `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `AssetCode` VARCHAR(255) NULL,
  `AssetID` INT NULL,
  `AssetName` VARCHAR(255) NULL,
  `CancellationReason` DATETIME NULL,
  `CancelledBy` INT NULL,
  `CancelledOn` DATETIME NULL,
  `CreatedBy` INT NULL,
  `EffectiveDate` DATETIME NULL,
  `EventType` INT NULL,
  `NewAccumDepAccountID` INT NULL,
  `NewActivityName` VARCHAR(255) NULL,
  `NewAssetAccountID` INT NULL,
  `NewAssetClassID` INT NULL,
  `NewCostCenterID` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `NewDepExpenseAccountID` INT NULL,
  `NewFunderName` VARCHAR(255) NULL,
  `NewMethod` VARCHAR(255) NULL,
  `NewRatePercent` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `NewResidualValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `NewStatus` VARCHAR(32) NULL,
  `Notes` TEXT NULL,
  `OldAccumDepAccountID` INT NULL,
  `OldAssetAccountID` INT NULL,
  `OldAssetClassID` INT NULL,
  `OldCostCenterID` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `OldDepExpenseAccountID` INT NULL,
  `OldStatus` VARCHAR(32) NULL,
  `reg_head_id` INT NULL,
  `reversal_reg_head_id` INT NULL,
  `useful_life_months` INT NULL,
  PRIMARY KEY (`EventID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `depreciationruns` (
  `RunID` INT NOT NULL AUTO_INCREMENT,
  `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `AssetID` INT NULL,
  `CancelReason` DATETIME NULL,
  `CancelledBy` INT NULL,
  `CancelledDate` DATETIME NULL,
  `CreatedDate` DATETIME NULL,
  `FiscalYearID` INT NULL,
  `IsCancelled` TINYINT(1) NOT NULL DEFAULT 0,
  `Month` INT NULL,
  `RegHeadCode` VARCHAR(255) NULL,
  `RegHeadID` INT NULL,
  `ReversalRegHeadID` INT NULL,
  `Year` INT NULL,
  PRIMARY KEY (`RunID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ount_contracts` (
  `ContractID` INT NOT NULL AUTO_INCREMENT,
  `ActivityCode` VARCHAR(255) NULL,
  `AdvancePercent` DECIMAL(18,4) NULL,
  `AdvanceRecoveryPercent` DECIMAL(18,4) NULL,
  `ApprovedAt` DATETIME NULL,
  `ApprovedBy` INT NULL,
  `CenterID` INT NULL,
  `ContractDate` DATETIME NULL,
  `ContractNo` VARCHAR(50) NULL,
  `ContractSeq` INT NULL,
  `CostPlusPercent` DECIMAL(18,4) NULL,
  `CreatedBy` INT NULL,
  `CurrencyID` INT NULL,
  `CurrentValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `CurrentValueBC` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `CustomFieldsJson` LONGTEXT NULL,
  `DerivedState` VARCHAR(255) NULL,
  `Direction` TINYINT UNSIGNED NULL,
  `DraftCode` VARCHAR(255) NULL,
  `EndDate` DATETIME NULL,
  `ExchangeRate` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `ExternalRef` VARCHAR(255) NULL,
  `FinalAcceptanceDate` DATETIME NULL,
  `HandoverDate` DATETIME NULL,
  `IsEnded` TINYINT(1) NOT NULL DEFAULT 0,
  `MaintenanceProvisionPercent` DECIMAL(18,4) NULL,
  `Notes` TEXT NULL,
  `NumberScope` VARCHAR(255) NULL,
  `OriginalValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `OurRepresentative` VARCHAR(255) NULL,
  `OurTitle` VARCHAR(255) NULL,
  `ParentContractID` INT NULL,
  `PartyAccountID` INT NULL,
  `PartyAddress` TEXT NULL,
  `PartyEmail` VARCHAR(255) NULL,
  `PartyName` VARCHAR(255) NULL,
  `PartyPhone` VARCHAR(255) NULL,
  `PartyRepresentative` VARCHAR(255) NULL,
  `PartyTitle` VARCHAR(255) NULL,
  `PenaltyCapPercent` DECIMAL(18,4) NULL,
  `PenaltyPerDay` DECIMAL(18,4) NULL,
  `PricingMode` TINYINT UNSIGNED NULL,
  `RecognitionMode` TINYINT UNSIGNED NULL,
  `RenewedFromContractID` INT NULL,
  `RetentionPercent` DECIMAL(18,4) NULL,
  `RetentionRelease` TINYINT UNSIGNED NULL,
  `RowVer` INT NOT NULL DEFAULT 0,
  `SignedDate` DATETIME NULL,
  `SiteAddress` TEXT NULL,
  `SiteName` VARCHAR(255) NULL,
  `StartDate` DATETIME NULL,
  `Status` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `TemplateID` INT NULL,
  `TerminatedAt` DATETIME NULL,
  `TerminationReason` VARCHAR(500) NULL,
  `Title` VARCHAR(255) NULL,
  `UpdatedAt` DATETIME NULL,
  `UpdatedBy` INT NULL,
  `ValueIncludesTax` TINYINT(1) NULL,
  `WarrantyMonths` INT NULL,
  `WarrantyStartTrigger` TINYINT UNSIGNED NULL,
  `CreatedAt` DATETIME DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`ContractID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ount_contractlines` (
  `LineID` INT NOT NULL AUTO_INCREMENT,
  `AmendmentID` INT NULL,
  `ChangeType` INT NULL,
  `ContractID` INT NULL,
  `Description` DATETIME NULL,
  `ItemUnitID` INT NULL,
  `LineKind` INT NULL,
  `LineNo` INT NULL,
  `LineTotal` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `Notes` TEXT NULL,
  `Quantity` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `UnitName` VARCHAR(255) NULL,
  `UnitPrice` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `WarrantyMonths` INT NULL,
  PRIMARY KEY (`LineID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ount_contractmilestones` (
  `MilestoneID` INT NOT NULL AUTO_INCREMENT,
  `AchievedDate` DATETIME NULL,
  `AmendmentID` INT NULL,
  `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `AmountToBill` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `BilledAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `CarriedIn` VARCHAR(255) NULL,
  `ContractID` INT NULL,
  `DueAfterDays` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `InvoiceID` INT NULL,
  `IsAdvance` TINYINT(1) NOT NULL DEFAULT 0,
  `Percent` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `PlannedDate` DATETIME NULL,
  `RegHeadID` INT NULL,
  `SanadID` INT NULL,
  `SeqNo` INT NULL,
  `Status` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `SupersededByAmendmentID` INT NULL,
  `Title` VARCHAR(255) NULL,
  `TriggerType` INT NULL,
  PRIMARY KEY (`MilestoneID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ount_contractamendments` (
  `AmendmentID` INT NOT NULL AUTO_INCREMENT,
  `AmendmentCode` VARCHAR(255) NULL,
  `AmendmentDate` DATETIME NULL,
  `AmendmentNo` INT NULL,
  `ApprovedAt` DATETIME NULL,
  `ApprovedBy` INT NULL,
  `ContractID` INT NULL,
  `CreatedBy` INT NULL,
  `EffectiveDate` DATETIME NULL,
  `EndDateAfter` DATETIME NULL,
  `EndDateBefore` DATETIME NULL,
  `EstimatedCostChange` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `ExternalRef` VARCHAR(255) NULL,
  `IfrsTreatment` VARCHAR(255) NULL,
  `KindFlags` VARCHAR(255) NULL,
  `PricePending` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `Reason` DATETIME NULL,
  `Status` VARCHAR(32) NULL,
  `ValueAfter` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `ValueBefore` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `ValueChange` DECIMAL(18,4) NOT NULL DEFAULT 0,
  PRIMARY KEY (`AmendmentID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ount_contracttexts` (
  `TextID` INT NOT NULL AUTO_INCREMENT,
  `AmendmentID` INT NULL,
  `Body` TEXT NULL,
  `BodyHash` TEXT NULL,
  `ContractID` INT NULL,
  `CreatedBy` INT NULL,
  `Format` DATETIME NULL,
  `IsCurrent` TINYINT(1) NOT NULL DEFAULT 0,
  `Note` VARCHAR(255) NULL,
  `RenderedBody` TEXT NULL,
  `TemplateID` INT NULL,
  `VersionNo` INT NULL,
  PRIMARY KEY (`TextID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `lease_contracts` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `approved_by` INT NULL,
  `contract_no` VARCHAR(32) NULL,
  `cost_center_id` INT NULL,
  `created_at` DATETIME NULL,
  `created_by` INT NULL,
  `end_date` DATETIME NULL,
  `initial_liability` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `lease_parameters_json` LONGTEXT NULL,
  `lease_type` VARCHAR(20) NULL,
  `lessor_account_id` INT NULL,
  `notes` TEXT NULL,
  `recognized_at` DATETIME NULL,
  `start_date` DATETIME NULL,
  `status` VARCHAR(32) NULL,
  `terminated_at` DATETIME NULL,
  `title` VARCHAR(255) NULL,
  `total_payments` DECIMAL(18,4) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `lease_schedule` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `lease_contract_id` INT NULL,
  `payment_amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `period_date` DATETIME NULL,
  `period_label` VARCHAR(255) NULL,
  `period_no` INT NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `pay_payroll` (
  `PayrollID` INT NOT NULL AUTO_INCREMENT,
  `AccountID` INT NULL,
  `AmountSalaries` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `CostCenterID` INT NULL,
  `CreatedAt` DATETIME NULL,
  `Notes` TEXT NULL,
  `PayrollCode` VARCHAR(255) NULL,
  `PayrollParameters` TEXT NULL,
  `PeriodEnd` VARCHAR(255) NULL,
  `PeriodStart` VARCHAR(255) NULL,
  `RunDate` DATETIME NULL,
  `StatusCode` VARCHAR(255) NULL,
  `Title` VARCHAR(255) NULL,
  `TotalGross` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `UpdatedAt` DATETIME NULL,
  `UserID` INT NULL,
  `ApprovedBy` INT NULL,
  `ApprovedAt` DATETIME NULL,
  PRIMARY KEY (`PayrollID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `pay_payroll_lines` (
  `LineID` INT NOT NULL AUTO_INCREMENT,
  `AccountID` INT NULL,
  `Credit` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `Debit` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `Description` VARCHAR(255) NULL,
  `LineNo` INT NULL,
  `Notes` TEXT NULL,
  `PayrollID` INT NULL,
  PRIMARY KEY (`LineID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `pos_shifts` (
  `ShiftID` INT NOT NULL AUTO_INCREMENT,
  `CashDifference` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `ClosedAt` DATETIME NULL,
  `ClosedBy` INT NULL,
  `CountedCash` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `CreatedBy` INT NULL,
  `ExpectedCash` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `LinkedPaymentTransactionID` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `MainCashBoxID` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `Notes` TEXT NULL,
  `OpenedAt` DATETIME NULL,
  `OpeningCash` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `PosID` INT NULL,
  `Status` VARCHAR(32) NULL,
  `UserID` INT NULL,
  PRIMARY KEY (`ShiftID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `pos_shift_payments` (
  `PaymentID` INT NOT NULL AUTO_INCREMENT,
  PRIMARY KEY (`PaymentID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `tblMelroliaRestaurantTables` (
  `TableID` INT NOT NULL AUTO_INCREMENT,
  `IsActive` TINYINT(1) NOT NULL DEFAULT 0,
  `Notes` TEXT NULL,
  `Seats` INT NULL,
  `SortOrder` INT NULL,
  `TableName` VARCHAR(255) NULL,
  `Zone` VARCHAR(255) NULL,
  PRIMARY KEY (`TableID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `tblMelroliaRestaurantSessions` (
  `SessionID` INT NOT NULL AUTO_INCREMENT,
  `ClosedAt` DATETIME NULL,
  `CreatedByUserID` INT NULL,
  `GuestsCount` INT NULL,
  `Notes` TEXT NULL,
  `OpenedAt` DATETIME NULL,
  `Status` VARCHAR(32) NULL,
  `TableID` INT NULL,
  PRIMARY KEY (`SessionID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `tblMelroliaRestaurantOrders` (
  `OrderID` INT NOT NULL AUTO_INCREMENT,
  `ClosedAt` DATETIME NULL,
  PRIMARY KEY (`OrderID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `tb_KitchenStation` (
  `StationID` INT NOT NULL AUTO_INCREMENT,
  `CategoryID` INT NULL,
  `CategoryName` VARCHAR(255) NULL,
  `IsActive` TINYINT(1) NOT NULL DEFAULT 0,
  `PrintCustomerStub` VARCHAR(255) NULL,
  `PrinterName` VARCHAR(255) NULL,
  `SortOrder` INT NULL,
  `WindowName` VARCHAR(255) NULL,
  PRIMARY KEY (`StationID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `finished_goods_production_order` (
  `OrderID` INT NOT NULL AUTO_INCREMENT,
  PRIMARY KEY (`OrderID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `finished_goods_production_order_line` (
  `LineID` INT NOT NULL AUTO_INCREMENT,
  `BaseRequiredQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `ComponentItemUnitID` INT NULL,
  `IsRawMaterial` TINYINT(1) NOT NULL DEFAULT 0,
  `ProducedQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `ProductionOrderID` INT NULL,
  `RequiredQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `TotalCost` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `UnitCost` DECIMAL(18,4) NOT NULL DEFAULT 0,
  PRIMARY KEY (`LineID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Concrete orders (ConcreteOrderService): concrete_order_id is the key read back with LAST_INSERT_ID.
CREATE TABLE IF NOT EXISTS `concrete_order` (
  `assigned_pump_vehicle_id` INT NULL,
  `concrete_order_id` BIGINT NOT NULL AUTO_INCREMENT,
  `contact_person` VARCHAR(100) NULL,
  `contact_phone` VARCHAR(50) NULL,
  `created_at` DATETIME NULL,
  `created_by_user_id` INT NULL,
  `customer_account_id` INT NULL,
  `delivered_qty_m3` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `mix_design_id` INT NULL,
  `mix_version_id` INT NULL,
  `notes` VARCHAR(500) NULL,
  `order_code` VARCHAR(30) NULL,
  `order_date` DATE NULL,
  `price_per_m3` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `project_id` INT NULL,
  `pump_required` TINYINT(1) NOT NULL DEFAULT 0,
  `site_location` VARCHAR(250) NULL,
  `slump_required` DECIMAL(18,4) NULL,
  `status` VARCHAR(20) NULL,
  `total_requested_qty_m3` DECIMAL(18,4) NOT NULL DEFAULT 0,
  PRIMARY KEY (`concrete_order_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `concrete_mix_design` (
  `MixDesignID` INT NOT NULL AUTO_INCREMENT,
  `mix_code` VARCHAR(255) NULL,
  `mix_design_id` INT NULL,
  `mix_name` VARCHAR(255) NULL,
  PRIMARY KEY (`MixDesignID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Concrete dispatches (ConcreteDispatchService): dispatch_id is the key the service reads.
CREATE TABLE IF NOT EXISTS `concrete_dispatches` (
  `dispatch_id` BIGINT NOT NULL AUTO_INCREMENT,
  `arrival_time` DATETIME NULL,
  `created_by_user_id` INT NULL,
  `dispatch_code` VARCHAR(30) NULL,
  `dispatch_time` DATETIME NULL,
  `driver_id` INT NULL,
  `loaded_qty_m3` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `notes` VARCHAR(1000) NULL,
  `order_id` BIGINT NULL,
  `pouring_end_time` DATETIME NULL,
  `pouring_start_time` DATETIME NULL,
  `return_qty_m3` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `return_reason` VARCHAR(500) NULL,
  `slump_measured` DECIMAL(18,4) NULL,
  `status` VARCHAR(32) NULL,
  `ticket_number` VARCHAR(50) NULL,
  `vehicle_id` INT NULL,
  `water_added_liters` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `voided_at_utc` DATETIME NULL,
  PRIMARY KEY (`dispatch_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Concrete lab tests (ConcreteLabTestService): test_id is the key the service reads back with
-- LAST_INSERT_ID, and the day's count of created_at numbers the codes.
CREATE TABLE IF NOT EXISTS `tbl_workshop_lab_tests` (
  `age_days` INT NOT NULL DEFAULT 28,
  `break_force_kn` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `client_name` VARCHAR(255) NULL,
  `compressive_mpa` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `cube_number` VARCHAR(50) NULL,
  `dispatch_id` BIGINT NULL,
  `dispatch_number` INT NULL,
  `is_passed` TINYINT(1) NOT NULL DEFAULT 0,
  `notes` VARCHAR(500) NULL,
  `order_id` INT NULL,
  `order_number` INT NULL,
  `required_mpa` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `sample_date` DATE NULL,
  `sampled_by` VARCHAR(100) NULL,
  `slump_cm` DECIMAL(18,4) NULL,
  `temp_c` DECIMAL(18,4) NULL,
  `test_code` VARCHAR(30) NULL,
  `test_id` BIGINT NOT NULL AUTO_INCREMENT,
  `tested_by_user_id` INT NULL,
  PRIMARY KEY (`test_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- The vehicle holds the default expense account and cost centre of its logs.
CREATE TABLE IF NOT EXISTS `daqiq_vehicles` (
  `VehicleID` INT NOT NULL AUTO_INCREMENT,
  `Active` TINYINT(1) NOT NULL DEFAULT 0,
  `MeterReading` DECIMAL(18,4) NULL,
  `PlateNo` VARCHAR(50) NULL,
  `VehicleCode` VARCHAR(255) NULL,
  `VehicleName` VARCHAR(255) NULL,
  `ExpenseAccID` INT NOT NULL DEFAULT 0,
  `CostCenterID` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`VehicleID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Vehicle logs (VehicleLogService): VehicleLogID is the key read back with LAST_INSERT_ID.
CREATE TABLE IF NOT EXISTS `daqiq_vehicle_logs` (
  `Active` TINYINT(1) NOT NULL DEFAULT 0,
  `CostCenterID` INT NULL,
  `CreateUserID` INT NULL,
  `ExpenseAccID` INT NULL,
  `LogDate` DATE NULL,
  `LogType` VARCHAR(30) NULL,
  `Notes` VARCHAR(500) NULL,
  `OdometerReading` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `PaidAccID` INT NULL,
  `PlateNo` INT NULL,
  `QtyLiters` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `RegHeadId` INT NOT NULL DEFAULT 0,
  `TotalCost` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `VehicleCode` VARCHAR(255) NULL,
  `VehicleID` INT NULL,
  `VehicleLogID` BIGINT NOT NULL AUTO_INCREMENT,
  `VehicleName` VARCHAR(255) NULL,
  PRIMARY KEY (`VehicleLogID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Workshop workers (WorkshopWorkerService): worker_id is the key read back with LAST_INSERT_ID;
-- the repair orders join the table by WorkerID/WorkerName, generated copies of worker_id and
-- display_name.
CREATE TABLE IF NOT EXISTS `workshop_workers` (
  `created_by` INT NULL,
  `daily_rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `display_name` VARCHAR(150) NULL,
  `is_active` TINYINT(1) NOT NULL DEFAULT 1,
  `is_driver` TINYINT(1) NOT NULL DEFAULT 0,
  `national_id` VARCHAR(50) NULL,
  `notes` TEXT NULL,
  `phone` VARCHAR(255) NULL,
  `pin_hash` VARCHAR(255) NULL,
  `pin_salt` VARCHAR(255) NULL,
  `role_title` VARCHAR(255) NULL,
  `user_id` INT NULL,
  `username` VARCHAR(255) NULL,
  `wage_account_id` INT NULL,
  `worker_code` VARCHAR(30) NULL,
  `worker_id` INT NOT NULL AUTO_INCREMENT,
  `WorkerID` INT AS (`worker_id`) VIRTUAL,
  `WorkerName` VARCHAR(150) AS (`display_name`) VIRTUAL,
  PRIMARY KEY (`worker_id`),
  UNIQUE KEY `ux_workshop_workers_code` (`worker_code`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- WorkerName comes from the worker a repair order joins, not from a column of its own.
CREATE TABLE IF NOT EXISTS `workshop_repair_orders` (
  `RepairOrderID` INT NOT NULL AUTO_INCREMENT,
  `AssignedWorkerID` INT NULL,
  `CreatedByUserID` INT NULL,
  `CustomerAccountID` INT NULL,
  `CustomerDueAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `FinishedDate` DATETIME NULL,
  `IsUnderWarranty` TINYINT(1) NOT NULL DEFAULT 0,
  `ItemDescription` VARCHAR(500) NULL,
  `Notes` TEXT NULL,
  `OrderCode` VARCHAR(30) NULL,
  `OrderDate` DATETIME NULL,
  `RegHeadID` INT NULL,
  `SerialNo` VARCHAR(200) NULL,
  `Status` VARCHAR(32) NOT NULL DEFAULT 'Received',
  `StoreID` INT NOT NULL DEFAULT 1,
  `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `TotalLaborCharge` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `TotalLaborHours` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `TotalPartsCost` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `TotalPartsSale` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `WarrantyCoveredAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `WarrantyPolicy` VARCHAR(500) NULL,
  `InvoiceID` BIGINT NULL,
  PRIMARY KEY (`RepairOrderID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workshop_repair_parts` (
  `PartID` INT NOT NULL AUTO_INCREMENT,
  `IsWarrantyCovered` TINYINT(1) NOT NULL DEFAULT 0,
  `ItemUnitID` INT NULL,
  `Notes` TEXT NULL,
  `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `RepairOrderID` INT NULL,
  `SalePrice` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `StockTransactionID` INT NULL,
  `TotalCost` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `TotalSale` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `UnitCost` DECIMAL(18,4) NOT NULL DEFAULT 0,
  PRIMARY KEY (`PartID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workshop_repair_labor` (
  `LaborID` INT NOT NULL AUTO_INCREMENT,
  `CustomerCharge` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `Description` VARCHAR(500) NULL,
  `HourlyRate` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `Hours` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `IsWarrantyCovered` TINYINT(1) NOT NULL DEFAULT 0,
  `Notes` TEXT NULL,
  `RepairOrderID` INT NULL,
  `TotalInternalCost` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `WorkerID` INT NULL,
  PRIMARY KEY (`LaborID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `warranty_policy` (
  `PolicyID` INT NOT NULL AUTO_INCREMENT,
  `DurationMonths` INT NULL,
  `IsActive` TINYINT(1) NOT NULL DEFAULT 0,
  `LaborMonths` INT NULL,
  `Name` VARCHAR(255) NULL,
  `Notes` TEXT NULL,
  `PartsMonths` INT NULL,
  `PolicyCode` VARCHAR(255) NULL,
  `PrintCertificate` VARCHAR(255) NULL,
  `PrintTermsOnInvoice` VARCHAR(255) NULL,
  `Provider` VARCHAR(255) NULL,
  `ProvisionRatePercent` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `RequireSerial` VARCHAR(255) NULL,
  `StartTrigger` VARCHAR(255) NULL,
  `TermsTemplateID` INT NULL,
  `WarrantyType` INT NULL,
  PRIMARY KEY (`PolicyID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `term_templates` (
  `TemplateID` INT NOT NULL AUTO_INCREMENT,
  `BodyHtml` TEXT NULL,
  `Code` VARCHAR(255) NULL,
  `Format` DATETIME NULL,
  `Name` VARCHAR(255) NULL,
  PRIMARY KEY (`TemplateID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `pharmacy_insurance_claims` (
  `ClaimID` INT NOT NULL AUTO_INCREMENT,
  `approved_amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `claim_date` DATETIME NULL,
  `claim_ref` VARCHAR(255) NULL,
  `claim_status` VARCHAR(32) NULL,
  `contractual_discount_amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `created_by_user_id` INT NULL,
  `created_date` DATETIME NULL,
  `insurance_company_id` INT NULL,
  `notes` TEXT NULL,
  `reg_head_id` INT NULL,
  `rejected_amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `settled_at` DATETIME NULL,
  `total_claim_amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  PRIMARY KEY (`ClaimID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `projectprofile` (
  `ProfileID` INT NOT NULL AUTO_INCREMENT,
  `CenterID` INT NULL,
  `ProjectCode` VARCHAR(255) NULL,
  `StatusCode` VARCHAR(255) NULL,
  PRIMARY KEY (`ProfileID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;


-- =====================================================================================
-- desktop: settings and system tools; users and permissions, AI assistant, sync and the
-- mobile link. Users, roles, permissions and systemrecords are in the
-- desktop sign-in section above; backups keep their policy and history as JSON beside the
-- program's settings file, so they need no table.
-- =====================================================================================

-- System settings as DaqiqSettingsService reads and upserts them (one row per key).
CREATE TABLE IF NOT EXISTS `ss_system_settings` (
  `setting_key` VARCHAR(191) NOT NULL,
  `setting_value` TEXT NULL,
  `setting_type` VARCHAR(32) NULL,
  `is_editable` TINYINT(1) NOT NULL DEFAULT 1,
  `description` TEXT NULL,
  `updated_at` DATETIME NULL,
  PRIMARY KEY (`setting_key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- One row per run of the installment reminder (InstallmentReminderService.LoadRecentRuns and the run update).
CREATE TABLE IF NOT EXISTS `consignment_installment_reminder_runs` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `started_on` DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
  `finished_on` DATETIME NULL,
  `trigger_type` VARCHAR(32) NULL,
  `status` VARCHAR(32) NULL,
  `repeat_days` INT NULL,
  `sent_count` INT NOT NULL DEFAULT 0,
  `too_soon_count` INT NOT NULL DEFAULT 0,
  `no_phone_count` INT NOT NULL DEFAULT 0,
  `not_eligible_count` INT NOT NULL DEFAULT 0,
  `failed_count` INT NOT NULL DEFAULT 0,
  `first_error` TEXT NULL,
  `notes` TEXT NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =====================================================================================
-- desktop: core data side (start chain): the audit rows AuditTrailService.Log writes.
-- =====================================================================================
CREATE TABLE IF NOT EXISTS `audit_trail` (
  `AuditID` BIGINT NOT NULL AUTO_INCREMENT,
  `ActionCode` VARCHAR(64) NOT NULL DEFAULT '',
  `EntityName` VARCHAR(128) NULL,
  `EntityRef` VARCHAR(128) NULL,
  `FiscalYearID` INT NULL,
  `CostCenterID` INT NULL,
  `UserID` INT NULL,
  `Details` TEXT NULL,
  `CreatedAt` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`AuditID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =====================================================================================
-- desktop areas: each area's tables, columns and first rows, under its own heading.
-- =====================================================================================

-- == Accounts and general ledger ==
-- Cost centers (Models/CostCenter.cs): the center row, its business entity (name, code) and company.
CREATE TABLE IF NOT EXISTS businesscompany (
  BusinessCompanyID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  BusinessCompanyNameAr VARCHAR(200) NULL
);
CREATE TABLE IF NOT EXISTS businessentity (
  BusinessEntityID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  BusinessCompanyID INT NULL,
  BusinessEntityNameAr VARCHAR(200) NULL,
  BusinessEntityCodeAr VARCHAR(50) NULL,
  KEY ix_businessentity_company (BusinessCompanyID)
);
CREATE TABLE IF NOT EXISTS costcenter (
  CostCenterID INT NOT NULL PRIMARY KEY,
  CostCenterCode VARCHAR(50) NULL,
  CostCenterType VARCHAR(50) NULL,
  ParentCostCenterID INT NULL,
  IsActive BIT(1) NULL DEFAULT b'1',
  CenterFunction SMALLINT NULL,
  InsertDateTime DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
  UpDateDateTime DATETIME NULL,
  KEY ix_costcenter_parent (ParentCostCenterID)
);
-- Chart of accounts as Account.cs reads it (code generation, duplicate checks).
CREATE TABLE IF NOT EXISTS tblaccounts (
  AccountID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  AccountCode VARCHAR(50) NULL,
  AccLevel INT NULL,
  AccountName VARCHAR(300) NULL,
  ParentAccountID INT NULL,
  AccountType VARCHAR(50) NULL,
  AccountCatID INT NULL,
  IsMainAccount BIT(1) NULL DEFAULT b'0',
  DMType INT NULL,
  Notes VARCHAR(500) NULL,
  Email VARCHAR(200) NULL,
  Phone VARCHAR(50) NULL,
  Address VARCHAR(300) NULL,
  CreditLimit DECIMAL(18,3) NULL,
  ContactPerson VARCHAR(200) NULL,
  IsDefault BIT(1) NULL DEFAULT b'0',
  IsInActive BIT(1) NULL DEFAULT b'0',
  DefaultPriceTier TINYINT NULL DEFAULT 1,
  CurrencyPolicy VARCHAR(50) NULL,
  DefaultCurrencyID INT NULL,
  IsMonetary BIT(1) NULL DEFAULT b'0',
  AllowRevaluation BIT(1) NULL DEFAULT b'0',
  InventoryAccountID INT NULL,
  SystemLocked TINYINT NULL DEFAULT 0,
  IsDeleted TINYINT NOT NULL DEFAULT 0,
  KEY ix_tblaccounts_code (AccountCode),
  KEY ix_tblaccounts_parent (ParentAccountID)
);
-- Accounts as AccountDuplicateGuard checks them for a taken name or phone.
CREATE TABLE IF NOT EXISTS regaccounts (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  AccountCode VARCHAR(50) NULL,
  AccountName VARCHAR(300) NULL,
  Phone VARCHAR(50) NULL,
  IsDelete TINYINT NULL DEFAULT 0
);
-- Journal entries as Regs.cs reads them (transaction_head, transaction_details, accounts in acc_tree).
CREATE TABLE IF NOT EXISTS acc_tree (
  acc_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  acc_code VARCHAR(50) NULL,
  acc_name VARCHAR(300) NULL
);
CREATE TABLE IF NOT EXISTS transaction_head (
  reg_head_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  reg_head_code VARCHAR(50) NULL,
  reg_acc_id INT NULL,
  user_id INT NULL,
  approval_state VARCHAR(20) NULL,
  created_date DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
  updated_date DATETIME NULL,
  reg_deleted_date DATETIME NULL,
  KEY ix_transaction_head_code (reg_head_code)
);
CREATE TABLE IF NOT EXISTS transaction_details (
  reg_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  reg_head_id INT NOT NULL,
  reg_serial INT NULL,
  reg_acc_id INT NULL,
  reg_m DECIMAL(18,3) NULL DEFAULT 0,
  reg_d DECIMAL(18,3) NULL DEFAULT 0,
  reg_notes VARCHAR(1000) NULL,
  reg_type VARCHAR(50) NULL,
  reg_no INT NULL,
  reg_date DATETIME NULL,
  last_modified_date DATETIME NULL,
  reg_deleted_date DATETIME NULL,
  KEY ix_transaction_details_head (reg_head_id)
);
-- Receipt and payment vouchers as Sanad.cs reads and writes them.
CREATE TABLE IF NOT EXISTS accsanad (
  ShID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ShRef BIGINT NULL,
  ShCode VARCHAR(50) NULL,
  ShDate DATETIME NULL,
  ShType INT NULL,
  ShCashBoxID INT NULL,
  ShNotes VARCHAR(1000) NULL,
  ShNoPaper VARCHAR(100) NULL,
  FiscalYearID INT NULL,
  UserID INT NULL,
  CenterID INT NULL,
  CurrencyID INT NULL,
  BaseCurrencyID INT NULL,
  ExchangeRate DECIMAL(18,6) NULL,
  RateDate DATETIME NULL,
  RateType VARCHAR(50) NULL,
  ExchangeRateID BIGINT NULL,
  RateSource VARCHAR(50) NULL,
  EntrySource VARCHAR(100) NULL,
  ProjectAccountingMode VARCHAR(50) NULL,
  LastEditedOperation VARCHAR(100) NULL,
  LastEditedBy INT NULL,
  LastEditedAt DATETIME NULL,
  CreatedDatetime DATETIME NULL,
  KEY ix_accsanad_code (ShCode)
);


-- == Sales, purchases and invoices ==
-- The origin invoice a sales or purchase return is linked to, as InvoiceReturnOriginService reads it
-- inside the return's save.
CREATE TABLE IF NOT EXISTS `invoice` (
  `InvoiceID` INT NOT NULL AUTO_INCREMENT,
  `InvoiceRef` BIGINT NULL,
  `InvoiceCode` VARCHAR(64) NULL,
  `InvoiceType` INT NOT NULL,
  `InvoicePayType` INT NOT NULL DEFAULT 0,
  `InvoiceDate` DATETIME NULL,
  `AccID` INT NOT NULL DEFAULT 0,
  `OriginInvoiceID` INT NULL,
  `SaleMode` INT NOT NULL DEFAULT 0,
  `PaidAmountBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `TotalAmount` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `TotalDiscount` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `TaxAmount` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `CurrencyID` INT NOT NULL DEFAULT 0,
  `BaseCurrencyID` INT NOT NULL DEFAULT 0,
  `CurrencyRate` DECIMAL(18,7) NOT NULL DEFAULT 1,
  PRIMARY KEY (`InvoiceID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Installment plans written inside the invoice save (InvoiceInstallmentService), the interest
-- profiles its plan dialog lists, and the deferred-interest schedule and mode setting it reads.
CREATE TABLE IF NOT EXISTS `InstallmentInterestProfiles` (
  `ProfileID` INT NOT NULL AUTO_INCREMENT,
  `ProfileName` VARCHAR(200) NOT NULL,
  `Mode` VARCHAR(32) NOT NULL DEFAULT 'None',
  `RatePercent` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `FixedAmountBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `BracketSizeBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `BracketFeeBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `BracketRule` VARCHAR(32) NULL,
  `BaseScope` VARCHAR(32) NULL,
  `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
  `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
  `Notes` VARCHAR(500) NULL,
  PRIMARY KEY (`ProfileID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `InstallmentPlans` (
  `PlanID` BIGINT NOT NULL AUTO_INCREMENT,
  `InvoiceID` INT NOT NULL,
  `MonthsCount` INT NOT NULL,
  `FirstDueDate` DATE NOT NULL,
  `DayOfMonth` INT NOT NULL,
  `DownPaymentBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `TotalScheduledBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `InterestProfileID` INT NULL,
  `InterestModeSnapshot` VARCHAR(32) NULL,
  `InterestBaseBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `InterestAmountBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `InterestOverridden` TINYINT(1) NOT NULL DEFAULT 0,
  `InterestOverriddenBy` INT NULL,
  `RoundingStepBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `Notes` VARCHAR(500) NULL,
  `CreatedUserID` INT NULL,
  `Status` VARCHAR(16) NOT NULL DEFAULT 'Active',
  PRIMARY KEY (`PlanID`),
  KEY `IX_InstallmentPlans_Invoice` (`InvoiceID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `InstallmentPlanLines` (
  `LineID` BIGINT NOT NULL AUTO_INCREMENT,
  `PlanID` BIGINT NOT NULL,
  `SeqNo` INT NOT NULL,
  `DueDate` DATE NOT NULL,
  `AmountBC` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `PaidBC` DECIMAL(18,3) NULL,
  `RemainingBC` DECIMAL(18,3) NULL,
  `InstallmentStatus` VARCHAR(32) NULL,
  `OverdueDays` INT NULL,
  PRIMARY KEY (`LineID`),
  KEY `IX_InstallmentPlanLines_Plan` (`PlanID`, `SeqNo`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `pending_invoice_installments` (
  `InvoiceID` INT NOT NULL,
  `Rimining` DECIMAL(18,3) NOT NULL DEFAULT 0,
  PRIMARY KEY (`InvoiceID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `installment_interest_amortization_schedule` (
  `amort_id` BIGINT NOT NULL AUTO_INCREMENT,
  `plan_id` INT NOT NULL,
  `seq_no` INT NOT NULL,
  `period_year` SMALLINT NOT NULL,
  `period_month` TINYINT NOT NULL,
  `amount_bc` DECIMAL(18,3) NOT NULL DEFAULT 0,
  `status` VARCHAR(16) NOT NULL,
  PRIMARY KEY (`amort_id`),
  KEY `IX_iias_plan` (`plan_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- The interest amortization screen (InstallmentInterestDeferralService.BuildPreview): deferred
-- plans, the fiscal period transition guards and the manual posting locks it checks.
CREATE TABLE IF NOT EXISTS `installment_interest_amortization_plans` (
  `plan_id` INT NOT NULL AUTO_INCREMENT,
  `inv_id` INT NOT NULL,
  `inv_code` VARCHAR(64) NULL,
  `cus_id` INT NULL,
  `acc_name` VARCHAR(300) NULL,
  `status` VARCHAR(16) NOT NULL,
  `amortization_mode` VARCHAR(16) NOT NULL,
  PRIMARY KEY (`plan_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `melrolia_fiscal_period_transition_guards` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `ran_on` DATETIME NOT NULL,
  `period_start_date` DATE NOT NULL,
  `was_carried_forward` TINYINT(1) NOT NULL DEFAULT 0,
  `unlock_reason` VARCHAR(500) NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `melrolia_posting_locks` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `start_date` DATE NOT NULL,
  `end_date` DATE NOT NULL,
  `lock_type` VARCHAR(100) NULL,
  `active` TINYINT(1) NOT NULL DEFAULT 1,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `melrolia_settings` (
  `setting_key` VARCHAR(191) NOT NULL,
  `setting_value` TEXT NULL,
  PRIMARY KEY (`setting_key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Item units as letters of credit name them (item_unit_id) and as the item replenishment profile
-- reads and updates them (ID, its item header, unit and the replenishment fields), with the item
-- header, unit and supplier name columns the profile grid joins.
CREATE TABLE IF NOT EXISTS `item_units` (
  `item_unit_id` INT NOT NULL AUTO_INCREMENT,
  `ID` INT NULL,
  `ItemHeaderID` INT NULL,
  `UnitOfMeasureID` INT NULL,
  `UnitPositionNo` INT NULL,
  `SupplierID` INT NULL,
  `LeadTimeDaysSea` INT NULL,
  `LeadTimeDaysAir` INT NULL,
  `LeadTimeDaysLand` INT NULL,
  `SafetyDays` INT NULL,
  `CoverageDays` INT NULL,
  `MinOrderQty` DECIMAL(18,4) NULL DEFAULT 0,
  `OrderMultiple` DECIMAL(18,4) NULL DEFAULT 0,
  `PreferredMode` INT NULL,
  `IsExcluded` TINYINT(1) NULL DEFAULT 0,
  `ReplenishmentNotes` VARCHAR(500) NULL,
  `ReplenishmentLastUpdate` DATETIME NULL,
  `ReplenishmentUpdatedBy` INT NULL,
  PRIMARY KEY (`item_unit_id`),
  KEY `IX_item_units_ID` (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `unit_of_measures` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `unit_name` VARCHAR(100) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

ALTER TABLE items ADD COLUMN IF NOT EXISTS ItemHeaderID INT NULL;
ALTER TABLE items ADD COLUMN IF NOT EXISTS ItemHeaderName VARCHAR(300) NULL;
ALTER TABLE items ADD COLUMN IF NOT EXISTS ItemHeaderCode VARCHAR(50) NULL;
ALTER TABLE accounts ADD COLUMN IF NOT EXISTS ID INT NULL;
ALTER TABLE accounts ADD COLUMN IF NOT EXISTS acc_name VARCHAR(300) NULL;

-- Letters of credit: the supplier names the list shows.

CREATE TABLE IF NOT EXISTS `sub_accounts` (
  `sub_account_id` INT NOT NULL AUTO_INCREMENT,
  `sub_account_name_ar` VARCHAR(300) NULL,
  PRIMARY KEY (`sub_account_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Import orders (PurchaseOrderTrackingService): order and receipt lines, the received quantities
-- linked between them, and the tracking row of each order line.
CREATE TABLE IF NOT EXISTS `purchase_invoices` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `InvoiceCode` VARCHAR(64) NULL,
  `InvoiceDate` DATETIME NULL,
  `InvoiceStatus` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `purchase_invoice_details` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `InvoiceID` INT NOT NULL,
  `ItemUnitID` INT NOT NULL,
  `Quantity` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `InvoiceDetailsOrder` INT NULL,
  PRIMARY KEY (`id`),
  KEY `IX_pid_invoice` (`InvoiceID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `purchase_order_fulfillment` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `order_detail_id` INT NOT NULL,
  `receipt_invoice_detail_id` INT NOT NULL,
  `fulfilled_qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `notes` VARCHAR(500) NULL,
  `created_by` INT NULL,
  `created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  KEY `IX_pof_order_detail` (`order_detail_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `purchase_order_tracking` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `order_invoice_id` INT NOT NULL,
  `order_detail_id` INT NULL,
  `ordered_qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `received_qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `shipment_mode` INT NOT NULL DEFAULT 1,
  `order_status` INT NOT NULL DEFAULT 0,
  `supplier_acc_id` INT NULL,
  `ordered_at` DATETIME NULL,
  `expected_arrival_date` DATE NULL,
  `shipped_at` DATETIME NULL,
  `arrived_at` DATETIME NULL,
  `tracking_ref` VARCHAR(100) NULL,
  `container_no` VARCHAR(100) NULL,
  `notes` VARCHAR(500) NULL,
  `updated_at` DATETIME NULL,
  `updated_by` INT NULL,
  PRIMARY KEY (`id`),
  KEY `IX_pot_order_detail` (`order_detail_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;


-- == Inventory and items ==
-- Serial numbers (MelroliaSerialService): available serials are listed oldest inbound first,
-- a revived serial clears its warranty due date, one serial number per item unit (a repeat is
-- refused with error 1062).
ALTER TABLE item_serials
  ADD COLUMN IF NOT EXISTS Inbound_date DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
  ADD COLUMN IF NOT EXISTS warranty_due_date DATETIME NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_item_serials_unit_no ON item_serials (item_unit_id, serial_no);

-- Bulk price update (BulkPriceUpdateService): items with their units' prices, categories, runs.
ALTER TABLE items
  ADD COLUMN IF NOT EXISTS Code VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS Name VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS Is_Active TINYINT NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS Item_Type INT NULL;
-- item_units is created under the sales and invoices heading; the price update names its key Item_UnitID.
ALTER TABLE item_units
  ADD COLUMN IF NOT EXISTS Item_UnitID INT AS (item_unit_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS ItemID INT NULL,
  ADD COLUMN IF NOT EXISTS Is_Default TINYINT NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS Is_Used TINYINT NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS Is_Measure TINYINT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Pur_Price DECIMAL(18,4) NULL,
  ADD COLUMN IF NOT EXISTS Sale_Price1 DECIMAL(18,4) NULL,
  ADD COLUMN IF NOT EXISTS Sale_Price2 DECIMAL(18,4) NULL,
  ADD COLUMN IF NOT EXISTS Sale_Price3 DECIMAL(18,4) NULL,
  ADD COLUMN IF NOT EXISTS Sale_Price4 DECIMAL(18,4) NULL,
  ADD KEY IF NOT EXISTS ix_item_units_item (ItemID);
CREATE TABLE IF NOT EXISTS categories (
  CatID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Cat_Name VARCHAR(200) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS item_measure_specs (
  ItemID INT NOT NULL PRIMARY KEY
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS price_update_runs (
  Price_Update_RunID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Adjust_UserID INT NULL,
  Scope_Desc VARCHAR(100) NULL,
  Scope_Category VARCHAR(150) NULL,
  Change_Kind VARCHAR(20) NULL,
  Change_Value DECIMAL(18,4) NULL,
  Rounding_Step DECIMAL(18,4) NULL,
  Fields_Csv VARCHAR(200) NULL,
  Items_Count INT NULL,
  Units_Count INT NULL,
  Op_Date DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;


-- Stock transfer list and review (StoreTransfer.LoadTransfers / LoadTransferByID): transfer
-- headers, named through the stores as Warehouse (its `Users` is the users table: names ignore case).
CREATE TABLE IF NOT EXISTS StoreTransfer (
  TransferID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TransferNo VARCHAR(50) NULL,
  TransferDate DATETIME NOT NULL,
  TransferType INT NOT NULL DEFAULT 0,
  SourceStoreID INT NOT NULL,
  DestStoreID INT NULL,
  Notes VARCHAR(1000) NULL,
  TotalQty DECIMAL(18,4) NOT NULL DEFAULT 0,
  TotalCost DECIMAL(18,4) NOT NULL DEFAULT 0,
  CreatedBy INT NOT NULL DEFAULT 0,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  Status INT NOT NULL DEFAULT 0,
  FiscalYearID INT NOT NULL DEFAULT 0,
  MovementRef BIGINT NOT NULL DEFAULT 0,
  RegHeadID INT NULL,
  CostCenterID INT NULL,
  KEY ix_storetransfer_source (SourceStoreID, TransferDate)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE OR REPLACE VIEW Warehouse AS SELECT StoreID AS WarehouseID, StoreName AS WarehouseName FROM stores;

-- Expiry batches (InventoryBatchLedgerService): the batches, their movements (direction 1 in,
-- 0 out) and the remaining quantity of each movement, which a document's reversal restores.
CREATE TABLE IF NOT EXISTS batches (
  batch_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  itemunit_idfk INT NOT NULL,
  store_idfk INT NOT NULL,
  batch_no VARCHAR(100) NULL,
  production_date DATE NULL,
  expiry_date DATE NULL,
  qty_received DECIMAL(18,4) NOT NULL DEFAULT 0,
  qty_on_hand DECIMAL(18,4) NOT NULL DEFAULT 0,
  unit_cost DECIMAL(18,4) NOT NULL DEFAULT 0,
  status_idfk INT NOT NULL DEFAULT 1,
  expiry_alert_days INT NOT NULL DEFAULT 30,
  origin_ref_type BIGINT NULL,
  origin_ref_id INT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS inventory_batch_movements (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  batch_id INT NOT NULL,
  itemunit_idfk INT NOT NULL,
  store_idfk INT NOT NULL,
  direction TINYINT NOT NULL,
  qty DECIMAL(18,4) NOT NULL,
  unit_cost DECIMAL(18,4) NOT NULL DEFAULT 0,
  ref_type BIGINT NOT NULL,
  ref_id INT NOT NULL,
  eff_date DATETIME NULL,
  notes VARCHAR(500) NULL,
  created_by INT NULL,
  cost_center_idfk INT NULL,
  KEY ix_inventory_batch_movements_ref (ref_type, ref_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS inventory_batch_costs (
  batch_movement_id INT NOT NULL PRIMARY KEY,
  qty_remaining DECIMAL(18,4) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Item cost resolution (DaqiqTraditionalCostService): the stock rows of a unit in date order
-- (transaction_type 1 in, 0 out) and the costing policy (FIFO or WAVG) posting reads.
CREATE TABLE IF NOT EXISTS store_transactions (
  transaction_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  itemunit_id INT NOT NULL,
  store_id INT NULL,
  transaction_type INT NULL,
  qty DECIMAL(18,4) NULL,
  cost DECIMAL(18,4) NULL,
  transaction_date DATETIME NOT NULL,
  KEY ix_store_transactions_unit (itemunit_id, transaction_date)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS daqiq_system_settings (
  Id INT NOT NULL PRIMARY KEY,
  CostingPolicyCode VARCHAR(10) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- == Financial and operational reports ==
-- Cash vouchers report (OpsCashReports.GetVouchersRegister / GetVouchersDetails): vouchers, their lines,
-- the document type names and the accounts the report joins by ResponsibilityId.
CREATE TABLE IF NOT EXISTS paymentvouchers (
  DocumentTypeId INT NOT NULL,
  DocumentNo INT NOT NULL,
  FDate DATETIME NOT NULL,
  TradeAccountId INT NULL,
  CashBoxAccId INT NULL,
  Amounti DECIMAL(18,4) NOT NULL DEFAULT 0,
  Amounty DECIMAL(18,4) NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL,
  UserName VARCHAR(100) NULL,
  PRIMARY KEY (DocumentTypeId, DocumentNo, FDate),
  KEY ix_paymentvouchers_date (FDate)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS paymentvouchersdetails (
  DocumentTypeId INT NOT NULL,
  DocumentNo INT NOT NULL,
  FDate DATETIME NOT NULL,
  fRow INT NOT NULL,
  DocFromType INT NULL,
  ClearingAccountId INT NULL,
  Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
  CurrencyRate DECIMAL(18,6) NOT NULL DEFAULT 1,
  CostCenterId INT NULL,
  ItemNotes VARCHAR(500) NULL,
  PRIMARY KEY (DocumentTypeId, DocumentNo, FDate, fRow)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS documenttypes (
  DocumentTypeId INT NOT NULL PRIMARY KEY,
  DocumentTypeName VARCHAR(100) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS tradeaccounts (
  ResponsibilityId INT NOT NULL PRIMARY KEY,
  ResponsibilityName VARCHAR(200) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- The report filter bar's lists (ReportLookupService: fiscal years, cost centers, accounts), which
-- every report screen loads before its first query.
CREATE TABLE IF NOT EXISTS tblFiscalYear (
  FiscalYearID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  FiscalYearName VARCHAR(100) NULL,
  StartDate DATE NULL,
  EndDate DATE NULL,
  IsClosed TINYINT(1) NOT NULL DEFAULT 0,
  IsDeleted TINYINT(1) NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS tblCostCenter (
  CostCenterID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CostCenterCode VARCHAR(50) NULL,
  CostCenterName VARCHAR(200) NULL,
  ParentCostCenterID INT NULL,
  IsActive TINYINT(1) NULL DEFAULT 1,
  CompanyID INT NULL,
  CostCenterSectorGroup VARCHAR(50) NULL,
  IsDeleted TINYINT(1) NULL DEFAULT 0,
  KEY ix_tblCostCenter_company (CompanyID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS tblAccount (
  AccountID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  AccountCode VARCHAR(50) NULL,
  AccountName VARCHAR(200) NULL,
  ParentAccountID INT NULL,
  IsDeleted TINYINT(1) NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;


-- == Fixed assets, contracts, leases, projects and payroll ==
-- Leases (LeaseService): the lessor and cost centre names it joins.
ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `id` INT NULL, ADD COLUMN IF NOT EXISTS `code` VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS `name` VARCHAR(300) NULL, ADD COLUMN IF NOT EXISTS `type_id` INT NULL,
  ADD COLUMN IF NOT EXISTS `account_type` INT NULL, ADD COLUMN IF NOT EXISTS `is_active` TINYINT(1) NOT NULL DEFAULT 1;
CREATE TABLE IF NOT EXISTS `cost_centers` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `name` VARCHAR(200) NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `posting_accounts` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `account_id` INT NULL,
  `account_type` INT NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Contracts register (ContractRepository.QueryRegister, InsertHeader): the party/project accounts,
-- currencies and status names it joins.
CREATE TABLE IF NOT EXISTS `acc_head` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `AccNo` VARCHAR(50) NULL,
  `AccName` VARCHAR(300) NULL,
  `aName` VARCHAR(300) NULL,
  `NoAccounts` INT NOT NULL DEFAULT 0,
  `TypeName` VARCHAR(100) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `a_currency` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `CurKey` VARCHAR(10) NULL,
  `Kurs2` DECIMAL(18,6) NULL,
  `Points` INT NULL,
  `CurrencyVal` INT NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `ous_statements_code` (
  `ID` INT NOT NULL,
  `Descr` VARCHAR(100) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Project operations (ProjectProfileService.IsProjectCenter, asked before each operation's preview).
-- costcenter is created under the accounts heading; this reads its centertype too.
ALTER TABLE costcenter ADD COLUMN IF NOT EXISTS `centertype` VARCHAR(20) NULL;

-- Payroll (PayrollService, PayrollSettingsService): workers, the payable account, who may save and
-- approve a run, its due payments.
CREATE TABLE IF NOT EXISTS `wp_worker` (
  `WorkerID` INT NOT NULL AUTO_INCREMENT,
  `WorkerCode` VARCHAR(50) NULL,
  `FirstName` VARCHAR(200) NULL,
  `LastName` VARCHAR(200) NULL,
  `Nationality` INT NOT NULL DEFAULT 0,
  `Basic` DECIMAL(18,4) NULL,
  `TotalSal` DECIMAL(18,4) NULL,
  `AccountID` INT NULL,
  `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
  PRIMARY KEY (`WorkerID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `account` (
  `AccountID` INT NOT NULL AUTO_INCREMENT,
  `AddNum` VARCHAR(50) NULL,
  `AccountName` VARCHAR(300) NULL,
  `AccountNameEnglish` VARCHAR(300) NULL,
  `FixLevel` INT NOT NULL DEFAULT 0,
  `IsGroup` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`AccountID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `cost_center` (
  `CenterID` INT NOT NULL AUTO_INCREMENT,
  `CenterName` VARCHAR(200) NULL,
  PRIMARY KEY (`CenterID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `user` (
  `UserID` INT NOT NULL,
  `RoleID` INT NULL,
  PRIMARY KEY (`UserID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `user_access_delegation` (
  `DelegationID` INT NOT NULL AUTO_INCREMENT,
  `UserID` INT NULL,
  `SupervisorUserID` VARCHAR(50) NULL,
  `BasedRoleID` INT NULL,
  `AccessKey` VARCHAR(100) NULL,
  PRIMARY KEY (`DelegationID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `role_assignment` (
  `AssigneeRoleID` INT NOT NULL,
  `TargetRoleID` INT NOT NULL,
  PRIMARY KEY (`AssigneeRoleID`, `TargetRoleID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- Payroll and the VAT history name their settings setting_key/setting_value; the permission revision
-- (DaqiqPermissionRevision) names its row SettingKey/SettingValue: each key is unique in its own column.
CREATE TABLE IF NOT EXISTS `app_settings` (
  `AppSettingID` INT NOT NULL AUTO_INCREMENT,
  `setting_key` VARCHAR(100) NULL,
  `setting_value` TEXT NULL,
  `description` VARCHAR(255) NULL,
  `SettingKey` VARCHAR(100) NULL,
  `SettingValue` TEXT NULL,
  PRIMARY KEY (`AppSettingID`),
  UNIQUE KEY `uq_app_settings_setting_key` (`setting_key`),
  UNIQUE KEY `uq_app_settings_SettingKey` (`SettingKey`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `pay_payroll_matur` (
  `MaturID` INT NOT NULL AUTO_INCREMENT,
  `PayrollID` INT NULL,
  `Seq` INT NULL,
  `Title` VARCHAR(255) NULL,
  `MaturityDate` DATE NULL,
  `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
  `StatusCode` INT NOT NULL DEFAULT 0,
  `RefDocID` INT NULL,
  `PaidDate` DATE NULL,
  PRIMARY KEY (`MaturID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;


-- == Restaurant and POS, factory, workshop, concrete, warranty and pharmacy ==
-- Restaurant tables (MelroliaRestaurantTableService): the schema check wants all seven
-- tblMelroliaRestaurant* tables and four or more of the discount/split columns on the orders.
ALTER TABLE tblMelroliaRestaurantOrders
  ADD COLUMN IF NOT EXISTS SessionID BIGINT NULL,
  ADD COLUMN IF NOT EXISTS Status INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS DiscountKind INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS DiscountValue DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS ServiceChargePercent DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS ServiceChargeAmount DECIMAL(18,4) NOT NULL DEFAULT 0;
CREATE TABLE IF NOT EXISTS tblMelroliaRestaurantOrderItems (
  OrderItemID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  OrderID BIGINT NULL
);
CREATE TABLE IF NOT EXISTS tblMelroliaRestaurantOrderModifiers (
  ModifierID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  OrderItemID BIGINT NULL
);
CREATE TABLE IF NOT EXISTS tblMelroliaRestaurantOrderEvents (
  EventID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  OrderID BIGINT NULL
);
CREATE TABLE IF NOT EXISTS tblMelroliaRestaurantPrintJobs (
  PrintJobID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  OrderID BIGINT NULL
);
-- Restaurant orders and the kitchen board (MelroliaRestaurantOrderService).
CREATE TABLE IF NOT EXISTS RestaurantOrders (
  RestaurantOrderID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  OrderKind INT NOT NULL DEFAULT 0,
  SessionID BIGINT NULL,
  OrderStatus INT NOT NULL DEFAULT 1,
  CustomerName VARCHAR(200) NULL,
  CustomerPhone VARCHAR(50) NULL,
  DeliveryAddress VARCHAR(500) NULL,
  Notes VARCHAR(1000) NULL,
  CreatedByUserID INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  SentToKitchenAt DATETIME NULL,
  DeliveredAt DATETIME NULL,
  ClosedAt DATETIME NULL,
  InvoiceID BIGINT NULL,
  DiscountKind INT NOT NULL DEFAULT 0,
  DiscountValue DECIMAL(18,4) NOT NULL DEFAULT 0,
  ServiceChargePercent DECIMAL(18,4) NOT NULL DEFAULT 0,
  ServiceChargeAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  InvoicePartIndex INT NOT NULL DEFAULT 0,
  SettledAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  MergedIntoOrderID BIGINT NULL,
  KEY ix_restaurantorders_status (OrderStatus)
);
CREATE TABLE IF NOT EXISTS RestaurantOrderLines (
  RestaurantOrderItemID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  RestaurantOrderID BIGINT NOT NULL,
  ItemUnitID INT NOT NULL,
  Qty DECIMAL(18,4) NOT NULL DEFAULT 1,
  UnitPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL,
  SeatNumber INT NOT NULL DEFAULT 1,
  SentAt DATETIME NULL,
  AllDayRef VARCHAR(64) NULL,
  KEY ix_restaurantorderlines_order (RestaurantOrderID)
);
-- Bill splits of an order (MelroliaRestaurantSplitService); a split's items name their
-- order item through RestaurantOrderItems.
CREATE TABLE IF NOT EXISTS RestaurantOrderSplits (
  SplitID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  OrderID BIGINT NOT NULL,
  SplitIndex INT NOT NULL DEFAULT 1,
  SplitMode VARCHAR(20) NULL,
  SeatNumber INT NULL,
  Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ServiceChargeAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  TaxAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  InvoiceID INT NULL,
  PaymentMethodKind VARCHAR(50) NULL,
  PaymentMethodID INT NULL,
  Status VARCHAR(20) NOT NULL DEFAULT 'Pending',
  SettledAt DATETIME NULL,
  SettledByUserID INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  Notes VARCHAR(500) NULL,
  KEY ix_restaurantordersplits_order (OrderID)
);
CREATE TABLE IF NOT EXISTS RestaurantOrderSplitItems (
  SplitItemID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SplitID BIGINT NOT NULL,
  OrderItemID BIGINT NOT NULL,
  ItemUnitID INT NULL,
  Qty DECIMAL(18,4) NOT NULL DEFAULT 0,
  UnitPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
  LineTotal DECIMAL(18,4) NOT NULL DEFAULT 0,
  KEY ix_restaurantordersplititems_split (SplitID)
);
CREATE TABLE IF NOT EXISTS RestaurantOrderItems (
  OrderItemID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemName VARCHAR(255) NULL
);
CREATE TABLE IF NOT EXISTS RestaurantTableSessions (
  RestaurantTableSessionID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  DiningTableID INT NULL
);
CREATE TABLE IF NOT EXISTS DiningTables (
  DiningTableID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TableName VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS ItemUnits (
  ItemUnitID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemName VARCHAR(255) NULL,
  UnitName VARCHAR(100) NULL,
  Barcode VARCHAR(100) NULL,
  SalePrice DECIMAL(18,4) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS RestaurantCategories (
  RestaurantCategoryID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CatName VARCHAR(200) NULL,
  IsActive TINYINT(1) NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS RestaurantMenuItems (
  RestaurantMenuItemID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemUnitID INT NOT NULL,
  RestaurantCategoryID INT NULL,
  IsActive TINYINT(1) NOT NULL DEFAULT 1
);


-- Concrete lab tests (ConcreteLabTestService): the orders, dispatches and users its list joins.
CREATE TABLE IF NOT EXISTS tbl_workshop_orders (
  order_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  order_number VARCHAR(50) NULL,
  client_name VARCHAR(200) NULL
);
CREATE TABLE IF NOT EXISTS tbl_workshop_dispatches (
  dispatch_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  dispatch_number VARCHAR(50) NULL,
  order_id BIGINT NULL,
  dispatch_date DATE NULL,
  truck_capacity_m3 DECIMAL(18,4) NULL
);
CREATE TABLE IF NOT EXISTS tbl_users (
  user_id INT NOT NULL PRIMARY KEY,
  user_name VARCHAR(100) NULL
);
-- Concrete orders (ConcreteOrderService): an order with deliveries keeps its customer, mix and price.
CREATE TABLE IF NOT EXISTS concrete_delivery (
  concrete_delivery_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  concrete_order_id BIGINT NOT NULL,
  customer_account_id INT NULL,
  project_id INT NULL,
  mix_design_id INT NULL,
  mix_version_id INT NULL,
  price_per_m3 DECIMAL(18,4) NOT NULL DEFAULT 0,
  KEY ix_concrete_delivery_order (concrete_order_id)
);
-- Concrete dispatches (ConcreteDispatchService): the vehicle's code, plate and type come from
-- concrete_vehicles, not from the dispatch.
CREATE TABLE IF NOT EXISTS concrete_products (
  product_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  product_name VARCHAR(200) NULL
);
CREATE TABLE IF NOT EXISTS concrete_orders (
  order_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  order_number VARCHAR(50) NULL,
  order_date DATE NULL,
  client_name_text VARCHAR(200) NULL,
  delivery_location VARCHAR(250) NULL,
  product_id INT NULL,
  quantity_ordered DECIMAL(18,4) NOT NULL DEFAULT 0,
  quantity_delivered DECIMAL(18,4) NOT NULL DEFAULT 0,
  delivered_qty_m3 DECIMAL(18,4) NOT NULL DEFAULT 0,
  status VARCHAR(32) NULL
);
CREATE TABLE IF NOT EXISTS concrete_vehicles (
  vehicle_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  vehicle_code VARCHAR(30) NULL,
  vehicle_plate VARCHAR(50) NULL,
  vehicle_type VARCHAR(50) NULL,
  load_capacity_m3 DECIMAL(18,4) NULL,
  default_driver_id INT NULL
);
-- The vehicle register (VehicleService).
CREATE TABLE IF NOT EXISTS vehicles (
  vehicle_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  vehicle_code VARCHAR(30) NULL,
  plate_number VARCHAR(50) NULL,
  vehicle_name VARCHAR(200) NULL,
  vehicle_type VARCHAR(50) NULL,
  capacity_m3 DECIMAL(18,4) NOT NULL DEFAULT 0,
  model_year VARCHAR(10) NULL,
  driver_id INT NULL,
  asset_id INT NULL,
  asset_account_id INT NULL,
  expense_account_id INT NULL,
  cost_center_id INT NULL,
  odometer_reading DECIMAL(18,4) NOT NULL DEFAULT 0,
  status VARCHAR(50) NULL,
  is_active TINYINT(1) NOT NULL DEFAULT 1,
  notes VARCHAR(500) NULL,
  created_by INT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated_at DATETIME NULL ON UPDATE CURRENT_TIMESTAMP,
  UNIQUE KEY ux_vehicles_code (vehicle_code)
);
-- Vehicle logs (VehicleLogService): the accounts a log is paid from.
CREATE TABLE IF NOT EXISTS sub_accs (
  SubAccId INT NOT NULL PRIMARY KEY,
  AccCode VARCHAR(50) NULL,
  AccName VARCHAR(200) NULL
);
-- Workshop workers (WorkshopWorkerService): the list joins users by user_id and accounts by
-- id/name, which those tables carry as generated copies of UserID, AccountID and AccountName.
ALTER TABLE users ADD COLUMN IF NOT EXISTS user_id INT AS (UserID) VIRTUAL;
ALTER TABLE accounts
  ADD COLUMN IF NOT EXISTS id INT AS (AccountID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS name VARCHAR(300) AS (AccountName) VIRTUAL;
-- Workshop repair orders (WorkshopRepairOrderService): a new order is 'Received'; parts
-- take their last cost from item_stock_balances and leave a stock movement.
CREATE TABLE IF NOT EXISTS item_stock_balances (
  BalanceID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemUnitID INT NOT NULL,
  StoreID INT NULL,
  Qty DECIMAL(18,4) NOT NULL DEFAULT 0,
  UnitCost DECIMAL(18,4) NOT NULL DEFAULT 0,
  KEY ix_item_stock_balances_unit (ItemUnitID)
);
CREATE TABLE IF NOT EXISTS inventory_transactions (
  TransactionID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemUnitID INT NOT NULL,
  StoreID INT NULL,
  QtyChange DECIMAL(18,4) NOT NULL DEFAULT 0,
  UnitCost DECIMAL(18,4) NOT NULL DEFAULT 0,
  StockMovementType INT NOT NULL DEFAULT 0,
  ReferenceID BIGINT NULL,
  ReferenceType VARCHAR(50) NULL,
  CreatedByUserID INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
-- Workshop work in progress (WorkshopWipService): open production orders with their
-- logged hours, against the WIP and overhead accounts of the ledger.
CREATE TABLE IF NOT EXISTS pmp_ordermaster (
  OrderID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  OrderCode VARCHAR(50) NULL,
  OrderDate DATETIME NULL,
  Status VARCHAR(32) NULL,
  ProductID INT NULL,
  OrderQty DECIMAL(18,4) NULL,
  OrderTotalCost DECIMAL(18,4) NULL,
  LaborCost DECIMAL(18,4) NULL,
  OverheadCost DECIMAL(18,4) NULL
);
CREATE TABLE IF NOT EXISTS prd_productsmaster (
  ProductID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ProductName VARCHAR(255) NULL
);
CREATE TABLE IF NOT EXISTS pmp_orderworklog (
  WorkLogID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  OrderID BIGINT NOT NULL,
  OrderLogDate DATETIME NULL,
  TotalHours DECIMAL(18,4) NULL,
  LaborHours DECIMAL(18,4) NULL,
  KEY ix_pmp_orderworklog_order (OrderID)
);
CREATE TABLE IF NOT EXISTS fah_accounts (
  ChartAccountID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ChartAccountCode VARCHAR(50) NULL,
  ChartAccountName VARCHAR(300) NULL,
  IfSys TINYINT(1) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS fah_reglist (
  RegListID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ChartAccountID INT NULL,
  FinalDebit DECIMAL(18,4) NOT NULL DEFAULT 0,
  FinalCredit DECIMAL(18,4) NOT NULL DEFAULT 0,
  RegHeadStatus INT NULL,
  CreatedDate DATETIME NULL
);

-- Worker rates (WorkshopWorkerRateService): the dated hourly rates, and the staff record whose
-- monthly salary stands in when a worker has none.
CREATE TABLE IF NOT EXISTS hre_workerrates (
  RateID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  WorkerID INT NOT NULL,
  EffectiveDate DATE NULL,
  HourlyRate DECIMAL(18,4) NOT NULL DEFAULT 0,
  OvertimeRate DECIMAL(18,4) NOT NULL DEFAULT 0,
  Notes TEXT NULL,
  CreatedByUserID INT NULL
);
CREATE TABLE IF NOT EXISTS hrp_fiscal_staff (
  FiscalStaffNumber INT NOT NULL PRIMARY KEY,
  BasicSalary DECIMAL(18,4) NULL
);

-- == Settings and system tools ==
-- CompanyPortfolioService reads each company database's profile row as accompany (id 1): here the company row.
CREATE OR REPLACE VIEW accompany AS
SELECT CompanyID AS id, CompanyName, Activity, Address, Phone, Email, CurrName AS BaseCurrency, Logo
FROM companyinfo;

-- DaqiqDatabaseVersion (the structure inspection of the maintenance and migrations screens): the
-- database's version stamps and the declared object counts.
CREATE TABLE IF NOT EXISTS `version` (
  `Type` VARCHAR(100) NOT NULL,
  `Value` VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `_daqiq_schema_objects` (
  `TypeName` VARCHAR(100) NOT NULL,
  `Value` VARCHAR(50) NULL,
  PRIMARY KEY (`TypeName`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- SystemRecord.RestoreDismissed recomputes a restored row's level from its ErrorSeverity.
ALTER TABLE systemrecords ADD COLUMN IF NOT EXISTS ErrorSeverity VARCHAR(32) NULL;


-- == Users and permissions, AI assistant, sync and the mobile link ==
-- Role (Classes/Role.cs, the roles screen's record) names the columns of roles, users and
-- role_permissions role_id, role_name, is_system and inherits_role_id, while the rest of the
-- program names them RoleID and RoleName: role_id follows RoleID, and role_name is kept equal to
-- RoleName by the two triggers (whichever of the two a statement changes wins).
ALTER TABLE roles
  ADD COLUMN IF NOT EXISTS role_id INT AS (RoleID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS role_name VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS is_system TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS inherits_role_id INT NULL;
ALTER TABLE users ADD COLUMN IF NOT EXISTS role_id INT AS (RoleID) VIRTUAL;
ALTER TABLE role_permissions ADD COLUMN IF NOT EXISTS role_id INT AS (RoleID) VIRTUAL;
UPDATE roles SET role_name = RoleName WHERE role_name IS NULL;
CREATE OR REPLACE TRIGGER roles_names_bi BEFORE INSERT ON roles FOR EACH ROW
  SET NEW.RoleName = COALESCE(NEW.RoleName, NEW.role_name), NEW.role_name = NEW.RoleName;
CREATE OR REPLACE TRIGGER roles_names_bu BEFORE UPDATE ON roles FOR EACH ROW
  SET NEW.RoleName = IF(NEW.role_name <=> OLD.role_name, NEW.RoleName, NEW.role_name), NEW.role_name = NEW.RoleName;
-- The data scopes of a role, which Role.Delete removes with the role.
CREATE TABLE IF NOT EXISTS `role_data_scopes` (
  `role_id` INT NOT NULL,
  KEY `ix_role_data_scopes_role` (`role_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- The sync outbox (MelroliaSyncOutboxService: enqueue, count of pending rows, mark as synced;
-- a SyncStatus of 2 is synced, any other value pending).
CREATE TABLE IF NOT EXISTS `sync_queue` (
  `SyncQueueID` BIGINT NOT NULL AUTO_INCREMENT,
  `SyncGuid` VARCHAR(64) NOT NULL,
  `TargetDatabase` VARCHAR(128) NULL,
  `EntityType` VARCHAR(64) NULL,
  `PayloadJson` LONGTEXT NULL,
  `SyncStatus` TINYINT NOT NULL DEFAULT 0,
  `LastAttemptAt` DATETIME NULL,
  `CreatedAt` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (`SyncQueueID`),
  UNIQUE KEY `ux_sync_queue_guid` (`SyncGuid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- Journal headers as the notification center counts them (unposted journals of the active year).
CREATE TABLE IF NOT EXISTS `journalentryheader` (
  `JournalID` BIGINT NOT NULL AUTO_INCREMENT,
  `FiscalYearID` INT NULL,
  `JournalKindID` INT NULL,
  `StatusCode` VARCHAR(32) NULL,
  `IsActive` TINYINT(1) NULL DEFAULT 1,
  `IsDeleted` TINYINT(1) NULL DEFAULT 0,
  `DerivedFrom` VARCHAR(128) NULL,
  `Notes` TEXT NULL,
  PRIMARY KEY (`JournalID`),
  KEY `ix_journalentryheader_year` (`FiscalYearID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- The roles a role list keeps even when the business type would hide them: those named by
-- account definitions and menus (MelroliaBusinessTypeService.LoadRolesInUse, under the users
-- screen's and the roles screen's role lists).
CREATE TABLE IF NOT EXISTS `account_definition` (
  `RoleID` INT NULL,
  KEY `ix_account_definition_role` (`RoleID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `menus` (
  `RoleID` INT NULL,
  KEY `ix_menus_role` (`RoleID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
