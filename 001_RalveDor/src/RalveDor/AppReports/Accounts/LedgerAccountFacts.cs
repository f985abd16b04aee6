namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// The debit and credit balances of one chart account across the opening,
    /// period and closing columns.
    /// </summary>
    public sealed class LedgerAccountFacts
    {
        /// <summary>
        /// Every net here is debit minus credit, so a positive net is a debit balance.
        /// </summary>
        public decimal OpeningDebit, OpeningCredit, ClosingDebit, ClosingCredit;
        public decimal PeriodDebit, PeriodCredit;
        public decimal ItemOpeningDebit, ItemOpeningCredit;
        public decimal PreviousBalanceDebit, PreviousBalanceCredit;
        public decimal GoodsOpeningDebit, GoodsOpeningCredit;
        /// <summary>
        /// Example: ItemOpeningDebit 100 and ItemOpeningCredit 30 give 70. Credit-heavy items give
        /// a negative net.
        /// </summary>
        public decimal ItemOpeningNet { get { return ItemOpeningDebit - ItemOpeningCredit; } }
        public decimal PreviousBalanceNet { get { return PreviousBalanceDebit - PreviousBalanceCredit; } }
        public decimal GoodsOpeningNet { get { return GoodsOpeningDebit - GoodsOpeningCredit; } }
        public decimal PeriodNet { get { return PeriodDebit - PeriodCredit; } }

        /// <summary>
        /// Net of the opening, period and closing columns.
        /// </summary>
        public decimal NetAll { get { return OpeningDebit - OpeningCredit + PeriodDebit - PeriodCredit + ClosingDebit - ClosingCredit; } }

        /// <summary>
        /// Net of the opening and period columns, with the closing column excluded.
        /// </summary>
        public decimal NetExcludingClosing { get { return OpeningDebit - OpeningCredit + PeriodDebit - PeriodCredit; } }
        public decimal ClosingNet { get { return ClosingDebit - ClosingCredit; } }

        /// <summary>Gross side sums of the row.</summary>
        public decimal TotalDebit { get { return OpeningDebit + PeriodDebit + ClosingDebit; } }
        /// <summary>
        /// Gross credit across the three columns, with no netting against debit.
        /// </summary>
        public decimal TotalCredit { get { return OpeningCredit + PeriodCredit + ClosingCredit; } }

        /// <summary>The account code.</summary>
        public string Code = string.Empty;
    }
}
