namespace RalveDor.AppForms.Accounts
{
    /// <summary>Form codes (permission keys) named by the accounting screens: each returns its own name.</summary>
    public static class FormCodes
    {
        public const string AccountsQuickHub = nameof(AccountsQuickHub);
    }
}
