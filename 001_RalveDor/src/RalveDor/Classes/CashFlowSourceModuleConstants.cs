namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class CashFlowSourceModuleConstants
    {
        public const string CashTreasury = nameof(CashTreasury);
        public const string GlJournalEntry = nameof(GlJournalEntry);
        public const string SalesPurchase = nameof(SalesPurchase);
    }
}
