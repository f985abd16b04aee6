namespace RalveDor.AppForms.Settings
{
    /// <summary>Family keys named by their callers: each key is its own name.</summary>
    internal static class PostingRuleAuthoritySchema
    {
        internal const string FamilyFixedAssets = nameof(FamilyFixedAssets);
        internal const string FamilyInventory = nameof(FamilyInventory);
        internal const string FamilyManufacturing = nameof(FamilyManufacturing);
        internal const string FamilyOperations = nameof(FamilyOperations);
        internal const string FamilyServices = nameof(FamilyServices);
    }
}
