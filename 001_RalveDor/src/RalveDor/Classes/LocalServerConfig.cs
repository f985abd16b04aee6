/*
 * Holds the names used for local server setup: data and backup folders, template sources, pieces
 * of view and trigger definitions, import failure message parts and database name checks. Each
 * constant's value is its own identifier, produced by nameof at compile time, so no two members
 * share a value.
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class LocalServerConfig
    {
        public const string AppDataFolderName = nameof(AppDataFolderName);
        public const string AppDataOfficialTemplatesSource = nameof(AppDataOfficialTemplatesSource);
        public const string BackupSqlFolderName = nameof(BackupSqlFolderName);
        /// <summary>
        /// Like the rest, the three backtick members hold whole identifier words. Each is many
        /// characters long, not a single character.
        /// </summary>
        public const string DbBacktickChar = nameof(DbBacktickChar);
        public const string DbBacktickDoubleChar = nameof(DbBacktickDoubleChar);
        public const string DbBacktickQuoteChar = nameof(DbBacktickQuoteChar);
        public const string DbCreateViewPrefix = nameof(DbCreateViewPrefix);
        public const string DbDefinerRoot = nameof(DbDefinerRoot);
        public const string DbDefinerSecurityDefiner = nameof(DbDefinerSecurityDefiner);
        /// <summary>
        /// The six DbImportFailure members differ only after their shared prefix, and none of their
        /// values contains spaces or punctuation. That includes the separator member itself, so
        /// text joined from them runs the words together.
        /// </summary>
        public const string DbImportFailureCommandPrefix = nameof(DbImportFailureCommandPrefix);
        public const string DbImportFailureFailedOperation = nameof(DbImportFailureFailedOperation);
        public const string DbImportFailureFallbackOperation = nameof(DbImportFailureFallbackOperation);
        public const string DbImportFailureGenericOperation = nameof(DbImportFailureGenericOperation);
        public const string DbImportFailurePrefix = nameof(DbImportFailurePrefix);
        public const string DbImportFailureReasonSeparator = nameof(DbImportFailureReasonSeparator);
        public const string DbInsertMarkerPrefix = nameof(DbInsertMarkerPrefix);
        public const string DbInsertMarkerSuffix = nameof(DbInsertMarkerSuffix);
        public const string DbInvalidNameEmpty = nameof(DbInvalidNameEmpty);
        public const string DbInvalidNameMessage = nameof(DbInvalidNameMessage);
        public const string DbLegacyTempDbToken = nameof(DbLegacyTempDbToken);
        /// <summary>
        /// Read as a regular expression, this value and DbSqlWhitespaceRegex contain only letters.
        /// Each therefore matches nothing but its own literal text.
        /// </summary>
        public const string DbNameAllowedPattern = nameof(DbNameAllowedPattern);
        public const string DbRequiredDefinerNotRootAq = nameof(DbRequiredDefinerNotRootAq);
        public const string DbScriptProbe = nameof(DbScriptProbe);
        public const string DbSelectCurrentDatabase = nameof(DbSelectCurrentDatabase);
        public const string DbSqlPreviewTruncationSuffix = nameof(DbSqlPreviewTruncationSuffix);
        public const string DbSqlWhitespaceRegex = nameof(DbSqlWhitespaceRegex);
        public const string DbSqlWhitespaceSeparator = nameof(DbSqlWhitespaceSeparator);
        public const string DbTempTriggerPrefix = nameof(DbTempTriggerPrefix);
        public const string DbViewAs = nameof(DbViewAs);
        public const string LegacyTemplateSqlFolder = nameof(LegacyTemplateSqlFolder);
        public const string MySqlDbUpgradeNotesPrefix = nameof(MySqlDbUpgradeNotesPrefix);
    }
}
