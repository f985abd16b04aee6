namespace RalveDor.AppReports.Common
{
    /// <summary>Hidden-string holder named by CpaAuditWorkingPaperService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class EquityAccountCodes
    {
        internal const string RetainedEarnings = nameof(RetainedEarnings);
        internal const string RetainedEarningsProfit = nameof(RetainedEarningsProfit);
    }
}
