global using MelroliaLanguage = RalveDor.Localization.MelroliaLocalizationCatalog;
namespace RalveDor.Localization
{
    /// <summary>Hidden-string catalog by key: nothing is decoded, a key returns itself.</summary>
    public static class MelroliaLocalizationCatalog
    {
        public static string Si(string key) => key;

        /// <summary>An Arabic/English pair: the program's interface is Arabic.</summary>
        public static string T(string arabic, string english) => arabic;
    }
}
