namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden report names named by RptComprehensiveIncomeComparison.cs: each returns its own name; nothing is decoded.</summary>
    internal static class ReportDisplayTexts
    {
        internal const string Analytical = nameof(Analytical);
        internal const string IncomeComprehensive = nameof(IncomeComprehensive);
        internal const string IncomeSummary = nameof(IncomeSummary);
        internal const string Official = nameof(Official);
    }

    /// <summary>Hidden button and layout captions named by RptComprehensiveIncomeComparison.cs: each returns its own name.</summary>
    internal static class Captions
    {
        internal const string AsOfDate = nameof(AsOfDate);
        internal const string CostCenter = nameof(CostCenter);
        internal const string Export = nameof(Export);
        internal const string ExportPdf = nameof(ExportPdf);
        internal const string HideZeroRows = nameof(HideZeroRows);
        internal const string Load = nameof(Load);
        internal const string Print = nameof(Print);
        internal const string ReportOptions = nameof(ReportOptions);
        internal const string ReportType = nameof(ReportType);
    }
}
