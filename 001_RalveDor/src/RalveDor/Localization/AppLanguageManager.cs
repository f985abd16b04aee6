namespace RalveDor.Localization
{
    /// <summary>Text by key with the caller's own text as fallback; no language files were shipped, so the fallback is the text.</summary>
    public static class AppLanguageManager
    {
        public static string T(string key, string fallback)
        {
            return fallback ?? key;
        }
    }
}
