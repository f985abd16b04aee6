/*
 * Connection-related titles, messages and default values, each held as its own identifier through
 * nameof. For example, DefaultUserId holds "DefaultUserId". Any caller using these as defaults
 * receives those identifier texts.
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaConnectionPolicy
    {
        internal const string ConnectionDisconnected = nameof(ConnectionDisconnected);
        internal const string ConnectionSettingsTitle = nameof(ConnectionSettingsTitle);
        internal const string ConnectionWarningMessage = nameof(ConnectionWarningMessage);
        internal const string ConnectionWarningTitle = nameof(ConnectionWarningTitle);
        internal const string DefaultDatabase = nameof(DefaultDatabase);
        internal const string DefaultProfileName = nameof(DefaultProfileName);
        internal const string DefaultUserId = nameof(DefaultUserId);
        internal const string MasterDirectoryTitle = nameof(MasterDirectoryTitle);
        /// <summary>
        /// If names are tested against this prefix, the comparison uses the text
        /// "MelroliaDatabasePrefix".
        /// </summary>
        internal const string MelroliaDatabasePrefix = nameof(MelroliaDatabasePrefix);
        internal const string NoCompanyRecord = nameof(NoCompanyRecord);
        internal const string TemplateCreatePrefix = nameof(TemplateCreatePrefix);
    }
}
