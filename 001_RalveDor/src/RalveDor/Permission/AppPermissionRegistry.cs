namespace RalveDor.Permission
{
    /// <summary>Module switches the main window reads; each is the settings row DaqiqSettingKeys names.</summary>
    public static class AppPermissionRegistry
    {
        public const string ModuleSerials = RalveDor.Models.DaqiqSettingKeys.SerialsEnabled;
    }
}
