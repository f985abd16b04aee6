namespace ProjectReports
{
    /// <summary>Hidden-string holder named by ProjectPositionReport.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class ReportCodes
    {
        internal const string ProjectPosition = nameof(ProjectPosition);
    }
}
