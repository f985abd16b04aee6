namespace RalveDor.AppReports.Common
{
    /// <summary>Number formats shared by the report texts (named by the dashboard's compact values).</summary>
    public static class MelroliaReportSharedTextRenderer
    {
        public const string QuantityFormat = "#,0.##";
    }
}
