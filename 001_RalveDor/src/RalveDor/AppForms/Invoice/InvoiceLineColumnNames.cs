/*
 * Holds only compile-time string constants, grouped into ten static classes with no methods and no
 * state. They are the column names of the invoice lines, the serial and batch rows, the POS lines
 * and the item lookup, plus setting keys, message keys and posting-note keys. Many values repeat
 * their member name, while others drop a prefix such as FN, cl_ or col, and a few differ more,
 * such as ThisFormInvoicePro. Because each member is const, the compiler copies its value into
 * every place that uses it. Editing a value therefore changes the actual column or key the code
 * touches, not just a label.
 */
namespace RalveDor.AppForms.Invoice
{
    /// <summary>Column names of the invoice lines and serial rows, and the invoice screen's setting keys and serial texts. Each column is named as the member says.</summary>
    internal static class ClsFactory
    {
        /// <summary>
        /// Most FN members hold the column name with the FN prefix removed, so FNArabicName is
        /// "ArabicName". Match on the value, not on the member name.
        /// </summary>
        public const string FNArabicName = "ArabicName";
        public const string FNClassID = "ClassID";
        public const string FNClassIDShort = "ClassIDShort";
        /// <summary>
        /// Unlike the other FN members, this value keeps the FN prefix: it is "FNConnectionCLS",
        /// not "ConnectionCLS".
        /// </summary>
        public const string FNConnectionCLS = "FNConnectionCLS";
        /// <summary>
        /// "CostPrice" is shared with Invoice_DB.colCostPrice and
        /// DaqiqInvoicePersistenceService.COL_COST_PRICE. It is a different string from
        /// Constantdb.cl_Cost ("Cost"), cl_ItemCost ("ItemCost") and cl_CoustPrice ("CoustPrice").
        /// </summary>
        public const string FNCostPrice = "CostPrice";
        public const string FNDTotalBefVAT = "DTotalBefVAT";
        public const string FNDTotalBefVATBC = "DTotalBefVATBC";
        public const string FNDesc = "Desc";
        /// <summary>
        /// Holds "DetailID". PosColumns.DetailId holds "DetailId", which differs only in case, so
        /// an ordinal string comparison treats the two as different names.
        /// </summary>
        public const string FNDetailID = "DetailID";
        public const string FNHasSerials = "HasSerials";
        public const string FNInvoiceID = "InvoiceID";
        /// <summary>
        /// "ItemUnitID" is the same string as Constantdb.cl_ItemUnitID, Invoice_DB.ColumnItemUnitID
        /// and ProjectDbNames.ItemUnitID. ColumnNames.ItemUnitId and InvoiceLineColumns.ItemUnitId
        /// hold "ItemUnitId", with a lower-case d.
        /// </summary>
        public const string FNItemUnitID = "ItemUnitID";
        public const string FNLayerID = "LayerID";
        /// <summary>
        /// "LineNo" equals Constantdb.cl_lineNo and DaqiqInvoicePersistenceService.COL_LINE_NO, so
        /// all three name the same column.
        /// </summary>
        public const string FNLineNo = "LineNo";
        /// <summary>
        /// "Quantity" is also held by ProjectDbNames.Quantity and ColumnNames.Quantity.
        /// DaqiqInvoicePersistenceService.COL_QUANTITY is "QUANTITY", and Constantdb.cl_Qty and
        /// Invoice_DB.colQty are "Qty".
        /// </summary>
        public const string FNQuantity = "Quantity";
        public const string FNRefSourceDetailID = "RefSourceDetailID";
        public const string FNSerialCode = "SerialCode";
        public const string FNSerialID = "SerialID";
        public const string FNSerialLayerIDs = "SerialLayerIDs";
        public const string FNSerialNo = "SerialNo";
        public const string FNSerialSummary = "SerialSummary";
        public const string FNShiftID = "ShiftID";
        /// <summary>
        /// "StoreID" matches Constantdb.cl_StoreID, Invoice_DB.colStoreID and
        /// ProjectDbNames.StoreID. PosColumns.StoreId, ColumnNames.StoreId and COL_STORE_ID hold
        /// "StoreId", which differs in case.
        /// </summary>
        public const string FNStoreID = "StoreID";
        public const string FNUnitCost = "UnitCost";
        public const string FNWarrantyMonthsOverride = "WarrantyMonthsOverride";
        public const string FNWarrantyPolicyOverrideID = "WarrantyPolicyOverrideID";
        /// <summary>
        /// From here the members hold keys rather than column names. Each Istr and Setting value is
        /// its member's own name, with the prefix kept.
        /// </summary>
        public const string IstrRefreshLkp = "IstrRefreshLkp";
        public const string IstrRefreshLkpBindCache = "IstrRefreshLkpBindCache";
        public const string IstrSerialCountSuffix = "IstrSerialCountSuffix";
        public const string IstrSerialSeparator = "IstrSerialSeparator";
        public const string SettingCashCustomerAccountID = "SettingCashCustomerAccountID";
        public const string SettingCashSupplierAccountID = "SettingCashSupplierAccountID";
    }

