namespace RalveDor.Classes
{
    // Disposal reasons and the method the disposal screen names, whose text was not shipped: each returns its own name.
    public sealed partial class AssetDisposalService
    {
        public const string ReasonDestruction = "ReasonDestruction";
        public const string ReasonMerger = "ReasonMerger";
        public const string ReasonMunhaDefined = "ReasonMunhaDefined";
        public const string MethodLegacyAccountChange = "MethodLegacyAccountChange";
    }
}
