/*
 * Holds message keys for the invoice account picker as string constants whose value is each
 * constant's own identifier, produced by nameof.
 */
namespace RalveDor.AppForms.Invoice
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class CApp_Invoice_StockAccount_CategoryMessages
    {
        /// <summary>
        /// Because these are const, their values are copied into each calling assembly at compile
        /// time. Because nameof supplies the value, renaming a member changes its string. Callers
        /// must be rebuilt after either change.
        /// </summary>
        public const string AccountPickerAutoFallbackNote = nameof(AccountPickerAutoFallbackNote);
        public const string AccountPickerAutoFallbackNoteSuffix = nameof(AccountPickerAutoFallbackNoteSuffix);
        /// <summary>
        /// Every member follows the same pattern, so two members never share a value: distinct
        /// identifiers give distinct strings.
        /// </summary>
        public const string AccountPickerFilterSuffixPrefix = nameof(AccountPickerFilterSuffixPrefix);
        public const string AccountPickerFilterSuffixSuffix = nameof(AccountPickerFilterSuffixSuffix);
        public const string AccountPickerInvalidSelectionAlert = nameof(AccountPickerInvalidSelectionAlert);
        public const string AccountPickerMissingAccountAlert = nameof(AccountPickerMissingAccountAlert);
        public const string AccountPickerNatureDialogTitle = nameof(AccountPickerNatureDialogTitle);
        public const string AccountPickerSelectedDot = nameof(AccountPickerSelectedDot);
        public const string AccountPickerSelectedPrefix = nameof(AccountPickerSelectedPrefix);
        public const string AccountPickerSelectedSeparator = nameof(AccountPickerSelectedSeparator);
        public const string AccountPickerShowAllCaption = nameof(AccountPickerShowAllCaption);
        public const string AccountPickerShowAllTooltip = nameof(AccountPickerShowAllTooltip);
        public const string AccountPickerSummaryFormat = nameof(AccountPickerSummaryFormat);
        public const string AccountPopupHintDefault = nameof(AccountPopupHintDefault);
    }
}
