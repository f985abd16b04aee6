/*
 * Keeps one inventory item's state and moves it between the UI's DataTables and MySQL. It loads
 * item, unit, store and category tables, and it writes item rows, unit rows, barcodes, store
 * levels and opening-stock movements. It also refuses deletes and type or unit changes once
 * movements exist. A save follows this chain: Insert sets ItemID, AddUnit gives each Dt_Units row
 * its new ItemUnitID and refreshes ItemUnitRef, then UpsertStoreLevel and AddTransaction post the
 * store rows using those ids. Overloads that take a MySqlTransaction run their commands on that
 * transaction's connection, and the others go through xClsDb. Listing methods compute a display
 * cost per row, first through ItemCostingEngine and otherwise by the AppCostSettings.CurrentPolicy
 * branch, falling back to a price column on the row.
 */
using App;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor
{
    /// <summary>
    /// One instance holds the state of a single item being edited or listed. Every loader assigns a
    /// new DataTable to its field instead of clearing the old one, so a caller that kept a
    /// reference to an earlier table keeps the earlier rows.
    /// </summary>
    public class Item : ClsStatic
    {
        // Column names the quick item import and the item card read (hidden: each is its own name).
        public const string FilterCategoryID = nameof(FilterCategoryID);
        /// <summary>
        /// nameof returns the bare identifier, so each constant's value is its own name. Callers
        /// use these as column keys, which means renaming a constant also changes the column name
        /// it looks up.
        /// </summary>
        public const string ItemDefineCodeName = nameof(ItemDefineCodeName);
        public const string ItemDefineNameName = nameof(ItemDefineNameName);
        public const string ItemDefineNotesName = nameof(ItemDefineNotesName);
        public const string ItemTypeName = nameof(ItemTypeName);
        public const string ItemUnitColorField = nameof(ItemUnitColorField);
        public const string ItemUnitSizeField = nameof(ItemUnitSizeField);
        public const string ItemUnitUnitIDField = nameof(ItemUnitUnitIDField);
        public const string ItemUnitUnitName = nameof(ItemUnitUnitName);
        public const string Qty = nameof(Qty);
        public const string field_Expense_ACC_CODE = nameof(field_Expense_ACC_CODE);
        public const string field_Revenue_ACC_CODE = nameof(field_Revenue_ACC_CODE);
        public const string item_store_transactions_QtyIN = nameof(item_store_transactions_QtyIN);
        public const string item_units_ItemID = nameof(item_units_ItemID);
        public const string item_units_ItemUnitID = nameof(item_units_ItemUnitID);
        public const string item_units_ItemUnitIsDefault = nameof(item_units_ItemUnitIsDefault);
        public const string item_units_ItemUnitName = nameof(item_units_ItemUnitName);
        public const string item_units_ItemUnitPrimaryBarcode = nameof(item_units_ItemUnitPrimaryBarcode);
        public const string item_units_ItemUnitPurchasePrice = nameof(item_units_ItemUnitPurchasePrice);
        public const string item_units_ItemUnitPurchasePriceInclVaT = nameof(item_units_ItemUnitPurchasePriceInclVaT);
        public const string item_units_ItemUnitSalePrice = nameof(item_units_ItemUnitSalePrice);
        public const string item_units_ItemUnitSalePrice1 = nameof(item_units_ItemUnitSalePrice1);
        public const string item_units_ItemUnitSalePrice2 = nameof(item_units_ItemUnitSalePrice2);
        public const string item_units_ItemUnitSalePrice3 = nameof(item_units_ItemUnitSalePrice3);
        public const string item_units_ItemUnitSalePriceInclVaT = nameof(item_units_ItemUnitSalePriceInclVaT);
        public const string item_units_ItemUnitSerialRequiredOnIn = nameof(item_units_ItemUnitSerialRequiredOnIn);
        public const string item_units_ItemUnitSerialRequiredOnOut = nameof(item_units_ItemUnitSerialRequiredOnOut);
        public const string item_units_ItemUnitTracksSerial = nameof(item_units_ItemUnitTracksSerial);
        public const string item_units_ItemUnitWarrantyMonths = nameof(item_units_ItemUnitWarrantyMonths);
        public const string item_units_UnitFactor = nameof(item_units_UnitFactor);

        /// <summary>Column names of the item movement queries, read by nameof.</summary>
        public enum Col { CostValue, IC_Id, IC_Name, IUN_Id, Invoice_Date, Item_Barcode, Item_Id, Item_Name, Item_No, Item_Store_Id, NU_Name, NetRevenueValue, Qty, STORE_NAME, SalesValue, Sb_CurrentQty, Sb_Sum2 }

        // ✅ أنواع الأصناف
        public const int ITEM_TYPE_STOCK = 0;          // مخزني
        /// <summary>
        /// Of the six type codes, service is the only one outside both IsStockTrackedItemType and
        /// IsInventoryFamilyItemType. Moving an item to or from this type is therefore what
        /// EnsureProductionTypeTransitionAllowed examines.
        /// </summary>
        public const int ITEM_TYPE_SERVICE = 1;        // منفصل
        /// <summary>
        /// Recipe is part of the inventory family in IsInventoryFamilyItemType but is not
        /// stock-tracked in IsStockTrackedItemType. A change between recipe and stock therefore
        /// passes the type-transition guard.
        /// </summary>
        public const int ITEM_TYPE_RECIPE = 2;         // وصفة
        public const int ITEM_TYPE_RAW_MATERIAL = 3;   // مادة خام
        public const int ITEM_TYPE_EXPIRY_STOCK = 4;   // صنف قابل للصلاحية
        /// <summary>
        /// Weighted stock counts as stock-tracked, and IsWeightedStockItemType is the only place it
        /// is singled out.
        /// </summary>
        public const int ITEM_TYPE_WEIGHTED_STOCK = 5; // صنف بالوزن

        public CostMethod SelectedCostMethod;
        /// <summary>
        /// The ClsMain singleton is used only for GetRefCode, in NewItemUnitRef and in AddUnit.
        /// </summary>
        private readonly RalveDor.Classes.ClsMain xClsMain = RalveDor.Classes.ClsMain.Instance;

        /// <summary>
        /// New instances are inserted as active unless a caller changes this. GetItemData
        /// overwrites the value from the stored row.
        /// </summary>
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Whether the item appears on POS / quick order (<c>items.ShowInPos</c>).
        /// </summary>
        public bool ShowInPos { get; set; } = true;
        /// <summary>
        /// Filled by Data_Get with one row per item in ItemID order. Each name column follows the
        /// same Latin-or-primary rule as ResolveEffectiveItemName.
        /// </summary>
        public DataTable Dt_Get = new DataTable();
        /// <summary>
        /// Holds either the empty schema from Data_Get_NewItemUnit or the rows loaded by
        /// Data_Get_ItemUnits. AddUnit writes each new ItemUnitID into these rows. AddTransaction
        /// later looks rows up here by UnitId and ItemUnitID to find the purchase price and
        /// remarks.
        /// </summary>
        public DataTable Dt_Units = new DataTable();
        /// <summary>The item card's additional-unit choice, read by its save worker.</summary>
        public DevExpress.XtraEditors.CheckEdit RadioItemUnitIsAdd { get; } = new DevExpress.XtraEditors.CheckEdit();
        /// <summary>Grid row handle and Dt_Units row index of the unit row focused last (set by FrmItemsAdd).</summary>
        public int UnitRowHandle, UnitRowIndex;
        /// <summary>
        /// Only stores the two indexes. Nothing in this class reads them back.
        /// </summary>
        public void UnitTable_Index(int rowHandle, int rowIndex) { UnitRowHandle = rowHandle; UnitRowIndex = rowIndex; }
        /// <summary>
        /// Store rows for the item, either from Data_Get_NewItemStores or Data_Get_ItemStores.
        /// ValidateAtomicityPreconditions and ValidateResolvedStoreRowsInTransaction check them
        /// before a save.
        /// </summary>
        public DataTable Dt_Stores = new DataTable();
        public DataTable Dt_Transactions = new DataTable();
        public DataTable Dt_Categories = new DataTable();
        /// <summary>
        /// Replaced by Data_Get_Items_ByStore. Depending on the path taken, it holds either catalog
        /// units for one store or the rows of a per-store query, with a cost column filled in.
        /// </summary>
        public DataTable Dt_ItemsByStore = new DataTable();
        /// <summary>
        /// Replaced by Data_Get_AllItems, and also by Data_Get_AllItemsFromView, which assigns it
        /// only after every cost has been computed.
        /// </summary>
        public DataTable Dt_AllItems = new DataTable();
        /// <summary>
        /// Filled by Data_Get_LkpItems from vw_all_items_info, with active items only.
        /// </summary>
        public DataTable Dt_Get_LkpItem = new DataTable();

        [System.ComponentModel.DataAnnotations.Key]
        public int ItemID { get; set; }

        /// <summary>
        /// Overwritten by every AddUnit call and by NewItemUnitRef. AddTransaction posts whatever
        /// value is here at that moment as the movement's reference code.
        /// </summary>
        public long ItemUnitRef { get; set; }


        public int ItemUnitID { get; set; }
        /// <summary>
        /// Insert and Update do not enforce these annotations. A blank code is sent to the database
        /// as NULL, not refused.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(100)]
        public string ItemCode { get; set; }
        /// <summary>
        /// ValidateAtomicityPreconditions refuses a name that is blank after trimming. Insert and
        /// Update trim it and send an empty string when it is null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(200)]
        public string ItemName { get; set; }
        [System.ComponentModel.DataAnnotations.MaxLength(200)]
        public string ItemNameLatin { get; set; }
        /// <summary>
        /// When true and ItemNameLatin is not blank, the Latin name becomes the displayed name,
        /// both here and in the SQL CASE expressions of the listing queries.
        /// </summary>
        public bool UseLatinNameAsDefault { get; set; }

        public string EffectiveItemName
        {
            // Computed on every read from the three current property values, so it follows any
            // later change to them.
            get { return ResolveEffectiveItemName(ItemName, ItemNameLatin, UseLatinNameAsDefault); }
        }

        /// <summary>
        /// Both inputs are trimmed and null counts as empty. With ("  Milk ", "Lait", true) the
        /// result is "Lait". With ("Milk", "  ", true) it is "Milk", because a blank Latin name
        /// never wins. With (null, null, false) it is "". The listing queries evaluate the same
        /// rule in SQL.
        /// </summary>
        public static string ResolveEffectiveItemName(string itemName, string itemNameLatin, bool useLatinNameAsDefault)
        {
            var primaryName = (itemName ?? string.Empty).Trim();
            var latinName = (itemNameLatin ?? string.Empty).Trim();
            if (useLatinNameAsDefault && !string.IsNullOrWhiteSpace(latinName))
            {
                return latinName;
            }
            return primaryName;
        }

        public static string EffectiveItemNameSql(string itemAlias)
        {
            // A blank alias falls back to "i", and surrounding spaces are trimmed, so " x "
            // becomes "x".
            var alias = string.IsNullOrWhiteSpace(itemAlias) ? "i" : itemAlias.Trim();
            // The alias is spliced in five times between fixed fragments and is not quoted. It has
            // to be a bare table alias that the calling query defines.
            return UiStrings.LGZ() + alias + UiStrings.LGz() + alias + UiStrings.LgA() + alias + UiStrings.Lga() + alias +
                   UiStrings.LgB() + alias + UiStrings.Lgb();
        }

        /// <summary>
        /// Required and MaxLength are annotations only. Nothing in this class checks this property
        /// before writing.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(60)]
        public string Barcode { get; set; }  // باركود الوحدة الصغرى
        public bool UsedExistingItem { get; set; } // true إذا كان الاستيراد استخدم صنف موجود

        public int CategoryID { get; set; }
        public int ItemType { get; set; }
        /// <summary>
        /// Insert and Update store this as 1 or 0. GetItemData sets it true only when the stored
        /// value equals 1.
        /// </summary>
        public bool VatExempt { get; set; }

        /// <summary>
        /// Null is written as DBNull by Insert and Update. GetItemData reads it back as null when
        /// the column is missing or null.
        /// </summary>
        public decimal? VatRatePercent { get; set; }
        
        // ================== Lookups  ==================
       
      public void Data_Get_NewItemUnit()
        {
            // Builds the empty unit grid for a new item. The column names are contracts:
            // AddTransaction reads UnitId, ItemUnitID, PurPrice and Hints, and
            // ValidateAtomicityPreconditions reads UnitId. ItemUnitID stays DBNull until AddUnit
            // fills it in.
            Dt_Units = new DataTable("ItemUnits");

            Dt_Units.Columns.Add("UnitName", typeof(string));
            Dt_Units.Columns.Add("boM_Mkassar_qty", typeof(int));
            Dt_Units.Columns.Add("UnitId", typeof(int));
            Dt_Units.Columns.Add("StoreId", typeof(int));
            Dt_Units.Columns.Add("Barcode", typeof(string));
            Dt_Units.Columns.Add("SalePrice", typeof(decimal));
            Dt_Units.Columns.Add("Hints", typeof(string));
            Dt_Units.Columns.Add("RmzCurrency", typeof(string)); // اختياري
            Dt_Units.Columns.Add("MinLevel", typeof(decimal));
            Dt_Units.Columns.Add("MaxLevel", typeof(decimal));
            Dt_Units.Columns.Add("ReOrder", typeof(decimal));
            Dt_Units.Columns.Add("MinSale", typeof(decimal));
            Dt_Units.Columns.Add("Purchasable", typeof(decimal));
            Dt_Units.Columns.Add("IsDefaultPurchase", typeof(bool));
            Dt_Units.Columns.Add("IsDefaultSales", typeof(bool));
            Dt_Units.Columns.Add("UnitForSales", typeof(bool));
            Dt_Units.Columns.Add("UnitForPurchase", typeof(bool));
            Dt_Units.Columns.Add("BarcodesUseMode", typeof(int));
            Dt_Units.Columns.Add("UnitForInvoices", typeof(bool));
            Dt_Units.Columns.Add("UnitForInternalTransfer", typeof(bool));
            Dt_Units.Columns.Add("UnitForPOS", typeof(string));
            // AddUnit writes the database id of the saved unit row back into this column.
            // AddTransaction depends on it to match a store row to its unit.
            Dt_Units.Columns.Add("ItemUnitID", typeof(int));
            Dt_Units.Columns.Add("PurPrice", typeof(decimal));
        }

        public void Data_Get_NewItemStores()
        {
            // Builds the empty store grid for a new item. Later readers ask for "StoreID".
            // DataTable column lookup falls back to a case-insensitive match when there is no
            // exact one, so the "StoreId" defined here is still found.
            Dt_Stores = new DataTable("Item_Level");
            
            Dt_Stores.Columns.Add("UnitId", typeof(int));
            Dt_Stores.Columns.Add("StoreId", typeof(int));
            Dt_Stores.Columns.Add("boM_Mkassar_qty", typeof(int));
            // AddTransaction posts this column as the movement quantity. A zero or negative value
            // still inserts the movement but adds no cost layer.
            Dt_Stores.Columns.Add("txQTY", typeof(decimal));
            Dt_Stores.Columns.Add("MinLevel", typeof(decimal));
            Dt_Stores.Columns.Add("MaxLevel", typeof(decimal));
            // UpsertStoreLevel reads MinLevel, MaxLevel and ReOrderLevel only if the columns
            // exist, and uses 0 when they do not.
            Dt_Stores.Columns.Add("ReOrderLevel", typeof(decimal));
            Dt_Stores.Columns.Add("Location", typeof(string));
            Dt_Stores.Columns.Add("Notes", typeof(string));
        }
        
        #region Cost Helpers
        /// <summary>
        /// Only null and DBNull map to 0. A column that does not exist makes the row indexer throw
        /// instead of returning 0. A decimal such as 2.5 is converted with banker's rounding, so it
        /// becomes 2.
        /// </summary>
        private int GetIntSafe(DataRow row, string column)
        {
            if (row[column] != DBNull.Value && row[column] != null) return Convert.ToInt32(row[column]);
            return 0;
        }

        /// <summary>
        /// Same rule as GetIntSafe: null and DBNull give 0, and a missing column throws.
        /// </summary>
        private decimal GetDecimalSafe(DataRow row, string column)
        {
            if (row[column] != DBNull.Value && row[column] != null) return Convert.ToDecimal(row[column]);
            return 0;
        }

        /// <summary>
        /// Returns null for null or DBNull. Callers that need a value substitute DateTime.MinValue,
        /// which sorts such rows first.
        /// </summary>
        private DateTime? GetDateSafe(DataRow row, string column)
        {
            if (row[column] != DBNull.Value && row[column] != null) return Convert.ToDateTime(row[column]);
            return null;
        }
        
        /// <summary>
        /// Replays the transactions through BuildFifoLayers and returns the cost of the oldest
        /// layer still holding stock. Example: receipts of 10 at 5 and 10 at 6, then an issue of
        /// 12, leave one layer of 8 at 6, so the result is 6. The result is 0 when nothing remains.
        /// </summary>
        private decimal CalculateFIFOCost(List<CostTransaction> layers)
        {
            var costs = BuildFifoLayers(layers);
            if (costs.Count <= 0)
                return decimal.Zero;
            return costs[0].cost;
        }

        /// <summary>
        /// Averages only the layers left after FIFO consumption, not every receipt. With receipts
        /// 10 at 2 and 5 at 3 and no issues, the value is 35/15 = 2.3333333, rounded away from zero
        /// to 7 decimals. If everything has been issued, the result is 0.
        /// </summary>
        private decimal CalculateWeightedAverageCost(List<CostTransaction> layers)
        {
            var costs = BuildFifoLayers(layers);
            decimal totalQty = decimal.Zero;
            decimal totalValue = decimal.Zero;
            foreach (var c in costs)
            {
                totalQty += c.qty;
                totalValue += c.qty * c.cost;
            }
            if (totalQty <= decimal.Zero)
                return decimal.Zero;
            return decimal.Round(totalValue / totalQty, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Expects the transactions already ordered by Date and then TransID, as every caller sorts
        /// them. TransType 1 adds a layer at its price, TransType 0 consumes from the oldest
        /// layers, and other types are ignored. Null entries and non-positive quantities are
        /// skipped. An issue larger than the stock on hand consumes every layer and drops the rest,
        /// so no negative layer is ever created.
        /// </summary>
        private List<(decimal qty, decimal cost)> BuildFifoLayers(List<CostTransaction> transactions)
        {
            // 32 is only the initial capacity, and the list grows past it as needed.
            var costLayers = new List<(decimal qty, decimal cost)>(32);
            foreach (var tran in transactions)
            {
                if (tran == null)
                {
                    continue;
                }

                var transType = tran.TransType;
                var tranQty = tran.Qty;
                if (tranQty <= decimal.Zero)
                {
                    continue;
                }

                if (transType == 1)
                {
                    costLayers.Add((tranQty, tran.Price));
                }
                else if (transType == 0)
                {
                    var qtyToConsume = tranQty;
                    var li = 0;
                    // li stays 0 here. Removing the front layer moves the next oldest into index
                    // 0, so consumption always takes from the oldest remaining layer.
                    while (qtyToConsume > decimal.Zero && li < costLayers.Count)
                    {
                        var item = costLayers[li];
                        if (item.qty > qtyToConsume)
                        {
                            // Tuples are values, so the partly used layer is replaced by a new
                            // tuple instead of being changed in place.
                            costLayers[li] = (item.qty - qtyToConsume, item.cost);
                            qtyToConsume = decimal.Zero;
                        }
                        else
                        {
                            qtyToConsume -= item.qty;
                            costLayers.RemoveAt(li);
                        }
                    }
                }
            }

            return costLayers;
        }
        #endregion


        #region Data -------------->

        /// <summary>
        /// Loads every item, active or not, in ItemID order. EffectiveItemName and itmSmallMa
        /// repeat the ResolveEffectiveItemName rule in SQL, and only EffectiveItemName is wrapped
        /// in IFNULL to give '' instead of NULL.
        /// </summary>
        public void Data_Get()
        {
            string sqlstr = @"
                                SELECT  
                                        `Items`.`ItemID`,
                                        `Items`.`ItemCode`, 
                                        `Items`.`ItemName`, 
                                        `Items`.`ItemNameLatin`, 
                                        `Items`.`UseLatinNameAsDefault`, 
                                        IFNULL(CASE WHEN IFNULL(Items.UseLatinNameAsDefault,0)=1 AND NULLIF(TRIM(Items.ItemNameLatin),'') IS NOT NULL THEN TRIM(Items.ItemNameLatin) ELSE TRIM(Items.ItemName) END,'') AS EffectiveItemName,
                                        IFNULL(`Items`.`ItemName`,'') AS itmMANAME, 
                                        IFNULL(`Items`.`ItemNameLatin`,'') AS itmMANameLatin,
                                        IFNULL(`Items`.`UseLatinNameAsDefault`,0) AS UseLatinNameAsDefault,
                                        CASE WHEN IFNULL(Items.UseLatinNameAsDefault,0)=1 AND NULLIF(TRIM(Items.ItemNameLatin),'') IS NOT NULL THEN TRIM(Items.ItemNameLatin) ELSE TRIM(Items.ItemName) END AS itmSmallMa,
                                        `Items`.`CategoryID`,
                                        `Items`.`ItemType`,   
		                                `Items`.`IsActive`
                                    FROM `items`
                                ORDER BY `Items`.`ItemID`
                                ";
            Dt_Get = new DataTable();
            xClsDb.GetData(sqlstr, null, Dt_Get);
            // The count is taken from the table that was just loaded, so it always matches Dt_Get.
            RecordsCount = Dt_Get.Rows.Count;


        }

        public void Data_Get_LkpCat()
        {
            // Only active categories, ordered by name. ValidateAtomicityPreconditions checks a
            // category only for existence, without this active filter.
            string sqlstr = "SELECT * FROM `item_category` WHERE `item_category`.`IsActive` = 1 ORDER BY `item_category`.`ItemCatName`";

            Dt_Categories = new DataTable();
            xClsDb.GetData(sqlstr, null, Dt_Categories);  // الإمساك بالجدول
        }

        /// <summary>
        /// الأصناف المفعلة – للطباعة باركود (كل صنف لديه وحدة واحدة أو أكثر بباركود صالح).
        /// </summary>
        public DataTable Data_Get_ItemsForLabels()
        {
            // Filters on items.IsActive only and sorts by name. The unit and barcode data for each
            // item is not part of this query.
            string sqlstr = @"
                SELECT `Items`.`ItemID`, `Items`.`ItemCode`, `Items`.`ItemName`
                FROM `items` AS `Items`
                WHERE `Items`.`IsActive` = 1
                ORDER BY `Items`.`ItemName`";
            var dt = new DataTable();
            xClsDb.GetData(sqlstr, null, dt);
            return dt;
        }

        public void Data_Get_LkpItems()
        {
            // جلب الأصناف النشطة فقط للقوائم المنسدلة (POS وما شابه)
            string sqlstr = @"
                    SELECT ItemName, 
                           ItemUnitID AS UnitId, 
                           ItemID, 
                           ItemUnitRef AS UnitRef 
                    FROM vw_all_items_info 
                    WHERE ItemIsActive = 1";

            // Replaced, not cleared, so controls bound to the previous table keep its rows until
            // they are rebound.
            Dt_Get_LkpItem = new DataTable();
            xClsDb.GetData(sqlstr, null, Dt_Get_LkpItem);
        }

        /// <summary>
        /// جلب جميع الأصناف (بما في ذلك غير المفعلة) مع وحداتها.
        /// </summary>
        public void Data_Get_AllItems()
        {
            // The INNER JOIN returns one row per unit. Items with no row in item_unit_level do not
            // appear at all. Missing factors come back as 1, and missing sales and purchase flags
            // as 1.
            string sqlstr = @"SELECT 
                                    it.ItemID, 
                                    u.ItemUnitID,
                                    it.ItemCode,
                                    it.ItemName,
                                    it.ItemNameLatin,
                                    it.UseLatinNameAsDefault,
                                    IFNULL(CASE WHEN IFNULL(it.UseLatinNameAsDefault,0)=1 AND NULLIF(TRIM(it.ItemNameLatin),'') IS NOT NULL THEN TRIM(it.ItemNameLatin) ELSE TRIM(it.ItemName) END,'') AS EffectiveItemName,
                                    CASE WHEN IFNULL(it.UseLatinNameAsDefault,0)=1 AND NULLIF(TRIM(it.ItemNameLatin),'') IS NOT NULL THEN TRIM(it.ItemNameLatin) ELSE TRIM(it.ItemName) END AS SmallUnitName,
                                    IFNULL(it.Barcode,'') AS Barcode,
                                    u.SalePrice,
                                    u.RmzCurrency,
                                    u.PurPrice,
                                    IFNULL(u.boM_Mkassar_qty, 1) AS boM_Mkassar_qty,
                                    u.UnitName,
                                    it.IsActive AS ItemIsActive,
                                    it.ItemType,
                                    IFNULL(it.VatExempt,0) AS VatExempt,
                                    it.VatRatePercent,
                                    IFNULL(u.UnitForSales,1) AS UnitForSales,
                                    IFNULL(u.UnitForPurchase,1) AS UnitForPurchase
                                FROM items it
                                INNER JOIN item_unit_level u ON u.ItemID = it.ItemID
                                ORDER BY it.ItemName";
            Dt_AllItems = new DataTable();
            xClsDb.GetData(sqlstr, null, Dt_AllItems);
            // Ensure cost column exists and has fallback
            if (!Dt_AllItems.Columns.Contains(UiStrings.IF()))
                Dt_AllItems.Columns.Add(UiStrings.IF(), typeof(decimal));
            // A row keeps its own value in this column unless that value is DBNull or zero. In
            // that case it takes the aXZ column's value, or zero when that is DBNull too.
            foreach (DataRow r in Dt_AllItems.Rows)
            {
                if (r[UiStrings.IF()] == DBNull.Value || Convert.ToDecimal(r[UiStrings.IF()]) == Decimal.Zero)
                    r[UiStrings.IF()] = r[UiStrings.aXZ()] == DBNull.Value ? Decimal.Zero : Convert.ToDecimal(r[UiStrings.aXZ()]);
            }
        }


        public void Data_Get_WithID()
        {
            // ItemID is an int, so the formatted text is only its digits. Dt_Get_WithID gets a
            // fresh table on every call.
            string sqlstr = string.Format(@"
                                SELECT * FROM Items WHERE ItemID ={0}", ItemID);

            Dt_Get_WithID = new DataTable();
            xClsDb.GetData(sqlstr, null, Dt_Get_WithID);
        }

        /// <summary>
        /// Computes a FIFO unit cost for one store from that store's movement rows and writes it to
        /// every row of dt. Rows without a positive FIFO cost fall back to the aXZ column when it
        /// is present.
        /// </summary>
        private void ApplyCostForStore(DataTable dt, int storeId)
        {
            // Without rows or without the unit column there is nothing to price, so no query is
            // sent.
            if (dt == null || dt.Rows.Count == 0)
                return;
            if (!dt.Columns.Contains(UiStrings.UnitIdField()))
                return;

            // Convert.ToInt32 throws on a DBNull unit id. Every row must therefore carry one.
            var itemUnitIds = dt.AsEnumerable()
                .Select(r => Convert.ToInt32(r[UiStrings.UnitIdField()]))
                .Distinct()
                .ToList();
            if (itemUnitIds.Count == 0)
                return;

            // Each placeholder name comes from formatting UiStrings.LHB() with its index. The loop
            // below names the parameters the same way, so every name in the list has a bound
            // value.
            string inList = string.Join(UiStrings.ld(), itemUnitIds.Select((id, index) => string.Format(UiStrings.LHB(), index)));
            // Slot 0 holds the store id and slots 1..n hold the distinct unit ids. That is why the
            // array has one more entry than the id list.
            var par = new MySqlParameter[itemUnitIds.Count + 1];
            par[0] = new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId };
            for (int i = 0; i < itemUnitIds.Count; i++)
                par[i + 1] = new MySqlParameter(string.Format(UiStrings.LHB(), i), MySqlDbType.Int32) { Value = itemUnitIds[i] };

            string sql = UiStrings.LHb() + inList + UiStrings.LHC();
            var dtTx = new DataTable();
            xClsDb.GetData(sql, par, dtTx);

            var fifoUnitCost = new Dictionary<int, decimal>(itemUnitIds.Count);
            // -1 is a start marker. FlushCurrentUnit ignores anything that is not positive, so the
            // first unit change stores nothing.
            int current = -1;
            var layers = new List<CostLayer>(32);

            // Records the cost of the oldest remaining layer for the unit just finished, or zero
            // if it has none. A zero later sends the row to the column fallback.
            void FlushCurrentUnit()
            {
                if (current <= 0)
                    return;
                fifoUnitCost[current] = layers.Count > 0 ? layers[0].Cost : decimal.Zero;
            }

            foreach (DataRow tx in dtTx.Rows)
            {
                int itemUnitId = Convert.ToInt32(tx[UiStrings.UnitIdField()]);
                int transType = Convert.ToInt32(tx[UiStrings.IE()]);
                decimal qty = Convert.ToDecimal(tx[UiStrings.QuantityField()]);
                decimal price = tx[UiStrings.IF()] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(tx[UiStrings.IF()]);

                // Groups rows by watching for a change of unit id, which only works if each unit's
                // rows arrive together. If a unit's rows came in two separate runs, the second run
                // would start from empty layers and overwrite the first result.
                if (itemUnitId != current)
                {
                    FlushCurrentUnit();
                    current = itemUnitId;
                    layers.Clear();
                }

                // This check comes after the unit switch. A unit whose rows all have non-positive
                // quantities still gets a zero entry and falls back later.
                if (qty <= decimal.Zero)
                    continue;

                if (transType == 1)
                {
                    layers.Add(new CostLayer(qty, price));
                }
                else if (transType == 0)
                {
                    decimal qtyToConsume = qty;
                    int li = 0;
                    // CostLayer is a class, so changing layer.Qty updates the object held in the
                    // list. Spent layers are set to zero and stepped over instead of removed, so
                    // the index never shifts during the walk.
                    while (qtyToConsume > decimal.Zero && li < layers.Count)
                    {
                        var layer = layers[li];
                        if (layer.Qty > qtyToConsume)
                        {
                            layer.Qty -= qtyToConsume;
                            qtyToConsume = decimal.Zero;
                        }
                        else
                        {
                            qtyToConsume -= layer.Qty;
                            layer.Qty = decimal.Zero;
                            li++;
                        }
                    }
                    // Spent layers are removed in one pass after the walk. layers[0] then always
                    // refers to the oldest layer that still has stock.
                    if (layers.Count > 0)
                        layers.RemoveAll(l => l.Qty <= decimal.Zero);
                }
            }
            // The last unit never sees a following id change, so it has to be flushed here.
            FlushCurrentUnit();

            foreach (DataRow row in dt.Rows)
            {
                int itemUnitId = Convert.ToInt32(row[UiStrings.UnitIdField()]);
                decimal cost = decimal.Zero;
                // Only a positive FIFO cost is used. A unit with no transactions at all has no
                // dictionary entry and takes the fallback as well.
                if (fifoUnitCost.TryGetValue(itemUnitId, out var fifoCost) && fifoCost > decimal.Zero)
                    cost = fifoCost;
                else if (row.Table.Columns.Contains(UiStrings.aXZ()) && row[UiStrings.aXZ()] != DBNull.Value)
                    cost = Convert.ToDecimal(row[UiStrings.aXZ()]);
                row[UiStrings.IF()] = cost;
            }
        }

        /// <summary>
        /// Returns false only when ItemCostingEngine is disabled, and callers run their own policy
        /// code only in that case. An empty table or a missing unit column still returns true,
        /// which tells the caller the engine path owns costing.
        /// </summary>
        private bool TryApplyCostingEngine(DataTable dt, int? storeIdForFill)
        {
            try
            {
                if (!ItemCostingEngine.IsEnabled())
                    return false;
                if (dt == null || dt.Rows.Count == 0 || !dt.Columns.Contains(UiStrings.UnitIdField()))
                    return true;
                if (!dt.Columns.Contains(UiStrings.IF()))
                    dt.Columns.Add(UiStrings.IF(), typeof(decimal));

                // Keys are built from the explicit store id or, when it is null, from each row's
                // StoreID. A store id that is not positive becomes 0 in the key. Without
                // storeIdForFill, every row needs a StoreID column, because GetIntSafe throws on a
                // missing column.
                var keys = new List<(int itemUnitId, int storeId)>();
                foreach (DataRow row in dt.Rows)
                {
                    var iu = GetIntSafe(row, UiStrings.UnitIdField());
                    if (iu <= 0)
                        continue;
                    var fillStore = storeIdForFill ?? GetIntSafe(row, "StoreID");
                    keys.Add((iu, fillStore > 0 ? fillStore : 0));
                }

                // Every cost is fetched in one batch call, then matched back to rows with the same
                // (unit, store) key rebuilt from each row.
                var costs = ItemCostingEngine.GetDisplayCostsBatch(keys);
                foreach (DataRow row in dt.Rows)
                {
                    var iu = GetIntSafe(row, UiStrings.UnitIdField());
                    if (iu <= 0)
                        continue;
                    var fillStore = storeIdForFill ?? GetIntSafe(row, "StoreID");
                    var key = new ValueTuple<int, int>(iu, fillStore > 0 ? fillStore : 0);
                    // A zero or missing engine cost leaves the row's existing value in place.
                    // Callers such as ApplyCostForPage then fill the gaps.
                    if (costs.TryGetValue(key, out var cost) && cost > decimal.Zero)
                        row[UiStrings.IF()] = cost;
                }

                return true;
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                throw AccountModels.ExceptionWrapper.Wrap(
                    ex,
                    UiStrings.LgD(),
                    UiStrings.aaf(),
                    UiStrings.Lgd(),
                    UiStrings.BbV(),
                    MelroliaErrorCategory.Inventory,
                    UiStrings.BBI(),
                    null);
            }
        }

        /// <summary>
        /// Service is a single code, so this predicate is an exact match.
        /// </summary>
        public static bool IsServiceItemType(int itemType)
        {
            return itemType == ITEM_TYPE_SERVICE;
        }

        public static bool IsRawMaterialItemType(int itemType)
        {
            return itemType == ITEM_TYPE_RAW_MATERIAL;
        }

        public static bool IsExpiryTrackedItemType(int itemType)
        {
            return itemType == ITEM_TYPE_EXPIRY_STOCK;
        }

        public static bool IsWeightedStockItemType(int itemType)
        {
            return itemType == ITEM_TYPE_WEIGHTED_STOCK;
        }

        /// <summary>
        /// Service and recipe are the two codes excluded. Compare IsInventoryFamilyItemType, which
        /// includes recipe.
        /// </summary>
        public static bool IsStockTrackedItemType(int itemType)
        {
            return itemType == ITEM_TYPE_STOCK
                || itemType == ITEM_TYPE_RAW_MATERIAL
                || itemType == ITEM_TYPE_EXPIRY_STOCK
                || itemType == ITEM_TYPE_WEIGHTED_STOCK;
        }

        /// <summary>
        /// Returns an empty string for any code outside 0 to 5. That empty text is what appears
        /// inside the type-change refusal message for such codes.
        /// </summary>
        public string GetItemTypeArabicName(int itemType)
        {
            switch (itemType)
            {
                case ITEM_TYPE_STOCK: return UiStrings.jX();
                case ITEM_TYPE_SERVICE: return UiStrings.jx();
                case ITEM_TYPE_RECIPE: return UiStrings.jY();
                case ITEM_TYPE_RAW_MATERIAL: return UiStrings.jy();
                case ITEM_TYPE_EXPIRY_STOCK: return UiStrings.jZ();
                case ITEM_TYPE_WEIGHTED_STOCK: return UiStrings.jz();
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Always returns a DataSet with the same six named tables in a fixed order, so callers can
        /// bind by position or name. preferredStoreId 0 is passed to the stock query as is.
        /// </summary>
        public DataSet GetItemInspectorData(int itemId, int itemUnitId, int preferredStoreId = 0)
        {
            var ds = new DataSet(UiStrings.LHc());
            var dtHeader = new DataTable(UiStrings.LHD());
            var dtUnits = new DataTable(UiStrings.LHd());
            var dtBarcodes = new DataTable(UiStrings.LHE());
            var dtStock = new DataTable(UiStrings.aJJ());
            var dtMovements = new DataTable(UiStrings.LHe());
            var dtLevels = new DataTable(UiStrings.LHF());
            ds.Tables.Add(dtHeader);
            ds.Tables.Add(dtUnits);
            ds.Tables.Add(dtBarcodes);
            ds.Tables.Add(dtStock);
            ds.Tables.Add(dtMovements);
            ds.Tables.Add(dtLevels);

            // Invalid ids return the six empty tables without any query, so callers never get
            // null.
            if (itemId <= 0 || itemUnitId <= 0)
                return ds;

            string headerSql = UiStrings.LHf();
            xClsDb.GetData(headerSql, new[]
            {
                new MySqlParameter(UiStrings.CvC(), MySqlDbType.Int32) { Value = itemId },
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId }
            }, dtHeader);

            string unitsSql = UiStrings.LHG();
            // The unit list and the barcode list are keyed by item, while the header, stock,
            // movement and level queries below are keyed by the single item unit.
            xClsDb.GetData(unitsSql, new[] { new MySqlParameter(UiStrings.CvC(), MySqlDbType.Int32) { Value = itemId } }, dtUnits);

            xClsDb.GetData(UiStrings.LHg(), new[] { new MySqlParameter(UiStrings.CvC(), MySqlDbType.Int32) { Value = itemId } }, dtBarcodes);

            // The on-hand quantity expression comes from MelroliaStockMovements.OnHandExpr, so
            // this table uses the same balance rule as other stock screens.
            string stockSql = UiStrings.LHH() + MelroliaStockMovements.OnHandExpr(UiStrings.ht(), UiStrings.QuantityField()) + UiStrings.LHh();
            xClsDb.GetData(stockSql, new[]
            {
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId },
                new MySqlParameter(UiStrings.LHI(), MySqlDbType.Int32) { Value = preferredStoreId }
            }, dtStock);

            string movementsSql = UiStrings.LHi();
            xClsDb.GetData(movementsSql, new[] { new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId } }, dtMovements);

            string levelsSql = UiStrings.LHJ();
            xClsDb.GetData(levelsSql, new[] { new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId } }, dtLevels);

            return ds;
        }

        public DataTable SearchItemsByText(string searchTerm, int? storeId = null, int limit = 100)
        {
            // A closed or failing connection gives an empty table instead of an exception.
            if (!xClsDb.CheckConn()) return new DataTable();

            try
            {
                bool filterByStore = storeId.HasValue && storeId.Value > 0;
                // The extra SQL fragment is added only when a positive store id is given. The
                // store_id parameter is added under the same condition, so the fragments and
                // parameters stay matched.
                string vatCtlL = filterByStore ? UiStrings.LgE() : string.Empty;
                string sqlstr = UiStrings.Lge() + (filterByStore ? UiStrings.bRL() : UiStrings.LgF()) + UiStrings.Lgf() + vatCtlL + UiStrings.LgG();

                var parameters = new List<MySqlParameter>
                {
                    new MySqlParameter("search", MySqlDbType.VarChar) { Value = "%" + searchTerm + "%" },
                    new MySqlParameter("limit", MySqlDbType.Int32) { Value = limit }
                };

                if (filterByStore)
                    parameters.Add(new MySqlParameter("store_id", MySqlDbType.Int32) { Value = storeId.Value });

                var dt = new DataTable();
                xClsDb.GetData(sqlstr, parameters.ToArray(), dt);
                return dt;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    UiStrings.Lgg(),
                    null,
                    UiStrings.aaf(),
                    UiStrings.LgH(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                return SearchItemsByText_Legacy(searchTerm, storeId, limit);
            }
        }

        /// <summary>
        /// Builds the statement from a different head and tail but with the same middle fragments
        /// and the same parameters as SearchItemsByText. Failures here are wrapped and thrown, not
        /// swallowed.
        /// </summary>
        private DataTable SearchItemsByText_Legacy(string searchTerm, int? storeId, int limit)
        {
            try
            {
                bool filterByStore = storeId.HasValue && storeId.Value > 0;
                string vatCtlL = filterByStore ? UiStrings.LgE() : string.Empty;
                string sqlstr = UiStrings.Lgh() + (filterByStore ? UiStrings.bRL() : UiStrings.LgF()) + UiStrings.Lgf() + vatCtlL + UiStrings.LgI();

                var parameters = new List<MySqlParameter>
                {
                    new MySqlParameter("search", MySqlDbType.VarChar) { Value = "%" + searchTerm + "%" },
                    new MySqlParameter("limit", MySqlDbType.Int32) { Value = limit }
                };

                if (filterByStore)
                    parameters.Add(new MySqlParameter("store_id", MySqlDbType.Int32) { Value = storeId.Value });

                var dt = new DataTable();
                xClsDb.GetData(sqlstr, parameters.ToArray(), dt);
                return dt;
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                throw AccountModels.ExceptionWrapper.Wrap(
                    ex,
                    UiStrings.Lgi(),
                    UiStrings.aaf(),
                    UiStrings.LgJ(),
                    UiStrings.Lgj(),
                    MelroliaErrorCategory.Inventory,
                    UiStrings.Bav(),
                    null);
            }
        }

        /// <summary>
        /// جلب الصنف عن طريق الباركود
        /// </summary>
        public DataTable SearchItemsByBarcode(string barcode, int? storeId = null)
        {
            // The barcode is bound exactly as passed. Unlike the barcode helpers below, it is not
            // trimmed first.
            if (!xClsDb.CheckConn()) return new DataTable();

            bool filterByStore = storeId.HasValue && storeId.Value > 0;
            string vatCtlL = filterByStore ? UiStrings.LgE() : string.Empty;
            string sqlstr = UiStrings.LgK() + (filterByStore ? UiStrings.bRL() : UiStrings.LgF()) + UiStrings.Lgf() + vatCtlL + UiStrings.Lgk();

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("barcode", MySqlDbType.VarChar) { Value = barcode }
            };

            if (filterByStore)
                parameters.Add(new MySqlParameter("store_id", MySqlDbType.Int32) { Value = storeId.Value });

            var dt = new DataTable();
            xClsDb.GetData(sqlstr, parameters.ToArray(), dt);
            return dt;
        }

        /// <summary>
        /// جلب الأصناف الأكثر استخداماً
        /// </summary>
        public DataTable GetPopularItems(int? storeId = null, int limit = 50)
        {
            // Same store-filter assembly as SearchItemsByText, with only a limit parameter.
            // Returns an empty table when there is no connection.
            if (!xClsDb.CheckConn()) return new DataTable();

            bool filterByStore = storeId.HasValue && storeId.Value > 0;
            string vatCtlL = filterByStore ? UiStrings.LgE() : string.Empty;
            string sqlstr = UiStrings.LgL() + (filterByStore ? UiStrings.bRL() : UiStrings.LgF()) + UiStrings.Lgf() + vatCtlL + UiStrings.Lgl();

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("limit", MySqlDbType.Int32) { Value = limit }
            };

            if (filterByStore)
                parameters.Add(new MySqlParameter("store_id", MySqlDbType.Int32) { Value = storeId.Value });

            var dt = new DataTable();
            xClsDb.GetData(sqlstr, parameters.ToArray(), dt);
            return dt;
        }
        #endregion
        #region ✅ حسب الـ Schema الجاهز
        /// <summary>
        /// Checks every unit's active barcodes and trims both sides before comparing. A barcode
        /// that exists only on an inactive row is not a duplicate here. A blank input returns false
        /// without sending a query.
        /// </summary>
        public bool IsAnyBarcodeDuplicate(string barcode)
        {
            barcode = (barcode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(barcode)) return false;

            string sql = "SELECT COUNT(*) FROM item_unit_barcodes WHERE TRIM(Barcode) = TRIM(@Barcode) AND IsActive = 1";
            object scalar = xClsDb.ExecuteScalar(sql, new MySqlParameter("@Barcode", barcode));
            int cnt = Convert.ToInt32(scalar ?? 0);
            return cnt > 0;
        }

        /// <summary>
        /// If several active rows share the barcode, LIMIT 1 with no ORDER BY decides which unit is
        /// returned. Returns 0 when the input is blank or nothing matches.
        /// </summary>
        public int ResolveItemUnitIdByBarcode(string barcode)
        {
            barcode = (barcode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(barcode)) return 0;
            string sql = "SELECT ItemUnitID FROM item_unit_barcodes b WHERE TRIM(Barcode)=TRIM(@Barcode) AND IsActive=1 LIMIT 1";
            object scalar = xClsDb.ExecuteScalar(sql, new MySqlParameter("@Barcode", barcode));
            if (scalar != null && scalar != DBNull.Value)
                return Convert.ToInt32(scalar);
            return 0;
        }

        /// <summary>
        /// Same lookup as ResolveItemUnitIdByBarcode, but it returns the ItemID stored on the
        /// barcode row.
        /// </summary>
        public int ResolveItemIdByBarcode(string barcode)
        {
            barcode = (barcode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(barcode)) return 0;
            string sql = "SELECT b.ItemID FROM item_unit_barcodes b WHERE TRIM(Barcode)=TRIM(@Barcode) AND IsActive=1 LIMIT 1";
            object scalar = xClsDb.ExecuteScalar(sql, new MySqlParameter("@Barcode", barcode));
            if (scalar != null && scalar != DBNull.Value)
                return Convert.ToInt32(scalar);
            return 0;
        }

        public DataTable Data_Get_ItemUnitBarcodes(int itemUnitId)
        {
            // Includes inactive barcodes. The primary barcode sorts first, then the rest
            // alphabetically.
            string sql = "SELECT Id AS ItemUnitBarcodeId, ItemUnitID, Barcode, IsPrimary, IsActive, Notes, CreatedAt, UpdatedAt FROM item_unit_barcodes WHERE ItemUnitID=@ItemUnitID ORDER BY IsPrimary DESC, Barcode";
            var dt = new DataTable();
            xClsDb.GetData(sql, new[] { new MySqlParameter("@ItemUnitID", itemUnitId) }, dt);
            return dt;
        }

        /// <summary>
        /// Checks run in order: a positive unit id, a non-blank barcode, then no active duplicate
        /// on any unit. IsActive is not in the column list, so the table's default applies. The new
        /// id comes back in the same batch via LAST_INSERT_ID, and the method returns 0 if none is
        /// read.
        /// </summary>
        public int AddItemUnitBarcode(int itemUnitId, string barcode, bool isPrimary = false, string notes = "")
        {
            barcode = (barcode ?? "").Trim();
            if (itemUnitId <= 0) throw new ArgumentException("ItemUnitID غير صالح.");
            if (string.IsNullOrWhiteSpace(barcode)) throw new ArgumentException("الباركود فارغ.");
            if (IsAnyBarcodeDuplicate(barcode)) throw new InvalidOperationException($"الباركود '{barcode}' مسجل بالفعل.");

            string sql = @"
INSERT INTO item_unit_barcodes(ItemUnitID, Barcode, IsPrimary, Notes)
VALUES (@ItemUnitID, @Barcode, @IsPrimary, @Notes);
SELECT LAST_INSERT_ID();";
            var res = xClsDb.ExecuteScalar(sql,
                new MySqlParameter("@ItemUnitID", itemUnitId),
                new MySqlParameter("@Barcode", barcode),
                new MySqlParameter("@IsPrimary", isPrimary),
                new MySqlParameter("@Notes", notes ?? ""));

            return (res != null && res != DBNull.Value) ? Convert.ToInt32(res) : 0;
        }

        public void UpdateItemUnitBarcode(int itemUnitBarcodeId, string barcode, bool isActive, string notes = "")
        {
            barcode = (barcode ?? "").Trim();
            if (itemUnitBarcodeId <= 0) throw new ArgumentException("Id غير صالح.");
            if (string.IsNullOrWhiteSpace(barcode)) throw new ArgumentException("الباركود فارغ.");

            // نتحقق من التكرار ضد ItemUnitID صاحب السطر
            object ownerObj = xClsDb.ExecuteScalar("SELECT ItemUnitID FROM item_unit_barcodes WHERE Id=@Id", new MySqlParameter("@Id", itemUnitBarcodeId));
            if (ownerObj == null || ownerObj == DBNull.Value) throw new InvalidOperationException(UiStrings.Lgr());
            int ownerItemUnit = Convert.ToInt32(ownerObj);
            if (IsBarcodeDuplicateForUpdate(barcode, ownerItemUnit)) throw new InvalidOperationException($"الباركود '{barcode}' مستخدم من وحدة أخرى.");

            string sql = @"
UPDATE item_unit_barcodes
   SET Barcode=@Barcode, IsActive=@IsActive, Notes=@Notes
 WHERE Id=@Id";
            // Only the barcode text, the active flag and the notes change. The primary flag and
            // the owning unit are left as they were.
            xClsDb.RunSql(sql,
                new MySqlParameter("@Barcode", barcode),
                new MySqlParameter("@IsActive", isActive),
                new MySqlParameter("@Notes", notes ?? ""),
                new MySqlParameter("@Id", itemUnitBarcodeId));
        }

        /// <summary>
        /// Physically removes the row. The item_unit_level.Barcode copy kept by
        /// SetPrimaryBarcodeForItemUnit is not touched.
        /// </summary>
        public void DeleteItemUnitBarcode(int itemUnitBarcodeId)
        {
            string sql = "DELETE FROM item_unit_barcodes WHERE Id=@Id";
            xClsDb.RunSql(sql, new MySqlParameter("@Id", itemUnitBarcodeId));
        }

        public void SetItemUnitBarcodeActive(int itemUnitBarcodeId, bool isActive)
        {
            string sql = "UPDATE item_unit_barcodes SET IsActive=@IsActive WHERE Id=@Id";
            xClsDb.RunSql(sql, new MySqlParameter("@IsActive", isActive), new MySqlParameter("@Id", itemUnitBarcodeId));
        }

        /// <summary>
        /// Runs inside xClsDb.InTransaction, so the flag changes, the legacy field update and the
        /// optional re-insert happen together.
        /// </summary>
        public void SetPrimaryBarcodeForItemUnit(int itemUnitId, string barcodeToMakePrimary)
        {
            barcodeToMakePrimary = (barcodeToMakePrimary ?? "").Trim();
            if (itemUnitId <= 0) throw new ArgumentException("ItemUnitID غير صالح.");
            if (string.IsNullOrWhiteSpace(barcodeToMakePrimary)) throw new ArgumentException("الباركود فارغ.");

            xClsDb.InTransaction(() =>
            {
                // The barcode is matched exactly, without TRIM, and inactive rows count. An
                // inactive barcode can therefore be promoted.
                int exist = Convert.ToInt32(xClsDb.ExecuteScalar("SELECT COUNT(*) FROM item_unit_barcodes WHERE ItemUnitID=@U AND Barcode=@B",
                    new MySqlParameter("@U", itemUnitId), new MySqlParameter("@B", barcodeToMakePrimary)));
                if (exist == 0) throw new InvalidOperationException("الباركود غير موجود ضمن هذه الوحدة.");

                // The old primary is read before step 1 clears every flag, because afterwards it
                // could no longer be found.
                var oldPrim = Convert.ToString(xClsDb.ExecuteScalar("SELECT Barcode FROM item_unit_barcodes WHERE ItemUnitID=@U AND IsPrimary=1 LIMIT 1",
                    new MySqlParameter("@U", itemUnitId))) ?? "";
                oldPrim = oldPrim.Trim();

                // 1) قبل أي شيء: ننزع IsPrimary عن كل الصفوف للوحدة الحالية
                xClsDb.RunSql("UPDATE item_unit_barcodes SET IsPrimary=0 WHERE ItemUnitID=@U",
                    new MySqlParameter("@U", itemUnitId));

                // 2) يجعل الجديد Primary ويُفعّل الحالة
                xClsDb.RunSql("UPDATE item_unit_barcodes SET IsPrimary=1, IsActive=1 WHERE ItemUnitID=@U AND Barcode=@B",
                    new MySqlParameter("@U", itemUnitId), new MySqlParameter("@B", barcodeToMakePrimary));

                // 3) تحديث الحقل القديم على item_unit_level للتوافق مع أي استعلام قديم
                xClsDb.RunSql("UPDATE item_unit_level SET Barcode=@B WHERE ItemUnitID=@U",
                    new MySqlParameter("@B", barcodeToMakePrimary), new MySqlParameter("@U", itemUnitId));

                // 4) الاحتفاظ بالباركود الأساسي القديم كباركود غير أساسي
                if (!string.IsNullOrWhiteSpace(oldPrim)
                    && !string.Equals(oldPrim, barcodeToMakePrimary, StringComparison.OrdinalIgnoreCase)
                    && !IsAnyBarcodeDuplicate(oldPrim))
                {
                    xClsDb.RunSql("INSERT INTO item_unit_barcodes(ItemUnitID, Barcode, IsPrimary, IsActive, Notes) VALUES (@U, @B, 0, 1, 'demoted old primary')",
                        new MySqlParameter("@U", itemUnitId), new MySqlParameter("@B", oldPrim));
                }
            });
        }

        /// <summary>
        /// A blank barcode returns false without a query. A null scalar counts as zero matches.
        /// </summary>
        public bool IsBarcodeDuplicateForUpdate(string barcode, int itemUnitId)
        {
            barcode = (barcode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(barcode)) return false;

            object scalar = xClsDb.ExecuteScalar(UiStrings.Lip(),
                new MySqlParameter(UiStrings.fpL(), barcode),
                new MySqlParameter(UiStrings.ByB(), itemUnitId));
            return Convert.ToInt32(scalar ?? 0) > 0;
        }

        #endregion


        /// <summary>
        /// Runs the statement with no parameters and returns a new table on each call.
        /// </summary>
        public DataTable Data_Get_ItemsForMovements()
        {
            string sqlstr = UiStrings.Liu();

            var dt = new DataTable();
            xClsDb.GetData(sqlstr, null, dt);

            return dt;

        }


        /// <summary>
        /// إرجاع الباركود التالي بعد آخر باركود رقمي مخزن في قاعدة البيانات مباشرة.
        /// لا يعتمد على DataView ولا على فورم الإضافة من المستخدم.
        /// </summary>
        public string GenerateNextNumericBarcode()
        {
            // With no connection this throws a user-facing error instead of returning a default
            // value.
            try
            {
                if (!xClsDb.CheckConn())
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.LHj()));

                // Takes the active all-digit barcode with the highest row Id, meaning the one
                // inserted last, not the numerically largest.
                const string sql = @"
SELECT b.Barcode 
FROM item_unit_barcodes b
WHERE b.IsActive = 1
  AND b.Barcode REGEXP '^[0-9]+$'
ORDER BY (b.Id) DESC
LIMIT 1";

                object result = xClsDb.ExecuteScalar(sql, null);
                string lastBarcode = result?.ToString()?.Trim();

                // With no numeric barcode on file, or a value too long for a long, numbering
                // starts at "1000".
                if (string.IsNullOrWhiteSpace(lastBarcode))
                    return "1000";

                if (!long.TryParse(lastBarcode, out long numeric))
                    return "1000";

                numeric++;
                // The incremented value keeps the previous length with leading zeros. "000123"
                // becomes "000124", and "999" becomes "1000", one character longer.
                return numeric.ToString().PadLeft(lastBarcode.Length, '0');
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                throw AccountModels.ExceptionWrapper.Wrap(
                    ex,
                    UiStrings.LHk(),
                    UiStrings.aaf(),
                    UiStrings.LHL(),
                    UiStrings.LHl(),
                    MelroliaErrorCategory.Inventory,
                    UiStrings.Bav(),
                    null);
            }
        }

        /// <summary>
        /// Attempts to increment a numeric barcode. If the input is purely numeric, it increments by one
        /// while zero‑padding to preserve the original length. Otherwise, returns the input unchanged.
        /// </summary>
        /// <param name="last">The previous barcode value.</param>
        /// <returns>A new barcode value based on the previous one.</returns>
        public string IncrementNumericBarcode(string last)
        {
            // A blank input returns "1000", the same start value GenerateNextNumericBarcode uses.
            if (string.IsNullOrWhiteSpace(last)) return "1000";
            // Check if all characters are digits
            if (!last.All(char.IsDigit))
                return last;
            // Any character that is not a digit returns the input unchanged. For example, "A12"
            // stays "A12".
            int len = last.Length;
            // Parse as long to accommodate large numbers
            if (!long.TryParse(last, out var numeric))
            {
                // if parse fails (unlikely because all digits), fall back to zero base
                numeric = 0;
            }
            // char.IsDigit accepts some digits outside 0 to 9 that long.TryParse rejects, and a
            // value longer than a long also fails to parse. Either way the base becomes 0, so
            // "5555555555555555555555" becomes "1" padded to 22 characters.
            numeric++;
            // Convert back to string with original length (pad with leading zeros)
            return numeric.ToString().PadLeft(len, '0');
        }

        // ------------------ CATALOG / PAGING METHODS ------------------

        /// <summary>
        /// Search catalog count using WHERE on item_unit_level JOIN items.
        /// Does NOT use vw_all_items_info.
        /// </summary>
        public int GetCatalogSearchCountForStore(int storeId, string text)
        {
            // Blank search text returns 0 without a query. The page method below has no such check
            // and matches everything instead.
            text = (text ?? "").Trim();
            if (text.Length == 0) return 0;

            // Backslashes are escaped first so the escapes added for % and _ are not doubled.
            // "50%_off" becomes "%50\%\_off%", so those characters match literally.
            string like = "%" + text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // A unit row counts if its code, name or any of its barcodes matches, and if it has a
            // stock-affecting movement or a level row in the store. The count is per unit row, not
            // per item.
            const string sql = @"
SELECT COUNT(*) AS Cnt
FROM items  AS it
INNER JOIN item_unit_level AS ul ON ul.ItemID = it.ItemID
WHERE
    (IFNULL(it.ItemCode,'') LIKE @like OR IFNULL(it.ItemName,'') LIKE @like OR EXISTS (
        SELECT 1 FROM item_unit_barcodes b WHERE b.ItemUnitID = ul.ItemUnitID AND IFNULL(b.Barcode,'') LIKE @like))
   AND (
        EXISTS (SELECT 1 FROM item_transactions_details d WHERE d.ItemUnitID = ul.ItemUnitID AND d.StoreID = @store AND d.AffectsStock = 1)
     OR EXISTS (SELECT 1 FROM item_unit_stores_levels l  WHERE l.ItemUnitID = ul.ItemUnitID  AND l.StoreID = @store)
   );";
            object scalar = xClsDb.ExecuteScalar(sql, new MySqlParameter("@like", like), new MySqlParameter("@store", storeId));
            return Convert.ToInt32(scalar ?? 0);
        }

        /// <summary>
        /// Page catalog search results using WHERE on item_unit_level JOIN items.
        /// Does NOT use vw_all_items_info.
        /// </summary>
        public DataTable GetCatalogSearchPageForStore(int storeId, string text, int pageIndex, int pageSize)
        {
            // A page size below 1 becomes 1, and a negative index becomes 0. Page 2 of size 25
            // skips 50 rows and takes 25.
            int take = Math.Max(1, pageSize);
            int skip = Math.Max(0, pageIndex) * take;

            text = (text ?? "").Trim();
            // Empty text yields "%%". IFNULL turns null columns into '', so every unit in the
            // store matches.
            string like = "%" + text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

            // The WHERE clause is the same as in GetCatalogSearchCountForStore, so the count and
            // the pages agree. Ordering by ItemName keeps page boundaries stable between calls.
            const string sql = @"
SELECT
    it.ItemID,
    ul.ItemUnitID,
    TRIM(it.ItemName) AS ItemName,
    IFNULL(it.ItemNameLatin,'') AS ItemNameLatin,
    IFNULL(it.UseLatinNameAsDefault,0) AS UseLatinNameAsDefault,
    CASE WHEN IFNULL(it.UseLatinNameAsDefault,0)=1 AND NULLIF(TRIM(it.ItemNameLatin),'') IS NOT NULL THEN TRIM(it.ItemNameLatin) ELSE TRIM(it.ItemName) END AS EffectiveItemName,
    IFNULL(it.ItemNameLatin,'') AS SmallUnitName,
    IFNULL(it.ItemCode,'') AS ItemCode,
    IFNULL(ul.Barcode,'') AS Barcode,
    IFNULL(ul.SalePrice,0) AS SalePrice,
    IFNULL(ul.PurPrice,0) AS PurPrice,
    IFNULL(ul.RmzCurrency,'') AS RmzCurrency,
    IFNULL(ul.BoM_Mkassar_Qty,1) AS QtyUnit,
    IFNULL(ul.MinLevel,0) AS MinLevel,
    IFNULL(ul.MaxLevel,0) AS maxLevel,
    IFNULL(ul.ReOrder,0) AS ReOrder,
    IFNULL(ul.Purchasable,0) AS Purchasable,
    IFNULL(ul.IsDefaultSales,0) AS IsDefaultSales,
    IFNULL(ul.IsDefaultPurchase,0) AS IsDefaultPurchase,
    IFNULL(ul.UnitForSales,1) AS UnitForSales,
    IFNULL(ul.UnitForPurchase,1) AS UnitForPurchase,
    IFNULL(ul.UnitForInvoices,0) AS UnitForInvoices,
    IFNULL(ul.UnitForInternalTransfer,0) AS UnitForInternalTransfer,
    IFNULL(ul.UnitForPOS,0) AS UnitForPOS,
    IFNULL(ul.control,0) AS Control,
    IFNULL(ul.Notes,'') AS Notes,
    IFNULL(it.IsActive,0) AS ItemIsActive
FROM items  AS it
INNER JOIN item_unit_level AS ul ON ul.ItemID = it.ItemID
WHERE
    (IFNULL(it.ItemCode,'') LIKE @like OR IFNULL(it.ItemName,'') LIKE @like OR EXISTS (
        SELECT 1 FROM item_unit_barcodes b WHERE b.ItemUnitID = ul.ItemUnitID AND IFNULL(b.Barcode,'') LIKE @like))
   AND (
        EXISTS (SELECT 1 FROM item_transactions_details d WHERE d.ItemUnitID = ul.ItemUnitID AND d.StoreID = @store AND d.AffectsStock = 1)
     OR EXISTS (SELECT 1 FROM item_unit_stores_levels l  WHERE l.ItemUnitID = ul.ItemUnitID  AND l.StoreID = @store)
   )
ORDER BY it.ItemName
LIMIT @take OFFSET @skip;";

            var pLike = new MySqlParameter("@like", like);
            var pTake = new MySqlParameter("@take", MySqlDbType.Int32) { Value = take };
            var pSkip = new MySqlParameter("@skip", MySqlDbType.Int32) { Value = skip };
            var pStore = new MySqlParameter("@store", MySqlDbType.Int32) { Value = storeId };

            var dt = new DataTable();
            xClsDb.GetData(sql, new[] { pLike, pTake, pSkip, pStore }, dt);
            return dt;
        }

        /// <summary>
        /// Returns an empty string when the store id is not found.
        /// </summary>
        private string GetStoreNameById(int storeId)
        {
            var dtS = new DataTable();
            var pS = new[] { new MySqlParameter("@id", storeId) };
            xClsDb.GetData("SELECT StoreName FROM store_data WHERE StoreID=@id", pS, dtS);
            return dtS.Rows.Count > 0 ? Convert.ToString(dtS.Rows[0][0]) : "";
        }

        /// <summary>
        /// Fills <c>QTY</c> on catalog pages from item_transactions_details (same balance rule as
        /// item card / lookups).
        /// </summary>
        private void ApplyStockQtyForPage(DataTable pageDt, int storeId)
        {
            // An empty page or a page with no positive unit ids returns without querying.
            if (pageDt == null || pageDt.Rows.Count == 0)
                return;

            // A List, not a set, so a unit that appears twice on the page is bound twice. The
            // query still returns one balance per unit.
            var itemUnitIds = new List<int>();
            foreach (DataRow row in pageDt.Rows)
            {
                var iu = GetIntSafe(row, UiStrings.UnitIdField());
                if (iu > 0)
                    itemUnitIds.Add(iu);
            }
            if (itemUnitIds.Count == 0)
                return;

            var par = new List<MySqlParameter>();
            var inNames = new List<string>();
            int idx = 0;
            foreach (int iu in itemUnitIds)
            {
                string pn = UiStrings.NL() + idx;
                idx++;
                inNames.Add(pn);
                par.Add(new MySqlParameter(pn, iu));
            }
            par.Add(new MySqlParameter(UiStrings.bRL(), storeId));

            // The balance sum and the stock-affecting filter come from InventoryBalanceSql, so the
            // page uses the same balance rule as other stock views.
            string sql = UiStrings.LHt() + InventoryBalanceSql.BalanceSum(null) + UiStrings.LHU()
                         + string.Join(UiStrings.ld(), inNames) + UiStrings.dLK()
                         + InventoryBalanceSql.AffectsStockClause(null)
                         + UiStrings.LHu();

            var dt = new DataTable();
            xClsDb.GetData(sql, par.ToArray(), dt);

            // If the query returned a unit twice, the later row would overwrite the earlier
            // balance in the map.
            var qtyMap = new Dictionary<int, decimal>();
            foreach (DataRow row in dt.Rows)
            {
                int iu = Convert.ToInt32(row["ItemUnitID"]);
                decimal bal = Convert.ToDecimal(row["Qty"]);
                qtyMap[iu] = bal;
            }

            // Units with no movement in the store have no balance row and get 0.
            foreach (DataRow row in pageDt.Rows)
            {
                int iu = GetIntSafe(row, UiStrings.UnitIdField());
                decimal bal;
                row[UiStrings.cUK()] = qtyMap.TryGetValue(iu, out bal) ? bal : 0m;
            }
        }

        /// <summary>
        /// Takes two paths. With includeItemsWithoutMovement and a positive store, it lists every
        /// catalog unit for that store. Otherwise it runs a parameterised query and fills costs by
        /// policy. Both paths end with the costing engine, and fall back to policy code when the
        /// engine is disabled.
        /// </summary>
        public void Data_Get_Items_ByStore(bool includeItemsWithoutMovement = false, int? storeIdForFill = null)
        {
            int storeId = storeIdForFill ?? 0;
            if (includeItemsWithoutMovement && storeId > 0)
            {
                FillCatalogUnitsForStore(storeId);
                // When the engine is disabled, only the FIFO and weighted-average policies compute
                // a cost on this path. For other policies the cost column keeps whatever
                // FillCatalogUnitsForStore's query put there, or the DBNull of a newly added
                // column.
                if (!TryApplyCostingEngine(Dt_ItemsByStore, storeIdForFill))
                {
                    if (AppCostSettings.CurrentPolicy == AppCostPolicy.FifoPerStore)
                        ApplyCostForStore(Dt_ItemsByStore, storeId);
                    else if (AppCostSettings.CurrentPolicy == AppCostPolicy.WeightedAverageGlobal)
                        ApplyCostForPage(Dt_ItemsByStore);
                }
                // Returning here skips the per-policy dictionaries below, which only apply to the
                // second path.
                return;
            }

            string sqlstr = UiStrings.LHV();
            Dt_ItemsByStore = new DataTable();
            // p_inc is 1 or 0 from the flag. On this path the flag can be true only when no
            // positive store was given.
            xClsDb.GetData(sqlstr, new[]
            {
                new MySqlParameter("p_inc", includeItemsWithoutMovement ? 1 : 0)
            }, Dt_ItemsByStore);

            // Ensure ProdPrice column exists
            if (!Dt_ItemsByStore.Columns.Contains(UiStrings.IF()))
                Dt_ItemsByStore.Columns.Add(UiStrings.IF(), typeof(decimal));

            // Prepare cost dictionaries according to selected policy
            Dictionary<StoreItemKey, decimal> lastByStore = null;
            Dictionary<int, decimal> lastGlobal = null;
            var policy = AppCostSettings.CurrentPolicy;
            switch (policy)
            {
                case AppCostPolicy.LastPurchasePerStore:
                    lastByStore = GetLastPurchaseByStore();
                    break;
                case AppCostPolicy.LastPurchaseGlobal:
                    lastGlobal = GetLastPurchaseGlobal();
                    break;
                // This policy loads per-store averages from GetWeightedAverageByStore and looks
                // them up by each row's store.
                case AppCostPolicy.WeightedAverageGlobal:
                    lastByStore = GetWeightedAverageByStore();
                    break;
            }

            foreach (DataRow row in Dt_ItemsByStore.Rows)
            {
                int unitId = GetIntSafe(row, UiStrings.UnitIdField());
                int rowStoreId = GetIntSafe(row, "StoreID");
                decimal cost = Decimal.Zero;

                // The policy is read again inside the loop rather than taken from the local
                // variable above.
                switch (AppCostSettings.CurrentPolicy)
                {
                    // No FIFO cost is computed in this loop. The check at 1204 skips the write, so
                    // the column keeps its query value until the FIFO branch after the engine
                    // call.
                    case AppCostPolicy.FifoPerStore:
                        // FIFO cost per store would need transaction layers; set to zero here
                        cost = Decimal.Zero;
                        break;
                    case AppCostPolicy.LastPurchasePerStore:
                        if (lastByStore != null && lastByStore.TryGetValue(new StoreItemKey(rowStoreId, unitId), out var storeCost))
                            cost = storeCost;
                        break;
                    case AppCostPolicy.LastPurchaseGlobal:
                        if (lastGlobal != null && lastGlobal.TryGetValue(unitId, out var globalCost))
                            cost = globalCost;
                        break;
                    case AppCostPolicy.WeightedAverageGlobal:
                        if (lastByStore != null && lastByStore.TryGetValue(new StoreItemKey(rowStoreId, unitId), out var avgCost))
                            cost = avgCost;
                        break;
                    case AppCostPolicy.PurPriceFallback:
                    default:
                        cost = GetDecimalSafe(row, UiStrings.aXZ());
                        break;
                }
                if (AppCostSettings.CurrentPolicy != AppCostPolicy.FifoPerStore)
                {
                    // Every policy except FIFO falls back to the aXZ column when its own cost is
                    // missing or not positive.
                    if (cost <= Decimal.Zero)
                        cost = GetDecimalSafe(row, UiStrings.aXZ());
                    row[UiStrings.IF()] = cost;
                }
            }

            if (!TryApplyCostingEngine(Dt_ItemsByStore, storeIdForFill))
            {
                // FIFO with a positive store computes real layers through ApplyCostForStore. FIFO
                // without a store copies the aXZ column into every row instead.
                if (AppCostSettings.CurrentPolicy == AppCostPolicy.FifoPerStore && storeIdForFill.HasValue && storeIdForFill.Value > 0)
                    ApplyCostForStore(Dt_ItemsByStore, storeIdForFill.Value);
                else if (AppCostSettings.CurrentPolicy == AppCostPolicy.FifoPerStore)
                {
                    foreach (DataRow row in Dt_ItemsByStore.Rows)
                        row[UiStrings.IF()] = GetDecimalSafe(row, UiStrings.aXZ());
                }
            }
        }

        /// <summary>
        /// The current cost policy is sent to the query as its integer value, and the store id as
        /// p_store. A missing cost column is added so later cost code can write to it.
        /// </summary>
        private void FillCatalogUnitsForStore(int storeId)
        {
            int policy = (int)AppCostSettings.CurrentPolicy;
            string sql = UiStrings.LHW() + MelroliaStockMovements.OnHandExpr(UiStrings.ht(), UiStrings.QuantityField()) + UiStrings.LHw();
            Dt_ItemsByStore = new DataTable();
            xClsDb.GetData(sql, new[]
            {
                new MySqlParameter("p_store", storeId),
                new MySqlParameter("p_policy", policy),
            }, Dt_ItemsByStore);

            if (!Dt_ItemsByStore.Columns.Contains(UiStrings.IF()))
                Dt_ItemsByStore.Columns.Add(UiStrings.IF(), typeof(decimal));
        }

        /// <summary>
        /// Keyed by (store, unit). If the query returned several rows for one pair, the last one
        /// read wins, so the query's ordering decides which cost is kept.
        /// </summary>
        private Dictionary<StoreItemKey, decimal> GetLastPurchaseByStore()
        {
            DataTable dt = new DataTable();
            xClsDb.GetData(UiStrings.LHx(), null, dt);
            var dict = new Dictionary<StoreItemKey, decimal>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
            {
                int storeId = GetIntSafe(r, "StoreID");
                int unitId  = GetIntSafe(r, "ItemUnitID");
                decimal cost = GetDecimalSafe(r, "UnitCost");
                dict[new StoreItemKey(storeId, unitId)] = cost;
            }
            return dict;
        }

        /// <summary>
        /// Unlike the per-store version, the first row of each unit group is kept, so again the
        /// query's row order decides which cost wins.
        /// </summary>
        private Dictionary<int, decimal> GetLastPurchaseGlobal()
        {
            DataTable dt = new DataTable();
            xClsDb.GetData(UiStrings.LHY(), null, dt);
            return dt.AsEnumerable()
                      .GroupBy(r => GetIntSafe(r, "ItemUnitID"))
                      .ToDictionary(g => g.Key, g => GetDecimalSafe(g.First(), "UnitCost"));
        }

        /// <summary>
        /// The average is computed inside the query and read as is. A null AvgCost becomes 0.
        /// </summary>
        private Dictionary<StoreItemKey, decimal> GetWeightedAverageByStore()
        {
            // Weighted average per store: sum(Qty*Price)/sum(Qty)
            DataTable dt = new DataTable();
            xClsDb.GetData(UiStrings.LHy(), null, dt);
            var dict = new Dictionary<StoreItemKey, decimal>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
            {
                dict[new StoreItemKey(GetIntSafe(r, "StoreID"), GetIntSafe(r, "ItemUnitID"))] =
                    GetDecimalSafe(r, "AvgCost");
            }
            return dict;
        }

        /// <summary>
        /// With no transaction, or a transaction whose Connection is null, the statement goes
        /// through xClsDb.RunSql. Otherwise it runs on the transaction's own connection, so it sees
        /// and joins that transaction's uncommitted work.
        /// </summary>
        private void ExecuteNonQueryTransactionSafe(string sql, MySqlParameter[] par, MySqlTransaction tran)
        {
            if (tran == null || tran.Connection == null)
            {
                xClsDb.RunSql(sql, par);
                return;
            }
            using (var cmd = new MySqlCommand(sql, tran.Connection, tran))
            {
                if (par != null) cmd.Parameters.AddRange(par);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same routing as ExecuteNonQueryTransactionSafe, but it returns the first column of the
        /// first row.
        /// </summary>
        private object ExecuteScalarTransactionSafeObject(string sql, MySqlParameter[] par, MySqlTransaction tran)
        {
            if (tran == null || tran.Connection == null)
                return xClsDb.ExecuteScalar(sql, par);
            using (var cmd = new MySqlCommand(sql, tran.Connection, tran))
            {
                if (par != null) cmd.Parameters.AddRange(par);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns false without querying for blank names or a non-positive id. Table and column
        /// names cannot be bound as parameters, so they go through
        /// DatabaseAccess.EnsureSafeSqlIdentifier before being spliced into the statement. Only the
        /// id is bound.
        /// </summary>
        private bool ExistsRowInTransaction(string table, string column, int id, MySqlTransaction transaction)
        {
            if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(column) || id <= 0)
                return false;

            string safeTable = DatabaseAccess.EnsureSafeSqlIdentifier(table, UiStrings.LHZ());
            string safeColumn = DatabaseAccess.EnsureSafeSqlIdentifier(column, UiStrings.LHz());
            object scalar = ExecuteScalarTransactionSafeObject(
                UiStrings.CZB() + safeTable + UiStrings.cCs() + safeColumn + UiStrings.kXD(),
                new[] { new MySqlParameter(UiStrings.ByE(), MySqlDbType.Int32) { Value = id } },
                transaction);
            return Convert.ToInt32(scalar ?? 0) > 0;
        }

        /// <summary>
        /// Checks run in a fixed order: the name, a positive category that exists, then at least
        /// one unit row whose unit id exists, then, if asked, the store rows. Rule failures are
        /// marked user-facing. A null Dt_Units or Dt_Stores throws a plain
        /// InvalidOperationException instead.
        /// </summary>
        public void ValidateAtomicityPreconditions(MySqlTransaction transaction, bool requireStoreRows = false)
        {
            if (string.IsNullOrWhiteSpace(ItemName?.Trim() ?? string.Empty))
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.fJQ()));

            if (CategoryID <= 0)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.LhA()));

            if (!ExistsRowInTransaction("item_category", "ItemCatID", CategoryID, transaction))
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("الفئة المحددة (" + CategoryID + ") غير موجودة في قاعدة البيانات."));

            if (Dt_Units == null)
                throw new InvalidOperationException("جدول بيانات الوحدات غير مهيأ (Dt_Units = null).");

            // Reading values from a deleted DataRow throws. Deleted rows are therefore filtered
            // out before any row is read.
            var enabledUnits = Dt_Units.Rows.Cast<DataRow>()
                .Where(row => row.RowState != DataRowState.Deleted)
                .ToList();
            if (enabledUnits.Count == 0)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("لم تحدد أي وحدة قياس (يجب وحدة واحدة على الأقل)."));

            foreach (DataRow unitRow in enabledUnits)
            {
                int unitId = GetIntSafe(unitRow, "UnitId");
                if (unitId <= 0)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("أحد الصفوف لا يحتوي UnitID صالحًا."));

                if (!ExistsRowInTransaction("item_unit_name", "UnitID", unitId, transaction))
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("معرّف الوحدة (" + unitId + ") غير موجود في جدول item_unit_name."));
            }

            if (requireStoreRows)
            {
                if (Dt_Stores == null)
                    throw new InvalidOperationException("جدول بيانات المخازن غير مهيأ (Dt_Stores = null).");

                var enabledStores = Dt_Stores.Rows.Cast<DataRow>()
                    .Where(row => row.RowState != DataRowState.Deleted)
                    .ToList();
                if (enabledStores.Count == 0)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("لم تحدد أي مخازن للصنف (يجب مخزن واحد على الأقل)."));

                // The store checks need item-unit ids. That is why the separate method below can
                // also run alone after AddUnit has set them.
                ValidateResolvedStoreRowsInTransaction(transaction);
            }
        }

        /// <summary>
        /// Store rows — call after unit Ids are known.
        /// </summary>
        public void ValidateResolvedStoreRowsInTransaction(MySqlTransaction transaction)
        {
            // A null store table is treated as nothing to check, unlike
            // ValidateAtomicityPreconditions, which throws for it.
            if (Dt_Stores == null)
                return;
            foreach (DataRow row in Dt_Stores.Rows.Cast<DataRow>()
                         .Where(r => r.RowState != DataRowState.Deleted))
            {
                int storeId = GetIntSafe(row, "StoreID");
                // The UnitId column is checked against item_unit_level.ItemUnitID. By this point
                // it must hold the saved item-unit id, not the measure unit id.
                int itemUnitIdPre = GetIntSafe(row, "UnitId");
                decimal minLvl = GetDecimalSafe(row, UiStrings.QuantityAltField());

                if (storeId <= 0)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("أحد سطور المستودعات لا يحتوي StoreID صالحًا."));
                if (!ExistsRowInTransaction(UiStrings.boc(), "StoreID", storeId, transaction))
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("StoreID (" + storeId + ") غير موجود في جدول store_data."));
                if (itemUnitIdPre <= 0)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("ItemUnitID غير صالح."));
                if (!ExistsRowInTransaction("item_unit_level", UiStrings.UnitIdField(), itemUnitIdPre, transaction))
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("ItemUnitID (" + itemUnitIdPre + ") غير موجود في item_unit_level."));
                // Zero is allowed, and only a negative minimum is refused. The value is read from
                // the column named by UiStrings.QuantityAltField().
                if (minLvl < Decimal.Zero)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("الحد الأدنى للمخزون لا يمكن أن يكون سالبًا."));
            }
        }

       public void Insert()
        {
            // Without a transaction, each statement in Insert goes through xClsDb on its own.
            Insert(null);
        }

        public void Insert(MySqlTransaction transaction)
        {
            // Preserve compatibility with older databases that do not contain items.ShowInPos.
            bool hasShowInPos = MelroliaSchemaContract.HasItemShowInPosColumn(xClsDb);
            string sqlstr = hasShowInPos
                ? @"
INSERT INTO items
   (ItemCode, ItemName, ItemNameLatin, UseLatinNameAsDefault, CategoryID, ItemType, IsActive, ShowInPos, VatExempt, VatRatePercent)
 VALUES
   (@itmCoId,@itmMAName,@itmMANameLatin,@UseLatinNameAsDefault,@CategId,@ITmTp,@isActive,@ShowInPos,@VatExempt,@VatRatePercent);
 SELECT LAST_INSERT_ID();"
                : @"
INSERT INTO items
   (ItemCode, ItemName, ItemNameLatin, UseLatinNameAsDefault, CategoryID, ItemType, IsActive, VatExempt, VatRatePercent)
 VALUES
   (@itmCoId,@itmMAName,@itmMANameLatin,@UseLatinNameAsDefault,@CategId,@ITmTp,@isActive,@VatExempt,@VatRatePercent);
 SELECT LAST_INSERT_ID();";

            // A blank code is stored as NULL, not as an empty string. Any other code is trimmed.
            string codeParam = string.IsNullOrWhiteSpace(this.ItemCode) ? (string)null : this.ItemCode.Trim();
            var itemPar = new List<MySqlParameter>
            {
                new MySqlParameter("@itmCoId", MySqlDbType.VarChar) { Value = (object)codeParam ?? DBNull.Value },
                new MySqlParameter("@itmMAName", MySqlDbType.VarChar) { Value = (this.ItemName ?? string.Empty).Trim() },
                new MySqlParameter("@itmMANameLatin", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(this.ItemNameLatin) ? (object)DBNull.Value : this.ItemNameLatin.Trim() },
                new MySqlParameter("@UseLatinNameAsDefault", MySqlDbType.Byte) { Value = this.UseLatinNameAsDefault ? 1 : 0 },
                new MySqlParameter("@CategId", MySqlDbType.Int32) { Value = this.CategoryID },
                new MySqlParameter("@ITmTp", MySqlDbType.Int32) { Value = this.ItemType },
                new MySqlParameter("@isActive", MySqlDbType.Bit) { Value = this.IsActive },
            };
            // The ShowInPos parameter exists only when the statement names the column, so the
            // placeholders and parameters always match.
            if (hasShowInPos)
                itemPar.Add(new MySqlParameter("@ShowInPos", MySqlDbType.Byte) { Value = this.ShowInPos ? 1 : 0 });
            itemPar.Add(new MySqlParameter("@VatExempt", MySqlDbType.Byte) { Value = this.VatExempt ? 1 : 0 });
            itemPar.Add(new MySqlParameter("@VatRatePercent", MySqlDbType.Decimal) { Value = this.VatRatePercent.HasValue ? (object)this.VatRatePercent.Value : (object)DBNull.Value });
            // LAST_INSERT_ID runs in the same command, so it returns this row's id. AddUnit and
            // AddTransaction use the ItemID set here, so Insert has to run before them.
            this.ItemID = Convert.ToInt32(ExecuteScalarTransactionSafeObject(
                sqlstr,
                itemPar.ToArray(),
                transaction));
            // Marked dirty as soon as the statement runs. When a transaction is passed in, that is
            // before the caller commits.
            MelroliaCacheInvalidationService.MarkItemsDirty("Item.Insert");

        }

        /// <summary>
        /// Gives ItemUnitRef a fresh code without adding a unit row. Only AddTransaction reads it
        /// afterwards.
        /// </summary>
        public void NewItemUnitRef()
        {
            this.ItemUnitRef = xClsMain.GetRefCode();
        }

        /// <summary>
        /// Gives DBNull when the row, its table or the column is missing, or when the value is
        /// null. Otherwise it gives 1 or 0. UpdateUnit uses it so an absent flag is sent as NULL,
        /// not as off.
        /// </summary>
        private static object ToNullableBitValue(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName))
                return DBNull.Value;

            var value = row[columnName];
            if (value == null || value == DBNull.Value)
                return DBNull.Value;

            return Convert.ToBoolean(value) ? 1 : 0;
        }

        /// <summary>
        /// Gives 0 wherever ToNullableBitValue would give DBNull. AddUnit uses it, so a new unit
        /// without a flag column is stored with that flag off. The row must not be null.
        /// </summary>
        private static int ToBitValue(DataRow row, string columnName)
        {
            if (!row.Table.Columns.Contains(columnName))
                return 0;

            var value = row[columnName];
            if (value == null || value == DBNull.Value)
                return 0;

            return Convert.ToBoolean(value) ? 1 : 0;
        }


        /// <summary>
        /// A positive value lets AddTransaction post into that opening batch, but only if a
        /// transaction is running and the database supports batches.
        /// </summary>
        public long OpeningBatchRef { get; set; }

        public int AddUnit(DataRow row)
        {
            return AddUnit(row, null);
        }

        public int AddUnit(DataRow row, MySqlTransaction transaction)
        {
            // Each unit gets its own reference code, and the property is overwritten. An
            // AddTransaction call that follows uses the code of whichever unit was added last.
            ItemUnitRef = xClsMain.GetRefCode();
            string sql = UiStrings.Lhn();
            // Most values are read with the row indexer, so every one of those columns must exist.
            // Only the epk column and the bit flags are optional, with the flags becoming 0
            // through ToBitValue.
            MySqlParameter[] par = new MySqlParameter[] {
                new MySqlParameter(UiStrings.CvC(), this.ItemID),
                new MySqlParameter(UiStrings.LhO(), this.ItemUnitRef),
                new MySqlParameter(UiStrings.Lho(), row[UiStrings.boR()]),
                new MySqlParameter(UiStrings.fpL(), row[UiStrings.MZ()] ?? ""),
                new MySqlParameter(UiStrings.LhP(), row[UiStrings.ayb()] ?? ""),
                new MySqlParameter(UiStrings.Lhp(), row[UiStrings.fIA()] ?? ""),
                new MySqlParameter(UiStrings.LhQ(), row[UiStrings.BYo()]),
                new MySqlParameter(UiStrings.Lhq(), row[UiStrings.aXz()]),
                new MySqlParameter(UiStrings.LhR(), row[UiStrings.axA()]),
                new MySqlParameter(UiStrings.Lhr(), row[UiStrings.axa()]),
                new MySqlParameter(UiStrings.LhS(), row[UiStrings.axB()]),
                new MySqlParameter(UiStrings.Lhs(), row[UiStrings.aXZ()]),
                new MySqlParameter(UiStrings.kWz(), row[UiStrings.ByJ()]),
                new MySqlParameter(UiStrings.LhT(), MySqlDbType.Bit) { Value = ToBitValue(row, UiStrings.Clv()) },
                new MySqlParameter(UiStrings.Lht(), MySqlDbType.Bit) { Value = ToBitValue(row, UiStrings.flG()) },
                new MySqlParameter(UiStrings.LhU(), MySqlDbType.Bit) { Value = ToBitValue(row, UiStrings.flg()) },
                new MySqlParameter(UiStrings.eQu(), row.Table.Columns.Contains(UiStrings.epk()) && row[UiStrings.epk()] != DBNull.Value ? row[UiStrings.epk()] : (object)0),
                new MySqlParameter(UiStrings.Lhu(), MySqlDbType.Bit) { Value = ToBitValue(row, UiStrings.flE()) },
                new MySqlParameter(UiStrings.LhV(), MySqlDbType.Bit) { Value = ToBitValue(row, UiStrings.fle()) },
                new MySqlParameter(UiStrings.BZf(), row[UiStrings.HA()] ?? "")
            };
            int newId = Convert.ToInt32(ExecuteScalarTransactionSafeObject(sql, par, transaction));
            // The new id is written back into the caller's row. AddTransaction and
            // ValidateResolvedStoreRowsInTransaction need it to resolve store rows to this unit.
            row["ItemUnitID"] = newId;
            // Unit rows carry the serial flags, so the serial service's cache is invalidated after
            // every insert.
            MelroliaSerialService.InvalidateCache();

            return newId;
        }


        #region ------------------> AddTrans

        public void AddTransaction(DataRow row)
        {
            // Posts with no transaction and no explicit date, so the entry date comes from
            // ResolveOpeningEntryDate.
            AddTransaction(row, null, null);
        }

        public void AddTransaction(DataRow row, MySqlTransaction transaction, DateTime? effectiveDate = null)
        {
            int storeID = RalveDor.Classes.Classes_General.ClsStatic.ValInt(row["StoreID"], 0);
            decimal qTY = RalveDor.Classes.Classes_General.ClsStatic.ValDec(row["txQTY"], 0m);
            int unitID = RalveDor.Classes.Classes_General.ClsStatic.ValInt(row["UnitId"], 0);
            int itemUnitID = RalveDor.Classes.Classes_General.ClsStatic.ValInt(row["ItemUnitID"], 0);

            // When the store row has only a measure UnitId, the item-unit id is found through
            // Dt_Units. It throws if the unit is not in Dt_Units or its row has no ItemUnitID yet,
            // which means AddUnit must run for that unit first.
            if (itemUnitID == 0 && unitID != 0)
            {
                var rowMatch = Dt_Units.AsEnumerable()
                    .FirstOrDefault(r => RalveDor.Classes.Classes_General.ClsStatic.ValInt(r["UnitId"], 0) == unitID);
                if (rowMatch != null)
                {
                    itemUnitID = RalveDor.Classes.Classes_General.ClsStatic.ValInt(rowMatch["ItemUnitID"], 0);
                    if (itemUnitID == 0)
                        throw new InvalidOperationException("الصف المطابق لـ UnitId موجود، لكنه لا يحتوي ItemUnitID.");
                }
                else
                {
                    throw new InvalidOperationException("تعذر استنتاج ItemUnitID لأن UnitId غير موجود في Dt_Units.");
                }
            }

            // The purchase cost and remarks come from the matching Dt_Units row. Without a match
            // they become 0 and an empty string, and the movement is still posted.
            var selectedRow = Dt_Units.AsEnumerable().FirstOrDefault(r => RalveDor.Classes.Classes_General.ClsStatic.ValInt(r["ItemUnitID"], 0) == itemUnitID);
            decimal purchaseCost = selectedRow != null ? RalveDor.Classes.Classes_General.ClsStatic.ValDec(selectedRow["PurPrice"], 0m) : 0m;
            string remarks = selectedRow != null ? RalveDor.Classes.Classes_General.ClsStatic.ValStr(selectedRow["Hints"], "") : "";
            // The factor and the rate are fixed at 1 for every movement posted here.
            int boM_Mkassar_qty = 1;
            int tRate = 1;

            long refCode = this.ItemUnitRef;
            int refItemId = this.ItemID;
            int userId = AppSettings2.Default.CurrentUserID;
            // A cost centre id that is not positive is sent as NULL.
            object costCenterObj = AppSettings2.Default.CurrentCostCenterID > 0 ? AppSettings2.Default.CurrentCostCenterID : (object)DBNull.Value;

            // The ambient transaction is used to decide about batches and dates. The insert itself
            // is given the explicit transaction argument.
            var effectiveTransaction = transaction ?? xClsDb.CurrentAmbientTransaction;

            // تُسجَّل الحركة ضمن دفعة الرصيد الافتتاحي فقط عندما تدعم قاعدة البيانات الدفعات
            // وتكون هناك ترانزاكشن جارية.
            bool useOpeningBatch = OpeningBatchRef > 0
                && effectiveTransaction != null
                && ItemOpeningStockPostingService.SupportsOpeningBatches(effectiveTransaction);

            // An explicit date wins. Otherwise ResolveOpeningEntryDate picks the item's opening
            // entry date or a new opening date.
            DateTime entryDate = effectiveDate
                ?? ResolveOpeningEntryDate(effectiveTransaction, useOpeningBatch);

            // The batch fragments are added only when the batch is used, and the batch parameter
            // below follows the same condition, so the placeholders and parameters line up.
            string sqlstr1 = UiStrings.Lhw() + (useOpeningBatch ? UiStrings.LhX() : "") + UiStrings.Lhx()
                             + (useOpeningBatch ? UiStrings.LhY() : "") + UiStrings.EU();
            var par = new List<MySqlParameter> {
                new MySqlParameter(UiStrings.ByB(), itemUnitID),
                new MySqlParameter(UiStrings.BzO(), storeID),
                new MySqlParameter(UiStrings.CLW(), qTY),
                new MySqlParameter(UiStrings.bZt(), purchaseCost),
                new MySqlParameter(UiStrings.CLw(), boM_Mkassar_qty),
                new MySqlParameter(UiStrings.CLX(), tRate),
                new MySqlParameter(UiStrings.BCp(), refCode),
                new MySqlParameter(UiStrings.BCQ(), refItemId),
                new MySqlParameter(UiStrings.BZf(), remarks),
                new MySqlParameter(UiStrings.aDT(), userId),
                new MySqlParameter(UiStrings.BCz(), costCenterObj),
            };
            if (useOpeningBatch)
                par.Add(new MySqlParameter(UiStrings.Lhy(), MySqlDbType.Int64) { Value = OpeningBatchRef });
            par.Add(new MySqlParameter(UiStrings.CLx(), MySqlDbType.DateTime) { Value = entryDate });
            ExecuteNonQueryTransactionSafe(sqlstr1, par.ToArray(), transaction);

            // Add new receipt into costing engine
            if (qTY > decimal.Zero && ItemCostingEngine.IsEnabled())
            {
                var costTran = transaction ?? xClsDb.CurrentAmbientTransaction;
                // With costing on, adding a layer requires a running SQL transaction. Without one
                // this throws after the movement row has already been written.
                if (costTran == null)
                    throw new InvalidOperationException("AddTransaction: costing is enabled but no SQL transaction is in flight.");

                ItemCostingEngine.AddLayerForInflow(
                    costTran,
                    itemUnitID,
                    storeID,
                    qTY,
                    purchaseCost,
                    decimal.Zero,
                    entryDate,
                    UiStrings.BDA(),
                    ItemID,
                    null,
                    null);
            }
        }

        /// <summary>
        /// The item's existing opening entry date is used only outside batch posting, when a
        /// transaction exists and ItemID is set. In every other case the date comes from
        /// ItemOpeningStockPostingService.ResolveNewOpeningDate.
        /// </summary>
        private DateTime ResolveOpeningEntryDate(MySqlTransaction effectiveTransaction, bool openingBatch)
        {
            // رصيد افتتاحي خارج الدفعات: تاريخ سند القيد الافتتاحي للصنف إن وُجد.
            if (!openingBatch && effectiveTransaction != null && ItemID > 0)
            {
                var fromEntry = ItemOpeningStockPostingService.ReadItemOpeningEntryDate(effectiveTransaction, ItemID);
                if (fromEntry.HasValue)
                    return fromEntry.Value;
            }

            return ItemOpeningStockPostingService.ResolveNewOpeningDate(effectiveTransaction);
        }

        public void UpsertStoreLevel(DataRow row)
        {
            UpsertStoreLevel(row, null);
        }

        /// <summary>
        /// Level columns that are missing become 0. The value bound for ItemUnitID is the row's
        /// UnitId, so that column must hold the saved item-unit id by now.
        /// </summary>
        public void UpsertStoreLevel(DataRow row, MySqlTransaction transaction)
        {
            int unitId = RalveDor.Classes.Classes_General.ClsStatic.ValInt(row["UnitId"], 0);
            int storeId = RalveDor.Classes.Classes_General.ClsStatic.ValInt(row["StoreID"], 0);
            decimal minLvl = row.Table.Columns.Contains("MinLevel") ? RalveDor.Classes.Classes_General.ClsStatic.ValDec(row["MinLevel"], 0m) : 0m;
            decimal maxLvl = row.Table.Columns.Contains("MaxLevel") ? RalveDor.Classes.Classes_General.ClsStatic.ValDec(row["MaxLevel"], 0m) : 0m;
            decimal reOrd = row.Table.Columns.Contains("ReOrderLevel") ? RalveDor.Classes.Classes_General.ClsStatic.ValDec(row["ReOrderLevel"], 0m) : 0m;

            string sql = @"INSERT INTO item_unit_stores_levels (
    ItemUnitID, StoreID, MinLevel, MaxLevel, ReOrderLevel
) VALUES (
    @IC_UnitID,@IC_SNID,@IC_qty,@eMaxQ,@eReOr
)";
            MySqlParameter[] par = new MySqlParameter[] {
                new MySqlParameter("@IC_UnitID", unitId),
                new MySqlParameter("@IC_SNID",    storeId),
                new MySqlParameter("@IC_qty",    minLvl),
                new MySqlParameter("@eMaxQ",     maxLvl),
                new MySqlParameter("@eReOr",     reOrd)
            };
            ExecuteNonQueryTransactionSafe(sql, par, transaction);
        }

        public void DeleteLevel(int itemUnitId, int storeId)
        {
            DeleteLevel(itemUnitId, storeId, null);
        }

        public void DeleteLevel(int itemUnitId, int storeId, MySqlTransaction transaction)
        {
            // Removes only the level row for that unit and store. Movements are handled by
            // DeleteTransaction.
            string sql = @"DELETE FROM item_unit_stores_levels WHERE ItemUnitID=@IC_UnitID AND StoreID=@IC_SNID";
            MySqlParameter[] par = new MySqlParameter[] {
                new MySqlParameter("@IC_UnitID", itemUnitId),
                new MySqlParameter("@IC_SNID",    storeId)
            };
            ExecuteNonQueryTransactionSafe(sql, par, transaction);
        }
        #endregion

        #region------------------------> Update

        public void Update()
        {
            Update(null);
        }

        /// <summary>
        /// The type-change guard runs before any write, so a refused change leaves the row
        /// untouched.
        /// </summary>
        public void Update(MySqlTransaction transaction)
        {
            EnsureProductionTypeTransitionAllowed(transaction);

            // Preserve compatibility with older databases that do not contain items.ShowInPos.
            bool hasShowInPos = MelroliaSchemaContract.HasItemShowInPosColumn(xClsDb);
            string sqlstr = hasShowInPos
                ? @"UPDATE items 
SET ItemCode=@itmCoId, ItemName=@itmMAName, ItemNameLatin=@itmMANameLatin, UseLatinNameAsDefault=@UseLatinNameAsDefault,
    CategoryID=@CategId, ItemType=@ITmTp, IsActive=@isActive, ShowInPos=@ShowInPos,
    VatExempt=@VatExempt, VatRatePercent=@VatRatePercent
WHERE ItemID=@ItemID"
                : @"UPDATE items 
SET ItemCode=@itmCoId, ItemName=@itmMAName, ItemNameLatin=@itmMANameLatin, UseLatinNameAsDefault=@UseLatinNameAsDefault,
    CategoryID=@CategId, ItemType=@ITmTp, IsActive=@isActive,
    VatExempt=@VatExempt, VatRatePercent=@VatRatePercent
WHERE ItemID=@ItemID";

            // A blank code becomes NULL, and the names are trimmed, with the same rules as Insert
            // so the two paths store identical values.
            string codeParam = string.IsNullOrWhiteSpace(this.ItemCode) ? (string)null : this.ItemCode.Trim();
            var par = new List<MySqlParameter>
            {
                new MySqlParameter("@itmCoId",   MySqlDbType.VarChar) { Value = (object)codeParam ?? DBNull.Value },
                new MySqlParameter("@itmMAName", (this.ItemName ?? string.Empty).Trim()),
                new MySqlParameter("@itmMANameLatin", string.IsNullOrWhiteSpace(this.ItemNameLatin) ? (object)DBNull.Value : this.ItemNameLatin.Trim()),
                new MySqlParameter("@UseLatinNameAsDefault", this.UseLatinNameAsDefault ? 1 : 0),
                new MySqlParameter("@CategId",   this.CategoryID),
                new MySqlParameter("@ITmTp",     this.ItemType),
                new MySqlParameter("@isActive",  this.IsActive),
                new MySqlParameter("@ItemID",    this.ItemID)
            };
            if (hasShowInPos)
                par.Add(new MySqlParameter("@ShowInPos", MySqlDbType.Byte) { Value = this.ShowInPos ? 1 : 0 });
            par.Add(new MySqlParameter("@VatExempt", MySqlDbType.Byte) { Value = this.VatExempt ? 1 : 0 });
            par.Add(new MySqlParameter("@VatRatePercent", MySqlDbType.Decimal) { Value = this.VatRatePercent.HasValue ? (object)this.VatRatePercent.Value : (object)DBNull.Value });

            ExecuteNonQueryTransactionSafe(sqlstr, par.ToArray(), transaction);
            // Callers that cache item lists see this mark and reload.
            MelroliaCacheInvalidationService.MarkItemsDirty("Item.Update");
        }

        /// <summary>
        /// Allows the change when the item is new, when its stored row or type is missing, when the
        /// type is the same, or when both types are in the same inventory family. Otherwise it
        /// throws if non-reversal movements reference the item.
        /// </summary>
        private void EnsureProductionTypeTransitionAllowed(MySqlTransaction transaction)
        {
            if (ItemID <= 0)
                return;

            // The extra fragment from UiStrings.bAa() is added only when a transaction is passed.
            var typeObj = ExecuteScalarTransactionSafeObject(
                UiStrings.LID() + (transaction != null ? UiStrings.bAa() : string.Empty) + UiStrings.axF(),
                new[] { new MySqlParameter("@ItemID", ItemID) },
                transaction);
            if (typeObj == null || typeObj == DBNull.Value)
                return;

            int existingType = Convert.ToInt32(typeObj);
            if (existingType == ItemType)
                return;
            if (IsInventoryFamilyItemType(existingType) == IsInventoryFamilyItemType(ItemType))
                return;

            // Collects the distinct InvDocInvIn values of non-reversal rows, joined with '|'. It
            // returns '' when there are none.
            object idsObj = ExecuteScalarTransactionSafeObject(
                "SELECT COALESCE(GROUP_CONCAT(DISTINCT InvDocInvIn SEPARATOR '|'),'') FROM item_transactions_details WHERE ItemID=@ItemID AND COALESCE(IsReversal,0)=0",
                new[] { new MySqlParameter("@ItemID", ItemID) },
                transaction);

            // An empty result gives one empty part, which fails to parse and leaves both ids at 0.
            // "15|22" gives 15 and 22, and any values after the second are ignored.
            var parts = Convert.ToString(idsObj ?? "").Split('|');
            long invoiceId = 0, expenseId = 0;
            long.TryParse(parts[0], out invoiceId);
            if (parts.Length >= 2)
                long.TryParse(parts[1], out expenseId);

            if (invoiceId == 0 && expenseId == 0)
                return;

            var refs = new System.Collections.Generic.List<string>();
            if (invoiceId > 0) refs.Add("حركات مخزنية (" + invoiceId + ")");
            if (expenseId > 0) refs.Add("فواتير (" + expenseId + ")");

            // The refusal is a plain InvalidOperationException, not marked user-facing. It names
            // both types through GetItemTypeArabicName.
            throw new InvalidOperationException(
                "لا يمكن تغيير نوع الصنف من " + GetItemTypeArabicName(existingType) + " إلى " +
                GetItemTypeArabicName(ItemType) + " لأن له حركات مسجلة " + string.Join("، ", refs) +
                ". احذف الحركات أولاً أو أنشئ صنفاً جديداً.");
        }

        /// <summary>
        /// Service is the only one of the six codes outside this family. Recipe is in it, although
        /// IsStockTrackedItemType leaves recipe out.
        /// </summary>
        public static bool IsInventoryFamilyItemType(int itemType)
        {
            return itemType == ITEM_TYPE_STOCK
                || itemType == ITEM_TYPE_RECIPE
                || itemType == ITEM_TYPE_RAW_MATERIAL
                || itemType == ITEM_TYPE_EXPIRY_STOCK
                || itemType == ITEM_TYPE_WEIGHTED_STOCK;
        }
        #endregion
        #region دوال تراكيب الأصناف
        /// <summary>
        /// Cleared at the start of every DeleteCompletely call. It is set only when the delete ends
        /// as Refused, to the refusal message.
        /// </summary>
        public string LastDeleteRefusal { get; private set; }

        /// <summary>
        /// UsedInInvoices is returned, never thrown, even when propagateFailure is true. Refused
        /// and DbError come from the catch blocks.
        /// </summary>
        public enum DeleteItemResult
        {
            Success,
            UsedInInvoices,
            DbError,
            Refused
        }

        public DeleteItemResult DeleteCompletely(int itemId)
        {
            // Defaults to reporting failures through the result value instead of throwing.
            return DeleteCompletely(itemId, propagateFailure: false);
        }

        /// <summary>
        /// When <paramref name="propagateFailure"/> is true, business refusals and SQL failures surface as
        /// <see cref="InvalidOperationException"/> / <see cref="MySqlException"/> (UI can show the explicit MessageBox).
        /// Default keeps <c>Refused</c> / <c>DbError</c> for automation and bulk paths.
        /// </summary>
        public DeleteItemResult DeleteCompletely(int itemId, bool propagateFailure)
        {
            // MelroliaDeletionGuard.Ensure runs before the try block, so anything it throws is not
            // turned into a result value.
            MelroliaDeletionGuard.Ensure("Item.DeleteCompletely", "item row + transactions/units/barcodes/links; sibling UX shows messages");
            LastDeleteRefusal = null;
            try
            {
                // A non-positive id returns DbError without querying.
                if (itemId <= 0) return DeleteItemResult.DbError;
                var par = new[] { new MySqlParameter("@ItemID", itemId) };

                // 1) منع الحذف إذا كان الصنف مستعمل بأي فاتورة
                var invCount = Convert.ToInt32(xClsDb.ExecuteScalar(
                    "SELECT COUNT(*) FROM item_transactions_details WHERE ItemID=@ItemID", par));
                if (invCount > 0) return DeleteItemResult.UsedInInvoices;

                // 1.1) منع الحذف إذا كان الصنف مرتبطاً بسجلات تشغيلية
                // نستخدم SELECT COUNT(1) بدلاً من INFORMATION_SCHEMA لأن الأخير يفشل
                // في بيئات MySQL مقيدة بالصلاحيات.
                var operationalReferences = new (string Table, string Column, string ArabicName)[]
                {
                    (UiStrings.bkj(), UiStrings.LIh(), UiStrings.LII()),
                    (UiStrings.cdb(), UiStrings.LIi(), UiStrings.LIJ()),
                    (UiStrings.cdV(), UiStrings.LIj(), UiStrings.Om()),
                    (UiStrings.cfm(), UiStrings.LIK(), UiStrings.jwS()),
                    (UiStrings.CLM(), UiStrings.LIk(), UiStrings.LIL()),
                    (UiStrings.cFM(), UiStrings.LIj(), UiStrings.LIl()),
                    (UiStrings.ceU(), UiStrings.LIK(), UiStrings.LIM()),
                    (UiStrings.ceT(), UiStrings.LIm(), UiStrings.LIN()),
                    (UiStrings.cfK(), UiStrings.LIn(), UiStrings.LIO()),
                    (UiStrings.cfM(), UiStrings.LIj(), UiStrings.LIo()),
                    (UiStrings.cfe(), UiStrings.LIj(), UiStrings.LIP()),
                    (UiStrings.cGa(), UiStrings.LIj(), UiStrings.LIp()),
                    (UiStrings.cFe(), UiStrings.LIj(), UiStrings.ftT()),
                    (UiStrings.cFc(), UiStrings.LIj(), UiStrings.LIQ()),
                    (UiStrings.cDr(), UiStrings.LIq(), UiStrings.LIR()),
                    (UiStrings.edB(), UiStrings.LIr(), UiStrings.LIS()),
                };
                foreach (var tuple in operationalReferences)
                {
                    // The first table that has a reference throws a user-facing error. The catch
                    // below turns it into Refused, or rethrows it.
                    var count = Convert.ToInt32(xClsDb.ExecuteScalar(
                        "SELECT COUNT(1) FROM `" + tuple.Table + "` WHERE `" + tuple.Column + "`=@ItemID", par) ?? 0);
                    if (count > 0)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                            "لا يمكن الحذف النهائي: الصنف مرتبط بجدول " + tuple.ArabicName + "."));
                }

                // 2) حذف يدوي متسلسل في ترانزاكشن واحدة
                xClsDb.InTransaction((conn, tran) =>
                {
                    // With costing on, the item's cost effects are reversed first. If layers still
                    // remain, the throw aborts the transaction before any row is deleted.
                    if (ItemCostingEngine.IsEnabled())
                    {
                        ItemCostingEngine.ReverseDocEffects(
                            tran, UiStrings.BDA(), itemId, null, null);

                        var layerCount = Convert.ToInt32(xClsDb.ExecuteScalar(
                            MessageTexts.ayx(), par) ?? 0);
                        if (layerCount > 0)
                            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                                "لا يمكن حذف الصنف نهائياً: لا تزال هناك طبقات تكلفة مرتبطة به."));
                    }

                    // Rebalance every opening batch the removed artifacts belonged to.
                    ItemOpeningStockPostingService.NoteAffectedOpeningBatchesForItem(tran, itemId);
                    // ResolveItemUnitIdsInTransaction reads item_unit_level, so this must run
                    // before those rows are deleted further down.
                    foreach (var iuId in ResolveItemUnitIdsInTransaction(tran, itemId))
                        QuickRowStageRegistry.ReverseIdentityArtifacts(tran, itemId, iuId);
                    // 2.1 البيانات التابعة
                    xClsDb.RunSql("DELETE FROM item_unit_barcodes WHERE ItemID=@ItemID", par);
                    ItemOpeningStockPostingService.SyncOpeningEntryForItem(tran, itemId, null, null);
                    xClsDb.RunSql("DELETE FROM item_unit_level WHERE ItemID=@ItemID", par);
                    xClsDb.RunSql("DELETE FROM items WHERE ItemID=@ItemID", par);
                });

                // Reached only after InTransaction returns, so a failed delete does not mark the
                // cache.
                MelroliaCacheInvalidationService.MarkItemsDirty("Item.DeleteCompletely");
                return DeleteItemResult.Success;
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                LastDeleteRefusal = ex.Message;
                if (propagateFailure)
                    throw;
                return DeleteItemResult.Refused;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    UiStrings.LIu(),
                    null,
                    UiStrings.aaf(),
                    UiStrings.LIV(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);

                if (propagateFailure || MelroliaErrorHandling.IsUserFacingValidation(ex))
                    throw;

                return DeleteItemResult.DbError;
            }
        }
        public void DeleteUnit(int itemUnitId)
        {
            DeleteUnit(itemUnitId, null);
        }

        /// <summary>
        /// Any reference from CountUnitReferences blocks the delete. The refusal text lists the
        /// counts and the first movement date.
        /// </summary>
        public void DeleteUnit(int itemUnitId, MySqlTransaction transaction)
        {
            // منع حذف وحدة الصنف إذا كانت مستخدمة في أي حركة مخزنية أو فاتورة.
            var counts = CountUnitReferences(itemUnitId, transaction);
            if (counts.Total > 0)
            {
                throw new InvalidOperationException(
                    "لا يمكن حذف الوحدة لأنها مستخدمة في: " + counts.Describe() + ".");
            }

            string sqlstr = @"DELETE FROM item_unit_level WHERE ItemUnitID=@itemUnitId";
            MySqlParameter[] par = new MySqlParameter[] { new MySqlParameter("@itemUnitId", itemUnitId) };
            ExecuteNonQueryTransactionSafe(sqlstr, par, transaction);
        }

        /// <summary>
        /// Counts references of a unit across inventory movement log, invoice lines and
        /// stock-transfer lines. Returns row counts so UIs can decide between an outright
        /// delete and a soft retire.
        /// </summary>
        public sealed class UnitReferenceCounts
        {
            public long Movements;
            public long InvoiceLines;
            public long TransferLines;
            /// <summary>
            /// The sum of the three counts. DeleteUnit and EnsureUnitConversionChangeAllowed treat
            /// any non-zero total as in use.
            /// </summary>
            public long Total => Movements + InvoiceLines + TransferLines;

            /// <summary>
            /// Lists only the non-zero counts, then adds the first movement date if one is known.
            /// With only Movements 3 and no date, the result is the joined prefix followed by just
            /// the movements part.
            /// </summary>
            public string Describe()
            {
                var parts = new System.Collections.Generic.List<string>();
                if (Movements > 0) parts.Add("حركات مخزنية (" + Movements + ")");
                if (InvoiceLines > 0) parts.Add("فواتير (" + InvoiceLines + ")");
                if (TransferLines > 0) parts.Add(MessageTexts.ayV() + TransferLines + ")");
                if (parts.Count == 0)
                {
                    return "لا توجد عمليات مرتبطة بها";
                }
                var details = "عمليات مرتبطة: " + string.Join("، ", parts);
                if (!string.IsNullOrEmpty(FirstMovementDate))
                    details += " – أول حركة: " + FirstMovementDate;
                return details;
            }

            // first-op metadata (cheap from the same query)
            public string FirstMovementDate = string.Empty;
        }

        /// <summary>
        /// Reads "count|0|0|date" in one query. The count adds movement rows to production_outputs
        /// rows for the unit. The second and third fields are literal zeros in the query, and the
        /// date is formatted yyyy-MM-dd or left empty.
        /// </summary>
        public UnitReferenceCounts CountUnitReferences(int itemUnitId, MySqlTransaction transaction)
        {
            var counts = new UnitReferenceCounts();
            // Single round-trip: movements + first movement date.
            var summarySql = @"SELECT CONCAT(
    CAST((SELECT COUNT(*) FROM item_transactions_details WHERE ItemUnitID=@ItemUnitID) +
    (SELECT COUNT(*) FROM production_outputs WHERE OutputItemUnitID=@ItemUnitID) AS CHAR), '|0|0|',
    IFNULL(DATE_FORMAT((SELECT MIN(DateT) FROM item_transactions_details WHERE ItemUnitID=@ItemUnitID),'%Y-%m-%d'),'')) AS Summary";
            // A null scalar becomes "0|". That splits into two parts, so the length check skips
            // parsing and every count stays 0.
            var row = Convert.ToString(ExecuteScalarTransactionSafeObject(
                summarySql,
                new[] { new MySqlParameter("@ItemUnitID", itemUnitId) },
                transaction) ?? "0|");
            // "5|0|0|" splits into four parts, with the last one empty, so Movements is 5 and
            // FirstMovementDate is "".
            var parts = row.Split('|');
            if (parts.Length >= 3)
            {
                long.TryParse(parts[0], out counts.Movements);
                long.TryParse(parts[1], out counts.InvoiceLines);
                long.TryParse(parts[2], out counts.TransferLines);
                if (parts.Length >= 4) counts.FirstMovementDate = (parts[3] ?? string.Empty).Trim();
            }
            return counts;
        }

        // Refuses a change of unit or conversion factor on a unit that already has movements.
        private void EnsureUnitConversionChangeAllowed(DataRow row, MySqlTransaction transaction)
        {
            // The row's UnitIdField column is the item-unit id being edited. A new row without one
            // cannot have history and is allowed through.
            int itemUnitId = RalveDor.Classes.Classes_General.ClsStatic.ValInt(row[UiStrings.UnitIdField()], 0);
            if (itemUnitId <= 0) return;

            int newUnitId = RalveDor.Classes.Classes_General.ClsStatic.ValInt(row[UiStrings.boR()], 0);
            decimal newFactor = RalveDor.Classes.Classes_General.ClsStatic.ValDec(row[UiStrings.BYo()], 0m);

            // The query returns the stored "unit|factor". The fragment from UiStrings.bAa() is
            // added only when a transaction is passed.
            string sql = UiStrings.LIY() + (transaction != null ? UiStrings.bAa() : string.Empty) + UiStrings.axF();
            string current = Convert.ToString(ExecuteScalarTransactionSafeObject(
                sql,
                new[] { new MySqlParameter(UiStrings.ByB(), itemUnitId) },
                transaction) ?? string.Empty);
            // No stored row, or an answer that does not have exactly two parts, means there is
            // nothing to compare, so the change is allowed.
            if (string.IsNullOrEmpty(current)) return;

            string[] parts = current.Split('|');
            if (parts.Length != 2) return;

            int.TryParse(parts[0], out int oldUnitId);
            // The factor is parsed with the invariant culture so a '.' decimal separator reads the
            // same on any locale.
            decimal.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out decimal oldFactor);

            // A unit counts as changed only when both ids are positive and differ.
            bool unitChanged = newUnitId > 0 && oldUnitId > 0 && newUnitId != oldUnitId;
            // A new factor of zero or less counts as unchanged. Differences of 1e-7 or less are
            // ignored, so 1 to 12 is a change but 1 to 1.00000005 is not.
            bool factorChanged = newFactor > decimal.Zero && Math.Abs(newFactor - oldFactor) > 0.0000001m;
            if (!unitChanged && !factorChanged) return;

            // When the unit changes from a factor of 1 and the factor stays put, MeasureCalculator
            // may classify the swap as a metre correction. The third part of the answer, compared
            // with UiStrings.BBt(), chooses length or weight.
            if (unitChanged && oldFactor == decimal.One && !factorChanged)
            {
                string[] measure = Convert.ToString(ExecuteScalarTransactionSafeObject(
                    UiStrings.LIy(),
                    new[]
                    {
                        new MySqlParameter(UiStrings.LIZ(), oldUnitId),
                        new MySqlParameter(UiStrings.LIz(), newUnitId),
                        new MySqlParameter(UiStrings.ByB(), itemUnitId)
                    },
                    transaction) ?? string.Empty).Split('|');
                if (measure.Length == 3
                    && MeasureCalculator.IsAmbiguousMetreCorrection(
                        measure[0],
                        measure[1],
                        measure[2] == UiStrings.BBt() ? MeasureKind.Length : MeasureKind.Weight))
                {
                    // An accepted correction returns before the reference check, so it is allowed
                    // even on units with movements.
                    return;
                }
            }

            // Any other unit swap from a factor of 1 is refused outright when the owner-item query
            // returns exactly 1, whether or not the unit has movements.
            if (unitChanged && oldFactor == decimal.One)
            {
                int ownerItemId = ResolveItemIdForUnit(itemUnitId, transaction);
                if (Convert.ToInt32(ExecuteScalarTransactionSafeObject(
                        UiStrings.LiA(),
                        new[] { new MySqlParameter(UiStrings.Bzx(), ownerItemId) },
                        transaction)) == 1)
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.Lia()));
                }
            }

            // Every other change is refused only once the unit has references. Units without
            // history can be changed freely.
            var counts = CountUnitReferences(itemUnitId, transaction);
            if (counts.Total == 0) return;

            string changeText = unitChanged && factorChanged ? UiStrings.Lib() : unitChanged ? UiStrings.fjW() : UiStrings.LiB();
            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                UiStrings.LiC() + changeText + UiStrings.Lic() + counts.Describe() + UiStrings.LiD()));
        }

        /// <summary>
        /// Returns 0 for a non-positive id or when no owner is found.
        /// </summary>
        private int ResolveItemIdForUnit(int itemUnitId, MySqlTransaction transaction)
        {
            if (itemUnitId <= 0)
                return 0;

            object scalar = ExecuteScalarTransactionSafeObject(
                UiStrings.cYr(),
                new[] { new MySqlParameter(UiStrings.ID(), MySqlDbType.Int32) { Value = itemUnitId } },
                transaction);
            if (scalar != null && scalar != DBNull.Value)
                return Convert.ToInt32(scalar);
            return 0;
        }

        /// <summary>
        /// Reads only through the given transaction's connection and returns an empty list without
        /// one. The reader is closed before returning, which matters because a MySQL connection
        /// allows only one open reader while the caller issues more commands.
        /// </summary>
        private static List<int> ResolveItemUnitIdsInTransaction(MySqlTransaction transaction, int itemId)
        {
            var ids = new List<int>();
            if (transaction == null || itemId <= 0)
                return ids;

            using (var cmd = new MySqlCommand(UiStrings.Lid(), transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySqlParameter(UiStrings.Bzx(), MySqlDbType.Int32) { Value = itemId });
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                        ids.Add(Convert.ToInt32(rd[0]));
                }
            }
            return ids;
        }

        /// <summary>
        /// Returns the earlier of the unit-and-store date from the query and the item's opening
        /// entry date, then checks that the date's fiscal year is open. It returns null for invalid
        /// ids or when neither date exists.
        /// </summary>
        public DateTime? ResolveOpeningReplacementDate(int itemUnitId, int storeId, MySqlTransaction transaction = null)
        {
            if (itemUnitId <= 0 || storeId <= 0)
                return null;

            var effectiveTransaction = transaction ?? xClsDb.CurrentAmbientTransaction;
            var par = new[]
            {
                new MySqlParameter(UiStrings.ByB(), itemUnitId),
                new MySqlParameter(UiStrings.BzO(), storeId)
            };
            object scalar = ExecuteScalarTransactionSafeObject(UiStrings.LiE(), par, effectiveTransaction);
            DateTime? replacementDate = scalar != null && scalar != DBNull.Value
                ? Convert.ToDateTime(scalar)
                : (DateTime?)null;

            if (effectiveTransaction != null && ItemID > 0)
            {
                var entryDate = ItemOpeningStockPostingService.ReadItemOpeningEntryDate(effectiveTransaction, ItemID);
                // The opening entry date replaces the query's date only when it is earlier, or
                // when the query found none.
                if (entryDate.HasValue && (!replacementDate.HasValue || entryDate.Value < replacementDate.Value))
                    replacementDate = entryDate;
            }

            if (!replacementDate.HasValue)
                return null;

            // A closed year shows up as OperationCanceledException and is turned into a
            // user-facing message that keeps the original as its inner exception. Other exceptions
            // pass through unchanged.
            try
            {
                new FiscalYear().EnsureOpenYearForDate(replacementDate.Value.Date);
            }
            catch (OperationCanceledException ex)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.Lie() + replacementDate.Value.ToString(UiStrings.hy()) + UiStrings.LiF() + ex.Message + UiStrings.eP()
                    + Environment.NewLine + UiStrings.Lif() + Environment.NewLine + UiStrings.LiG(),
                    ex));
            }

            return replacementDate;
        }

        public void DeleteTransactionByType(int itemUnitId, int storeId)
        {
            DeleteTransactionByType(itemUnitId, storeId, null);
        }

        /// <summary>
        /// Cost layers are reversed first, and that step throws when costing is on but no
        /// transaction exists. Batch notes and artifact reversal run only inside a transaction, and
        /// the movement rows are deleted last.
        /// </summary>
        public void DeleteTransactionByType(int itemUnitId, int storeId, MySqlTransaction transaction)
        {
            ReverseOpeningCostLayers(itemUnitId, storeId, transaction);

            var effectiveTransaction = transaction ?? xClsDb.CurrentAmbientTransaction;
            if (effectiveTransaction != null)
            {
                ItemOpeningStockPostingService.NoteAffectedOpeningBatches(effectiveTransaction, itemUnitId, storeId);
                QuickRowStageRegistry.ReverseOpeningArtifacts(
                    effectiveTransaction,
                    ResolveItemIdForUnit(itemUnitId, effectiveTransaction),
                    itemUnitId,
                    storeId);
            }

            string sql = UiStrings.Lig();
            var par = new[]
            {
                new MySqlParameter(UiStrings.ByB(), itemUnitId),
                new MySqlParameter(UiStrings.BzO(), storeId)
            };
            ExecuteNonQueryTransactionSafe(sql, par, transaction);
        }

        public void DeleteTransaction(int itemUnitId, int storeId)
        {
            DeleteTransaction(itemUnitId, storeId, null);
        }

        /// <summary>
        /// The movement check runs before anything is reversed, so a refused store row leaves every
        /// table unchanged.
        /// </summary>
        public void DeleteTransaction(int itemUnitId, int storeId, MySqlTransaction transaction)
        {
            EnsureStoreRowDeletable(itemUnitId, storeId, transaction);
            DeleteTransactionByType(itemUnitId, storeId, transaction);
        }

        /// <summary>
        /// Allows the delete when the ids are not positive, when the summary is empty, or when the
        /// leading count is not a positive number. Otherwise it throws a plain
        /// InvalidOperationException naming the store, the count and the movement types.
        /// </summary>
        public void EnsureStoreRowDeletable(int itemUnitId, int storeId, MySqlTransaction transaction)
        {
            if (itemUnitId <= 0 || storeId <= 0)
                return;

            var par = new[]
            {
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId }
            };
            string summary = Convert.ToString(ExecuteScalarTransactionSafeObject(UiStrings.LiH(), par, transaction) ?? string.Empty);
            if (string.IsNullOrWhiteSpace(summary))
                return;

            // The summary has the form "count|types". For example, "4|1,3" gives a count of 4 and
            // the type names for 1 and 3 from InvCodes.GetOpTypeName. Type ids that do not parse
            // are skipped.
            string[] parts = summary.Split('|');
            if (!int.TryParse(parts[0], out int movementCount) || movementCount <= 0)
                return;

            string opTypesText = parts.Length > 1 ? parts[1] : string.Empty;
            var opTypeNames = new List<string>();
            foreach (string opType in opTypesText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(opType.Trim(), out int opTypeId))
                    opTypeNames.Add(InvCodes.GetOpTypeName(opTypeId));
            }

            string storeName = GetStoreDisplayName(storeId, transaction);
            string opTypesSuffix = opTypeNames.Count > 0
                ? UiStrings.Er() + string.Join(UiStrings.Lh(), opTypeNames) + UiStrings.EU()
                : string.Empty;
            throw new InvalidOperationException(
                UiStrings.Lih() + storeName + UiStrings.LiI() + movementCount + UiStrings.Lii() + opTypesSuffix + UiStrings.El()
                + Environment.NewLine + UiStrings.LiJ());
        }

        /// <summary>
        /// Falls back to a fixed prefix plus the id when the name is empty or the lookup throws a
        /// MySqlException or InvalidOperationException. The refusal message is therefore still
        /// built if this lookup fails.
        /// </summary>
        private string GetStoreDisplayName(int storeId, MySqlTransaction transaction)
        {
            try
            {
                string name = Convert.ToString(ExecuteScalarTransactionSafeObject(
                    UiStrings.Lij(),
                    new[] { new MySqlParameter(UiStrings.ByE(), MySqlDbType.Int32) { Value = storeId } },
                    transaction) ?? string.Empty).Trim();
                return string.IsNullOrEmpty(name) ? UiStrings.BzQ() + storeId : name;
            }
            catch (MySqlException)
            {
                return UiStrings.BzQ() + storeId;
            }
            catch (InvalidOperationException)
            {
                return UiStrings.BzQ() + storeId;
            }
        }

        /// <summary>
        /// Scopes the reversal to this ItemID, unit and store, using the same doc type
        /// AddTransaction posts under. ItemID has to be set on the instance first.
        /// </summary>
        private void ReverseOpeningCostLayers(int itemUnitId, int storeId, MySqlTransaction transaction)
        {
            if (!ItemCostingEngine.IsEnabled())
                return;

            var costTran = transaction ?? xClsDb.CurrentAmbientTransaction;
            if (costTran == null)
                throw new InvalidOperationException(UiStrings.LiK());

            ItemCostingEngine.ReverseDocEffects(costTran, UiStrings.BDA(), ItemID, itemUnitId, storeId);
        }

        /// <summary>
        /// Returns null when no row matches, so callers can tell "not found" from an id.
        /// </summary>
        public int? FindExistingItemIdByName(string itemName)
        {
            string sql = UiStrings.Lik();
            var par = new[] { new MySqlParameter(UiStrings.LhK(), itemName) };
            object scalar = xClsDb.ExecuteScalar(sql, par);
            if (scalar == null || scalar == DBNull.Value)
                return null;
            return Convert.ToInt32(scalar);
        }

        /// <summary>
        /// Checks the current ItemName property, so it must be set first.
        /// </summary>
        public bool IsDuplicateForInsert()
        {
            string sql = UiStrings.LiL();
            var par = new[] { new MySqlParameter(UiStrings.LhK(), ItemName) };
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, par)) > 0;
        }

        /// <summary>
        /// Only forwards to IsAnyBarcodeDuplicate.
        /// </summary>
        public bool IsDuplicateForInsert(string barcode)
        {
            return IsAnyBarcodeDuplicate(barcode);
        }

        public (decimal Price, DateTime? Date, string Reference)? GetLastPurchaseInfo(int itemUnitId)
        {
            // The purchase invoice kinds are spliced in through MelroliaInvoiceKinds.In, and the
            // unit id is bound.
            string sql = UiStrings.Lil() + MelroliaInvoiceKinds.In(UiStrings.BDJ(), MelroliaInvoiceKinds.PurchaseKinds) + UiStrings.LiM();
            var par = new[] { new MySqlParameter(UiStrings.ByB(), itemUnitId) };
            var dt = new DataTable();
            xClsDb.GetData(sql, par, dt);
            // Only the first row is used. No row, or a price of zero or less, gives null rather
            // than a zero-priced result.
            if (dt.Rows.Count == 0)
                return null;

            DataRow row = dt.Rows[0];
            decimal price = row[UiStrings.PriceField()] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(row[UiStrings.PriceField()]);
            DateTime? date = row[UiStrings.mr()] != DBNull.Value ? Convert.ToDateTime(row[UiStrings.mr()]) : (DateTime?)null;
            string reference = row[UiStrings.mi()] == DBNull.Value ? null : row[UiStrings.mi()].ToString();
            if (price <= decimal.Zero)
                return null;

            return (price, date, reference);
        }

        public void GetItemData()
        {
            // A non-positive ItemID returns without querying. A missing row leaves every property
            // as it was.
            if (ItemID <= 0)
                return;

            string sql = UiStrings.Lim();
            var par = new[] { new MySqlParameter(UiStrings.CvC(), ItemID) };
            var dt = new DataTable();
            xClsDb.GetData(sql, par, dt);
            if (dt.Rows.Count > 0)
            {
                DataRow row = dt.Rows[0];
                ItemCode = row[UiStrings.My()].ToString();
                ItemName = row[UiStrings.ItemCodeField()].ToString();
                ItemNameLatin = row.Table.Columns.Contains(UiStrings.cVG()) && row[UiStrings.cVG()] != DBNull.Value
                    ? row[UiStrings.cVG()].ToString()
                    : string.Empty;
                UseLatinNameAsDefault = row.Table.Columns.Contains(UiStrings.LiN()) && row[UiStrings.LiN()] != DBNull.Value
                    && Convert.ToBoolean(row[UiStrings.LiN()]);
                CategoryID = Convert.ToInt32(row[UiStrings.Bze()]);
                ItemType = Convert.ToInt32(row[UiStrings.aYc()]);
                IsActive = Convert.ToBoolean(row[UiStrings.tR()]);
                // When the column is missing or null, ShowInPos defaults to true for every type
                // except raw material.
                ShowInPos = row.Table.Columns.Contains(UiStrings.HnT()) && row[UiStrings.HnT()] != DBNull.Value
                    ? Convert.ToInt32(row[UiStrings.HnT()]) != 0
                    : ItemType != ITEM_TYPE_RAW_MATERIAL;
                // Only a stored 1 counts as exempt. A null or missing column reads as not exempt.
                VatExempt = row.Table.Columns.Contains(UiStrings.HqL()) && row[UiStrings.HqL()] != DBNull.Value
                    && Convert.ToInt32(row[UiStrings.HqL()]) == 1;
                VatRatePercent = !row.Table.Columns.Contains(UiStrings.Hql()) || row[UiStrings.Hql()] == DBNull.Value
                    ? (decimal?)null
                    : Convert.ToDecimal(row[UiStrings.Hql()]);
            }
        }

        public void Data_Get_ItemUnits()
        {
            string sql = UiStrings.Lin();
            var par = new[] { new MySqlParameter(UiStrings.CvC(), ItemID) };
            // Replaces Dt_Units with the saved unit rows of ItemID, so ItemID must be set first.
            Dt_Units = new DataTable();
            xClsDb.GetData(sql, par, Dt_Units);
        }

        public void Data_Get_ItemStores()
        {
            string sql = UiStrings.LiO();
            var par = new[] { new MySqlParameter(UiStrings.CvC(), ItemID) };
            // Replaces Dt_Stores with the saved store rows of ItemID.
            Dt_Stores = new DataTable();
            xClsDb.GetData(sql, par, Dt_Stores);
        }

        public DataTable GetAllItems()
        {
            string sql = UiStrings.Lio();
            var dt = new DataTable();
            xClsDb.GetData(sql, null, dt);
            return dt;
        }

        public bool IsUsedInInvoices()
        {
            string sql = UiStrings.LiP();
            var par = new[] { new MySqlParameter(UiStrings.CvC(), ItemID) };
            // True when the query's count for ItemID is positive. A null scalar converts to 0.
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, par)) > 0;
        }

        public void UpdateUnit(DataRow row)
        {
            UpdateUnit(row, null);
        }

        /// <summary>
        /// Returns null when the row has no ItemUnitID column or the stored value is NULL.
        /// UpdateUnit hands this result to AuditUnitConversionChange as the old value.
        /// </summary>
        private string GetUnitBarcodeInTransaction(DataRow row, MySqlTransaction transaction)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains("ItemUnitID"))
                return null;

            object scalar = ExecuteScalarTransactionSafeObject(
                "SELECT Barcode FROM item_unit_level WHERE ItemUnitID=@ItemUnitID",
                new MySqlParameter[] { new MySqlParameter("@ItemUnitID", row["ItemUnitID"]) },
                transaction);

            return scalar == null || scalar == DBNull.Value ? null : Convert.ToString(scalar);
        }

        /// <summary>
        /// Rewrites each '|' part that parses as a number in a fixed invariant form, and leaves
        /// other parts as they are. "2.50|1.000|abc" becomes "2.5|1|abc", so the old and new
        /// strings compare equal when only the formatting differs.
        /// </summary>
        private static string NormalizeConversionAuditValue(string value)
        {
            var parts = (value ?? string.Empty)
                .Split(new[] { '|' })
                .Select(part =>
                {
                    decimal numeric;
                    return decimal.TryParse(part, NumberStyles.Any, CultureInfo.InvariantCulture, out numeric)
                        ? numeric.ToString("0.########", CultureInfo.InvariantCulture)
                        : part;
                });
            return string.Join("|", parts);
        }

        private void AuditUnitConversionChange(DataRow row, string oldConversion, MySqlTransaction transaction)
        {
            // A null old value, or a row lacking any of the six columns, skips the audit without
            // an error.
            if (oldConversion == null || row == null || row.Table == null)
                return;

            foreach (string column in new[] { "ItemUnitID", "BoM_Mkassar_Qty", "LessLevel", "TopLevel", "ReOrder", "MinSale" })
            {
                if (!row.Table.Columns.Contains(column))
                    return;
            }

            try
            {
                // The order of the new value is factor, then the lower, upper, reorder and
                // minimum-sale columns. Both sides are normalized before they are compared.
                string newConversion = NormalizeConversionAuditValue(string.Join("|", new[]
                {
                    Convert.ToString(row["BoM_Mkassar_Qty"], CultureInfo.InvariantCulture),
                    Convert.ToString(row["LessLevel"], CultureInfo.InvariantCulture),
                    Convert.ToString(row["TopLevel"], CultureInfo.InvariantCulture),
                    Convert.ToString(row["ReOrder"], CultureInfo.InvariantCulture),
                    Convert.ToString(row["MinSale"], CultureInfo.InvariantCulture)
                }));
                oldConversion = NormalizeConversionAuditValue(oldConversion);

                // When nothing differs after normalization, no record is written.
                if (string.Equals(newConversion, oldConversion, StringComparison.Ordinal))
                    return;

                // Written at Risk level on the given transaction, or on the ambient one when none
                // is given, so the record commits or rolls back with the update.
                new SystemRecord().Insert(
                    "sys_code_operation",
                    "زو تحديث معامل وحدة الصنف–"
                    + row["ItemUnitID"]
                    + "–من "
                    + oldConversion
                    + " إلى "
                    + newConversion,
                    SystemRecord.RecordLevel.Risk,
                    "ItemUnitConversionChanged",
                    "۽عدي وٽ۾ اآ۾ۯژ الٽ۹يژ",
                    Convert.ToString(row["ItemUnitID"]),
                    null, null, null, null, transaction ?? xClsDb.CurrentAmbientTransaction);
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                throw AccountModels.ExceptionWrapper.Wrap(
                    ex,
                    UiStrings.LiS(),
                    UiStrings.aaf(),
                    UiStrings.Lis() + row["ItemUnitID"] + UiStrings.LiT(),
                    UiStrings.aZE(),
                    MelroliaErrorCategory.Inventory,
                    UiStrings.cHU(),
                    Convert.ToString(row["ItemUnitID"]));
            }
        }

        public void UpdateUnit(DataRow row, MySqlTransaction transaction)
        {
            // The conversion guard runs first, so a refused unit or factor change stops the update
            // before any flag check or write.
            EnsureUnitConversionChangeAllowed(row, transaction);

            if (row.Table.Columns.Contains(UiStrings.UnitIdField()) && row[UiStrings.UnitIdField()] != DBNull.Value)
            {
                int itemUnitId = Convert.ToInt32(row[UiStrings.UnitIdField()]);
                object serialFlag = ToNullableBitValue(row, UiStrings.Clv());
                object batchFlag = ToNullableBitValue(row, UiStrings.fle());
                object batchAltFlag = ToNullableBitValue(row, UiStrings.flE());
                // A flag counts as turned off only when it is explicitly 0. DBNull means the
                // column was not supplied and leaves tracking as it is.
                bool serialTurnedOff = serialFlag is int serialValue && serialValue == 0;
                bool batchTurnedOff = (batchFlag is int batchValue && batchValue == 0)
                                      || (batchAltFlag is int batchAltValue && batchAltValue == 0);

                if (serialTurnedOff || batchTurnedOff)
                {
                    var dtFlags = new DataTable();
                    // Inside a transaction the current flags are read on that transaction's
                    // connection, so uncommitted changes to this unit are visible.
                    if (transaction != null)
                    {
                        using (var cmd = new MySqlCommand(UiStrings.Lit(), transaction.Connection, transaction))
                        using (var da = new MySqlDataAdapter(cmd))
                        {
                            cmd.Parameters.AddWithValue(UiStrings.mb(), itemUnitId);
                            da.Fill(dtFlags);
                        }
                    }
                    else
                    {
                        xClsDb.GetData(UiStrings.Lit(), new[] { new MySqlParameter(UiStrings.mb(), itemUnitId) }, dtFlags);
                    }

                    // Only a flag that is currently 1 and being turned off is checked. A non-null
                    // refusal text from MelroliaModeGuardService aborts the update with that text.
                    if (dtFlags.Rows.Count > 0)
                    {
                        if (serialTurnedOff && Convert.ToInt32(dtFlags.Rows[0][UiStrings.fiF()]) == 1)
                        {
                            string modeRefusal = MelroliaModeGuardService.GetUnitSerialTrackingOffRefusal(itemUnitId);
                            if (modeRefusal != null)
                                throw new InvalidOperationException(modeRefusal);
                        }
                        if (batchTurnedOff && Convert.ToInt32(dtFlags.Rows[0][UiStrings.CpQ()]) == 1)
                        {
                            string modeRefusal = MelroliaModeGuardService.GetUnitBatchTrackingOffRefusal(itemUnitId);
                            if (modeRefusal != null)
                                throw new InvalidOperationException(modeRefusal);
                        }
                    }
                }
            }

            // The value is read before the update because afterwards the row would already hold
            // the new data.
            string oldConversion = GetUnitBarcodeInTransaction(row, transaction);
            string sql = UiStrings.LiU();
            // Parameters follow AddUnit's order with the id added at the end. Flags use
            // ToNullableBitValue, so a missing flag column binds DBNull rather than the 0 that
            // AddUnit uses.
            MySqlParameter[] par = new MySqlParameter[] {
                new MySqlParameter(UiStrings.Lho(), row[UiStrings.boR()]),
                new MySqlParameter(UiStrings.fpL(), row[UiStrings.MZ()] ?? ""),
                new MySqlParameter(UiStrings.LhP(), row[UiStrings.ayb()] ?? ""),
                new MySqlParameter(UiStrings.Lhp(), row[UiStrings.fIA()] ?? ""),
                new MySqlParameter(UiStrings.LhQ(), row[UiStrings.BYo()]),
                new MySqlParameter(UiStrings.Lhq(), row[UiStrings.aXz()]),
                new MySqlParameter(UiStrings.LhR(), row[UiStrings.axA()]),
                new MySqlParameter(UiStrings.Lhr(), row[UiStrings.axa()]),
                new MySqlParameter(UiStrings.LhS(), row[UiStrings.axB()]),
                new MySqlParameter(UiStrings.Lhs(), row[UiStrings.aXZ()]),
                new MySqlParameter(UiStrings.kWz(), row[UiStrings.ByJ()]),
                new MySqlParameter(UiStrings.LhT(), MySqlDbType.Bit) { Value = ToNullableBitValue(row, UiStrings.Clv()) },
                new MySqlParameter(UiStrings.Lht(), MySqlDbType.Bit) { Value = ToNullableBitValue(row, UiStrings.flG()) },
                new MySqlParameter(UiStrings.LhU(), MySqlDbType.Bit) { Value = ToNullableBitValue(row, UiStrings.flg()) },
                new MySqlParameter(UiStrings.eQu(), row.Table.Columns.Contains(UiStrings.epk()) && row[UiStrings.epk()] != DBNull.Value ? row[UiStrings.epk()] : (object)0),
                new MySqlParameter(UiStrings.Lhu(), MySqlDbType.Bit) { Value = ToNullableBitValue(row, UiStrings.flE()) },
                new MySqlParameter(UiStrings.LhV(), MySqlDbType.Bit) { Value = ToNullableBitValue(row, UiStrings.fle()) },
                new MySqlParameter(UiStrings.BZf(), row[UiStrings.HA()] ?? ""),
                new MySqlParameter(UiStrings.ByB(), row[UiStrings.UnitIdField()])
            };
            // The write, the audit record and the serial cache invalidation run in that order, so
            // the audit reads the row as saved.
            ExecuteNonQueryTransactionSafe(sql, par, transaction);
            AuditUnitConversionChange(row, oldConversion, transaction);
            MelroliaSerialService.InvalidateCache();
        }

        /// <summary>
        /// Loads every movement once, groups it three ways, then prices every row of the item view
        /// by the current policy. When storeIdForFill is positive it first adds a row for each unit
        /// missing in that store. The engine then overrides with any positive cost, and Dt_AllItems
        /// is replaced only after all of this succeeds.
        /// </summary>
        public void Data_Get_AllItemsFromView(bool includeItemsWithoutMovement = true, int? storeIdForFill = null)
        {
            try
            {
            var dt = new DataTable();
            xClsDb.GetData(UiStrings.LiV(), null, dt);

            var txs = new List<CostTransaction>();
            foreach (DataRow row in dt.Rows)
            {
                var t = new CostTransaction
                {
                    ItemUnitID = GetIntSafe(row, UiStrings.UnitIdField()),
                    StoreID = GetIntSafe(row, UiStrings.hW()),
                    TransType = GetIntSafe(row, UiStrings.IE()),
                    Qty = GetDecimalSafe(row, UiStrings.QuantityField()),
                    Price = GetDecimalSafe(row, UiStrings.PriceAltField()),
                    Date = GetDateSafe(row, UiStrings.cYU()) ?? DateTime.MinValue,
                    TransID = GetIntSafe(row, UiStrings.bAb())
                };
                // Zero-quantity rows are dropped. Negative quantities stay here and are skipped
                // later inside BuildFifoLayers.
                if (t.Qty != decimal.Zero)
                    txs.Add(t);
            }

            // Group once into dictionaries to avoid repeated heavy work per row
            var txByStoreUnit = txs.GroupBy(t => new StoreItemKey(t.StoreID, t.ItemUnitID))
                                   .ToDictionary(g => g.Key,
                                                 g => g.OrderBy(x => x.Date).ThenBy(x => x.TransID).ToArray());
            // Holds receipts only, which is what the last-purchase and receipt-average lookups
            // need.
            var txByUnit = txs.Where(t => t.TransType == 1 && t.Qty > decimal.Zero)   // global only needs receipts
                              .GroupBy(t => t.ItemUnitID)
                              .ToDictionary(g => g.Key,
                                            g => g.OrderBy(x => x.Date).ThenBy(x => x.TransID).ToArray());
            // Holds every movement of a unit across stores. It serves the weighted-average policy
            // for rows that have no store.
            var txByUnitAll = txs.GroupBy(t => t.ItemUnitID)
                                 .ToDictionary(g => g.Key,
                                               g => g.OrderBy(x => x.Date).ThenBy(x => x.TransID).ToList());

            DataTable itemsTable = new DataTable();
            xClsDb.GetData(UiStrings.Liv(), null, itemsTable);
            if (!itemsTable.Columns.Contains(UiStrings.IF()))
                itemsTable.Columns.Add(UiStrings.IF(), typeof(decimal));

            // When a store is in focus, every item unit gets a row for that store: missing rows
            // are cloned from the view row and re-anchored to the chosen store.
            if (storeIdForFill.HasValue && storeIdForFill.Value > 0)
            {
                int fillStoreId = storeIdForFill.Value;
                // A snapshot of the rows is taken because adding rows to itemsTable.Rows while
                // enumerating it would throw.
                var existingRows = itemsTable.Rows.Cast<DataRow>().ToList();
                // The keys are (store, unit) pairs stored as longs, so they match however the
                // view's numeric columns are typed.
                var existingStoreItemKeys = new HashSet<ValueTuple<long, long>>();
                foreach (DataRow existingRow in itemsTable.Rows)
                {
                    object rStore = existingRow[UiStrings.hW()];
                    object rUnit = existingRow[UiStrings.UnitIdField()];
                    if (rStore != DBNull.Value && rUnit != DBNull.Value)
                        existingStoreItemKeys.Add(new ValueTuple<long, long>(Convert.ToInt64(rStore), Convert.ToInt64(rUnit)));
                }

                bool HasStoreItemKey(int storeId, int itemUnitId) =>
                    existingStoreItemKeys.Contains(new ValueTuple<long, long>(storeId, itemUnitId));

                foreach (DataRow viewRow in existingRows)
                {
                    var unit = GetIntSafe(viewRow, UiStrings.UnitIdField());
                    // Only view rows whose unit has no row for the chosen store are cloned, and
                    // each clone takes every column of its source row.
                    if (!HasStoreItemKey(fillStoreId, unit))
                    {
                        // Manufacture the missing store row from the view row.
                        var newRow = itemsTable.NewRow();
                        foreach (DataColumn col in itemsTable.Columns)
                            newRow[col.ColumnName] = viewRow[col.ColumnName];
                        newRow[UiStrings.hW()] = fillStoreId;
                        newRow[UiStrings.Xo()] = DBNull.Value;
                        // A clone starts at cost 0, and the pricing loop below computes its own
                        // cost for the chosen store.
                        newRow[UiStrings.IF()] = 0m;
                        itemsTable.Rows.Add(newRow);

                        // The new pair is registered right away. If a unit has rows in stores 1
                        // and 2 and store 3 is chosen, only one row for store 3 is added.
                        object rItemUnitId = newRow[UiStrings.UnitIdField()];
                        if (rItemUnitId != DBNull.Value)
                            existingStoreItemKeys.Add(new ValueTuple<long, long>((long)fillStoreId, Convert.ToInt64(rItemUnitId)));
                    }
                }
                // Accepting changes marks the clones as unchanged rows, so they look like loaded
                // data to later code that checks row states.
                itemsTable.AcceptChanges();
            }

            foreach (DataRow row in itemsTable.Rows)
            {
                var unit = GetIntSafe(row, UiStrings.UnitIdField());
                var sten = GetIntSafe(row, UiStrings.hW());
                decimal cost = Decimal.Zero;

                switch (AppCostSettings.CurrentPolicy)
                {
                    case AppCostPolicy.FifoPerStore:
                        var key = new StoreItemKey(sten, unit);
                        if (txByStoreUnit.TryGetValue(key, out var layers) && layers.Length > 0)
                            cost = CalculateFIFOCost(layers.ToList());
                        break;
                    case AppCostPolicy.LastPurchasePerStore:
                        cost = GetLastUnitCost(txByStoreUnit, sten, unit);
                        break;
                    case AppCostPolicy.LastPurchaseGlobal:
                        cost = GetLastUnitCost(txByUnit, unit);
                        break;
                    // A row with a store uses only that store's movements. A row without one
                    // averages the unit's movements across every store.
                    case AppCostPolicy.WeightedAverageGlobal:
                        if (sten > 0)
                        {
                            if (txByStoreUnit.TryGetValue(new StoreItemKey(sten, unit), out var storeLayers) && storeLayers.Length > 0)
                                cost = CalculateWeightedAverageCost(storeLayers.ToList());
                        }
                        else if (txByUnitAll.TryGetValue(unit, out var unitLayers) && unitLayers.Count > 0)
                        {
                            cost = CalculateWeightedAverageCost(unitLayers);
                        }
                        break;
                    case AppCostPolicy.PurPriceFallback:
                    default:
                        cost = GetDecimalSafe(row, UiStrings.aXZ());
                        break;
                }

                // When the policy cost is missing or not positive, three fallbacks are tried in
                // order: the last receipt price across stores, the average over all receipts, and
                // finally the aXZ column.
                if (cost <= Decimal.Zero)
                {
                    // Try last-unit cost across stores
                    decimal lastFallback = GetLastUnitCost(txByUnit, unit);
                    if (lastFallback > Decimal.Zero) cost = lastFallback;
                    // Try weighted average across stores
                    if (cost <= Decimal.Zero)
                    {
                        decimal avgFallback = GetWeightedAvgCost(txByUnit, unit);
                        if (avgFallback > Decimal.Zero) cost = avgFallback;
                    }
                    if (cost <= Decimal.Zero)
                    {
                        cost = GetDecimalSafe(row, UiStrings.aXZ());
                    }
                }
                row[UiStrings.IF()] = cost;
            }

                // The engine replaces only positive costs. When it is disabled, the costs from the
                // loop above stay.
                TryApplyCostingEngine(itemsTable, storeIdForFill);
                Dt_AllItems = itemsTable;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Walks backwards to the last receipt with a positive quantity in date and TransID order,
        /// and returns its price. No receipt gives 0.
        /// </summary>
        private decimal GetLastUnitCost(Dictionary<StoreItemKey, CostTransaction[]> grouped, int store, int unit)
        {
            var key = new StoreItemKey(store, unit);
            if (grouped.TryGetValue(key, out var txs) && txs.Length > 0)
                return txs.LastOrDefault(t => t.TransType == 1 && t.Qty > decimal.Zero)?.Price ?? decimal.Zero;
            return decimal.Zero;
        }

        /// <summary>
        /// The array already holds only positive receipts in date order, so its last element is the
        /// latest purchase.
        /// </summary>
        private decimal GetLastUnitCost(Dictionary<int, CostTransaction[]> grouped, int unit)
        {
            if (grouped.TryGetValue(unit, out var receipts) && receipts.Length > 0)
                return receipts.Last().Price;
            return decimal.Zero;
        }

        /// <summary>
        /// Averages receipts only, ignoring issues and without rounding. Receipts of 10 at 2 and 10
        /// at 4 give 60/20 = 3. CalculateWeightedAverageCost instead averages what is left after
        /// FIFO issues and rounds to 7 places.
        /// </summary>
        private decimal GetWeightedAvgCost(Dictionary<int, CostTransaction[]> grouped, int unit)
        {
            if (grouped.TryGetValue(unit, out var receipts) && receipts.Length > 0)
            {
                decimal totalPrice = 0m, totalQty = 0m;
                foreach (var r in receipts)
                {
                    totalPrice += r.Qty * r.Price;
                    totalQty += r.Qty;
                }
                return totalQty > 0 ? totalPrice / totalQty : 0m;
            }
            return decimal.Zero;
        }

        public void Get_AllItems_WithCost()
        {
            // Loads all units with movement, with no store fill, priced as
            // Data_Get_AllItemsFromView does.
            Data_Get_AllItemsFromView(true, null);
        }

        public int GetAllItemsCountFromView(bool includeItemsWithoutMovement = true, int? storeId = null)
        {
            var dt = new DataTable();
            // A null store id is sent as DBNull, and the flag as 1 or 0, matching the parameters
            // GetItemsPageFromView sends.
            var par = new MySqlParameter[]
            {
                new MySqlParameter(UiStrings.bRL(), (object)storeId ?? DBNull.Value),
                new MySqlParameter(UiStrings.LHp(), includeItemsWithoutMovement ? 1 : 0)
            };
            xClsDb.GetData(UiStrings.LHQ(), par, dt);
            if (dt.Rows.Count == 0) return 0;
            return Convert.ToInt32(dt.Rows[0][0]);
        }

        public DataTable GetItemsPageFromView(
            int pageIndex,
            int pageSize,
            bool includeItemsWithoutMovement = true,
            int? storeId = null)
        {
            // A page size below 1 becomes 1, and a negative index becomes 0. Page 3 of size 20
            // skips 60 rows.
            int take = Math.Max(1, pageSize);
            int skip = Math.Max(0, pageIndex) * take;
            var dt = new DataTable();
            var par = new MySqlParameter[]
            {
                new MySqlParameter(UiStrings.bRL(), (object)storeId ?? DBNull.Value),
                new MySqlParameter(UiStrings.LHp(), includeItemsWithoutMovement ? 1 : 0),
                new MySqlParameter(UiStrings.LHo(), take),
                new MySqlParameter(UiStrings.LHP(), skip)
            };

            xClsDb.GetData(UiStrings.LHq(), par, dt);
            if (!dt.Columns.Contains(UiStrings.IF()))
                dt.Columns.Add(UiStrings.IF(), typeof(decimal));

            // Apply cost only for this page so filtering/counting can stay SQL-driven without
            // forcing FIFO cost aggregation over every row in the whole objects.
            ApplyCostForPage(dt);
            return dt;
        }

        /// <summary>
        /// Apply item cost only on the rows that are already present in <paramref name="pageDt"/>.
        /// This avoids expensive "all-items-with-cost" materialization while preserving
        /// per-store/per-cost-policy value display.
        /// </summary>
        public void ApplyCostForPage(DataTable pageDt)
        {
            // An empty page returns without querying.
            if (pageDt == null || pageDt.Rows.Count == 0)
                return;

            // If the engine handled the page, rows it left at zero or DBNull take the aXZ value,
            // or 0 when the page has no such column. The legacy policy code does not run in that
            // case.
            if (TryApplyCostingEngine(pageDt, null))
            {
                foreach (DataRow row in pageDt.Rows)
                {
                    if (row[UiStrings.IF()] == DBNull.Value || GetDecimalSafe(row, UiStrings.IF()) <= decimal.Zero)
                        row[UiStrings.IF()] = pageDt.Columns.Contains(UiStrings.aXZ()) ? GetDecimalSafe(row, UiStrings.aXZ()) : decimal.Zero;
                }
                return;
            }

        // A set, so each unit is bound once however many of its rows are on the page.
        var itemUnitIds = new HashSet<int>();
            foreach (DataRow row in pageDt.Rows)
            {
                int iu = GetIntSafe(row, UiStrings.UnitIdField());
                if (iu > 0)
                    itemUnitIds.Add(iu);
            }
            if (itemUnitIds.Count == 0)
                return;

            var par = new List<MySqlParameter>();
            var inNames = new List<string>();
            int idx = 0;
            foreach (int iu in itemUnitIds)
            {
                string pn = UiStrings.NL() + idx;
                idx++;
                inNames.Add(pn);
                par.Add(new MySqlParameter(pn, iu));
            }

            // Each placeholder name is built from UiStrings.NL() plus its index, the same names
            // bound in the loop above.
            string sql = UiStrings.LHR() + string.Join(UiStrings.ld(), inNames) + UiStrings.LHr();

            var dtTx = new DataTable();
            xClsDb.GetData(sql, par.ToArray(), dtTx);

            // Only movements of units on this page are loaded. The page's cost work therefore
            // scales with the page size, not with the whole catalog.
            var transactions = new List<CostTransaction>();
            foreach (DataRow row in dtTx.Rows)
            {
                var t = new CostTransaction
                {
                    ItemUnitID = GetIntSafe(row, UiStrings.UnitIdField()),
                    StoreID = GetIntSafe(row, UiStrings.hW()),
                    TransType = GetIntSafe(row, UiStrings.IE()),
                    Qty = GetDecimalSafe(row, UiStrings.QuantityField()),
                    Price = GetDecimalSafe(row, UiStrings.PriceAltField()),
                    Date = GetDateSafe(row, UiStrings.cYU()) ?? DateTime.MinValue,
                    TransID = GetIntSafe(row, UiStrings.bAb())
                };
                if (t.Qty != decimal.Zero)
                    transactions.Add(t);
            }

            var txByStoreUnit = transactions
                .GroupBy(t => new StoreItemKey(t.StoreID, t.ItemUnitID))
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(x => x.Date).ThenBy(x => x.TransID).ToArray());

            var txByUnit = transactions
                .Where(t => t.TransType == 1 && t.Qty > decimal.Zero)
                .GroupBy(t => t.ItemUnitID)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(x => x.Date).ThenBy(x => x.TransID).ToArray());

            var txByUnitAll = transactions
                .GroupBy(t => t.ItemUnitID)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(x => x.Date).ThenBy(x => x.TransID).ToList());

            // Uses the same policy switch and the same three fallbacks as
            // Data_Get_AllItemsFromView, applied only to this page's rows.
            foreach (DataRow row in pageDt.Rows)
            {
                int unit = GetIntSafe(row, UiStrings.UnitIdField());
                int sten = GetIntSafe(row, UiStrings.hW());
                decimal cost = Decimal.Zero;

                switch (AppCostSettings.CurrentPolicy)
                {
                    case AppCostPolicy.FifoPerStore:
                        var key = new StoreItemKey(sten, unit);
                        if (txByStoreUnit.TryGetValue(key, out var layers) && layers.Length > 0)
                            cost = CalculateFIFOCost(layers.ToList());
                        break;
                    case AppCostPolicy.LastPurchasePerStore:
                        cost = GetLastUnitCost(txByStoreUnit, sten, unit);
                        break;
                    case AppCostPolicy.LastPurchaseGlobal:
                        cost = GetLastUnitCost(txByUnit, unit);
                        break;
                    case AppCostPolicy.WeightedAverageGlobal:
                        if (sten > 0)
                        {
                            if (txByStoreUnit.TryGetValue(new StoreItemKey(sten, unit), out var storeLayers) && storeLayers.Length > 0)
                                cost = CalculateWeightedAverageCost(storeLayers.ToList());
                        }
                        else if (txByUnitAll.TryGetValue(unit, out var unitLayers) && unitLayers.Count > 0)
                        {
                            cost = CalculateWeightedAverageCost(unitLayers);
                        }
                        break;
                    case AppCostPolicy.PurPriceFallback:
                    default:
                        cost = GetDecimalSafe(row, UiStrings.aXZ());
                        break;
                }

                if (cost <= decimal.Zero)
                {
                    decimal lastFallback = GetLastUnitCost(txByUnit, unit);
                    if (lastFallback > decimal.Zero) cost = lastFallback;
                    if (cost <= decimal.Zero)
                    {
                        decimal avgFallback = GetWeightedAvgCost(txByUnit, unit);
                        if (avgFallback > decimal.Zero) cost = avgFallback;
                    }
                    if (cost <= decimal.Zero)
                        cost = GetDecimalSafe(row, UiStrings.aXZ());
                }

                row[UiStrings.IF()] = cost;
            }
        }

        #region Paging + Count for catalog (no full View load)


        /// <summary>
        /// Count of rows for catalog using search (unit/store status from item_unit_level only).
        /// </summary>
        public int GetAllCatalogCount()
        {
            // Returns 0 when the query gives no row. Otherwise it returns the first column of the
            // first row.
            var dt = new DataTable();
            xClsDb.GetData(UiStrings.LHS(), null, dt);
            if (dt.Rows.Count == 0) return 0;
            return Convert.ToInt32(dt.Rows[0][0]);
        }

        /// <summary>
        /// One page of catalog rows (unit status from item_unit_level only). Paged at SQL level.
        /// Columns: unit/item only; QTY/StoreName are UI-bound (hidden in grid but used in totals/validation).
        /// </summary>
        public DataTable GetCatalogPageForStore(int storeId, int pageIndex, int pageSize)
        {
            int take = Math.Max(1, pageSize);
            int skip = Math.Max(0, pageIndex) * take;

            var dt = new DataTable();
            // Only take and skip are bound. The store is not part of this query and is stamped
            // onto the rows afterwards.
            var pars = new[] { new MySqlParameter(UiStrings.LHo(), take), new MySqlParameter(UiStrings.LHP(), skip) };
            xClsDb.GetData(UiStrings.LHs(), pars, dt);

            // Each of these columns is added only if the query did not return it, so the stamping
            // below can always write.
            if (!dt.Columns.Contains(UiStrings.hW()))   dt.Columns.Add(UiStrings.hW(),   typeof(int));
            if (!dt.Columns.Contains(UiStrings.Xo())) dt.Columns.Add(UiStrings.Xo(), typeof(string));
            if (!dt.Columns.Contains(UiStrings.cUK()))    dt.Columns.Add(UiStrings.cUK(),    typeof(decimal));
            if (!dt.Columns.Contains(UiStrings.IF())) dt.Columns.Add(UiStrings.IF(), typeof(decimal));

            // The store name is looked up once and copied into every row.
            string storeName = GetStoreNameById(storeId);
            foreach (DataRow r in dt.Rows)
            {
                r[UiStrings.hW()]   = storeId;
                r[UiStrings.Xo()] = storeName;
                r[UiStrings.cUK()]    = Decimal.Zero;
                r[UiStrings.IF()]   = Decimal.Zero;
            }

            // Quantities are filled before costs, and AcceptChanges then marks the stamped values
            // as unchanged so a bound grid does not see them as edits.
            ApplyStockQtyForPage(dt, storeId);
            ApplyCostForPage(dt);
            dt.AcceptChanges();

            return dt;
        }

        #endregion
        #endregion

        /// <summary>
        /// A class, not a struct, so ApplyCostForStore can reduce Qty on the object held in the
        /// list without replacing the element.
        /// </summary>
        private sealed class CostLayer
        {
            public decimal Qty;
            public decimal Cost;

            public CostLayer(decimal qty, decimal cost)
            {
                Qty = qty;
                Cost = cost;
            }
        }

        /// <summary>
        /// Used as a dictionary key for (store, unit) pairs. The constructor takes the store first,
        /// so every lookup must pass the arguments in that order.
        /// </summary>
        private readonly struct StoreItemKey : IEquatable<StoreItemKey>
        {
            public readonly int StoreID;
            public readonly int ItemUnitID;

            public StoreItemKey(int storeId, int itemUnitId)
            {
                StoreID = storeId;
                ItemUnitID = itemUnitId;
            }

            public bool Equals(StoreItemKey other)
            {
                // Two keys are equal only when both the store and the unit match.
                return StoreID == other.StoreID && ItemUnitID == other.ItemUnitID;
            }

            public override bool Equals(object obj)
            {
                return obj is StoreItemKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Multiplication binds tighter than ^, so this is (StoreID * 397) ^ ItemUnitID.
                return StoreID * 397 ^ ItemUnitID;
            }

            public override string ToString()
            {
                return string.Format(MessageTexts.ayX(), StoreID, ItemUnitID);
            }
        }

        /// <summary>
        /// One movement row as read for costing. BuildFifoLayers reads TransType 1 as a receipt and
        /// 0 as an issue.
        /// </summary>
        private class CostTransaction
        {
            public int ItemUnitID { get; set; }
            public int StoreID { get; set; }
            public int TransType { get; set; }
            public decimal Qty { get; set; }
            public decimal Price { get; set; }
            public DateTime Date { get; set; }
            public int TransID { get; set; }
        }

        /// <summary>
        /// The numeric values are fixed, so any stored or serialized value keeps mapping to the
        /// same name.
        /// </summary>
        public enum CostMethod
        {
            FIFO = 0,
            First = 1,
            Last = 2,
            Min = 3,
            Max = 4,
            Average = 5,
        }
    }
}
