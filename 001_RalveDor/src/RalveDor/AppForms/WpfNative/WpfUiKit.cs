namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Font names of the WPF home views; the same family FormKit uses.</summary>
    public static class WpfUiKit
    {
        public static class Fonts
        {
            public const string DefaultFontFamily = "Segoe UI";
        }
    }

    /// <summary>Icon font of the WPF home views, with the system icon font as fallback.</summary>
    public static class WpfUiIcons
    {
        public const string FluentSystem = "Segoe Fluent Icons, Segoe MDL2 Assets";
    }
}
