namespace AiTopicModels
{
    /// <summary>Text lookup of the dashboard tiles: no resource table ships with the repo, so the caller's fallback is shown.</summary>
    public static class DashboardPlusResources
    {
        public static string Text(string key, string fallback) => fallback;
    }
}
