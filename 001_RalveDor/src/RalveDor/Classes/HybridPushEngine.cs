/*
 * Runs a background worker thread that, on a timed or signalled loop, synchronises a local MySQL
 * database with a cloud database through an outbox table. Each cycle checks configuration and
 * schema, queues unsynced local rows, probes the cloud host and records the station, then pushes
 * pending outbox entries, re-pushes rows whose fingerprint changed, and pulls rows from other
 * stations using a saved per-table cursor. Start and Stop coordinate the worker through a lock, a
 * volatile stop flag and an auto-reset wake event, which TriggerImmediateSync also sets. Static
 * dictionaries shared across cycles suppress repeated log entries and count per-row pull failures,
 * and a bounded list keeps the latest skipped pulls for callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App;
using RalveDor.Models;
using RalveDor.AppClasses.Sync;
using RalveDor.AppSettings;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// All state is static and shared by every caller in the process; Start only creates a new
    /// worker when no live one is recorded, and the cycle methods below run on that worker or
    /// directly through the public RunCycle.
    /// </summary>
    public static class HybridPushEngine
    {
        /// <summary>Name of the default company database; its text was not shipped, so it is its own name.</summary>
        public const string DefaultDatabaseName = "DefaultDatabaseName";

        /// <summary>
        /// Guards _worker and _stoppingWorker; the worker's stop checks read the volatile
        /// _stopRequested flag instead, so they need no lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static Thread _worker;
        /// <summary>
        /// Holds the thread most recently asked to stop, so the next Start can Join it before
        /// creating a replacement and an old cycle does not overlap a new one.
        /// </summary>
        private static Thread _stoppingWorker;
        /// <summary>
        /// Volatile because Stop and Start write it from caller threads while the worker polls it
        /// between steps and inside the push, reconcile and pull loops; without it the worker could
        /// keep reading a stale value.
        /// </summary>
        private static volatile bool _stopRequested;
        /// <summary>
        /// Auto-reset: one Set releases one WaitOne and then the event clears, so several
        /// TriggerImmediateSync calls made during a cycle collapse into a single early cycle rather
        /// than queuing several.
        /// </summary>
        private static readonly AutoResetEvent WakeSignal = new AutoResetEvent(false);
        /// <summary>
        /// Tables whose sync columns BackfillHybridSyncColumns fills; they are the same three that
        /// EnsureCoreSchema requires to carry the cCU() column.
        /// </summary>
        private static readonly string[] BackfillTables =
        {
            Localization2.UiStrings.BbI(),
            Localization2.UiStrings.aEa(),
            Localization2.UiStrings.bBp()
        };

        // خط‌مبنا: هشداری که یک‌بار برای یک علت شکست ثبت می‌شود، تکرار نمی‌شود (لاگ ابری/محلی شلوغ نشود).
        private static readonly ConcurrentDictionary<string, byte> FailedStates =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Drives PullDynamicIdFromRemoteMaster: PendingTable names the pull cursor and the entity
        /// passed to HybridSyncer, while RemoteTable and RemoteIdColumn are spliced into the lookup
        /// SQL in PullOwnedRemoteRows. Lab rows are pulled separately by PullOwnedRemoteLabRows.
        /// </summary>
        private static readonly (string PendingTable, string RemoteTable, string RemoteIdColumn)[] PullEntities =
        {
            (Localization2.UiStrings.ff(), Localization2.UiStrings.BbI(), Localization2.UiStrings.mG()),
            (Localization2.UiStrings.fG(), Localization2.UiStrings.bBp(), Localization2.UiStrings.cbx()),
            (Localization2.UiStrings.aVI(), Localization2.UiStrings.aEa(), Localization2.UiStrings.aEb())
        };

        private const string PullStateStation = "__ALL__";
        /// <summary>
        /// A row that keeps failing holds back its table's pull; the fifth consecutive failure of
        /// the same sync guid logs it, records it in PullSkips and moves the cursor past it.
        /// Example: attempts 1 to 4 count as PullBlocked and break, attempt 5 counts as
        /// PullSkipped.
        /// </summary>
        private const int PullFailureSkipThreshold = 5;
        /// <summary>
        /// Keyed by sync guid and held in memory only, so counts restart at zero when the process
        /// restarts or the registered database callback clears them; a successful pull or a skip
        /// removes the key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> PullFailureCounts =
            new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// A separate lock for PullSkips because RecordPullSkip runs on the worker while
        /// GetPullSkips may be called from any thread, and List&lt;T&gt; is not safe for concurrent
        /// use.
        /// </summary>
        private static readonly object PullSkipsSync = new object();
        private static readonly List<HybridPullSkipInfo> PullSkips = new List<HybridPullSkipInfo>();
        /// <summary>
        /// Cap on PullSkips: RecordPullSkip drops the oldest entries so only the latest 100 remain.
        /// </summary>
        private const int PullSkipsKept = 100;

        // Counts sync cycles. Station registration and the sync-column backfill
        // run on the first cycle and then every 15 cycles.
        private static int _cycleCounter;

        /// <summary>
        /// Forwards unchanged to HybridSyncConfig; the engine adds no state or checks here.
        /// </summary>
        public static string DetectSharedHostingPrefix(AppConfigService.DbProfile profile)
        {
            return HybridSyncConfig.DetectSharedHostingPrefix(profile);
        }

        public static string SuggestCloudDatabaseName(string localDbName, AppConfigService.DbProfile remoteProf)
        {
            return HybridSyncConfig.SuggestCloudDatabaseName(localDbName, remoteProf);
        }

        /// <summary>
        /// Runs once per process before the type is first used and registers a callback with
        /// DaqiqDatabaseContext under the cbY() key. The callback resets the cycle counter, so
        /// station registration and backfill rerun on the next cycle, forgets logged failures and
        /// pull failure counts, empties the skip history, and wakes a live worker so the next cycle
        /// starts without waiting out the interval.
        /// </summary>
        static HybridPushEngine()
        {
            DaqiqDatabaseContext.Register(Localization2.UiStrings.cbY(), delegate
            {
                _cycleCounter = 0;
                FailedStates.Clear();
                PullFailureCounts.Clear();
                lock (PullSkipsSync) { PullSkips.Clear(); }
                if (IsRunning) { TriggerImmediateSync(); }
            });
        }

        /// <summary>True فقط برای نخستین شکست این علت (تا به لاگ شلوغ نکشد).</summary>
        internal static bool TryMarkFailed(string key)
        {
            // A null key is stored as the empty string, so all null-keyed failures share one slot;
            // ConcurrentDictionary makes the first-caller check atomic even when several threads
            // fail at once.
            return FailedStates.TryAdd(key ?? string.Empty, (byte)0);
        }

        /// <summary>علّت که پاک شود، هشدارش در شکست بعدیِ همان علت دوباره برایمان صادر می‌شود.</summary>
        internal static void ClearFailed(string key)
        {
            // Callers run this after the guarded step succeeds; removing a key that is not present
            // does nothing, so calling it on every success costs only a lookup.
            byte ignored;
            FailedStates.TryRemove(key ?? string.Empty, out ignored);
        }

        internal static string GetEntityLabel(string entityType)
        {
            // Null becomes empty and the name is trimmed before comparison, so padded table names
            // still match; anything not matched, including the empty string, falls through to the
            // eb() label. Within this class the result only feeds log messages.
            string table = (entityType ?? string.Empty).Trim();
            if (table == Localization2.UiStrings.ff())
            {
                return Localization2.UiStrings.MP();
            }
            if (table == Localization2.UiStrings.fG())
            {
                return Localization2.UiStrings.avI();
            }
            if (table == Localization2.UiStrings.aVI())
            {
                return Localization2.UiStrings.aVi();
            }
            if (table == Localization2.UiStrings.aVJ())
            {
                return Localization2.UiStrings.aoX();
            }
            return Localization2.UiStrings.eb();
        }

        // Public helpers for UI while engine is running
        public static bool IsRunning
        {
            // Reports false as soon as Stop runs, because Stop clears _worker even while the old
            // thread is still finishing its cycle; a true result means a worker that has not been
            // asked to stop is alive.
            get
            {
                lock (SyncRoot)
                {
                    return _worker != null && _worker.IsAlive;
                }
            }
        }

        /// <summary>
        /// Calling it while a worker is alive does nothing. It first waits for any stopping worker,
        /// then creates a background thread, which does not keep the process alive at exit.
        /// </summary>
        public static void Start()
        {
            Thread previous;
            lock (SyncRoot)
            {
                previous = _stoppingWorker;
            }
            // The Join happens outside SyncRoot so Stop, IsRunning and other Start calls are not
            // blocked while the old cycle finishes, and it is skipped on the worker's own thread
            // because a thread joining itself would wait forever. Joining a thread that already
            // ended returns at once.
            if (previous != null && previous != Thread.CurrentThread)
            {
                // A stopped worker still finishing its cycle must exit before a new one starts.
                previous.Join();
            }
            lock (SyncRoot)
            {
                if (_worker != null && _worker.IsAlive)
                {
                    return;
                }
                // Reset before the new thread starts; if it were cleared afterwards, the new loop
                // could read the old true value and exit immediately.
                _stopRequested = false;
                _worker = new Thread(Loop) { IsBackground = true, Name = Localization2.UiStrings.cby() };
                _worker.Start();
            }
        }

        /// <summary>
        /// Does not wait for the worker: it raises the flag, moves the thread into _stoppingWorker
        /// and wakes the loop. The worker ends after its current step, since the push and pull
        /// loops check the flag per row. If _worker is already null, the earlier _stoppingWorker is
        /// kept so a later Start still joins it.
        /// </summary>
        public static void Stop()
        {
            lock (SyncRoot)
            {
                _stopRequested = true;
                _stoppingWorker = _worker ?? _stoppingWorker;
                _worker = null;
            }
            try
            {
                // Wakes WaitOne so a sleeping worker sees the flag now rather than after up to the
                // full interval; an exception from the event is ignored because the flag alone
                // still stops the loop at its next check.
                WakeSignal.Set();
            }
            catch
            {
            }
        }

        /// <summary>Request the sync worker to run a cycle as soon as possible.</summary>
        public static void TriggerImmediateSync()
        {
            // Only sets the event; if a cycle is running, the worker starts the next one right
            // after it instead of sleeping, and several calls before that point count once.
            try
            {
                WakeSignal.Set();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Each pass reloads configuration so interval and setting changes apply without a restart,
        /// runs one cycle, then sleeps until the interval ends or WakeSignal is set. The loop exits
        /// through _stopRequested; exceptions from a cycle are logged once per streak of failures
        /// and the loop continues.
        /// </summary>
        private static void Loop()
        {
            while (!_stopRequested)
            {
                // Default used when HybridSyncConfig.Load throws before the configured value is
                // read; if RunCycle throws after Load, the configured interval is kept.
                int intervalSeconds = 20;
                try
                {
                    HybridSyncConfig cfg = HybridSyncConfig.Load();
                    // Floor of 5 seconds: a configured value of 0 or 2 still waits 5 seconds,
                    // while 60 stays 60.
                    intervalSeconds = Math.Max(5, cfg.PushIntervalSeconds);
                    HybridPushCycleResult cycle = RunCycle(cfg);
                    // A cycle that returned, even early with a SkipReason, clears the loop failure
                    // key so the next exception is logged again.
                    ClearFailed(Localization2.UiStrings.cbZ());
                    // When there is absolutely nothing to send or pull, sleep longer
                    // to ease database pressure in the master ↔ station sync loop.
                    if (cycle != null && cycle.Ran
                        && cycle.Enqueued == 0 && cycle.Pushed == 0 && cycle.Pulled == 0 && cycle.Deferred == 0
                        && cycle.MasterTablesPushed == 0 && cycle.MasterTablesPulled == 0)
                    {
                        // Only raises short intervals: a configured 10 becomes 30 when idle, while
                        // a configured 60 is left as is. Skipped cycles have Ran false and keep
                        // the normal interval.
                        if (intervalSeconds < 30)
                        {
                            intervalSeconds = 30;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception that arrives after Stop ends the loop without logging it.
                    if (_stopRequested) break;
                    // تکراریِ همین حلقه = سکوتِ پس‌زمینه ولی پرصدا در لاگ (ده‌ها هشدارِ یکسان).
                    if (TryMarkFailed(Localization2.UiStrings.cbZ()))
                    {
                        DaqiqErrorHandling.TryLogException(
                            ex,
                            DaqiqErrorCategory.General,
                            Localization2.UiStrings.cbz(),
                            null,
                            Localization2.UiStrings.cbY(),
                            Localization2.UiStrings.cCA(),
                            null,
                            null,
                            null,
                            DaqiqErrorSeverity.Error);
                    }
                }

                // Checked again before sleeping so a Stop issued during the cycle does not cost
                // one more interval.
                if (_stopRequested)
                {
                    break;
                }

                try
                {
                    // Returns early when WakeSignal is set by TriggerImmediateSync, Stop or the
                    // database callback, otherwise after the timeout; either way the loop rechecks
                    // _stopRequested.
                    WakeSignal.WaitOne(TimeSpan.FromSeconds(intervalSeconds));
                }
                catch
                {
                    // Fall back to manual sleep if WaitOne fails for any reason
                    for (int waited = 0; waited < intervalSeconds * 10 && !_stopRequested; waited++)
                    {
                        // The fallback takes intervalSeconds times 10 sleeps of 100 ms, the same
                        // total time, checking the stop flag between sleeps; for 30 seconds that
                        // is 300 iterations.
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// Used by the worker and callable directly. The bypass scope is ended by the using block
        /// even when the cycle throws, and resetPendingBackoff is passed through unchanged.
        /// </summary>
        public static HybridPushCycleResult RunCycle(HybridSyncConfig cfg = null, bool resetPendingBackoff = false)
        {
            using (HybridMasterDataPolicy.BypassScope())
            {
                return RunCycleCore(cfg, resetPendingBackoff);
            }
        }

        /// <summary>
        /// Gates come first, and each returns a result with Ran false and a SkipReason: sync
        /// disabled or no StationID, no DbPath, no current database name, local schema missing, no
        /// cloud connection string, or local and cloud resolving to the same connection. Once Ran
        /// is set, local work runs before the network probe, so the outbox keeps growing while
        /// offline; remote schema, station rows, table sync, push, reconciliation and pull follow
        /// in that order.
        /// </summary>
        private static HybridPushCycleResult RunCycleCore(HybridSyncConfig cfg, bool resetPendingBackoff = false)
        {
            HybridPushCycleResult result = new HybridPushCycleResult();
            // A null cfg is loaded here, so direct callers may omit it; the object used is the one
            // EnsureMasterStationRow may change for the rest of the cycle.
            cfg = cfg ?? HybridSyncConfig.Load();
            if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.StationID))
            {
                result.SkipReason = Localization2.UiStrings.cCa();
                return result;
            }
            if (string.IsNullOrWhiteSpace(AppSettingsStore.Default.DbPath))
            {
                result.SkipReason = Localization2.UiStrings.cCB();
                return result;
            }
            string dbName = HybridSyncConfig.GetCurrentDatabaseName();
            if (string.IsNullOrWhiteSpace(dbName))
            {
                result.SkipReason = Localization2.UiStrings.cCb();
                return result;
            }
            DatabaseAccess localDb = new DatabaseAccess();
            if (!EnsureCoreSchema(localDb))
            {
                result.SkipReason = Localization2.UiStrings.cCC();
                return result;
            }
            string remoteConn;
            string resolveError;
            bool setupRequired;
            remoteConn = cfg.ResolveCloudConnectionString(out resolveError, out setupRequired);
            if (string.IsNullOrWhiteSpace(remoteConn))
            {
                // setupRequired marks a configuration with no cloud mapping yet; only then does
                // the shared network state change to LocalOnlyUnmapped, while other resolve
                // failures just report resolveError or the cbV() fallback.
                if (setupRequired)
                {
                    DaqiqSyncSettings.CurrentNetworkState = SyncNetworkState.LocalOnlyUnmapped;
                    DaqiqSyncSettings.NotifySyncStatusChanged();
                }

                result.SkipReason = !string.IsNullOrWhiteSpace(resolveError) ? resolveError : Localization2.UiStrings.cbV();
                return result;
            }

            // Compares connection cache keys rather than raw strings, so two differently written
            // connection strings that DatabaseAccess maps to the same key count as one database
            // and the cycle stops here.
            if (string.Equals(localDb.ConnectionCacheKey, new DatabaseAccess(remoteConn).ConnectionCacheKey, StringComparison.Ordinal))
            {
                result.SkipReason = Localization2.UiStrings.cCc();
                return result;
            }

            result.Ran = true;
            // _cycleCounter is incremented only past the gates above, so skipped cycles do not
            // advance the schedule: counter values 0, 15 and 30 trigger these calls, 1 to 14 do
            // not.
            if (_cycleCounter == 0 || (_cycleCounter % 15) == 0)
            {
                EnsureStationRegistered(localDb, cfg);
            }
            if (_cycleCounter == 0 || (_cycleCounter % 15) == 0)
            {
                BackfillHybridSyncColumns(localDb, cfg);
            }
            _cycleCounter++;
            // Queuing writes only to the local database, so it runs before the reachability probe,
            // and UpdateOutboxCount then publishes the new backlog even when the cloud turns out
            // to be unreachable.
            result.Enqueued = EnqueueNotSynced(localDb, cfg, dbName);
            UpdateOutboxCount(localDb);

            // Probe reachability before any remote write.
            if (!IsServerReachable(remoteConn))
            {
                // An unreachable host sets Offline and ends the cycle before any remote query is
                // made; the probe only tests a TCP connection to the server's port.
                DaqiqSyncSettings.CurrentNetworkState = SyncNetworkState.Offline;
                DaqiqSyncSettings.NotifySyncStatusChanged();
                result.SkipReason = Localization2.UiStrings.cCD();
                return result;
            }

            DaqiqSyncSettings.CurrentNetworkState = SyncNetworkState.Syncing;
            DaqiqSyncSettings.NotifySyncStatusChanged();

            DatabaseAccess remoteDb = new DatabaseAccess(remoteConn);
            // Schema probes are cached, so a false result may predate the cloud schema being
            // created; the snapshot is invalidated and the check repeated once before the cycle
            // gives up as Offline.
            if (!EnsureCoreSchema(remoteDb))
            {
                DaqiqSchemaProbeCache.InvalidateSnapshot(remoteDb);
                if (!EnsureCoreSchema(remoteDb))
                {
                    DaqiqSyncSettings.CurrentNetworkState = SyncNetworkState.Offline;
                    DaqiqSyncSettings.NotifySyncStatusChanged();
                    result.SkipReason = Localization2.UiStrings.cCd();
                    return result;
                }
            }
            // Runs before the heartbeat so that, if this station is promoted, the heartbeat
            // already writes the master flag as 1 to the cloud.
            EnsureMasterStationRow(remoteDb, cfg);
            RecordStationHeartbeatOnCloud(remoteDb, cfg);

            // When TableSync reports failure, push, reconciliation and pull are skipped for this
            // cycle, but the state is still set to Online because the server answered.
            if (!TableSync.SyncTables(localDb, remoteDb, cfg, result))
            {
                result.SkipReason = Localization2.UiStrings.cCE();
                UpdateOutboxCount(localDb);
                DaqiqSyncSettings.CurrentNetworkState = SyncNetworkState.Online;
                DaqiqSyncSettings.NotifySyncStatusChanged();
                return result;
            }

            // cCf() runs locally only when the caller asked for it and the outbox has the backoff
            // column; a failure is ignored and the push goes ahead with the existing delays.
            if (resetPendingBackoff && DaqiqSchemaProbeCache.ColumnExists(localDb, Localization2.UiStrings.cCe(), Localization2.UiStrings.cCF()))
            {
                try
                {
                    localDb.RunSql(Localization2.UiStrings.cCf(), null);
                }
                catch
                {
                }
            }

            // Push runs before reconciliation, so entries marked synced in this cycle already
            // carry a fingerprint and normally match when reconciled right after.
            PushPendingOutbox(localDb, remoteDb, cfg, result);
            ReconcileSyncedRows(localDb, remoteDb, cfg, result);
            PullDynamicIdFromRemoteMaster(localDb, remoteDb, cfg, result);
            UpdateOutboxCount(localDb);
            DaqiqSyncSettings.CurrentNetworkState = SyncNetworkState.Online;
            // LastSyncTime is set only on a full run, not on the TableSync failure path above, and
            // uses local time.
            DaqiqSyncSettings.LastSyncTime = DateTime.Now;
            DaqiqSyncSettings.NotifySyncStatusChanged();
            return result;
        }

        /// <summary>
        /// A missing outbox table counts as zero, as does a null or DBNull scalar. On a query error
        /// the previous PendingOutboxCount is kept and an Info-level non-critical entry is logged.
        /// </summary>
        private static void UpdateOutboxCount(DatabaseAccess localDb)
        {
            try
            {
                if (!DaqiqSchemaProbeCache.TableExists(localDb, Localization2.UiStrings.cCe()))
                {
                    DaqiqSyncSettings.PendingOutboxCount = 0;
                    return;
                }
                object value = localDb.ExecuteScalar(Localization2.UiStrings.cCG(), null);
                DaqiqSyncSettings.PendingOutboxCount = value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.LogNonCritical(ex, Localization2.UiStrings.cCg(), DaqiqErrorCategory.Database, null, Localization2.UiStrings.cbY(), DaqiqErrorSeverity.Info);
            }
        }

        /// <summary>
        /// Trims from the front so the list stays in insertion order, oldest first; adding the
        /// 101st entry removes exactly one. A null reason is stored as empty.
        /// </summary>
        private static void RecordPullSkip(string entityType, long remoteId, string syncGuid, string reason)
        {
            lock (PullSkipsSync)
            {
                PullSkips.Add(new HybridPullSkipInfo
                {
                    SkippedAt = DateTime.Now,
                    EntityType = entityType,
                    RemoteId = remoteId,
                    SyncGuid = syncGuid,
                    Reason = reason ?? string.Empty
                });
                if (PullSkips.Count > PullSkipsKept)
                {
                    PullSkips.RemoveRange(0, PullSkips.Count - PullSkipsKept);
                }
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the worker keeps
        /// adding entries.
        /// </summary>
        public static IReadOnlyList<HybridPullSkipInfo> GetPullSkips()
        {
            lock (PullSkipsSync)
            {
                return PullSkips.ToArray();
            }
        }

        /// <summary>
        /// Pulling requires the local cCH() table with its cCh() column; without them nothing is
        /// pulled. The syncer takes the cloud first and local second, the reverse of the push path,
        /// and one instance serves every entity. Each entity has its own try, so a failure in one
        /// is logged once under its own key while the others still run.
        /// </summary>
        private static void PullDynamicIdFromRemoteMaster(DatabaseAccess localDb, DatabaseAccess cloudDb, HybridSyncConfig cfg, HybridPushCycleResult result)
        {
            if (!DaqiqSchemaProbeCache.TableExists(localDb, Localization2.UiStrings.cCH()) || !DaqiqSchemaProbeCache.ColumnExists(localDb, Localization2.UiStrings.cCH(), Localization2.UiStrings.cCh()))
            {
                return;
            }

            HybridSyncer syncer = new HybridSyncer(cloudDb, localDb, cfg);
            foreach (var entity in PullEntities)
            {
                if (_stopRequested) return;
                try
                {
                    PullOwnedRemoteRows(localDb, cloudDb, cfg, syncer, entity.PendingTable, entity.RemoteTable, entity.RemoteIdColumn, result);
                    ClearFailed(Localization2.UiStrings.cCI() + entity.PendingTable);
                }
                catch (Exception ex)
                {
                    if (_stopRequested) return;
                    if (TryMarkFailed(Localization2.UiStrings.cCI() + entity.PendingTable))
                    {
                        DaqiqErrorHandling.TryLogException(
                            ex,
                            DaqiqErrorCategory.General,
                            Localization2.UiStrings.cCi() + entity.PendingTable,
                            null,
                            Localization2.UiStrings.cbY(),
                            Localization2.UiStrings.cCJ() + GetEntityLabel(entity.PendingTable) + Localization2.UiStrings.cCj(),
                            null,
                            null,
                            null,
                            DaqiqErrorSeverity.Error);
                    }
                }
            }

            if (_stopRequested) return;
            try
            {
                // Lab rows run after the three tuple entities, under a separate failure key, and
                // only when no stop has been requested.
                PullOwnedRemoteLabRows(localDb, cloudDb, cfg, syncer, result);
                ClearFailed(Localization2.UiStrings.cCK());
            }
            catch (Exception ex)
            {
                if (_stopRequested) return;
                if (TryMarkFailed(Localization2.UiStrings.cCK()))
                {
                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.General,
                        Localization2.UiStrings.cCk(),
                        null,
                        Localization2.UiStrings.cbY(),
                        Localization2.UiStrings.cCL(),
                        null,
                        null,
                        null,
                        DaqiqErrorSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Requires the cCl() table on both sides. Reads cloud rows past the saved cursor, checks
        /// in one local query which of their cCN() ids already exist, then pulls each missing one
        /// in result order. The cursor moves over rows already present or lacking a positive cCN()
        /// id as well as over pulled or skipped rows, and halts at a blocking failure.
        /// </summary>
        private static void PullOwnedRemoteLabRows(DatabaseAccess localDb, DatabaseAccess cloudDb, HybridSyncConfig cfg, HybridSyncer syncer, HybridPushCycleResult result)
        {
            if (!DaqiqSchemaProbeCache.TableExists(localDb, Localization2.UiStrings.cCl()) || !DaqiqSchemaProbeCache.TableExists(cloudDb, Localization2.UiStrings.cCl()))
            {
                return;
            }

            // ✅ استفاده از یک کوئری و verification batch — pull + verification هر دو بهینه‌سازی شده‌اند.
            long lastRemoteId = GetPullState(localDb, Localization2.UiStrings.aVJ());
            // Kept so the pull state is written only when the cursor actually moved.
            long originalLastRemoteId = lastRemoteId;
            string lastSyncGuid = null;

            DataTable localRemoteIdsTable = new DataTable();
            cloudDb.GetData(Localization2.UiStrings.cCM(), new[]
            {
                new MySqlParameter(Localization2.UiStrings.cCm(), MySqlDbType.Int64) { Value = lastRemoteId }
            }, localRemoteIdsTable);

            HashSet<long> existingLocalIds = new HashSet<long>();

            // Verification بهینه شده: بدون N query جداگانه — یک query برای همه existing IDs
            if (localRemoteIdsTable.Rows.Count > 0)
            {
                // جمع‌آوری همه IDs
                var remoteIds = new List<string>(localRemoteIdsTable.Rows.Count);
                // Builds one numbered parameter per id, named cCn() plus 0, 1, 2 and so on, so the
                // ids are bound as values rather than written into the SQL text. Null and
                // non-positive ids are left out here and skipped again in the main loop.
                var remoteParams = new List<MySqlParameter>(localRemoteIdsTable.Rows.Count);
                int paramIdx = 0;

                foreach (DataRow row in localRemoteIdsTable.Rows)
                {
                    if (row[Localization2.UiStrings.cCN()] == DBNull.Value) continue;
                    long remoteId = Convert.ToInt64(row[Localization2.UiStrings.cCN()]);
                    if (remoteId <= 0) continue;

                    string paramName = Localization2.UiStrings.cCn() + (paramIdx++).ToString(CultureInfo.InvariantCulture);
                    remoteIds.Add(paramName);
                    remoteParams.Add(new MySqlParameter(paramName, MySqlDbType.Int64) { Value = remoteId });
                }

                if (remoteIds.Count > 0)
                {
                    // یک query برای بررسی همه IDs
                    DataTable verificationTable = new DataTable();
                    // With three ids the statement contains three parameter names joined by ld()
                    // between cCO() and EU(); each cCN() value returned marks a row that is
                    // already local.
                    localDb.GetData(Localization2.UiStrings.cCO() + string.Join(Localization2.UiStrings.ld(), remoteIds) + Localization2.UiStrings.EU(), remoteParams.ToArray(), verificationTable);

                    foreach (DataRow row in verificationTable.Rows)
                    {
                        if (row[Localization2.UiStrings.cCN()] != DBNull.Value)
                        {
                            existingLocalIds.Add(Convert.ToInt64(row[Localization2.UiStrings.cCN()]));
                        }
                    }
                }
            }

            foreach (DataRow row in localRemoteIdsTable.Rows)
            {
                if (_stopRequested)
                {
                    break;
                }
                // cCo() is the cloud row id that becomes the cursor; cCN() is the id used both for
                // the existence check and for the sync guid.
                long remoteId = Convert.ToInt64(row[Localization2.UiStrings.cCo()]);
                long localRemoteId = row[Localization2.UiStrings.cCN()] == DBNull.Value ? 0 : Convert.ToInt64(row[Localization2.UiStrings.cCN()]);
                // The guid is built from cCP() followed by the cCN() id, so id 42 gives cCP() plus
                // "42"; it keys the failure count and is passed to SyncEntity.
                string guid = Localization2.UiStrings.cCP() + localRemoteId.ToString(CultureInfo.InvariantCulture);

                // بررسی بهینه — فقط یک بار از existingLocalIds استفاده می‌کنیم (نه query جداگانه)
                if (localRemoteId <= 0 || existingLocalIds.Contains(localRemoteId))
                {
                    // Rows already present locally, or with no usable id, advance the cursor
                    // without a sync, so later cycles do not read them again.
                    lastRemoteId = remoteId;
                    lastSyncGuid = guid;
                    continue;
                }

                try
                {
                    syncer.SyncEntity(Localization2.UiStrings.aVJ(), remoteId, guid);
                    lastRemoteId = remoteId;
                    lastSyncGuid = guid;
                    result.Pulled++;
                    // Success drops the guid's failure count, so a later failure starts counting
                    // from one again.
                    PullFailureCounts.TryRemove(guid, out _);
                }
                catch (SyncConfigException)
                {
                    // A configuration error halts this pull without counting toward the skip
                    // threshold; the cursor stays on the last handled row, and the same row is
                    // retried next cycle.
                    result.PullBlocked++;
                    break;
                }
                catch (Exception ex)
                {
                    // AddOrUpdate returns the new count: 1 on the first failure, then 2, 3 and so
                    // on. Below the threshold the loop breaks, so later rows wait behind this one.
                    int attempts = PullFailureCounts.AddOrUpdate(guid, 1, (k, v) => v + 1);
                    if (attempts < PullFailureSkipThreshold)
                    {
                        result.PullBlocked++;
                        break;
                    }

                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.General,
                        Localization2.UiStrings.cCp(),
                        null,
                        Localization2.UiStrings.cbY(),
                        Localization2.UiStrings.cCQ() + remoteId.ToString(CultureInfo.InvariantCulture)
                            + Localization2.UiStrings.cCq() + PullFailureSkipThreshold.ToString(CultureInfo.InvariantCulture)
                            + Localization2.UiStrings.cCR(),
                        null,
                        null,
                        guid,
                        DaqiqErrorSeverity.Error);
                    // After logging, the row is recorded for GetPullSkips, its count reset and the
                    // cursor moved past it, so the pull no longer stalls on it.
                    RecordPullSkip(
                        Localization2.UiStrings.aVJ(),
                        remoteId,
                        guid,
                        ex.Message);
                    PullFailureCounts.TryRemove(guid, out _);
                    lastRemoteId = remoteId;
                    lastSyncGuid = guid;
                    result.PullSkipped++;
                }
            }

            // ✅ حتماً state را ذخیره کن حتی اگر error شد (آخرین پیشرفت ثبت شود)
            if (lastRemoteId != originalLastRemoteId)
            {
                // Written after the loop, including after a break, so rows pulled before a failure
                // are not read again: with cursor 100, rows 101 and 102 pulled and 103 blocked,
                // 102 is saved.
                SavePullState(localDb, Localization2.UiStrings.aVJ(), lastRemoteId, lastSyncGuid);
            }
        }

        /// <summary>
        /// Stores the cursor keyed by the pending table and the cCZ() station key, the same pair
        /// GetPullState reads; a null guid is stored as DBNull.
        /// </summary>
        private static void SavePullState(DatabaseAccess localDb, string pendingTable, long lastPulledRemoteId, string lastSyncGuid)
        {
            localDb.RunSql(Localization2.UiStrings.cCz(), new[]
            {
                new MySqlParameter(Localization2.UiStrings.bDa(), MySqlDbType.VarChar) { Value = pendingTable },
                new MySqlParameter(Localization2.UiStrings.bAu(), MySqlDbType.VarChar) { Value = Localization2.UiStrings.cCZ() },
                new MySqlParameter(Localization2.UiStrings.cCu(), MySqlDbType.VarChar) { Value = lastSyncGuid ?? (object)DBNull.Value },
                new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int64) { Value = lastPulledRemoteId }
            });
        }

        /// <summary>
        /// Uses the same cursor and threshold scheme as the lab pull, generalised over the tuple's
        /// tables: the cloud query selects remoteTable rows past the cursor, and local presence is
        /// checked by sync guid in one query. Rows whose cCW() value equals this StationID are not
        /// pulled back, and rows whose guid exists locally are treated as already present.
        /// </summary>
        private static void PullOwnedRemoteRows(
            DatabaseAccess localDb,
            DatabaseAccess cloudDb,
            HybridSyncConfig cfg,
            HybridSyncer syncer,
            string pendingTable,
            string remoteTable,
            string remoteIdColumn,
            HybridPushCycleResult result)
        {
            long lastRemoteId = GetPullState(localDb, pendingTable);
            long originalLastRemoteId = lastRemoteId;
            string lastSyncGuid = null;

            DataTable checkScopeTable = new DataTable();
            // Only the cursor is bound as a parameter; the table and column names are concatenated
            // into the text, here taken from PullEntities.
            cloudDb.GetData(Localization2.UiStrings.cCr() + remoteIdColumn + Localization2.UiStrings.cCS() + remoteTable + Localization2.UiStrings.cCs() + remoteIdColumn + Localization2.UiStrings.cCT() + remoteIdColumn + Localization2.UiStrings.cCt(), new[]
            {
                new MySqlParameter(Localization2.UiStrings.cCm(), MySqlDbType.Int64) { Value = lastRemoteId }
            }, checkScopeTable);

            // ✅ بهینه‌سازی: به جای یک query جداگانه برای هر ID، یک query همه را چک کنیم
            var existingIds = new HashSet<string>(StringComparer.Ordinal);
            if (checkScopeTable.Rows.Count > 0)
            {
                // جمع‌آوری لیست SyncGuid
                var guidsList = new List<string>(checkScopeTable.Rows.Count);
                var paramsList = new List<MySqlParameter>(checkScopeTable.Rows.Count);
                int paramIdx = 0;

                foreach (DataRow row in checkScopeTable.Rows)
                {
                    string syncGuid = Convert.ToString(row[Localization2.UiStrings.cCU()]);
                    // An empty guid gets no parameter, so it can never be found in existingIds.
                    if (string.IsNullOrEmpty(syncGuid)) continue;

                    string paramName = Localization2.UiStrings.cCu() + (paramIdx++).ToString(CultureInfo.InvariantCulture);
                    guidsList.Add(paramName);
                    paramsList.Add(new MySqlParameter(paramName, MySqlDbType.VarChar) { Value = syncGuid });
                }

                if (guidsList.Count > 0)
                {
                    // یک query برای بررسی همه GUID ها در localDb
                    DataTable verificationTable = new DataTable();
                    // One round trip for the whole batch instead of one per row; the returned
                    // guids go into existingIds and are compared ordinally.
                    localDb.GetData(Localization2.UiStrings.cCV() + remoteTable + Localization2.UiStrings.cCv() + string.Join(Localization2.UiStrings.ld(), guidsList) + Localization2.UiStrings.EU(), paramsList.ToArray(), verificationTable);

                    // ثبت‌کردن GUID های موجود
                    foreach (DataRow row in verificationTable.Rows)
                    {
                        existingIds.Add(Convert.ToString(row[Localization2.UiStrings.cCU()]));
                    }
                }
            }

            foreach (DataRow row in checkScopeTable.Rows)
            {
                if (_stopRequested)
                {
                    break;
                }

                long remoteId = Convert.ToInt64(row[Localization2.UiStrings.cCo()]);
                string syncGuid = Convert.ToString(row[Localization2.UiStrings.cCU()]);

                // ✅ بهینه‌سازی: فقط check مشروط — بدون query جداگانه
                if (string.Equals(Convert.ToString(row[Localization2.UiStrings.cCW()]), cfg.StationID, StringComparison.Ordinal))
                {
                    // The comparison is ordinal and case-sensitive, so a station value differing
                    // from StationID only in letter case is not treated as this station's own.
                    lastRemoteId = remoteId;
                    lastSyncGuid = syncGuid;
                    continue;
                }

                if (existingIds.Contains(syncGuid))
                {
                    lastRemoteId = remoteId;
                    lastSyncGuid = syncGuid;
                    continue;
                }

                try
                {
                    syncer.SyncEntity(pendingTable, remoteId, syncGuid);
                    lastRemoteId = remoteId;
                    lastSyncGuid = syncGuid;
                    result.Pulled++;
                    PullFailureCounts.TryRemove(syncGuid, out _);
                }
                catch (SyncConfigException)
                {
                    // Same rules as the lab pull: configuration errors block without counting, and
                    // other errors count per guid until the fifth one skips the row.
                    result.PullBlocked++;
                    break;
                }
                catch (Exception ex)
                {
                    int attempts = PullFailureCounts.AddOrUpdate(syncGuid, 1, (k, v) => v + 1);
                    if (attempts < PullFailureSkipThreshold)
                    {
                        result.PullBlocked++;
                        break;
                    }

                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.General,
                        Localization2.UiStrings.cCw() + pendingTable,
                        null,
                        Localization2.UiStrings.cbY(),
                        Localization2.UiStrings.cCX() + GetEntityLabel(pendingTable) + Localization2.UiStrings.cCx()
                            + remoteId.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.cCq()
                            + PullFailureSkipThreshold.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.cCY(),
                        null,
                        null,
                        syncGuid,
                        DaqiqErrorSeverity.Error);
                    RecordPullSkip(
                        pendingTable,
                        remoteId,
                        syncGuid,
                        ex.Message);
                    PullFailureCounts.TryRemove(syncGuid, out _);
                    lastRemoteId = remoteId;
                    lastSyncGuid = syncGuid;
                    result.PullSkipped++;
                }
            }

            // Progress is written even when the loop broke on a failure or a stop request.
            if (lastRemoteId != originalLastRemoteId)
            {
                // ✅ حتماً state را ذخیره کن حتی اگر error شد
                SavePullState(localDb, pendingTable, lastRemoteId, lastSyncGuid);
            }
        }

        /// <summary>
        /// Returns 0 when no state row exists, so the first pull of a table starts from the
        /// beginning; a stored value is converted with Convert.ToInt64.
        /// </summary>
        private static long GetPullState(DatabaseAccess localDb, string pendingTable)
        {
            object state = localDb.ExecuteScalar(Localization2.UiStrings.cCy(), new[]
            {
                new MySqlParameter(Localization2.UiStrings.bDa(), MySqlDbType.VarChar) { Value = pendingTable },
                new MySqlParameter(Localization2.UiStrings.bAu(), MySqlDbType.VarChar) { Value = Localization2.UiStrings.cCZ() }
            });
            if (state != null && state != DBNull.Value)
            {
                return Convert.ToInt64(state);
            }
            return 0;
        }

        private static bool EnsureCoreSchema(DatabaseAccess db)
        {
            // Every check goes through the probe cache; all four must pass, and the first false
            // short-circuits the rest.
            return DaqiqSchemaProbeCache.TableExists(db, Localization2.UiStrings.cCe())
                && DaqiqSchemaProbeCache.ColumnExists(db, Localization2.UiStrings.BbI(), Localization2.UiStrings.cCU())
                && DaqiqSchemaProbeCache.ColumnExists(db, Localization2.UiStrings.aEa(), Localization2.UiStrings.cCU())
                && DaqiqSchemaProbeCache.ColumnExists(db, Localization2.UiStrings.bBp(), Localization2.UiStrings.cCU());
        }

        private static void EnsureStationRegistered(DatabaseAccess db, HybridSyncConfig cfg)
        {
            // Skipped when the cCA() table is absent. Otherwise writes this station's id, name
            // (null stored as empty), effective prefix and master flag through cca();
            // RecordStationHeartbeatOnCloud runs the same statement against the cloud.
            if (!DaqiqSchemaProbeCache.TableExists(db, Localization2.UiStrings.ccA()))
            {
                return;
            }
            string stationPrefix = GetEffectiveStationPrefix(cfg);
            db.RunSql(Localization2.UiStrings.cca(), new[]
            {
                new MySqlParameter(Localization2.UiStrings.ccB(), MySqlDbType.VarChar) { Value = cfg.StationID },
                new MySqlParameter(Localization2.UiStrings.ccb(), MySqlDbType.VarChar) { Value = cfg.StationName ?? string.Empty },
                new MySqlParameter(Localization2.UiStrings.bqK(), MySqlDbType.VarChar) { Value = stationPrefix },
                new MySqlParameter(Localization2.UiStrings.ccC(), MySqlDbType.Int32) { Value = cfg.IsMaster ? 1 : 0 }
            });
        }

        /// <summary>
        /// A configured StationPrefix wins: trimmed, upper-cased and cut to 10 characters, so " ab
        /// " becomes "AB". Otherwise the StationID is upper-cased, reduced to A-Z and 0-9, and its
        /// last 8 characters kept: "st-01-branch-north" becomes ST01BRANCHNORTH and then NCHNORTH.
        /// A null cfg or StationID, or nothing left after filtering, falls back to ccc().
        /// </summary>
        private static string GetEffectiveStationPrefix(HybridSyncConfig cfg)
        {
            string settings = (cfg?.StationPrefix ?? string.Empty).Trim().ToUpperInvariant();
            if (settings.Length > 0)
            {
                return settings.Length <= 10 ? settings : settings.Substring(0, 10);
            }
            string sid = (cfg?.StationID ?? Localization2.UiStrings.ccc()).Trim().ToUpperInvariant();
            StringBuilder filtered = new StringBuilder();
            foreach (char ch in sid)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
                {
                    filtered.Append(ch);
                }
            }
            string clean = filtered.ToString();
            if (clean.Length == 0)
            {
                clean = Localization2.UiStrings.ccc();
            }
            return clean.Length <= 8 ? clean : clean.Substring(clean.Length - 8);
        }

        /// <summary>
        /// Only a non-master station with an id checks this. It counts through ccD() with the
        /// StationID, and a positive count returns without changes. A zero count promotes the
        /// station: IsMaster is set on the shared cfg, a prefix filled in if blank, the config
        /// saved and the master-data policy cache invalidated so later reads see the new role. Any
        /// exception is swallowed and the cycle continues.
        /// </summary>
        private static void EnsureMasterStationRow(DatabaseAccess remoteDb, HybridSyncConfig cfg)
        {
            if (cfg == null || cfg.IsMaster || string.IsNullOrWhiteSpace(cfg.StationID))
            {
                return;
            }
            try
            {
                if (!DaqiqSchemaProbeCache.TableExists(remoteDb, Localization2.UiStrings.ccA()))
                {
                    return;
                }
                object masterCountValue = remoteDb.ExecuteScalar(Localization2.UiStrings.ccD(), new[]
                {
                    new MySqlParameter(Localization2.UiStrings.ccd(), MySqlDbType.VarChar) { Value = cfg.StationID }
                });
                long masterCount = masterCountValue == null || masterCountValue == DBNull.Value
                    ? 0 : Convert.ToInt64(masterCountValue, CultureInfo.InvariantCulture);
                if (masterCount > 0)
                {
                    return;
                }
                // This station is now the master: mark IsMaster in local config.
                cfg.IsMaster = true;
                if (string.IsNullOrWhiteSpace(cfg.StationPrefix))
                {
                    cfg.StationPrefix = GetEffectiveStationPrefix(cfg);
                }
                HybridSyncConfig.Save(cfg);
                HybridMasterDataPolicy.InvalidateConfigCache();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on each cycle that gets past the remote schema check, unlike the local registration
        /// that runs every 15 cycles; success clears the ccE() key, and a failure is logged once
        /// per streak without stopping the cycle.
        /// </summary>
        private static void RecordStationHeartbeatOnCloud(DatabaseAccess remoteDb, HybridSyncConfig cfg)
        {
            try
            {
                if (!DaqiqSchemaProbeCache.TableExists(remoteDb, Localization2.UiStrings.ccA()))
                {
                    return;
                }
                string stationPrefix = GetEffectiveStationPrefix(cfg);
                remoteDb.RunSql(Localization2.UiStrings.cca(), new[]
                {
                    new MySqlParameter(Localization2.UiStrings.ccB(), MySqlDbType.VarChar) { Value = cfg.StationID },
                    new MySqlParameter(Localization2.UiStrings.ccb(), MySqlDbType.VarChar) { Value = cfg.StationName ?? string.Empty },
                    new MySqlParameter(Localization2.UiStrings.bqK(), MySqlDbType.VarChar) { Value = stationPrefix },
                    new MySqlParameter(Localization2.UiStrings.ccC(), MySqlDbType.Int32) { Value = cfg.IsMaster ? 1 : 0 }
                });
                ClearFailed(Localization2.UiStrings.ccE());
            }
            catch (Exception heartbeatEx)
            {
                if (TryMarkFailed(Localization2.UiStrings.ccE()))
                {
                    DaqiqErrorHandling.TryLogException(
                        heartbeatEx,
                        DaqiqErrorCategory.General,
                        Localization2.UiStrings.cce(),
                        null,
                        Localization2.UiStrings.cbY(),
                        Localization2.UiStrings.ccF(),
                        null,
                        null,
                        null,
                        DaqiqErrorSeverity.Error);
                }
            }
        }

        /// <summary>
        /// For each backfill table with the cCU() column: when the CZB() count is positive, the
        /// ccg() update runs repeatedly, stopping at the first run that changes fewer than 500
        /// rows, so runs returning 500, 500 and 120 stop after the third. When the table also has
        /// the cCW() column, the ccH() statement then runs with this StationID.
        /// </summary>
        private static void BackfillHybridSyncColumns(DatabaseAccess db, HybridSyncConfig cfg)
        {
            foreach (string table in BackfillTables)
            {
                if (!DaqiqSchemaProbeCache.ColumnExists(db, table, Localization2.UiStrings.cCU()))
                {
                    continue;
                }

                object countValue = db.ExecuteScalar(Localization2.UiStrings.CZB() + table + Localization2.UiStrings.ccf(), null);
                // A null scalar counts as zero pending rows.
                long pendingCount = countValue == null ? 0 : Convert.ToInt64(countValue);
                if (pendingCount > 0)
                {
                    // At most 200 runs per table per call; rows still pending are handled the next
                    // time the backfill runs.
                    for (int batch = 0; batch < 200; batch++)
                    {
                        int rows = db.ExecuteNonQuery(
                            Localization2.UiStrings.ccG() + table + Localization2.UiStrings.ccg(), (MySql.Data.MySqlClient.MySqlParameter[])null);
                        if (rows < 500)
                        {
                            break;
                        }
                    }
                }

                if (DaqiqSchemaProbeCache.ColumnExists(db, table, Localization2.UiStrings.cCW()))
                {
                    db.RunSql(
                        Localization2.UiStrings.ccG() + table + Localization2.UiStrings.ccH(),
                        new[]
                        {
                            new MySqlParameter(Localization2.UiStrings.ccd(), MySqlDbType.VarChar) { Value = cfg.StationID }
                        });
                }
            }
        }

        private static int EnqueueNotSynced(DatabaseAccess db, HybridSyncConfig cfg, string dbName)
        {
            // Adds up the rows queued per table. Each EnqueueTable catches its own errors, so a
            // failing table adds 0 without stopping the rest. The aVJ() entity is queued only when
            // the cCl() table exists, and the same check decides whether ccJ() joins the aVI()
            // filter.
            int total = 0;
            total += EnqueueTable(db, cfg, dbName, Localization2.UiStrings.ff(), Localization2.UiStrings.cch());
            total += EnqueueTable(db, cfg, dbName, Localization2.UiStrings.fG(), Localization2.UiStrings.ccI());
            bool hasObx = DaqiqSchemaProbeCache.TableExists(db, Localization2.UiStrings.cCl());
            if (hasObx)
            {
                total += EnqueueTable(db, cfg, dbName, Localization2.UiStrings.aVJ(), Localization2.UiStrings.cci());
            }
            string labScopeFilter = hasObx ? Localization2.UiStrings.ccJ() : string.Empty;
            total += EnqueueTable(db, cfg, dbName, Localization2.UiStrings.aVI(), Localization2.UiStrings.ccj() + labScopeFilter + Localization2.UiStrings.ccK());
            return total;
        }

        private static int EnqueueTable(DatabaseAccess db, HybridSyncConfig cfg, string dbName, string table, string notSyncedWhere)
        {
            try
            {
                // The filter text is appended to cck(); the bound values are the database name,
                // the table name and this StationID, and ExecuteNonQuery's affected-row count is
                // returned as the number queued.
                int inserted = db.ExecuteNonQuery(Localization2.UiStrings.cck() + notSyncedWhere, new[]
                {
                    new MySqlParameter(Localization2.UiStrings.bOL(), MySqlDbType.VarChar) { Value = dbName },
                    new MySqlParameter(Localization2.UiStrings.ccL(), MySqlDbType.VarChar) { Value = table },
                    new MySqlParameter(Localization2.UiStrings.ccd(), MySqlDbType.VarChar) { Value = cfg.StationID }
                });
                ClearFailed(Localization2.UiStrings.ccl() + table);
                return inserted;
            }
            catch (Exception ex)
            {
                if (TryMarkFailed(Localization2.UiStrings.ccl() + table))
                {
                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.General,
                        Localization2.UiStrings.ccM() + table,
                        null,
                        Localization2.UiStrings.cbY(),
                        Localization2.UiStrings.ccm() + GetEntityLabel(table) + Localization2.UiStrings.ccN(),
                        null,
                        null,
                        null,
                        DaqiqErrorSeverity.Error);
                }
                return 0;
            }
        }

        private static void PushPendingOutbox(
            DatabaseAccess localDb,
            DatabaseAccess remoteDb,
            HybridSyncConfig cfg,
            HybridPushCycleResult result)
        {
            // The outbox query is assembled from fragments that depend on whether the record-id
            // and backoff columns exist, with the batch size appended and raised to at least 1, so
            // a setting of 0 or below still processes one entry. Entries go through a
            // local-to-cloud syncer; configuration errors are deferred and other errors fail, both
            // recorded with backoff.
            bool hasBackoffColumn = DaqiqSchemaProbeCache.ColumnExists(localDb, Localization2.UiStrings.cCe(), Localization2.UiStrings.cCF());
            bool hasRecordIdColumn = DaqiqSchemaProbeCache.ColumnExists(localDb, Localization2.UiStrings.cCe(), Localization2.UiStrings.ccn());
            string query = Localization2.UiStrings.ccO()
                + (hasRecordIdColumn ? Localization2.UiStrings.ccP() : Localization2.UiStrings.cco())
                + Localization2.UiStrings.ccp()
                + (hasBackoffColumn ? Localization2.UiStrings.ccQ() : string.Empty)
                + Localization2.UiStrings.ccq()
                + Math.Max(1, cfg.PushBatchSize).ToString(CultureInfo.InvariantCulture);
            DataTable outbox = new DataTable();
            localDb.GetData(query, null, outbox);
            HybridSyncer syncer = new HybridSyncer(localDb, remoteDb, cfg);

            foreach (DataRow row in outbox.Rows)
            {
                if (_stopRequested)
                {
                    return;
                }
                long outboxId = Convert.ToInt64(row[Localization2.UiStrings.bWU()]);
                string syncGuid = Convert.ToString(row[Localization2.UiStrings.ccR()]);
                string table = Convert.ToString(row[Localization2.UiStrings.ccr()]);
                // A null record id becomes 0, which bypasses the missing-row check and goes
                // straight to SyncEntity; a null failure count reads as 0, meaning no earlier
                // failure.
                long recordId = row[Localization2.UiStrings.ccn()] == DBNull.Value ? 0 : Convert.ToInt64(row[Localization2.UiStrings.ccn()]);
                int fails = row[Localization2.UiStrings.ccS()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.ccS()]);

                try
                {
                    // The outbox points at a local row that no longer exists. RunEntitySync runs
                    // first, and the ccs() statement runs only after it succeeds.
                    // The entry is not counted as Pushed.
                    if (recordId > 0 && !RowExists(localDb, table, recordId))
                    {
                        syncer.RunEntitySync(table, syncGuid);
                        localDb.RunSql(
                            Localization2.UiStrings.ccs(),
                            new[] { new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int64) { Value = outboxId } });
                        continue;
                    }

                    syncer.SyncEntity(table, recordId, syncGuid);
                    // The fingerprint is taken after the sync succeeds; if the row cannot be read
                    // it is empty, and MarkOutboxSynced stores the plain ccZ() note instead.
                    string fingerprint = ComputeRowFingerprint(localDb, table, recordId);
                    MarkOutboxSynced(localDb, outboxId, fingerprint);
                    result.Pushed++;
                }
                catch (SyncConfigException ex)
                {
                    // Configuration errors are not logged; the entry is marked failed with backoff
                    // and counted as Deferred rather than Failed.
                    MarkOutboxFailed(localDb, outboxId, fails, hasBackoffColumn, Localization2.UiStrings.ccT() + ex.Message);
                    result.Deferred++;
                }
                catch (Exception ex)
                {
                    // Logged only when the entry had no earlier failure, so retries of the same
                    // entry add no further log lines; a SyncStateException gets a message that
                    // includes its own text.
                    if (fails == 0)
                    {
                        DaqiqErrorHandling.TryLogException(
                            ex,
                            DaqiqErrorCategory.General,
                            Localization2.UiStrings.cct() + table,
                            null,
                            Localization2.UiStrings.cbY(),
                            ex is SyncStateException
                                ? Localization2.UiStrings.ccV() + GetEntityLabel(table) + Localization2.UiStrings.ccv() + ex.Message
                                : Localization2.UiStrings.ccU() + GetEntityLabel(table) + Localization2.UiStrings.ccu(),
                            null,
                            null,
                            syncGuid,
                            DaqiqErrorSeverity.Error);
                    }
                    MarkOutboxFailed(localDb, outboxId, fails, hasBackoffColumn, ex.Message);
                    result.Failed++;
                }
            }
        }

        internal static bool RowExists(DatabaseAccess localDb, string table, long recordId)
        {
            // A null database or non-positive id returns false. An unrecognised table name returns
            // true, so its outbox entry takes the normal SyncEntity path in PushPendingOutbox.
            if (localDb == null || recordId <= 0)
            {
                return false;
            }

            string sql;
            string entity = (table ?? string.Empty).Trim();
            if (entity == Localization2.UiStrings.ff())
            {
                sql = Localization2.UiStrings.ccW();
            }
            else if (entity == Localization2.UiStrings.fG())
            {
                sql = Localization2.UiStrings.ccw();
            }
            else if (entity == Localization2.UiStrings.aVI())
            {
                sql = Localization2.UiStrings.ccX();
            }
            else if (entity == Localization2.UiStrings.aVJ())
            {
                sql = Localization2.UiStrings.ccx();
            }
            else
            {
                return true;
            }

            object scalar = localDb.ExecuteScalar(
                sql,
                new[] { new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int64) { Value = recordId } });
            // Any non-null, non-DBNull scalar means the row exists; the value itself is not used.
            return scalar != null && scalar != DBNull.Value;
        }

        private static void MarkOutboxSynced(DatabaseAccess localDb, long outboxId, string fingerprint = null)
        {
            // Without a fingerprint the note is ccZ(); with one, every CqF() occurrence is removed
            // and the fingerprint wrapped in ccY() and ccy(), the form ExtractFingerprint later
            // parses.
            string note = string.IsNullOrWhiteSpace(fingerprint)
                ? Localization2.UiStrings.ccZ()
                : Localization2.UiStrings.ccY() + fingerprint.Replace(Localization2.UiStrings.CqF(), string.Empty) + Localization2.UiStrings.ccy();
            localDb.RunSql(Localization2.UiStrings.ccz(), new[]
            {
                new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int64) { Value = outboxId },
                new MySqlParameter(Localization2.UiStrings.cDA(), MySqlDbType.LongText) { Value = note }
            });
        }

        private static string ExtractFingerprint(string note)
        {
            // Finds the first cDa() match, moves 6 characters past its start and reads up to the
            // next double quote. A blank note, no match, no closing quote or nothing in between
            // all return empty, which callers treat as no stored fingerprint.
            if (string.IsNullOrWhiteSpace(note))
            {
                return string.Empty;
            }
            int start = note.IndexOf(Localization2.UiStrings.cDa(), StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }
            start += 6;
            int end = note.IndexOf('"', start);
            if (end <= start)
            {
                return string.Empty;
            }
            return note.Substring(start, end - start);
        }

        internal static string ComputeRowFingerprint(DatabaseAccess localDb, string table, long recordId)
        {
            // Reads two or three column values of the record through entity-specific queries,
            // joins them with BCh() and hashes the result; values "7" and "X" hash "7" plus BCh()
            // plus "X", so a change to either changes the fingerprint. An empty first value is
            // treated as a missing row and returns empty, as do unknown entities and any
            // exception.
            if (localDb == null || recordId <= 0)
            {
                return string.Empty;
            }

            try
            {
                string entity = (table ?? string.Empty).Trim();
                string separator = Localization2.UiStrings.BCh();
                if (entity == Localization2.UiStrings.ff())
                {
                    string first = ReadScalarString(localDb, Localization2.UiStrings.cDB(), recordId);
                    if (string.IsNullOrEmpty(first))
                    {
                        return string.Empty;
                    }
                    string second = ReadScalarString(localDb, Localization2.UiStrings.cDb(), recordId);
                    string third = ReadScalarString(localDb, Localization2.UiStrings.cDC(), recordId);
                    return HashIdentity(first + separator + second + separator + third);
                }
                if (entity == Localization2.UiStrings.fG())
                {
                    string first = ReadScalarString(localDb, Localization2.UiStrings.cDc(), recordId);
                    if (string.IsNullOrEmpty(first))
                    {
                        return string.Empty;
                    }
                    string second = ReadScalarString(localDb, Localization2.UiStrings.cDD(), recordId);
                    return HashIdentity(first + separator + second);
                }
                if (entity == Localization2.UiStrings.aVI())
                {
                    string first = ReadScalarString(localDb, Localization2.UiStrings.cDd(), recordId);
                    if (string.IsNullOrEmpty(first))
                    {
                        return string.Empty;
                    }
                    string second = ReadScalarString(localDb, Localization2.UiStrings.cDE(), recordId);
                    return HashIdentity(first + separator + second);
                }
                if (entity == Localization2.UiStrings.aVJ())
                {
                    string first = ReadScalarString(localDb, Localization2.UiStrings.cDe(), recordId);
                    if (string.IsNullOrEmpty(first))
                    {
                        return string.Empty;
                    }
                    string second = ReadScalarString(localDb, Localization2.UiStrings.cDF(), recordId);
                    return HashIdentity(first + separator + second);
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ReadScalarString(DatabaseAccess db, string sql, long recordId)
        {
            object value = db.ExecuteScalar(sql, new[]
            {
                new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int64) { Value = recordId }
            });
            if (value != null && value != DBNull.Value)
            {
                // Converts with the invariant culture so numbers and dates render the same on
                // every machine, keeping fingerprints comparable between runs; null and DBNull
                // become empty.
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }

        private static string HashIdentity(string text)
        {
            // Keeps only the first 8 of SHA-256's 32 bytes, each formatted with cDf(). Stored
            // fingerprints are compared ordinally with new ones, so changing the encoding, byte
            // count or format would make every stored fingerprint differ and trigger re-pushes.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder builder = new StringBuilder(16);
                for (int i = 0; i < 8; i++)
                {
                    builder.Append(hash[i].ToString(Localization2.UiStrings.cDf(), CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }

        private static void ReconcileSyncedRows(DatabaseAccess localDb, DatabaseAccess remoteDb, HybridSyncConfig cfg, HybridPushCycleResult result)
        {
            // Walks the outbox entries returned by cDG() and compares each row's current
            // fingerprint with the one stored in its note. An empty current value replays the
            // entity with RunEntitySync and runs ccs(); an empty stored value only records the
            // current one; a mismatch re-pushes with SyncEntityWithGuid and stores the new value;
            // a match does nothing. Any exception escaping the per-entry handlers ends
            // reconciliation silently for this cycle.
            try
            {
                if (!DaqiqSchemaProbeCache.TableExists(localDb, Localization2.UiStrings.cCe()))
                {
                    return;
                }
                DataTable synced = new DataTable();
                localDb.GetData(Localization2.UiStrings.cDG(), null, synced);
                if (synced.Rows.Count == 0)
                {
                    return;
                }
                HybridSyncer syncer = new HybridSyncer(localDb, remoteDb, cfg);
                foreach (DataRow row in synced.Rows)
                {
                    if (_stopRequested)
                    {
                        return;
                    }
                    long outboxId = Convert.ToInt64(row[Localization2.UiStrings.bWU()]);
                    string syncGuid = Convert.ToString(row[Localization2.UiStrings.ccR()]);
                    string table = Convert.ToString(row[Localization2.UiStrings.ccr()]);
                    long recordId = row[Localization2.UiStrings.ccn()] == DBNull.Value ? 0 : Convert.ToInt64(row[Localization2.UiStrings.ccn()]);
                    string storedFingerprint = ExtractFingerprint(Convert.ToString(row[Localization2.UiStrings.cDg()]));
                    // Entries without a guid or a positive record id cannot be fingerprinted or
                    // re-pushed, so they are left as they are.
                    if (string.IsNullOrWhiteSpace(syncGuid) || recordId <= 0)
                    {
                        continue;
                    }

                    string currentFingerprint = ComputeRowFingerprint(localDb, table, recordId);
                    if (string.IsNullOrEmpty(currentFingerprint))
                    {
                        try
                        {
                            // Replays the entity by guid when the row is gone; ccs() runs only
                            // after that call returns, and on this path the entry counts as
                            // Pushed.
                            syncer.RunEntitySync(table, syncGuid);
                            localDb.RunSql(
                                Localization2.UiStrings.ccs(),
                                new[] { new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int64) { Value = outboxId } });
                            result.Pushed++;
                        }
                        catch (Exception ex)
                        {
                            // The failure key includes the sync guid, so one failing entry does
                            // not hide warnings for others.
                            if (TryMarkFailed(Localization2.UiStrings.cDH() + syncGuid))
                            {
                                DaqiqErrorHandling.TryLogException(
                                    ex,
                                    DaqiqErrorCategory.General,
                                    Localization2.UiStrings.cDh() + table,
                                    null,
                                    Localization2.UiStrings.cbY(),
                                    Localization2.UiStrings.cDI() + GetEntityLabel(table) + Localization2.UiStrings.cDi(),
                                    null,
                                    null,
                                    syncGuid,
                                    DaqiqErrorSeverity.Warning);
                            }
                        }
                        continue;
                    }

                    if (string.IsNullOrEmpty(storedFingerprint))
                    {
                        // An entry with no stored fingerprint only gets a baseline recorded;
                        // nothing is pushed on this pass even if the cloud copy differs.
                        MarkOutboxSynced(localDb, outboxId, currentFingerprint);
                    }
                    else if (!string.Equals(currentFingerprint, storedFingerprint, StringComparison.Ordinal))
                    {
                        try
                        {
                            // Example: stored X and current Y differ, so the row is pushed again
                            // under its existing guid and the note updated to Y; on the next cycle
                            // they match and nothing is sent.
                            syncer.SyncEntityWithGuid(table, recordId, syncGuid);
                            MarkOutboxSynced(localDb, outboxId, currentFingerprint);
                            result.Pushed++;
                        }
                        catch (Exception ex)
                        {
                            if (TryMarkFailed(Localization2.UiStrings.cDJ() + syncGuid))
                            {
                                DaqiqErrorHandling.TryLogException(
                                    ex,
                                    DaqiqErrorCategory.General,
                                    Localization2.UiStrings.cDj() + table,
                                    null,
                                    Localization2.UiStrings.cbY(),
                                    Localization2.UiStrings.cDK() + GetEntityLabel(table) + Localization2.UiStrings.cDi(),
                                    null,
                                    null,
                                    syncGuid,
                                    DaqiqErrorSeverity.Warning);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// attempts is the failure count before this one: 0 gives 30 seconds, 1 gives 60, 4 gives
        /// 480, and 5 would give 960 but is capped to 900; the exponent is also capped at 10. The
        /// error text is cut to 1500 characters. The delay parameter and the cDL() SQL fragment are
        /// added together, only when the backoff column exists.
        /// </summary>
        private static void MarkOutboxFailed(DatabaseAccess localDb, long outboxId, int attempts, bool hasBackoffColumn, string error)
        {
            // Exponential backoff (accumulated through Attempts): 30s, 1m, 2m, 4m … max 15m
            int delaySeconds = (int)Math.Min(900, 30 * Math.Pow(2, Math.Min(10, attempts)));
            string err = error ?? string.Empty;
            if (err.Length > 1500) err = err.Substring(0, 1500);

            string sql = Localization2.UiStrings.cDk()
                + (hasBackoffColumn ? Localization2.UiStrings.cDL() : string.Empty)
                + Localization2.UiStrings.cDl();

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(Localization2.UiStrings.cDM(), MySqlDbType.Text) { Value = err },
                new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int64) { Value = outboxId }
            };
            if (hasBackoffColumn)
            {
                parameters.Insert(1, new MySqlParameter(Localization2.UiStrings.bct(), MySqlDbType.Int32) { Value = delaySeconds });
            }
            localDb.RunSql(sql, parameters.ToArray());
        }

        internal static bool IsServerReachable(string remoteConn, int timeoutMs = 5000)
        {
            // Checks only that a TCP connection to the server and port opens within the timeout,
            // not that credentials or the database work. A malformed connection string or empty
            // host returns false, and a reported port of 0 is replaced by 3306.
            if (string.IsNullOrWhiteSpace(remoteConn))
            {
                return false;
            }

            string host;
            int port;
            try
            {
                MySqlConnectionStringBuilder remote = new MySqlConnectionStringBuilder(remoteConn);
                host = remote.Server;
                port = (int)(remote.Port == 0 ? 3306u : remote.Port);
            }
            catch (ArgumentException)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            TcpClient client = null;
            try
            {
                client = new TcpClient();
                Task connectTask = client.ConnectAsync(host, port);
                // The wait is at least 500 ms, so a timeout of 100 becomes 500 while the default
                // stays 5000; Wait throws AggregateException when the connect attempt fails, which
                // the handler below turns into false.
                if (!connectTask.Wait(TimeSpan.FromMilliseconds(Math.Max(500, timeoutMs))))
                {
                    // On timeout the pending connect cannot be cancelled, so the client is handed
                    // to a continuation that reads task.Exception, leaving no failure unobserved,
                    // and closes the client once the attempt ends; client is set to null so the
                    // catch blocks below do not close it first.
                    TcpClient abandonedClient = client;
                    client = null;
                    connectTask.ContinueWith(task =>
                    {
                        _ = task.Exception;
                        try
                        {
                            abandonedClient?.Close();
                        }
                        catch
                        {
                        }
                    }, TaskScheduler.Default);
                    return false;
                }

                // Connected is read before Close, and a failure while closing does not change the
                // answer.
                bool connected = client.Connected;
                try
                {
                    client.Close();
                }
                catch
                {
                }
                return connected;
            }
            catch (AggregateException)
            {
                try
                {
                    client?.Close();
                }
                catch
                {
                }
                return false;
            }
            catch (SocketException)
            {
                try
                {
                    client?.Close();
                }
                catch
                {
                }
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
