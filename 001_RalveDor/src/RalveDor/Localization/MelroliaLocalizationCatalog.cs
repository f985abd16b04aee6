namespace RalveDor.Localization
{
    /// <summary>Hidden-string catalog by key: nothing is decoded, a key returns itself.</summary>
    public static class MelroliaLocalizationCatalog
    {
        public static string Si(string key) => key;
    }
}
