namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class MelroliaPrintProfileKeys
    {
        public const string SanadA4 = nameof(SanadA4);
        public const string SanadA5 = nameof(SanadA5);
    }
}
