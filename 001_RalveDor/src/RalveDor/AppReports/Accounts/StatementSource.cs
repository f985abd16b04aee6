/*
 * Seven public string constants whose values equal their own identifiers, so all seven values are
 * distinct.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs: each member returns its own name; nothing is decoded.</summary>
    public static class StatementSource
    {
        public const string BalanceSheetTemplateComparison = nameof(BalanceSheetTemplateComparison);
        public const string BalanceSheetTemplatePresenter = nameof(BalanceSheetTemplatePresenter);
        public const string IncomeStatementComparison = nameof(IncomeStatementComparison);
        public const string IncomeStatementPresenter = nameof(IncomeStatementPresenter);
        /// <summary>
        /// None holds the four-letter text "None", not an empty string or null, so
        /// string.IsNullOrEmpty treats it as present.
        /// </summary>
        public const string None = nameof(None);
        public const string ScheduleInternal = nameof(ScheduleInternal);
        public const string TrialBalanceAccountCodes = nameof(TrialBalanceAccountCodes);
    }
}
