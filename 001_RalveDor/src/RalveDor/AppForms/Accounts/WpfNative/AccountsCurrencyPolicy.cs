namespace RalveDor.AppForms.Accounts.WpfNative
{
    /// <summary>Account currency policy codes named by the account editor's model: each returns its own name.</summary>
    public static class AccountsCurrencyPolicy
    {
        public const string Major = nameof(Major);
    }
}
