/*
 * Holds one set of dashboard values for a fiscal year, cost center and as-of date: an item count,
 * decimal money and quantity totals, and three data tables, all freely settable.
 */
using System;
using System.Data;

namespace RalveDor.Classes
{
    public sealed class HomeDashboardSnapshot
    {
        public int FiscalYearId { get; set; }
        public int CostCenterId { get; set; }
        public DateTime AsOfDate { get; set; }
        public int ItemsCount { get; set; }
        public decimal CashValue { get; set; }
        public decimal InventoryValue { get; set; }
        public decimal ReceivablesValue { get; set; }
        public decimal AccountsPayableValue { get; set; }
        /// <summary>
        /// Decimal, so quantities can be fractional.
        /// </summary>
        public decimal TotalQuantities { get; set; }
        /// <summary>
        /// Profit and asset totals are stored as assigned; nothing here derives them from revenue,
        /// costs or other fields.
        /// </summary>
        public decimal Revenue { get; set; }
        public decimal Cogs { get; set; }
        public decimal TotalOpex { get; set; }
        public decimal OtherExpenses { get; set; }
        public decimal NetProfit { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal NonCurrentAssets { get; set; }
        public decimal CurrentAssets { get; set; }
        public decimal TotalAssets { get; set; }
        public decimal Liabilities { get; set; }
        public decimal Equity { get; set; }
        public DataTable IncomeTable { get; set; }
        public DataTable PositionTable { get; set; }
        /// <summary>
        /// TrendPeriods starts as an empty named table, so it is non-null even if never set, unlike
        /// IncomeTable and PositionTable.
        /// </summary>
        public DataTable TrendPeriods { get; set; } = new DataTable(Localization2.UiStrings.CtO());
    }
}
