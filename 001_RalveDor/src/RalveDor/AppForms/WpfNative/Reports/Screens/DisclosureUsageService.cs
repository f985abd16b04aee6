/*
 * Works out, for each disclosure tile, whether the tile's accounts carry postings in the current
 * and previous fiscal periods. It loads aggregated account rows from MySQL, matches each account
 * code to tiles by prefix, sums line counts and net amounts per tile, and sets each tile's state
 * to Used, ZeroImpact, ManualOnly or Unused. The resulting snapshot is cached in static fields
 * under Sync for two minutes, keyed by fiscal years, cutoff dates and isolated cost center. The
 * prefix map has its own cache under PrefixSync and is rebuilt when the active chart standard
 * changes. Invalidate clears only the snapshot cache, and the static constructor registers it with
 * MelroliaDatabaseContext.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public static class DisclosureUsageService
    {
        private static readonly object Sync = new object();
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(2);
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        private const int ClosingRegHeadType = DaqiqRegHeadKinds.Closing;
        /// <summary>
        /// Amounts smaller than half a cent count as zero, so a net of 0.004 is not material but
        /// 0.005 is.
        /// </summary>
        private static readonly decimal BalanceEpsilon = 0.005m;

        /// <summary>
        /// These three fields form one cache entry and are read and written only while Sync is
        /// held.
        /// </summary>
        private static string _cacheKey;
        private static DateTime _cachedAt;
        private static DisclosureUsageSnapshot _cached;

        /// <summary>
        /// Maps each tile code to the definition code whose account prefixes DisclosureAccountScope
        /// resolves; two keys map to a different definition code, and all others map to themselves.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> TileDefinitionCodes = new Dictionary<string, string>
            (StringComparer.OrdinalIgnoreCase)
        {
            { UiStrings.DQs(), UiStrings.DQs() },
            { UiStrings.DQT(), UiStrings.DQT() },
            { UiStrings.DQt(), UiStrings.DQt() },
            { UiStrings.DQU(), UiStrings.DQU() },
            { UiStrings.DRd(), UiStrings.DRd() },
            { UiStrings.DLv(), UiStrings.DLv() },
            { UiStrings.DqP(), UiStrings.DqP() },
            { UiStrings.Dqp(), UiStrings.Dqp() },
            { UiStrings.DqI(), UiStrings.DqI() },
            { UiStrings.DRf(), UiStrings.DRf() },
            { UiStrings.DQu(), UiStrings.DQu() },
            { UiStrings.DRe(), UiStrings.DRe() },
            { UiStrings.DRE(), UiStrings.DRE() },
            { UiStrings.DqQ(), UiStrings.DqQ() },
            { UiStrings.Dqq(), UiStrings.Dqq() },
            { UiStrings.DRI(), UiStrings.DRI() },
            { UiStrings.DRh(), UiStrings.DRh() },
            { UiStrings.DRG(), UiStrings.DRG() },
            { UiStrings.DqR(), UiStrings.DqR() },
            { UiStrings.DRH(), UiStrings.DRH() },
            { UiStrings.Dql(), UiStrings.Dql() },
            { UiStrings.dOX(), UiStrings.DRF() },
            { UiStrings.dOx(), UiStrings.DRg() },
            { UiStrings.dNX(), UiStrings.dNX() },
            { UiStrings.DrJ(), UiStrings.DrJ() },
            { UiStrings.DrP(), UiStrings.DrP() },
            { UiStrings.dNZ(), UiStrings.dNZ() },
            { UiStrings.DLw(), UiStrings.DLw() },
            { UiStrings.DrK(), UiStrings.DrK() }
        };

        /// <summary>
        /// These hard-coded prefixes are applied after the resolved ones, so they replace any
        /// resolved prefixes for the same tile key.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> FixedTilePrefixes = new Dictionary<string, string[]>
            (StringComparer.OrdinalIgnoreCase)
        {
            { UiStrings.BTq(), new[] { UiStrings.bdM() } },
            { UiStrings.DLW(), new[] { UiStrings.bdM(), UiStrings.bdm() } },
            { UiStrings.Dro(), new[] { UiStrings.DrY(), UiStrings.dlc(), UiStrings.dOj() } },
            { UiStrings.DrN(), new[]
                {
                    UiStrings.CAa(), UiStrings.CAh(), UiStrings.CAJ(), UiStrings.Doo(), UiStrings.CAB(),
                    UiStrings.Dhj(), UiStrings.Dho(), UiStrings.DhP(), UiStrings.Dhp(), UiStrings.DpQ(),
                    UiStrings.Dpq(), UiStrings.Dic(), UiStrings.bar()
                } },
            { UiStrings.DrO(), new[] { UiStrings.CAh(), UiStrings.DhI() } },
            { UiStrings.GLB(), new[] { UiStrings.cah(), UiStrings.ixR() } },
            { UiStrings.GLC(), new[] { UiStrings.FzJ(), UiStrings.ixr() } }
        };

        private static readonly object PrefixSync = new object();
        private static string _prefixKey;
        private static IReadOnlyDictionary<string, string[]> _prefixCache;

        /// <summary>Tile prefix map resolved per the active chart standard.</summary>
        public static IReadOnlyDictionary<string, string[]> TilePrefixes
        {
            get
            {
                // The cache key is the numeric value of the current chart standard, so switching
                // standards forces a rebuild on the next read.
                var key = ((int)ChartStandardResolver.Current).ToString(Inv);
                lock (PrefixSync)
                {
                    if (_prefixCache != null && string.Equals(_prefixKey, key, StringComparison.Ordinal))
                        return _prefixCache;
                    var map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                    foreach (var pair in TileDefinitionCodes)
                    {
                        var prefixes = DisclosureAccountScope.PrefixesFor(pair.Value);
                        // Tiles whose definition resolves to no prefixes are left out of the map,
                        // so BuildSnapshot creates no totals for them and the snapshot has no
                        // entry for them, unless FixedTilePrefixes supplies one.
                        if (prefixes.Length != 0)
                            map[pair.Key] = prefixes;
                    }
                    foreach (var pair in FixedTilePrefixes)
                        map[pair.Key] = pair.Value;
                    _prefixCache = map;
                    _prefixKey = key;
                    return map;
                }
            }
        }

        public static void Invalidate()
        {
            lock (Sync)
            {
                _cached = null;
                _cacheKey = null;
                _cachedAt = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Tiles in this set get ShowAmount false in the snapshot, so their usage is reported
        /// without an amount.
        /// </summary>
        private static readonly HashSet<string> AnalyticalTiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.BTq(), UiStrings.Dql(),
            UiStrings.DrN(), UiStrings.DrO(),
            UiStrings.DqI(),
            UiStrings.DLW(), UiStrings.Dro(),
            UiStrings.dNX(), UiStrings.DrJ(),
            UiStrings.DrP(), UiStrings.dNZ(), UiStrings.DLw(),
            UiStrings.dnA(), UiStrings.DQV(),
            UiStrings.DrK()
        };

        /// <summary>
        /// Registers Invalidate with MelroliaDatabaseContext so cached snapshots can be dropped
        /// through that context.
        /// </summary>
        static DisclosureUsageService()
        {
            MelroliaDatabaseContext.Register(UiStrings.ixS(), Invalidate);
        }

        /// <summary>
        /// Returns the cached snapshot when it matches; otherwise it loads rows, builds a new
        /// snapshot, and stores it as the single cache entry, replacing any entry for other
        /// arguments.
        /// </summary>
        public static DisclosureUsageSnapshot Compute(int currentFiscalYearId, int? previousFiscalYearId,
            DateTime currentTo, DateTime? previousTo, bool forceRefresh, CancellationToken cancellationToken)
        {
            // Uses the same key string as FrmDisclosureCatalogWpfHost's LegacyPermissionKey, and
            // the center id becomes part of the cache key, so each isolated center caches its own
            // snapshot.
            var isolatedCenter = MelroliaCostCenterScope.GetLockedCenterId(UiStrings.ahf());
            var key = string.Join(UiStrings.kc(),
                currentFiscalYearId.ToString(Inv),
                previousFiscalYearId.HasValue ? previousFiscalYearId.Value.ToString(Inv) : UiStrings.EmptyMarker(),
                currentTo.ToString(UiStrings.Py(), Inv),
                previousTo.HasValue ? previousTo.Value.ToString(UiStrings.Py(), Inv) : UiStrings.EmptyMarker(),
                isolatedCenter.ToString(Inv));
            lock (Sync)
            {
                // A cache hit needs all of these: no forced refresh, the same key, and an entry
                // younger than CacheTtl measured in UTC.
                if (!forceRefresh && _cached != null && _cacheKey == key && DateTime.UtcNow - _cachedAt < CacheTtl)
                    return _cached;
            }

            // The lock is released during the database load, so two concurrent callers with a cold
            // cache may both query, and whichever stores last wins.
            var raw = LoadRawCounts(currentFiscalYearId, previousFiscalYearId, currentTo, previousTo, isolatedCenter, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var snapshot = BuildSnapshot(raw, cancellationToken);
            lock (Sync)
            {
                _cached = snapshot;
                _cacheKey = key;
                _cachedAt = DateTime.UtcNow;
            }

            return snapshot;
        }

        private static DataTable LoadRawCounts(int fyCur, int? fyPrev, DateTime curTo, DateTime? prevTo, int isolatedCenter, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The cost-center SQL fragments are added only for a positive center id; otherwise
            // empty strings leave the query unfiltered by center.
            var centerH = isolatedCenter > 0 ? UiStrings.ixs() : string.Empty;
            var centerD = isolatedCenter > 0 ? UiStrings.ixT() : string.Empty;
            var sql = UiStrings.ixt() + centerH + UiStrings.dCs() + PostedEntriesSqlFilter.Clause(UiStrings.CNk())
                + UiStrings.ixU() + centerD + UiStrings.ixu() + PostedEntriesSqlFilter.Clause(UiStrings.bCw())
                + UiStrings.ixV() + PostedEntriesSqlFilter.Clause(UiStrings.diu()) + UiStrings.ixv();
            // A missing previous year is sent as -1. Each cutoff is sent as midnight of the day
            // after its date, and a missing previous cutoff falls back to the current one.
            var prm = new[]
            {
                new MySql.Data.MySqlClient.MySqlParameter(UiStrings.bXY(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = fyCur },
                new MySql.Data.MySqlClient.MySqlParameter(UiStrings.CYQ(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = fyPrev ?? -1 },
                new MySql.Data.MySqlClient.MySqlParameter(UiStrings.ixW(), MySql.Data.MySqlClient.MySqlDbType.DateTime) { Value = curTo.Date.AddDays(1) },
                new MySql.Data.MySqlClient.MySqlParameter(UiStrings.ixw(), MySql.Data.MySqlClient.MySqlDbType.DateTime) { Value = (prevTo ?? curTo).Date.AddDays(1) },
                new MySql.Data.MySqlClient.MySqlParameter(UiStrings.bgD(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = ClosingRegHeadType },
                new MySql.Data.MySqlClient.MySqlParameter(UiStrings.ixX(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = isolatedCenter }
            };
            var table = new DataTable(UiStrings.ixx());
            using (var db = new DatabaseAccess())
                db.GetData(sql, prm, table);
            return table;
        }

        /// <summary>
        /// Running totals for one tile. DominantAbs starts at -1, so the first matched row sets
        /// DominantCreditNature even when its magnitude is zero.
        /// </summary>
        private sealed class TileTotals
        {
            public int LinesCur, LinesPrev;
            public decimal NetCur, NetPrev, Manual;
            /// <summary>Natural-balance side of the account with the largest magnitude.</summary>
            public bool DominantCreditNature;
            public decimal DominantAbs = -1m;
        }

        private static DisclosureUsageSnapshot BuildSnapshot(DataTable rows, CancellationToken cancellationToken)
        {
            var prefixMap = TilePrefixes;
            // The longest prefix length, used to bound how many leading characters of each account
            // code are tried.
            int maxLen = 1;
            // Inverse index from prefix to tile keys. It uses an ordinal, case-sensitive comparer,
            // unlike the case-insensitive tile maps, and each tile appears at most once per
            // prefix.
            var byPrefix = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var pair in prefixMap)
            {
                foreach (var prefix in pair.Value)
                {
                    if (prefix.Length > maxLen) maxLen = prefix.Length;
                    if (!byPrefix.TryGetValue(prefix, out var bucket))
                        byPrefix[prefix] = bucket = new List<string>();
                    if (!bucket.Contains(pair.Key))
                        bucket.Add(pair.Key);
                }
            }

            var accum = prefixMap.Keys.ToDictionary(k => k, _ => new TileTotals(), StringComparer.OrdinalIgnoreCase);
            bool anyCur = false, anyPrev = false;

            foreach (DataRow row in rows.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Rows with an empty or whitespace-only account code are skipped entirely,
                // including for the anyCur and anyPrev flags.
                var code = (Convert.ToString(row[UiStrings.z()], Inv) ?? string.Empty).Trim();
                if (code.Length == 0) continue;
                var type = Convert.ToString(row[UiStrings.eZ()], Inv) ?? string.Empty;
                int linesCur = AsInt(row[UiStrings.ixY()]), linesPrev = AsInt(row[UiStrings.ixy()]);
                decimal netCur = Money(row[UiStrings.ixZ()]), netPrev = Money(row[UiStrings.ixz()]);
                decimal manual = Money(row[UiStrings.bbU()]);
                if (linesCur > 0) anyCur = true;
                if (linesPrev > 0) anyPrev = true;

                // A set, so a tile is counted once per row even when several of its prefixes
                // match. With prefixes 1 and 12 and code 1234, lengths 1 and 2 both hit, but the
                // row is added to that tile only once.
                var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int upper = Math.Min(maxLen, code.Length);
                for (int length = 1; length <= upper; length++)
                {
                    if (byPrefix.TryGetValue(code.Substring(0, length), out var owners))
                        foreach (var owner in owners) matched.Add(owner);
                }
                foreach (var owner in matched)
                {
                    var bucket = accum[owner];
                    bucket.LinesCur += linesCur; bucket.LinesPrev += linesPrev;
                    bucket.NetCur += netCur; bucket.NetPrev += netPrev; bucket.Manual += manual;
                    var magnitude = Math.Abs(netCur) + Math.Abs(netPrev) + Math.Abs(manual);
                    // The tile takes the account nature of the row with the largest combined
                    // absolute amounts; because the test is strictly greater, a tie keeps the
                    // earlier row.
                    if (magnitude > bucket.DominantAbs) { bucket.DominantAbs = magnitude; bucket.DominantCreditNature = IsCredit(type); }
                }
            }

            var map = new Dictionary<string, DisclosureUsage>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in accum)
            {
                var item = pair.Value;
                // Amounts are null when the period has no lines. Otherwise they are negated for a
                // credit nature, so a NetCur of -500 on a credit-natured tile is shown as 500.
                var usage = new DisclosureUsage
                {
                    TileCode = pair.Key,
                    LinesCurrent = item.LinesCur,
                    LinesPrevious = item.LinesPrev,
                    CurrentAmount = item.LinesCur > 0 ? (item.DominantCreditNature ? -1m : 1m) * item.NetCur : (decimal?)null,
                    PreviousAmount = item.LinesPrev > 0 ? (item.DominantCreditNature ? -1m : 1m) * item.NetPrev : (decimal?)null,
                    HasManualPrevious = Math.Abs(item.Manual) >= BalanceEpsilon,
                    ShowAmount = !AnalyticalTiles.Contains(pair.Key)
                };
                bool posted = item.LinesCur > 0 || item.LinesPrev > 0;
                // For this tile, posted also requires that some row in both periods has lines and
                // that the tile itself has lines in both periods.
                if (string.Equals(pair.Key, UiStrings.DrN(), StringComparison.OrdinalIgnoreCase))
                    posted = posted && anyCur && anyPrev && item.LinesCur > 0 && item.LinesPrev > 0;
                if (posted)
                {
                    // With postings present, the raw nets decide between Used and ZeroImpact,
                    // checked before any sign flip.
                    bool material = Math.Abs(item.NetCur) >= BalanceEpsilon || Math.Abs(item.NetPrev) >= BalanceEpsilon;
                    usage.State = material ? DisclosureUsageState.Used : DisclosureUsageState.ZeroImpact;
                }
                else if (usage.HasManualPrevious && !string.Equals(pair.Key, UiStrings.DrN(), StringComparison.OrdinalIgnoreCase))
                    usage.State = DisclosureUsageState.ManualOnly;
                else
                    usage.State = DisclosureUsageState.Unused;
                map[pair.Key] = usage;
            }

            // The snapshot is stamped with local time, while cache age is measured with UtcNow.
            return new DisclosureUsageSnapshot(map, DateTime.Now);
        }

        /// <summary>
        /// Trims the type and compares it case-insensitively against three values; anything else,
        /// including null, counts as not credit.
        /// </summary>
        private static bool IsCredit(string type)
        {
            var value = (type ?? string.Empty).Trim();
            return value.Equals(UiStrings.bat(), StringComparison.OrdinalIgnoreCase)
                || value.Equals(UiStrings.baT(), StringComparison.OrdinalIgnoreCase)
                || value.Equals(UiStrings.BVp(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null, DBNull and values that cannot be converted become 0, while an overflow in either
        /// direction becomes int.MaxValue.
        /// </summary>
        private static int AsInt(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            try { return Convert.ToInt32(value, Inv); }
            catch (FormatException) { return 0; }
            catch (InvalidCastException) { return 0; }
            catch (OverflowException) { return int.MaxValue; }
        }

        private static decimal Money(object value)
        {
            // Any value that ReportAmountFormat cannot turn into a decimal counts as 0.
            return ReportAmountFormat.ToDecimal(value) ?? 0m;
        }
    }
}
