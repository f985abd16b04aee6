namespace RalveDor.Models
{
    /// <summary>Text by key with the caller's own wording as the fallback; written from its caller
    /// (no key table was shipped, so the fallback is the text).</summary>
    public static class MelroliaLocalizationService
    {
        public static string T(string key, string fallback) => fallback;
    }
}
