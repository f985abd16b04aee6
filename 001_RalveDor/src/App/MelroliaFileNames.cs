namespace App
{
    /// <summary>Save-dialog filter and extension of the screens' exports, from the hidden-string table.</summary>
    internal static class MelroliaFileNames
    {
        internal static class Export
        {
            public static string Excel => Localization2.UiStrings.ExcelFilter();
            public static string ExcelExt => Localization2.UiStrings.ExcelExtension();
        }
    }
}
