/*
 * Carries the data of an item's editor sections: header, units with their alternate barcodes,
 * per-store levels, operational accounts, compositions with their lines, scale settings and
 * pending media. The classes hold no logic beyond read-only checks such as IsCompletelyEmpty and
 * HasAnyValue, which tell whether a row or section carries any entered value. Unit and store-level
 * rows carry a RowState that starts as Added, so any row built in code counts as new until
 * something sets it otherwise.
 */
using System.Collections.Generic;

namespace RalveDor
{
    public sealed class ItemHeaderDto
    {
        public int ItemId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string LatinName { get; set; }
        public bool UseLatinAsDefault { get; set; }
        public int CategoryId { get; set; }
        public int ItemType { get; set; }
        /// <summary>
        /// IsActive and ShowInPos start true, so a new header is active and shown unless these are
        /// cleared.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool ShowInPos { get; set; } = true;
        public bool VatExempt { get; set; }
        public decimal? VatRatePercent { get; set; }
    }

    public sealed class ItemUnitDto
    {
        public int ItemUnitId { get; set; }
        public int UnitId { get; set; }
        public string UnitName { get; set; }
        public string PrimaryBarcode { get; set; }
        /// <summary>
        /// UnitFactor starts at 1 instead of zero.
        /// </summary>
        public decimal UnitFactor { get; set; } = 1m;
        public decimal PurPrice { get; set; }
        public decimal SalePrice1 { get; set; }
        public decimal SalePrice2 { get; set; }
        public decimal SalePrice3 { get; set; }
        public decimal SalePrice4 { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }
        public bool IsDefault { get; set; }
        public bool TracksSerial { get; set; }
        /// <summary>
        /// Both serial-required flags start true even though TracksSerial starts false.
        /// </summary>
        public bool SerialRequiredOnIn { get; set; } = true;
        public bool SerialRequiredOnOut { get; set; } = true;
        public int WarrantyMonths { get; set; }
        public string Notes { get; set; }
        public List<ItemUnitAltBarcodeDto> AlternateBarcodes { get; set; } = new List<ItemUnitAltBarcodeDto>();

        public ItemEditRowState RowState { get; set; } = ItemEditRowState.Added;

        /// <summary>
        /// True only when every user-entered field is blank or zero. UnitFactor, IsDefault, the
        /// serial-required flags, UnitName, ItemUnitId and AlternateBarcodes are not checked, so a
        /// row holding only UnitFactor = 12 or only alternate barcodes still counts as empty.
        /// </summary>
        public bool IsCompletelyEmpty =>
            UnitId <= 0 &&
            string.IsNullOrWhiteSpace(PrimaryBarcode) &&
            PurPrice == 0m && SalePrice1 == 0m && SalePrice2 == 0m && SalePrice3 == 0m && SalePrice4 == 0m &&
            string.IsNullOrWhiteSpace(Color) && string.IsNullOrWhiteSpace(Size) &&
            !TracksSerial && WarrantyMonths == 0 && string.IsNullOrWhiteSpace(Notes);
    }

    public sealed class ItemUnitAltBarcodeDto
    {
        public long BarcodeId { get; set; }
        public string Barcode { get; set; }
        public string Notes { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsPrimary { get; set; }
        /// <summary>The alternate-barcode dialog's names (and grid bindings) for Barcode and Notes.</summary>
        public string BarcodeValue { get { return Barcode; } set { Barcode = value; } }
        public string Description { get { return Notes; } set { Notes = value; } }
    }

    public sealed class ItemStoreLevelDto
    {
        public int StoreId { get; set; }
        public int ItemUnitId { get; set; }
        public decimal OpeningQty { get; set; }
        public decimal OriginalOpeningQty { get; set; }
        public decimal CurrentQty { get; set; }
        public decimal MinQty { get; set; }
        public decimal MaxQty { get; set; }
        public decimal ReorderQty { get; set; }

        public ItemEditRowState RowState { get; set; } = ItemEditRowState.Added;

        /// <summary>
        /// StoreId must be zero or negative, but ItemUnitId must be exactly zero, so ItemUnitId =
        /// -1 makes the row non-empty. CurrentQty and OriginalOpeningQty are ignored.
        /// </summary>
        public bool IsCompletelyEmpty =>
            StoreId <= 0 && ItemUnitId == 0 &&
            OpeningQty == 0m && MinQty == 0m && MaxQty == 0m && ReorderQty == 0m;
    }

    public sealed class ItemOperationalAccountsDto
    {
        public int RevenueAccountId { get; set; }
        public int ExpenseAccountId { get; set; }
        public int CostCenterId { get; set; }
        public int RawMaterialInventoryAccountId { get; set; }
        public bool UseDirectExpenseOnPurchase { get; set; }
        public bool IsActive { get; set; } = true;
        public string Notes { get; set; }

        /// <summary>
        /// IsActive is left out; because it starts true, counting it would make every new section
        /// report a value.
        /// </summary>
        public bool HasAnyValue =>
            RevenueAccountId > 0 || ExpenseAccountId > 0 || CostCenterId > 0 ||
            RawMaterialInventoryAccountId > 0 || UseDirectExpenseOnPurchase || !string.IsNullOrWhiteSpace(Notes);
    }

    public sealed class ItemCompositionDto
    {
        /// <summary>
        /// The constructor creates Lines, so a new composition starts with an empty, non-null line
        /// list; the setter can still replace it.
        /// </summary>
        public ItemCompositionDto()
        {
            Lines = new List<ItemCompositionLineDto>();
        }

        public ItemCompositionMode Mode { get; set; }
        public long CompositionId { get; set; }
        public int ParentItemUnitId { get; set; }
        public string Name { get; set; }
        public decimal OutputQty { get; set; } = 1m;
        public string SaleVariantCode { get; set; }
        public string SaleVariantBarcode { get; set; }
        public decimal BundleSalePrice { get; set; }
        public string PickerCaption { get; set; }
        public bool IsActive { get; set; } = true;
        public string Notes { get; set; }
        public List<ItemCompositionLineDto> Lines { get; set; }
    }

    public sealed class ItemCompositionLineDto
    {
        public int ComponentItemUnitId { get; set; }
        public decimal Qty { get; set; }
        public decimal WastePct { get; set; }
        public int SortOrder { get; set; }
        public int PricingMode { get; set; }
        public decimal LineDiscountPct { get; set; }
        public decimal LineDiscountValue { get; set; }
        public bool IsFree { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Only the component and the quantity decide emptiness, so a line with just WastePct, a
        /// discount or IsFree set still counts as empty.
        /// </summary>
        public bool IsCompletelyEmpty =>
            ComponentItemUnitId <= 0 && Qty == 0m;
    }

    public sealed class ItemScaleSettingDto
    {
        public long SettingId { get; set; }
        public int ItemUnitId { get; set; }
        public int ScaleProfileId { get; set; }
        public string ScalePlu { get; set; }
        public string LabelPrintName { get; set; }
        public bool AcceptScaleLabel { get; set; }
        /// <summary>
        /// AllowManualSale starts true while IsActive starts false, so a new scale setting stays
        /// inactive until IsActive is set.
        /// </summary>
        public bool AllowManualSale { get; set; } = true;
        public bool PreventMergeLines { get; set; }
        public int PriceSource { get; set; }
        public bool IsActive { get; set; }
        public string Notes { get; set; }
    }

    public sealed class PendingItemMediaDto
    {
        public bool HasPendingChange { get; set; }
        public bool DeleteRequested { get; set; }
        public string SourceFilePath { get; set; }
    }
}
