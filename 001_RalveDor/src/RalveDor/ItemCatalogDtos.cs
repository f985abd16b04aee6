/*
 * Defines the data shapes for an item catalog. These cover per-unit catalog rows with prices,
 * stock and expiry, query parameters with filtering, sorting and paging, paged results with
 * aggregate totals, field-access flags, single and bulk delete outcomes, and a detailed inspector
 * view with lists of units, barcodes, store balances and compositions. Most types only hold
 * values. The catalog row works out its total cost and its stock and expiry flags from its own
 * stored fields each time they are read. A static helper turns an item type with its account
 * settings, and a pair of composition counts, into fixed Arabic labels for the inspector.
 */
using System;
using System.Collections.Generic;

namespace RalveDor
{
    /// <summary>
    /// Holds fields for one item unit (ItemUnitId alongside ItemId) together with one store's
    /// identity and quantity. An item with several units can therefore appear as several rows, and
    /// AllItemUnits can list its sibling units.
    /// </summary>
    public sealed class ItemCatalogRowDto
    {
        public int ItemId
        {
            get;
            set;
        }

        public int ItemUnitId
        {
            get;
            set;
        }

        public string ItemCode
        {
            get;
            set;
        }

        public string Barcode
        {
            get;
            set;
        }

        public string ItemName
        {
            get;
            set;
        }

        public string UnitName
        {
            get;
            set;
        }

        public int? CategoryId
        {
            get;
            set;
        }

        public string CategoryName
        {
            get;
            set;
        }

        public int ItemType
        {
            get;
            set;
        }

        public string ItemTypeName
        {
            get;
            set;
        }

        public int StoreId
        {
            get;
            set;
        }

        public string StoreName
        {
            get;
            set;
        }

        public decimal CurrentQuantity
        {
            get;
            set;
        }

        public decimal MinQuantity
        {
            get;
            set;
        }

        public decimal ReorderQuantity
        {
            get;
            set;
        }

        public decimal PurchasePrice
        {
            get;
            set;
        }

        public decimal SalePrice1
        {
            get;
            set;
        }

        public decimal SalePrice2
        {
            get;
            set;
        }

        public decimal SalePrice3
        {
            get;
            set;
        }

        public decimal SalePrice4
        {
            get;
            set;
        }

        /// <summary>
        /// DisplayCost is the only cost that feeds TotalCost; PurchasePrice plays no part in it.
        /// </summary>
        public decimal DisplayCost
        {
            get;
            set;
        }

        /// <summary>
        /// Computed on every read and never stored: a quantity of 12 at a DisplayCost of 2.50 gives
        /// 30.00. A negative quantity gives a negative total.
        /// </summary>
        public decimal TotalCost
        {
            get
            {
                return CurrentQuantity * DisplayCost;
            }
        }

        public bool TrackExpiry
        {
            get;
            set;
        }

        public DateTime? NearestExpiryDate
        {
            get;
            set;
        }

        public bool IsActive
        {
            get;
            set;
        }

        public byte[] Thumbnail
        {
            get;
            set;
        }

        public bool IsDefaultUnit
        {
            get;
            set;
        }

        public int TotalAlternateBarcodesCount
        {
            get;
            set;
        }

        /// <summary>
        /// A zero or negative quantity counts as out of stock, which keeps this flag and IsLowStock
        /// mutually exclusive.
        /// </summary>
        public bool IsOutOfStock
        {
            get
            {
                return CurrentQuantity <= 0m;
            }
        }

        /// <summary>
        /// Needs a positive quantity. It then uses MinQuantity as the threshold when that is
        /// positive, and a fixed 5 otherwise. With MinQuantity 10, a quantity of 8 is low. With
        /// MinQuantity 0, a quantity of 4 is low but 6 is not. A quantity of 0 is never low because
        /// it counts as out of stock.
        /// </summary>
        public bool IsLowStock
        {
            get
            {
                return CurrentQuantity > 0m
                    && ((MinQuantity > 0m && CurrentQuantity <= MinQuantity)
                        || (MinQuantity <= 0m && CurrentQuantity <= 5m));
            }
        }

        /// <summary>
        /// Compares date parts only, against the local date 30 days ahead. An expiry exactly 30
        /// days away counts and one 31 days away does not, and dates already past also count.
        /// TrackExpiry is not checked, so only a missing date yields false.
        /// </summary>
        public bool IsNearExpiry
        {
            get
            {
                if (NearestExpiryDate.HasValue)
                {
                    return NearestExpiryDate.Value.Date <= DateTime.Today.AddDays(30);
                }
                return false;
            }
        }

