namespace RalveDor.Classes
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaDbColumns
    {
        public const string BaseCurrencyId = nameof(BaseCurrencyId);
        public const string ID = nameof(ID);
        public const string IsDefault = nameof(IsDefault);
        public const string NameAr = nameof(NameAr);
        public const string NameEn = nameof(NameEn);
    }
}
