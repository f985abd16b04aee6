namespace RalveDor.Classes
{
    /// <summary>
    /// Workshop order status codes, named by their callers: each is stored as its own name (as the repair-order SQL writes 'Ready').
    /// </summary>
    internal static class MelroliaOrderStatuses
    {
        public const string Assigned = "Assigned";
        public const string InProgress = "InProgress";
        public const string Ready = "Ready";
    }
}
