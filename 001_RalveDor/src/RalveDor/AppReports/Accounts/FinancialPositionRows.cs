namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs (statement row codes): each member returns its own name; nothing is decoded.</summary>
    public static class FinancialPositionRows
    {
        public const string CurrentAssetsTotalCode = nameof(CurrentAssetsTotalCode);
        public const string LiabilitiesTotalCode = nameof(LiabilitiesTotalCode);
        public const string NonCurrentLiabilitiesTotalCode = nameof(NonCurrentLiabilitiesTotalCode);
        public const string TotalAssetsCode = nameof(TotalAssetsCode);
    }
}
