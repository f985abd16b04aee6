/*
 * Groups caption and column-name constants under two levels of nesting. Because of nameof, each
 * value equals its identifier and follows any rename. As const values, they can be used in switch
 * labels and attribute arguments.
 */
namespace ProjectReports
{
    /// <summary>Hidden-string holder named by Report_4_2_InventoryInsights.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaReportBrand
    {
        internal const string CategoryCaptionHeader = nameof(CategoryCaptionHeader);
        internal const string StoreCaptionHeader = nameof(StoreCaptionHeader);
        /// <summary>
        /// With this nested class, callers write MelroliaReportBrand.Text.ItemCode, while the value
        /// is still just ItemCode.
        /// </summary>
        internal static class Text
        {
            internal const string ItemCode = nameof(ItemCode);
            internal const string ItemDesc = nameof(ItemDesc);
            internal const string ListBalanceQtyColumn = nameof(ListBalanceQtyColumn);
            internal const string ListCategoryColumn = nameof(ListCategoryColumn);
            internal const string ListLineValueColumn = nameof(ListLineValueColumn);
            internal const string ListReceivedUnitsColumn = nameof(ListReceivedUnitsColumn);
        }
    }
}
