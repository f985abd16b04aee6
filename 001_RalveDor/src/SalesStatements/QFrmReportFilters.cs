namespace SalesStatements
{
    /// <summary>Hidden filter caption named by EquityChangesComparisonReport.cs: returns its own name; nothing is decoded.</summary>
    internal static class QFrmReportFilters
    {
        internal static string DateFromLowerBound() => nameof(DateFromLowerBound);
    }
}
