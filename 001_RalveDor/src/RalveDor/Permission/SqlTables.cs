namespace RalveDor.Permission
{
    /// <summary>Table names PermissionService logs its failures under (written from that caller).</summary>
    public static class SqlTables
    {
        public const string UsersPermissions = "user_permissions";
    }
}
