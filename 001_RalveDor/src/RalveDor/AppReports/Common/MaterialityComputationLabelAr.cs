namespace RalveDor.AppReports.Common
{
    /// <summary>Hidden-string holder named by CpaAuditWorkingPaperService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MaterialityComputationLabelAr
    {
        internal static class Core
        {
            internal const string MinimalCapitalBaseline = nameof(MinimalCapitalBaseline);
            internal const string OperatingResult = nameof(OperatingResult);
            internal const string TotalAssets = nameof(TotalAssets);
            internal const string TotalRevenue = nameof(TotalRevenue);
        }
    }
}
