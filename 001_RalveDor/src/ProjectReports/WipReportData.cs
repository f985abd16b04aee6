/*
 * Holds one loaded result for the WIP balances report: the source table kept for printing, the
 * grid's leaf and summary rows, an amount format starting at two decimals, and a count of rows
 * with no account code.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;

namespace ProjectReports
{
    internal sealed class WipReportData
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

        public int MissingAccounts;
    }
}
