namespace RalveDor.AppForms.Settings
{
    /// <summary>Screen keys named by their callers: each key is its own name.</summary>
    internal static class MelroliaScreenKeys
    {
        internal const string PosPrintCenter = nameof(PosPrintCenter);
        internal const string TableSales = nameof(TableSales);
    }
}
