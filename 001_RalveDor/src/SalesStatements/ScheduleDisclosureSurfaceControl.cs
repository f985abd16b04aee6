/*
 * Data holders for a schedule disclosure report, with no behaviour of their own. DisclosureReport
 * carries the main statement's definition, source table, layout, rows, columns, dates, comparison
 * and formatting. It also owns a list of DisclosureSupplement entries, and each entry has its own
 * rows, columns, format and captions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;

namespace SalesStatements
{
    internal sealed class DisclosureSupplement
    {
        /// <summary>
        /// Rows is readonly, so callers fill it in place; Columns can be replaced as a whole.
        /// </summary>
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public List<ReportColumnDefinition> Columns = new List<ReportColumnDefinition>();
        /// <summary>
        /// Amounts default to two decimal places.
        /// </summary>
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public string Title = string.Empty;
        public string GuideCaption = Localization2.UiStrings.Guide();
        public string DescriptionCaption = Localization2.UiStrings.Description();
        public string FootNote = string.Empty;
        public bool ShowCode;
        public StatementRow Pinned;
    }

    internal sealed class DisclosureReport
    {
        public DisclosureDefinition Definition;
        public DataTable Table;
        public ScheduleDisclosureLayout Layout;
        public StatementRow Pinned;
        /// <summary>
        /// Supplements and Rows are readonly lists, so they are filled in place and are never null.
        /// </summary>
        public readonly List<DisclosureSupplement> Supplements = new List<DisclosureSupplement>();
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public List<ReportColumnDefinition> Columns = new List<ReportColumnDefinition>();
        public DateTime AsOf;
        /// <summary>
        /// A null PreviousAsOf means no earlier date is set, and Comparison starts disabled.
        /// </summary>
        public DateTime? PreviousAsOf;
        public ReportComparisonResolution Comparison = ReportComparisonResolution.Disabled();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public bool ShowCode;
        public bool SequentialNumbered;
        /// <summary>
        /// The code column caption defaults to the Guide text, the same as a supplement's
        /// GuideCaption.
        /// </summary>
        public string CodeCaption = Localization2.UiStrings.Guide();
        public string DescriptionCaption = Localization2.UiStrings.Description();
        public string Title = string.Empty;
        public string Note = string.Empty;
        public string ExportNarrativeNote = string.Empty;
        /// <summary>
        /// NoteTone starts at the enum's zero value until it is set.
        /// </summary>
        public ReportValidationStatus NoteTone;
    }
}
