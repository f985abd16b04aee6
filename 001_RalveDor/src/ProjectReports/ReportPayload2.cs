/*
 * Holds a report's print table, detail and summary rows, and an amount format that stays
 * FromDecimals(2, true, true) until it is replaced.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;

namespace ProjectReports
{
    internal sealed class ReportPayload2
    {
        public DataTable PrintTable;

        public readonly List<StatementRow> Rows = new List<StatementRow>();

        public readonly List<StatementRow> Summaries = new List<StatementRow>();

        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
