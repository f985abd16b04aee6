namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs (statement roots and captions): each member returns its own name; nothing is decoded.</summary>
    public static class FinancialStatementRoots
    {
        public const string ExpensesTotal = nameof(ExpensesTotal);
        public const string IncomeStatementAllowancesTotal = nameof(IncomeStatementAllowancesTotal);
        public const string IncomeStatementFinanceCostTotal = nameof(IncomeStatementFinanceCostTotal);
        public const string IncomeStatementGovernmentSubsidiesTotal = nameof(IncomeStatementGovernmentSubsidiesTotal);
        public const string ScheduleConsistencyTotalPrefix = nameof(ScheduleConsistencyTotalPrefix);
        public const string ScheduleCostControlTotalPrefix = nameof(ScheduleCostControlTotalPrefix);
        public const string TotalRevenue = nameof(TotalRevenue);
    }
}
