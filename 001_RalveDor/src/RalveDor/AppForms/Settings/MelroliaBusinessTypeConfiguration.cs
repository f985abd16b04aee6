namespace RalveDor.AppForms.Settings
{
    /// <summary>Sector-group keys named by their callers: each key is its own name.</summary>
    internal static class MelroliaBusinessTypeConfiguration
    {
        internal const string SectorGroupAssets = nameof(SectorGroupAssets);
        internal const string SectorGroupCategory = nameof(SectorGroupCategory);
        internal const string SectorGroupCommercialPolicies = nameof(SectorGroupCommercialPolicies);
    }
}
