namespace RalveDor.AppReports.Report
{
    /// <summary>Hidden-string holder named by PosShiftReconciliationService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class PosShiftReconciliationSql
    {
        internal const string LedgerBase = nameof(LedgerBase);
    }
}