    /// <summary>Column names of the invoice lines read when a line changes unit or is deleted. Each column is named as the member says.</summary>
    internal static class Constantdb
    {
        /// <summary>
        /// V_PriceWithTax drops its "V_" prefix in the value. The same holds for
        /// cf_ManualBaseUnitPrice and cf_WeightedCostAtSave, while the four cf_Delete members keep
        /// "cf_" in their values.
        /// </summary>
        public const string V_PriceWithTax = "PriceWithTax";
        /// <summary>
        /// The four cf_Delete values keep the full member name, so "cf_DeleteBulkPrefix" is the
        /// exact key, prefix included.
        /// </summary>
        public const string cf_DeleteBulkPrefix = "cf_DeleteBulkPrefix";
        public const string cf_DeleteBulkSuffix = "cf_DeleteBulkSuffix";
        public const string cf_DeleteSeparator = "cf_DeleteSeparator";
        public const string cf_DeleteSingleMessageKey = "cf_DeleteSingleMessageKey";
        public const string cf_ManualBaseUnitPrice = "ManualBaseUnitPrice";
        public const string cf_WeightedCostAtSave = "WeightedCostAtSave";
        public const string cl_BarcodeVendorID = "BarcodeVendorID";
        public const string cl_ConversionFactor = "ConversionFactor";
        public const string cl_Cost = "Cost";
        public const string cl_CostTotal = "CostTotal";
        /// <summary>
        /// "CoustPrice" is its own string, distinct from cl_Cost, cl_ItemCost and
        /// ClsFactory.FNCostPrice, so each of these names a different column.
        /// </summary>
        public const string cl_CoustPrice = "CoustPrice";
        public const string cl_Discount = "Discount";
        /// <summary>
        /// "ExpiryDate" is shared with Invoice_DB.colExpiryDate and
        /// DaqiqInvoicePersistenceService.COL_EXPIRY_DATE. PosColumns.ExpirationDate holds a
        /// different string, "ExpirationDate".
        /// </summary>
        public const string cl_ExpiryDate = "ExpiryDate";
        public const string cl_IsDefaultStore = "IsDefaultStore";
        public const string cl_ItemCode = "ItemCode";
        public const string cl_ItemCost = "ItemCost";
        public const string cl_ItemID = "ItemID";
        public const string cl_ItemUnitID = "ItemUnitID";
        public const string cl_LotNumber = "LotNumber";
        public const string cl_NetTotal = "NetTotal";
        /// <summary>
        /// cl_Pprice, cl_Qprice and cl_Sprice keep their mixed case in the value, with only the
        /// first letter capitalised.
        /// </summary>
        public const string cl_Pprice = "Pprice";
        public const string cl_Qprice = "Qprice";
        public const string cl_Qty = "Qty";
        public const string cl_SecondaryConversionFactor = "SecondaryConversionFactor";
        public const string cl_SecondaryItemCode = "SecondaryItemCode";
        public const string cl_SecondaryUnitName = "SecondaryUnitName";
        public const string cl_Sprice = "Sprice";
        public const string cl_StoreID = "StoreID";
        /// <summary>
        /// The value's case does not follow the member's: cl_barcode holds "Barcode", and likewise
        /// cl_isService holds "IsService", cl_lineNo "LineNo" and cl_units "Units". "Barcode" is
        /// the same string as PosColumns.Barcode.
        /// </summary>
        public const string cl_barcode = "Barcode";
        public const string cl_isService = "IsService";
        public const string cl_lineNo = "LineNo";
        public const string cl_units = "Units";
        public const string cs_EmptyStr = "";
    }

