namespace RalveDor.AppForms.CurrencyScreens
{
    /// <summary>Text lookup named by CurrencyRevaluationWpfSurface.cs: a key is shown as it is (no catalogue ships).</summary>
    internal static class ModernUi
    {
        internal static string T(string key) => key;
    }
}
