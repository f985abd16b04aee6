/*
 * Holds the state of one sales statement report as public, mutable fields with defaults and no
 * behaviour of its own, for callers to fill in and read.
 */
using System.Collections.Generic;

namespace SalesStatements
{
    internal sealed class StatementReport
    {
        public System.Data.DataTable PrintTable;
        public RalveDor.AppForms.WpfNative.Reports.StatementRow Pinned;
        public RalveDor.AppReports.Accounts.ReconciliationReport Reconciliation;
        public bool HasThirdColumn, Interim, InterimApplied, SummaryLayout, SequentialDisclosures, HasNotes;
        /// <summary>
        /// Rows is readonly, so its list cannot be replaced, only filled or cleared; Columns,
        /// unlike it, may be reassigned outright.
        /// </summary>
        public readonly List<RalveDor.AppForms.WpfNative.Reports.StatementRow> Rows = new List<RalveDor.AppForms.WpfNative.Reports.StatementRow>();
        public List<RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition> Columns = new List<RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition>();
        /// <summary>
        /// Comparison, Format and Validation start from the Disabled, Base and Empty values rather
        /// than null.
        /// </summary>
        public RalveDor.AppForms.WpfNative.Reports.ReportComparisonResolution Comparison = RalveDor.AppForms.WpfNative.Reports.ReportComparisonResolution.Disabled();
        public RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.Base();
        public RalveDor.AppForms.WpfNative.Reports.ReportValidationState Validation = RalveDor.AppForms.WpfNative.Reports.ReportValidationState.Empty;
        /// <summary>
        /// Every caption and note starts as an empty string, never null.
        /// </summary>
        public string CurrentCaption = "", PreviousCaption = "", OpeningPreviousCaption = "", SubTitle = "", BalanceNote = "", InterimMismatchNote = "";
    }
}
