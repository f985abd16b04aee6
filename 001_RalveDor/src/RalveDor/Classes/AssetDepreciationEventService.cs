namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class AssetDepreciationEventService
    {
        public const string ConsumptionLossCaption = nameof(ConsumptionLossCaption);
        public const string ConsumptionReversalCaption = nameof(ConsumptionReversalCaption);
        public const string StandardUserGuidanceAr = nameof(StandardUserGuidanceAr);
    }
}
