/*
 * Resolves the company name to show for each MySQL database, backed by a one-entry-per-line cache
 * file in the user's application data folder. FetchCompanyNamesAsync fills the cache in the
 * background, first from the registered-database directory and then from a query against each
 * database. It reports each name found through a callback and saves the merged map at the end.
 * ResolveDisplayName answers synchronously, preferring the live name of the active database, then
 * the cache, then the stored ComName setting. When a live name is seen for the first time in this
 * process, or changes, it is written to the cache and pushed to the directory on a thread-pool
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppSettings;

namespace RalveDor.AppForms.Settings
{
    public static class DbCompanyNameService
    {
        private static string CacheFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Localization2.UiStrings.AppRootDataFolderName(),
                Localization2.UiStrings.CompanyNameCacheFileName());

        private static readonly object _cacheLock = new object();
        private static readonly object _liveNamesLock = new object();
        /// <summary>
        /// Remembers, case-insensitively, the last live name synced for each database, so
        /// SyncStoredNameIfNeeded skips repeats within the process.
        /// </summary>
        private static readonly Dictionary<string, string> _liveNamesSynced = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each line is split at its first '='. Lines with no '=' or an empty key are skipped, both
        /// sides are trimmed, and a later duplicate key overwrites an earlier one. A missing file
        /// gives an empty map, and the listed file errors are swallowed, returning whatever was
        /// read.
        /// </summary>
        public static Dictionary<string, string> LoadCache()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                lock (_cacheLock)
                {
                    if (!File.Exists(CacheFilePath)) return map;
                    foreach (var line in File.ReadAllLines(CacheFilePath))
                    {
                        var idx = line.IndexOf('=');
                        // Example: "db1 = Acme = East" becomes key "db1" with value "Acme = East".
                        if (idx > 0) map[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (NotSupportedException) { }
            return map;
        }

        public static void SaveCache(Dictionary<string, string> map)
        {
            try
            {
                lock (_cacheLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CacheFilePath)!);
                    // Entries with blank values are dropped and line breaks inside values become
                    // spaces, so each entry stays on one line for LoadCache. The whole file is
                    // rewritten, so the map passed in must hold every entry to keep.
                    File.WriteAllLines(
                        CacheFilePath,
                        map.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                           .Select(kv => kv.Key + Localization2.UiStrings.EqualsSign() + kv.Value.Replace('\r', ' ').Replace('\n', ' ')));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (NotSupportedException) { }
            catch (ArgumentException) { }
        }

        public static Task FetchCompanyNamesAsync(
            string adminConnStr,
            IEnumerable<string> dbNames,
            Action<string, string> onOne,
            CancellationToken token)
        {
            // The names are copied before the task starts, so the caller's sequence is enumerated
            // once, on the calling thread. A null sequence means no names.
            var names = dbNames != null ? dbNames.ToList() : new List<string>();
            return Task.Run(() =>
            {
                // Starts from the cached map, so names not found this time keep their earlier
                // values when the cache is saved.
                var result = LoadCache();

                try
                {
                    foreach (var kv in MasterDirectoryService.GetRegisteredDatabases())
                    {
                        // Cancelling during this loop returns without saving the cache.
                        if (token.IsCancellationRequested) return;
                        // Only requested databases with a non-blank directory name are taken. The
                        // query below may call onOne again for the same database, and onOne always
                        // runs on a thread-pool thread.
                        if (string.IsNullOrWhiteSpace(kv.Value) || !names.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)) continue;
                        result[kv.Key] = kv.Value.Trim();
                        onOne?.Invoke(kv.Key, kv.Value.Trim());
                    }
                }
                catch (InvalidOperationException) { }
                catch (OperationCanceledException) { }

                try
                {
                    var adminBuilder = new MySqlConnectionStringBuilder(adminConnStr ?? Localization2.UiStrings.EmptyValueText());
                    // Remote servers get 15 s to open and 10 s per command, while loopback servers
                    // get 4 s for both. Pooling is off, so the connection is not kept after this
                    // single pass.
                    var isRemote = !AppConfigService.IsLoopbackServer(adminBuilder.Server);
                    var openSec = isRemote ? 15 : 4;
                    var cmdSec = isRemote ? 10 : 4;
                    var builder = new MySqlConnectionStringBuilder(MelroliaDbConnectionTuner.Normalize(adminConnStr ?? Localization2.UiStrings.EmptyValueText()))
                    {
                        Pooling = false,
                        MinimumPoolSize = 0,
                        DefaultCommandTimeout = (uint)cmdSec
                    };
                    using var conn = new MySqlConnection(builder.ConnectionString);
                    MelroliaDbConnectionTuner.OpenSafe(conn, openSec);
                    foreach (var dbName in names)
                    {
                        // Cancelling here stops the querying but still saves the names gathered so
                        // far.
                        if (token.IsCancellationRequested) break;
                        // A failed query skips only that database. Connection-level errors, caught
                        // by the outer handlers, end the loop for all remaining names.
                        try
                        {
                            using var cmd = new MySqlCommand(Messages.MessageTexts.Select() + "@dbName" + Localization2.UiStrings.POTA_ELHNAM_PEAYA_DET(), conn);
                            cmd.Parameters.AddWithValue("@dbName", dbName ?? string.Empty);
                            var resultCom = cmd.ExecuteScalar();
                            var com = resultCom is not null && resultCom != DBNull.Value
                                ? Convert.ToString(resultCom)?.Trim() ?? Localization2.UiStrings.EmptyValueText()
                                : Localization2.UiStrings.EmptyValueText();
                            // A null or blank result leaves any earlier name for that database
                            // untouched.
                            if (!string.IsNullOrWhiteSpace(com))
                            {
                                result[dbName] = com;
                                onOne?.Invoke(dbName, com);
                            }
                        }
                        catch (MySqlException) { }
                    }
                }
                catch (MySqlException) { }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (System.Net.Sockets.SocketException) { }
                catch (TimeoutException) { }

                // Runs even when the connection could not be opened, so the names found in the
                // directory are still saved.
                SaveCache(result);
            }, token);
        }

        /// <summary>
        /// Returns the first available name: the live name when dbName is the active database; then
        /// a cached name that differs from dbName; then the ComName setting, used only when dbName
        /// is empty or active and ComName differs from it; then a fallback text, with one text for
        /// a named request and another for an empty one. Example: for "sales" when it is not
        /// active, a cache entry "sales=Sales Co" returns "Sales Co", while "sales=sales" is
        /// ignored and the fallback text is returned.
        /// </summary>
        public static string ResolveDisplayName(string dbName)
        {
            var db = (dbName ?? string.Empty).Trim();

            if (db.Length > 0 && IsTargetDbActive(db))
            {
                if (MelroliaCompanyIdentity.TryGetLiveName(out var liveName))
                {
                    SyncStoredNameIfNeeded(db, liveName);
                    return liveName;
                }
            }

            if (db.Length > 0
                && LoadCache().TryGetValue(db, out var cached)
                && !string.IsNullOrWhiteSpace(cached)
                && !string.Equals(cached.Trim(), db, StringComparison.OrdinalIgnoreCase))
            {
                return cached.Trim();
            }

            if (db.Length == 0 || IsTargetDbActive(db))
            {
                var live = (global::App.AppSettings2.Default.ComName ?? string.Empty).Trim();
                if (live.Length > 0 && !string.Equals(live, db, StringComparison.OrdinalIgnoreCase))
                    return live;
            }

            return db.Length > 0 ? Localization2.UiStrings.FrmDbConnectKaAYAAF() : Localization2.UiStrings.EmptyMarker();
        }

        private static bool IsTargetDbActive(string db)
        {
            try
            {
                // The active database is the Database part of the stored connection string. An
                // unparsable connection string counts as not active.
                var activeDb = (new MySqlConnectionStringBuilder(global::App.AppSettingsStore.Default.DbPath ?? string.Empty).Database ?? string.Empty).Trim();
                return string.Equals(activeDb, db, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Returns early when this live name was already synced for db in this process. Otherwise
        /// it records the name, rewrites the cache entry only if the trimmed cached value differs,
        /// and queues a directory update.
        /// </summary>
        private static void SyncStoredNameIfNeeded(string db, string live)
        {
            lock (_liveNamesLock)
            {
                if (_liveNamesSynced.TryGetValue(db, out var prev)
                    && string.Equals(prev, live, StringComparison.Ordinal))
                    return;
                _liveNamesSynced[db] = live;
            }

            var cache = LoadCache();
            if (!cache.TryGetValue(db, out var cached)
                || !string.Equals((cached ?? string.Empty).Trim(), live, StringComparison.Ordinal))
            {
                cache[db] = live;
                SaveCache(cache);
            }

            // The directory update is queued and not awaited, so ResolveDisplayName returns
            // without waiting for it.
            ThreadPool.QueueUserWorkItem(_ => MasterDirectoryService.UpdateCompanyName(db, live));
        }
    }
}
