namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class DocumentSourceTypes
    {
        public const string Sanad = nameof(Sanad);
        public const string SanadFxRealized = nameof(SanadFxRealized);
        public const string SanadFxSettlement = nameof(SanadFxSettlement);
    }
}
