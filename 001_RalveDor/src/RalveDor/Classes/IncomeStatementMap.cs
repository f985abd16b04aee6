namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class IncomeStatementMap
    {
        public static class Keys
        {
            public const string CostOfSales = nameof(CostOfSales);
            public const string IncomeTax = nameof(IncomeTax);
            public const string NetProfitAfterTax = nameof(NetProfitAfterTax);
            public const string NetProfitBeforeTax = nameof(NetProfitBeforeTax);
            public const string OperatingExpense = nameof(OperatingExpense);
            public const string OtherExpense = nameof(OtherExpense);
            public const string Revenue = nameof(Revenue);
        }
    }
}
