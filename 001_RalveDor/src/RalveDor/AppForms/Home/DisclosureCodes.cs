namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class DisclosureCodes
    {
        public const string Cash = nameof(Cash);
        public const string Equity = nameof(Equity);
        public const string Expenses = nameof(Expenses);
        public const string Inventory = nameof(Inventory);
        public const string Payables = nameof(Payables);
        public const string Ppe = nameof(Ppe);
        public const string Receivables = nameof(Receivables);
        public const string Revenue = nameof(Revenue);
    }
}
