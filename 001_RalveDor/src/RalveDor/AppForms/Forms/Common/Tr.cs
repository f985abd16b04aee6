namespace RalveDor.AppForms.Forms.Common
{
    /// <summary>Text by key with the caller's own wording as the fallback; written from its callers
    /// (no key table was shipped, so the fallback is the text).</summary>
    public static class Tr
    {
        public static string Get(string key, string fallback) => fallback;
    }
}
