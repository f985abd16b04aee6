/*
 * Carries one statement report's data: the print table, transaction and project counts, total
 * cost, detail and summary rows, and the amount format.
 */
using System.Collections.Generic;
using RalveDor.AppForms.WpfNative.Reports;

namespace ProjectReports
{
    internal sealed class StatementData3
    {
        public System.Data.DataTable PrintTable;
        public int Transactions, Projects;
        public decimal TotalCost;
        /// <summary>
        /// Both lists are readonly, so callers fill them in place rather than reassigning them.
        /// </summary>
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Summaries = new List<StatementRow>();
        public RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.FromDecimals(2, true, true);
    }
}