    /// <summary>Column names of the invoice lines filled from a saved or recalled document. Each column is named as the member says.</summary>
    internal static class Invoice_DB
    {
        /// <summary>
        /// This is the only member here named with a Column prefix rather than col. Its value is
        /// the same "ItemUnitID" string the other classes use.
        /// </summary>
        public const string ColumnItemUnitID = "ItemUnitID";
        /// <summary>
        /// "AvgCostBC" differs from ProjectDbNames.AvgCost ("AvgCost"), so the two refer to
        /// separate columns.
        /// </summary>
        public const string colAvgCostBC = "AvgCostBC";
        /// <summary>
        /// "BatchNo" is the same string as DaqiqInvoicePersistenceService.COL_BATCH_NO.
        /// </summary>
        public const string colBatchNo = "BatchNo";
        public const string colCostPrice = "CostPrice";
        public const string colCostPriceBC = "CostPriceBC";
        public const string colCurrencyConvert = "CurrencyConvert";
        public const string colExpiryDate = "ExpiryDate";
        public const string colExtAfterLineDisc = "ExtAfterLineDisc";
        public const string colIsManualLineDisc = "IsManualLineDisc";
        public const string colIsManualMeasurePrice = "IsManualMeasurePrice";
        public const string colItemCode = "ItemCode";
        /// <summary>
        /// "ItemName" equals ColumnNames.ItemName.
        /// </summary>
        public const string colItemName = "ItemName";
        public const string colItemPrice = "ItemPrice";
        public const string colItemUnitBarcode = "ItemUnitBarcode";
        public const string colLineDiscPercent = "LineDiscPercent";
        public const string colMeasurePackFactor = "MeasurePackFactor";
        public const string colMeasurePriceDisplay = "MeasurePriceDisplay";
        public const string colMeasureQty = "MeasureQty";
        public const string colOriginDetailID = "OriginDetailID";
        /// <summary>
        /// "Qty" is the same string as Constantdb.cl_Qty, not the "Quantity" held by
        /// ClsFactory.FNQuantity.
        /// </summary>
        public const string colQty = "Qty";
        public const string colRestaurantOrderItemID = "RestaurantOrderItemID";
        public const string colStoreID = "StoreID";
    }

    /// <summary>Column names of the point-of-sale lines. Each column is named as the member says.</summary>
    internal static class PosColumns
    {
        /// <summary>
        /// Each PosColumns value repeats its member name exactly, including the underscore in
        /// Wpz_Name.
        /// </summary>
        public const string Barcode = "Barcode";
        public const string BatchStatus = "BatchStatus";
        public const string ChkValidity = "ChkValidity";
        public const string CompositionLineId = "CompositionLineId";
        /// <summary>
        /// Holds the same "CompositionType" string as ProjectDbNames.CompositionType.
        /// </summary>
        public const string CompositionType = "CompositionType";
        public const string CreatedDate = "CreatedDate";
        /// <summary>
        /// "DetailId" differs only in case from ClsFactory.FNDetailID ("DetailID"). InvoiceDetailId
        /// is a separate column name.
        /// </summary>
        public const string DetailId = "DetailId";
        public const string ExpirationDate = "ExpirationDate";
        public const string InvoiceDetailId = "InvoiceDetailId";
        public const string LineKind = "LineKind";
        public const string PoCompType = "PoCompType";
        public const string PoItemCompType = "PoItemCompType";
        public const string SelectedQtyType = "SelectedQtyType";
        public const string StatusNotes = "StatusNotes";
        public const string StoreId = "StoreId";
        public const string UseUnitItemQty = "UseUnitItemQty";
        public const string Valid = "Valid";
        public const string Wpz_Name = "Wpz_Name";
    }

