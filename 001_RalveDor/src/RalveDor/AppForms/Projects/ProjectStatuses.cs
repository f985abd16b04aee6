namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// The project status codes the project services compare and store (written from their
    /// callers): each is stored as its own name, as the project list's SQL default 'Planning'
    /// shows; the legacy in-progress code is the "1" a new project file starts with.
    /// </summary>
    public static class ProjectStatuses
    {
        public const string Planning = "Planning";
        public const string InProgress = "InProgress";
        public const string Finished = "Finished";
        public const string Closed = "Closed";
        public const string Cancelled = "Cancelled";
        public const string InProgressLegacy = "1";
        public const string ClosedLegacy = "ClosedLegacy";
    }
}
