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

namespace RalveDor.AppClasses.Accounts
{
    /// <summary>The account types the chart allows, in the order the account editor offers them (assets first).</summary>
    public static class AccountChartLaws
    {
        public static readonly string[] ActiveLawTypes =
        {
            AccountTypeCatalog.Asset, AccountTypeCatalog.Liability, AccountTypeCatalog.Equity,
            AccountTypeCatalog.Revenue, AccountTypeCatalog.Expense
        };
    }
}
