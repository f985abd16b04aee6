namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>Column names of the accounts table named by their callers: each member returns its own name.</summary>
    internal static class AccountsTable
    {
        internal const string AccountID = nameof(AccountID);
        internal const string AccountType = nameof(AccountType);
        internal const string ChartFamily = nameof(ChartFamily);
        internal const string Code = nameof(Code);
        internal const string DMType = nameof(DMType);
        internal const string IsMain = nameof(IsMain);
        internal const string Name = nameof(Name);
        internal const string ParentAccountID = nameof(ParentAccountID);
        internal const string SelectCodeByIdSql = nameof(SelectCodeByIdSql);
    }
}
