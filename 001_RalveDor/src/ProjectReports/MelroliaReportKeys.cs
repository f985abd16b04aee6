namespace ProjectReports
{
    /// <summary>Hidden-string holder named by Report_4_2_InventoryInsights.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaReportKeys
    {
        internal const string InventoryList = nameof(InventoryList);
    }
}
