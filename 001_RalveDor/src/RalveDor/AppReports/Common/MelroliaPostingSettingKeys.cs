namespace RalveDor.AppReports.Common
{
    /// <summary>Hidden-string holder named by CpaAuditWorkingPaperService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaPostingSettingKeys
    {
        internal const string RuleAccumulatedActivityCreditBalance = nameof(RuleAccumulatedActivityCreditBalance);
        internal const string RuleCurrentYearActivity = nameof(RuleCurrentYearActivity);
        internal const string RuleIncomeTax = nameof(RuleIncomeTax);
        internal const string RuleLegalReserve = nameof(RuleLegalReserve);
        internal const string RuleRetainedEarningsDeficit = nameof(RuleRetainedEarningsDeficit);
    }
}
