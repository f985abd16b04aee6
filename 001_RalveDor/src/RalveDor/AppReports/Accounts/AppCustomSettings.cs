/*
 * Public constants used as column and property keys. Each is set with nameof, so the key equals
 * its identifier; for instance, FinancialStatementValidationResultKey is
 * "FinancialStatementValidationResultKey". Renaming a member renames the key for every lookup that
 * uses it.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by FinancialStatementValidationService.cs (its column and property keys): each member returns its own name; nothing is decoded.</summary>
    public static class AppCustomSettings
    {
        /// <summary>
        /// The four SummaryColumn values and the five Key values are all distinct strings, so no
        /// two settings share a column or property name.
        /// </summary>
        public const string CashFlowValidationSummaryColumn = nameof(CashFlowValidationSummaryColumn);
        public const string EquityChangesValidationSummaryColumn = nameof(EquityChangesValidationSummaryColumn);
        public const string FinancialStatementValidationIsSuccessKey = nameof(FinancialStatementValidationIsSuccessKey);
        public const string FinancialStatementValidationMessagesKey = nameof(FinancialStatementValidationMessagesKey);
        public const string FinancialStatementValidationResultKey = nameof(FinancialStatementValidationResultKey);
        public const string FinancialStatementValidationResultSetKey = nameof(FinancialStatementValidationResultSetKey);
        public const string FinancialStatementValidationSeverityKey = nameof(FinancialStatementValidationSeverityKey);
        public const string FinancialStatementValidationSummaryColumn = nameof(FinancialStatementValidationSummaryColumn);
        public const string IncomeStatementValidationSummaryColumn = nameof(IncomeStatementValidationSummaryColumn);
    }
}
