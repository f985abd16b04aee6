/*
 * Plain data holders for one dashboard period's financial figures: income-statement totals,
 * cash-flow totals with opening and closing cash, working-capital balances, ledger posting counts
 * and a list of issues collected while the figures were gathered. The only computed members are
 * the expense totals, the working-capital averages and the unposted-head count; every other value
 * is whatever the code filling the snapshot assigns.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.Classes {
    public sealed class DashboardFinancialSnapshot {
        public int FiscalYearId { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }

        public decimal Revenue { get; set; }
        public decimal CostOfSales { get; set; }
        public decimal ProjectDirectCost { get; set; }
        public decimal OperatingExpense { get; set; }
        public decimal OtherExpense { get; set; }
        public decimal IncomeTax { get; set; }

        /// <summary>سود یا زیان قبل از مالیات، دقیقاً مشابه صورت سود و زیان.</summary>
        public decimal NetProfitBeforeTax { get; set; }
        /// <summary>سود یا زیان پس از مالیات، دقیقاً مشابه صورت سود و زیان.</summary>
        public decimal NetProfitAfterTax { get; set; }

        public decimal CFO { get; set; }
        public decimal CFI { get; set; }
        public decimal CFF { get; set; }
        public decimal FreeCashFlow { get; set; }
        public decimal CashStart { get; set; }
        public decimal CashEnd { get; set; }
        public decimal CashDelta { get; set; }

        /// <summary>
        /// Adds only the three pre-tax expense lines, so ProjectDirectCost is not part of it; for
        /// example, CostOfSales 100, OperatingExpense 40 and OtherExpense 10 give 150 whatever the
        /// project cost is.
        /// </summary>
        public decimal TotalExpenseBeforeTax =>
            CostOfSales + OperatingExpense + OtherExpense;
        /// <summary>
        /// Puts IncomeTax on top of the pre-tax total, so the figures above with IncomeTax 15 give
        /// 165.
        /// </summary>
        public decimal TotalExpenseAfterTax =>
            TotalExpenseBeforeTax + IncomeTax;

        public DateTime FiscalYearStart { get; set; }
        public int DaysInPeriod { get; set; }
        public bool IsYearToDate { get; set; }

        public DashboardWorkingCapital WorkingCapital { get; set; }
        public DashboardLedgerCoverage Coverage { get; set; }
        /// <summary>
        /// The list is created with the snapshot and has no setter, so callers add issues to this
        /// same list instead of replacing it.
        /// </summary>
        public List<DashboardSourceIssue> SourceIssues { get; } =
            new List<DashboardSourceIssue>();

        /// <summary>
        /// Nullable, so an absent ledger cash figure can be told apart from a zero balance.
        /// </summary>
        public decimal? LedgerCashClosing { get; set; }
    }

    public sealed class DashboardWorkingCapital {
        public decimal ReceivablesOpening { get; set; }
        public decimal ReceivablesClosing { get; set; }
        public decimal PayablesOpening { get; set; }
        public decimal PayablesClosing { get; set; }
        public decimal InventoryOpening { get; set; }
        public decimal InventoryClosing { get; set; }
        public decimal CreditSales { get; set; }
        public decimal CreditPurchases { get; set; }

        /// <summary>
        /// Mean of opening and closing, rounded to two decimals with midpoints away from zero; for
        /// example, opening 0.01 and closing 0 give 0.005, which rounds to 0.01.
        /// </summary>
        public decimal AverageReceivables =>
            Math.Round((ReceivablesOpening + ReceivablesClosing) / 2m, 2, MidpointRounding.AwayFromZero);
        public decimal AveragePayables =>
            Math.Round((PayablesOpening + PayablesClosing) / 2m, 2, MidpointRounding.AwayFromZero);
        public decimal AverageInventory =>
            Math.Round((InventoryOpening + InventoryClosing) / 2m, 2, MidpointRounding.AwayFromZero);

        public string ReceivablesFamily { get; set; } = string.Empty;
        public string PayablesFamily { get; set; } = string.Empty;
        public string InventoryFamily { get; set; } = string.Empty;
    }

    public sealed class DashboardLedgerCoverage {
        public int AllHeads { get; set; }
        public int PostedHeads { get; set; }
        public int SaleDocuments { get; set; }
        /// <summary>
        /// Clamped at zero, so PostedHeads above AllHeads yields 0 rather than a negative count; 10
        /// heads with 7 posted give 3.
        /// </summary>
        public int UnpostedHeads => Math.Max(0, AllHeads - PostedHeads);
    }

    public sealed class DashboardSourceIssue {
        public string Source { get; set; } = string.Empty;
        /// <summary>
        /// Issues added without a severity keep "info".
        /// </summary>
        public string Severity { get; set; } = "info";
        public string Code { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