    /// <summary>Column names of the item lookup and the invoice lines used by the line editors. Each column is named as the member says.</summary>
    internal static class ProjectDbNames
    {
        /// <summary>
        /// Each value repeats its member name, except ThisFormInvoicePro. The Col members keep
        /// "Col" in the value, unlike ClsFactory, whose FN prefix is dropped.
        /// </summary>
        public const string AvgCost = "AvgCost";
        public const string BaseCurrencyID = "BaseCurrencyID";
        public const string BrandID = "BrandID";
        public const string CategoryID = "CategoryID";
        public const string CategoryName = "CategoryName";
        public const string ColChangeItem = "ColChangeItem";
        public const string ColDel = "ColDel";
        public const string ColPrice1 = "ColPrice1";
        public const string ColPrice2 = "ColPrice2";
        public const string ColPrice3 = "ColPrice3";
        public const string ColPrice4 = "ColPrice4";
        public const string ColSmallUnit = "ColSmallUnit";
        public const string CompositionID = "CompositionID";
        public const string CompositionType = "CompositionType";
        public const string CurrencyID = "CurrencyID";
        public const string CurrentQuantity = "CurrentQuantity";
        public const string Description = "Description";
        public const string DetailBearerID = "DetailBearerID";
        public const string DisAmountItem = "DisAmountItem";
        public const string DiscountAmount = "DiscountAmount";
        public const string DisplayItemName = "DisplayItemName";
        public const string ExpectedCostOrPrice = "ExpectedCostOrPrice";
        public const string ExpenseShare = "ExpenseShare";
        public const string FullItemName = "FullItemName";
        public const string ItemID = "ItemID";
        public const string ItemUnitID = "ItemUnitID";
        public const string LegacyBearerIDGlobal = "LegacyBearerIDGlobal";
        public const string LineGiftFlag = "LineGiftFlag";
        public const string LnSerial = "LnSerial";
        public const string MainBarcode = "MainBarcode";
        public const string MainItemCode = "MainItemCode";
        public const string MainUnitName = "MainUnitName";
        /// <summary>
        /// InvoicePickerSelectionStorage.PickerSelectionMode is defined from this constant, so
        /// changing "ModeItem" here changes both.
        /// </summary>
        public const string ModeItem = "ModeItem";
        public const string OrderNotes = "OrderNotes";
        public const string PayID = "PayID";
        public const string Profit = "Profit";
        /// <summary>
        /// "PurPrice" is the same string as ColumnNames.PurPrice.
        /// </summary>
        public const string PurPrice = "PurPrice";
        public const string Quantity = "Quantity";
        /// <summary>
        /// SalePrice and SalePrice1 through SalePrice4 are five distinct strings. "SalePrice"
        /// itself also equals InvoiceLineColumns.SalePrice.
        /// </summary>
        public const string SalePrice = "SalePrice";
        public const string SalePrice1 = "SalePrice1";
        public const string SalePrice2 = "SalePrice2";
        public const string SalePrice3 = "SalePrice3";
        public const string SalePrice4 = "SalePrice4";
        public const string StoreID = "StoreID";
        /// <summary>
        /// The value is "FrmInvoicePro", not the member's own name "ThisFormInvoicePro".
        /// </summary>
        public const string ThisFormInvoicePro = "FrmInvoicePro";
        /// <summary>
        /// "TotalPrice" equals InvoiceLineColumns.TotalPrice.
        /// </summary>
        public const string TotalPrice = "TotalPrice";
        public const string TotalProfit = "TotalProfit";
        public const string WarrantyWithTerms = "WarrantyWithTerms";
    }

    /// <summary>Column names of the invoice lines read by the advanced posting. Each column is named as the member says.</summary>
    internal static class ColumnNames
    {
        /// <summary>
        /// Each value repeats its member name exactly.
        /// </summary>
        public const string AutoRef = "AutoRef";
        public const string BundleEnabled = "BundleEnabled";
        public const string ConsumablePurchaseEnabled = "ConsumablePurchaseEnabled";
        public const string CurrentItemName = "CurrentItemName";
        public const string CustomerRefusedGift = "CustomerRefusedGift";
        public const string ExpiryTrackingEnabled = "ExpiryTrackingEnabled";
        public const string ExplicitCenterId = "ExplicitCenterId";
        public const string ExplicitCostCenterId = "ExplicitCostCenterId";
        public const string ExplicitExpenseAccountId = "ExplicitExpenseAccountId";
        public const string ExplicitProjectId = "ExplicitProjectId";
        public const string ExplicitRevenueAccountId = "ExplicitRevenueAccountId";
        public const string ItemName = "ItemName";
        public const string ItemSelectionMode = "ItemSelectionMode";
        public const string ItemUnit = "ItemUnit";
        /// <summary>
        /// "ItemUnitId", with a lower-case d, equals InvoiceLineColumns.ItemUnitId but not the
        /// "ItemUnitID" of ClsFactory and ProjectDbNames.
        /// </summary>
        public const string ItemUnitId = "ItemUnitId";
        public const string LineDiscountAmount = "LineDiscountAmount";
        public const string LineKindId = "LineKindId";
        public const string LineNetValue = "LineNetValue";
        public const string LinePurchasePrice = "LinePurchasePrice";
        public const string LinePurchasePriceDoc = "LinePurchasePriceDoc";
        public const string LineTotalPurchasePrice = "LineTotalPurchasePrice";
        public const string LineVatAmount = "LineVatAmount";
        public const string ParentInvoice = "ParentInvoice";
        public const string PurPrice = "PurPrice";
        public const string PurPriceInLineCurrency = "PurPriceInLineCurrency";
        public const string PurPriceWithVat = "PurPriceWithVat";
        public const string PurProfit = "PurProfit";
        /// <summary>
        /// "Quantity" equals ClsFactory.FNQuantity and ProjectDbNames.Quantity.
        /// </summary>
        public const string Quantity = "Quantity";
        public const string RawMaterialEnabled = "RawMaterialEnabled";
        public const string RecipeEnabled = "RecipeEnabled";
        public const string SelectedUnitID = "SelectedUnitID";
        public const string ServiceEnabled = "ServiceEnabled";
        public const string StoreId = "StoreId";
        public const string UnitFactory = "UnitFactory";
    }

