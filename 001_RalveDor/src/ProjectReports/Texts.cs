/*
 * Holds inventory report constants. Because of nameof, renaming a member also changes its value,
 * so any stored copy of the old text would stop matching.
 */
namespace ProjectReports
{
    /// <summary>Hidden-string holder named by Report_4_2_InventoryInsights.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class Texts
    {
        /// <summary>
        /// Members are in ordinal order, with the Inventory names ahead of the Items names.
        /// </summary>
        internal const string InventoryAllCategories = nameof(InventoryAllCategories);
        internal const string InventoryAllStores = nameof(InventoryAllStores);
        internal const string InventoryBalanceQtyCaption = nameof(InventoryBalanceQtyCaption);
        internal const string InventoryPermissionChip = nameof(InventoryPermissionChip);
        internal const string InventoryReceivedQtyCaption = nameof(InventoryReceivedQtyCaption);
        internal const string InventoryRowsChip = nameof(InventoryRowsChip);
        internal const string InventoryUnitCostCaption = nameof(InventoryUnitCostCaption);
        internal const string ItemsCategoryFilterCaption = nameof(ItemsCategoryFilterCaption);
        internal const string ItemsChipCostHidden = nameof(ItemsChipCostHidden);
        internal const string ItemsSubtitle = nameof(ItemsSubtitle);
    }
}
