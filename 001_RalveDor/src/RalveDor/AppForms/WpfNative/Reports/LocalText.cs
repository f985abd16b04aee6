/*
 * Holds message keys for fiscal-year picking, lookup loading and scope display as constants equal
 * to their own identifiers.
 */
namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Hidden-string holder named by ReportLookupService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class LocalText
    {
        /// <summary>
        /// The FiscalYear members are separate values; FiscalYearPickerFailed and
        /// FiscalYearPickerResolve, for instance, never compare equal.
        /// </summary>
        internal const string FiscalYearNone = nameof(FiscalYearNone);
        internal const string FiscalYearPickerFailed = nameof(FiscalYearPickerFailed);
        internal const string FiscalYearPickerOperation = nameof(FiscalYearPickerOperation);
        internal const string FiscalYearPickerResolve = nameof(FiscalYearPickerResolve);
        internal const string FiscalYearRow = nameof(FiscalYearRow);
        internal const string LookupFailureSuffix = nameof(LookupFailureSuffix);
        internal const string LookupLoad = nameof(LookupLoad);
        internal const string LookupOperation = nameof(LookupOperation);
        internal const string LookupRetryLoad = nameof(LookupRetryLoad);
        internal const string RecordDeleted = nameof(RecordDeleted);
        internal const string ScopeCurrentSelected = nameof(ScopeCurrentSelected);
        /// <summary>
        /// ScopeMappedTo and ScopeMappedToClose are two constants whose values differ only by the
        /// Close suffix.
        /// </summary>
        internal const string ScopeMappedTo = nameof(ScopeMappedTo);
        internal const string ScopeMappedToClose = nameof(ScopeMappedToClose);
    }
}
