/*
 * Blocks SQL writes to a fixed list of master tables when this station is a locked branch of
 * hybrid sync. GuardMasterWrite is the entry point. It skips the check while the current thread
 * holds a bypass scope, then tests the statement against MasterWriteRegex, and only then asks
 * IsBranchLocked. IsBranchLocked keeps its answer for 30 seconds per DaqiqDatabaseContext.Epoch.
 * It gets that answer from ComputeBranchLocked, which reads HybridSyncConfig through a separate
 * 30-second cache and compares the current connection with the persisted cloud connection. All
 * shared caches are guarded by CfgSync, and InvalidateConfigCache resets them so the next check
 * reads everything again.
 */
using System;
using System.Text.RegularExpressions;

namespace RalveDor.Classes
{
    /// <summary>
    /// يمنع الكتابة على الجداول الرئيسية (MASTER) في النسخ الهجينة التي لا
    /// تحمل دور Master.
    /// </summary>
    public static class HybridMasterDataPolicy
    {
        // الإعداد يُقرأ مع تخزين مؤقت لمدة ٣٠ ثانية.
        private static HybridSyncConfig _cfgCache;
        /// <summary>
        /// Paired with _cfgCache; the MinValue start and reset value make the elapsed time exceed
        /// 30 seconds until a real load stamps it.
        /// </summary>
        private static DateTime _cfgCacheAt = DateTime.MinValue;
        private static readonly object CfgSync = new object();

        /// <summary>
        /// Cached IsBranchLocked answer, reused only while the stored epoch equals the current
        /// DaqiqDatabaseContext.Epoch and it is at most 30 seconds old; -1 is the empty marker also
        /// restored by InvalidateConfigCache.
        /// </summary>
        private static bool _lockedCacheValue;
        private static DateTime _lockedCacheAt = DateTime.MinValue;
        private static long _lockedCacheEpoch = -1L;

