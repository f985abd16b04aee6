namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptComprehensiveIncomeComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class Fonts
    {
        internal const string Primary = "Tajawal";
        internal const string ReportInfo = "Tajawal";
    }
}
