namespace RalveDor.AppClasses
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaBilingualMessages
    {
        public const string WelcomeCompanyInfoDatabaseFetch = nameof(WelcomeCompanyInfoDatabaseFetch);
        public const string WelcomeCompanyInfoLoadFailed = nameof(WelcomeCompanyInfoLoadFailed);
        public const string WelcomePermissionCheck = nameof(WelcomePermissionCheck);
    }
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaContractRouteNames
    {
        public const string FrmHomeWelcome = nameof(FrmHomeWelcome);
    }
}
