/*
 * Two plain data models for item compositions. One holds a resolved component line with its
 * quantity, waste, ordering, pricing, discount and free flag. The other holds a composition header
 * with its bundle price, names, variant codes, output quantity and active flag, and derives a
 * display name from its two name fields.
 */
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public sealed class ResolvedCompositionLine
    {
        public int CompositionID { get; set; }
        public int ParentItemUnitID { get; set; }
        public int CompositionType { get; set; }
        public int ComponentItemUnitID { get; set; }
        public decimal Qty { get; set; }

        public decimal WastePct { get; set; }

        /// <summary>
        /// Holds ordering data only; this class does not sort anything.
        /// </summary>
        public int SortOrder { get; set; }

        public int PricingMode { get; set; }

        public decimal LineDiscountPct { get; set; }

        public decimal LineDiscountValue { get; set; }

        public bool IsFree { get; set; }

        public string ComponentDisplay { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1 so that an unset output quantity is not zero.
        /// </summary>
        public decimal OutputQty { get; set; } = 1m;
        public string Notes { get; set; } = string.Empty;
    }

    public sealed class ResolvedCompositionHeader
    {
        public int CompositionID { get; set; }

        public int ParentItemUnitID { get; set; }

        public int CompositionType { get; set; }

        public decimal BundleSalePrice { get; set; }
        public string CompositionName { get; set; } = string.Empty;
        public string PickerCaption { get; set; } = string.Empty;
        /// <summary>
        /// Prefers CompositionName, then PickerCaption, and otherwise returns empty.
        /// Whitespace-only values count as missing, so the caption "  " gives an empty result. The
        /// chosen value is returned untrimmed.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(CompositionName)
            ? (string.IsNullOrWhiteSpace(PickerCaption) ? string.Empty : PickerCaption)
            : CompositionName;
        public string SaleVariantCode { get; set; } = string.Empty;
        public string SaleVariantBarcode { get; set; } = string.Empty;
        public decimal OutputQty { get; set; } = 1m;
        /// <summary>
        /// Defaults to true, so a new header counts as active until a caller clears it.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }
}
