/*
 * Holds the balance-sheet and income figures that FinancialSummaryLoader computes for one fiscal
 * year up to one date. When HasFiscalYear is false, the loader leaves every amount at zero.
 */
using System;

namespace App.Transfers.Views
{
    internal sealed class FinancialSummary
    {
        public decimal CurrentAssets { get; set; }
        public decimal CurrentLiabilities { get; set; }
        public decimal Equity { get; set; }
        public decimal Revenue { get; set; }
        public decimal Expenses { get; set; }
        public decimal NetResult { get; set; }
        /// <summary>
        /// Set by the loader to CurrentAssets minus CurrentLiabilities.
        /// </summary>
        public decimal WorkingCapital { get; set; }
        public decimal CashAndBanks { get; set; }
        public decimal Receivables { get; set; }
        public decimal Inventory { get; set; }
        public decimal Payables { get; set; }
        public int FiscalYearId { get; set; }
        public DateTime AsOfDate { get; set; }
        public bool HasFiscalYear => FiscalYearId > 0;
    }
}
