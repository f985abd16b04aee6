namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class FinancialStatementLedgerColumns
    {
        internal const string SectionCode = nameof(SectionCode);
    }
}
