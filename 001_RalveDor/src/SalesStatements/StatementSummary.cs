/*
 * Holds one statement's result: its detail rows, the total row, flags for which sections and
 * columns to show, the amount format (two decimals by default), and an invoice count.
 */
using System.Collections.Generic;
using RalveDor.AppForms.WpfNative.Reports;

namespace SalesStatements
{
    internal sealed class StatementSummary
    {
        public StatementRow Total;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public bool Detailed;
        public bool ShowInventory;
        public bool ShowCost;
        public bool ShowProfit;
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public int InvoiceCount;
    }
}
