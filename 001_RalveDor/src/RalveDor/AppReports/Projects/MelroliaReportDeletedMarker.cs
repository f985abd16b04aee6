namespace RalveDor.AppReports.Projects
{
    /// <summary>Hidden-string holder named by ProjectReportsPrintExportService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaReportDeletedMarker
    {
        internal const string ColumnName = nameof(ColumnName);
    }
}
