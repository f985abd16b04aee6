namespace RalveDor
{
    // Text by key, named by their callers (project reports, settings; leases, invoice); no key
    // table was shipped, so each returns its key: keys stay distinct and no wording is invented.

    public static class AppText
    {
        public static string Tx(string key) => key;
        public static string GetString(string key) => key;
    }

    public static class LangManager
    {
        public static string GetLine(string key) => key;
        public static string GetStr(string key) => key;
    }
}
