namespace RalveDor.AppReports.Accounts
{
    /// <summary>The window tag format named by RptComprehensiveIncomeComparison.cs: the root code and the statement kind.</summary>
    internal static class Fmt
    {
        internal const string DisclosureScrollPositionFormat = "{0}|{1}";
    }
}
