namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Texts of the WPF dialogs by key (UiTextKeys): nothing is decoded, a key returns itself.</summary>
    public static class UiText
    {
        public static string Get(string key) => key;
    }
}
