/*
 * Holds a statement's prepared print table, its balance note, its detail and summary rows, and the
 * amount format used for display and printing.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;

namespace ProjectReports
{
    /// <summary>
    /// بيانات كشف الحساب المعدّة للعرض والطباعة.
    /// </summary>
    internal sealed class StatementPrintData
    {
        internal DataTable PrintTable;
        internal string BalanceNote;
        internal readonly List<StatementRow> Rows = new List<StatementRow>();
        internal readonly List<StatementRow> Summaries = new List<StatementRow>();
        /// <summary>
        /// The default is two decimal places. Each instance gets its own format, which can be
        /// replaced.
        /// </summary>
        internal ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
