/*
 * Carry the input, per-row figures and totals of an installment profit report; beyond holding
 * values they only compute total profit as goods margin plus interest earned.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.Models
{
    public sealed class InstallmentProfitQuery
    {
        public InstallmentProfitDimension Dimension;
        /// <summary>
        /// Both defaults come from the local clock when the query is created and span the past
        /// month up to today.
        /// </summary>
        public DateTime DateFrom = DateTime.Today.AddMonths(-1);
        public DateTime DateTo = DateTime.Today;
        public bool ActivePlansOnly = true;

        public int AccountId;
    }

    public sealed class InstallmentProfitRow
    {
        public string Key = string.Empty;
        public string SubText = string.Empty;
        public decimal NetSalesBC;
        public decimal CostBC;
        public decimal GoodsMarginBC;
        public decimal InterestEarnedBC;
        /// <summary>
        /// Pending interest is kept apart and is not included in TotalProfitBC.
        /// </summary>
        public decimal InterestPendingBC;
        public int LinesWithoutCost;

        public decimal TotalProfitBC => GoodsMarginBC + InterestEarnedBC;
    }

    public sealed class InstallmentProfitResult
    {
        public bool Ok = true;
        public string Message = string.Empty;
        public List<InstallmentProfitRow> Rows = new List<InstallmentProfitRow>();
        public decimal TotalNetSalesBC;
        public decimal TotalCostBC;
        public decimal TotalGoodsMarginBC;
        public decimal TotalInterestEarnedBC;
        public decimal TotalInterestPendingBC;
        public int TotalLinesWithoutCost;

        /// <summary>
        /// Same rule as the row: pending interest stays out of the total.
        /// </summary>
        public decimal TotalProfitBC => TotalGoodsMarginBC + TotalInterestEarnedBC;
    }
}
