/*
 * Reads and writes rows of ss_system_settings by key, using a case-insensitive in-memory cache
 * with a 60-second lifetime that is refilled by one bulk SELECT of the whole table. Reads go
 * through GetString, which the typed getters parse with invariant culture. A read returns the
 * caller's fallback when the key is absent or the database cannot be read. Writes go through Set
 * or SaveBatch, which read the stored value first, skip unchanged values, let ThrowIfChangeRefused
 * veto guarded keys, upsert the row, then invalidate the cache before raising change
 * notifications. Audit entries mask the values of keys whose names end in a secret suffix, and the
 * global using makes the class reachable as MelroliaSettingsService too.
 */
global using MelroliaSettingsService = RalveDor.Models.DaqiqSettingsService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Invoice;
using RalveDor.AppSettings;
using RalveDor.Classes;

namespace RalveDor.Models
{
    /// <summary>
    /// واجهة القراءة/الكتابة الموحّدة للإعدادات (ss_system_settings).
    /// القيم تُقرأ بالكاش (يُلغى بـ Invalidate عند أي حفظ) ويُرجع fallback عند غياب المفتاح.
    /// </summary>
    public static class DaqiqSettingsService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string InterestAmortizationModeKey = nameof(InterestAmortizationModeKey);
        // The VAT rows under the names the invoice services read them by.
        public const string KeyVatRate = DaqiqSettingKeys.VatRatePercent;
        public const string KeyPricesIncludeVat = DaqiqSettingKeys.VatPricesIncludeTax;
        /// <summary>
        /// KeyVatDefaultRatePercent and KeyVatPricesIncludeTax are second names for the same two
        /// rows as KeyVatRate and KeyPricesIncludeVat, so either name reads and writes one stored
        /// value.
        /// </summary>
        public const string KeyVatDefaultRatePercent = DaqiqSettingKeys.VatRatePercent;
        public const string KeyVatPricesIncludeTax = DaqiqSettingKeys.VatPricesIncludeTax;
        /// <summary>Setting rows named by the posting lock and installment services.</summary>
        public const string KeyPostingLockDate = DaqiqSettingKeys.PostingLockDate;
        public const string KEY_MIN_INSTALLMENT = DaqiqSettingKeys.InstallmentsMinInstallmentBC;

        /// <summary>
        /// One cached read. Exists=false records that the key was looked up and found absent, so
        /// GetString returns the fallback without querying again until LoadedAt is 60 seconds old.
        /// </summary>
        private sealed class CacheEntry
        {
            public string Value;
            public bool Exists;
            public DateTime LoadedAt;
        }

        /// <summary>
        /// Guards Cache and _tableLoadedAtUtc; it is held only for in-memory work and never across
        /// a database call.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "VatRate" and "vatrate" share one entry; the bulk
        /// load uses the same comparer and trims keys, so both read paths agree.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> Cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lifetime of single entries and of the whole-table load alike; a value changed elsewhere
        /// shows up here within at most this long.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);

        /// <summary>
        /// وقت آخر تحميل كامل لجدول ss_system_settings. عند تعذر القراءة تُرجع
        /// القراءات القيم الافتراضية ويُسجَّل الخطأ مرة واحدة.
        /// </summary>
        private static DateTime _tableLoadedAtUtc = DateTime.MinValue;
        /// <summary>
        /// A 0/1 flag held as an int so Interlocked can flip it: set by the first failed read so
        /// the error is logged once, cleared after any successful read so a later outage is logged
        /// again.
        /// </summary>
        private static int _settingsUnavailableLogged;

        /// <summary>
        /// Registers a callback under the "SettingsData" name that clears every entry, so when
        /// DaqiqDatabaseContext runs it the next read reloads the full table.
        /// </summary>
        static DaqiqSettingsService()
        {
            DaqiqDatabaseContext.Register("SettingsData", () =>
            {
                Invalidate(null);
            });
        }

