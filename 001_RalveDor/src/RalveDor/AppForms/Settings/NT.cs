namespace RalveDor.AppForms.Settings
{
    /// <summary>Text pass-through named by SystemSettingsWpfSurface: the caller's own literal is the text shown.</summary>
    internal static class NT
    {
        internal static string Trm(string text) => text;
    }
}
