namespace RalveDor.AppReports.Common
{
    /// <summary>Hidden-string holder named by SignatureOverflowPageCleaner.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class DaqiqAnalyticalReportLayout
    {
        internal const string FinancialHeaderBigRoundedName = nameof(FinancialHeaderBigRoundedName);
    }
}
