/*
 * Data-transfer shapes for a home tab summary. HomeTabSummaryDto carries its selection keys and
 * as-of date, load details and names, and a failure set. It also nests KPI and financial figure
 * objects and several point lists for charts. Every nested object and list starts non-null, so a
 * partly filled summary can be read without null checks.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.Classes
{
    public sealed class HomeTabSummaryDto
    {
        public int FiscalYearId { get; set; }
        public int CostCenterId { get; set; }
        public DateTime AsOfDate { get; set; }
        public DateTime LoadedAt { get; set; }
        public string CompanyName { get; set; }
        public string CurrencyName { get; set; }
        public DaqiqCardFailureSet Failures { get; set; } = new DaqiqCardFailureSet();
        public HomeTabKpiDto Kpis { get; set; } = new HomeTabKpiDto();
        public HomeTabFinancialSummaryDto Financial { get; set; } = new HomeTabFinancialSummaryDto();
        public List<HomeTabChartPointDto> IncomeBreakdown { get; set; } = new List<HomeTabChartPointDto>();
        public List<HomeTabTrendPointDto> Trend { get; set; } = new List<HomeTabTrendPointDto>();
        public List<HomeTabChartPointDto> MainIndicators { get; set; } = new List<HomeTabChartPointDto>();
        public List<HomeTabChartPointDto> FinancialPositionBreakdown { get; set; } = new List<HomeTabChartPointDto>();
    }

    public sealed class HomeTabKpiDto
    {
        /// <summary>
        /// ItemsCount is the only integer figure, and the rest are decimal amounts or quantities.
        /// </summary>
        public int ItemsCount { get; set; }
        public decimal CashValue { get; set; }
        public decimal InventoryValue { get; set; }
        public decimal ReceivablesValue { get; set; }
        public decimal TotalQuantities { get; set; }
        public decimal AccountsPayableValue { get; set; }
    }

    public sealed class HomeTabFinancialSummaryDto
    {
        public decimal Revenue { get; set; }
        public decimal CostOfGoodsSold { get; set; }
        public decimal OperatingExpenses { get; set; }
        public decimal OtherExpenses { get; set; }
        public decimal NetProfit { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal NonCurrentAssets { get; set; }
        public decimal CurrentAssets { get; set; }
        public decimal TotalAssets { get; set; }
        public decimal Liabilities { get; set; }
        public decimal OtherLiabilities { get; set; }
        public decimal Equity { get; set; }
        public decimal RegulatoryDeferralDebit { get; set; }
        public decimal RegulatoryDeferralCredit { get; set; }
        /// <summary>
        /// The two ratios are nullable, unlike the other figures, so an absent ratio can be told
        /// apart from zero, and both default to null.
        /// </summary>
        public decimal? NetProfitMargin { get; set; }
        public decimal? EquityToAssetsRatio { get; set; }
    }

    public sealed class HomeTabChartPointDto
    {
        /// <summary>
        /// Value holds the number and DisplayText a separate string, so the shown label need not be
        /// derived from Value.
        /// </summary>
        public string Argument { get; set; }
        public decimal Value { get; set; }
        public string DisplayText { get; set; }
    }

    public sealed class HomeTabTrendPointDto
    {
        /// <summary>
        /// Each trend point pairs one period label with two values, revenue and expenses, giving
        /// two series over the same argument.
        /// </summary>
        public string PeriodLabel { get; set; }
        public decimal Revenue { get; set; }
        public decimal Expenses { get; set; }
    }
}
