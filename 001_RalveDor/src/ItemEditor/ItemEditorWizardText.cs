/*
 * Declares string constants whose values come from nameof, so each holds exactly the text of its
 * own identifier and changes along with it when the constant is renamed. Because they are const,
 * the values are copied into calling code when that code is compiled.
 */
namespace ItemEditor
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class ItemEditorWizardText
    {
        /// <summary>
        /// The value here is the string AccountsSubtitleHasValues; code in another assembly keeps
        /// whatever text it was compiled with until it is rebuilt.
        /// </summary>
        public const string AccountsSubtitleHasValues = nameof(AccountsSubtitleHasValues);
        public const string AccountsSubtitleService = nameof(AccountsSubtitleService);
        public const string AccountsSubtitleWhenEmpty = nameof(AccountsSubtitleWhenEmpty);
        public const string LogContextMelroliaUiItemEditorView = nameof(LogContextMelroliaUiItemEditorView);
        public const string LogTryLogTitleSaveItem = nameof(LogTryLogTitleSaveItem);
        public const string MediaDialogTitle = nameof(MediaDialogTitle);
        public const string RawMatInvHintMidTypePolicy = nameof(RawMatInvHintMidTypePolicy);
        public const string RawMatInvHintPrefix = nameof(RawMatInvHintPrefix);
        public const string RawMatInvHintProduction = nameof(RawMatInvHintProduction);
        public const string SaveBlockedAwaitingReview = nameof(SaveBlockedAwaitingReview);
        public const string SaveFailedOperation = nameof(SaveFailedOperation);
        public const string TabUnitsStoresRetail = nameof(TabUnitsStoresRetail);
        public const string TabUnitsStoresServicesOnly = nameof(TabUnitsStoresServicesOnly);
        public const string ValidationCategoryRequired = nameof(ValidationCategoryRequired);
        public const string ValidationNameRequired = nameof(ValidationNameRequired);
        public const string ValidationRootDefault = nameof(ValidationRootDefault);
    }
}
