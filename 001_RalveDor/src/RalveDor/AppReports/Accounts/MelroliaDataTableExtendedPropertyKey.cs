namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaDataTableExtendedPropertyKey
    {
        internal const string ScheduleContingenciesShouldDisclose = nameof(ScheduleContingenciesShouldDisclose);
        internal const string ScheduleLongTermLoanAmount = nameof(ScheduleLongTermLoanAmount);
        internal const string SchedulePostEmploymentBenefitsAmount = nameof(SchedulePostEmploymentBenefitsAmount);
        internal const string ScheduleRelatedPartyReceivableAmount = nameof(ScheduleRelatedPartyReceivableAmount);
    }
}