        /// <summary>
        /// These strings default to empty, unlike the earlier string properties such as ItemCode,
        /// which stay null until they are set.
        /// </summary>
        public string MeasureText { get; set; } = string.Empty;

        public string Color { get; set; } = string.Empty;

        public string Size { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;

        public string ItemImagePath { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 1, so a row whose factor is never filled behaves as a base unit.
        /// </summary>
        public decimal UnitFactor { get; set; } = 1m;

        /// <summary>
        /// Both lists start empty so callers can add to them at once; the public setters can still
        /// replace them with null.
        /// </summary>
        public List<CatalogUnitDetailDto> AllItemUnits { get; set; } = new List<CatalogUnitDetailDto>();

        public List<string> UnitAlternateBarcodes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Describes one unit of an item, with its factor, its primary and alternate barcodes, its
    /// prices and whether it is the default unit. The strings and the barcode list start non-null,
    /// and the factor defaults to 1.
    /// </summary>
    public sealed class CatalogUnitDetailDto
    {
        public string UnitName { get; set; } = string.Empty;

        public decimal UnitFactor { get; set; } = 1m;

        public string PrimaryBarcode { get; set; } = string.Empty;

        public List<string> AlternateBarcodes { get; set; } = new List<string>();

        public int ItemUnitId { get; set; }

        public decimal PurchasePrice { get; set; }

        public decimal SalePrice1 { get; set; }

        public decimal SalePrice2 { get; set; }

        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// The nullable filters tell an unset value apart from false or zero. StoreId is not nullable,
    /// so it reads 0 when never assigned, and ItemUnitIds and SearchText stay null unless set.
    /// </summary>
    public sealed class ItemCatalogQuery
    {
        public int StoreId { get; set; }

        public int? CategoryId { get; set; }

        public int? ItemType { get; set; }

        public bool? IsActive { get; set; }

        public bool? HasStock { get; set; }

        /// <summary>
        /// Starts at All; HasStock is a separate property and nothing here links the two.
        /// </summary>
        public ItemCatalogStockFilter StockFilter { get; set; } = ItemCatalogStockFilter.All;

        public IReadOnlyList<int> ItemUnitIds { get; set; }

        public string SearchText { get; set; }

        public string SortField { get; set; }

        public bool SortDescending { get; set; }

        public int PageIndex { get; set; }

        /// <summary>
        /// Paging defaults to the first page (index 0) with 200 rows.
        /// </summary>
        public int PageSize { get; set; } = 200;
    }

    public sealed class CatalogTotalsDto
    {
        public int MatchingCount { get; set; }

        public int ActiveCount { get; set; }

        public int LowStockCount { get; set; }

        public int OutOfStockOrNearExpiryCount { get; set; }

        public decimal TotalInventoryValue { get; set; }
    }

    /// <summary>
    /// TotalCount is set on its own and is not derived from Items. Items and Totals remain null
    /// until they are assigned.
    /// </summary>
    public sealed class PagedResult<T>
    {
        public IReadOnlyList<T> Items { get; set; }

        public int TotalCount { get; set; }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public CatalogTotalsDto Totals { get; set; }
    }

    /// <summary>
    /// Both permissions are false unless set.
    /// </summary>
    public sealed class ItemCatalogFieldAccess
    {
        public bool CanViewCost { get; set; }

        public bool CanViewOperationalAccounts { get; set; }
    }

    public sealed class ItemDependencyDto
    {
        public string Kind { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Dependencies is null unless assigned, so readers must allow for a missing list as well as an
    /// empty one.
    /// </summary>
    public sealed class DeleteItemResultDto
    {
        public bool Success { get; set; }

        public string ReasonCode { get; set; }

        public string UserMessage { get; set; }

        public IReadOnlyList<ItemDependencyDto> Dependencies { get; set; }
    }

    /// <summary>
    /// ProtectedReasons starts as an empty list, while the counts default to 0.
    /// </summary>
    public sealed class BulkDeleteItemsResultDto
    {
        public int RequestedCount { get; set; }

        public int DeletedCount { get; set; }

        public int ProtectedCount { get; set; }

        public string SummaryMessage { get; set; }

        public List<string> ProtectedReasons { get; set; } = new List<string>();
    }

    public sealed class InspectorUnitDto
    {
        public string UnitName { get; set; }
        public decimal UnitFactor { get; set; }
        public string Barcode { get; set; }
        public bool IsDefault { get; set; }
        public bool TrackExpiry { get; set; }
        public bool RequireBatchNo { get; set; }
        public decimal SalePrice1 { get; set; }
    }

    public sealed class InspectorBarcodeDto
    {
        public string UnitName { get; set; }
        public string Barcode { get; set; }
        public bool IsPrimary { get; set; }
    }

    public sealed class InspectorStoreBalanceDto
    {
        public string StoreName { get; set; }
        public decimal Quantity { get; set; }
        public bool IsPreferred { get; set; }
    }

    public sealed class InspectorCompositionDto
    {
        public string TypeName { get; set; }
        public string Name      { get; set; }
        public decimal OutputQty { get; set; }
        public bool IsActive    { get; set; }
    }

    public sealed class InspectorComponentUsageDto
    {
        public string TypeName        { get; set; }
        public string ParentItemName  { get; set; }
        public string ParentUnitName  { get; set; }
        public bool IsActive          { get; set; }
    }

    /// <summary>
    /// Found, CostFieldsIncluded and AccountFieldsIncluded all default to false. Each of the two
    /// Included flags sits beside the group of price or account fields it belongs to.
    /// </summary>
    public sealed class ItemInspectorDto
    {
        public bool Found { get; set; }
        public string ItemName { get; set; }
        public string ItemNameLatin { get; set; }
        public string ItemCode { get; set; }
        public string UnitName { get; set; }
        public decimal UnitFactor { get; set; }
        public string Barcode { get; set; }
        public string CategoryName { get; set; }
        public string ItemTypeName { get; set; }
        public bool IsActive { get; set; }
        public bool IsDefaultUnit { get; set; }
        public bool TrackExpiry { get; set; }
        public bool RequireBatchNo { get; set; }
        public int DefaultShelfLifeDays { get; set; }

        public decimal PurchasePrice { get; set; }
        public decimal SalePrice1 { get; set; }
        public decimal SalePrice2 { get; set; }
        public decimal SalePrice3 { get; set; }
        public decimal SalePrice4 { get; set; }
        public bool CostFieldsIncluded { get; set; }

        public string OperationalRole { get; set; }
        public string CompositionRelation { get; set; }

        public bool AccountFieldsIncluded { get; set; }
        public string RevenueAccountName { get; set; }
        public string ExpenseAccountName { get; set; }
        public string CostCenterName { get; set; }
        public bool AccountSettingsActive { get; set; }
        public bool UseDirectExpenseOnPurchase { get; set; }
        public string AccountSettingsNotes { get; set; }

        public IReadOnlyList<InspectorUnitDto> Units { get; set; }
        public IReadOnlyList<InspectorBarcodeDto> Barcodes { get; set; }
        public IReadOnlyList<InspectorStoreBalanceDto> StoreBalances { get; set; }
        public IReadOnlyList<InspectorCompositionDto> ParentCompositions { get; set; }
        public IReadOnlyList<InspectorComponentUsageDto> ComponentUsages { get; set; }

        public string ScalePlu { get; set; }
        public string ScaleProfileName { get; set; }
        public string LabelPrintName { get; set; }
        public bool AcceptScaleLabel { get; set; }
    }

    public static class ItemInspectorPresentationService
    {
        /// <summary>
        /// Checks run in a fixed order. For type 1, direct expense wins over a revenue account, so
        /// (1, true, true) gives the direct-expense label and (1, false, true) gives the
        /// composed-sale label. Type 2 gets the service label whatever the flags are. Any other
        /// type uses ItemTypePolicy.IsStockTracked for the stock label and falls back to
        /// ItemTypePolicy.GetDisplayName. The two flags matter only for type 1.
        /// </summary>
        public static string BuildOperationalRole(int itemType, bool useDirectExpense, bool hasRevenueAccount)
        {
            if (itemType == 1 && useDirectExpense) return "جزء من تركيبة - مصروف مباشر";
            if (itemType == 1 && hasRevenueAccount) return "جزء من تركيبة - مبيع مركب";
            if (itemType == 1) return "جزء من تركيبة";
            if (itemType == 2) return "سلعة خدمية";
            if (ItemTypePolicy.IsStockTracked(itemType)) return "سلعة مباعة/مخزون";
            return ItemTypePolicy.GetDisplayName(itemType);
        }

        /// <summary>
        /// Only positive counts mark a relation, so negative counts act like zero. For example, (2,
        /// 0) gives the parent-only label, (0, 4) gives the component label, (1, 3) gives the
        /// combined label and (0, 0) gives the standalone label.
        /// </summary>
        public static string BuildCompositionRelation(int parentCompositionCount, int componentUsageCount)
        {
            bool isParent = parentCompositionCount > 0;
            bool isComponent = componentUsageCount > 0;
            if (isParent && isComponent) return "تركيبة تستخدم كجزء أيضاً";
            if (isParent) return "تركيبة مباعة";
            if (isComponent) return "جزء من تركيبة";
            return "سلعة مستقلة";
        }
    }
}
