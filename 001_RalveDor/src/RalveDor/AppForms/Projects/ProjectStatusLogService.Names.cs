namespace RalveDor.AppForms.Projects
{
    // Names its callers use whose values were not shipped: each returns its own name.
    public sealed partial class ProjectStatusLogService
    {
        public const string ModuleKey = "ModuleKey";
    }
}
