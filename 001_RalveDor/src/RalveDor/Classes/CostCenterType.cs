namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class CostCenterType
    {
        public const string Profit = nameof(Profit);
    }
}
