namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class MelroliaCardFailureKeys
    {
        public const string BalanceSheetKpi = nameof(BalanceSheetKpi);
        public const string CashOperatingBalance = nameof(CashOperatingBalance);
        public const string Company = nameof(Company);
        public const string Database = nameof(Database);
        public const string FiscalYearEnd = nameof(FiscalYearEnd);
        public const string FiscalYearLoad = nameof(FiscalYearLoad);
        public const string IncomeKpi = nameof(IncomeKpi);
        public const string ItemsCount = nameof(ItemsCount);
        public const string StockQuantities = nameof(StockQuantities);
        public const string Trend = nameof(Trend);
    }
}
