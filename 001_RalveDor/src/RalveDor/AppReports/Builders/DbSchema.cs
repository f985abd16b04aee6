namespace RalveDor.AppReports.Builders
{
    /// <summary>Hidden-string holder named by TrialBalanceStatementData.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class DbSchema
    {
        internal static class Column
        {
            internal const string AccountCode = nameof(AccountCode);
            internal const string AccountID = nameof(AccountID);
            internal const string AccountLevel = nameof(AccountLevel);
            internal const string AccountName = nameof(AccountName);
            internal const string AccountType = nameof(AccountType);
            internal const string DMType = nameof(DMType);
            internal const string ParentID = nameof(ParentID);
        }
    }
}
