namespace RalveDor.Models
{
    /// <summary>Hidden-string holder named by the reconciliation and validation services: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaValidationStatus
    {
        public const string NeedsReviewStatus = nameof(NeedsReviewStatus);
    }
}
