namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by CashFlowStatementService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class StatementLabels
    {
        internal const string ManualBalancesIssue = nameof(ManualBalancesIssue);
        internal const string ManualBalancesMode = nameof(ManualBalancesMode);
        internal const string ReasonAllocationGap = nameof(ReasonAllocationGap);
        internal const string ReasonGrossMismatch = nameof(ReasonGrossMismatch);
    }
}
