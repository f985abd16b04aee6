/*
 * Writes to and reads from the sync_queue table on the primary database named by
 * AppSettingsStore's DbPath. EnqueueTransaction validates the application schema first and then
 * inserts a row with status 0. MarkAsSynced sets a row's status to 2 with a timestamp. The pending
 * count covers every row whose status is not 2. Each call opens its own short-lived connection. A
 * shared flag makes database-unavailable errors log only once until some operation succeeds again.
 */
using System;

namespace RalveDor.AppClasses.Sync
{
    public static class MelroliaSyncOutboxService
    {
        /// <summary>
        /// Serializes enqueues only. MarkAsSynced and the count readers do not take this lock.
        /// </summary>
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Latch set by the first logged unavailability and cleared by any successful operation.
        /// </summary>
        private static bool _outboxUnavailableReported;

        private static bool IsDatabaseConfigured()
        {
            return !string.IsNullOrWhiteSpace(global::App.AppSettingsStore.Default.DbPath);
        }

        /// <summary>
        /// Later failures are dropped silently until MarkOutboxReachable clears the latch.
        /// </summary>
        private static void OnOutboxUnavailable(Exception ex, string operation, string location)
        {
            if (_outboxUnavailableReported)
            {
                return;
            }

            _outboxUnavailableReported = true;
            Models.DaqiqErrorHandling.TryLogException(
                ex,
                Models.DaqiqErrorCategory.Database,
                operation,
                null,
                Localization2.UiStrings.Jno(),
                location,
                null,
                null,
                null,
                Models.DaqiqErrorSeverity.Error);
        }

        private static void MarkOutboxReachable()
        {
            _outboxUnavailableReported = false;
        }

        private static MySql.Data.MySqlClient.MySqlConnection CreateConnection()
        {
            // A null DbPath becomes an empty string before normalization, so the connection fails
            // when opened rather than when constructed.
            string normalizedConnectionString = Classes.MelroliaDbConnectionTuner.Normalize(
                global::App.AppSettingsStore.Default.DbPath ?? string.Empty);
            return new MySql.Data.MySqlClient.MySqlConnection(normalizedConnectionString);
        }

        /// <summary>
        /// Runs full schema validation through DatabaseAccess on every call, so every enqueue pays
        /// that cost. Returns false when no database is configured or when validation throws for
        /// any reason.
        /// </summary>
        public static bool EnsureOutboxSchema()
        {
            if (!IsDatabaseConfigured())
            {
                return false;
            }

            try
            {
                using (var db = new Classes.DatabaseAccess())
                {
                    RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateApplicationSchema(db, false);
                }

                MarkOutboxReachable();
                return true;
            }
            catch (Exception ex)
            {
                OnOutboxUnavailable(ex, Localization2.UiStrings.JnP(), Localization2.UiStrings.Jnp());
                return false;
            }
        }

        public static bool EnqueueTransaction(string syncGuid, string targetDbName, string entityType, string payloadJson)
        {
            lock (SyncLock)
            {
                try
                {
                    // A schema failure has already gone through OnOutboxUnavailable, so this
                    // returns false without logging a second entry.
                    if (!EnsureOutboxSchema())
                    {
                        return false;
                    }

                    // Status 0 marks a new row. MarkAsSynced moves a row to 2, and the pending
                    // count treats every value other than 2 as pending.
                    string query = "INSERT INTO sync_queue (SyncGuid, TargetDatabase, EntityType, PayloadJson, SyncStatus) " +
                                   "VALUES (@guid, @db, @type, @payload, 0)";

                    using (var conn = CreateConnection())
                    {
                        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                        using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@guid", syncGuid);
                            // A blank target database name is replaced with a fixed default from
                            // the string table.
                            cmd.Parameters.AddWithValue("@db", string.IsNullOrWhiteSpace(targetDbName) ? Localization2.UiStrings.egn() : targetDbName);
                            cmd.Parameters.AddWithValue("@type", entityType);
                            cmd.Parameters.AddWithValue("@payload", payloadJson);
                            cmd.ExecuteNonQuery();
                            MarkOutboxReachable();
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Insert failures are logged on every occurrence, tagged with the entity type
                    // and sync guid. This bypasses the once-only latch and leaves it unchanged.
                    Models.DaqiqErrorHandling.TryLogException(
                        ex,
                        Models.DaqiqErrorCategory.Database,
                        Localization2.UiStrings.Jns(),
                        null,
                        Localization2.UiStrings.Jno(),
                        Localization2.UiStrings.JnT(),
                        null,
                        entityType,
                        syncGuid,
                        Models.DaqiqErrorSeverity.Error);
                    return false;
                }
            }
        }

        public static bool MarkAsSynced(string syncGuid)
        {
            if (!IsDatabaseConfigured()) return false;
            try
            {
                string query = "UPDATE sync_queue SET SyncStatus = 2, LastAttemptAt = NOW() WHERE SyncGuid = @guid";
                using (var conn = CreateConnection())
                {
                    if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                    using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@guid", syncGuid);
                        // Succeeds only when exactly one row changed. An unknown guid updates 0
                        // rows and returns false. If several rows share the guid, all of them are
                        // updated but the call still returns false.
                        bool ok = cmd.ExecuteNonQuery() == 1;
                        MarkOutboxReachable();
                        return ok;
                    }
                }
            }
            catch (Exception ex)
            {
                OnOutboxUnavailable(ex, Localization2.UiStrings.JnU(), Localization2.UiStrings.Jnu());
                return false;
            }
        }

        public static int GetPendingCount()
        {
            // Maps failure to 0, so callers of this method cannot tell an empty queue from an
            // unreadable one. TryGetPendingCount keeps that distinction.
            return TryGetPendingCount(out var pending) ? pending : 0;
        }

        /// <summary>
        /// يفرّق بين «لا يوجد قائمة معلّقة» و«تعذّر قراءة الصف» (ملف قاعدة قديم / ترحيل غير مكتمل).
        /// </summary>
        public static bool TryGetPendingCount(out int count)
        {
            count = 0;
            if (!IsDatabaseConfigured()) return false;
            try
            {
                string query = "SELECT COUNT(1) FROM sync_queue WHERE SyncStatus <> 2";
                using (var conn = CreateConnection())
                {
                    if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                    using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(query, conn))
                    {
                        var raw = cmd.ExecuteScalar();
                        // Convert.ToInt32 narrows the provider's 64-bit COUNT value to int. The
                        // null branch yields 0.
                        count = raw != null ? Convert.ToInt32(raw) : 0;
                        MarkOutboxReachable();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                OnOutboxUnavailable(ex, Localization2.UiStrings.Jnv(), Localization2.UiStrings.JnW());
                return false;
            }
        }
    }
}
