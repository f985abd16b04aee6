namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class ScheduleColumnNames
    {
        internal const string AccountCode = nameof(AccountCode);
        internal const string Amount = nameof(Amount);
        internal const string CaptionEn = nameof(CaptionEn);
        internal const string CurrentAmount = nameof(CurrentAmount);
        internal const string CurrentReporting = nameof(CurrentReporting);
        internal const string IsTotal = nameof(IsTotal);
        internal const string LineNumber = nameof(LineNumber);
    }
}