    /// <summary>Column names of the invoice lines for measures, packages and item discounts. Each column is named as the member says.</summary>
    /// <summary>The line column that keeps the picker's selection mode, as the invoice screen writes it.</summary>
    internal static class InvoicePickerSelectionStorage
    {
        /// <summary>
        /// Set from ProjectDbNames.ModeItem instead of its own literal, so it is always "ModeItem"
        /// and follows any change to that constant. A const may refer to another const because both
        /// are fixed at compile time.
        /// </summary>
        public const string PickerSelectionMode = ProjectDbNames.ModeItem;
    }

    /// <summary>
    /// Each value repeats its member name. ItemUnitId here is "ItemUnitId", and SalePrice and
    /// TotalPrice hold the same strings as the ProjectDbNames members of those names.
    /// </summary>
    internal static class InvoiceLineColumns
    {
        public const string DiscountBasis = "DiscountBasis";
        public const string ExtraDiscount = "ExtraDiscount";
        public const string ItemDiscountPlanId = "ItemDiscountPlanId";
        public const string ItemDiscountSummary = "ItemDiscountSummary";
        public const string ItemDiscountTotal = "ItemDiscountTotal";
        public const string ItemMeasurementDisplay = "ItemMeasurementDisplay";
        public const string ItemMeasurementRaw = "ItemMeasurementRaw";
        public const string ItemUnitId = "ItemUnitId";
        public const string MeasureValue = "MeasureValue";
        public const string MeasurementKind = "MeasurementKind";
        public const string PackageQtyDisplay = "PackageQtyDisplay";
        /// <summary>
        /// "QtyInMaterial" and "QuantityPacked" are separate from the plain "Quantity" and "Qty"
        /// columns named in the other classes.
        /// </summary>
        public const string QtyInMaterial = "QtyInMaterial";
        public const string QuantityPacked = "QuantityPacked";
        public const string ResolvedKind = "ResolvedKind";
        public const string ReturnDocument = "ReturnDocument";
        public const string SalePrice = "SalePrice";
        public const string SourceItemId = "SourceItemId";
        public const string TotalPrice = "TotalPrice";
    }

    /// <summary>Column names of the batch and serial rows the invoice saves with its lines. Each column is named as the member says.</summary>
    internal static class DaqiqInvoicePersistenceService
    {
        /// <summary>
        /// The COL members hold PascalCase column names, not the upper-case member names. For
        /// example, COL_ALERT_DAYS is "AlertDays".
        /// </summary>
        public const string COL_ALERT_DAYS = "AlertDays";
        public const string COL_BATCH_NO = "BatchNo";
        public const string COL_BATCH_NOTES = "BatchNotes";
        /// <summary>
        /// Holds "BxwId", kept exactly as written.
        /// </summary>
        public const string COL_BXW_ID = "BxwId";
        public const string COL_COST_PRICE = "CostPrice";
        public const string COL_EXPIRY_DATE = "ExpiryDate";
        public const string COL_FOCUS_SERIAL = "FocusSerial";
        public const string COL_ITEM_ID = "ItemId";
        public const string COL_LINE_NO = "LineNo";
        public const string COL_PRODUCTION_DATE = "ProductionDate";
        /// <summary>
        /// The one upper-case value: "QUANTITY" differs in case from the "Quantity" of
        /// ClsFactory.FNQuantity, ProjectDbNames.Quantity and ColumnNames.Quantity.
        /// </summary>
        public const string COL_QUANTITY = "QUANTITY";
        public const string COL_SERIAL_STATUS = "SerialStatus";
        public const string COL_SERIAL_TEXT = "SerialText";
        /// <summary>
        /// "StoreId" matches PosColumns.StoreId and ColumnNames.StoreId, not the "StoreID" of
        /// ClsFactory.
        /// </summary>
        public const string COL_STORE_ID = "StoreId";
    }

