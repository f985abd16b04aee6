namespace RalveDor.AppReports.Common
{
    /// <summary>Hidden-string holder named by RptProjectPosition.cs: each member returns its own name; nothing is decoded.</summary>
    public static class ReportTimeFormats
    {
        public const string DaqiqIntegerFormat = nameof(DaqiqIntegerFormat);
    }
}
