global using MelroliaInsightsPacket = RalveDor.AppClasses.AI.DaqiqInsightsPacket;
using System;
using System.Collections.Generic;

namespace RalveDor.AppClasses.AI
{
    /// <summary>
    /// Base for every section carried by <see cref="DaqiqInsightsPacket"/>. Any
    /// section whose numbers could not be computed reliably must be flagged
    /// unavailable so Daqiq never guesses at figures that are not grounded in
    /// real data.
    /// </summary>
    public class DaqiqInsightSectionBase
    {
        /// <summary>False when the underlying report/query could not run or returned
        /// no data.</summary>
        public bool IsAvailable { get; set; } = true;

        /// <summary>Reason shown to the model when <see cref="IsAvailable"/> is false.</summary>
        public string UnavailableReason { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>Short identifier of the source used (e.g. report name).</summary>
        public string Source { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>Human-readable source label for the UI.</summary>
        public string DisplaySource { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>
        /// This is the only switch to unavailable in the base class, and nothing here sets
        /// IsAvailable back to true. Figures already written to the section are left as they were,
        /// so readers must check IsAvailable before trusting them.
        /// </summary>
        public void MarkUnavailable(string reason)
        {
            IsAvailable = false;
            // A null or whitespace reason is replaced with a fixed default text, so
            // UnavailableReason is never blank after this call.
            UnavailableReason = string.IsNullOrWhiteSpace(reason) ? "بيانات غير متوفرة." : reason;
        }
    }

    /// <summary>
    /// The scope this analysis covers: company, fiscal year, period, generation
    /// time and a previous-year reference.
    /// </summary>
    public sealed class DaqiqIdentitySection : DaqiqInsightSectionBase
    {
        public string CompanyName { get; set; } = Localization2.UiStrings.EmptyValueText();

        public int FiscalYearId { get; set; }
        public string FiscalYearName { get; set; } = Localization2.UiStrings.EmptyValueText();

        public DateTime PeriodFrom { get; set; }
        public DateTime PeriodTo { get; set; }

        /// <summary>True when the selected fiscal year is closed.</summary>
        public bool IsFiscalYearClosed { get; set; }

        public DateTime GeneratedAt { get; set; }

        public int BaseCurrencyId { get; set; }
        public string BaseCurrencyCode { get; set; } = Localization2.UiStrings.EmptyValueText();
        public string BaseCurrencyName { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>Previous fiscal year used for comparison.</summary>
        public int PreviousFiscalYearId { get; set; }
        public string PreviousFiscalYearName { get; set; } = Localization2.UiStrings.EmptyValueText();
    }

    /// <summary>
    /// Trading activity of the period, with a previous-year column.
    /// <see cref="PurchasesSource"/> records where <see cref="Purchases"/> came from.
    /// </summary>
    public sealed class DaqiqPerformanceSection : DaqiqInsightSectionBase
    {
        // --- Selected period ---
        public decimal Sales { get; set; }
        public decimal Purchases { get; set; }
        public string PurchasesSource { get; set; } = Localization2.UiStrings.EmptyValueText();
        public decimal CostOfSales { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal GrossMarginPct { get; set; }
        public decimal OperatingExpenses { get; set; }
        public decimal OperatingProfit { get; set; }
        public decimal OtherExpenses { get; set; }
        public decimal ProfitBeforeTax { get; set; }
        public decimal IncomeTax { get; set; }
        public decimal NetProfit { get; set; }
        public decimal NetMarginPct { get; set; }

        // --- Previous fiscal year ---
        public decimal PrevSales { get; set; }
        /// <summary>
        /// Like every Prev* and growth field, this is filled only when HasPreviousData is true. A 0
        /// here is not a real prior-year figure unless that flag is set.
        /// </summary>
        public decimal PrevPurchases { get; set; }
        public decimal PrevCostOfSales { get; set; }
        public decimal PrevGrossProfit { get; set; }
        public decimal PrevGrossMarginPct { get; set; }
        public decimal PrevOperatingExpenses { get; set; }
        public decimal PrevNetProfit { get; set; }
        public decimal PrevNetMarginPct { get; set; }

        // --- Period growth % ---
        public decimal SalesGrowthPct { get; set; }
        /// <summary>
        /// Growth fields compare the period with the matching Prev* field. When that previous
        /// figure is 0 the percentage has no defined value, so check HasPreviousData and the base
        /// before reading a 0 as flat growth.
        /// </summary>
        public decimal PurchasesGrowthPct { get; set; }
        public decimal CostOfSalesGrowthPct { get; set; }
        public decimal GrossProfitGrowthPct { get; set; }
        public decimal OperatingExpensesGrowthPct { get; set; }
        public decimal NetProfitGrowthPct { get; set; }

        /// <summary>True when previous-year data exists, so the <c>Prev*</c> and
        /// growth fields above are filled.</summary>
        public bool HasPreviousData { get; set; }
    }

    /// <summary>Cash position, credit exposure and operating cash flow.</summary>
    public sealed class DaqiqLiquiditySection : DaqiqInsightSectionBase
    {
        public decimal CashOpening { get; set; }
        public decimal CashClosing { get; set; }
        public decimal CashDelta { get; set; }
        public string CashSource { get; set; } = Localization2.UiStrings.EmptyValueText();

        public decimal OperatingCashFlow { get; set; }
        public decimal Receivables { get; set; }

        /// <summary>
        /// The four aging buckets split receivables by age: 0–30, 31–60, 61–90 and over 90 days.
        /// ReceivablesOver90Pct is kept as a separate field rather than computed here.
        /// </summary>
        public decimal ReceivablesAge0_30 { get; set; }
        public decimal ReceivablesAge31_60 { get; set; }
        public decimal ReceivablesAge61_90 { get; set; }
        public decimal ReceivablesAgeOver90 { get; set; }
        public decimal ReceivablesOver90Pct { get; set; }
        public int ReceivableAccountsCount { get; set; }
        public string AgingSource { get; set; } = Localization2.UiStrings.EmptyValueText();

        public decimal Payables { get; set; }

        public decimal CurrentAssets { get; set; }
        public decimal CurrentLiabilities { get; set; }
        /// <summary>
        /// By the standard definitions, WorkingCapital = CurrentAssets − CurrentLiabilities and
        /// CurrentRatio = CurrentAssets ÷ CurrentLiabilities. For example, 300,000 and 200,000 give
        /// 100,000 and 1.5. With zero liabilities the ratio is undefined.
        /// </summary>
        public decimal WorkingCapital { get; set; }
        public decimal CurrentRatio { get; set; }
        public string BalanceSheetSource { get; set; } = Localization2.UiStrings.EmptyValueText();
    }

    /// <summary>One stock line considered stagnant (no movement for a while).</summary>
    public sealed class DaqiqStagnantItem
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; } = Localization2.UiStrings.EmptyValueText();
        public decimal Quantity { get; set; }
        public decimal Value { get; set; }
        public int DaysWithoutMovement { get; set; }
    }

    /// <summary>One stock line below its reorder threshold.</summary>
    public sealed class DaqiqReorderItem
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; } = Localization2.UiStrings.EmptyValueText();
        public decimal Quantity { get; set; }
        public decimal Threshold { get; set; }
    }

