namespace SalesStatements
{
    /// <summary>Hidden-string holder named by ReportHelpers4.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class AppReportSettings
    {
        internal const string LabelValueSeparator = nameof(LabelValueSeparator);
    }
}
