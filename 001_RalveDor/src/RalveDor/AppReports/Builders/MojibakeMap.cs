namespace RalveDor.AppReports.Builders
{
    /// <summary>Font faces named by IncomeStatementReportBuilder.cs; both are the face the other builders here write out.</summary>
    internal static class MojibakeMap
    {
        internal const string ReportArabicFont = "Tajawal";
        internal const string Ios151ArabicFont = "Tajawal";
    }
}
