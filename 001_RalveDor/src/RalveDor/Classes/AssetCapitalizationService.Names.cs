namespace RalveDor.Classes
{
    // Messages and event kinds the capitalization names, whose text was not shipped: each returns its own name.
    public sealed partial class AssetCapitalizationService
    {
        public const string MsgRequestMissing = "MsgRequestMissing";
        public const string MsgCardMissing = "MsgCardMissing";
        public static class AccumulatedDepreciationEventKind
        {
            public const string Reclassification = "Reclassification";
            public const string Correction = "Correction";
        }
    }
}
