namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptComprehensiveIncomeComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class ItemTypes
    {
        internal const string GrossProfit = nameof(GrossProfit);
        internal const string IntermediateHeader = nameof(IntermediateHeader);
        internal const string NetResult = nameof(NetResult);
    }
}
