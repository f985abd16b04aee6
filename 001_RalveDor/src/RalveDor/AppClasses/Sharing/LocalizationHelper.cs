namespace RalveDor.AppClasses.Sharing
{
    /// <summary>Hidden-string lookup named by its callers: each key returns itself; nothing is decoded.</summary>
    internal static class LocalizationHelper
    {
        internal static string GetString(string key) => key;
    }
}
