namespace RalveDor.Constants
{
    /// <summary>Hidden SQL names of the accounts table, named by ProjectReports/AccountTreeHelper.cs: each returns its own
    /// name; nothing is decoded.</summary>
    internal static class accountTab
    {
        internal const string AccountCatId = nameof(AccountCatId);
        internal const string AccountCode = nameof(AccountCode);
        internal const string AccountId = nameof(AccountId);
        internal const string AccountName = nameof(AccountName);
        internal const string Address = nameof(Address);
        internal const string IsMainAccount = nameof(IsMainAccount);
        internal const string ParentId = nameof(ParentId);
        internal const string Phone = nameof(Phone);
        internal const string TableName = nameof(TableName);
    }

    /// <summary>Hidden setting named by ProjectReports/AccountTreeHelper.cs: returns its own name.</summary>
    internal static class SystemSettings
    {
        internal const string CustomerCodePrefix = nameof(CustomerCodePrefix);
    }
}
