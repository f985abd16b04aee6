/*
 * Polls either the configured database or the hybrid cloud setup on a background task and
 * publishes changes to the shared network state. StartMonitoring starts one loop. On each
 * interval, the loop either maps the hybrid cloud configuration straight to a state or runs
 * CheckConfiguredConnection. It writes the result into MelroliaSyncSettings.CurrentNetworkState
 * and raises the settings status event and NetworkStateChanged, but only when the state actually
 * changed. StopMonitoring cancels the shared token source, which ends the loop at its next check
 * or delay. A fault inside an iteration is logged only once until some iteration completes again.
 */
using System;
using System.Threading.Tasks;

namespace RalveDor.AppClasses.Sync
{
    public static class MelroliaNetworkHealthMonitor
    {
        /// <summary>
        /// Token source of the running loop. Each start replaces it, and StopMonitoring cancels it.
        /// The loop observes cancellation through its while check and its two cancellable delays.
        /// </summary>
        private static System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// Prevents a second loop from starting. StopMonitoring clears it, so a later
        /// StartMonitoring creates a fresh token source and loop.
        /// </summary>
        private static bool _isMonitoring = false;
        /// <summary>
        /// Latch that stops a persistent failure from being logged every interval. It is set after
        /// the first logged fault and cleared after any iteration that completes, so each outage is
        /// logged once.
        /// </summary>
        private static bool _loopFaultLogged;

