namespace RalveDor.Classes
{
    /// <summary>Hidden column names and captions named by HomeTabDataService.cs (its SQL) and
    /// RptComprehensiveIncomeComparison.cs (its grid captions): each returns its own name; nothing is decoded.</summary>
    internal static class Columns
    {
        internal const string AccNo = nameof(AccNo);
        internal const string CostCenterId = nameof(CostCenterId);
        internal const string FyId = nameof(FyId);
        internal const string ItemTrans = nameof(ItemTrans);
        internal const string TransactionDate = nameof(TransactionDate);
        internal const string ChangePercent = nameof(ChangePercent);
        internal const string CurrentPeriod = nameof(CurrentPeriod);
        internal const string Difference = nameof(Difference);
        internal const string Disclosure = nameof(Disclosure);
        internal const string IncomeItem = nameof(IncomeItem);
        internal const string PreviousPeriod = nameof(PreviousPeriod);
        internal const string Statement = nameof(Statement);
    }
}
