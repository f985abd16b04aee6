/*
 * Holds the rows, total, column toggles and amount format for one statement.
 */
using System.Collections.Generic;
using RalveDor.AppForms.WpfNative.Reports;
using DevExpress.XtraPrinting;

namespace SalesStatements
{
    internal sealed class StatementData
    {
        public StatementRow Total;
        public bool ShowInventory;
        public bool ShowCost;
        public bool ShowProfit;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        /// <summary>
        /// Defaults to two decimals unless a caller replaces it.
        /// </summary>
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
