namespace ProjectReports
{
    /// <summary>Hidden-string holder named by Report_4_2_InventoryInsights.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaPrintText
    {
        internal const string MovementAmountTotalHeader = nameof(MovementAmountTotalHeader);
        internal const string ReportRowTotal = nameof(ReportRowTotal);
    }
}
