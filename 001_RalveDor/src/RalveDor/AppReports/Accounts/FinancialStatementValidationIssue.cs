using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Accounts
{
    public sealed class FinancialStatementValidationIssue
    {
        public FinancialStatementValidationSeverity Severity { get; set; }
        /// <summary>
        /// Code and Message default to UiStrings.EmptyValueText() rather than null.
        /// </summary>
        public string Code { get; set; } = UiStrings.EmptyValueText();
        public string Message { get; set; } = UiStrings.EmptyValueText();
    }
}
