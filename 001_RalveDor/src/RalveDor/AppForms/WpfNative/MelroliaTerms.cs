/*
 * Supplies nine string constants, each equal to its own identifier through nameof. There is no
 * state, lookup or ordering among them.
 */
namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaTerms
    {
        /// <summary>
        /// Renaming any of these constants changes its string value too, since nameof takes the
        /// text from the identifier.
        /// </summary>
        public const string AsOf = nameof(AsOf);
        public const string ComparisonFiscalYear = nameof(ComparisonFiscalYear);
        public const string CurrentFiscalYear = nameof(CurrentFiscalYear);
        public const string DisclosuresRefreshMessage = nameof(DisclosuresRefreshMessage);
        public const string FailedToLoadFiscalYearInfo = nameof(FailedToLoadFiscalYearInfo);
        public const string InvalidPointerCanvasTile = nameof(InvalidPointerCanvasTile);
        public const string NotAvailable = nameof(NotAvailable);
        public const string ProgramErrorTitle = nameof(ProgramErrorTitle);
        public const string ReportAssistantTitle = nameof(ReportAssistantTitle);
    }
}
