namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosurePrintExportService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class FinancialDisplayScope
    {
        internal const string CurrentDisclosureReport = nameof(CurrentDisclosureReport);
    }
}