        /// <summary>
        /// Matches only a statement that begins, after optional whitespace, with INSERT [INTO],
        /// UPDATE, DELETE FROM, REPLACE [INTO] or INSERT IGNORE [INTO], an optional backtick, then
        /// a listed table ending at a word boundary. For example, "update `Locations` set ..."
        /// matches case-insensitively, while "UPDATE LocationsArchive ..." does not, because of \b,
        /// and neither does a statement opening with WITH.
        /// </summary>
        private static readonly Regex MasterWriteRegex = new Regex(
            @"^\s*(INSERT\s+(INTO\s+)?|UPDATE\s+|DELETE\s+FROM\s+|REPLACE\s+(INTO\s+)?|INSERT\s+IGNORE\s+(INTO\s+)?)`?(ENGINEER_TAB|COMMHUB_TAB|UNIVERSITIESCLG_TAB|NATIONAL_ID|STATION_ID_TAB|BRANCH_ID_TAB|DepartmentHead|Locations|POLL_CATEGORIES_TAB|POLL_TYPES_TAB|POLL_AGE_RANGES_TAB|POLL_QUOTA_SEX_DISTRIBUTION_TAB|POLL_NUMBERING_PLANS_TAB|POLLING_CALENDAR_MASTER|POLL_CATEGORY_ELIGIBILITY_TAB|ELIGIBILITY_RULES_TAB|ELIGIBILITY_PROCEDURE_LINKS_TAB|POLLING_PROCEDURE_TYPE_TAB|HYBRID_WORKFORCE_ACCOUNTS|NATIONAL_ID_TYPE_TAB)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>نطاق يتجاوز حماية الكتابة مؤقتاً على الخيط الحالي.</summary>
        private sealed class BypassDepthScope : IDisposable
        {
            /// <summary>
            /// Each new scope raises the calling thread's depth by one, so nested scopes stack.
            /// Dispose must run on the same thread to undo it.
            /// </summary>
            public BypassDepthScope() { _bypassDepth++; }
            public void Dispose()
            {
                // The check keeps the counter from going below zero.
                if (_bypassDepth > 0) _bypassDepth--;
            }
        }

        /// <summary>
        /// Each thread has its own counter starting at zero, so a bypass on one thread never
        /// relaxes the guard on another.
        /// </summary>
        [ThreadStatic]
        private static int _bypassDepth;

        /// <summary>
        /// Meant for a using block; GuardMasterWrite returns early while the depth is above zero.
        /// </summary>
        public static IDisposable BypassScope()
        {
            return new BypassDepthScope();
        }

        /// <summary>
        /// هل هذه المحطة فرع مقفول (مزامنة مفعّلة، ليست سيداً، ولها معرّف محطة،
        /// ولا تعمل على قاعدة السحابة نفسها)؟ تُخزَّن النتيجة ٣٠ ثانية لكل Epoch.
        /// </summary>
        public static bool IsBranchLocked
        {
            get
            {
                // The epoch is read before the lock; any change in it makes the cached answer
                // stale regardless of its age.
                long now = DaqiqDatabaseContext.Epoch;
                lock (CfgSync)
                {
                    if (_lockedCacheEpoch == now && (DateTime.Now - _lockedCacheAt).TotalSeconds <= 30)
                        return _lockedCacheValue;
                }
                // Computed outside the lock, so concurrent callers may each compute; whichever
                // stores last wins.
                var v = ComputeBranchLocked();
                lock (CfgSync)
                {
                    _lockedCacheValue = v;
                    _lockedCacheAt = DateTime.Now;
                    _lockedCacheEpoch = now;
                }
                return v;
            }
        }

        /// <summary>
        /// True only when sync is enabled, the station is not master, it has a station ID, and the
        /// current database is not the persisted cloud backend.
        /// </summary>
        private static bool ComputeBranchLocked()
        {
            HybridSyncConfig cfg;
            lock (CfgSync)
            {
                // Reload when nothing is cached or the cached copy is older than 30 seconds.
                if (_cfgCache == null || (DateTime.Now - _cfgCacheAt).TotalSeconds > 30)
                {
                    _cfgCache = HybridSyncConfig.Load();
                    _cfgCacheAt = DateTime.Now;
                }
                cfg = _cfgCache;
            }
            // For example, Enabled=true, IsMaster=false, StationID blank gives false, so nothing
            // is locked.
            if (!cfg.Enabled || cfg.IsMaster || string.IsNullOrWhiteSpace(cfg.StationID))
                return false;
            // التشغيل على قاعدة السيد المركزية نفسها يبقى متاحاً.
            if (SameStationAsPersistedMasterBackend(cfg))
                return false;
            // A failed probe returns false from the helper, so a branch whose probe fails stays
            // locked.
            return true;
        }

        // هل الاتصال الحالي هو نفسه اتصال السحابة المحفوظ في الإعدادات؟
        private static string _sameDbCacheKey;
        /// <summary>
        /// Answer cached for _sameDbCacheKey; a failure flag keeps repeated probe errors from being
        /// logged again.
        /// </summary>
        private static bool _sameDbCacheValue;
        private static bool _sameDbProbeFailureLogged;

        private static bool SameStationAsPersistedMasterBackend(HybridSyncConfig cfg)
        {
            try
            {
                var current = new DatabaseAccess();
                // The key combines the current connection's cache key with the cloud profile name,
                // so changing either forces a fresh probe.
                var key = current.ConnectionCacheKey + "|" + (cfg.CloudProfileName ?? string.Empty);
                lock (CfgSync)
                {
                    // لا وقت انتهاء: الاتصال أو الملف الشخصي المحفوظ يغيّر المفتاح.
                    if (string.Equals(_sameDbCacheKey, key, StringComparison.Ordinal))
                        return _sameDbCacheValue;
                }
                // A blank cloud connection string means "not the same", without building a second
                // DatabaseAccess.
                var cs = cfg.ResolveCloudConnectionString();
                var isSame = !string.IsNullOrWhiteSpace(cs) &&
                             string.Equals(current.ConnectionCacheKey,
                                 new DatabaseAccess(cs).ConnectionCacheKey,
                                 StringComparison.Ordinal);
                lock (CfgSync)
                {
                    _sameDbCacheKey = key;
                    _sameDbCacheValue = isSame;
                    // Clearing the flag after a successful probe lets the next failure be logged
                    // again.
                    _sameDbProbeFailureLogged = false;
                }
                return isSame;
            }
            catch (Exception ex)
            {
                // يُسجَّل الخطأ مرة واحدة فقط حتى ينجح الفحص مجدداً.
                bool first;
                lock (CfgSync)
                {
                    first = !_sameDbProbeFailureLogged;
                    _sameDbProbeFailureLogged = true;
                }
                if (first)
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(
                        ex, RalveDor.Models.DaqiqErrorCategory.Integration,
                        nameof(SameStationAsPersistedMasterBackend), null,
                        "تشغيل عملية النسخ الاحتياطي.", "راجع ملف C:\\RalveDor_Debug.txt للتفاصيل الفنية.", null, null, null,
                        RalveDor.Models.DaqiqErrorSeverity.Error);
                // Not caching the failure means the probe is retried on the next call.
                return false;
            }
        }

        /// <summary>يبطل الذاكرة المؤقتة ويعيد القراءة عند التحقق التالي.</summary>
        public static void InvalidateConfigCache()
        {
            // Clearing the epoch and timestamp is enough to force recomputation; the stale
            // _lockedCacheValue is never read in that state.
            lock (CfgSync)
            {
                _cfgCache = null;
                _cfgCacheAt = DateTime.MinValue;
                _sameDbCacheKey = null;
                _sameDbCacheValue = false;
                _lockedCacheAt = DateTime.MinValue;
                _lockedCacheEpoch = -1L;
            }
        }

        /// <summary>
        /// Cheap checks come first, so SQL that does not match the regex never triggers a config
        /// load or database probe. A match on a locked branch throws InvalidOperationException.
        /// </summary>
        public static void GuardMasterWrite(string sql)
        {
            if (_bypassDepth > 0) return;
            if (string.IsNullOrWhiteSpace(sql)) return;
            if (!MasterWriteRegex.IsMatch(sql)) return;
            if (!IsBranchLocked) return;
            throw new System.InvalidOperationException(
                "تعذّر حفظ هذه العملية من نسخة لا تحمل صلاحية السيد. فعّل «المحطة سيد (master)» من شاشة الإعدادات أولاً، أو استخدم مسار النسخة السيد العام.");
        }
    }
}
