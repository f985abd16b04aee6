/*
 * Holds column and label names for the sales forecast screen as internal string constants, each
 * equal to its own identifier through nameof, with no state and no methods. Because the values are
 * compile-time constants, they can serve as switch labels or be joined into other constants.
 */
namespace RalveDor.AppReports.Operations
{
    /// <summary>Hidden-string holder named by RptOpsSalesForecast.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MyGeneral_Lib
    {
        internal const string ChooseModel = nameof(ChooseModel);
        /// <summary>
        /// Several names differ only by a trailing A, Id or Item, as in ColItemA and ColItemId, or
        /// ColStoreA, ColStoreId and ColStoreItem. None is a prefix of another, so an exact match
        /// or a StartsWith match on a full value finds only that one.
        /// </summary>
        internal const string ColAvailableBalanceA = nameof(ColAvailableBalanceA);
        internal const string ColAvgSalesQuantityDaily = nameof(ColAvgSalesQuantityDaily);
        internal const string ColCategoryA = nameof(ColCategoryA);
        internal const string ColCategoryId = nameof(ColCategoryId);
        internal const string ColCategoryNameArabic = nameof(ColCategoryNameArabic);
        internal const string ColIdentityRow = nameof(ColIdentityRow);
        internal const string ColIsDefaultStoreA = nameof(ColIsDefaultStoreA);
        internal const string ColItemA = nameof(ColItemA);
        internal const string ColItemId = nameof(ColItemId);
        internal const string ColItemUnitA = nameof(ColItemUnitA);
        internal const string ColItemUnitCode = nameof(ColItemUnitCode);
        internal const string ColItemUnitId = nameof(ColItemUnitId);
        internal const string ColPercentage = nameof(ColPercentage);
        internal const string ColReorderPoint = nameof(ColReorderPoint);
        internal const string ColStoreA = nameof(ColStoreA);
        internal const string ColStoreId = nameof(ColStoreId);
        internal const string ColStoreItem = nameof(ColStoreItem);
        internal const string ColStoreNameArabic = nameof(ColStoreNameArabic);
        internal const string ColStoreOrderPlaced = nameof(ColStoreOrderPlaced);
        internal const string ColUnitA = nameof(ColUnitA);
        /// <summary>
        /// A refactoring rename changes the value as well as the member, so any text stored or
        /// compared against the old name would stop matching.
        /// </summary>
        internal const string LblCodeA = nameof(LblCodeA);
        internal const string LblCountA = nameof(LblCountA);
        internal const string LblStoreA = nameof(LblStoreA);
        internal const string LblUnitA = nameof(LblUnitA);
    }
}
