/*
 * Holds string constants whose value, through nameof, is the member's own identifier. For example,
 * FrmSettingTitle holds "FrmSettingTitle". Renaming a member therefore changes the text every
 * caller receives.
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class I18n
    {
        /// <summary>
        /// These three close-related members produce three distinct values: each is simply its own
        /// identifier.
        /// </summary>
        internal const string FrmSettingCloseFailedKeepOpen = nameof(FrmSettingCloseFailedKeepOpen);
        internal const string FrmSettingCloseRecommended = nameof(FrmSettingCloseRecommended);
        internal const string FrmSettingSaveBeforeCloseWarning = nameof(FrmSettingSaveBeforeCloseWarning);
        internal const string FrmSettingTitle = nameof(FrmSettingTitle);
        internal const string FrmSystemPrintClosingFailed = nameof(FrmSystemPrintClosingFailed);
        internal const string FrmSystemPrintOpenFailed = nameof(FrmSystemPrintOpenFailed);
        internal const string FrmUnsavedChangesPrompt = nameof(FrmUnsavedChangesPrompt);
    }
}
