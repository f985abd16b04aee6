namespace RalveDor.AppClasses.Accounts
{
    /// <summary>Account type codes named by the chart import: each member returns its own name.</summary>
    public static class AccountTypeCatalog
    {
        public const string Asset = nameof(Asset);
        public const string Equity = nameof(Equity);
        public const string Expense = nameof(Expense);
        public const string Liability = nameof(Liability);
        public const string Revenue = nameof(Revenue);
    }
}