    /// <summary>
    /// Inventory valuation, turnover, stagnant and below-reorder stock, and the
    /// reconciliation of inventory and cost of sales.
    /// </summary>
    public sealed class DaqiqInventorySection : DaqiqInsightSectionBase
    {
        /// <summary>Inventory valuation from the accounting system at period end.</summary>
        public decimal InventoryValueAccounting { get; set; }

        /// <summary>Same valuation at the previous year's end.</summary>
        public decimal PrevInventoryValueAccounting { get; set; }

        /// <summary>Valuation per the stock report.</summary>
        public decimal InventoryValueStockReport { get; set; }

        /// <summary>
        /// Feeds TurnoverRatio = CostOfSales ÷ AverageInventory. For example, 600,000 ÷ 150,000 =
        /// 4. A zero average leaves the ratio undefined.
        /// </summary>
        public decimal AverageInventory { get; set; }

        /// <summary>Inventory turnover (COGS ÷ average inventory).</summary>
        public decimal TurnoverRatio { get; set; }

        /// <summary>Days of inventory.</summary>
        public decimal DaysOfInventory { get; set; }

        /// <summary>Dead-stock threshold (days since the last stock movement).
        /// Default 90.</summary>
        public int StagnantDaysThreshold { get; set; } = 90;

        /// <summary>
        /// The count and value are stored separately from TopStagnantItems, so they do not have to
        /// match the list's length or total.
        /// </summary>
        public int StagnantItemsCount { get; set; }
        public decimal StagnantItemsValue { get; set; }
        public decimal StagnantValuePct { get; set; }
        public List<DaqiqStagnantItem> TopStagnantItems { get; set; } = new List<DaqiqStagnantItem>();

