namespace RalveDor.Classes
{
    /// <summary>Project status codes the status badges compare against, as NormalizeProjectStatus returns them.</summary>
    public static class AppLogic
    {
        /// <summary>An approved project is one in progress.</summary>
        public const string ProjectStatusApproved = RalveDor.AppForms.Projects.ProjectStatuses.InProgress;
        /// <summary>A complete project is a finished one.</summary>
        public const string ProjectStatusComplete = RalveDor.AppForms.Projects.ProjectStatuses.Finished;
    }
}
