namespace RalveDor.AppClasses.Workshop
{
    /// <summary>Dispatch status the service stores for a blank status: the "DELIVERED" tag of the dispatch screen.</summary>
    public static class ConcreteDispatchWorkflow
    {
        public const string Delivered = "DELIVERED";
    }
}
