/*
 * Mutable holder that keeps a client statement's data, its print table, its detail and summary
 * rows, amount formatting and validation state together in one object.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;

namespace ProjectReports
{
    internal sealed class StatementPrintModel
    {
        public ProjectClientStatement Data;
        public DataTable PrintTable;
        /// <summary>
        /// The list references are fixed, but their contents can be filled and cleared freely.
        /// </summary>
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Summaries = new List<StatementRow>();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public ReportValidationState Validation = ReportValidationState.Empty;
    }
}
