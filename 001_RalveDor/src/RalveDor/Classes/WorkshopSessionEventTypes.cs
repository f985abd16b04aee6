namespace RalveDor.Classes
{
    /// <summary>
    /// Work-session event codes the workshop session service stores, named by its callers: each is stored as its own name.
    /// </summary>
    internal static class WorkshopSessionEventTypes
    {
        public const string Finish = "Finish";
        public const string Pause = "Pause";
        public const string Resume = "Resume";
        public const string Start = "Start";
    }
}
