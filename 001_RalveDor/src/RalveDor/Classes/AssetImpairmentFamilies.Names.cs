namespace RalveDor.Classes
{
    // Names its callers use whose values were not shipped: each returns its own name.
    public static partial class AssetImpairmentFamilies
    {
        public const string SupersededCaption = "SupersededCaption";
    }
}
