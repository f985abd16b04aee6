namespace RalveDor.AppReports.Accounts
{
    /// <summary>Report texts by key (with their format values): nothing is decoded, a key returns itself.</summary>
    internal static class Localization
    {
        public static string Text(string key, params object[] args) => key;
    }
}
