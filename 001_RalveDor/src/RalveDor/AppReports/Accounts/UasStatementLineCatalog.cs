namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureAccountScope.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class UasStatementLineCatalog
    {
        internal const string DefaultVisibility = nameof(DefaultVisibility);
    }
}
