using System;
using RalveDor.Classes;
using RalveDor.Models;

namespace App
{
    /// <summary>
    /// Stable identifier for the active catalog: a GUID persisted once in the settings table
    /// and cached per server key.
    /// </summary>
    internal static class DatabaseInstanceIdCache
    {
        /// <summary>Settings key holding the catalog instance id.</summary>
        public const string SettingKey = "Melrolia.DatabaseInstanceId";

        private static readonly object Sync = new object();
        private static string _cachedScope;
        private static string _cachedId;

        static DatabaseInstanceIdCache()
        {
            // A cached id is reused only for the same server key, compared ordinally; any other
            // key rereads the setting.
            MelroliaDatabaseContext.Register(nameof(DatabaseInstanceIdCache), () => ClearCachedId());
        }

        public static void ClearCachedId()
        {
            lock (Sync)
            {
                _cachedScope = null;
                _cachedId = null;
            }
        }

        /// <summary>
        /// Returns the catalog instance id for the given server key, creating and persisting
        /// a GUID when the setting is still empty and the database is fully set up.
        /// </summary>
        public static string GetDatabaseInstanceId(string activeServerKey)
        {
            activeServerKey = activeServerKey ?? String.Empty;
            lock (Sync)
            {
                if (_cachedId != null
                    && String.Equals(_cachedScope, activeServerKey, StringComparison.Ordinal))
                    return _cachedId;
            }

            // Returns empty without caching, so a later call retries once the database is applied.
            if (!DatabaseAccess.IsDatabaseApplied)
                return String.Empty;

            var id = String.Empty;
            try
            {
                id = MelroliaSettingsService.GetString(SettingKey, String.Empty) ?? String.Empty;
                if (String.IsNullOrWhiteSpace(id))
                {
                    // "N" gives 32 hex digits with no hyphens.
                    var candidate = Guid.NewGuid()
                        .ToString("N");
                    MelroliaSettingsService.Set(
                        SettingKey, candidate,
                        GetCurrentUserId(), "System");
                    // Reads back after writing so the stored value is what gets returned; the
                    // candidate is used only when the read-back is blank.
                    var persisted = MelroliaSettingsService.GetString(SettingKey, String.Empty);
                    id = String.IsNullOrWhiteSpace(persisted) ? candidate : persisted;
                }
            }
            catch (Exception EX)
            {
                id             = String.Empty;
                MelroliaErrorHandling.TryLogException(EX, MelroliaErrorCategory.Database, typeof(DatabaseInstanceIdCache).FullName, null, nameof(DatabaseInstanceIdCache), nameof(GetDatabaseInstanceId), null, null, null, MelroliaErrorSeverity.Error);
            }

            // Failures land here too, so an empty id stays cached for this key until ClearCachedId
            // runs.
            lock (Sync)
            {
                _cachedScope = activeServerKey;
                _cachedId    = id;
            }

            return id;
        }

        private static int GetCurrentUserId()
        {
            try
            {
                // Owner id for the setting write; 0 when the user setting cannot be read.
                return AppSettings2.Default.CurrentUserID;
            }
            catch
            {
                return 0;
            }
        }
    }
}
