namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class ScheduleDataTableExtendedPropertyNames
    {
        internal const string CurrentTotal = nameof(CurrentTotal);
        internal const string UseSpecificStatementAmount = nameof(UseSpecificStatementAmount);
    }
}
