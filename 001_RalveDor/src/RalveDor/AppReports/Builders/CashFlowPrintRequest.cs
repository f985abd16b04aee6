/*
 * Holds the settings for printing a cash flow statement: the method and captions fixed at
 * construction, plus optional comparison data and row filtering set afterwards. WithComparison
 * attaches prior-period data only when it passes a shape check, and HasComparison tells callers
 * whether that data also has the two columns they need.
 */
using System;
using System.Data;
using RalveDor.AppReports.Accounts;

namespace RalveDor.AppReports.Builders {

    public sealed class CashFlowPrintRequest : StatementPrintRequest {
        public CashFlowPrintRequest(StatementPrintTemplate template, CashFlowStatementService.CashFlowMethod method, string title, string subTitle, string officialPeriodCaption, string companyName)
            : base(template, companyName) {
            Method = method;
            Title = title;
            SubTitle = subTitle;
            OfficialPeriodCaption = officialPeriodCaption;
        }

        public CashFlowStatementService.CashFlowMethod Method { get; }
        public string Title { get; }
        public string SubTitle { get; }
        public string OfficialPeriodCaption { get; }

        /// <summary>
        /// Set directly or through WithComparison; null means no comparison.
        /// </summary>
        public DataTable Comparison { get; set; }
        public string PreviousCaption { get; set; }
        public bool HideZeroRows { get; set; }

        /// <summary>
        /// Returns the same instance so calls can be chained. A null or rejected table leaves any
        /// earlier Comparison and PreviousCaption untouched.
        /// </summary>
        public CashFlowPrintRequest WithComparison(DataTable comparison, string previousCaption) {
            var shape = comparison == null || !comparison.ExtendedProperties.Contains(Localization2.UiStrings.Dfl()) ? null : comparison.ExtendedProperties[Localization2.UiStrings.Dfl()];
            // A shape property that matches the marker, ignoring case, rejects the table.
            if (comparison != null && !string.Equals(Convert.ToString(shape), Localization2.UiStrings.Caz(), StringComparison.OrdinalIgnoreCase)) {
                Comparison = comparison;
                PreviousCaption = previousCaption;
            }
            return this;
        }

        internal bool HasComparison {
            get {
                // Both columns must exist; a table lacking either counts as no comparison.
                return Comparison != null && Comparison.Columns.Contains(Localization2.UiStrings.bpU()) && Comparison.Columns.Contains(Localization2.UiStrings.DGm());
            }
        }

        public CashFlowStatementService.CashFlowLayoutMode LayoutMode {
            // Worked out on each read from the base class flag.
            get { return IsOfficial ? CashFlowStatementService.CashFlowLayoutMode.Official : CashFlowStatementService.CashFlowLayoutMode.Analytical; }
        }
    }
}
