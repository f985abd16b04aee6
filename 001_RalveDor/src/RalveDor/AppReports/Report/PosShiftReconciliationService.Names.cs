namespace RalveDor.AppReports.Report
{
    // Column names, summary captions and the error severity the shift reconciliation screen reads from
    // this service's tables, whose text was not shipped: each returns its own name.
    public sealed partial class PosShiftReconciliationService
    {
        public const string ColumnCashAccountID = "ColumnCashAccountID";
        public const string ColumnCashAccountName = "ColumnCashAccountName";
        public const string ColumnCashBalance = "ColumnCashBalance";
        public const string ColumnCountedCash = "ColumnCountedCash";
        public const string ColumnSeverity = "ColumnSeverity";
        public const string ColumnTitle = "ColumnTitle";
        public const string ColumnMessage = "ColumnMessage";
        public const string SeverityError = "SeverityError";
        public const string CaptionOpeningCashPosted = "CaptionOpeningCashPosted";
        public const string CaptionCashPayments = "CaptionCashPayments";
        public const string CaptionShiftOverShort = "CaptionShiftOverShort";
    }
}
