namespace RalveDor.AppReports.Report
{
    /// <summary>Hidden-string holder named by FatoraReportA4Tiles.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaGenericSchema
    {
        internal const string DiscountValue = nameof(DiscountValue);
        internal const string ItemPrice = nameof(ItemPrice);
        internal const string TotalAmount = nameof(TotalAmount);
    }
}
