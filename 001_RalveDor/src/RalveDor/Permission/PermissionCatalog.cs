namespace RalveDor.Permission
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class PermissionCatalog
    {
        public const string PostedEntries = nameof(PostedEntries);
        public const string Projects = nameof(Projects);
        public const string System_Settings_Logs = nameof(System_Settings_Logs);
    }
}
