namespace RalveDor
{
    /// <summary>Text lookup named by FinancialPackageExcelService.TableSheets.cs: a keyed text with its text given at the call; the given text is shown (no catalogue ships).</summary>
    internal static class MelroliaI18n
    {
        internal static string U(string key, string text) => text;
    }
}
