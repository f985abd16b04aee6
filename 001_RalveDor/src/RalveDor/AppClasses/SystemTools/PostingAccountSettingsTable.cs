/*
 * Column names for the posting-account settings, in alphabetical order. Each value comes from
 * nameof of its member, so a rename also renames the column text.
 */
namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>Column names named by their callers: each name is its own name.</summary>
    internal static class PostingAccountSettingsTable
    {
        internal const string AccountCode = nameof(AccountCode);
        internal const string AccountID = nameof(AccountID);
        internal const string AccountType = nameof(AccountType);
        /// <summary>
        /// Being const, each of these values is compiled into its callers rather than read at run
        /// time.
        /// </summary>
        internal const string BlockedCount = nameof(BlockedCount);
        internal const string IsMinimalChartSnapshot = nameof(IsMinimalChartSnapshot);
        internal const string RoleKey = nameof(RoleKey);
        internal const string RuleIsEnabled = nameof(RuleIsEnabled);
        internal const string RuleIsRequired = nameof(RuleIsRequired);
    }
}