        /// <summary>
        /// Raised from the background task with a null sender, so handlers run on a thread-pool
        /// thread rather than the caller's thread.
        /// </summary>
        public static event EventHandler<SyncNetworkState> NetworkStateChanged;
        public static void StartMonitoring(int checkIntervalSeconds = 5)
        {
            // A call while a loop is running returns early, so the first call's interval stays in
            // effect. ApplyRuntimeMode stops the monitor before starting it, which is how a new
            // interval takes hold.
            if (_isMonitoring) return;

            // When no monitoring is needed, the state is pinned to Offline without raising either
            // event, and no loop is started.
            if (!MelroliaSyncSettings.ShouldRunBackgroundHealthMonitor)
            {
                MelroliaSyncSettings.CurrentNetworkState = SyncNetworkState.Offline;
                return;
            }

            _isMonitoring = true;
            _loopFaultLogged = false;
            _cts = new System.Threading.CancellationTokenSource();

            // Passing the token to Task.Run as well means a cancel issued before the task is
            // scheduled skips the loop entirely.
            Task.Run(async () =>
            {
                while (!_cts.Token.IsCancellationRequested)
                {
                    try
                    {
                        // When hybrid mode has the push engine configured, the cloud connection
                        // string can decide the state without probing the database.
                        if (MelroliaSyncSettings.CurrentSyncMode == SystemSyncMode.HybridSync &&
                            MelroliaSyncSettings.IsHybridEngineConfigured)
                        {
                            Classes.HybridSyncConfig hybCfg = Classes.HybridSyncConfig.Load();
                            bool usedDirectCloudSetting = false;
                            string cloudConnectionString = hybCfg?.ResolveCloudConnectionString(
                                out _,
                                out usedDirectCloudSetting);
                            // Example: if the resolver reports the direct-setting path, the state
                            // becomes LocalOnlyUnmapped. If it yields a blank string, the state
                            // becomes Offline; this includes a failed config load, where hybCfg is
                            // null and the string is null. Otherwise execution falls through to
                            // the real probe.
                            if (usedDirectCloudSetting || string.IsNullOrWhiteSpace(cloudConnectionString))
                            {
                                SyncNetworkState cloudState = usedDirectCloudSetting
                                    ? SyncNetworkState.LocalOnlyUnmapped
                                    : SyncNetworkState.Offline;
                                if (MelroliaSyncSettings.CurrentNetworkState != cloudState)
                                {
                                    MelroliaSyncSettings.CurrentNetworkState = cloudState;
                                    MelroliaSyncSettings.NotifySyncStatusChanged();
                                    NetworkStateChanged?.Invoke(null, cloudState);
                                }
                                // This branch counts as a completed iteration, so the fault-log
                                // latch is reset here too.
                                _loopFaultLogged = false;
                                try
                                {
                                    // Waits its own interval and then continues, skipping the
                                    // delay at the bottom of the loop so the loop never sleeps
                                    // twice in one iteration.
                                    await Task.Delay(checkIntervalSeconds * 1000, _cts.Token).ConfigureAwait(false);
                                }
                                catch (OperationCanceledException)
                                {
                                    break;
                                }

                                continue;
                            }
                        }

                        // CheckConfiguredConnection turns the expected connection failures into
                        // false. Any other exception type lands in the catch blocks below.
                        bool isUp = CheckConfiguredConnection();

                        // إذا كان المحرك يقوم بالرفع حالياً، لا تقم بتغيير الحالة إلى Online بحماقة وتجاهل الـ Queue
                        if (MelroliaSyncSettings.CurrentSyncMode == SystemSyncMode.HybridSync &&
                            MelroliaSyncSettings.CurrentNetworkState == SyncNetworkState.Syncing &&
                            isUp)
                        {
                            // تجاهل رفع الشبكة إلى Online، المحرك مشغول بالتفريغ
                        }
                        else
                        {
                            // Example: in hybrid mode with state Syncing and the probe up, the
                            // state is left unchanged. If the probe is down, the state becomes
                            // Offline even while syncing.
                            SyncNetworkState newState = isUp ? SyncNetworkState.Online : SyncNetworkState.Offline;
                            if (MelroliaSyncSettings.CurrentNetworkState != newState)
                            {
                                MelroliaSyncSettings.CurrentNetworkState = newState;
                                MelroliaSyncSettings.NotifySyncStatusChanged();
                                NetworkStateChanged?.Invoke(null, newState);
                            }
                        }

                        // Reached only when no exception was thrown, which re-arms logging for the
                        // next failure.
                        _loopFaultLogged = false;
                    }
                    catch (OperationCanceledException)
                    {
                        // ستجد أنك أوقفت المراقبة — لا داعي لتسجيل الخطأ
                    }
                    catch (ObjectDisposedException)
                    {
                        // تم إيقاف الخيط أو تحرير الموارد — لا حاجة لتسجيل خطأ
                    }
                    catch (Exception ex)
                    {
                        // Only the first fault after a completed iteration is logged. Execution
                        // still falls through to the delay, so the loop keeps retrying every
                        // interval.
                        if (!_loopFaultLogged)
                        {
                            _loopFaultLogged = true;
                            Models.DaqiqErrorHandling.TryLogException(
                                ex,
                                Models.DaqiqErrorCategory.Integration,
                                Messages.MessageTexts.BKr(),
                                null,
                                Messages.MessageTexts.BKS(),
                                Messages.MessageTexts.BKs(),
                                null,
                                null,
                                null,
                                Models.DaqiqErrorSeverity.Error);
                        }
                    }

                    try
                    {
                        // The interval is converted to milliseconds, e.g. 15 seconds gives 15000.
                        // Cancellation during the wait breaks out of the loop immediately.
                        await Task.Delay(checkIntervalSeconds * 1000, _cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }, _cts.Token);
        }

        public static void StopMonitoring()
        {
            if (!_isMonitoring) return;
            // Cancel takes effect only at the loop's next check or await. A probe already in
            // progress still finishes and can publish one more state change.
            _cts?.Cancel();
            _isMonitoring = false;
        }

        /// <summary>
        /// اتصال خفيف جداً لقواعد LAN/السحابة فقط — لا يستدعي DatabaseAccess ولا gridState ولا CheckTablesAndColumns.
        /// </summary>
        public static bool CheckConfiguredConnection()
        {
            try
            {
                string cs;
                // In hybrid mode, an engine configuration probes the resolved cloud string. A
                // transport-only configuration delegates entirely to the probe delegate without
                // opening MySQL. Neither configuration returns false. Every other mode tests the
                // primary DbPath.
                if (MelroliaSyncSettings.CurrentSyncMode == SystemSyncMode.HybridSync)
                {
                    if (MelroliaSyncSettings.IsHybridEngineConfigured)
                    {
                        Classes.HybridSyncConfig hybCfg = Classes.HybridSyncConfig.Load();
                        cs = hybCfg?.ResolveCloudConnectionString() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(cs))
                        {
                            return false;
                        }
                    }
                    else if (MelroliaSyncSettings.IsHybridTransportConfigured)
                    {
                        // The delegate is non-null here because IsHybridTransportConfigured
                        // requires it. Exceptions it throws are mapped to false only if they match
                        // the catch list at the end of this method.
                        return MelroliaSyncSettings.HybridTransportHealthProbe.Invoke();
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    cs = global::App.AppSettingsStore.Default.DbPath ?? string.Empty;
                }

                if (string.IsNullOrWhiteSpace(cs)) return false;

                // The 5-second open timeout and 4-second command timeout bound a single probe to a
                // few seconds, which keeps it shorter than the monitor's interval.
                var conn = new MySql.Data.MySqlClient.MySqlConnection(
                    Classes.MelroliaDbConnectionTuner.Normalize(cs));
                try
                {
                    Classes.MelroliaDbConnectionTuner.OpenSafe(conn, timeoutSecondsOverride: 5);

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = Localization2.UiStrings.tE();
                        cmd.CommandTimeout = 4;
                        // Counts as up when the query yields a first value. An empty result set
                        // gives null and counts as down.
                        return cmd.ExecuteScalar() != null;
                    }
                }
                catch (TimeoutException)
                {
                    return false;
                }
                finally
                {
                    // Disposal errors are swallowed so they cannot replace the probe's return
                    // value or the exception already in flight.
                    try { conn?.Dispose(); }
                    catch { }
                }
            }
            catch (MySql.Data.MySqlClient.MySqlException) { return false; }
            catch (System.Net.Sockets.SocketException) { return false; }
            catch (System.IO.IOException) { return false; }
            catch (TimeoutException) { return false; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        public static bool CheckCloudConnection()
        {
            // Same probe under another name, so it follows whichever mode is active rather than
            // testing only a cloud connection.
            return CheckConfiguredConnection();
        }
    }
}
