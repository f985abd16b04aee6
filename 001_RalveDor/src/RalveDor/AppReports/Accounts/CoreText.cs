namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by FinancialStatementValidation.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class CoreText
    {
        internal const string PortalMoreReasonsFormat = nameof(PortalMoreReasonsFormat);
        internal const string WorkspaceStatementReportNotApprovedBanner = nameof(WorkspaceStatementReportNotApprovedBanner);
    }
}
