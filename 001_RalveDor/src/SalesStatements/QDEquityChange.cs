namespace SalesStatements
{
    /// <summary>Hidden-string holder named by EquityChangesComparisonReport.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class QDEquityChange
    {
        internal const string _A_Caption = nameof(_A_Caption);
        internal const string _A_Category = nameof(_A_Category);
        internal const string _A_Code = nameof(_A_Code);
        internal const string _A_HasNciMvmt = nameof(_A_HasNciMvmt);
        internal const string _A_RegHeadType = nameof(_A_RegHeadType);
        internal const string _A_Total = nameof(_A_Total);
    }
}
