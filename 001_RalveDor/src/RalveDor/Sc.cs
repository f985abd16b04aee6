namespace RalveDor
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class Sc
    {
        public static class Auditor
        {
            public const string IsGift = nameof(IsGift);
            public const string UnitPrice = nameof(UnitPrice);
        }
    }
}
