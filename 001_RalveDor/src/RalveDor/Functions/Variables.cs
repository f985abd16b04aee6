namespace RalveDor.Functions.Variables
{
    /// <summary>Resource strings named by the report lookups, whose text was not shipped: each names itself.</summary>
    public static class MelroliaResources
    {
        public const string Row = nameof(Row);
    }
}
