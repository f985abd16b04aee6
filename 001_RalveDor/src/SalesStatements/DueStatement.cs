/*
 * Holds one due-statement result: the printable source table, detail rows, an optional total row,
 * a details flag and an amount format.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;

namespace SalesStatements
{
    internal sealed class DueStatement
    {
        public DataTable PrintTable;
        public StatementRow Total;
        public bool Details;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        /// <summary>
        /// Starts with a fixed amount format until one is assigned.
        /// </summary>
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
