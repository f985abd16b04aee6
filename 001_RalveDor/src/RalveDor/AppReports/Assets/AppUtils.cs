namespace RalveDor.AppReports.Assets
{
    /// <summary>The date format named by DepreciationForecastService.cs: the program's yyyy/MM/dd date form.</summary>
    internal static class AppUtils
    {
        internal const string LOCAL_DATE_FORMAT = "yyyy/MM/dd";
    }
}
