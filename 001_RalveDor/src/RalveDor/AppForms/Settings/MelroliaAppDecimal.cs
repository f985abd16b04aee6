namespace RalveDor.AppForms.Settings
{
    /// <summary>The format decimal amounts are put into edit boxes with: no group separator, no trailing zeros.</summary>
    internal static class MelroliaAppDecimal
    {
        internal const string InputFormat = "0.############";
    }
}
