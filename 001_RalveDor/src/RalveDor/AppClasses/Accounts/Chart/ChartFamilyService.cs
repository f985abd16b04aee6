/*
 * Decides which account families of the chart of accounts are visible, and turns that decision
 * into titles, CSV text and SQL filter clauses. Families form a tree through Parent, and Closure
 * adds every ancestor, so a selected family also brings in each family above it up to CORE.
 * Effective builds the visible set from the selected business types, the stored extra families,
 * module switches and accounts already in use, and caches it for 60 seconds per database epoch;
 * when a check cannot complete, it falls back to showing every family. Extra families change
 * through EvaluateExtra and SetExtra, which refuse to hide a family still used by an account, then
 * clear the cache and notify registered listeners.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Accounts.Chart
{
    public static class ChartFamilyService
    {
        public const string Core = "CORE";
        public const string Trade = "TRADE";
        public const string RealEstate = "REAL_ESTATE";
        public const string Industry = "INDUSTRY";
        public const string Extractive = "EXTRACTIVE";
        public const string Bio = "BIO";
        public const string Agri = "AGRI";
        public const string Livestock = "LIVESTOCK";
        public const string Contract = "CONTRACT";
        public const string FinInvest = "FIN_INVEST";
        public const string Group = "GROUP";
        public const string IpReval = "IP_REVAL";
        public const string Hfs = "HFS";
        public const string Grants = "GRANTS";
        public const string Sustain = "SUSTAIN";
        public const string Memo = "MEMO";
        public const string SectorSvc = "SECTOR_SVC";
        public const string GovPublic = "GOV_PUBLIC";
        public const string GuideAlt = "GUIDE_ALT";

        // Sector families named by the business-type definitions; their stored codes are not in the repo, so each is its own name.
        public const string Hr = nameof(Hr);
        /// <summary>
        /// These sector constants hold their own names (for example "Production") and are not keys
        /// of Parent, Order or the title maps, so Normalize returns null for them and Closure,
        /// ToCsv and the visibility checks drop them.
        /// </summary>
        public const string Production = nameof(Production);
        public const string Construction = nameof(Construction);
        public const string Workshop = nameof(Workshop);
        public const string Transport = nameof(Transport);
        public const string InvestmentProperty = nameof(InvestmentProperty);
        public const string Contributions = nameof(Contributions);
        public const string Assets = nameof(Assets);
        public const string Depreciation = nameof(Depreciation);
        public const string Accruals = nameof(Accruals);
        public const string Revaluation = nameof(Revaluation);
        public const string Receivables = nameof(Receivables);
        public const string Clients = nameof(Clients);
        public const string Payables = nameof(Payables);
        public const string Suppliers = nameof(Suppliers);
        public const string Advances = nameof(Advances);
        public const string Staff = nameof(Staff);
        public const string Statutory = nameof(Statutory);
        public const string Budget = nameof(Budget);

        /// <summary>
        /// Column of the accounts table holding an account's family code; the SQL here treats an
        /// empty string the same as NULL.
        /// </summary>
        public const string ColumnName = "UasFamily";

        /// <summary>
        /// Resolves each account's family from its own column, else its parent's, else its
        /// grandparent's, skipping empty strings. For example, an account with '' whose parent
        /// holds 'BIO' resolves to BIO. Ancestors above the grandparent are not consulted.
        /// </summary>
        private const string ResolvedFamilySql = @"
    SELECT a.AccountID, a.AccountCode, a.AccountName,
           COALESCE(NULLIF(a.UasFamily, ''), NULLIF(p.UasFamily, ''), NULLIF(g.UasFamily, '')) AS Family
    FROM accounts a
    LEFT JOIN accounts p ON p.AccountID = a.ParentAccountID
    LEFT JOIN accounts g ON g.AccountID = p.ParentAccountID";

        /// <summary>
        /// Canonical display and CSV order of the 19 known families. Its length is the threshold
        /// for "every family visible" in BuildEffective. Parent maps each family to the family
        /// above it, with CORE as the root (null parent).
        /// </summary>
        private static readonly string[] Order = { Core, Trade, RealEstate, Industry, Extractive, Bio, Agri, Livestock, Contract, FinInvest, Group, IpReval, Hfs, Grants, Sustain, Memo, SectorSvc, GovPublic, GuideAlt };

        /// <summary>null parent = directly under the standard root.</summary>
        public static readonly IReadOnlyDictionary<string, string> Parent = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { Core, null }, { Trade, Core }, { RealEstate, Trade }, { Industry, Trade }, { Extractive, Industry },
            { Bio, Industry }, { Agri, Bio }, { Livestock, Bio }, { Contract, Trade }, { FinInvest, Core },
            { Group, FinInvest }, { IpReval, Core }, { Hfs, Core }, { Grants, Core }, { Sustain, Core }, { Memo, Core },
            { SectorSvc, Core }, { GovPublic, SectorSvc }, { GuideAlt, Core },
        };

        /// <summary>
        /// Full titles keyed by every family in Order; the indexer throws on a missing key, so
        /// callers look up only normalized codes.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> TitleAr = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { Core, "الأعمال الأساسية (الخدمية والتجارية العامة)" }, { Trade, "النشاط التجاري والمخزون" }, { RealEstate, "العقارات الاستثمارية" },
            { Industry, "الصناعات التحويلية — العامة" }, { Extractive, "الصناعات الاستخراجية (المناجم والمحاجر والنفط)" },
            { Bio, "الصناعات الحيوية وازالة رواسب المخلفات الطبية" }, { Agri, "النشاط الزراعي" }, { Livestock, "النشاط الحيواني" },
            { Contract, "عقود التشييد طويلة الأجل" }, { FinInvest, "الاستثمارات والأدوات المالية" }, { Group, "الاستثمارات في الشركات الشقيقة والتابعة" },
            { IpReval, "الأصول غير الملموسة وإعادة التقييم" }, { Hfs, "أصول محتفظ بها للبيع" }, { Grants, "المنح الحكومية" },
            { Sustain, "الأنشطة المستدامة والكربونية" }, { Memo, "عناصر مذكرة نهاية الفترة" }, { SectorSvc, "الخدمات الشاملة للقطاع العام والخدمات المساعدة" },
            { GovPublic, "المعاملات الحكومية" }, { GuideAlt, "البدائل المشروحة في الدليل" },
        };

        /// <summary>
        /// Short titles with the same keys as TitleAr, read by ShortTitle after Normalize.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ShortTitleAr = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { Core, "أساسية" }, { Trade, "تجاري" }, { RealEstate, "عقارات استثمارية" }, { Industry, "صناعات تحويلية" },
            { Extractive, "استخراجي" }, { Bio, "صناعات حيوية" }, { Agri, "زراعي" }, { Livestock, "حيواني" },
            { Contract, "عقود تشييد" }, { FinInvest, "استثمارات مالية" }, { Group, "شقيقة وتابعة" },
            { IpReval, "أصول غير ملموسة" }, { Hfs, "محتفظ بها للبيع" }, { Grants, "منح حكومية" }, { Sustain, "الاستدامة" },
            { Memo, "مذكرة نهاية الفترة" }, { SectorSvc, "قطاع عام/مساعدة" }, { GovPublic, "معاملات حكومية" }, { GuideAlt, "بدائل الدليل" },
        };

        /// <summary>
        /// The 17 families a user may pick as extras; CORE and TRADE are left out because
        /// TypeFamilies already falls back to them.
        /// </summary>
        public static IReadOnlyList<string> SelectableExtras { get; } = Order.Where(f => f != Core && f != Trade).ToArray();

        /// <summary>
        /// Guards the three cache fields below so that the set, its epoch and its time are read and
        /// written together.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Maximum age of the cached set, even when the database epoch has not changed.
        /// </summary>
        private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// -1 marks an empty cache; a real epoch from DaqiqDatabaseContext.Epoch is compared
        /// against it on each read.
        /// </summary>
        private static long _cacheEpoch = -1;
        private static DateTime _cacheAtUtc = DateTime.MinValue;
        private static EffectiveSet _cache;
        /// <summary>
        /// 0 until EnsureHooks has run once, then 1; it is changed only through Interlocked.
        /// </summary>
        private static int _hooksRegistered;

        /// <summary>
        /// Named callbacks run by NotifyChanged; the list is also its own lock object.
        /// </summary>
        private static readonly List<KeyValuePair<string, Action>> ChangeListeners = new List<KeyValuePair<string, Action>>();

        /// <summary>
        /// Table and column pairs that hold account IDs. An account that is referenced from any of
        /// these columns counts as in use. Together they give 18 EXISTS tests in
        /// SqlReferenceClauses.
        /// </summary>
        private static readonly KeyValuePair<string, string[]>[] UsageReferences = new[]
        {
            new KeyValuePair<string, string[]>("PurchaseInvoiceDeductions", new[] { "AccountID" }),
            new KeyValuePair<string, string[]>("PurchaseInvoiceExpenses", new[] { "AccountID" }),
            new KeyValuePair<string, string[]>("journal_entry_details", new[] { "AccountID" }),
            new KeyValuePair<string, string[]>("treasury_transactions", new[] { "AccountID" }),
            new KeyValuePair<string, string[]>("customers", new[] { "AccountID" }),
            new KeyValuePair<string, string[]>("suppliers", new[] { "AccountID" }),
            new KeyValuePair<string, string[]>("cash_boxes", new[] { "AccountID", "RelatedCreditAccountID" }),
            new KeyValuePair<string, string[]>("equipment", new[] { "MainEquipmentAccountID", "AccountID" }),
            new KeyValuePair<string, string[]>("projects", new[] { "RevenueAccountID", "CostAccountID", "WipAccountID", "AdvanceAccountID", "RetentionAccountID" }),
            new KeyValuePair<string, string[]>("items", new[] { "SalesAccountID", "PurchaseAccountID", "InventoryAccountID" })
        };

        /// <summary>
        /// Operation names already logged by LogNonCritical, so that each one is written at most
        /// once per process.
        /// </summary>
        private static readonly HashSet<string> NonCriticalLogged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Result of one visibility computation. Families is the final visible set; the other sets
        /// record where it came from. Reason is set only by ShowAll, to "extra", "app-settings",
        /// "standard", "column" or "error".
        /// </summary>
        public sealed class EffectiveSet
        {
            public ISet<string> Families = new HashSet<string>(StringComparer.Ordinal);
            public bool AllVisible;
            public string Reason;
            public DaqiqBusinessType Type;
            public ISet<string> FromType = new HashSet<string>(StringComparer.Ordinal);
            public ISet<string> Extra = new HashSet<string>(StringComparer.Ordinal);
            public ISet<string> FromModules = new HashSet<string>(StringComparer.Ordinal);
            public ISet<string> InUse = new HashSet<string>(StringComparer.Ordinal);
        }

        public static string ShortTitle(string family)
        {
            // An unknown or blank family yields an empty string, unlike Title, which echoes the
            // raw input.
            var f = Normalize(family);
            return f == null ? string.Empty : ShortTitleAr[f];
        }

        public static IReadOnlyList<string> All { get { return Order; } }

        public static bool IsKnown(string family)
        {
            // Trims and compares case-insensitively through upper-casing, so " trade" is known
            // while "Production" is not.
            return !string.IsNullOrWhiteSpace(family) && Parent.ContainsKey(family.Trim().ToUpperInvariant());
        }

        public static string Normalize(string family)
        {
            if (string.IsNullOrWhiteSpace(family))
                return null;
            // Upper-casing uses the invariant culture, so the mapping does not depend on the
            // machine's locale.
            var f = family.Trim().ToUpperInvariant();
            return Parent.ContainsKey(f) ? f : null;
        }

        public static string Title(string family)
        {
            var f = Normalize(family);
            // An unknown value is returned as given, and null becomes an empty string, so a caller
            // always gets a displayable string.
            return f == null ? (family ?? string.Empty) : TitleAr[f];
        }

        /// <summary>صحّح المدخل وعرضه؛ كل عنصر غير معروف يُحذف بدل إظهار قيمة خام.</summary>
        public static string DescribeList(IEnumerable<string> families)
        {
            // Normalizes, drops unknown values and removes duplicates. The set is then listed in
            // Order, not in input order; each title gets a "- " prefix and a ":" suffix and the
            // items are joined with the Arabic comma.
            var set = new HashSet<string>(
                (families ?? Enumerable.Empty<string>()).Select(Normalize).Where(f => f != null),
                StringComparer.Ordinal);
            // No known family, including null input, gives a dash.
            if (set.Count == 0)
                return "—";
            return string.Join("، ", Order.Where(set.Contains).Select(f => "- " + TitleAr[f] + ":").ToArray());
        }

        public static string ToCsv(IEnumerable<string> families)
        {
            var set = new HashSet<string>(
                (families ?? Enumerable.Empty<string>()).Select(Normalize).Where(f => f != null),
                StringComparer.Ordinal);
            // Example: {" trade", "core", "x", "CORE"} yields "CORE,TRADE"; unknown entries and
            // duplicates vanish, and the order follows Order.
            return string.Join(",", Order.Where(set.Contains).ToArray());
        }

        public static ISet<string> Closure(IEnumerable<string> families)
        {
            // Walks from each input family up through Parent and adds every family it meets.
            // Example: {"livestock"} yields LIVESTOCK, BIO, INDUSTRY, TRADE and CORE.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (families == null)
                return set;
            foreach (var signal in families)
            {
                var f = Normalize(signal);
                var guard = 0;
                while (f != null && guard++ < 32)
                {
                    // Once a family is already in the set, its ancestors are too, so the walk
                    // stops early; this also keeps shared ancestors from being visited twice.
                    if (!set.Add(f))
                        break;
                    // The root's parent is null, which ends the loop; the guard caps a walk at 32
                    // steps.
                    f = Parent[f];
                }
            }
            return set;
        }

        public static ISet<string> TypeFamilies(DaqiqBusinessType type)
        {
            var definition = DaqiqBusinessTypeService.GetDefinition(type);
            // A type without a definition, or with an empty ChartFamilies list, falls back to CORE
            // and TRADE; the result is passed through Closure.
            IEnumerable<string> declared = definition != null && definition.ChartFamilies != null && definition.ChartFamilies.Count > 0
                ? definition.ChartFamilies
                : new[] { Core, Trade };
            return Closure(declared);
        }

        public static string FamilyOfCode(string accountCode)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
                return null;
            var code = accountCode.Trim();
            try
            {
                // Tries the longest prefix first and shortens it one character at a time. Example:
                // "41205" tries "41205", then "4120", "412" and so on, and uses the first catalog
                // entry found.
                for (int n = code.Length; n > 0; n--)
                {
                    UasChart2026Entry entry;
                    if (UasChart2026Catalog.TryGet(code.Substring(0, n), out entry))
                        return Normalize(entry.Family);
                }
            }
            catch (Exception exception)
            {
                // A catalog failure is logged as a warning and treated as "no family".
                DaqiqErrorHandling.TryLogException(exception, DaqiqErrorCategory.Accounting, "ChartFamilyService.FamilyOfCode", null, DaqiqConstants.Tables.Accounts, null, null, null, null, DaqiqErrorSeverity.Warning);
            }
            return null;
        }

        public static int CatalogCount(string family)
        {
            var f = Normalize(family);
            if (f == null)
                return 0;
            try
            {
                // Counts catalog entries whose normalized family equals the argument; an unknown
                // family returns 0 without reading the catalog.
                return UasChart2026Catalog.All.Values.Count(e => string.Equals(Normalize(e.Family), f, StringComparison.Ordinal));
            }
            catch (Exception ex)
            {
                LogNonCritical(ex, "CatalogCount");
                return 0;
            }
        }

        // Hooks الكاش العام
        private static void EnsureHooks()
        {
            // CompareExchange lets only the first caller register, so the three invalidation
            // routes below are wired once even under concurrent calls.
            if (Interlocked.CompareExchange(ref _hooksRegistered, 1, 0) != 0)
                return;
            DaqiqDatabaseContext.Register(DaqiqConstants.Tables.Accounts, InvalidateCache);
            DaqiqBusinessTypeService.RegisterTypeInvalidator(DaqiqConstants.Tables.Accounts, InvalidateCache);
            // A cache-invalidated event clears this cache only when its group matches the accounts
            // table name, ignoring case.
            DaqiqCacheInvalidationService.CacheInvalidated += delegate(object sender, DaqiqCacheInvalidatedEventArgs args)
            {
                if (args != null && string.Equals(args.Group, DaqiqConstants.Tables.Accounts, StringComparison.OrdinalIgnoreCase))
                    InvalidateCache();
            };
        }

        public static void InvalidateCache()
        {
            // Resets all three fields together, so the next call to Effective rebuilds the set.
            lock (Sync)
            {
                _cache = null;
                _cacheEpoch = -1;
                _cacheAtUtc = DateTime.MinValue;
            }
        }

        public static void RegisterInvalidator(string name, Action invalidate)
        {
            if (invalidate == null)
                return;
            lock (ChangeListeners)
            {
                // Without a name, the key is the callback's declaring type name, or "listener". A
                // key that is already registered is ignored, so the first callback under a name
                // stays.
                var key = name ?? (invalidate.Method.DeclaringType == null ? "listener" : invalidate.Method.DeclaringType.Name);
                if (ChangeListeners.Any(f => f.Key == key))
                    return;
                ChangeListeners.Add(new KeyValuePair<string, Action>(key, invalidate));
            }
        }

        /// <summary>علّم كل من يعتمد على مرشح الكشف: قاعدة نوع النشاط تغيّرت.</summary>
        public static void NotifyChanged(string reason)
        {
            // Clears the local cache first, then marks the accounts as dirty and clears the cash
            // box lookup cache. Each step logs its own failure and does not stop the later ones.
            InvalidateCache();
            try { DaqiqCacheInvalidationService.MarkAccountsDirty(DaqiqConstants.Tables.Accounts + ":" + (reason ?? string.Empty)); }
            catch (Exception ex) { LogNonCritical(ex, "NotifyChanged.DirtyState"); }
            try { Account.InvalidateCashBoxLookupCache(); }
            catch (Exception ex) { LogNonCritical(ex, "NotifyChanged.CashBoxCache"); }
            KeyValuePair<string, Action>[] listeners;
            lock (ChangeListeners)
            {
                // Copies the list under the lock and runs the callbacks outside it, so a callback
                // may register another listener without a deadlock; a failing listener is logged
                // under its key and the rest still run.
                listeners = ChangeListeners.ToArray();
            }
            foreach (var listener in listeners)
            {
                try { listener.Value(); }
                catch (Exception ex) { LogNonCritical(ex, "NotifyChanged.Listener." + listener.Key); }
            }
        }

        public static EffectiveSet Effective()
        {
            // Reuses the cached set only while the epoch matches and it is younger than Ttl. The
            // set is built outside the lock, so concurrent callers may each build one; the last to
            // store it wins.
            EnsureHooks();
            var epoch = DaqiqDatabaseContext.Epoch;
            var now = DateTime.UtcNow;
            lock (Sync)
            {
                if (_cache != null && _cacheEpoch == epoch && (now - _cacheAtUtc) < Ttl)
                    return _cache;
            }
            // The cached set always reflects all selected business types, with the stored extras
            // rather than an override.
            var set = EffectiveForSelection(DaqiqBusinessTypeService.SelectedTypes, null);
            lock (Sync)
            {
                _cache = set;
                _cacheEpoch = epoch;
                _cacheAtUtc = now;
            }
            return set;
        }

        public static EffectiveSet EffectiveFor(DaqiqBusinessType type, IEnumerable<string> extraOverride = null)
        {
            EnsureHooks();
            // Builds a set for one type without touching the cache; extraOverride replaces the
            // stored extras when it is not null.
            return BuildEffective(type, extraOverride, null);
        }

        public static ISet<string> SelectionFamilies(IEnumerable<DaqiqBusinessType> types)
        {
            // Union of each type's families, each passed through Closure, then closed once more.
            return Closure(types.SelectMany(TypeFamilies));
        }

        public static EffectiveSet EffectiveForSelection(IEnumerable<DaqiqBusinessType> types, IEnumerable<string> extraOverride = null)
        {
            var list = types.ToList();
            // The first type becomes EffectiveSet.Type, while FromType covers the whole selection.
            return BuildEffective(list[0], extraOverride, SelectionFamilies(list));
        }

        private static EffectiveSet BuildEffective(DaqiqBusinessType type, IEnumerable<string> extraOverride, ISet<string> fromType = null)
        {
            var set = new EffectiveSet { Type = type };
            // When no precomputed family set is passed in, the type's own families are used.
            set.FromType = fromType ?? TypeFamilies(type);

            try
            {
                // An override is only sanitized; otherwise the stored setting is read. Either
                // failure shows every family with Reason "extra".
                set.Extra = extraOverride != null ? SanitizeExtra(extraOverride) : ReadExtra();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "ChartFamilyService.ReadExtra", null, DaqiqConstants.Tables.Accounts, "EffectiveSet", null, null, null, DaqiqErrorSeverity.Warning);
                return ShowAll(set, "extra");
            }

            // Each condition below that stops filtering returns every family, each with its own
            // Reason: no applied database, a chart standard other than the one this filter serves,
            // or no family column on accounts.
            if (!DatabaseAccess.IsDatabaseApplied)
                return ShowAll(set, "app-settings");

            try
            {
                if (ChartStandardResolver.Current != ChartStandard.Uas2026)
                    return ShowAll(set, "standard");
                using (var db = new DatabaseAccess())
                {
                    if (!DaqiqSchemaProbeCache.ColumnExists(db, DaqiqConstants.Tables.Accounts, ColumnName))
                        return ShowAll(set, "column");

                    // Families switched on by modules join the type and extra families before
                    // Closure.
                    set.FromModules = ModulesOn(db);
                    var eligible = Closure(set.FromType.Concat(set.Extra).Concat(set.FromModules));
                    // المجموعة المحدودة قبل أي فحص استخدام، لأن العرض قد يكون الكل أساساً.
                    if (eligible.Count >= Order.Length)
                    {
                        set.Families = eligible;
                        set.AllVisible = true;
                        return set;
                    }
                    // Adds families of in-use accounts outside the eligible set, so that accounts
                    // with postings stay visible. A family and its ancestors are added through
                    // Closure.
                    set.InUse = new HashSet<string>(ReadInUse(db, eligible).Keys, StringComparer.Ordinal);
                    set.Families = Closure(eligible.Concat(set.InUse));
                    set.AllVisible = set.Families.Count >= Order.Length;
                    return set;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "ChartFamilyService.Effective", null, DaqiqConstants.Tables.Accounts, "EffectiveSet", null, null, null, DaqiqErrorSeverity.Warning);
                // Any database or schema error logs a warning and shows every family with Reason
                // "error".
                return ShowAll(set, "error");
            }
        }

        private static EffectiveSet ShowAll(EffectiveSet set, string reason)
        {
            // Replaces Families with all of Order while keeping the FromType and Extra sets
            // computed so far.
            set.Families = new HashSet<string>(Order, StringComparer.Ordinal);
            set.AllVisible = true;
            set.Reason = reason;
            return set;
        }

        private static ISet<string> SanitizeExtra(IEnumerable<string> extra)
        {
            return new HashSet<string>(
                (extra ?? Enumerable.Empty<string>()).Select(Normalize).Where(f => f != null),
                StringComparer.Ordinal);
        }

        public static ISet<string> ReadExtra()
        {
            var raw = DaqiqSettingsService.GetString(DaqiqConstants.ChartFamilyExtraKey, null);
            if (string.IsNullOrWhiteSpace(raw))
                return new HashSet<string>(StringComparer.Ordinal);
            // The stored value may be separated by commas, semicolons, Arabic commas or spaces;
            // empty pieces and unknown codes are dropped.
            return SanitizeExtra(raw.Split(new[] { ',', ';', '،', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static ISet<string> ModulesOn(DatabaseAccess db)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            // By operator precedence this reads as (a listed type is selected and the industry
            // module setting, which defaults to on, is true) or the column check passes.
            if ((DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.Manufacturing) || DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.ReadyMixConcrete) || DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.Comprehensive))
                && DaqiqSettingsService.GetBool(DaqiqConstants.IndustryModuleEnabledKey, true)
                || ModuleColumnOn(db, "IsProduced"))
                set.Add(Industry);
            // CONTRACT depends only on the same column check.
            if (ModuleColumnOn(db, "IsProduced"))
                set.Add(Contract);
            return set;
        }

        private static bool ModuleColumnOn(DatabaseAccess db, string column)
        {
            // Counts matching columns of the accounts table in the current schema; the result is
            // true only for a count of exactly 1.
            var value = db.ExecuteScalar(
                "SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = 'accounts' AND column_name = '" + column + "'",
                null);
            return value != null && value != DBNull.Value && Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
        }

        private static string SqlReferenceClauses(DatabaseAccess db, string accountIdColumn)
        {
            var clauses = new List<string>();
            foreach (var reference in UsageReferences)
            {
                foreach (var column in reference.Value)
                    clauses.Add("EXISTS (SELECT 1 FROM `" + reference.Key + "` r WHERE r.`" + column + "` = " + accountIdColumn + ")");
            }
            // Returns null only when UsageReferences is empty; callers then skip the usage query.
            return clauses.Count == 0 ? null : "(" + string.Join(" OR ", clauses) + ")";
        }

        private static string SqlValuesList(IEnumerable<string> families)
        {
            // Keeps known, distinct families and puts CORE first when it is missing, so the IN
            // list is never empty and CORE is always allowed. Example: {"BIO"} gives
            // "'CORE','BIO'".
            var list = (families ?? Enumerable.Empty<string>()).Select(Normalize).Where(f => f != null).Distinct().ToList();
            if (!list.Contains(Core))
                list.Insert(0, Core);
            return string.Join(",", list.Select(f => "'" + f + "'").ToArray());
        }

        public static IReadOnlyDictionary<string, int> ReadInUse(DatabaseAccess db)
        {
            // With no eligible set, only CORE is excluded, so every other family of an in-use
            // account is counted.
            return ReadInUse(db, null);
        }

        private static Dictionary<string, int> ReadInUse(DatabaseAccess db, ISet<string> eligible)
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            // Without the family column there is no family to group by, so the map stays empty.
            if (db == null || !DaqiqSchemaProbeCache.ColumnExists(db, DaqiqConstants.Tables.Accounts, ColumnName))
                return map;
            var references = SqlReferenceClauses(db, "a.AccountID");
            if (references == null)
                return map;
            string allowedSql = SqlValuesList(eligible);
            // Selects in-use, non-deleted accounts whose resolved family is missing or outside the
            // allowed list, and counts them per family and account code.
            string sql =
                "SELECT r.Family AS UasFamily, r.AccountCode, COUNT(*) AS UsageCount FROM (" + ResolvedFamilySql
                + " WHERE a.IsDeleted = 0 AND (COALESCE(NULLIF(a.UasFamily, ''), NULLIF(p.UasFamily, ''), NULLIF(g.UasFamily, '')) IS NULL"
                + " OR COALESCE(NULLIF(a.UasFamily, ''), NULLIF(p.UasFamily, ''), NULLIF(g.UasFamily, '')) NOT IN (" + allowedSql + "))"
                + " AND " + references + ") r GROUP BY r.Family, r.AccountCode";
            DataTable table = db.GetData(sql, null);
            var inUseClosure = eligible ?? new HashSet<string>(StringComparer.Ordinal);
            foreach (DataRow row in table.Rows)
            {
                // If the stored family is NULL, the family is read from the account code through
                // the catalog prefix lookup.
                string family = row["UasFamily"] == DBNull.Value ? null : Normalize(Convert.ToString(row["UasFamily"], CultureInfo.InvariantCulture));
                if (family == null && row["AccountCode"] != DBNull.Value)
                    family = FamilyOfCode(Convert.ToString(row["AccountCode"], CultureInfo.InvariantCulture));
                // CORE and families already eligible are skipped, so the map holds only families
                // that usage would add.
                if (family == null || family == Core || inUseClosure.Contains(family))
                    continue;
                int value = row["UsageCount"] == DBNull.Value ? 0 : Convert.ToInt32(row["UsageCount"], CultureInfo.InvariantCulture);
                int count;
                // Sums the count across account codes. Example: two BIO rows with counts 3 and 2
                // give BIO = 5.
                map[family] = (map.TryGetValue(family, out count) ? count : 0) + value;
            }
            return map;
        }

        public static IReadOnlyList<KeyValuePair<string, string>> ReadInUseSample(DatabaseAccess db, string family, int limit = 10)
        {
            var result = new List<KeyValuePair<string, string>>();
            var normalized = Normalize(family);
            // An unknown family, a null db or a missing column returns an empty list without
            // querying.
            if (db == null || normalized == null || !DaqiqSchemaProbeCache.ColumnExists(db, DaqiqConstants.Tables.Accounts, ColumnName))
                return result;
            var references = SqlReferenceClauses(db, "a.AccountID");
            if (references == null)
                return result;
            // The family is bound as a parameter. The limit is clamped to 1–100, so 0 becomes 1
            // and 500 becomes 100; results are (code, name) pairs sorted by code.
            string sql =
                ResolvedFamilySql
                + " WHERE a.IsDeleted = 0 AND COALESCE(NULLIF(a.UasFamily, ''), NULLIF(p.UasFamily, ''), NULLIF(g.UasFamily, '')) = @fam AND "
                + references
                + " ORDER BY a.AccountCode LIMIT " + Math.Max(1, Math.Min(limit, 100)).ToString(CultureInfo.InvariantCulture);
            DataTable table = db.GetData(sql, new[] { new MySqlParameter("@fam", MySqlDbType.VarChar) { Value = normalized } });
            foreach (DataRow row in table.Rows)
                result.Add(new KeyValuePair<string, string>(Convert.ToString(row["AccountCode"], CultureInfo.InvariantCulture), Convert.ToString(row["AccountName"], CultureInfo.InvariantCulture)));
            return result;
        }

        public static bool IsVisible(string family)
        {
            var fam = Normalize(family);
            // Blank or unknown families are treated as visible, and the cache is not read for
            // them.
            if (fam == null)
                return true;
            var set = Effective();
            return set.AllVisible || set.Families.Contains(fam);
        }

        public static bool IsVisibleFamily(string family)
        {
            // Same answer as IsVisible.
            return IsVisible(family);
        }

        public static bool IsFilterActive
        {
            // True only when the effective set is limited; this reads through the cache.
            get { return !Effective().AllVisible; }
        }

        public static string Signature()
        {
            try
            {
                var set = Effective();
                // "*" means unfiltered. Otherwise the visible families are given as CSV in Order,
                // so equal sets give equal signatures; a failure also returns "*".
                return set.AllVisible ? "*" : ToCsv(set.Families);
            }
            catch (Exception ex)
            {
                LogNonCritical(ex, "Signature");
                return "*";
            }
        }

        /// <summary>The clause SqlVisibilityClause gives when every family is visible.</summary>
        public const string SqlVisibilityAll = "1=1";

        public static string SqlVisibilityClause(string @alias)
        {
            var set = Effective();
            if (set.AllVisible)
                return "1=1";
            // Without an alias the bare column name is used; otherwise the alias is trimmed and
            // prefixed.
            var col = string.IsNullOrWhiteSpace(@alias) ? ColumnName : @alias.Trim() + "." + ColumnName;
            // Rows with a NULL family always pass. For example, the alias "a" with Families {CORE,
            // TRADE} gives (a.UasFamily IS NULL OR a.UasFamily IN (...)) listing 'CORE' and
            // 'TRADE'.
            return "(" + col + " IS NULL OR " + col + " IN (" + SqlValuesList(set.Families) + "))";
        }

        public static string SqlVisibilityClauseKeeping(string @alias, IEnumerable<int> keepAccountIds)
        {
            var clause = SqlVisibilityClause(@alias);
            // When nothing is filtered, no ID exception is needed.
            if (clause == "1=1")
                return clause;
            // Example: keep IDs {5, 5, -1, 7} add " OR a.AccountID IN (5,7)" to the clause; zero
            // and negative IDs are ignored.
            var ids = (keepAccountIds ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct().ToArray();
            if (ids.Length == 0)
                return clause;
            var idCol = string.IsNullOrWhiteSpace(@alias) ? "AccountID" : @alias.Trim() + ".AccountID";
            return "(" + clause + " OR " + idCol + " IN (" + string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray()) + "))";
        }

        public static void NotifyIfPostedOnHidden(IEnumerable<int> accountIds)
        {
            try
            {
                // Does nothing unless some positive ID is given and the visible set is limited.
                var ids = (accountIds ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct().ToArray();
                if (ids.Length == 0)
                    return;
                var set = Effective();
                if (set.AllVisible)
                    return;
                using (var db = new DatabaseAccess())
                {
                    // Resolves each account's family with the same account, parent and grandparent
                    // rule as ResolvedFamilySql.
                    var rows = db.GetData("SELECT DISTINCT COALESCE(NULLIF(a.UasFamily, ''), NULLIF(p.UasFamily, ''), NULLIF(g.UasFamily, '')) FROM accounts a LEFT JOIN accounts p ON p.AccountID = a.ParentAccountID LEFT JOIN accounts g ON g.AccountID = p.ParentAccountID WHERE a.AccountID IN (" + string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ")", null);
                    foreach (System.Data.DataRow row in rows.Rows)
                    {
                        var fam = Normalize(Convert.ToString(row[0], CultureInfo.InvariantCulture));
                        if (fam != null && !set.Families.Contains(fam))
                        {
                            // A single notification is enough, so the loop stops at the first
                            // hidden family. Failures are logged and never thrown to the caller.
                            NotifyChanged("visibility:hidden-on-posted:" + fam);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "ChartFamilyService.NotifyIfPostedOnHidden", null, DaqiqConstants.Tables.Accounts, null, null, null, null, DaqiqErrorSeverity.Warning);
            }
        }

        public static IReadOnlyDictionary<int, string> ReadFamilies(IEnumerable<int> accountIds)
        {
            var result = new Dictionary<int, string>();
            try
            {
                var ids = (accountIds ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct().ToArray();
                if (ids.Length == 0 || !DatabaseAccess.IsDatabaseApplied)
                    return result;
                using (var db = new DatabaseAccess())
                {
                    if (!DaqiqSchemaProbeCache.ColumnExists(db, DaqiqConstants.Tables.Accounts, ColumnName))
                        return result;
                    // Reads only the account's own stored family, without any parent fallback;
                    // deleted accounts and unknown codes are left out of the result.
                    var table = db.GetData("SELECT AccountID, UasFamily FROM accounts WHERE IsDeleted = 0 AND AccountID IN (" + string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ")", null);
                    foreach (System.Data.DataRow row in table.Rows)
                    {
                        var value = row["UasFamily"] == DBNull.Value ? null : Normalize(Convert.ToString(row["UasFamily"], CultureInfo.InvariantCulture));
                        if (value != null)
                            result[Convert.ToInt32(row["AccountID"], CultureInfo.InvariantCulture)] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "ChartFamilyService.ReadFamilies", null, DaqiqConstants.Tables.Accounts, null, null, null, null, DaqiqErrorSeverity.Warning);
            }
            return result;
        }

        public sealed class ExtraFamiliesPlan
        {
            /// <summary>
            /// A non-blank message is what marks the plan as refused.
            /// </summary>
            public string RefusalMessage;
            public bool IsRefused { get { return !string.IsNullOrWhiteSpace(RefusalMessage); } }
            /// <summary>
            /// Set equality, so reordered or duplicate requests do not count as changes.
            /// </summary>
            public bool HasChanges { get { return !Requested.SetEquals(Current); } }

            public ISet<string> Requested = new HashSet<string>(StringComparer.Ordinal);
            public ISet<string> Current = new HashSet<string>(StringComparer.Ordinal);
            public ISet<string> Refused = new HashSet<string>(StringComparer.Ordinal);
        }

        public static ExtraFamiliesPlan EvaluateExtra(IEnumerable<string> requested)
        {
            var plan = new ExtraFamiliesPlan
            {
                Requested = SanitizeExtra(requested),
                Current = ReadExtra()
            };
            // إلغاء الإضافية: أي عائلة مستبعدة مستعملة بحساب (قيد مرحلة، استخدام حساب) = إخفاء غير مسموح
            var removed = plan.Current.Where(f => !plan.Requested.Contains(f)).ToList();
            // Only removals can be refused, so adding families always passes; a missing database
            // or family column also lets the plan through.
            if (removed.Count == 0)
                return plan;
            if (!DatabaseAccess.IsDatabaseApplied)
                return plan;
            using (var db = new DatabaseAccess())
            {
                if (!DaqiqSchemaProbeCache.ColumnExists(db, DaqiqConstants.Tables.Accounts, ColumnName))
                    return plan;
                _ = DaqiqBusinessTypeService.Current;
                // Families kept visible anyway: those of the selected types, the requested extras
                // and the modules, with their ancestors.
                var allowedCore = Closure(SelectionFamilies(DaqiqBusinessTypeService.SelectedTypes).Concat(plan.Requested).Concat(ModulesOn(db)));
                var inUse = ReadInUse(db);
                // Closing over in-use families marks an ancestor as in use when any family below
                // it is in use. Example: an in-use LIVESTOCK account makes BIO in use.
                var inUseClosure = Closure(inUse.Keys);
                foreach (var f in removed)
                {
                    // A removed family is refused only if nothing else keeps it visible and it, or
                    // a family below it, is used.
                    if (!allowedCore.Contains(f) && inUseClosure.Contains(f))
                        plan.Refused.Add(f);
                }
                if (plan.Refused.Count == 0)
                    return plan;
                var sb = new StringBuilder();
                sb.Append("لا يمكن إخفاء العناوين التالية لأنها مستعملة في حساب أو قيد مرحل حالياً:");
                // Refused families are listed in Order, each with up to 10 sample accounts.
                foreach (var f in Order.Where(plan.Refused.Contains))
                {
                    sb.AppendLine().Append("• ").Append(TitleAr[f]).Append(":");
                    var samples = new List<KeyValuePair<string, string>>(ReadInUseSample(db, f, 10));
                    if (samples.Count == 0)
                    {
                        // كل عنصر في الفرع: عرض العائلة الفاقد إذا كان أحد أبنائها مستعملاً
                        foreach (var kv in Order.Where(k => inUse.ContainsKey(k) && Closure(new[] { k }).Contains(f)))
                        {
                            samples.AddRange(ReadInUseSample(db, kv, 10 - samples.Count));
                            if (samples.Count >= 10)
                                break;
                        }
                    }
                    if (samples.Count > 0)
                        sb.Append(" ").Append(string.Join("، ", samples.Take(10).Select(s => s.Key + " " + s.Value).ToArray()));
                }
                sb.AppendLine().Append("أوقف استعمال هذه الحسابات ثم أعد المحاولة.");
                // Setting the message makes IsRefused true.
                plan.RefusalMessage = sb.ToString();
            }
            return plan;
        }

        public static ExtraFamiliesPlan SetExtra(IEnumerable<string> requested, int userId)
        {
            var plan = EvaluateExtra(requested);
            // A refused plan throws; an unchanged plan returns without saving, auditing or
            // notifying.
            if (plan.IsRefused) throw new ChartFamilyChangeRefusedException(plan.RefusalMessage);
            if (!plan.HasChanges) return plan;
            // قبل الحفظ: لقطة العائلات المؤثرة فعلاً، ثم بعده — تدقيق من وإلى بلا خرق.
            var before = SafeEffectiveFamilies();
            DaqiqSettingsService.Set(DaqiqConstants.ChartFamilyExtraKey, ToCsv(plan.Requested), userId, "chart-families-extra");
            InvalidateCache();
            var after = SafeEffectiveFamilies();
            new RalveDor.Classes.AuditTrailService(null).Log(
                "CHART_FAMILY_EXTRA_UPDATED", DaqiqConstants.Tables.Accounts, ColumnName,
                "from=" + ToCsv(plan.Current) + ";to=" + ToCsv(plan.Requested) + ";effective_from=" + ToCsv(before) + ";effective_to=" + ToCsv(after),
                userId, null, null);
            // Runs after the audit entry is written; it clears the cache again and runs every
            // registered listener.
            NotifyChanged("extra-families");
            return plan;
        }

        public static void ActivateExtra(string family, int userId)
        {
            var fam = Normalize(family);
            if (fam == null)
                return;
            // Adds a single known family to the stored extras. Since nothing is removed, SetExtra
            // cannot refuse it; unknown or already active families return at once.
            var current = ReadExtra();
            if (current.Contains(fam))
                return;
            current.Add(fam);
            SetExtra(current, userId);
        }

        public static ISet<string> SafeEffectiveFamilies()
        {
            // Returns a copy, so callers may change it; a failure gives an empty set.
            try { return new HashSet<string>(Effective().Families, StringComparer.Ordinal); }
            catch (Exception ex) { LogNonCritical(ex, "SafeEffectiveFamilies"); return new HashSet<string>(StringComparer.Ordinal); }
        }

        private static void LogNonCritical(Exception exception, string operation)
        {
            lock (NonCriticalLogged)
            {
                // Null names share the empty-string key; after the first entry for a name, later
                // failures under it are not logged.
                if (!NonCriticalLogged.Add(operation ?? string.Empty))
                    return;
            }
            DaqiqErrorHandling.LogNonCritical(exception, operation, DaqiqErrorCategory.Accounting, null, DaqiqConstants.Tables.Accounts, DaqiqErrorSeverity.Warning);
        }
    }
}
