namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class AuditActions
    {
        public const string InstallmentInterestAmortizationPosted = nameof(InstallmentInterestAmortizationPosted);
        public const string InstallmentInterestAmortizationReversed = nameof(InstallmentInterestAmortizationReversed);
        public const string InstallmentInterestAmortizationRunCancelled = nameof(InstallmentInterestAmortizationRunCancelled);
    }
}
