namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptComprehensiveIncomeComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class Prints
    {
        internal const string FromTo = nameof(FromTo);
        internal const string GeneratedOn = nameof(GeneratedOn);
    }
}
