namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class DataFormatStrings
    {
        internal const string DecimalFixed2 = nameof(DecimalFixed2);
    }
}