        /// <summary>Count of stock lines below their reorder threshold.</summary>
        public int BelowReorderCount { get; set; }
        /// <summary>
        /// BelowReorderCount is a separate field, so it is not derived from this list's Count.
        /// </summary>
        public List<DaqiqReorderItem> BelowReorderItems { get; set; } = new List<DaqiqReorderItem>();

        public string StockReportSource { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>Provenance of the reconciliation figures.</summary>
        public string ReconciliationSource { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>Inventory subledger value as of the last day of the period.</summary>
        public decimal InventoryValueSubledgerAsOf { get; set; }

        /// <summary>Inventory ledger value as of the last day of the period.</summary>
        public decimal InventoryLedgerValueAsOf { get; set; }

        public decimal InventoryReconcilingEntries { get; set; }

        /// <summary>Difference between the ledger and subledger inventory values.</summary>
        public decimal InventoryLedgerDifference { get; set; }

        /// <summary>True when every datum the reconciliation needs was loaded
        /// successfully.</summary>
        public bool IsReconciliationAvailable { get; set; }

        /// <summary>True when the inventory difference is within the tolerance.</summary>
        public bool IsInventoryReconciled { get; set; }
        /// <summary>
        /// IsInventoryReconciled compares InventoryLedgerDifference against this tolerance. For
        /// example, a ledger value of 120,500 against a subledger value of 120,000 gives a
        /// difference of 500, which is reconciled at a tolerance of 1,000. These figures apply only
        /// when IsReconciliationAvailable is true.
        /// </summary>
        public decimal InventoryReconciliationTolerance { get; set; }
        public int ReconciliationAccountsCount { get; set; }

        /// <summary>Cost of sales cross-check between the ledger and the issues.</summary>
        public bool IsCogsReconciled { get; set; }
        public decimal CogsLedgerPeriod { get; set; }
        public decimal CogsIssuesPeriod { get; set; }
        /// <summary>
        /// This is the gap between CogsLedgerPeriod and CogsIssuesPeriod. For example, 80,000
        /// against 79,200 gives 800.
        /// </summary>
        public decimal CogsDifference { get; set; }
    }

    /// <summary>A top sales/profit row for one item.</summary>
    public sealed class DaqiqTopItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = Localization2.UiStrings.EmptyValueText();
        public decimal Sales { get; set; }
        public decimal Cost { get; set; }
        public decimal Profit { get; set; }
        public decimal Quantity { get; set; }
        public decimal MarginPct { get; set; }
    }

    /// <summary>
    /// The same row type serves customers by sales, customers by debt and cost centers. Over90
    /// applies to the debt ranking.
    /// </summary>
    public sealed class DaqiqTopParty
    {
        public int Id { get; set; }
        public string Name { get; set; } = Localization2.UiStrings.EmptyValueText();
        public decimal Amount { get; set; }
        public decimal Over90 { get; set; }
    }

    /// <summary>
    /// All lists start empty rather than null, so an unavailable section still serializes with
    /// empty arrays.
    /// </summary>
    public sealed class DaqiqTopPerformersSection : DaqiqInsightSectionBase
    {
        public List<DaqiqTopItem> TopItemsBySales { get; set; } = new List<DaqiqTopItem>();
        public List<DaqiqTopItem> TopItemsByProfit { get; set; } = new List<DaqiqTopItem>();
        public List<DaqiqTopParty> TopCustomersBySales { get; set; } = new List<DaqiqTopParty>();
        public List<DaqiqTopParty> TopCustomersByDebt { get; set; } = new List<DaqiqTopParty>();
        public List<DaqiqTopParty> TopCostCenters { get; set; } = new List<DaqiqTopParty>();
    }

    /// <summary>One month of revenue/profit for the trend line.</summary>
    public sealed class DaqiqMonthPoint
    {
        public int Year { get; set; }
        public int Month { get; set; }
        /// <summary>
        /// Year and Month identify the point. Label is display text only.
        /// </summary>
        public string Label { get; set; } = Localization2.UiStrings.EmptyValueText();
        public decimal Sales { get; set; }
        public decimal GrossProfit { get; set; }
    }

    public sealed class DaqiqTrendSection : DaqiqInsightSectionBase
    {
        /// <summary>Months of the trend line.</summary>
        public List<DaqiqMonthPoint> Months { get; set; } = new List<DaqiqMonthPoint>();
    }

