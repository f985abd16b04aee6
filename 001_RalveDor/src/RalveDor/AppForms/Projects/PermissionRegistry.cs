namespace RalveDor.AppForms.Projects
{
    /// <summary>Navigation/permission names named by the project file host, whose values were not shipped: each returns its own name.</summary>
    public static class PermissionRegistry
    {
        public const string RL = nameof(RL);
    }
}
