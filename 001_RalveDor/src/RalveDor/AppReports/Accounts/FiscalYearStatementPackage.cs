namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by FinancialStatementValidation.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class FiscalYearStatementPackage
    {
        internal const string BalanceSheetRepairMarker = nameof(BalanceSheetRepairMarker);
        internal const string BalanceSheetRepairResetMarker = nameof(BalanceSheetRepairResetMarker);
        internal const string IncompleteReasonCodesExt = nameof(IncompleteReasonCodesExt);
        internal const string IncompleteReasonsExt = nameof(IncompleteReasonsExt);
    }
}
