using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;

namespace SalesStatements
{
    /// <summary>
    /// One loaded income statement: its print table, grid rows with the pinned last total, the
    /// resolved comparison and captions, and the checks run on it.
    /// </summary>
    internal sealed class StatementPrintModel
    {
        public bool Comprehensive;
        public DataTable PrintTable;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public StatementRow Pinned;
        public IEnumerable<ReportColumnDefinition> Columns;
        public ReportComparisonResolution Comparison;
        public ReportValidationState Validation = ReportValidationState.Empty;
        public ReconciliationReport Reconciliation;
        public string CurrentCaption;
        public string PreviousCaption;
        public string SubTitle;
        public string NonControllingInterestsNote;
        public bool HasNotes;
        public bool SequentialDisclosures;
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
