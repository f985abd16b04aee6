/*
 * Holds the message and dialog-title keys of the income comparison screen, each a const whose
 * value is its own identifier. Because identifiers in a class are unique, no two messages share a
 * value. A shown text therefore maps back to exactly one member.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptComprehensiveIncomeComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class Msg
    {
        /// <summary>
        /// The title members (ErrorTitle, InformationTitle, SuccessTitle) are separate from the
        /// message bodies. A dialog that wants both reads two keys, and each key has no
        /// placeholders, so formatting one with arguments returns it unchanged.
        /// </summary>
        internal const string ErrorTitle = nameof(ErrorTitle);
        internal const string ExportReportError = nameof(ExportReportError);
        internal const string FilterReloadFailed = nameof(FilterReloadFailed);
        internal const string FiscalYearLoadError = nameof(FiscalYearLoadError);
        internal const string HideZeroRowsReloadFailed = nameof(HideZeroRowsReloadFailed);
        internal const string InformationTitle = nameof(InformationTitle);
        internal const string LoadReportError = nameof(LoadReportError);
        internal const string LookupSelectionFailed = nameof(LookupSelectionFailed);
        internal const string NoDataForComparison = nameof(NoDataForComparison);
        internal const string NoDataToExport = nameof(NoDataToExport);
        internal const string NoDataToPrint = nameof(NoDataToPrint);
        internal const string OpenDetailError = nameof(OpenDetailError);
        internal const string PdfCreatedSuccessfully = nameof(PdfCreatedSuccessfully);
        internal const string PdfCreationError = nameof(PdfCreationError);
        internal const string PdfExportFailed = nameof(PdfExportFailed);
        internal const string PdfFileFilter = nameof(PdfFileFilter);
        internal const string PleaseSelectCurrentFiscalYear = nameof(PleaseSelectCurrentFiscalYear);
        internal const string PrintError = nameof(PrintError);
        internal const string ReportTypeReloadFailed = nameof(ReportTypeReloadFailed);
        internal const string SavePdfTitle = nameof(SavePdfTitle);
        internal const string SuccessTitle = nameof(SuccessTitle);
    }
}
