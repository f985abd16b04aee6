namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class P1Adminstrator_RetailBilingual_ar_en_tr
    {
        public static class Text
        {
            public const string Foreign_LanguageCode = nameof(Foreign_LanguageCode);
        }
    }
}
