namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by ScheduleDisclosureHelper.ContractRevenue.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class AccountsReportColumnNames
    {
        internal const string RowCode = nameof(RowCode);
        internal const string RowValue = nameof(RowValue);
    }
}
