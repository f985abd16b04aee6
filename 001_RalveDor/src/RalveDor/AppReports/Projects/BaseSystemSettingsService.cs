namespace RalveDor.AppReports.Projects
{
    /// <summary>Hidden-string holder named by ProjectInsightsDataService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class BaseSystemSettingsService
    {
        internal const string TABLE_NAME = nameof(TABLE_NAME);
    }
}
