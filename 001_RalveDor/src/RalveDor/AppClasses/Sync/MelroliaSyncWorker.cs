/*
 * Runs a background polling loop that pushes pending SyncOutbox records through the configured
 * hybrid transport and keeps the status fields of MelroliaSyncSettings current. StartWorker
 * launches a loop on the thread pool that, every pollIntervalSeconds, calls ProcessPendingOutbox
 * while the database is applied, the engine is enabled and the network state is Online; StopWorker
 * cancels it. ProcessPendingOutbox, serialized by WorkerLock, reads up to 100 of the oldest
 * pending rows, sends and marks them one by one, then recounts and publishes the outcome.
 * _syncFaultReported, shared by both paths, limits exception logging to one entry until a pass
 * succeeds.
 */
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace RalveDor.AppClasses.Sync
{
    public static class MelroliaSyncWorker
    {
        /// <summary>
        /// Guards against starting a second loop; StopWorker clears it, so a later StartWorker
        /// creates a fresh token source.
        /// </summary>
        private static bool _isRunning = false;
        private static CancellationTokenSource _cts;
        private static readonly object WorkerLock = new object();
        private static bool _syncFaultReported;

        private static MySqlConnection CreateConnection()
        {
            // Each call creates a new connection from the stored DbPath after
            // MelroliaDbConnectionTuner normalizes it; a null path becomes an empty string.
            return new MySqlConnection(MelroliaDbConnectionTuner.Normalize(App.AppSettingsStore.Default.DbPath ?? string.Empty));
        }

        public static void StartWorker(int pollIntervalSeconds = 10)
        {
            // Do not start sync loop unless engine is explicitly enabled.
            if (!MelroliaSyncSettings.IsSyncEngineEnabled)
            {
                return;
            }

            if (_isRunning)
                return;

            _isRunning = true;
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;

            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Because the check requires Online, a pass that ends in Offline stops
                        // further processing from this loop until other code sets the state back
                        // to Online.
                        if (DatabaseAccess.IsDatabaseApplied
                            && MelroliaSyncSettings.IsSyncEngineEnabled
                            && MelroliaSyncSettings.CurrentNetworkState == SyncNetworkState.Online)
                        {
                            ProcessPendingOutbox();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions escaping the check are logged at most once; the loop then
                        // waits and tries again rather than ending.
                        ReportSyncFaultOnce(ex,
                            "MelroliaSyncWorker.StartWorker",
                            "خطایی در حلقه ارسال خودکار JSON Sync رخ داد.");
                    }

                    try
                    {
                        // With the default of 10 this waits 10000 ms; cancelling the token ends
                        // the wait with OperationCanceledException, which exits the loop.
                        await Task.Delay(pollIntervalSeconds * 1000, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }, token);
        }

        public static void StopWorker()
        {
            if (!_isRunning)
                return;

            // Cancellation takes effect at the next delay or loop check, so a pass already under
            // way finishes first.
            _cts?.Cancel();
            _isRunning = false;
        }

        /// <summary>
        /// Sends pending outbox records through the hybrid transport and marks them as synced.
        /// </summary>
        public static void ProcessPendingOutbox()
        {
            // The lock keeps a direct caller and the background loop from processing the same
            // pending rows at once.
            lock (WorkerLock)
            {
                try
                {
                    // Failing to count pending rows is treated as loss of connectivity.
                    if (!MelroliaSyncOutboxService.TryGetPendingCount(out int pendingBeforeProcess))
                    {
                        MelroliaSyncSettings.CurrentNetworkState = SyncNetworkState.Offline;
                        MelroliaSyncSettings.NotifySyncStatusChanged();
                        return;
                    }

                    MelroliaSyncSettings.PendingOutboxCount = pendingBeforeProcess;
                    // An empty queue publishes the count but leaves the network state as it was.
                    if (pendingBeforeProcess == 0)
                    {
                        MelroliaSyncSettings.NotifySyncStatusChanged();
                        return;
                    }

                    if (!MelroliaSyncSettings.IsHybridTransportConfigured)
                    {
                        MelroliaSyncSettings.LastSyncErrorMessage = "انتقال ترکیبی فعال است، اما اطلاعات اتصال برای ارسال کامل نشده است.";
                        MelroliaSyncSettings.CurrentNetworkState = SyncNetworkState.Offline;
                        MelroliaSyncSettings.NotifySyncStatusChanged();
                        return;
                    }

                    MelroliaSyncSettings.CurrentNetworkState = SyncNetworkState.Syncing;
                    MelroliaSyncSettings.NotifySyncStatusChanged();

                    const string pendingQuery = @"
SELECT SyncID, TableName, RecordID, ActionType
FROM SyncOutbox
WHERE Status = 'Pending'
ORDER BY CreatedAt ASC
LIMIT 100;";

                    var pendingTable = new DataTable();
                    using (var connection = CreateConnection())
                    {
                        // A newly created connection is closed, so OpenSafe runs on every call.
                        if (connection.State != ConnectionState.Open)
                            MelroliaDbConnectionTuner.OpenSafe(connection);

                        using (var command = new MySqlCommand(pendingQuery, connection))
                        using (var adapter = new MySqlDataAdapter(command))
                        {
                            adapter.Fill(pendingTable);
                        }
                    }

                    // The earlier count may be stale; if the rows are already gone, the pass is
                    // reported as a clean Online state.
                    if (pendingTable.Rows.Count == 0)
                    {
                        MelroliaSyncSettings.PendingOutboxCount = 0;
                        MelroliaSyncSettings.CurrentNetworkState = SyncNetworkState.Online;
                        _syncFaultReported = false;
                        MelroliaSyncSettings.NotifySyncStatusChanged();
                        return;
                    }

                    foreach (DataRow pendingRow in pendingTable.Rows)
                    {
                        string syncId = pendingRow["SyncID"]?.ToString();
                        // A null SyncID reads as DBNull, whose text is empty, so such rows are
                        // skipped and stay Pending.
                        if (string.IsNullOrEmpty(syncId))
                        {
                            continue;
                        }

                        // Stops at the first failed delivery, leaving that row and the rest
                        // Pending for the next pass, so CreatedAt order is kept.
                        bool delivered = MelroliaSyncSettings.HybridTransportSender(
                            syncId,
                            pendingRow["TableName"]?.ToString() ?? string.Empty,
                            pendingRow["RecordID"]?.ToString() ?? string.Empty,
                            pendingRow["ActionType"]?.ToString() ?? string.Empty);

                        if (!delivered)
                        {
                            MelroliaSyncSettings.LastSyncErrorMessage = "ارسال سینک از مسیر ترکیبی ناموفق بود.";
                            break;
                        }

                        // If marking fails after delivery, the row stays Pending and is sent again
                        // on a later pass.
                        if (!MelroliaSyncOutboxService.MarkAsSynced(syncId))
                        {
                            MelroliaSyncSettings.LastSyncErrorMessage = "رکورد در مقصد پردازش شد، اما به‌روزرسانی وضعیت Outbox در مبدأ Local ناموفق بود.";
                            break;
                        }
                    }

                    if (!MelroliaSyncOutboxService.TryGetPendingCount(out int remainingCount))
                    {
                        MelroliaSyncSettings.CurrentNetworkState = SyncNetworkState.Offline;
                        MelroliaSyncSettings.NotifySyncStatusChanged();
                        return;
                    }

                    // With 250 pending, one pass handles at most 100 and leaves 150; LastSyncTime
                    // moves only when the queue is fully drained.
                    MelroliaSyncSettings.PendingOutboxCount = remainingCount;
                    if (MelroliaSyncSettings.PendingOutboxCount == 0)
                    {
                        MelroliaSyncSettings.LastSyncTime = DateTime.Now;
                    }

                    // Keep network state online and mark it immediately since it worked.
                    MelroliaSyncSettings.CurrentNetworkState = SyncNetworkState.Online;
                    // Clearing the flag lets the next exception be logged again. The state is
                    // Online here even when delivery broke early, with LastSyncErrorMessage
                    // carrying that failure.
                    _syncFaultReported = false;
                    MelroliaSyncSettings.NotifySyncStatusChanged();
                }
                catch (Exception ex)
                {
                    // Any exception, including a failed database read, logs at most once and sets
                    // Offline, which pauses the polling loop until the state is Online again.
                    ReportSyncFaultOnce(ex,
                        "MelroliaSyncWorker.ProcessPendingOutbox",
                        "پردازش صف ارسال JSON Sync با خطا مواجه شد.");
                    MelroliaSyncSettings.LastSyncErrorMessage = "بروز مشکل هنگام ارسال سینک. اتصال خود را چک کنید.";
                    MelroliaSyncSettings.CurrentNetworkState = SyncNetworkState.Offline;
                    MelroliaSyncSettings.NotifySyncStatusChanged();
                }
            }
        }

        /// <summary>
        /// Logs only the first exception since the last successful pass, under the Integration
        /// category at Error severity; later ones are dropped until the flag is cleared.
        /// </summary>
        private static void ReportSyncFaultOnce(Exception ex, string source, string userMessage)
        {
            if (_syncFaultReported)
            {
                return;
            }

            _syncFaultReported = true;
            MelroliaErrorHandling.TryLogException(
                ex,
                MelroliaErrorCategory.Integration,
                source,
                null,
                "Sync",
                userMessage,
                null,
                null,
                null,
                MelroliaErrorSeverity.Error);
        }
    }
}
