/*
 * Carries one project statement load: the source DataTable for printing, the built statement rows
 * and summary rows, and an amount format that starts as a two-decimal default.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;

namespace ProjectReports
{
    internal sealed class ProjectStatementResult2
    {
        public DataTable PrintTable;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Summaries = new List<StatementRow>();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
