namespace RalveDor.Classes
{
    /// <summary>
    /// Work-session status codes the workshop session service stores, named by its callers: each is stored as its own name.
    /// </summary>
    internal static class WorkSessionStatuses
    {
        public const string Active = "Active";
        public const string Paused = "Paused";
    }
}
