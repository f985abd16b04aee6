/*
 * Holds station and cloud-sync settings, kept as JSON beside the app settings file, plus a table
 * mapping local database names to cloud database names. Load reads and normalizes that file and
 * falls back to defaults when the file is missing or anything fails; Save writes through a
 * temporary file and then copies it over the real one. ResolveCloudConnectionString picks a
 * database profile from AppConfigService and reads the current local database through
 * GetCurrentDatabaseName. It then chooses the cloud database from the mapping table, the profile's
 * own database or the local name, and returns null with a reason when none fits. Every name
 * comparison in the mapping code trims and ignores case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RalveDor.Classes
{
    public sealed class HybridSyncConfig
    {
        /// <summary>
        /// Shared by all callers so that repeated failing loads log only the first failure; a
        /// successful parse clears it again.
        /// </summary>
        private static bool _loadFailureLogged;

        // Written from CreateDatabaseWpfSurface: the default profile names and cloud admin login are
        // AppConfigService's own.
        public static string DefaultLocalProfileName => RalveDor.AppSettings.AppConfigService.LocalProfileName;
        public static string DefaultCloudProfileName => RalveDor.AppSettings.AppConfigService.CloudProfileName;
        public static string DefaultCloudUser => RalveDor.AppSettings.AppConfigService.DefaultServerUserId;
        public static string DefaultCloudPassword => RalveDor.AppSettings.AppConfigService.DefaultServerPassword;

        public string StationID { get; set; } = Localization2.UiStrings.EmptyValueText();
        public string StationName { get; set; } = Localization2.UiStrings.EmptyValueText();
        public string StationPrefix { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>
        /// ResolveCloudConnectionString compares this with UiStrings.qM(): a match selects the
        /// Local profile, and any other value selects Remote.
        /// </summary>
        public string CloudProfileName { get; set; } = Localization2.UiStrings.ql();

        public bool Enabled { get; set; }

        public bool IsMaster { get; set; }

        /// <summary>
        /// These initializers also supply the values when the JSON omits the keys, because the
        /// serializer builds the object through the default constructor.
        /// </summary>
        public int PushIntervalSeconds { get; set; } = 20;
        public int PushBatchSize { get; set; } = 50;
        /// <summary>
        /// The setter takes any dictionary, so lookups here still trim stored keys rather than
        /// relying on the comparer; Load rebuilds it with trimmed, non-blank entries.
        /// </summary>
        public Dictionary<string, string> CompanyCloudDatabases { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Scans the whole table instead of using the indexer, so a stored key with stray spaces
        /// still matches; entries with a blank value are ignored. For example, key " Shop " with
        /// value "cloud_shop " and input "shop" returns "cloud_shop".
        /// </summary>
        public string GetMappedCloudDatabase(string localDbName)
        {
            if (string.IsNullOrWhiteSpace(localDbName) || CompanyCloudDatabases == null) return null;
            foreach (var m in CompanyCloudDatabases)
            {
                if (string.Equals(m.Key?.Trim(), localDbName.Trim(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(m.Value))
                {
                    return m.Value.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps the mapping one-to-one: it fails when another local key already points at the same
        /// cloud name, ignoring case. Blank input on either side changes nothing and still reports
        /// success.
        /// </summary>
        public bool SetMappedCloudDatabase(string localDbName, string cloudDbName, out string collisionError)
        {
            collisionError = null;
            string localKey = (localDbName ?? string.Empty).Trim();
            string cloudKey = (cloudDbName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(localKey) || string.IsNullOrWhiteSpace(cloudKey)) return true;

            if (CompanyCloudDatabases == null) CompanyCloudDatabases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in CompanyCloudDatabases)
            {
                // The entry for this same local key is skipped, so re-saving or changing its own
                // target is never a collision.
                if (string.Equals(kv.Key?.Trim(), localKey, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(kv.Value?.Trim(), cloudKey, StringComparison.OrdinalIgnoreCase))
                {
                    collisionError = Localization2.UiStrings.cbQ() + cloudKey + Localization2.UiStrings.cbq() + kv.Key + Localization2.UiStrings.cbR();
                    return false;
                }
            }

            // The dictionary indexer would keep the old key's spelling, so a key that matches only
            // after trimming or case folding is removed first and the new trimmed spelling is
            // stored.
            var existingKey = CompanyCloudDatabases.Keys.FirstOrDefault(k => string.Equals(k?.Trim(), localKey, StringComparison.OrdinalIgnoreCase));
            if (existingKey != null && existingKey != localKey)
            {
                CompanyCloudDatabases.Remove(existingKey);
            }
            CompanyCloudDatabases[localKey] = cloudKey;
            return true;
        }

        /// <summary>
        /// Returns false for a blank name, a missing table or no match; otherwise removes the entry
        /// whose trimmed key equals the name, ignoring case.
        /// </summary>
        public bool RemoveMappedCloudDatabase(string localDbName)
        {
            string localKey = (localDbName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(localKey) || CompanyCloudDatabases == null) return false;
            var match = CompanyCloudDatabases.Keys.FirstOrDefault(k => string.Equals(k?.Trim(), localKey, StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;
            return CompanyCloudDatabases.Remove(match);
        }

        /// <summary>
        /// Checks UserID, then LastDatabase, then Database, and returns the first text up to and
        /// including the first underscore that passes every filter. For example, "ab_shop" gives
        /// "ab_", while "a_shop" is skipped because its underscore is at index 1.
        /// </summary>
        public static string DetectSharedHostingPrefix(RalveDor.AppSettings.AppConfigService.DbProfile profile)
        {
            if (profile == null) return null;
            var candidates = new[]
            {
                (profile.UserID ?? string.Empty).Trim(),
                (profile.LastDatabase ?? string.Empty).Trim(),
                (profile.Database ?? string.Empty).Trim()
            };
            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                int underscore = candidate.IndexOf('_');
                // At least two characters must precede the underscore and at least one must follow
                // it.
                if (underscore <= 1 || underscore >= candidate.Length - 1) continue;
                string prefix = candidate.Substring(0, underscore + 1);
                // Prefixes equal to UiStrings.qm() or cbr(), or failing the cbS() pattern, are not
                // treated as a hosting prefix.
                if (string.Equals(prefix, Localization2.UiStrings.qm(), StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(prefix, Localization2.UiStrings.cbr(), StringComparison.OrdinalIgnoreCase)) continue;
                if (!System.Text.RegularExpressions.Regex.IsMatch(prefix, Localization2.UiStrings.cbS())) continue;
                return prefix;
            }
            return null;
        }

        /// <summary>
        /// Strips a leading UiStrings.qm() from the local name. When the remote profile shows a
        /// shared prefix, that prefix goes before the stripped name, or before cbs() if nothing is
        /// left; otherwise the trimmed local name is returned unchanged.
        /// </summary>
        public static string SuggestCloudDatabaseName(string localDbName, RalveDor.AppSettings.AppConfigService.DbProfile remoteProf)
        {
            string localName = (localDbName ?? string.Empty).Trim();
            string localUnprefixed = localName.StartsWith(Localization2.UiStrings.qm(), StringComparison.OrdinalIgnoreCase)
                ? localName.Substring(Localization2.UiStrings.qm().Length)
                : localName;
            string sharedPrefix = DetectSharedHostingPrefix(remoteProf);
            if (!string.IsNullOrWhiteSpace(sharedPrefix))
            {
                if (!string.IsNullOrWhiteSpace(localUnprefixed)) return sharedPrefix + localUnprefixed;
                return sharedPrefix + Localization2.UiStrings.cbs();
            }
            if (!string.IsNullOrWhiteSpace(localName)) return localName;
            if (!string.IsNullOrWhiteSpace(localUnprefixed)) return Localization2.UiStrings.qm() + localUnprefixed;
            return string.Empty;
        }

        /// <summary>
        /// The file named by cbT() sits in the same directory as the app settings file; El()
        /// becomes the directory when that path has none.
        /// </summary>
        public static string GetConfigPath()
        {
            string appJson = RalveDor.AppSettings.AppConfigService.GetAppSettingsPath();
            string root = Path.GetDirectoryName(appJson);
            return Path.Combine(string.IsNullOrWhiteSpace(root) ? Localization2.UiStrings.El() : root, Localization2.UiStrings.cbT());
        }

        public static HybridSyncConfig Load()
        {
            try
            {
                string path = GetConfigPath();
                // A missing file yields defaults and leaves the logging flag as it is.
                if (!File.Exists(path)) return new HybridSyncConfig();
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A file that deserializes to null also yields defaults instead of a null result.
                var cfg = ser.Deserialize<HybridSyncConfig>(File.ReadAllText(path, Encoding.UTF8)) ?? new HybridSyncConfig();
                // Rebuilds the mapping with trimmed keys and values and a case-insensitive
                // comparer, dropping blank entries; later duplicates that collide after trimming
                // overwrite earlier ones.
                if (cfg.CompanyCloudDatabases != null)
                {
                    var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in cfg.CompanyCloudDatabases)
                    {
                        if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                        normalized[kv.Key.Trim()] = kv.Value.Trim();
                    }
                    cfg.CompanyCloudDatabases = normalized;
                }
                else
                {
                    cfg.CompanyCloudDatabases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                _loadFailureLogged = false;
                return cfg;
            }
            catch (Exception ex)
            {
                // Callers never see an exception from Load: read, parse and path errors all end in
                // a default config.
                if (!_loadFailureLogged)
                {
                    _loadFailureLogged = true;
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(
                        ex, RalveDor.Models.DaqiqErrorCategory.General, Localization2.UiStrings.cbt(), null,
                        Localization2.UiStrings.cbU(), Localization2.UiStrings.cbu(), null, null, null,
                        RalveDor.Models.DaqiqErrorSeverity.Error);
                }
                return new HybridSyncConfig();
            }
        }

        /// <summary>
        /// A null config is ignored. Write and copy errors are not caught and reach the caller, but
        /// the temporary file is still removed.
        /// </summary>
        public static void Save(HybridSyncConfig cfg)
        {
            if (cfg == null) return;
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            string path = GetConfigPath();
            RalveDor.AppSettings.AppConfigService.EnsureParentDirectory(path);
            string payload = ser.Serialize(cfg);
            string temp = path + Localization2.UiStrings.uV() + Guid.NewGuid().ToString(Localization2.UiStrings.Pv());
            try
            {
                // Writing the full payload to a side file first means a failed write leaves the
                // existing config untouched.
                File.WriteAllText(temp, payload, Encoding.UTF8);
                File.Copy(temp, path, overwrite: true);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace an exception from the write
                // or fail a save that succeeded.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        public string ResolveCloudConnectionString()
        {
            return ResolveCloudConnectionString(out _, out _);
        }

        public string ResolveCloudConnectionString(out string skipReason)
        {
            return ResolveCloudConnectionString(out skipReason, out _);
        }

        /// <summary>
        /// Returns null whenever no cloud target can be chosen; skipReason then holds the message,
        /// and isUnmappedCompany is true only when multi-database mode lacks a mapping for the
        /// current company.
        /// </summary>
        public string ResolveCloudConnectionString(out string skipReason, out bool isUnmappedCompany)
        {
            skipReason = null;
            isUnmappedCompany = false;
            var profiles = RalveDor.AppSettings.AppConfigService.LoadSafe();
            var cloudProf = string.Equals(CloudProfileName, Localization2.UiStrings.qM(), StringComparison.OrdinalIgnoreCase)
                ? profiles?.DatabaseProfiles?.Local
                : profiles?.DatabaseProfiles?.Remote;
            if (cloudProf == null || string.IsNullOrWhiteSpace(cloudProf.Server))
            {
                skipReason = Localization2.UiStrings.cbV();
                return null;
            }
            string localDb = GetCurrentDatabaseName();
            string cloudDb = (cloudProf.LastDatabase ?? string.Empty).Trim();
            // LastDatabase is preferred; when it is blank or equals UiStrings.Bhm(), the profile's
            // Database is used instead.
            if (string.IsNullOrWhiteSpace(cloudDb) || string.Equals(cloudDb, Localization2.UiStrings.Bhm(), StringComparison.OrdinalIgnoreCase))
            {
                cloudDb = (cloudProf.Database ?? string.Empty).Trim();
            }

            // Multi-database mode needs both loaded profiles and the license check to allow it.
            bool multiDb = profiles?.DatabaseProfiles != null && global::App.LicenseManager2.IsMultiDatabaseAllowed(profiles.DatabaseProfiles.AllowMultiDatabase);

            // In multi-database mode, a mapping is required unless the profile already targets the
            // same name as the local database or the single-database case below applies.
            if (multiDb && !string.IsNullOrWhiteSpace(localDb))
            {
                string mapped = GetMappedCloudDatabase(localDb);
                if (!string.IsNullOrWhiteSpace(mapped))
                {
                    cloudDb = mapped;
                }
                else if (!string.IsNullOrWhiteSpace(cloudDb) && !string.Equals(cloudDb, Localization2.UiStrings.Bhm(), StringComparison.OrdinalIgnoreCase) && string.Equals(cloudDb, localDb, StringComparison.OrdinalIgnoreCase))
                {
                    // Single-company profile already aimed at this exact local name; allow name-parity fallback.
                }
                else
                {
                    bool hasCompanyMappings = CompanyCloudDatabases != null && CompanyCloudDatabases.Count > 0;
                    // Applies only when no mappings exist at all, the local database equals
                    // UiStrings.cbv(), and the profile has a usable database; the profile database
                    // is then kept.
                    bool legacySingleDb = !hasCompanyMappings
                        && string.Equals(localDb, Localization2.UiStrings.cbv(), StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(cloudDb)
                        && !string.Equals(cloudDb, Localization2.UiStrings.Bhm(), StringComparison.OrdinalIgnoreCase);
                    if (!legacySingleDb)
                    {
                        isUnmappedCompany = true;
                        skipReason = Localization2.UiStrings.cbW() + localDb + Localization2.UiStrings.cbw();
                        return null;
                    }
                }
            }
            else
            {
                // Outside multi-database mode, a mapping still wins; after it comes the usable
                // profile database, then the local name. For example, with no mapping, a blank
                // profile database and local "shop", the cloud database becomes "shop".
                string mappedSingle = !string.IsNullOrWhiteSpace(localDb) ? GetMappedCloudDatabase(localDb) : null;
                if (!string.IsNullOrWhiteSpace(mappedSingle))
                {
                    cloudDb = mappedSingle;
                }
                else
                {
                    cloudDb = !string.IsNullOrWhiteSpace(cloudDb) && !string.Equals(cloudDb, Localization2.UiStrings.Bhm(), StringComparison.OrdinalIgnoreCase)
                        ? cloudDb
                        : localDb;
                }
            }
            // The name can still be blank here, for example when the local name is empty and the
            // profile names no usable database.
            if (string.IsNullOrWhiteSpace(cloudDb))
            {
                skipReason = Localization2.UiStrings.cbX();
                return null;
            }
            return cloudProf.ToConnectionString(cloudDb);
        }

        /// <summary>
        /// Reads the database name from the stored MySQL connection string; a blank string, a name
        /// equal to UiStrings.Bhm(), or a string the builder rejects with ArgumentException all
        /// give an empty result, and an empty result makes ResolveCloudConnectionString skip its
        /// mapping lookups.
        /// </summary>
        public static string GetCurrentDatabaseName()
        {
            string cs = global::App.AppSettingsStore.Default.DbPath;
            if (string.IsNullOrWhiteSpace(cs)) return string.Empty;
            try
            {
                var parsed = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(cs);
                string db = (parsed.Database ?? string.Empty).Trim();
                return string.Equals(db, Localization2.UiStrings.Bhm(), StringComparison.OrdinalIgnoreCase) ? string.Empty : db;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }
    }
}
