namespace RalveDor.Classes
{
    /// <summary>
    /// Text lookup by key, written from its callers (the hybrid sign-in services), which hand
    /// each key with its own text: no other table of texts exists, so the caller's text is used.
    /// </summary>
    public static class DaqiqStrings
    {
        public static string Msg(string key, string fallback) => fallback;

        public static string Title(string key, string fallback) => fallback;

        public static string Runtime(string key, string fallback) => fallback;
    }
}
