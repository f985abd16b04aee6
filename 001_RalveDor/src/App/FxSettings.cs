namespace App
{
    /// <summary>Currency settings of the company as the report titles read them.</summary>
    internal static class FxSettings
    {
        /// <summary>The company's currency name from the settings, or empty when none is set.</summary>
        public static string GetCompanyCurrency()
        {
            return AppSettings2.Default?.CurrName ?? string.Empty;
        }
    }
}
