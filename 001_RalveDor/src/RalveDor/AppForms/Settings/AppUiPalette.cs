namespace RalveDor.AppForms.Settings
{
    /// <summary>Dark tone colours (hex) of the settings cards, the same tones as the status visuals.</summary>
    internal static class AppUiPalette
    {
        internal const string InfoDark = "#1D4ED8";
        internal const string SuccessDark = "#15803D";
        internal const string WarningDark = "#B45309";
    }
}
