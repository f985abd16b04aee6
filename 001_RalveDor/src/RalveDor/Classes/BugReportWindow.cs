namespace RalveDor.Classes
{
    /// <summary>
    /// Written from ClsMain, which passes DefaultTargetVersion as the source of the errors it
    /// logs (DaqiqErrorHandling.LogException's sourceService): the program version a bug report
    /// is filed against.
    /// </summary>
    public static class BugReportWindow
    {
        public static readonly string DefaultTargetVersion = typeof(BugReportWindow).Assembly.GetName().Version.ToString();
    }
}
