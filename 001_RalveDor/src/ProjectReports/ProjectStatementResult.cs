using System.Collections.Generic;

namespace ProjectReports
{
    /// <summary>
    /// Result envelope for the project-statement surface: the raw table,
    /// the statement rows, the project count and the amount format.
    /// </summary>
    internal sealed class ProjectStatementResult
    {
        /// <summary>
        /// The raw result table used for printing.
        /// </summary>
        public System.Data.DataTable PrintTable;

        /// <summary>
        /// Readonly, so consumers fill this list and cannot replace it.
        /// </summary>
        public readonly List<RalveDor.AppForms.WpfNative.Reports.StatementRow> Rows
            = new List<RalveDor.AppForms.WpfNative.Reports.StatementRow>();
        public int Projects;
        /// <summary>
        /// Two-decimal format in effect until a loader assigns another.
        /// </summary>
        public RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat Format
            = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.FromDecimals(2, true, true);
    }
}
