namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptComprehensiveIncomeComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class DocNo
    {
        internal const string IncomeStatement = nameof(IncomeStatement);
    }
}
