/*
 * Holds statement rows, an optional grand total, cost/profit visibility flags and an amount format
 * defaulting to FromDecimals(2, true, true).
 */
using RalveDor.AppForms.WpfNative.Reports;
using System.Collections.Generic;

namespace SalesStatements
{
    internal sealed class StatementResult
    {
        public StatementRow Total;
        public bool ShowCost;
        public bool ShowProfit;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