    /// <summary>One future month with its expected sales and a confidence band.</summary>
    public sealed class DaqiqForecastPoint
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public string Label { get; set; } = Localization2.UiStrings.EmptyValueText();
        public decimal Expected { get; set; }
        public decimal LowerBound { get; set; }
        public decimal UpperBound { get; set; }
        public decimal SeasonalFactor { get; set; }
    }

    public sealed class DaqiqForecastSection : DaqiqInsightSectionBase
    {
        /// <summary>
        /// MinimumMonthsRequired defaults to 6, and MonthsUsed records what the trend actually had.
        /// When HasForecast is false, NoForecastReason carries the explanation.
        /// </summary>
        public bool HasForecast { get; set; }

        /// <summary>How many historical months the trend actually used.</summary>
        public int MonthsUsed { get; set; }
        public int MinimumMonthsRequired { get; set; } = 6;

        /// <summary>Statistical method label.</summary>
        public string Method { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>Why no forecast was produced. Empty when a forecast was produced.</summary>
        public string NoForecastReason { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>
        /// Slope, Intercept, RSquared and StandardError describe the fitted trend named by Method.
        /// They are meaningful only when HasForecast is true.
        /// </summary>
        public decimal Slope { get; set; }
        public decimal Intercept { get; set; }
        public decimal RSquared { get; set; }
        public decimal StandardError { get; set; }
        public List<DaqiqForecastPoint> Points { get; set; } = new List<DaqiqForecastPoint>();
    }

    /// <summary>One deterministic finance/controller warning.</summary>
    public sealed class DaqiqWarning
    {
        public string Code { get; set; } = Localization2.UiStrings.EmptyValueText();
        public string Title { get; set; } = Localization2.UiStrings.EmptyValueText();
        public string Message { get; set; } = Localization2.UiStrings.EmptyValueText();
        /// <summary>
        /// Severity is free text rather than an enum, so producers and consumers must agree on its
        /// values.
        /// </summary>
        public string Severity { get; set; } = Localization2.UiStrings.KA();

        /// <summary>Key behind the message.</summary>
        public string Source { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>Human-readable source label for the UI.</summary>
        public string DisplaySource { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>Measured value backing the rule.</summary>
        public decimal Value { get; set; }
    }

    /// <summary>
    /// Structured warnings as typed, severity-tagged records.
    /// </summary>
    public sealed class DaqiqWarningsSection : DaqiqInsightSectionBase
    {
        /// <summary>
        /// The list starts empty. An empty list does not by itself mean the section was
        /// unavailable, because that is tracked by IsAvailable.
        /// </summary>
        public List<DaqiqWarning> Warnings { get; set; } = new List<DaqiqWarning>();

        /// <summary>Invoices that are not yet posted.</summary>
        public int UnpostedInvoicesCount { get; set; }

        /// <summary>Trial balance |debit - credit| at period end; zero means balanced.</summary>
        public decimal TrialBalanceDifference { get; set; }
    }

    /// <summary>
    /// The complete financial-health packet handed to Daqiq.
    /// </summary>
    public sealed class DaqiqInsightsPacket
    {
        /// <summary>
        /// This value is computed rather than stored. Every packet reports the same value, and
        /// callers cannot set it.
        /// </summary>
        public string PacketVersion => "2";

        /// <summary>
        /// Every section is created up front, so a fresh packet has no null sections and each one
        /// starts with IsAvailable true. A builder that fails on a section has to call
        /// MarkUnavailable rather than leave the defaults in place.
        /// </summary>
        public DaqiqIdentitySection Identity { get; set; } = new DaqiqIdentitySection();
        public DaqiqPerformanceSection Performance { get; set; } = new DaqiqPerformanceSection();
        public DaqiqLiquiditySection Liquidity { get; set; } = new DaqiqLiquiditySection();
        public DaqiqInventorySection Inventory { get; set; } = new DaqiqInventorySection();
        public DaqiqTopPerformersSection TopPerformers { get; set; } = new DaqiqTopPerformersSection();
        public DaqiqTrendSection Trend { get; set; } = new DaqiqTrendSection();
        public DaqiqForecastSection Forecast { get; set; } = new DaqiqForecastSection();
        public DaqiqWarningsSection Warnings { get; set; } = new DaqiqWarningsSection();

        /// <summary>Source of each metric, keyed by a stable identifier.</summary>
        public Dictionary<string, string> MetricSources { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Per-section error text captured while building.</summary>
        public Dictionary<string, string> SectionErrors { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How long the build took, in milliseconds.</summary>
        public long BuildDurationMs { get; set; }
    }
}
