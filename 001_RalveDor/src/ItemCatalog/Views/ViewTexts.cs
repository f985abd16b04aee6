using RalveDor.Localization;

namespace ItemCatalog.Views
{
    /// <summary>Arabic/English text pairs of the catalog views, read through the program's localization catalog.</summary>
    internal static class LanguageManager
    {
        public static string T(string arabic, string english) => MelroliaLocalizationCatalog.T(arabic, english);
    }

    /// <summary>Arabic/English text pairs of the WPF views, read through the program's localization catalog.</summary>
    internal static class WpfNativeText
    {
        public static string Get(string arabic, string english) => MelroliaLocalizationCatalog.T(arabic, english);
    }
}
