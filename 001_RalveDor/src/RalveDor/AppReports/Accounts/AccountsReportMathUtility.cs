namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by ScheduleDisclosureHelper.ContractRevenue.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class AccountsReportMathUtility
    {
        internal const string ActualProjectResultsAccountCode = nameof(ActualProjectResultsAccountCode);
    }
}
