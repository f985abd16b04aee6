namespace RalveDor.Classes
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// File-backed per-user document print preferences. Stored as UTF-8 key=value
    /// lines so non-ASCII company names (Arabic etc.) survive round trips.
    ///
    /// Physical name: user_print_prefs.ini. New writes go to the ProgramData copy
    /// when it is writable, otherwise to the LocalAppData copy. Reads merge the known
    /// storage locations, preferring the writable source for the same key.
    /// </summary>
    public static class UserDocumentPrintPreferenceStore
    {
        /// <summary>The quick journal's print preference key (the same key FrmRegsAddQuick stores it under).</summary>
        public const string RegsKey = "regs_print_template";

        private const string CompanyFolderName = "Melrolia Software Solution";
        private const string ProductFolderName = "Melrolia Accounting & Inventory";
        private const string PreferenceFileName = "user_print_prefs.ini";
        private const string NoMigrationMarkerName = "__no_migration";
        private const string NoMigrationMarkerValue = "1";

        private static readonly object _sync = new object();
        private static string _cachedWritableFilePath;

        private static string ProgramDataFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    CompanyFolderName,
                    ProductFolderName,
                    PreferenceFileName);
            }
        }

        private static string LocalAppDataFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    CompanyFolderName,
                    ProductFolderName,
                    PreferenceFileName);
            }
        }

        private static string LegacyExeFilePath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PreferenceFileName);
            }
        }

        private static Dictionary<string, string> _readCache;
        private static DateTime _readCacheAtUtc = DateTime.MinValue;
        /// <summary>
        /// Reads within 2000 ms reuse the merged dictionary without touching disk, so another
        /// instance's changes can take up to that long to appear.
        /// </summary>
        private const int ReadCacheTtlMs = 2000;

        private static string _filePathOverride;

        /// <summary>Overrides the preference file location (for tests / migration). Null restores default.</summary>
        public static string FilePathOverride
        {
            get { lock (_sync) { return _filePathOverride; } }
            set
            {
                lock (_sync)
                {
                    // Whitespace-only input clears the override. Both caches are dropped so the
                    // next access goes to the new location.
                    _filePathOverride = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    _cachedWritableFilePath = null;
                    _readCache = null;
                }
            }
        }

        /// <summary>The preference file new writes go to (ProgramData when writable, else LocalAppData).</summary>
        public static string CurrentFilePath
        {
            // Reading this property can create the data folders, because resolving the path probes
            // them with a test write.
            get { lock (_sync) { return ResolveWritableFilePath(); } }
        }

        public static string Get(string key, string defaultValue = "")
        {
            lock (_sync)
            {
                string value;
                // An empty stored value returns defaultValue. The key is not trimmed here, while
                // Set trims it.
                return TryGetStored(ReadStore(), key, out value) && !string.IsNullOrWhiteSpace(value) ? value : defaultValue;
            }
        }

        public static bool Has(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            lock (_sync)
            {
                string value;
                return TryGetStored(ReadStore(), key, out value) && !string.IsNullOrWhiteSpace(value);
            }
        }

        public static void Set(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            lock (_sync)
            {
                using (AcquireOperationLock())
                {
                    _readCache = null; // bypass TTL cache for the read-modify-write below
                    var store = ReadStore(forceRefreshFromDisk: true);
                    // Migration must run before the new value is stored, so this user's first save
                    // carries the older unscoped values forward instead of leaving only the one
                    // new key.
                    MigrateLegacyKeys(store);
                    // The key is trimmed and a null value is stored as an empty string.
                    store[ScopePrefix + key.Trim()] = value ?? string.Empty;
                    WriteStore(store);
                }
            }
        }

        public static void Clear(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            lock (_sync)
            {
                using (AcquireOperationLock())
                {
                    _readCache = null; // bypass TTL cache for the read-modify-write below
                    var store = ReadStore(forceRefreshFromDisk: true);
                    MigrateLegacyKeys(store);
                    var scoped = ScopePrefix + key.Trim();
                    string current;
                    // Nothing is written when the value is already missing or empty.
                    if (!store.TryGetValue(scoped, out current) || string.IsNullOrWhiteSpace(current))
                    {
                        return;
                    }

                    // The key is kept with an empty value rather than removed, so TryGetStored
                    // still finds the scoped entry and never falls through to a legacy unscoped
                    // value.
                    store[scoped] = string.Empty;
                    WriteStore(store);
                }
            }
        }

        public static void ClearAll()
        {
            lock (_sync)
            {
                using (AcquireOperationLock())
                {
                    _readCache = null; // bypass TTL cache for the destructive write below
                    var store = ReadStore(forceRefreshFromDisk: true);
                    var prefix = ScopePrefix;
                    // The prefix ends in "|", so clearing user 1 ("Doc|H|1|") does not touch user
                    // 12 ("Doc|H|12|").
                    var toRemove = store.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var key in toRemove)
                    {
                        store.Remove(key);
                    }

                    // The scope's keys, marker included, were just removed; writing the marker
                    // back stops MigrateLegacyKeys from copying unscoped legacy values into the
                    // scope again on the next Set.
                    store[prefix + NoMigrationMarkerName] = NoMigrationMarkerValue;
                    WriteStore(store);
                }
            }
        }

        /// <summary>
        /// Per-user / per-database prefix for document print prefs. Different
        /// application users and different databases get their own values, since the
        /// underlying key names are identical.
        /// </summary>
        private static string ScopePrefix
        {
            get
            {
                // With no signed-in user the ID is 0, so all anonymous use shares one scope, e.g.
                // "Doc|<64 hex>|0|".
                return "Doc|" + DatabaseHash + "|" + (Auth.CurrentUser?.UserID ?? 0) + "|";
            }
        }

        private static string MachineScopePrefix
        {
            // This prefix is also the start of every user prefix for the same database.
            get { return "Doc|" + DatabaseHash + "|"; }
        }

        private static string DatabaseHash
        {
            get
            {
                // Intentionally NOT cached: the database key can change at runtime (startup
                // database-selection dialog, test harnesses), and a stale cached hash would
                // hide preferences saved for the database that is actually open.
                var databaseKey = MelroliaDatabaseContext.CurrentKey ?? string.Empty;
                // SHA-256 gives 32 bytes. BitConverter prints them as "AB-CD-…" (95 chars), and
                // removing the dashes leaves 64 uppercase hex characters. A null key hashes the
                // same as an empty one.
                using (var sha = SHA256.Create())
                {
                    return BitConverter
                        .ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(databaseKey)))
                        .Replace("-", string.Empty);
                }
            }
        }

        public static string GetMachineScoped(string key, string defaultValue = "")
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return defaultValue;
            }

            lock (_sync)
            {
                string value;
                return TryGetMachineStored(ReadStore(), key.Trim(), out value) && !string.IsNullOrWhiteSpace(value) ? value : defaultValue;
            }
        }

        public static bool HasMachineScoped(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            lock (_sync)
            {
                string value;
                return TryGetMachineStored(ReadStore(), key.Trim(), out value) && !string.IsNullOrWhiteSpace(value);
            }
        }

        public static void SetMachineScoped(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            lock (_sync)
            {
                using (AcquireOperationLock())
                {
                    _readCache = null; // bypass TTL cache for the read-modify-write below
                    var store = ReadStore(forceRefreshFromDisk: true);
                    var prefix = MachineScopePrefix;
                    // Writing the marker alongside the value switches this database's machine
                    // scope to explicit data, which enables the cleared-value rule in
                    // TryGetMachineStored.
                    store[prefix + NoMigrationMarkerName] = NoMigrationMarkerValue;
                    store[prefix + key.Trim()] = value ?? string.Empty;
                    WriteStore(store);
                }
            }
        }

        public static void ClearMachineScoped(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            lock (_sync)
            {
                using (AcquireOperationLock())
                {
                    _readCache = null; // bypass TTL cache for the read-modify-write below
                    var store = ReadStore(forceRefreshFromDisk: true);
                    var scoped = MachineScopePrefix + key.Trim();
                    string current;
                    // Nothing is written when the machine value is already missing or empty.
                    if (!store.TryGetValue(scoped, out current) || string.IsNullOrWhiteSpace(current))
                    {
                        return;
                    }

                    store[scoped] = string.Empty;
                    WriteStore(store);
                }
            }
        }

        private static bool TryGetMachineStored(Dictionary<string, string> store, string key, out string value)
        {
            var machinePrefix = MachineScopePrefix;
            var userPrefix = ScopePrefix;

            // Prefer the machine-wide value when this database scope has explicit machine-wide data.
            if (store.TryGetValue(machinePrefix + key, out value) && !string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            // Once the machine scope carries the marker, a present but empty machine value counts
            // as cleared, so the lookup stops here instead of reviving per-user or legacy copies.
            if (store.ContainsKey(machinePrefix + NoMigrationMarkerName) && store.ContainsKey(machinePrefix + key))
            {
                value = string.Empty;
                return false;
            }

            // Reconciliation with old user-scoped profiles (production upgrade path): if the
            // same database previously saved a per-user copy of this key under ANY user
            // profile, treat it as the shared machine value.
            if (store.TryGetValue(userPrefix + key, out value) && !string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            var dbPrefix = "Doc|" + DatabaseHash + "|";
            var userSuffix = "|" + key;
            // With several users holding this key, the first non-empty match in dictionary
            // enumeration order wins, not the lowest user ID.
            foreach (var kv in store)
            {
                if (kv.Key.StartsWith(dbPrefix, StringComparison.OrdinalIgnoreCase)
                    && kv.Key.EndsWith(userSuffix, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(kv.Value))
                {
                    value = kv.Value;
                    return true;
                }
            }

            // Legacy fallback: keys saved before the prefix existed.
            return store.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Resolve a document preference. Looks up the per-user/per-database scoped key
        /// first; once that scope carries the no-migration marker nothing else is used,
        /// otherwise falls back to the legacy un-prefixed key (pre-existing installs).
        /// </summary>
        private static bool TryGetStored(Dictionary<string, string> store, string key, out string value)
        {
            var userPrefix = ScopePrefix;

            // This returns true even for an empty stored value. Callers treat empty as absent,
            // which makes a cleared key read as the default.
            if (store.TryGetValue(userPrefix + key, out value))
            {
                return true;
            }

            // A completed migration or account reset is an explicit no-migration marker.
            // Any unscoped value that remains in the same file must not be used.
            if (store.ContainsKey(userPrefix + NoMigrationMarkerName))
            {
                return false;
            }

            return store.TryGetValue(key, out value);
        }

        /// <summary>
        /// Preserve existing (unprefixed) data on first scoped write — once — by copying
        /// it to the current user's scope, so a user's own first save never erases prefs.
        /// Skipped once the current scope carries the no-migration marker (so an explicit
        /// clear by THIS user stays cleared and is not resurrected from the legacy keys).
        /// </summary>
        private static void MigrateLegacyKeys(Dictionary<string, string> store)
        {
            var prefix = ScopePrefix;
            if (store.ContainsKey(prefix + NoMigrationMarkerName))
            {
                return;
            }

            // ToList snapshots the entries because the loop adds to the same dictionary. The
            // "Doc|" filter skips every scoped key, and existing scoped values are never
            // overwritten.
            foreach (var kv in store.ToList().Where(x => !x.Key.StartsWith("Doc|", StringComparison.OrdinalIgnoreCase)))
            {
                if (!store.ContainsKey(prefix + kv.Key))
                {
                    store[prefix + kv.Key] = kv.Value;
                }
            }

            // The marker is set even when nothing was copied, so migration runs at most once per
            // user and database scope.
            store[prefix + NoMigrationMarkerName] = NoMigrationMarkerValue;
        }

        /// <summary>
        /// Cross-process lock for read-modify-write on the preference file. Without
        /// this, two instances saving at the same moment would each rewrite the whole
        /// file from their own (stale) snapshot and one would silently drop the other's
        /// keys. The lock name derives from the file's full path, so the ProgramData
        /// and LocalAppData files get different locks.
        /// </summary>
        private static IDisposable AcquireOperationLock()
        {
            // The lock is keyed to the writable path as resolved now. Callers already hold _sync.
            return new PreferenceFileLock(ResolveWritableFilePath());
        }

        private sealed class PreferenceFileLock : IDisposable
        {
            private readonly Mutex _mutex;
            private bool _held;

            public PreferenceFileLock(string filePath)
            {
                string fileKey;
                using (var sha = SHA256.Create())
                {
                    fileKey = BitConverter
                        .ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(filePath).ToLowerInvariant())))
                        .Replace("-", string.Empty);
                }

                // "Local\" limits the mutex to the current session. The path is lowercased before
                // hashing, so differently cased spellings of one path share a lock.
                _mutex = new Mutex(false, @"Local\MelroliaDocPrintPrefs-" + fileKey);
                try
                {
                    // If the lock is not obtained within 15 s, the constructor throws IOException
                    // and the pending change is never written.
                    _held = _mutex.WaitOne(TimeSpan.FromSeconds(15));
                }
                catch (AbandonedMutexException ex)
                {
                    // An AbandonedMutexException still transfers ownership, so Dispose must
                    // release the mutex.
                    _held = true; // we now own it even though the previous owner died
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, "UserDocumentPrintPreferenceStore.AcquireOperationLock");
                }

                if (!_held)
                {
                    _mutex.Dispose();
                    throw new IOException("Timed out waiting for the document print preference lock.");
                }
            }

            public void Dispose()
            {
                if (_held)
                {
                    // ReleaseMutex has to run on the acquiring thread. The using blocks keep
                    // acquire and release on one thread.
                    _mutex.ReleaseMutex();
                    _held = false;
                }

                _mutex.Dispose();
            }
        }

        private static Dictionary<string, string> ReadStore(bool forceRefreshFromDisk = false)
        {
            // forceRefreshFromDisk does not bypass a fresh cache. Writers set _readCache to null
            // before calling so they always read the disk.
            if (_readCache != null)
            {
                if ((DateTime.UtcNow - _readCacheAtUtc).TotalMilliseconds < ReadCacheTtlMs)
                {
                    return _readCache;
                }
            }

            var store = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // The test/migration override pins reads AND writes to that one file.
            if (_filePathOverride != null)
            {
                // Failures are rethrown only on forced reads, so a read-modify-write never starts
                // from a file it could not read and then overwrites it with partial data.
                MergeInto(_filePathOverride, store, throwOnDenied: forceRefreshFromDisk);
                _readCache = store;
                _readCacheAtUtc = DateTime.UtcNow;
                return store;
            }

            var writableFile = ResolveWritableFilePath();

            // Oldest standard install location first, then the previous per-user location.
            MergeInto(LegacyExeFilePath, store);
            foreach (var file in new[] { LocalAppDataFilePath, ProgramDataFilePath })
            {
                // Keep every knowable copy; the writable file is merged last so it wins.
                if (!string.Equals(file, writableFile, StringComparison.OrdinalIgnoreCase))
                {
                    MergeInto(file, store);
                }
            }

            MergeInto(writableFile, store, throwOnDenied: forceRefreshFromDisk);
            _readCache = store;
            _readCacheAtUtc = DateTime.UtcNow;
            return store;
        }

        private static void WriteStore(Dictionary<string, string> store)
        {
            try
            {
                var targetFilePath = ResolveWritableFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
                // The temp file gets a unique name in the target's own folder, so File.Replace and
                // File.Move stay on one volume and concurrent writers never share a temp file.
                var tempFilePath = targetFilePath + ".tmp." + Guid.NewGuid().ToString("N") + ".saving";
                File.WriteAllLines(
                    tempFilePath,
                    (store ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
                        .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(kv => kv.Key + "=" + (kv.Value ?? string.Empty)).ToArray(),
                    Encoding.UTF8);
                try
                {
                    if (File.Exists(targetFilePath))
                    {
                        // File.Replace swaps the file in one step with no backup copy, so readers
                        // see either the old file or the new one, never a partial write.
                        File.Replace(tempFilePath, targetFilePath, null);
                    }
                    else
                    {
                        File.Move(tempFilePath, targetFilePath);
                    }
                }
                finally
                {
                    // The temp file still exists only when Replace or Move failed, and it is
                    // removed before the exception propagates.
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }

                // The cache now holds the same dictionary the caller changed, so reads within the
                // TTL match what was just written.
                _readCache = store;
                _readCacheAtUtc = DateTime.UtcNow;
            }
            catch
            {
                // The caller still has its in-memory preference state. Do not let a
                // later read reuse this store's cached timestamp after a failed write.
                _readCache = null;
                throw;
            }
        }

        private static void MergeInto(string filePath, Dictionary<string, string> destination, bool throwOnDenied = false)
        {
            if (string.IsNullOrWhiteSpace(filePath) || destination == null || !File.Exists(filePath))
            {
                return;
            }

            try
            {
                foreach (var line in File.ReadAllLines(filePath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    var idx = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped. Only the first '='
                    // splits, so "a=b=c" gives key "a" and value "b=c". Surrounding spaces on keys
                    // and values are lost.
                    if (idx <= 0)
                    {
                        continue;
                    }

                    var key = line.Substring(0, idx).Trim();
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        // A repeated key keeps the value from its last line.
                        destination[key] = line.Substring(idx + 1).Trim();
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                if (throwOnDenied)
                {
                    throw;
                }
            }
            catch (IOException)
            {
                if (throwOnDenied)
                {
                    throw;
                }
            }
        }

        private static string ResolveWritableFilePath()
        {
            if (_filePathOverride != null) // test/migration override: everything goes here
            {
                return _filePathOverride;
            }

            // The cached path is re-probed on every call, so a folder that loses write access
            // falls back to the next candidate. Each call writes and deletes a probe file.
            if (!string.IsNullOrWhiteSpace(_cachedWritableFilePath) && CanWriteToPath(_cachedWritableFilePath))
            {
                return _cachedWritableFilePath;
            }

            foreach (var candidate in new[] { ProgramDataFilePath, LocalAppDataFilePath })
            {
                if (CanWriteToPath(candidate))
                {
                    _cachedWritableFilePath = candidate;
                    return candidate;
                }
            }

            // When no candidate passes the probe, LocalAppData is still returned, and a later
            // write there throws.
            _cachedWritableFilePath = LocalAppDataFilePath;
            return _cachedWritableFilePath;
        }

        private static bool CanWriteToPath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            try
            {
                var directoryPath = Path.GetDirectoryName(filePath);
                if (string.IsNullOrWhiteSpace(directoryPath))
                {
                    return false;
                }

                Directory.CreateDirectory(directoryPath);
                // The probe name is fixed, so it always lands in the same spot in whichever folder
                // is tested.
                var probeFilePath = Path.Combine(directoryPath, ".doc_print_prefs_write_probe.tmp");
                File.WriteAllText(probeFilePath, "ok", Encoding.UTF8);
                // Failures to delete the probe are ignored and do not affect the result.
                DeleteProbeFile(probeFilePath);
                return true;
            }
            // Not writable OR the resolved path is structurally unusable (e.g. rooted
            // off the current drive / not fully qualified). Both mean: fall back to the
            // next candidate path.
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static IEnumerable<string> CandidateFilePaths()
        {
            yield return ProgramDataFilePath;
            yield return LocalAppDataFilePath;
            yield return LegacyExeFilePath;
        }

        private static void DeleteProbeFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }
    }
}
