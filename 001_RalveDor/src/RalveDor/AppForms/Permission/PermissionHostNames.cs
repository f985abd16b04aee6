namespace RalveDor.AppForms.Permission
{
    // Permission keys of the permission screens whose values were not shipped: each returns its own name.
    public static class ProjectPermissionHandler
    {
        public const string SETTINGS_ROLE_PERMISSIONS = "SETTINGS_ROLE_PERMISSIONS";
        public const string SETTINGS_USER_PERMISSIONS = "SETTINGS_USER_PERMISSIONS";
    }
}
