/*
 * Data carriers for reading scale-label barcodes, matching them to sale lines and syncing items to
 * scales. ScaleProfile describes a barcode layout with a PLU slot and two value slots.
 * ScaleReadResult holds what one read produced, and ScaleLabelSaleMatchResult adds the matched
 * item unit, its prices and the computed line. ScaleProfileDto is the editable profile with
 * connection settings, and ScaleSyncResult and ScaleLine carry a sync job's outcome and the rows
 * it sends. ScaleLabelSaleMatchResult is the only class here with logic: a name fallback and a
 * choice of sale price.
 */
namespace RalveDor.AppForms.Invoice
{
    /// <summary>A scale-label barcode layout (ScaleLabelSupportService).</summary>
    public sealed class ScaleProfile
    {
        public int ScaleProfileID { get; set; }
        public string ProfileName { get; set; }
        public string BarcodePrefix { get; set; }
        public int BarcodeLength { get; set; }
        public int PluStart { get; set; }
        public int PluLength { get; set; }
        /// <summary>
        /// Each value slot pairs a kind with a start, a length and a decimal count.
        /// </summary>
        public ScaleLabelValueKind PrimaryValueKind { get; set; }
        public int PrimaryValueStart { get; set; }
        public int PrimaryValueLength { get; set; }
        public int PrimaryValueDecimals { get; set; }
        public ScaleLabelValueKind SecondaryValueKind { get; set; }
        public int SecondaryValueStart { get; set; }
        public int SecondaryValueLength { get; set; }
        public int SecondaryValueDecimals { get; set; }
        /// <summary>
        /// The check-digit flag exists only on this class; ScaleProfileDto has no matching
        /// property.
        /// </summary>
        public bool ValidateCheckDigit { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>What a profile read from a barcode.</summary>
    public sealed class ScaleReadResult
    {
        public bool Success { get; set; }
        public string RawBarcode { get; set; }
        public string ScalePLU { get; set; }
        public int ScaleProfileID { get; set; }
        public string ScaleProfileName { get; set; }
        public ScaleLabelValueKind PrimaryKind { get; set; }
        /// <summary>
        /// Nullable, so an absent value stays distinct from zero.
        /// </summary>
        public decimal? PrimaryValue { get; set; }
        public ScaleLabelValueKind SecondaryKind { get; set; }
        public decimal? SecondaryValue { get; set; }
    }

    /// <summary>A scale label matched to an item unit and priced for the invoice line.</summary>
    public sealed class ScaleLabelSaleMatchResult
    {
        public bool Success { get; set; }
        public string FailureReason { get; set; }
        public string RawBarcode { get; set; }
        public int StoreID { get; set; }
        public string ScalePLU { get; set; }
        public int ScaleProfileID { get; set; }
        public string ScaleProfileName { get; set; }
        public ScaleLabelValueKind PrimaryKind { get; set; }
        public decimal? PrimaryValue { get; set; }
        public ScaleLabelValueKind SecondaryKind { get; set; }
        public decimal? SecondaryValue { get; set; }
        public int ItemID { get; set; }
        public int ItemUnitID { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string LabelPrintName { get; set; }
        public int ItemType { get; set; }
        public string UnitName { get; set; }
        public string PrimaryBarcode { get; set; }
        public decimal Cost { get; set; }
        public decimal PurPrice { get; set; }
        public decimal CurrQty { get; set; }
        public decimal SalePrice1 { get; set; }
        public decimal SalePrice2 { get; set; }
        public decimal SalePrice3 { get; set; }
        public decimal SalePrice4 { get; set; }
        /// <summary>
        /// GetPreferredSalePrice compares this against the ScaleLabelPriceSource force constants.
        /// Values outside that range defer to the caller's tier.
        /// </summary>
        public int PriceSource { get; set; }
        public bool AcceptScaleLabel { get; set; }
        public bool AllowManualSale { get; set; }
        public bool PreventMergeLines { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }

        /// <summary>The label name when set, else the item name.</summary>
        public string EffectiveItemName => string.IsNullOrWhiteSpace(LabelPrintName) ? ItemName : LabelPrintName;

        /// <summary>The forced sale price of the item, else the price of the invoice's tier (1..4).</summary>
        public decimal GetPreferredSalePrice(int priceTier)
        {
            // A PriceSource inside the ForceSalePrice1..ForceSalePrice4 range replaces the
            // caller's tier, and its own number goes into the switch; otherwise priceTier does.
            // With PriceSource outside that range, priceTier 3 returns SalePrice3.
            int tier = PriceSource >= ScaleLabelPriceSource.ForceSalePrice1 && PriceSource <= ScaleLabelPriceSource.ForceSalePrice4 ? PriceSource : priceTier;
            // Any tier other than 2, 3 or 4, including 0 or a number above 4, returns SalePrice1.
            switch (tier)
            {
                case 2: return SalePrice2;
                case 3: return SalePrice3;
                case 4: return SalePrice4;
                default: return SalePrice1;
            }
        }
    }

    /// <summary>A scale profile as edited in the scale sync center and stored by ScaleSyncService.</summary>
    public sealed class ScaleProfileDto
    {
        public int ScaleProfileID { get; set; }
        public string ProfileName { get; set; }
        public string VendorName { get; set; }
        public string ScaleModel { get; set; }
        public string ConnectionType { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string ExportPath { get; set; }
        public string BarcodePrefix { get; set; }
        public int BarcodeLength { get; set; }
        public int PluStart { get; set; }
        public int PluLength { get; set; }
        /// <summary>
        /// A plain int here, where ScaleProfile uses ScaleLabelValueKind for the same kinds.
        /// </summary>
        public int PrimaryValueKind { get; set; }
        public int PrimaryValueStart { get; set; }
        public int PrimaryValueLength { get; set; }
        public int PrimaryValueDecimals { get; set; }
        public int SecondaryValueKind { get; set; }
        public int SecondaryValueStart { get; set; }
        public int SecondaryValueLength { get; set; }
        public int SecondaryValueDecimals { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>Outcome of a scale sync job.</summary>
    public sealed class ScaleSyncResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// A long, unlike the int ids elsewhere in this file.
        /// </summary>
        public long JobID { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string ExportFilePath { get; set; }
        public int TotalItems { get; set; }
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
    }

    /// <summary>One item unit sent to a scale.</summary>
    public sealed class ScaleLine
    {
        public int LinkID { get; set; }
        public int ItemID { get; set; }
        public int ItemUnitID { get; set; }
        public string PLU { get; set; }
        public string Barcode { get; set; }
        public string ItemName { get; set; }
        public string UnitName { get; set; }
        public decimal Price { get; set; }
    }
}
