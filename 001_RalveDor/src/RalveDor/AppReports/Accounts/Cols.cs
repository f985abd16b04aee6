/*
 * Supplies string constants whose text equals their own identifiers, such as AccountCode,
 * CurrentAmount and PreviousAmount, so code can name these fields through a checked symbol instead
 * of a repeated literal. Being const, each value is fixed at compile time and can serve as a
 * switch label or attribute argument.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptComprehensiveIncomeComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class Cols
    {
        /// <summary>
        /// Renaming any member also changes its string, so text stored or matched elsewhere under
        /// the old name would no longer equal it.
        /// </summary>
        internal const string AccountCode = nameof(AccountCode);
        internal const string AccountId = nameof(AccountId);
        internal const string AccountName = nameof(AccountName);
        /// <summary>
        /// Members are kept in ordinal order of their names.
        /// </summary>
        internal const string AmountPercentage = nameof(AmountPercentage);
        internal const string AmountValue = nameof(AmountValue);
        internal const string ClosedByColumn = nameof(ClosedByColumn);
        internal const string CodeCenter = nameof(CodeCenter);
        internal const string CostCenterLabel = nameof(CostCenterLabel);
        internal const string CurrentAmount = nameof(CurrentAmount);
        internal const string DisclosureLink = nameof(DisclosureLink);
        internal const string Display = nameof(Display);
        internal const string EndDate = nameof(EndDate);
        internal const string FiscalYearId = nameof(FiscalYearId);
        internal const string IsGroup = nameof(IsGroup);
        internal const string IsTotal = nameof(IsTotal);
        internal const string ItemName = nameof(ItemName);
        internal const string ItemType = nameof(ItemType);
        internal const string LevelLabel = nameof(LevelLabel);
        internal const string LevelRecord = nameof(LevelRecord);
        internal const string NameCenter = nameof(NameCenter);
        internal const string PreviousAmount = nameof(PreviousAmount);
        internal const string RootCode = nameof(RootCode);
        internal const string StartDate = nameof(StartDate);
        internal const string YearName = nameof(YearName);
        internal const string YearStatus = nameof(YearStatus);
    }
}
