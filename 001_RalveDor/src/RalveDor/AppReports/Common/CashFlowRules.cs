namespace RalveDor.AppReports.Common
{
    /// <summary>Hidden document types and markers named by CashFlowStatementService.VoucherWalk.cs: each member returns its own name; nothing is decoded.</summary>
    public static class CashFlowRules
    {
        public const string AutoMonthlyPrefix = nameof(AutoMonthlyPrefix);
        public const string ClosingDocTypeA = nameof(ClosingDocTypeA);
        public const string ClosingDocTypeB = nameof(ClosingDocTypeB);
        public const string ClosingMarkerToken = nameof(ClosingMarkerToken);
    }
}
