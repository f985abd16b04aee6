namespace RalveDor.AppReports.Accounts
{
    /// <summary>Report column names named by their callers (insights, trial balance): each name is its own name.</summary>
    public static class ReportColumns
    {
        public const string CaptionOrDefault = nameof(CaptionOrDefault);
        public const string Current = nameof(Current);
        public const string CurrentBalance = nameof(CurrentBalance);
        public const string Prior = nameof(Prior);
        public const string PriorBalance = nameof(PriorBalance);
        public const string SignedCurrent = nameof(SignedCurrent);
        public const string StatementCurrentBalanceType = nameof(StatementCurrentBalanceType);
    }
}