        private static void LogSettingsUnavailable(Exception ex, string errorCode)
        {
            // Exchange returns the old flag, so a second failure sees 1 and returns, and a
            // continuing outage yields one log entry instead of one per read.
            if (Interlocked.Exchange(ref _settingsUnavailableLogged, 1) == 1) return;
            DaqiqErrorHandling.TryLogException(
                ex,
                DaqiqErrorCategory.Database,
                errorCode,
                sourceService: "SettingsData",
                entityName: "ss_system_settings",
                severity: DaqiqErrorSeverity.Error);
        }
        private static void ResetSettingsUnavailable()
        {
            Interlocked.Exchange(ref _settingsUnavailableLogged, 0);
        }

        /// <summary>
        /// A null or blank key clears every entry, while a named key drops only that entry.
        /// </summary>
        public static void Invalidate(string key = null)
        {
            lock (SyncRoot)
            {
                if (string.IsNullOrWhiteSpace(key)) Cache.Clear();
                else Cache.Remove(key);
                // أي تغيير في مفتاح واحد = أعد سحب الجدول بالكامل عند القراءة التالية
                _tableLoadedAtUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// سحب الجدول كاملاً (قراءة واحدة مجمّعة) وتخزينها بالكاش. آمن عند غياب الجدول.
        /// يجب ألا ينادى تحت SyncRoot — لأن الاستعلام قد يفتح اتصالاً (قفل عكسي).
        /// </summary>
        private static void EnsureLoaded()
        {
            // Freshness is checked under the lock, but the lock is released before querying; two
            // threads arriving together may both load, and the later one overwrites the cache with
            // an equally fresh copy.
            lock (SyncRoot)
            {
                if ((DateTime.UtcNow - _tableLoadedAtUtc) < CacheTtl) return;
            }

            // Without an applied database the timestamp stays old, so GetString moves to its
            // per-key path, which checks the same flag and returns the fallback.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                return;
            }

            Dictionary<string, string> loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    DataTable table = db.GetData("SELECT setting_key, setting_value FROM ss_system_settings", null);
                    if (table != null)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            string k = Convert.ToString(row["setting_key"]);
                            if (string.IsNullOrWhiteSpace(k)) continue;
                            // A NULL setting_value is kept as a present key with a null value, so
                            // GetString returns null for it rather than the fallback; keys
                            // differing only in case or surrounding spaces collapse to the last
                            // row read.
                            loaded[k.Trim()] = row["setting_value"] == DBNull.Value ? null : Convert.ToString(row["setting_value"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // جدول غير موجود/تعذر القراءة: نظام جديد أو قاعدة بلا تطبيق — نُكمل بالافتراضيات
                LogSettingsUnavailable(ex, "EnsureLoaded");
                // Returning before the swap keeps the old entries and the old timestamp, so the
                // next read tries the load again.
                return;
            }

            ResetSettingsUnavailable();

            lock (SyncRoot)
            {
                // The cache is rebuilt from scratch, so keys removed from the table since the last
                // load disappear, and negative entries from single-key lookups are dropped as
                // well.
                Cache.Clear();
                DateTime now = DateTime.UtcNow;
                foreach (var kv in loaded)
                {
                    Cache[kv.Key] = new CacheEntry { Value = kv.Value, Exists = true, LoadedAt = now };
                }
                // The timestamp is set after the entries inside the same lock, so a reader that
                // sees it as fresh also sees the matching entries.
                _tableLoadedAtUtc = now;
            }
        }

        // لواحق مفاتيح الإعدادات الحسّاسة — تُخفى قيمها في سجل التدقيق.
        private static readonly string[] SecretKeySuffixes = new[]
        {
            "Password", "Passwd", "Secret", "Token", "ApiKey", "ConnectionString"
        };

        /// <summary>مفاتيح يخضع تغييرها لفحص حارس الأنماط قبل الحفظ.</summary>
        private static readonly HashSet<string> ModeGuardedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            SettingKeys.CostValuation.Policy,
            SettingKeys.Accounting.CostingMethod,
            SettingKeys.Accounting.WarehouseMode,
            SettingKeys.Inventory.LotTrackingMode,
        };

        /// <summary>
        /// Case-insensitive suffix test on the trimmed key: "SmtpPassword" and "cloud_apikey"
        /// match, "PasswordHint" does not, and null or blank returns false.
        /// </summary>
        public static bool IsSecretKey(string key)
        {
            string k = (key ?? string.Empty).Trim();
            if (k.Length == 0) return false;
            foreach (string suffix in SecretKeySuffixes)
            {
                if (k.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only the length survives: a 6-character value becomes MaskedPrefix + "6" + MaskedSuffix,
        /// and null and empty both become NullOrEmpty.
        /// </summary>
        private static string Mask(string value)
        {
            return string.IsNullOrEmpty(value)
                ? DaqiqAppContracts.Setting.NullOrEmpty
                : DaqiqAppContracts.Setting.MaskedPrefix + value.Length.ToString(CultureInfo.InvariantCulture) + DaqiqAppContracts.Setting.MaskedSuffix;
        }

        /// <summary>
        /// Lookup order is a fresh cache entry, then the freshly loaded table, where an absent key
        /// means fallback, then a single-key query whose result is cached for 60 seconds, found or
        /// not. Example: table loaded at t=0 without key X; reading X at t=30 gives the fallback
        /// with no query, and at t=70 EnsureLoaded reloads first.
        /// </summary>
        public static string GetString(string key, string fallback = null)
        {
            // Null or blank keys never reach the cache or the database.
            if (string.IsNullOrWhiteSpace(key)) return fallback;

            // جلب جماعي كسول لكل الجدول — مرة واحدة كل 60 ثانية
            EnsureLoaded();

            lock (SyncRoot)
            {
                CacheEntry hit;
                if (Cache.TryGetValue(key, out hit) && (DateTime.UtcNow - hit.LoadedAt) < CacheTtl)
                {
                    return hit.Exists ? hit.Value : fallback;
                }

                // Loaded table fresh and key absent -> default value wins, do not re-query.
                if ((DateTime.UtcNow - _tableLoadedAtUtc) < CacheTtl)
                {
                    return fallback;
                }
            }

            string value = null;
            bool exists = false;
            // Reached only when the table load did not complete, because the database is not
            // applied or the bulk read failed.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                return fallback;
            }
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    DataTable table = db.GetData(
                        "SELECT setting_value FROM ss_system_settings WHERE setting_key=@k LIMIT 1",
                        new MySqlParameter[] { new MySqlParameter("@k", MySqlDbType.VarChar) { Value = key } });
                    if (table != null && table.Rows.Count > 0)
                    {
                        exists = true;
                        // As in the bulk load, a row holding NULL counts as existing and yields
                        // null.
                        value = table.Rows[0][0] == DBNull.Value ? null : Convert.ToString(table.Rows[0][0]);
                    }
                }
            }
            catch (Exception ex)
            {
                // تعذر القراءة: قاعدة بلا التطبيق — الافتراضي هو المعمول به
                LogSettingsUnavailable(ex, "GetKey");
                // Nothing is cached on failure, so every later read repeats this query.
                return fallback;
            }

            ResetSettingsUnavailable();

            lock (SyncRoot)
            {
                // Misses are stored too, with Exists=false, which stops repeated queries for a
                // missing key during the next 60 seconds.
                Cache[key] = new CacheEntry { Value = value, Exists = exists, LoadedAt = DateTime.UtcNow };
            }

            return exists ? value : fallback;
        }

        public static int GetInt(string key, int fallback = 0)
        {
            int parsed;
            // Invariant culture with NumberStyles.Integer: "42" and " -7 " parse, while "1,000" or
            // "4.0" fail and give the fallback; a missing key arrives as null and also gives the
            // fallback.
            return int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        public static decimal GetDecimal(string key, decimal fallback = 0M)
        {
            decimal parsed;
            // NumberStyles.Number with invariant culture takes '.' as the decimal point and ',' as
            // a group separator, so "1,234.50" reads as 1234.50.
            return decimal.TryParse(GetString(key), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        public static bool GetBool(string key, bool fallback = false)
        {
            string raw = GetString(key);
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            raw = raw.Trim();
            // The contract's own true/false tokens are matched exactly and case-sensitively first;
            // other text goes to bool.TryParse, which accepts "true" or "FALSE" in any case, and
            // anything unrecognised yields the fallback.
            if (raw == DaqiqAppContracts.Setting.BooleanTrue) return true;
            if (raw == DaqiqAppContracts.Setting.BooleanFalse) return false;
            bool parsed;
            return bool.TryParse(raw, out parsed) ? parsed : fallback;
        }

        public static T GetEnum<T>(string key, T fallback) where T : struct, System.Enum
        {
            T parsed;
            // TryParse ignores case and also accepts numeric text, so "99" parses even when no
            // member has that value; IsDefined rejects it, as it does combined flag values, and
            // the fallback is returned.
            if (Enum.TryParse(GetString(key), true, out parsed) && Enum.IsDefined(typeof(T), parsed))
            {
                return parsed;
            }
            return fallback;
        }

        /// <summary>حفظ دفعة مفاتيح في معاملة واحدة مع سجل تدقيق لكل مفتاح تغيّر فعلاً.</summary>
        internal static void SaveBatch(System.Collections.Generic.IDictionary<string, string> values, int userId, string reason)
        {
            // One connection and one transaction cover the whole batch, and the audit rows go
            // through the same db, so they commit or roll back together with the values.
            using (DatabaseAccess db = new DatabaseAccess())
            {
                db.InTransaction(() =>
                {
                    foreach (var kv in values)
                    {
                        object prev = db.ExecuteScalar(
                            "SELECT setting_value FROM ss_system_settings WHERE setting_key=@k LIMIT 1",
                            new MySqlParameter("@k", kv.Key));
                        string previous = (prev == null || prev == DBNull.Value) ? null : Convert.ToString(prev);
                        // ExecuteScalar gives null for a missing row and DBNull for a stored NULL,
                        // so only an existing row whose text is ordinally equal is skipped; a
                        // stored NULL matches a null new value.
                        if (prev != null && string.Equals(previous, kv.Value, StringComparison.Ordinal)) continue;

                        // الرفض يُسقط الدفعة كلها داخل المعاملة.
                        ThrowIfChangeRefused(kv.Key, previous, kv.Value);

                        // On first insert the reason goes into description; on an existing row
                        // only setting_value and updated_at change, so description keeps the first
                        // reason.
                        db.RunSql(
                            @"INSERT INTO ss_system_settings (setting_key, setting_value, setting_type, is_editable, description, updated_at)
                              VALUES (@k, @v, 'string', 1, @r, NOW())
                              ON DUPLICATE KEY UPDATE setting_value=@v, updated_at=NOW();",
                            new MySqlParameter("@k", kv.Key),
                            new MySqlParameter("@v", kv.Value),
                            new MySqlParameter("@r", reason));

                        // For secret keys the audit text holds only the masked lengths of the old
                        // and new values.
                        new AuditTrailService(db).Log(
                            DaqiqAppContracts.AuditModule.ApplicationSettings, DaqiqAppContracts.AuditAction.Update, kv.Key,
                            DaqiqAppContracts.Setting.UpdateOldNewReasonPrefix + (IsSecretKey(kv.Key) ? Mask(previous) : (previous ?? DaqiqAppContracts.Setting.NoPreviousValue)) + DaqiqAppContracts.Setting.UpdateNewSeparator + (IsSecretKey(kv.Key) ? Mask(kv.Value) : kv.Value) + DaqiqAppContracts.Setting.UpdateReasonSeparator + reason,
                            userId);
                    }
                });
            }

            // Placed after the transaction block, so a listener reading back through GetString
            // triggers a full reload instead of seeing cached values.
            Invalidate(null);
            // Every key in the batch is announced, including keys skipped as unchanged.
            foreach (var kv in values)
            {
                DaqiqModeGuardService.NotifySettingChanged(kv.Key);
                AppEvents.RaiseSettingsChanged(kv.Key);
            }
        }

        /// <summary>Set without a stated reason.</summary>
        public static void Set(string key, string value, int userId)
        {
            // A null reason is stored as an empty description and audited as NoReasonGiven.
            Set(key, value, userId, null);
        }
        /// <summary>Writes one value for the signed-in user, with no reason text.</summary>
        public static void SetValue(string key, object value) =>
            Set(key, value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), App.AppSettings2.Default.CurrentUserID, null);

        /// <summary>
        /// كتابة قيمة واحدة + سجل تدقيق (قديم/جديد/سبب/مستخدم) — لا يُحفظ إلا عند تغيّر فعلي.
        /// </summary>
        public static void Set(string key, string value, int userId, string reason)
        {
            // Blank keys throw here, whereas GetString answers them with the fallback.
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException(DaqiqAppContracts.Setting.KeyRequired, nameof(key));

            string previous;
            using (DatabaseAccess db = new DatabaseAccess())
            {
                object prev = db.ExecuteScalar(
                    "SELECT setting_value FROM ss_system_settings WHERE setting_key=@k LIMIT 1",
                    new MySqlParameter("@k", MySqlDbType.VarChar) { Value = key });
                // ExecuteScalar returns null when no row exists and DBNull when the row holds
                // NULL, so exists separates a new key from an existing null value.
                bool exists = prev != null;
                previous = (prev == null || prev == DBNull.Value) ? null : Convert.ToString(prev);
                // An unchanged value returns before the upsert, the cache invalidation, the
                // notifications and the audit.
                if (exists && string.Equals(previous, value, StringComparison.Ordinal)) return;
                // مفاتيح السنة/الفترة النشطة تُفحص حتى عند إنشائها لأول مرة.
                if (exists || string.Equals(key, SettingKeys.Accounting.ActiveYear, StringComparison.OrdinalIgnoreCase) || string.Equals(key, SettingKeys.Accounting.ActivePeriod, StringComparison.OrdinalIgnoreCase))
                {
                    ThrowIfChangeRefused(key, previous, value);
                }

                // description receives the reason only when the row is first inserted; an existing
                // row keeps its description, and only setting_value and updated_at change.
                db.RunSql(
                    @"INSERT INTO ss_system_settings (setting_key, setting_value, setting_type, is_editable, description, updated_at)
                      VALUES (@k, @v, 'string', 1, @r, NOW())
                      ON DUPLICATE KEY UPDATE setting_value=@v, updated_at=NOW();",
                    new MySqlParameter("@k", MySqlDbType.VarChar) { Value = key },
                    new MySqlParameter("@v", MySqlDbType.VarChar) { Value = (object)value ?? DBNull.Value },
                    new MySqlParameter("@r", MySqlDbType.VarChar) { Value = reason ?? string.Empty });
            }

            // Invalidated before any notification, so listeners that read through GetString reload
            // from the table and see the new value instead of a cached one.
            Invalidate(key);
            // Gets the value read before the write, together with the key.
            VatRateHistoryService.OnSettingWritten(key, previous, userId);
            DaqiqModeGuardService.NotifySettingChanged(key);
            AppEvents.RaiseSettingsChanged(key);

            try
            {
                // Internal counters and flags leave here, after the value has been saved and
                // announced, so they leave no audit rows.
                if (IsSystemInternalAuditKey(key)) return;

                bool secret = IsSecretKey(key);
                // For secret keys both sides are masked, so the log shows only lengths.
                string oldForLog = !secret ? (previous ?? DaqiqAppContracts.Setting.NoPreviousValue) : Mask(previous);
                string newForLog = !secret ? (value ?? DaqiqAppContracts.Setting.NullOrEmpty) : Mask(value);
                new AuditTrailService().Log(
                    DaqiqAppContracts.AuditModule.ApplicationSettings, DaqiqAppContracts.AuditAction.Update, key,
                    DaqiqAppContracts.Setting.UpdateOldNewReasonPrefix + oldForLog + DaqiqAppContracts.Setting.UpdateNewSeparator + newForLog + DaqiqAppContracts.Setting.UpdateReasonSeparator + (reason ?? DaqiqAppContracts.Setting.NoReasonGiven),
                    userId);
            }
            catch (Exception auditEx)
            {
                // لا نُسقط حفظ الإعدادات بسبب فشل التدقيق — لكن نُسجّل الخطأ.
                DaqiqErrorHandling.TryLogException(
                    auditEx,
                    DaqiqErrorCategory.Database,
                    DaqiqAppErrorCodes.AUDIT_WRITE_FAILED,
                    null,
                    "SettingsData",
                    "Set",
                    null,
                    DaqiqAppContracts.AuditAction.Update,
                    key,
                    DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Throws instead of returning a result, so callers stop before their upsert runs.
        /// </summary>
        private static void ThrowIfChangeRefused(string key, string previous, string value)
        {
            // قفل الإعداد الأول: لا تُكتب السنة/الفترة النشطة قبل إتمام الإعداد إلا بجلسة مطوّر مفتوحة.
            if (string.Equals(key, SettingKeys.Accounting.ActiveYear, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, SettingKeys.Accounting.ActivePeriod, StringComparison.OrdinalIgnoreCase))
            {
                // Refused only when both conditions hold: no unlocked developer session, and
                // initial setup still locked.
                if (!DaqiqDeveloperGate.IsSessionUnlocked && DaqiqFirstRunService.IsInitialSetupLocked)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(DaqiqAppContracts.Setting.FirstRunLockMessage));
                }
            }

            // مفاتيح الأنماط المحمية: يقرّر حارس الأنماط قبول التغيير أو رفضه.
            if (!ModeGuardedKeys.Contains(key ?? string.Empty)) return;
            // Only keys in ModeGuardedKeys reach the guard; a Refused verdict becomes
            // DaqiqModeChangeRefusedException carrying the guard's message, and any other verdict
            // lets the write go ahead.
            DaqiqModeVerdict verdict = DaqiqModeGuardService.Evaluate(key, previous, value);
            if (verdict.Kind == DaqiqModeVerdictKind.Refused)
            {
                throw new DaqiqModeChangeRefusedException(key, verdict.MessageAr);
            }
        }

        /// <summary>
        /// مفاتيح يكتبها النظام داخلياً — لا تُسجَّل في سجل التدقيق.
        /// </summary>
        private static bool IsSystemInternalAuditKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            // Keys match exactly, ignoring case, or by prefix or suffix; for example
            // "provider_numbering_counter.X" and any key ending in
            // "_counter_rollover_acknowledged" are saved without an audit entry.
            return string.Equals(key, SettingKeys.Vat.AccountBound, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, SettingKeys.Vat.Applicable, StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("provider_numbering_counter.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("job_order_numbering.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("document_numbering_reseq.", StringComparison.OrdinalIgnoreCase)
                || key.EndsWith("_counter_rollover_acknowledged", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// حالة سياسة تكلفة البضاعة.
    /// </summary>
    public sealed class CostPolicyState
    {
        /// <summary>
        /// Policy is held as the DaqiqCostPolicyCode enum, while PreviousPolicyCode below is plain
        /// text, so comparing the two needs a conversion.
        /// </summary>
        public DaqiqCostPolicyCode Policy { get; set; }
        public bool IsLocked { get; set; }
        public DateTime? LockedAt { get; set; }
        public DateTime? EffectiveFrom { get; set; }

        public int? LastChangedBy { get; set; }
        public string LastChangeReason { get; set; }
        public string PreviousPolicyCode { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>
    /// نتيجة محاولة تغيير سياسة التكلفة.
    /// </summary>
    public sealed class CostPolicyChangeResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Factory methods: Ok sets Success to true and Fail sets it to false, each with the given
        /// message.
        /// </summary>
        public static CostPolicyChangeResult Ok(string msg) => new CostPolicyChangeResult { Success = true, Message = msg };
        public static CostPolicyChangeResult Fail(string msg) => new CostPolicyChangeResult { Success = false, Message = msg };
    }
}
