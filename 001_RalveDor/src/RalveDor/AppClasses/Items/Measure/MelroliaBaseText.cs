namespace RalveDor.AppClasses.Items.Measure
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaBaseText
    {
        public const string ColBaseQty = nameof(ColBaseQty);
        public const string ColBaseUnitName = nameof(ColBaseUnitName);
        public const string ColItemName = nameof(ColItemName);
        public const string ColOldFactor = nameof(ColOldFactor);
        public const string ColPackName = nameof(ColPackName);
        public const string ColPieces = nameof(ColPieces);
        public const string ColStatus = nameof(ColStatus);
        public const string ColStores = nameof(ColStores);
        public const string LegacyPackSourceSeparator = nameof(LegacyPackSourceSeparator);
    }
}