    /// <summary>Posting-note keys of the invoice postings. Their texts are not in the source: as with the hidden-string classes, each key is its own name.</summary>
    internal static class Meo
    {
        /// <summary>
        /// Each value is its member's own name, so these constants carry only the key, never any
        /// note wording.
        /// </summary>
        public const string AddVal = "AddVal";
        public const string CashBoxPayNotes = "CashBoxPayNotes";
        public const string DepositNotes = "DepositNotes";
        public const string InsTrnfExpNotes = "InsTrnfExpNotes";
        public const string InvoiceRecord = "InvoiceRecord";
        public const string ManuMachExpRecord = "ManuMachExpRecord";
        public const string PartyManuDiscNote = "PartyManuDiscNote";
        public const string PartyManuPayNote = "PartyManuPayNote";
        public const string Period = "Period";
        public const string PharmacyInsuranceClaimRecorded = "PharmacyInsuranceClaimRecorded";
        public const string PharmacyNhifShareSuffix = "PharmacyNhifShareSuffix";
        public const string PharmacyPatientBranchPaid = "PharmacyPatientBranchPaid";
        public const string PharmacyPatientBranchPayable = "PharmacyPatientBranchPayable";
        public const string PharmacyPrincipalCashPaid = "PharmacyPrincipalCashPaid";
        public const string PharmacySalesDocDiscRecord = "PharmacySalesDocDiscRecord";
        public const string ProdConsNote = "ProdConsNote";
        public const string ProdDocDiscRecord = "ProdDocDiscRecord";
        public const string ProdEntNote = "ProdEntNote";
        public const string ProdExitNote = "ProdExitNote";
        public const string PurCashDiscRecord = "PurCashDiscRecord";
        public const string PurDocDiscRecord = "PurDocDiscRecord";
        public const string PurDueDiscRecord = "PurDueDiscRecord";
        public const string PurExpCashNotes = "PurExpCashNotes";
        public const string PurExpNotes = "PurExpNotes";
        public const string PurLayerExpNotes = "PurLayerExpNotes";
        public const string PurPayRecord = "PurPayRecord";
        public const string PurPrevCash = "PurPrevCash";
        public const string PurPrevDue = "PurPrevDue";
        public const string PurRetCashNotes = "PurRetCashNotes";
        public const string PurRetDiscRecord = "PurRetDiscRecord";
        public const string PurRetDueRecord = "PurRetDueRecord";
        public const string PurRetNotes = "PurRetNotes";
        public const string PurRetPriceDiffRecord = "PurRetPriceDiffRecord";
        public const string PurRetPriceGainRecord = "PurRetPriceGainRecord";
        public const string PurRetRecord = "PurRetRecord";
        public const string PurRetTaxRecord = "PurRetTaxRecord";
        public const string PurStockCst = "PurStockCst";
        public const string RecNotes = "RecNotes";
        public const string RetBought = "RetBought";
        public const string RetSalReceive = "RetSalReceive";
        public const string RetSalRecord = "RetSalRecord";
        public const string SalesAdditionsRecord = "SalesAdditionsRecord";
        public const string SalesCostNote = "SalesCostNote";
        public const string SalesDueDiscRecord = "SalesDueDiscRecord";
        public const string SalesPayRecord = "SalesPayRecord";
        public const string SalesRetAdditionsRecord = "SalesRetAdditionsRecord";
        public const string SalesRetDiscRecord = "SalesRetDiscRecord";
        public const string SalesRetStockNotes = "SalesRetStockNotes";
        public const string SalesSvcExpCashNotes = "SalesSvcExpCashNotes";
        public const string SalesSvcExpRecord = "SalesSvcExpRecord";
        public const string SalesTaxRecord = "SalesTaxRecord";
        public const string SerRetCashNotes = "SerRetCashNotes";
        public const string SerRetDueNotes = "SerRetDueNotes";
        public const string SerSvcExpNotes = "SerSvcExpNotes";
        public const string SerSvcExpRecord = "SerSvcExpRecord";
        public const string TransCashDiscRecord = "TransCashDiscRecord";
        public const string TransDueDiscRecord = "TransDueDiscRecord";
        public const string TransExpNotes = "TransExpNotes";
        public const string TransLayerExpNotes = "TransLayerExpNotes";
    }
}
