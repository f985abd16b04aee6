namespace RalveDor.AppReports.Contracts
{
    /// <summary>Hidden-string holder named by ContractDocumentReport.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaAppInfo
    {
        internal const string RegionOperating = nameof(RegionOperating);
    }
}
