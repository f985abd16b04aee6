namespace RalveDor.Classes
{
    /// <summary>The bug-report target the error log is filed under, as ClsMain names it (hidden: returns its own name).</summary>
    public static class BugReportWindow
    {
        public const string DefaultTargetVersion = nameof(DefaultTargetVersion);
    }
}
