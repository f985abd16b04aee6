namespace RalveDor.AppForms.Settings
{
    /// <summary>Search keys of the settings screen: each key is its own name.</summary>
    internal static class SettingsSearchIndex
    {
        internal const string ModeLockMe = nameof(ModeLockMe);
    }

    /// <summary>Hidden titles of the settings search keys: each key returns itself; nothing is decoded.</summary>
    internal static class SettingsSearchCatalog
    {
        internal static string TextOf(string key) => key;
    }

    /// <summary>Screen permission keys of the supervisor configuration: each key is its own name.</summary>
    internal static class SupervisorConfigurationGateService
    {
        internal const string GardeningConfigPermissionKey = nameof(GardeningConfigPermissionKey);
    }
}
