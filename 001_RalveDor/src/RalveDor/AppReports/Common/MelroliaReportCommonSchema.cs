namespace RalveDor.AppReports.Common
{
    /// <summary>Formats common to the report schema (named by the dashboard's values and percentages).</summary>
    public static class MelroliaReportCommonSchema
    {
        public const string CurrencyFormat = "#,0";
    }
}
