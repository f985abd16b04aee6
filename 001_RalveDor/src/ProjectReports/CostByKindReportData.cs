/*
 * Holds one loaded result for the cost-by-kind report: the source DataTable kept for printing, the
 * leaf rows and summary rows for the grid, and an amount format that starts from two decimal
 * places.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;

namespace ProjectReports
{
    internal sealed class CostByKindReportData
    {
        public DataTable PrintTable;

        public readonly List<StatementRow> Rows = new List<
            StatementRow
        >();

        public readonly List<StatementRow> Summaries = new List<
            StatementRow
        >();

        public ReportAmountFormat Format =
            ReportAmountFormat.FromDecimals(
                2,
                true,
                true
            );
    }
}
