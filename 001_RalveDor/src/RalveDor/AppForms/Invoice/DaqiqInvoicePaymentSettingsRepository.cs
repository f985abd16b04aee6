/*
 * Reads and writes the per-device choices for the invoice totals dialog: totals level, touch input
 * and unified surface. Each getter first takes a valid device-local value from
 * UserDocumentPrintPreferenceStore. Failing that, it uses a cached database value younger than
 * five minutes. If the database has not been applied yet, it returns a code default. Otherwise it
 * checks the schema, reads the shared settings row and caches the value. Setters require a
 * signed-in user, write only device-local preferences and clear the cache. Read failures are
 * logged and cached as the default, so they are not retried until the cache expires.
 */
global using MelroliaInvoicePaymentSettingsRepository = RalveDor.AppForms.Invoice.DaqiqInvoicePaymentSettingsRepository;
using System;
using System.Globalization;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppSettings;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public static class DaqiqInvoicePaymentSettingsRepository
    {
        /// <summary>
        /// The same key names both the device-local preference and the database row.
        /// </summary>
        private const string SettingKey = "InvoiceTotalsLevel";
        /// <summary>
        /// Guards every cache field and the schema flag. Database work runs outside this lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Set only after a schema validation succeeds.
        /// </summary>
        private static bool _schemaChecked;
        /// <summary>
        /// The level cache is valid only while this flag is set and _cacheUtc is under
        /// CacheDuration old.
        /// </summary>
        private static bool _levelCached;
        private static DaqiqInvoiceTotalsLevel _cachedLevel = DaqiqInvoiceTotalsLevel.CurrentTotalsPopup;
        private static DateTime _cacheUtc = DateTime.MinValue;
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
        private const string UnifiedSurfaceKey = "InvoiceTotalsUnifiedSurface";
        private const string TouchInputKey = "InvoiceTotalsTouchInput";
        /// <summary>
        /// The touch and unified caches follow the same flag-plus-timestamp rule as the level
        /// cache.
        /// </summary>
        private static bool _touchCached;
        private static bool _cachedTouch;
        private static DateTime _touchCacheUtc = DateTime.MinValue;
        private static bool _unifiedCached;
        private static bool _cachedUnified;
        private static DateTime _unifiedCacheUtc = DateTime.MinValue;

        /// <summary>
        /// Registers ResetCache with MelroliaDatabaseContext under this class's name.
        /// </summary>
        static DaqiqInvoicePaymentSettingsRepository()
        {
            RalveDor.Classes.MelroliaDatabaseContext.Register(
                nameof(DaqiqInvoicePaymentSettingsRepository),
                ResetCache);
        }

        /// <summary>
        /// Validates the application schema and the required settings columns once per success. It
        /// throws on failure, and callers catch that inside their own try blocks.
        /// </summary>
        public static void EnsureSchema()
        {
            lock (SyncRoot)
            {
                // The flag is only checked under the lock. Validation itself runs without holding
                // it.
                if (_schemaChecked) return;
            }

            try
            {
                using (var db = new DatabaseAccess())
                {
                    // Base schema first, then the shared read-only contract validation.
                    RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateApplicationSchema(db);
                    RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateRequiredColumns(
                        db, DaqiqDatabaseSchema.SettingsTable,
                        DaqiqDatabaseSchema.SettingIdColumn,
                        DaqiqDatabaseSchema.SettingKeyColumn,
                        DaqiqDatabaseSchema.SettingValueColumn,
                        DaqiqDatabaseSchema.SettingUpdatedAtColumn);
                }

                lock (SyncRoot) _schemaChecked = true;
            }
            catch
            {
                // Leaves the flag unset, so the next getter call validates again.
                lock (SyncRoot) _schemaChecked = false;
                throw;
            }
        }

        /// <summary>
        /// Example: a device value of "3" is returned at once, while "0", "7" or non-numeric text
        /// falls through to the cache and then the database.
        /// </summary>
        public static DaqiqInvoiceTotalsLevel GetTotalsLevel()
        {
            // Device-local preference overrides global cached value
            if (int.TryParse(UserDocumentPrintPreferenceStore.Get(SettingKey), out int localRaw) && localRaw >= 1 && localRaw <= 3)
                return (DaqiqInvoiceTotalsLevel)localRaw;
            
            lock (SyncRoot)
            {
                // Returns the cached level only while it is under five minutes old.
                if (_levelCached && DateTime.UtcNow - _cacheUtc < CacheDuration)
                    return _cachedLevel;
            }

            // Until the database has been applied, use the code default.
            if (!DatabaseAccess.IsDatabaseApplied)
                return DaqiqInvoiceTotalsLevel.CurrentTotalsPopup;

            try
            {
                EnsureSchema();
                using (var db = new DatabaseAccess())
                {
                    // A missing row, DBNull or non-integer text becomes 2.
                    var raw = ToInt(db.ExecuteScalar(
                        "SELECT `SettingValue` FROM `zenrara_settings` WHERE `SettingKey` = @k LIMIT 1;",
                        new MySqlParameter("@k", SettingKey)), 2);
                    // Out-of-range database values, such as 0 or 9, are also replaced by 2 before
                    // the value is cast.
                    if (raw < 1 || raw > 3) raw = 2;
                    var level = raw;
                    CacheLevel((DaqiqInvoiceTotalsLevel)level);
                    return (DaqiqInvoiceTotalsLevel)level;
                }
            }
            catch (Exception ex)
            {
                // If the setting cannot be read, log it and fall back to the current popup level.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, nameof(GetTotalsLevel), null,
                    nameof(DaqiqInvoicePaymentSettingsRepository), "setting_retrieval_failed");
                // The failure result is cached, so further calls return the current level without
                // retrying the database for five minutes.
                CacheLevel(DaqiqInvoiceTotalsLevel.CurrentTotalsPopup);
                return DaqiqInvoiceTotalsLevel.CurrentTotalsPopup;
            }
        }

        public static void SetTotalsLevel(DaqiqInvoiceTotalsLevel level)
        {
            if (Auth.CurrentUser == null)
                throw DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException(DaqiqOperationResultCodes.AuthenticationRequired));
            // Only the raw values 1 to 3 are accepted, the same range the getter honours.
            if ((int)level < 1 || (int)level > 3)
                throw DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException(DaqiqOperationResultCodes.InvalidSettingValue));

            // Per-device preference
            UserDocumentPrintPreferenceStore.Set(SettingKey, ((int)level).ToString(CultureInfo.InvariantCulture));

            // Advanced popup is tabbed and activity-dense. Choosing it pins this
            // device to the full dialog by turning the unified surface off.
            if (level == DaqiqInvoiceTotalsLevel.AdvancedPaymentDetails)
                UserDocumentPrintPreferenceStore.Set(
                    UnifiedSurfaceKey, DaqiqSettingKeys.DevicePreferenceFalse);

            // Clears the database-derived caches and notifies listeners with this key. The device
            // value just written already wins on the next read.
            ResetCache();
            AppSettings.AppEvents.RaiseSettingsChanged(SettingKey);
        }

        /// <summary>
        /// Only the exact true or false preference constants count as a device value; any other
        /// value falls through.
        /// </summary>
        public static bool GetTouchInputMode()
        {
            string local = UserDocumentPrintPreferenceStore.Get(TouchInputKey);
            if (local == DaqiqSettingKeys.DevicePreferenceFalse || local == DaqiqSettingKeys.DevicePreferenceTrue)
                return local == DaqiqSettingKeys.DevicePreferenceTrue;

            lock (SyncRoot)
            {
                if (_touchCached && DateTime.UtcNow - _touchCacheUtc < CacheDuration)
                    return _cachedTouch;
            }

            // Until the database has been applied, touch input stays off.
            if (!DatabaseAccess.IsDatabaseApplied)
                return false;

            try
            {
                EnsureSchema();
                using (var db = new DatabaseAccess())
                {
                    // A missing or unreadable database value defaults to 0, which means touch
                    // input is off.
                    bool resolved = ToInt(db.ExecuteScalar(
                        "SELECT `SettingValue` FROM `zenrara_settings` WHERE `SettingKey` = @k LIMIT 1;",
                        new MySqlParameter("@k", TouchInputKey)), 0) == 1;
                    lock (SyncRoot)
                    {
                        _cachedTouch = resolved;
                        _touchCached = true;
                        _touchCacheUtc = DateTime.UtcNow;
                    }
                    return resolved;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database,
                    nameof(GetTouchInputMode), null, nameof(DaqiqInvoicePaymentSettingsRepository),
                    "touch_setting_retrieval_failed");
                lock (SyncRoot)
                {
                    _cachedTouch = false;
                    _touchCached = true;
                    _touchCacheUtc = DateTime.UtcNow;
                }
                return false;
            }
        }

        public static void SetTouchInputMode(bool enabled)
        {
            if (Auth.CurrentUser == null)
                throw DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException(DaqiqOperationResultCodes.AuthenticationRequired));

            UserDocumentPrintPreferenceStore.Set(
                TouchInputKey, enabled ? DaqiqSettingKeys.DevicePreferenceTrue : DaqiqSettingKeys.DevicePreferenceFalse);
            // Unlike the other setters, this one raises no settings-changed event.
            ResetCache();
        }

        /// <summary>
        /// Resolves in the same order as GetTotalsLevel.
        /// </summary>
        public static bool GetUseUnifiedSurface()
        {
            // Per-device preference wins over the global setting, so one cashier on
            // a touch screen can run Unified while everyone else keeps the classic flow.
            string local = UserDocumentPrintPreferenceStore.Get(UnifiedSurfaceKey);
            if (local == DaqiqSettingKeys.DevicePreferenceFalse || local == DaqiqSettingKeys.DevicePreferenceTrue)
                return local == DaqiqSettingKeys.DevicePreferenceTrue;

            lock (SyncRoot)
            {
                if (_unifiedCached && DateTime.UtcNow - _unifiedCacheUtc < CacheDuration)
                    return _cachedUnified;
            }

            // Until the database has been applied, keep the classic flow.
            if (!DatabaseAccess.IsDatabaseApplied)
                return false;

            try
            {
                EnsureSchema();
                using (var db = new DatabaseAccess())
                {
                    // Here a missing or unreadable database value defaults to 1, so the unified
                    // surface is on. A failed read, however, caches false.
                    bool resolved = ToInt(db.ExecuteScalar(
                        "SELECT `SettingValue` FROM `zenrara_settings` WHERE `SettingKey` = @k LIMIT 1;",
                        new MySqlParameter("@k", UnifiedSurfaceKey)), 1) == 1;
                    lock (SyncRoot)
                    {
                        _cachedUnified = resolved;
                        _unifiedCached = true;
                        _unifiedCacheUtc = DateTime.UtcNow;
                    }
                    return resolved;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database,
                    nameof(GetUseUnifiedSurface), null, nameof(DaqiqInvoicePaymentSettingsRepository),
                    "unified_setting_retrieval_failed");
                lock (SyncRoot)
                {
                    _cachedUnified = false;
                    _unifiedCached = true;
                    _unifiedCacheUtc = DateTime.UtcNow;
                }
                return false;
            }
        }

        /// <summary>
        /// Enabling the unified surface also resets this device's level to the current popup when
        /// the resolved level is Advanced. This is the mirror of SetTotalsLevel turning unified off
        /// when Advanced is chosen.
        /// </summary>
        public static void SetUseUnifiedSurface(bool enabled)
        {
            if (Auth.CurrentUser == null)
                throw DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException(DaqiqOperationResultCodes.AuthenticationRequired));

            // Persisted per device, not in the shared database, so each terminal
            // can choose its own density without affecting the rest of the organization.
            UserDocumentPrintPreferenceStore.Set(UnifiedSurfaceKey, enabled ? DaqiqSettingKeys.DevicePreferenceTrue : DaqiqSettingKeys.DevicePreferenceFalse);

            // Unified is a combined surface, not an additional totals level. If the
            // Advanced level is active, move this device back to the current level.
            if (enabled && GetTotalsLevel() == DaqiqInvoiceTotalsLevel.AdvancedPaymentDetails)
                UserDocumentPrintPreferenceStore.Set(
                    SettingKey, ((int)DaqiqInvoiceTotalsLevel.CurrentTotalsPopup)
                    .ToString(CultureInfo.InvariantCulture));

            ResetCache();
            AppSettings.AppEvents.RaiseSettingsChanged(UnifiedSurfaceKey);
        }

        /// <summary>
        /// Clears the three validity flags and timestamps but keeps the cached values and the
        /// schema flag. Values are ignored while their flag is false.
        /// </summary>
        public static void ResetCache()
        {
            lock (SyncRoot)
            {
                _levelCached = false;
                _cacheUtc = DateTime.MinValue;
                _touchCached = false;
                _touchCacheUtc = DateTime.MinValue;
                _unifiedCached = false;
                _unifiedCacheUtc = DateTime.MinValue;
            }
        }

        private static void CacheLevel(DaqiqInvoiceTotalsLevel level)
        {
            lock (SyncRoot)
            {
                _cachedLevel = level;
                _levelCached = true;
                _cacheUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Parses with the invariant culture. Null, DBNull or text such as "abc" gives the
        /// fallback, and "3" gives 3.
        /// </summary>
        private static int ToInt(object v, int fallback)
        {
            if (v == null || v is DBNull) return fallback;
            if (!int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return fallback;
            return n;
        }

        /// <summary>The settings table the repository checks, as DaqiqSettingsService reads it; its key is its id.</summary>
        private static class DaqiqDatabaseSchema
        {
            public const string SettingsTable = "ss_system_settings";
            public const string SettingIdColumn = "setting_key";
            public const string SettingKeyColumn = "setting_key";
            public const string SettingValueColumn = "setting_value";
            public const string SettingUpdatedAtColumn = "updated_at";
        }

        /// <summary>Result codes of refused writes; hidden texts, so each holds its own name.</summary>
        private static class DaqiqOperationResultCodes
        {
            public const string AuthenticationRequired = nameof(AuthenticationRequired);
            public const string InvalidSettingValue = nameof(InvalidSettingValue);
        }
    }
}
