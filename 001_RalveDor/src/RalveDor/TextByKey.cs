global using LanguageManager = RalveDor.LanguageManager;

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

    // Text by key or by its two wordings (depreciation forecast, invoice bottom bar, expenses, main menu,
    // support center): a key returns itself; of two wordings the first (the program's own language) is kept.
    public static class LanguageManager
    {
        public static string T(string key) => key;
        public static string T(string arabic, string english) => arabic;
        public static string GetString(string key) => key;
    }
}
