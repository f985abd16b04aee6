/*
 * Keeps process-wide lookup DataTables (accounts, cash boxes, stores, units, item categories,
 * items, currencies, cost centers) in memory and hands every caller its own copy, and the global
 * using here lets the whole project also refer to the class as MelroliaLookupCacheService. Each
 * public getter passes a key, dependency groups, tables to fingerprint and a loader delegate to
 * GetOrLoad. GetOrLoad returns a recent entry directly, otherwise compares a cheap per-table
 * fingerprint with the stored one, and runs the loader only when they differ, when a group is
 * dirty in DaqiqCacheInvalidationService, or on forced reload. Shared state is the Entries
 * dictionary guarded by SyncRoot, plus Interlocked flags for prewarming and one-time copy-error
 * logging.
 */
global using MelroliaLookupCacheService = RalveDor.Classes.DaqiqLookupCacheService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Models;
using RalveDor.AppForms.Invoice;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// ذاكرة مؤقتة مركزية لجداول الـ Lookup الشائعة (عملاء/أصناف/مراكز تكلفة ...)
    /// مع إبطال عند تغيير البيانات (حفظ/تعديل/حذف).
    /// </summary>
    public static class DaqiqLookupCacheService
    {
        /// <summary>
        /// One cached lookup; entries are only created and replaced inside GetOrLoad under
        /// SyncRoot, while other methods reset LoadedUtc to DateTime.MinValue to force a
        /// fingerprint recheck.
        /// </summary>
        private sealed class CacheEntry
        {
            public DataTable Data;                                   // "Data" معامل اختصار للكاش المحمّل والمُخزَّن
            public DateTime LoadedUtc;                               // وقت آخر تحميل ناجح
            public string Fingerprint;                               // "Fingerprint" بصمة عدد/حدّ أدنى لتجنب تحميل كامل الجدول عند عدم التغيّير
            public string[] Groups;                                  // مجموعات التبعية لإبطال/تحديث الجداول ذات العلاقة
        }
        /// <summary>
        /// Every read or write of Entries and of an entry's fields happens while holding this lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "Stores|..." and "stores|..." share one entry.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> Entries =
            new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);  // "Entries" مخزن الذاكرة المؤقتة للبيانات
        /// <summary>
        /// Warms the invoice and POS lookups on a thread-pool task so the first screen open does
        /// not pay the load cost.
        /// </summary>
        public static void PrewarmInvoiceAndPosLookupsBackground()
        {
            // Only one prewarm runs at a time: the flag moves from 0 to 1 here, and a second call
            // made while it is 1 returns immediately.
            if (Interlocked.CompareExchange(ref _prewarmRunning, 1, 0) != 0)
                return;
            // Without an applied database there is nothing to load, so the flag is put back to 0
            // and the call ends.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                Interlocked.Exchange(ref _prewarmRunning, 0);
                return;
            }

            // The getters below run in sequence, each filling its Entries slot through GetOrLoad;
            // the schema probe and settings read come first, and the POS schema and catalog come
            // last.
            Task.Run(() =>
            {
                try
                {
                    DaqiqSchemaProbeCache.TableExists(new DatabaseAccess(), "currencies");
                    DaqiqSettingsService.GetBool("EnableMultiCurrency", false);
                    DaqiqLookupCacheService.GetStores();
                    DaqiqLookupCacheService.GetInvoiceAccounts();
                    DaqiqLookupCacheService.GetCashBoxes();
                    DaqiqLookupCacheService.GetCostCenters();
                    DaqiqLookupCacheService.GetCurrencies();
                    DaqiqLookupCacheService.GetItemCategories();
                    DaqiqLookupCacheService.GetUnits();
                    PosShiftService.EnsureSchema();
                    FrmInvoicePos.PrewarmDefaultPosCatalogCache();
                }
                catch (Exception )
                {
                }
                finally
                {
                    // Clearing the flag in finally lets a later call prewarm again even after an
                    // exception.
                    Interlocked.Exchange(ref _prewarmRunning, 0);
                }
            });
        }


        /// <summary>
        /// Sets every entry's load time to DateTime.MinValue, so the next read of each key skips
        /// the fast path and compares fingerprints, while the cached data stays available.
        /// </summary>
        public static void ExpireProbeWindow()
        {
            lock (SyncRoot)
            {
                foreach (KeyValuePair<string, CacheEntry> kv in Entries)
                {
                    if (kv.Value != null)
                        kv.Value.LoadedUtc = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Logs only the first failure for a key; later failures for the same key stay silent until
        /// a successful load (ClearFailure) or InvalidateAll removes it from FailingKeys.
        /// </summary>
        private static void ReportLoadFailure(Exception ex, string cacheKey, string context)
        {
            // TryAdd returns false when the key is already recorded, which suppresses the
            // duplicate log entry; a null key is tracked as the empty string.
            if (!FailingKeys.TryAdd(cacheKey ?? string.Empty, (byte)0))
                return;

            DaqiqErrorHandling.TryLogException(
                ex,
                DaqiqErrorCategory.Database,
                "Classes/DaqiqLookupCacheService.cs",
                null,
                "DaqiqLookupCacheService.Load",
                "فشل تحميل بيانات الذاكرة المؤقتة: " + (context ?? string.Empty),
                null,
                null,
                null,
                DaqiqErrorSeverity.Error);
        }
        /// <summary>
        /// Called after a successful load so the next failure of this key is logged again.
        /// </summary>
        private static void ClearFailure(string cacheKey)
        {
            byte removed;
            FailingKeys.TryRemove(cacheKey ?? string.Empty, out removed);
        }
        /// <summary>
        /// Used when no database is applied: returns a copy of whatever data the key last held, or
        /// an empty table if it was never loaded.
        /// </summary>
        private static DataTable GetStaleCopy(string cacheKey)
        {
            lock (SyncRoot)
            {
                CacheEntry entry;
                if (Entries.TryGetValue(cacheKey, out entry) && entry != null && entry.Data != null)
                    return SafeCopy(entry.Data, cacheKey + "|LookupCache.CopyStale");
            }
            return new DataTable();
        }

        /// <summary>
        /// With a 30-second probe window, both TTLs currently resolve to a 30-second fast-path
        /// window in GetOrLoad, because the smaller of the two values is taken.
        /// </summary>
        private static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan HeavyItemsTtl = TimeSpan.FromSeconds(90);
        /// <summary>إعادة فحص البصمة إذا مرّ هذا الوقت منذ آخر تحميل.</summary>
        private static readonly TimeSpan FingerprintProbeWindow = TimeSpan.FromSeconds(30);

        /// <summary>
        /// 1 while a prewarm task is running, 0 otherwise; changed only through Interlocked.
        /// </summary>
        private static int _prewarmRunning;

        /// <summary>
        /// Keys whose last load failed and were already logged; a concurrent dictionary because
        /// loads run outside SyncRoot.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> FailingKeys =
                new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Once set to 1 it is never reset, so SafeCopy logs at most one copy failure for the life
        /// of the process.
        /// </summary>
        private static int _copyFailureLogged;

        /// <summary>
        /// Registers InvalidateAll with DaqiqDatabaseContext under the same operation name used in
        /// the error logs, so that context can clear this cache.
        /// </summary>
        static DaqiqLookupCacheService()
        {
            DaqiqDatabaseContext.Register("DaqiqLookupCacheService.Load", InvalidateAll);
        }

        /// <summary>
        /// إبطال يدوي قسري لجميع بيانات الواجهة (عند تغيير قاعدة البيانات).
        /// </summary>
        public static void InvalidateAll()
        {
            // Dropping every entry means the next read of any key goes straight to a full load,
            // since there is no cached data left to compare fingerprints against.
            lock (SyncRoot)
            {
                Entries.Clear();
            }
            // A failure while clearing the POS catalog is ignored so the failing-keys reset below
            // still runs.
            try { FrmInvoicePos.InvalidatePosCatalogCache(); }
            catch { }
            // Forgetting the failing keys lets the first failure after the reset be logged again.
            FailingKeys.Clear();
        }

        // بصمة العلاقات (الأب/النوع) — تغيّر النوع يؤثر على قائمة الحسابات
        private static string RelationSignature()
        {
            // Appended to account cache keys, so a changed signature from ChartFamilyService
            // produces a different key and therefore a separate, freshly loaded entry.
            return "rel-v1" + ChartFamilyService.Signature();
        }
        /// <summary>
        /// Sub-accounts passed through the third argument true; the Unfiltered variant passes false
        /// and uses a key without the relation signature.
        /// </summary>
        public static DataTable GetInvoiceAccounts(bool forceReload = false)
        {
            return GetOrLoad(
                "invoice-accounts|accounts-v2" + RelationSignature(),
                new[] { "tbl_accs" },
                new[] { new TableDependency("tbl_accs", Col.ChartOfAccounts.PrimaryId) },
                delegate
                {
                    Account account = new Account();
                    account.Data_Get_LkpAcc_SubAccounts(null, false, true);
                    return account.Dt_Get_LkpAcc;
                },
                forceReload,
                DefaultTtl,
                "GetInvoiceAccounts");
        }
        public static DataTable GetInvoiceAccountsUnfiltered(bool forceReload = false)
        {
            return GetOrLoad(
                "invoice-accounts-all|accounts-v2",
                new[] { "tbl_accs" },
                new[] { new TableDependency("tbl_accs", Col.ChartOfAccounts.PrimaryId) },
                delegate
                {
                    Account account = new Account();
                    account.Data_Get_LkpAcc_SubAccounts(null, false, false);
                    return account.Dt_Get_LkpAcc;
                },
                forceReload,
                DefaultTtl,
                "GetInvoiceAccountsUnfiltered");
        }
        public static DataTable GetAllSubAccounts(bool forceReload = false)
        {
            return GetOrLoad(
                "all-sub-accounts|accounts-v2" + RelationSignature(),
                new[] { "tbl_accs" },
                new[] { new TableDependency("tbl_accs", Col.ChartOfAccounts.PrimaryId) },
                delegate
                {
                    Account account = new Account();
                    account.Data_Get_LkpAcc_All_Sub(null, false, true);
                    return account.Dt_Get_LkpAcc;
                },
                forceReload,
                DefaultTtl,
                "GetAllSubAccounts");
        }
        public static DataTable GetAllSubAccountsUnfiltered(bool forceReload = false)
        {
            return GetOrLoad(
                "all-sub-accounts-all|accounts-v2",
                new[] { "tbl_accs" },
                new[] { new TableDependency("tbl_accs", Col.ChartOfAccounts.PrimaryId) },
                delegate
                {
                    Account account = new Account();
                    account.Data_Get_LkpAcc_All_Sub(null, false, false);
                    return account.Dt_Get_LkpAcc;
                },
                forceReload,
                DefaultTtl,
                "GetAllSubAccountsUnfiltered");
        }
        /// <summary>
        /// Groups include the cash-box table, but the fingerprint covers only tbl_accs, so a change
        /// made only to the cash-box table is picked up through a dirty mark, forced reload or
        /// expiry rather than the fingerprint.
        /// </summary>
        public static DataTable GetCashBoxes(bool forceReload = false)
        {
            return GetOrLoad(
                "cash-boxes|cash-v2" + RelationSignature(),
                new[] { "tbl_accs", Tb.CashBox },
                new[] { new TableDependency("tbl_accs", Col.ChartOfAccounts.PrimaryId) },
                delegate
                {
                    Account account = new Account();
                    account.Data_Get_LkpAcc_CashBox(true);
                    return account.Dt_Get_LkpCashBox;
                },
                forceReload,
                DefaultTtl,
                "GetCashBoxes");
        }
        public static DataTable GetStores(bool forceReload = false)
        {
            return GetOrLoad(
                "stores|stores-v2",
                new[] { "stores" },
                new[] { new TableDependency("stores", Col.Stores.PrimaryId) },
                delegate
                {
                    Stores stores = new Stores();
                    stores.Data_Get_Lkp();
                    return stores.Dt_Get_Lkp;
                },
                forceReload,
                DefaultTtl,
                "GetStores");
        }
        public static DataTable GetUnits(bool forceReload = false)
        {
            return GetOrLoad(
                "units|units-v2",
                new[] { "units" },
                new[] { new TableDependency("units", RalveDor.Col.Units.IDUnit) },
                delegate
                {
                    Units units = new Units();
                    units.Data_Get_Lkp();
                    return units.Dt_Get_Lkp;
                },
                forceReload,
                DefaultTtl,
                "GetUnits");
        }
        public static DataTable GetItemCategories(bool forceReload = false)
        {
            return GetOrLoad(
                "item-categories|item-cat-v2",
                new[] { "items_category" },
                new[] { new TableDependency("items_category", Col.ItemsCategory.PrimaryId) },
                delegate
                {
                    Item item = new Item();
                    item.Data_Get_LkpCat();
                    return item.Dt_Categories;
                },
                forceReload,
                DefaultTtl,
                "GetItemCategories");
        }
        /// <summary>
        /// Depends on both items and item_units, so adding a unit to an item changes the
        /// fingerprint even when the items table is untouched.
        /// </summary>
        public static DataTable GetItemLookup(bool forceReload = false)
        {
            return GetOrLoad(
                "item-lookup|items-v2",
                new[] { "items", "units" },
                new[] {
                    new TableDependency("items", Col.Items.PrimaryId),
                    new TableDependency("item_units", RalveDor.Col.Units.IDUnit)
                },
                delegate
                {
                    Item item = new Item();
                    item.Data_Get_LkpItems();
                    return item.Dt_Get_LkpItem;
                },
                forceReload,
                DefaultTtl,
                "GetItemLookup");
        }
        /// <summary>
        /// Each combination of movement filter and store gets its own entry; for example
        /// includeItemsWithoutMovement = true and storeIdForFill = 4 produce a key ending in
        /// "|all|st:4", and a null store id gives the same key as 0.
        /// </summary>
        public static DataTable GetItemsByStore(bool includeItemsWithoutMovement, int? storeIdForFill, bool forceReload = false)
        {
            // Uses the shorter HeavyItemsTtl and also fingerprints invoice_on_hand, so stock
            // movements invalidate the cached list.
            return GetOrLoad(
                string.Format(
                    "itemsbystore|items-store-v2|3|stock-inout-v1|{0}|st:{1}",
                    includeItemsWithoutMovement ? "all" : "movement",
                    storeIdForFill.GetValueOrDefault(0)),
                new[] { "items", "stores", "units" },
                new[] {
                    new TableDependency("items", Col.Items.PrimaryId),
                    new TableDependency("item_units", RalveDor.Col.Units.IDUnit),
                    new TableDependency("stores", Col.Stores.PrimaryId),
                    new TableDependency("invoice_on_hand", Col.Keys.PrimaryColumn)
                },
                delegate
                {
                    Item item = new Item();
                    item.Data_Get_Items_ByStore(includeItemsWithoutMovement, storeIdForFill);
                    return item.Dt_ItemsByStore;
                },
                forceReload,
                HeavyItemsTtl,
                "GetItemsByStore");
        }
        public static DataTable GetCurrencies(bool forceReload = false)
        {
            return GetOrLoad(
                "currencies|currency-v2",
                new[] { "currencies" },
                new[] { new TableDependency("currencies", Col.Currency.PrimaryId) },
                delegate
                {
                    // Loads currencies through MultiCurrencyUiService rather than a lookup class,
                    // with its own database access object.
                    MultiCurrencyUiService service = new MultiCurrencyUiService(new DatabaseAccess());
                    return service.GetCurrencies(true);
                },
                forceReload,
                DefaultTtl,
                "GetCurrencies");
        }
        public static DataTable GetCostCenters(bool forceReload = false)
        {
            return GetOrLoad(
                "cost-centers|cost-v2",
                new[] { "cost_center" },
                new[] { new TableDependency("cost_center", Col.CostCenter.IDCenter) },
                delegate
                {
                    CostCenter costCenter = new CostCenter();
                    costCenter.Data_Get_Lkp();
                    return costCenter.Dt_Get_Lkp;
                },
                forceReload,
                DefaultTtl,
                "GetCostCenters");
        }
        // Dependency groups by the names the screens use: the same table names the loaders above
        // register.
        public const string GroupAccounts = "tbl_accs";
        /// <summary>
        /// These constants are meant for HasDirtyGroups and InvalidateForTable; a group marked
        /// dirty makes every entry registered with it reload on its next read.
        /// </summary>
        public const string GroupStores = "stores";
        public const string GroupUnits = "units";
        public const string GroupItemCategories = "items_category";

        // The option lists the invoice screen warms up are the cached lookups above.
        public static DataTable GetAccountOptions() => GetInvoiceAccounts();
        /// <summary>
        /// These aliases share cache entries with the getters they call, so warming one also warms
        /// the other.
        /// </summary>
        public static DataTable GetStoreOptions() => GetStores();
        public static DataTable GetCostCenterOptions() => GetCostCenters();
        public static DataTable GetCurrencyOptions() => GetCurrencies();

        /// <summary>
        /// True when any of the given groups is marked dirty in the invalidation service; it does
        /// not look at or change the cached data here.
        /// </summary>
        public static bool HasDirtyGroups(params string[] groups)
        {
            return DaqiqCacheInvalidationService.IsAnyDirty(groups);
        }
        /// <summary>
        /// Only marks the group dirty; the actual reload happens on the next GetOrLoad for a key in
        /// that group, which clears the mark after storing new data.
        /// </summary>
        public static void InvalidateForTable(string logicalGroup, string reason)
        {
            DaqiqCacheInvalidationService.MarkDirty(logicalGroup, reason);
        }
        /// <summary>
        /// Decision order: no database returns a stale copy; then a fresh entry within the probe
        /// window is returned; then a matching fingerprint; otherwise the loader runs. forceReload
        /// and dirty groups skip both shortcuts but the fingerprint is still computed and stored.
        /// </summary>
        private static DataTable GetOrLoad(string cacheKey, string[] groups, TableDependency[] dependencies, Func<DataTable> loader, bool forceReload, TimeSpan ttl, string operationName)
        {
            if (loader == null)
                return new DataTable();

            // بدون اتصال نشط: إن وُجدت نسخة قديمة في الذاكرة نُرجعها بدلاً من كسر الواجهة
            if (!DatabaseAccess.IsDatabaseApplied)
                return GetStaleCopy(cacheKey);

            // A dirty group means a save, edit or delete was reported, so both the time window and
            // the fingerprint shortcut are bypassed.
            bool isDirty = DaqiqCacheInvalidationService.IsAnyDirty(groups);

            // نافذة الفحص السريع بعدد الصفوف — أقصرها أولاً
            TimeSpan probeWindow = ttl < FingerprintProbeWindow ? ttl : FingerprintProbeWindow;

            // سريع: استخدم النسخة المحلية في الذاكرة مباشرة إن لم تمرّ نافذة الفحص (منها Heavy) ولم يوجد تغيير معلوم
            if (!forceReload && !isDirty)
            {
                // An entry loaded 20 seconds ago is returned here without touching the database,
                // while one loaded 40 seconds ago falls through to the fingerprint check.
                lock (SyncRoot)
                {
                    CacheEntry fresh;
                    if (Entries.TryGetValue(cacheKey, out fresh) && fresh != null && fresh.Data != null
                        && DateTime.UtcNow - fresh.LoadedUtc <= probeWindow)
                        return SafeCopy(fresh.Data, cacheKey + "|LookupCache.CopyFresh");
                }
            }

            // Computed outside the lock because it queries the database; an empty result disables
            // the comparison below and leads to a full load.
            string fingerprint = ComputeFingerprint(dependencies, operationName + ".Fingerprint");

            // إذا عدم تغيير البصمة مع توفر نسخة محلية صالحة → استخدمها دون تحميل كامل
            if (!forceReload && !isDirty)
            {
                lock (SyncRoot)
                {
                    CacheEntry cached;
                    // An empty fingerprint never matches, so a failed fingerprint query always
                    // leads to the loader.
                    if (Entries.TryGetValue(cacheKey, out cached) && cached != null && cached.Data != null && !string.IsNullOrEmpty(fingerprint))
                    {
                        if (string.Equals(cached.Fingerprint ?? string.Empty, fingerprint, StringComparison.Ordinal))
                        {
                            // Resetting the load time after a matching fingerprint opens a new
                            // 30-second window without reloading the data.
                            cached.LoadedUtc = DateTime.UtcNow;
                            return SafeCopy(cached.Data, cacheKey + "|LookupCache.CopyFresh");
                        }
                    }
                }
            }

            // Recorded before the loader runs so the check after loading can tell whether another
            // thread stored newer data in the meantime.
            DateTime loadStartedUtc = DateTime.UtcNow;
            DataTable loaded = null;

            // الحمل الكامل فقط عند الحاجة
            using (DaqiqPerformanceScope.Begin(operationName + ".Load", 700))
            {
                try
                {
                    // A loader that returns null is stored as an empty table, so later reads do
                    // not reload it until the window or fingerprint says so.
                    loaded = loader() ?? new DataTable();
                    ClearFailure(cacheKey);
                }
                catch (Exception ex)
                {
                    // On failure the previous data, if any, is returned, so the screen keeps its
                    // last known list instead of an empty one.
                    ReportLoadFailure(ex, cacheKey, operationName + ".Load");
                    lock (SyncRoot)
                    {
                        CacheEntry stale;
                        if (Entries.TryGetValue(cacheKey, out stale) && stale != null && stale.Data != null)
                            return SafeCopy(stale.Data, cacheKey + "|LookupCache.CopyStaleError");
                    }

                    return new DataTable();
                }
            }

            lock (SyncRoot)
            {
                CacheEntry current;
                // If another thread stored or refreshed this entry after this load began, its data
                // is returned and this load's result is discarded.
                if (Entries.TryGetValue(cacheKey, out current) && current != null && current.Data != null
                    && current.LoadedUtc > loadStartedUtc)
                    return SafeCopy(current.Data, cacheKey + "|LookupCache.CopyFreshAfterLoad");

                // The cache keeps its own copy, so later changes to the loader's table or to
                // copies handed out do not change what is stored.
                Entries[cacheKey] = new CacheEntry
                {
                    Data = SafeCopy(loaded, cacheKey + "|LookupCache.StoreClone"),
                    LoadedUtc = DateTime.UtcNow,
                    Fingerprint = fingerprint ?? string.Empty,
                    Groups = groups ?? new string[0]
                };

                // Every other entry sharing a group with this one gets LoadedUtc reset, so its
                // next read compares fingerprints instead of trusting its time window.
                if (groups != null && groups.Length > 0)
                {
                    foreach (KeyValuePair<string, CacheEntry> kv in Entries)
                    {
                        if (kv.Key == cacheKey || kv.Value == null || kv.Value.Groups == null)
                            continue;
                        bool overlap = false;
                        foreach (string group in groups)
                        {
                            for (int index = 0; index < kv.Value.Groups.Length; index++)
                            {
                                // Group names compare with ordinal, case-sensitive matching,
                                // unlike the cache keys themselves.
                                if (string.Equals(kv.Value.Groups[index], group, StringComparison.Ordinal))
                                {
                                    overlap = true;
                                    break;
                                }
                            }
                            if (overlap)
                                break;
                        }
                        if (overlap)
                            kv.Value.LoadedUtc = DateTime.MinValue;
                    }
                    // The dirty marks are cleared only after new data is stored, so a failed load
                    // leaves them set and the next read tries again.
                    DaqiqCacheInvalidationService.ClearDirty(groups);
                }

                // Callers always get a copy, never the stored table, so editing a returned table
                // cannot corrupt the cache.
                return SafeCopy(Entries[cacheKey].Data, cacheKey + "|LookupCache.CopyReturn");
            }
        }

        /// <summary>
        /// Every table that goes into or out of Entries passes through here; a null source or a
        /// failed copy both yield an empty table instead of an exception.
        /// </summary>
        private static DataTable SafeCopy(DataTable source, string context)
        {
            if (source == null)
                return new DataTable();

            try
            {
                return source.Copy();
            }
            catch (Exception ex)
            {
                // نسخة DataTable تالفة بعد إعادة تحميل/التخلص من المصدر داخل أقفال الذاكرة
                if (Interlocked.Exchange(ref _copyFailureLogged, 1) == 0)
                {
                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.General,
                        "Classes/DaqiqLookupCacheService.cs",
                        null,
                        "DaqiqLookupCacheService.Load",
                        "فشل نسخ البيانات المخزّنة مؤقتاً: " + (context ?? string.Empty),
                        null,
                        null,
                        null,
                        DaqiqErrorSeverity.Error);
                }

                return new DataTable();
            }
        }
        /// <summary>
        /// One table to include in a fingerprint, with the id column whose maximum value is read.
        /// </summary>
        private struct TableDependency
        {
            public string TableName;
            public string IdColumn;
            public TableDependency(string tableName, string idColumn)
            {
                TableName = tableName;
                IdColumn = idColumn;
            }
        }
        /// <summary>
        /// Joins one part per dependency in the given order, e.g. "stores:12:4|units:30:30"; any
        /// change in any table's part changes the whole string.
        /// </summary>
        private static string ComputeFingerprint(TableDependency[] dependencies, string context)
        {
            if (dependencies == null || dependencies.Length == 0)
                return string.Empty;

            try
            {
                // One connection object is shared by all dependency queries of this fingerprint.
                DatabaseAccess db = new DatabaseAccess();
                List<string> parts = new List<string>();
                foreach (TableDependency t in dependencies)
                {
                    parts.Add(t.TableName + ":" + GetTableFingerprint(db, t.TableName, t.IdColumn));
                }

                return string.Join("|", parts.ToArray());
            }
            catch (MySqlException)
            {
                // Each of these caught database errors yields an empty fingerprint, which
                // GetOrLoad treats as "unknown" and answers with a full load; other exception
                // types are not caught here and reach the caller.
                return string.Empty;
            }
            catch (InvalidOperationException)
            {
                // قاعدة البيانات غير مهيأة بعد (أول تشغيل/لم يُختر اتصال)
                return string.Empty;
            }
            catch (TimeoutException)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns "0" for a missing table or column name; otherwise the result of the per-table
        /// query if it yields a value, else the generic max-id and row-count query.
        /// </summary>
        private static string GetTableFingerprint(DatabaseAccess db, string tableName, string idColumn)
        {
            if (db == null || string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(idColumn))
                return "0";

            // Backticks are stripped before the names are placed inside backtick-quoted
            // identifiers in the queries.
            string table = tableName.Replace("`", "").Trim();
            string column = idColumn.Replace("`", "").Trim();
            string fastQuery = GetFastFingerprintQuery(table, column);
            if (!String.IsNullOrEmpty(fastQuery))
            {
                try
                {
                    // A null or DBNull result falls through to the generic query below instead of
                    // being used as a fingerprint.
                    object value = db.ExecuteScalar(fastQuery);
                    if (value != null && value != DBNull.Value)
                        return Convert.ToString(value) ?? "0";
                }
                catch (MySqlException)
                {
                    // فشل الاستعلام السريع → نرجع للاستعلام الاعتيادي
                }
            }

            // For example a table whose highest id is 120 and which has 45 rows gives "120:45";
            // deleting one row and adding another changes both parts.
            string fallbackQuery = string.Format(
                "SELECT CONCAT(IFNULL(MAX(`{0}`),0), ':', COUNT(1)) FROM `{1}`",
                column, table);
            return Convert.ToString(db.ExecuteScalar(fallbackQuery)) ?? "0";
        }
        /// <summary>
        /// Returns a per-table string for the tables listed in the switch and null for any other
        /// table, which makes GetTableFingerprint go straight to the generic query.
        /// </summary>
        private static string GetFastFingerprintQuery(string tableName, string idColumn)
        {
            // The switch matches the lower-cased name, so "Items" and "items" take the same
            // branch, while the returned text keeps the original casing.
            string lower = tableName.ToLowerInvariant();
            switch (lower)
            {
                case "items":
                    return "1" + tableName + "_" + idColumn.ToLowerInvariant() + ":" + idColumn;
                case "units":
                    return "7" + tableName + "_" + idColumn.ToLowerInvariant() + ":" + idColumn;
                case "item_units":
                    return "0" + tableName + "_" + idColumn.ToLowerInvariant() + ":" + idColumn;
                case "invoice_on_hand":
                    return "9" + tableName + "_" + idColumn.ToLowerInvariant() + ":" + idColumn;
                case "tbl_accs":
                    return "2" + tableName + "_" + idColumn.ToLowerInvariant() + ":" + idColumn;
                case "stores":
                    return "3" + tableName + "_" + idColumn.ToLowerInvariant() + ":" + idColumn;
                case "items_category":
                    return "4" + tableName + "_" + idColumn.ToLowerInvariant() + ":" + idColumn;
                case "currencies":
                    return "5" + tableName + "_" + idColumn.ToLowerInvariant() + ":" + idColumn;
                case "cost_center":
                    return "6" + tableName + "_" + idColumn.ToLowerInvariant() + ":" + idColumn;
                default:
                    return null;
            }
        }
    }
}
