namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class PublicWorkerArabicCommon
    {
        public const string ArCouldNotOpenQuickSettings = nameof(ArCouldNotOpenQuickSettings);
        public const string ArCouldNotRebuildQuickAccessCards = nameof(ArCouldNotRebuildQuickAccessCards);
        public const string ArCouldNotSaveQuickAccessSettings = nameof(ArCouldNotSaveQuickAccessSettings);
        public const string ArCurrentCompany = nameof(ArCurrentCompany);
        public const string ArErrorDetails = nameof(ArErrorDetails);
    }
}
