/*
 * Groups the fixed strings that SanadReviewNavigationService.cs names into small static classes,
 * one per kind: entry-source codes in two sets, print types, SQL names, a parameter name, and the
 * nested classes of RD. Every value equals its member name, so all eighteen values are distinct,
 * and renaming a member also changes the string it holds.
 */
namespace RalveDor
{
    // Hidden-string holders named by SanadReviewNavigationService.cs (entry-source codes, print types,
    // its SQL, parameter and column names): each member returns its own name; nothing is decoded.
    internal static class SanadEntrySourceSmart
    {
        internal const string Prepaid = nameof(Prepaid);
        internal const string Expense = nameof(Expense);
        internal const string Revenue = nameof(Revenue);
    }

    internal static class SanadEntrySourceLegacy
    {
        /// <summary>
        /// Quick and MultiVoucher sit apart from the three codes in SanadEntrySourceSmart; none of
        /// the five values repeats another.
        /// </summary>
        internal const string Quick = nameof(Quick);
        internal const string MultiVoucher = nameof(MultiVoucher);
    }

    internal static class SanadPrintConstants
    {
        internal const string DefaultType = nameof(DefaultType);
        internal const string ExpenseType = nameof(ExpenseType);
        internal const string RevenueType = nameof(RevenueType);
    }

    internal static class SanadReviewSql
    {
        internal const string SanadTypeSql = nameof(SanadTypeSql);
        internal const string RefDocHeadSql = nameof(RefDocHeadSql);
        internal const string RefDocDetailSql = nameof(RefDocDetailSql);
    }

    internal static class SanadReviewSqlParams
    {
        internal const string ShId = nameof(ShId);
    }

    internal static class RD
    {
        internal static class dtfi
        {
            internal const string mm = nameof(mm);
            internal const string tit = nameof(tit);
        }

        internal static class dtf1
        {
            internal const string mg = nameof(mg);
            internal const string hid = nameof(hid);
            internal const string hcd = nameof(hcd);
            internal const string hdt = nameof(hdt);
        }
    }
}
