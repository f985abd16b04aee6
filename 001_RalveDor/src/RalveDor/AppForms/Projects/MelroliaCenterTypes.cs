namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// Cost-center type codes the project services compare and store, named by their callers: each is stored as its own name.
    /// </summary>
    internal static class MelroliaCenterTypes
    {
        public const string Branch = "Branch";
        public const string BranchLegacy = "BranchLegacy";
        public const string Center = "Center";
        public const string CenterLegacy = "CenterLegacy";
        public const string Department = "Department";
        public const string DepartmentLegacy = "DepartmentLegacy";
        public const string DepartmentSpaced = "DepartmentSpaced";
        public const string Project = "Project";
        public const string ProjectLegacy = "ProjectLegacy";
        public const string Section = "Section";
        public const string SectionLegacy = "SectionLegacy";
    }
}
