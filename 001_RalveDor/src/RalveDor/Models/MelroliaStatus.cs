namespace RalveDor.Models
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaStatus
    {
        public const string FailedStatus = nameof(FailedStatus);
        public const string NotApplicableIndicator = nameof(NotApplicableIndicator);
        public const string OK = nameof(OK);
    }
}
