namespace RalveDor.AppClasses.AI
{
    /// <summary>Permission keys named by the accounting-formula service: each key is its own name.</summary>
    internal static class DevPermKeys
    {
        internal const string FINANCIALANALYSIS = nameof(FINANCIALANALYSIS);
        internal const string FINANCIALKPIS = nameof(FINANCIALKPIS);
    }
}
