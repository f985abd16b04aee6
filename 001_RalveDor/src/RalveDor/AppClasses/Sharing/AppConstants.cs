namespace RalveDor.AppClasses.Sharing
{
    /// <summary>Formats of the sharing messages.</summary>
    internal static class AppConstants
    {
        /// <summary>Amounts in messages: two decimals with group separators.</summary>
        internal const string AmountFormatRule = "N2";
    }
}
