namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptCashFlowComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class SourceVoucherReconciliationService
    {
        internal const string SourceMissingExtendedPropertyKey = nameof(SourceMissingExtendedPropertyKey);
    }
}
