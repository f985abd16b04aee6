/*
 * Keeps the cost center statement's message keys as public constants, so code outside this
 * assembly can name them too. Each value is the member's identifier via nameof, so all nine are
 * distinct and a rename changes the value.
 */
namespace RalveDor.Models
{
    /// <summary>Hidden-string holder named by RptCostCenterStatement.cs: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaUserMessages
    {
        public const string Report_CostCenterRequired = nameof(Report_CostCenterRequired);
        public const string Report_DateToMustBeGreaterOrEqual = nameof(Report_DateToMustBeGreaterOrEqual);
        public const string Report_ExportFailed = nameof(Report_ExportFailed);
        public const string Report_LoadFailed = nameof(Report_LoadFailed);
        public const string Report_LoadFirstThenExport = nameof(Report_LoadFirstThenExport);
        public const string Report_NoMovementsInRange = nameof(Report_NoMovementsInRange);
        public const string Report_PdfExportFailed = nameof(Report_PdfExportFailed);
        public const string Report_PrintPreparationFailed = nameof(Report_PrintPreparationFailed);
        /// <summary>
        /// Ui_LoadFailed is the only key here without the Report_ prefix.
        /// </summary>
        public const string Ui_LoadFailed = nameof(Ui_LoadFailed);
    }
}
