namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptCashFlowComparison.cs (its table property keys): each member returns its own name; nothing is decoded.</summary>
    public static class FinancialStatementReconciliation
    {
        public const string BalanceDifferenceExtendedPropertyKey = nameof(BalanceDifferenceExtendedPropertyKey);
        public const string BalanceMessageExtendedPropertyKey = nameof(BalanceMessageExtendedPropertyKey);
        public const string ClosingCashExtendedPropertyKey = nameof(ClosingCashExtendedPropertyKey);
        public const string IsBalancedExtendedPropertyKey = nameof(IsBalancedExtendedPropertyKey);
        public const string OpeningCashExtendedPropertyKey = nameof(OpeningCashExtendedPropertyKey);
    }
}
