namespace RalveDor
{
    /// <summary>Texts of the start-up screens, each named by its key.</summary>
    internal static class ApplicationDefaults
    {
        public const string AppName = "AppName";
        public const string AuthorName = "AuthorName";
        public const string Copyright = "Copyright";
        public const string OpenSetupAction = "OpenSetupAction";
        public const string Retry = "Retry";
        public const string SplashDetails = "SplashDetails";
        public const string SplashExit = "SplashExit";
        public const string StartupFailedTitle = "StartupFailedTitle";
        public const string StartupRefreshingData = "StartupRefreshingData";
        public const string SystemAbbreviation = "SystemAbbreviation";
        public const string SystemSubtitle = "SystemSubtitle";
    }

    /// <summary>Names of the files the program keeps in its data folder, each named by its key.</summary>
    internal static class StorageFileCatalog
    {
        public const string DbSettingsFile = "DbSettingsFile";
    }
}
