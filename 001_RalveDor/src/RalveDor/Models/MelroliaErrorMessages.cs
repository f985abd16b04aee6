/*
 * Holds the reconciliation and statement-source message names that the reconciliation service and
 * the item editor use. Fourteen are public constants and one is a method that takes a statement
 * caption.
 */
namespace RalveDor.Models
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs and ItemEditorControl.xaml.cs: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaErrorMessages
    {
        /// <summary>
        /// As public const values, these are copied into each assembly that reads them when it is
        /// compiled. A changed value therefore reaches callers in other assemblies only after they
        /// are rebuilt.
        /// </summary>
        public const string ReconciliationBuildFailed = nameof(ReconciliationBuildFailed);
        public const string ReconciliationClassificationRequired = nameof(ReconciliationClassificationRequired);
        public const string ReconciliationClassificationShouldLink = nameof(ReconciliationClassificationShouldLink);
        public const string ReconciliationConsistencyDetail = nameof(ReconciliationConsistencyDetail);
        public const string ReconciliationCurrentPriorMismatch = nameof(ReconciliationCurrentPriorMismatch);
        public const string ReconciliationRawFallbackNote = nameof(ReconciliationRawFallbackNote);
        public const string ReconciliationSchedulesFailedContext = nameof(ReconciliationSchedulesFailedContext);
        public const string ReconciliationSchedulesFailedPrefix = nameof(ReconciliationSchedulesFailedPrefix);
        public const string ReconciliationSummaryAllOk = nameof(ReconciliationSummaryAllOk);
        public const string ReconciliationSummaryHasDifferences = nameof(ReconciliationSummaryHasDifferences);
        public const string StatementSourceLoadFailed = nameof(StatementSourceLoadFailed);
        public const string StatementSourceLoadFailedSuffix = nameof(StatementSourceLoadFailedSuffix);
        public const string StatementSourceMissing = nameof(StatementSourceMissing);
        public const string TryLogHintCheckData = nameof(TryLogHintCheckData);
        /// <summary>
        /// Being a method, this one is evaluated at run time, so it cannot appear in case labels or
        /// attribute arguments the way the constants above can. It returns its own name.
        /// </summary>
        public static string ReconciliationStatementMismatch(string statementCaption) => nameof(ReconciliationStatementMismatch);
    }
}
