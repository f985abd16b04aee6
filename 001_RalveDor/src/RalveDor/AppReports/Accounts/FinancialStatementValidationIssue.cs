/*
 * Holds one finding from financial statement checks: severity, code and message, plus expected,
 * actual and difference amounts with a tolerance and reconciled flag.
 */
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Accounts
{
    public sealed class FinancialStatementValidationIssue
    {
        public FinancialStatementValidationSeverity Severity { get; set; }
        /// <summary>
        /// Code and Message start as the localized empty-value text, while Caption, Details and
        /// RelatedPage default to null.
        /// </summary>
        public string Code { get; set; } = UiStrings.EmptyValueText();
        public string Message { get; set; } = UiStrings.EmptyValueText();
        /// <summary>The reconciliation figures CashFlowStatementService.cs copies from one issue to the next.</summary>
        public string Caption { get; set; }
        public decimal ExpectedAmount { get; set; }
        public decimal ActualAmount { get; set; }
        /// <summary>
        /// Nothing is computed here; difference and reconciled state are stored as given.
        /// </summary>
        public decimal DifferenceAmount { get; set; }
        public decimal Tolerance { get; set; }
        public bool IsReconciled { get; set; }
        public string Details { get; set; }
        public string RelatedPage { get; set; }
    }
}
