namespace RalveDor.AppForms.Home
{
    /// <summary>The interface font family of the WinForms menus; the same family FormKit and the modern shell use.</summary>
    public static class DaqiqFontHelper
    {
        public const string PreferredFamilyName = "Segoe UI";
    }

    /// <summary>The application's locale settings the main window reads.</summary>
    public static class UiLocale
    {
        public const string AppFontFamily = DaqiqFontHelper.PreferredFamilyName;
    }
}
