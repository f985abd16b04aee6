/*
 * Collects label, message and font-name strings whose values equal their identifiers through
 * nameof. For example, SaveButton holds "SaveButton". Callers get these identifiers as the text
 * they use, so renaming a member changes that text.
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaBrand
    {
        internal const string AccountingProfileSaved = nameof(AccountingProfileSaved);
        internal const string AccountingSaveDetailErrorName = nameof(AccountingSaveDetailErrorName);
        /// <summary>
        /// Any code that takes this as a font family name receives the text ButtonFontName, not a
        /// font chosen elsewhere.
        /// </summary>
        internal const string ButtonFontName = nameof(ButtonFontName);
        internal const string ButtonRefreshData = nameof(ButtonRefreshData);
        internal const string CannotReadPostingRules = nameof(CannotReadPostingRules);
        internal const string CantReadPermissions = nameof(CantReadPermissions);
        /// <summary>
        /// CodeWord, NameWord and ShortName work the same way: each holds its own identifier.
        /// </summary>
        internal const string CodeWord = nameof(CodeWord);
        internal const string Confirm = nameof(Confirm);
        internal const string DatabaseErrorAdvice = nameof(DatabaseErrorAdvice);
        internal const string DisplayViewSearch = nameof(DisplayViewSearch);
        internal const string Done = nameof(Done);
        internal const string ErrorTitle = nameof(ErrorTitle);
        internal const string FormSettingsSearchPlaceholder = nameof(FormSettingsSearchPlaceholder);
        internal const string GeneralLedger = nameof(GeneralLedger);
        internal const string GridClearColumnFilters = nameof(GridClearColumnFilters);
        internal const string GridRestoreDefaultColumns = nameof(GridRestoreDefaultColumns);
        internal const string LabelModified = nameof(LabelModified);
        internal const string NameWord = nameof(NameWord);
        internal const string Notice = nameof(Notice);
        internal const string PostingRulesSaved = nameof(PostingRulesSaved);
        /// <summary>
        /// Its value is the text "RequiresEditPermission", and that text is what a caller gets
        /// wherever it uses this member.
        /// </summary>
        internal const string RequiresEditPermission = nameof(RequiresEditPermission);
        internal const string SaveButton = nameof(SaveButton);
        internal const string ShortName = nameof(ShortName);
        internal const string TypeLabel = nameof(TypeLabel);
    }
}
