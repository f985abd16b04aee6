/*
 * Builds the catalog of disclosure schedules, each with its column layout and account column
 * groups, and serves it through a cached view that keeps only the visible entries. EnsureCache
 * rebuilds the catalog from BuildAllDisclosures, drops the entries that fail IsDisclosureVisible,
 * and derives three lookup dictionaries: by code, by schedule number and by parent code. GetAll,
 * GetByCode, GetByScheduleNumber and GetSupplementarySchedules each call EnsureCache before
 * reading those shared static fields. A rebuild happens when the key built from the chart
 * standard, database epoch and chart signature changes, when sixty seconds have passed, or after
 * InvalidateCache. The blank-template list skips the cache and applies only the suspended-code
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Holds no instance state. All cached data lives in the static fields below and is shared by
    /// every caller in the process.
    /// </summary>
    public static class DisclosureCatalogHelper
    {
        /// <summary>
        /// Serializes rebuilds and invalidation. Accessors read the cached fields without taking
        /// this lock, relying on the fast path in EnsureCache.
        /// </summary>
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Visible definitions from the last rebuild, in catalog order. It is null before the first
        /// rebuild and after InvalidateCache, and EnsureCache treats null as a reason to rebuild.
        /// </summary>
        private static List<DisclosureDefinition> _allCache;
        /// <summary>
        /// Code lookup built from _allCache with a case-insensitive comparer. Definitions with
        /// blank codes stay in _allCache but are never keys here.
        /// </summary>
        private static Dictionary<string, DisclosureDefinition> _byCodeCache;
        /// <summary>
        /// Visible definitions for each schedule number. A main schedule and its supplementaries
        /// share one key.
        /// </summary>
        private static Dictionary<int, List<DisclosureDefinition>> _byScheduleCache;
        /// <summary>
        /// Visible supplementary definitions grouped under their ParentDisclosureCode, matched
        /// ignoring case.
        /// </summary>
        private static Dictionary<string, List<DisclosureDefinition>> _supplementaryByParentCache;
        /// <summary>
        /// Key of the inputs the current cache was built from. EnsureCache compares it ordinally
        /// against a freshly built key.
        /// </summary>
        private static string _cacheKey;
        /// <summary>
        /// Each rebuild sets this before filtering, and IsDisclosureVisible reads it to decide
        /// whether the related-parties schedule is shown.
        /// </summary>
        private static bool _relatedPartiesFlagged;
        /// <summary>
        /// UTC time of the last rebuild. MinValue makes the age check fail, so the next accessor
        /// rebuilds.
        /// </summary>
        private static DateTime _cacheAtUtc = DateTime.MinValue;
        /// <summary>
        /// Longest time a cache with an unchanged key is reused. Example: a cache built at t = 0 s
        /// is reused by a call at t = 59 s; at t = 60 s the age is no longer below 60 s, so the
        /// catalog is rebuilt.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Codes held back from both the cached catalog and the blank-template list, compared
        /// ignoring case. The benefits entry at schedule 22 takes its code from the same
        /// UiStrings.dNq() call, so it is the entry this set withholds.
        /// </summary>
        private static readonly HashSet<string> SuspendedDisclosures = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.dNq()
        };

        /// <summary>
        /// Decides whether one definition enters the cache. The checks run in order: null is
        /// hidden, a blank code is kept without further tests, a suspended code is hidden, the
        /// related-parties kind follows the flag, and every other definition depends on its account
        /// prefixes and the probe.
        /// </summary>
        private static bool IsDisclosureVisible(DisclosureDefinition d, DisclosureAccountScope.VisibleAccountsProbe probe)
        {
            // Null returns false. A present definition with a blank code returns true, so it stays
            // in the list but never reaches the code lookup.
            if (d == null || string.IsNullOrWhiteSpace(d.Code)) return d != null;
            if (SuspendedDisclosures.Contains(d.Code)) return false;
            // For this kind the flag replaces the prefix test, so its visibility does not depend
            // on the probe at all.
            if (d.Kind == DisclosureReportKind.RelatedPartiesSchedule) return _relatedPartiesFlagged;

            // DisclosureAccountScope supplies the account prefixes for this code.
            string[] prefixes = DisclosureAccountScope.PrefixesFor(d.Code);
            if (prefixes.Length == 0) return true; // no account scope → always show
            // Without a probe the row stays visible; otherwise some prefixed account must carry data.
            return probe == null || probe.AnyVisibleUnder(prefixes);
        }

        /// <summary>
        /// Builds text that identifies the inputs a catalog was built from. If the next call
        /// produces different text, EnsureCache rebuilds.
        /// </summary>
        private static string BuildCacheKey(ChartStandard standard)
        {
            long epoch;
            // A failure reading the epoch is swallowed and counted as epoch 0, so the key still
            // forms, and a later successful read changes it.
            try { epoch = MelroliaDatabaseContext.Epoch; }
            catch (Exception) { epoch = 0L; }
            // Fold the chart-of-accounts signature into the key so chart changes rebuild the visibility set.
            string coaSig;
            // If reading the signature throws, the text from UiStrings.bov() is used instead, so
            // the key is still built.
            try { coaSig = ChartFamilyService.Signature(); }
            catch (Exception) { coaSig = UiStrings.bov(); }
            // The fields are joined with the text from UiStrings.kc(), and the numbers use the
            // invariant culture so the key does not vary with the thread culture. Example:
            // standard value 2 and epoch 15 give "2", the separator, "15", the separator, and then
            // the signature.
            return ((int)standard).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + UiStrings.kc()
                + epoch.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + UiStrings.kc()
                + coaSig;
        }

        /// <summary>
        /// Makes sure _allCache and the three dictionaries match the current inputs. Every public
        /// accessor except the blank-template list calls it first. The key is computed on every
        /// call, so the epoch and signature are read even when the cache is fresh.
        /// </summary>
        private static void EnsureCache()
        {
            // Rebuild whenever the chart standard, the database epoch, the chart signature or the cache TTL change.
            string key = BuildCacheKey(ChartStandardResolver.Current);
            // The time is taken once, before locking. A caller that waited on the lock therefore
            // checks age and stamps the rebuild with the time it arrived, not the time it got the
            // lock.
            DateTime now = DateTime.UtcNow;
            // Fast path without the lock: a non-null list with a matching key and an age under the
            // TTL is reused as it is.
            if (_allCache != null && string.Equals(_cacheKey, key, StringComparison.Ordinal) && now - _cacheAtUtc < CacheTtl)
                return;

            // Only one thread rebuilds at a time. A thread that was waiting here passes the
            // re-check when the rebuild it waited on used the same key.
            lock (_cacheLock)
            {
                // Re-check inside the lock — another caller may have just filled the cache.
                if (_allCache != null && string.Equals(_cacheKey, key, StringComparison.Ordinal) && now - _cacheAtUtc < CacheTtl)
                    return;

                // Load the visible-accounts probe once per rebuild.
                DisclosureAccountScope.VisibleAccountsProbe probe = DisclosureAccountScope.VisibleAccountsProbe.Load();
                // Must run before the Where below, because IsDisclosureVisible reads this field
                // when it reaches the related-parties schedule.
                _relatedPartiesFlagged = ComputeRelatedPartiesFlagged();

                // A fresh catalog is built on every rebuild, so captions that include the currency
                // name are composed again here. A null result is treated as an empty catalog,
                // which leaves every lookup empty.
                List<DisclosureDefinition> all = (BuildAllDisclosures() ?? new List<DisclosureDefinition>())
                    .Where(d => IsDisclosureVisible(d, probe))
                    .ToList();

                // The key and timestamp come from this rebuild's inputs. The three dictionaries
                // below are derived from the filtered list, so lookups only return definitions
                // that passed the visibility test.
                // Codes compare case-insensitively. If two visible entries share a code, the one
                // with the most columns wins, then the most column groups, then the most sections,
                // then the highest schedule number. Null Columns, ColumnGroups or Sections count
                // as zero.
                _byCodeCache = all
                    .Where(x => !string.IsNullOrWhiteSpace(x?.Code))
                    .GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(x => (x.Columns?.Count ?? 0))
                        .ThenByDescending(x => (x.ColumnGroups?.Count ?? 0))
                        .ThenByDescending(x => (x.Sections?.Count ?? 0))
                        .ThenByDescending(x => x.ScheduleNumber)
                        .FirstOrDefault(), StringComparer.OrdinalIgnoreCase);
                // All items in a group share the key, so this OrderBy keeps catalog order, because
                // LINQ ordering is stable. Within a schedule the main entry therefore comes before
                // its supplementaries. Example: schedule 7 lists the receivables schedule, then
                // its total, then its aging supplementary, as far as each is visible.
                _byScheduleCache = all
                    .GroupBy(x => x.ScheduleNumber)
                    .ToDictionary(g => g.Key, g => g.OrderBy(x => x.ScheduleNumber).ToList());
                // Only entries marked supplementary with a non-blank parent code are grouped here,
                // and ties on schedule number keep catalog order. The parent's own visibility is
                // not checked, so a hidden parent can still have visible supplementaries listed
                // under its code.
                _supplementaryByParentCache = all
                    .Where(x => x.IsSupplementarySchedule && !string.IsNullOrWhiteSpace(x.ParentDisclosureCode))
                    .GroupBy(x => x.ParentDisclosureCode, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderBy(x => x.ScheduleNumber).ToList(), StringComparer.OrdinalIgnoreCase);
                // The list, time and key are published only after the dictionaries are in place.
                _cacheAtUtc = now;
                // Volatile.Write has release semantics, so the dictionary and timestamp writes
                // above cannot move after this write of the list, and the list is written before
                // the key.
                Volatile.Write(ref _allCache, all);
                Volatile.Write(ref _cacheKey, key);
            }
        }

        /// <summary>Computed inside EnsureCache under <see cref="_cacheLock"/> so it is
        /// populated before the catalog is visibility-tested.</summary>
        private static bool ComputeRelatedPartiesFlagged()
        {
            // Any exception, whether from opening the database or from RelatedPartyService, is
            // logged as a warning and counted as flagged.
            try
            {
                // Returning true keeps the related-parties schedule in the catalog while no
                // database is available.
                if (!DatabaseAccess.IsDatabaseApplied) return true; // pre-DB: structural catalog
                // The using block disposes the connection whether AnyFlagged returns or throws.
                using (DatabaseAccess db = new DatabaseAccess())
                    return RelatedPartyService.AnyFlagged(db);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                    UiStrings.dmt(),
                    null, UiStrings.dmU(), UiStrings.dmu(),
                    null, null, null, MelroliaErrorSeverity.Warning);
                // A failure shows the schedule rather than hiding it, the same outcome as the
                // pre-database case.
                return true;
            }
        }

        /// <summary>
        /// Forces the next accessor to rebuild whatever the key or age. The dictionaries are left
        /// in place, but every accessor calls EnsureCache before reading them, and the null list
        /// makes that call rebuild.
        /// </summary>
        public static void InvalidateCache()
        {
            // Because of the lock, the reset lands either before or after a whole rebuild, never
            // part way through one.
            lock (_cacheLock)
            {
                _allCache = null;
                _cacheKey = null;
                _cacheAtUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers may add or remove items without touching the
        /// cache. The definition objects inside are the cached instances.
        /// </summary>
        public static List<DisclosureDefinition> GetAll()
        {
            // Once EnsureCache returns normally, _allCache is non-null, so the copy below cannot
            // be given null.
            EnsureCache();
            return new List<DisclosureDefinition>(_allCache);
        }

        /// <summary>All non-suspended disclosure definitions that carry a code and a schedule
        /// number, sorted by schedule number with main schedules before their supplementaries.
        /// Used for blank-schedule templates.</summary>
        public static List<DisclosureDefinition> GetAllOfficialDefinitionsForBlankTemplate()
        {
            // Builds a fresh catalog instead of reading the cache, so account visibility, the
            // related-parties flag and the TTL play no part. Ties within a schedule keep catalog
            // order because OrderBy and ThenBy are stable. Example: for schedule 26 this gives the
            // commitments schedule, then its four supplementaries in the order they are added.
            return (BuildAllDisclosures() ?? new List<DisclosureDefinition>())
                .Where(d => d != null && d.ScheduleNumber > 0 && !string.IsNullOrWhiteSpace(d.Code) && !SuspendedDisclosures.Contains(d.Code))
                .OrderBy(d => d.ScheduleNumber)
                .ThenBy(d => d.IsSupplementarySchedule ? 1 : 0)
                .ToList();
        }

        /// <summary>
        /// Creates the whole catalog with new definition and column objects on every call. It holds
        /// 39 entries covering schedule numbers 1 to 29, with exactly one main entry per number.
        /// The ten supplementary entries reuse their parent's schedule number and set
        /// ParentDisclosureCode through the same UiStrings call the parent uses for Code. Each main
        /// entry is added before its supplementaries, which keeps it first in the per-schedule
        /// lists.
        /// </summary>
        private static List<DisclosureDefinition> BuildAllDisclosures()
        {
            List<DisclosureDefinition> bd = new List<DisclosureDefinition>();
            // Columns come from ColumnsOf and groups from the AssetSchedule overload, and both
            // read the schedule's ActiveColumns, so an inactive chart column drops out of both.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DQs(),
                Name = UiStrings.dem(),
                Kind = DisclosureReportKind.FixedAssetSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 1,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = false,
                Columns = BuildPropertyPlantEquipmentColumns(),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.PropertyPlantEquipment)
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DQT(),
                Name = UiStrings.deQ(),
                Kind = DisclosureReportKind.InvestmentPropertySchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 2,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = false,
                Columns = BuildInvestmentPropertyColumns(),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.InvestmentProperty)
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DQt(),
                Name = UiStrings.der(),
                Kind = DisclosureReportKind.LeasedAssetsSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 3,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = false,
                Columns = BuildLeasedAssetColumns(),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.LeasedAssets)
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DQU(),
                Name = UiStrings.deT(),
                Kind = DisclosureReportKind.BiologicalAssetsSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 4,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = false,
                Columns = BuildBiologicalColumns(),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.BiologicalAssets)
            });
            // Capex uses the generic comparison columns, but its groups still come from the
            // asset-schedule map.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRd(),
                Name = UiStrings.dmV(),
                Kind = DisclosureReportKind.CapexSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 5,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dmv()),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.CapexLines)
            });
            // ColumnGroups is not set here. If it stays null, the code-lookup tiebreak counts it
            // as zero groups.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DLv(),
                Name = UiStrings.dmW(),
                Kind = DisclosureReportKind.InventorySchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 6,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dmw())
            });
            // One of only three entries with drill-down enabled; the other two are payables and
            // revenue.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DqP(),
                Name = UiStrings.dmX(),
                Kind = DisclosureReportKind.ReceivablesSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 7,
                AllowDrillDown = true,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dmx())
            });
            // Supplementary to schedule 7: it shares that number, and its ParentDisclosureCode is
            // the receivables code, so GetSupplementarySchedules with that code returns it.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRF(),
                Name = UiStrings.deL(),
                Kind = DisclosureReportKind.ReceivablesTotalSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 7,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.DqP(),
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dmY())
            });
            // Aging schedules use the aging layout, which has a single amount column, and they
            // turn comparison off.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DQv(),
                Name = UiStrings.dmy(),
                Kind = DisclosureReportKind.AgingReceivables,
                IsIncomeStatement = false,
                ScheduleNumber = 7,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.DqP(),
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = false,
                Columns = BuildAgingColumns(UiStrings.dmZ())
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.Dqp(),
                Name = UiStrings.dmz(),
                Kind = DisclosureReportKind.CashSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 8,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNA())
            });
            // Two fixed groups built from the loan line lists, each holding the account codes
            // UasStatementMap.Disclosures.Codes returns for its lines.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DqI(),
                Name = UiStrings.dNa(),
                Kind = DisclosureReportKind.LoansSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 9,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNB()),
                ColumnGroups = new List<ScheduleColumnGroup>
                {
                    new ScheduleColumnGroup { GroupName = UiStrings.dNb(), AccountCodes = UasStatementMap.Disclosures.Codes(UasStatementMap.Disclosures.LoansGrantedLines) },
                    new ScheduleColumnGroup { GroupName = UiStrings.dNC(), AccountCodes = UasStatementMap.Disclosures.Codes(UasStatementMap.Disclosures.LoansReceivedLines) }
                }
            });
            // Investments and the schedules after it that set no ColumnGroups leave grouping to
            // the property's default.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRf(),
                Name = UiStrings.dNc(),
                Kind = DisclosureReportKind.InvestmentsSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 10,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dND())
            });
            // Intangibles use the asset-style column builder but, unlike schedules 1 to 4, define
            // no column groups.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DQu(),
                Name = UiStrings.deW(),
                Kind = DisclosureReportKind.IntangibleSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 11,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = false,
                Columns = BuildIntangibleColumns()
            });
            // Drill-down is enabled here, as for receivables. The two entries that follow are its
            // supplementaries.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRe(),
                Name = UiStrings.dNd(),
                Kind = DisclosureReportKind.PayablesSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 12,
                AllowDrillDown = true,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNE())
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRg(),
                Name = UiStrings.del(),
                Kind = DisclosureReportKind.PayablesTotalSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 12,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.DRe(),
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNe())
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DQW(),
                Name = UiStrings.dNF(),
                Kind = DisclosureReportKind.AgingPayables,
                IsIncomeStatement = false,
                ScheduleNumber = 12,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.DRe(),
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = false,
                Columns = BuildAgingColumns(UiStrings.dmZ())
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRE(),
                Name = UiStrings.dNf(),
                Kind = DisclosureReportKind.DividendsSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 13,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNG())
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DqQ(),
                Name = UiStrings.dNg(),
                Kind = DisclosureReportKind.ProvisionsSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 14,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNH())
            });
            // Unlike its provisions parent, this entry shows zero rows by default and has
            // comparison turned off.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DLw(),
                Name = UiStrings.dNh(),
                Kind = DisclosureReportKind.ContractProvisionsSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 14,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.DqQ(),
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildContractProvisionColumns()
            });
            // From here through schedule 22 every entry is marked as an income-statement schedule.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.Dqq(),
                Name = UiStrings.dNI(),
                Kind = DisclosureReportKind.SalariesSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 15,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNi())
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRI(),
                Name = UiStrings.dNJ(),
                Kind = DisclosureReportKind.GoodsSuppliesSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 16,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNj()),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.GoodsSupplyLines)
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRh(),
                Name = UiStrings.dNK(),
                Kind = DisclosureReportKind.ServicesSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 17,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNk()),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.ServiceSupplyLines)
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRG(),
                Name = UiStrings.dNL(),
                Kind = DisclosureReportKind.SubcontractSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 18,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.wd()),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.OtherUseLines)
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DqR(),
                Name = UiStrings.dNl(),
                Kind = DisclosureReportKind.RevenueSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 19,
                AllowDrillDown = true,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNM()),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.ActivityRevenueLines)
            });
            // The five names label groups by their position in OtherRevenueLines, not by their
            // position among active groups. The chart-family overload below shows how an inactive
            // line uses up its name.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DRH(),
                Name = UiStrings.dNm(),
                Kind = DisclosureReportKind.OtherRevenueSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 20,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.dNN()),
                ColumnGroups = FromAssetSchedule(UasStatementMap.Disclosures.OtherRevenueLines,
                        UiStrings.dNn(),
                        UiStrings.dNO(),
                        UiStrings.dNo(),
                        UiStrings.dNP(),
                        UiStrings.DPJ())
            });
            // An empty group list is set here rather than none. The cost-centre columns come from
            // BuildProjectCostCenterColumns.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.BTq(),
                Name = UiStrings.dNp(),
                Kind = DisclosureReportKind.CostCentersSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 21,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = false,
                Columns = BuildProjectCostCenterColumns(),
                ColumnGroups = new List<ScheduleColumnGroup>()
            });
            // Supplementary to the cost-centre schedule at number 21, shown with zero rows and no
            // comparison.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DLW(),
                Name = UiStrings.dNQ(),
                Kind = DisclosureReportKind.CenterResultsSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 21,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.BTq(),
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildCenterResultColumns()
            });
            // This entry's code is in SuspendedDisclosures, so both the cache and the blank
            // template drop it, though BuildAllDisclosures still creates it. Its five groups reuse
            // the first five benefit column captions. Only two of them carry account codes; the
            // other three hold empty lists.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.dNq(),
                Name = UiStrings.dNR(),
                Kind = DisclosureReportKind.BenefitsSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 22,
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildBenefitColumns(),
                ColumnGroups = new List<ScheduleColumnGroup>
                {
                    new ScheduleColumnGroup { GroupName = UiStrings.dNr(), AccountCodes = UasStatementMap.Disclosures.Codes(new[] { UasStatementMap.Disclosures.BenefitTransport }) },
                    new ScheduleColumnGroup { GroupName = UiStrings.dNS(), AccountCodes = new List<string>() },
                    new ScheduleColumnGroup { GroupName = UiStrings.dNs(), AccountCodes = new List<string>() },
                    new ScheduleColumnGroup { GroupName = UiStrings.dNT(), AccountCodes = UasStatementMap.Disclosures.Codes(new[] { UasStatementMap.Disclosures.BenefitMedical }) },
                    new ScheduleColumnGroup { GroupName = UiStrings.dNt(), AccountCodes = new List<string>() }
                }
            });
            // The contra schedule splits its accounts into two groups built from separate debit
            // and credit line lists.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.Dql(),
                Name = UiStrings.dNU(),
                Kind = DisclosureReportKind.ContraSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 23,
                AllowDrillDown = false,
                HideZeroRowsDefault = true,
                ShowComparison = true,
                Columns = BuildComparisonColumns(UiStrings.aB()),
                ColumnGroups = new List<ScheduleColumnGroup>
                {
                    new ScheduleColumnGroup { GroupName = UiStrings.dNu(), AccountCodes = UasStatementMap.Disclosures.Codes(UasStatementMap.Disclosures.ContraDebitLines) },
                    new ScheduleColumnGroup { GroupName = UiStrings.dNV(), AccountCodes = UasStatementMap.Disclosures.Codes(UasStatementMap.Disclosures.ContraCreditLines) }
                }
            });
            // Like the remaining schedules except the last supplementary checks, this one shows
            // zero rows by default.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DrN(),
                Name = UiStrings.dNv(),
                Kind = DisclosureReportKind.FiveYearComparison,
                IsIncomeStatement = false,
                ScheduleNumber = 24,
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildFiveYearColumns(),
                ColumnGroups = new List<ScheduleColumnGroup>()
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DrO(),
                Name = UiStrings.dNW(),
                Kind = DisclosureReportKind.FixedCapitalSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 25,
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildFixedCapitalColumns(),
                ColumnGroups = new List<ScheduleColumnGroup>()
            });
            // Parent of four supplementaries at schedule 26, more than any other schedule has.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.Dro(),
                Name = UiStrings.dNw(),
                Kind = DisclosureReportKind.CommitmentsSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 26,
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildCommitmentsColumns(),
                ColumnGroups = new List<ScheduleColumnGroup>()
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.dNX(),
                Name = UiStrings.dNx(),
                Kind = DisclosureReportKind.ContractsSummarySchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 26,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.Dro(),
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildContractsSummaryColumns()
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DrJ(),
                Name = UiStrings.dNY(),
                Kind = DisclosureReportKind.ContractBalancesSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 26,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.Dro(),
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildContractBalancesColumns()
            });
            // The only supplementary of schedule 26 marked as an income-statement schedule.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DrP(),
                Name = UiStrings.dNy(),
                Kind = DisclosureReportKind.ContractRevenueSchedule,
                IsIncomeStatement = true,
                ScheduleNumber = 26,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.Dro(),
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildContractRevenueColumns()
            });
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.dNZ(),
                Name = UiStrings.dNz(),
                Kind = DisclosureReportKind.RemainingObligationsSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 26,
                IsSupplementarySchedule = true,
                ParentDisclosureCode = UiStrings.Dro(),
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildRemainingObligationColumns()
            });
            // Because of its kind, this schedule's visibility follows _relatedPartiesFlagged
            // instead of its account prefixes.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.dnA(),
                Name = UiStrings.dna(),
                Kind = DisclosureReportKind.RelatedPartiesSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 27,
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildRelatedPartyColumns()
            });
            // Its column list is empty apart from the description column, because its amount list
            // is empty.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DQV(),
                Name = UiStrings.dnB(),
                Kind = DisclosureReportKind.StatementApprovalSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 28,
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildStatementApprovalColumns()
            });
            // Last entry. Schedule 29 has no supplementaries.
            bd.Add(new DisclosureDefinition
            {
                Code = UiStrings.DrK(),
                Name = UiStrings.dnb(),
                Kind = DisclosureReportKind.InvestmentPropertyFairValueSchedule,
                IsIncomeStatement = false,
                ScheduleNumber = 29,
                AllowDrillDown = false,
                HideZeroRowsDefault = false,
                ShowComparison = false,
                Columns = BuildInvestmentPropertyFairValueColumns()
            });
            return bd;
        }

        private static List<ScheduleColumnGroup> FromAssetSchedule(ChartFamily[] lines, params string[] names)
        {
            List<ScheduleColumnGroup> groups = new List<ScheduleColumnGroup>();
            if (lines == null) return groups;
            for (int i = 0; i < lines.Length; i++)
            {
                ChartFamily line = lines[i];
                // IsActive is checked for each line, so the groups reflect the chart state at the
                // moment the catalog is built.
                if (!UasStatementMap.Disclosures.IsActive(line)) continue;
                groups.Add(new ScheduleColumnGroup
                {
                    GroupName = names != null && i < names.Length ? names[i] : line.Title,
                    AccountCodes = line.Prefixes.ToList()
                });
            }
            return groups;
        }

        /// <summary>
        /// Turns each active column that is not an aggregate and has a group name into a group
        /// holding only that column's code. Aggregate columns still appear as columns through
        /// ColumnsOf, but never as groups.
        /// </summary>
        private static List<ScheduleColumnGroup> FromAssetSchedule(UasStatementMap.Disclosures.AssetSchedule schedule)
        {
            return schedule.ActiveColumns.Where(column => !column.IsAggregate && column.GroupName != null)
                .Select(column => new ScheduleColumnGroup { GroupName = column.GroupName, AccountCodes = new List<string> { column.Code } })
                .ToList();
        }

        /// <summary>
        /// Lists the amount columns of an asset schedule: the schedule total first, then each
        /// active column in map order. Each caption joins a title or header to its code with the
        /// text from UiStrings.gc().
        /// </summary>
        private static IEnumerable<(string Field, string Caption, int Width)> ColumnsOf(UasStatementMap.Disclosures.AssetSchedule schedule)
        {
            List<(string Field, string Caption, int Width)> result = new List<(string Field, string Caption, int Width)>
            {
                (schedule.TotalFieldName, schedule.Total.Title + UiStrings.gc() + schedule.TotalCode, schedule.TotalWidth)
            };
            foreach (UasStatementMap.Disclosures.AssetColumn column in schedule.ActiveColumns)
                result.Add((column.FieldName, column.HeaderName + UiStrings.gc() + column.Code, column.Width));
            return result;
        }

        /// <summary>
        /// Matches the code ignoring case through the dictionary's comparer. Blank input returns
        /// null without touching the cache. The object returned is the cached instance itself, so
        /// changing it affects later callers until the next rebuild.
        /// </summary>
        public static DisclosureDefinition GetByCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;
            EnsureCache();
            if (_byCodeCache.TryGetValue(code, out DisclosureDefinition value))
                return value;
            return null;
        }

        /// <summary>
        /// Returns a copy of the visible entries for that number, main entry first. An unused
        /// number, or one whose entries are all hidden, gives an empty list.
        /// </summary>
        public static List<DisclosureDefinition> GetByScheduleNumber(int number)
        {
            EnsureCache();
            if (_byScheduleCache.TryGetValue(number, out List<DisclosureDefinition> list))
                return new List<DisclosureDefinition>(list);
            return new List<DisclosureDefinition>();
        }

        /// <summary>
        /// A blank parent code returns an empty list before the cache is checked. The lookup
        /// ignores case, and the result is a copy in catalog order.
        /// </summary>
        public static List<DisclosureDefinition> GetSupplementarySchedules(string parentCode)
        {
            if (string.IsNullOrWhiteSpace(parentCode))
                return new List<DisclosureDefinition>();
            EnsureCache();
            if (_supplementaryByParentCache.TryGetValue(parentCode, out List<DisclosureDefinition> list))
                return new List<DisclosureDefinition>(list);
            return new List<DisclosureDefinition>();
        }

        /// <summary>
        /// Seven-column layout shared by most comparison schedules. VisibleIndex 0 to 6 follows
        /// list order: a fixed button column of width 45, a centred text column of width 100, a
        /// description column of width 450 captioned by the argument, three right-aligned amount
        /// columns of width 140, and a percentage column of width 110.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildComparisonColumns(string descriptionHeader)
        {
            return new List<DisclosureColumnDefinition>
            {
                new DisclosureColumnDefinition
                {
                    // The button column sets no DataType, so that property keeps its default.
                    FieldName = UiStrings.Dfh(),
                    Caption = UiStrings.aLX(),
                    VisibleIndex = 0,
                    Width = 45,
                    IsButtonColumn = true,
                    FixedWidth = true,
                    Align = DisclosureColumnAlign.Center
                },
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.DGF(),
                    Caption = UiStrings.DAs(),
                    VisibleIndex = 1,
                    Width = 100,
                    DataType = DisclosureColumnDataType.Text,
                    Align = DisclosureColumnAlign.Center
                },
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.awV(),
                    Caption = descriptionHeader,
                    VisibleIndex = 2,
                    Width = 450,
                    DataType = DisclosureColumnDataType.Text,
                    Align = DisclosureColumnAlign.Near
                },
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.bpV(),
                    Caption = UiStrings.DHn(),
                    VisibleIndex = 3,
                    Width = 140,
                    DataType = DisclosureColumnDataType.Amount,
                    Align = DisclosureColumnAlign.Far,
                    FormatString = UiStrings.bEG()
                },
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.DGm(),
                    Caption = UiStrings.DHO(),
                    VisibleIndex = 4,
                    Width = 140,
                    DataType = DisclosureColumnDataType.Amount,
                    Align = DisclosureColumnAlign.Far,
                    FormatString = UiStrings.bEG()
                },
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.DGk(),
                    Caption = UiStrings.cLY(),
                    VisibleIndex = 5,
                    Width = 140,
                    DataType = DisclosureColumnDataType.Amount,
                    Align = DisclosureColumnAlign.Far,
                    FormatString = UiStrings.bEG()
                },
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.DGL(),
                    Caption = UiStrings.dnC(),
                    VisibleIndex = 6,
                    Width = 110,
                    DataType = DisclosureColumnDataType.Percentage,
                    Align = DisclosureColumnAlign.Far,
                    FormatString = UiStrings.bEG()
                }
            };
        }

        /// <summary>
        /// A level column captioned by UiStrings.dnc() plus the description and seven amounts gives
        /// nine columns at indexes 0 to 8. Every amount caption carries the default currency name.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildProjectCostCenterColumns()
        {
            return BuildScheduleColumns(true, UiStrings.dnc(), UiStrings.dnD(), new[]
            {
                (UiStrings.BfA(), WithCurrency(UiStrings.dnd()), 110),
                (UiStrings.BGn(), WithCurrency(UiStrings.dnE()), 115),
                (UiStrings.Bff(), WithCurrency(UiStrings.dne()), 115),
                (UiStrings.Bgg(), WithCurrency(UiStrings.dnF()), 115),
                (UiStrings.Bfg(), WithCurrency(UiStrings.dnf()), 110),
                (UiStrings.BxE(), WithCurrency(UiStrings.dnG()), 105),
                (UiStrings.ddc(), WithCurrency(UiStrings.bfi()), 120)
            });
        }

        /// <summary>
        /// No level column. The first five amount captions reuse the group names of the benefits
        /// entry and carry no currency label.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildBenefitColumns()
        {
            return BuildScheduleColumns(false, null, UiStrings.dnD(), new[]
            {
                (UiStrings.deH(), UiStrings.dNr(), 120),
                (UiStrings.deh(), UiStrings.dNS(), 120),
                (UiStrings.deI(), UiStrings.dNs(), 120),
                (UiStrings.dei(), UiStrings.dNT(), 120),
                (UiStrings.deJ(), UiStrings.dNt(), 150),
                (UiStrings.ddc(), UiStrings.bfi(), 120)
            });
        }

        /// <summary>
        /// Ten amount columns in five pairs: a currency-labelled column of width 95, then an
        /// unlabelled one of width 85. BuildScheduleColumns types all ten as amounts.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildFiveYearColumns()
        {
            return BuildScheduleColumns(false, null, UiStrings.wd(), new[]
            {
                (UiStrings.dfs(), WithCurrency(UiStrings.dng()), 95),
                (UiStrings.dfT(), UiStrings.dnH(), 85),
                (UiStrings.dft(), WithCurrency(UiStrings.dnh()), 95),
                (UiStrings.dfU(), UiStrings.dnI(), 85),
                (UiStrings.dfu(), WithCurrency(UiStrings.dni()), 95),
                (UiStrings.dfV(), UiStrings.dnJ(), 85),
                (UiStrings.dfv(), WithCurrency(UiStrings.dnj()), 95),
                (UiStrings.dfW(), UiStrings.dnK(), 85),
                (UiStrings.dfw(), WithCurrency(UiStrings.dnk()), 95),
                (UiStrings.dfX(), UiStrings.dnL(), 85)
            });
        }

        /// <summary>
        /// Level caption from UiStrings.aiT(). The last of the four amounts uses the closing field
        /// and caption pair (ddc, bfi) shared with several other layouts.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildFixedCapitalColumns()
        {
            return BuildScheduleColumns(true, UiStrings.aiT(), UiStrings.dnl(), new[]
            {
                (UiStrings.dGd(), WithCurrency(UiStrings.dnM()), 120),
                (UiStrings.dGE(), WithCurrency(UiStrings.dnm()), 120),
                (UiStrings.BtL(), WithCurrency(UiStrings.dnN()), 140),
                (UiStrings.ddc(), WithCurrency(UiStrings.bfi()), 120)
            });
        }

        /// <summary>
        /// Three currency-labelled amounts after the description, with no level column.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildCommitmentsColumns()
        {
            return BuildScheduleColumns(false, null, UiStrings.wd(), new[]
            {
                (UiStrings.ddb(), WithCurrency(UiStrings.DHk()), 125),
                (UiStrings.ddC(), WithCurrency(UiStrings.DHc()), 125),
                (UiStrings.ddc(), WithCurrency(UiStrings.bfi()), 125)
            });
        }

        /// <summary>
        /// Appends the default currency name to a caption through CurrencyFormatter. The name is
        /// resolved whenever a catalog is built, so a change appears at the next rebuild.
        /// </summary>
        private static string WithCurrency(string caption)
        {
            return CurrencyFormatter.ComposeLabel(caption, CurrencyFormatter.ResolveDefaultCurrencyName(null));
        }

        /// <summary>
        /// Thirteen columns: level, description and eleven amounts.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildContractsSummaryColumns()
        {
            List<DisclosureColumnDefinition> cols = BuildScheduleColumns(true, UiStrings.dnn(), UiStrings.aXq(), new[]
            {
                (UiStrings.ddh(), WithCurrency(UiStrings.bUb()), 110),
                (UiStrings.ddI(), WithCurrency(UiStrings.dnO()), 110),
                (UiStrings.ddi(), WithCurrency(UiStrings.dno()), 115),
                (UiStrings.ddJ(), WithCurrency(UiStrings.dnP()), 110),
                (UiStrings.dBe(), WithCurrency(UiStrings.dnp()), 110),
                (UiStrings.Drn(), UiStrings.cyZ(), 85),
                (UiStrings.ddj(), WithCurrency(UiStrings.dnQ()), 105),
                (UiStrings.ddK(), WithCurrency(UiStrings.dnq()), 110),
                (UiStrings.ddk(), WithCurrency(UiStrings.dnR()), 115),
                (UiStrings.ddL(), WithCurrency(UiStrings.dnr()), 105),
                (UiStrings.CUd(), WithCurrency(UiStrings.dnS()), 115)
            });
            // BuildScheduleColumns types every amount column as Amount, so the column whose field
            // name matches UiStrings.Drn() is switched to Percentage here. It keeps the amount
            // format string and right alignment, and its caption is the only one in this layout
            // without a currency label.
            foreach (DisclosureColumnDefinition column in cols)
            {
                if (column.FieldName == UiStrings.Drn())
                    column.DataType = DisclosureColumnDataType.Percentage;
            }
            return cols;
        }

        /// <summary>
        /// No level column. Its three amounts end with a caption shared with the comparison layout.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildContractBalancesColumns()
        {
            return BuildScheduleColumns(false, null, UiStrings.wd(), new[]
            {
                (UiStrings.ddN(), WithCurrency(UiStrings.dns()), 130),
                (UiStrings.bpP(), WithCurrency(UiStrings.dnT()), 130),
                (UiStrings.cHo(), WithCurrency(UiStrings.cLY()), 120)
            });
        }

        /// <summary>
        /// A level column captioned by UiStrings.LN(), then two currency-labelled amounts.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildContractRevenueColumns()
        {
            return BuildScheduleColumns(true, UiStrings.LN(), UiStrings.wd(), new[]
            {
                (UiStrings.ddb(), WithCurrency(UiStrings.DGT()), 130),
                (UiStrings.ddC(), WithCurrency(UiStrings.dCX()), 130)
            });
        }

        /// <summary>
        /// Level, description and five currency-labelled amounts, so VisibleIndex runs from 0 to 6.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildRemainingObligationColumns()
        {
            return BuildScheduleColumns(true, UiStrings.dnn(), UiStrings.dnt(), new[]
            {
                (UiStrings.dEb(), WithCurrency(UiStrings.dnU()), 125),
                (UiStrings.dEC(), WithCurrency(UiStrings.dnu()), 110),
                (UiStrings.dEc(), WithCurrency(UiStrings.DRY()), 115),
                (UiStrings.dED(), WithCurrency(UiStrings.dnV()), 110),
                (UiStrings.dEd(), WithCurrency(UiStrings.dnv()), 110)
            });
        }

        /// <summary>
        /// Uses the same two amount pairs (ddb, ddC) as the commitments layout, but adds a level
        /// column.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildRelatedPartyColumns()
        {
            return BuildScheduleColumns(true, UiStrings.dnW(), UiStrings.dnw(), new[]
            {
                (UiStrings.ddb(), WithCurrency(UiStrings.DHk()), 130),
                (UiStrings.ddC(), WithCurrency(UiStrings.DHc()), 130)
            });
        }

        private static List<DisclosureColumnDefinition> BuildStatementApprovalColumns()
        {
            // An empty amount array makes BuildScheduleColumns return only the description column,
            // at index 0.
            return BuildScheduleColumns(false, null, UiStrings.wd(), new (string FieldName, string Caption, int Width)[0]);
        }

        /// <summary>
        /// Three of the eight amount captions (dnZ, dOA, dOa) carry no currency label, yet
        /// BuildScheduleColumns still types all of them as amounts.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildInvestmentPropertyFairValueColumns()
        {
            return BuildScheduleColumns(true, UiStrings.dnX(), UiStrings.dnx(), new[]
            {
                (UiStrings.ddI(), WithCurrency(UiStrings.DAF()), 115),
                (UiStrings.ded(), WithCurrency(UiStrings.dnY()), 120),
                (UiStrings.Drk(), WithCurrency(UiStrings.dny()), 120),
                (UiStrings.Drl(), UiStrings.dnZ(), 95),
                (UiStrings.deE(), WithCurrency(UiStrings.dnz()), 120),
                (UiStrings.DrM(), UiStrings.dOA(), 100),
                (UiStrings.Drm(), UiStrings.dOa(), 85),
                (UiStrings.Ckj(), WithCurrency(UiStrings.dOB()), 120)
            });
        }

        /// <summary>
        /// Zero rows show by default for the schedule that uses this layout, so all five amounts
        /// appear even when empty.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildContractProvisionColumns()
        {
            return BuildScheduleColumns(true, UiStrings.dnn(), UiStrings.dOb(), new[]
            {
                (UiStrings.ddN(), WithCurrency(UiStrings.dOC()), 115),
                (UiStrings.cHN(), WithCurrency(UiStrings.dOc()), 115),
                (UiStrings.dEG(), WithCurrency(UiStrings.dOD()), 125),
                (UiStrings.dEg(), WithCurrency(UiStrings.aXN()), 105),
                (UiStrings.bpP(), WithCurrency(UiStrings.dOd()), 115)
            });
        }

        /// <summary>
        /// Six currency-labelled amounts after a level column captioned by UiStrings.dOE().
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildCenterResultColumns()
        {
            return BuildScheduleColumns(true, UiStrings.dOE(), UiStrings.dOe(), new[]
            {
                (UiStrings.ddJ(), WithCurrency(UiStrings.CrY()), 120),
                (UiStrings.ddI(), WithCurrency(UiStrings.Drq()), 120),
                (UiStrings.dEw(), WithCurrency(UiStrings.dOF()), 120),
                (UiStrings.dEX(), WithCurrency(UiStrings.dOf()), 125),
                (UiStrings.dEx(), WithCurrency(UiStrings.dOG()), 125),
                (UiStrings.CUd(), WithCurrency(UiStrings.dOg()), 125)
            });
        }

        /// <summary>
        /// Shared builder for the layouts that are not asset schedules. VisibleIndex counts up from
        /// 0 in the order columns are added: an optional level column of width 95, a description
        /// column of width 360, then one Amount column per tuple with the shared format string.
        /// Null headers fall back to UiStrings.DAs() for the level and UiStrings.wd() for the
        /// description. Example: includeLevel true with two tuples gives indexes 0, 1, 2 and 3.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildScheduleColumns(bool includeLevel, string levelHeader, string descriptionHeader,
            IEnumerable<(string FieldName, string Caption, int Width)> amountColumns)
        {
            List<DisclosureColumnDefinition> cols = new List<DisclosureColumnDefinition>();
            int index = 0;
            // When includeLevel is false, levelHeader is ignored and the description column takes
            // index 0.
            if (includeLevel)
            {
                cols.Add(new DisclosureColumnDefinition { FieldName = UiStrings.DGF(), Caption = levelHeader ?? UiStrings.DAs(), VisibleIndex = index++, Width = 95, DataType = DisclosureColumnDataType.Text, Align = DisclosureColumnAlign.Center });
            }
            cols.Add(new DisclosureColumnDefinition { FieldName = UiStrings.awV(), Caption = descriptionHeader ?? UiStrings.wd(), VisibleIndex = index++, Width = 360, DataType = DisclosureColumnDataType.Text, Align = DisclosureColumnAlign.Near });
            // Tuples are added in the order given, so the caller's array order is the on-screen
            // order.
            foreach ((string FieldName, string Caption, int Width) c in amountColumns)
            {
                cols.Add(new DisclosureColumnDefinition
                {
                    FieldName = c.FieldName,
                    Caption = c.Caption,
                    VisibleIndex = index++,
                    Width = c.Width,
                    DataType = DisclosureColumnDataType.Amount,
                    Align = DisclosureColumnAlign.Far,
                    FormatString = UiStrings.bEG()
                });
            }
            return cols;
        }

        /// <summary>
        /// The five asset-schedule builders differ only in the header text and the UasStatementMap
        /// schedule they pass in.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildPropertyPlantEquipmentColumns()
        {
            return BuildAssetScheduleColumns(UiStrings.dOH(), ColumnsOf(UasStatementMap.Disclosures.PropertyPlantEquipment));
        }

        private static List<DisclosureColumnDefinition> BuildInvestmentPropertyColumns()
        {
            return BuildAssetScheduleColumns(UiStrings.dOh(), ColumnsOf(UasStatementMap.Disclosures.InvestmentProperty));
        }

        private static List<DisclosureColumnDefinition> BuildLeasedAssetColumns()
        {
            return BuildAssetScheduleColumns(UiStrings.dOI(), ColumnsOf(UasStatementMap.Disclosures.LeasedAssets));
        }

        private static List<DisclosureColumnDefinition> BuildBiologicalColumns()
        {
            return BuildAssetScheduleColumns(UiStrings.dOi(), ColumnsOf(UasStatementMap.Disclosures.BiologicalAssets));
        }

        private static List<DisclosureColumnDefinition> BuildIntangibleColumns()
        {
            return BuildAssetScheduleColumns(UiStrings.dOJ(), ColumnsOf(UasStatementMap.Disclosures.IntangibleAssets));
        }

        /// <summary>
        /// Asset layouts start with a description column under field name UiStrings.DOB(), not the
        /// UiStrings.awV() field the other builders use, and they have no button or level column.
        /// Amount columns follow from index 1, with the schedule total first as ColumnsOf orders
        /// them.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildAssetScheduleColumns(string descriptionHeader,
            IEnumerable<(string FieldName, string Caption, int Width)> amountColumns)
        {
            List<DisclosureColumnDefinition> cols = new List<DisclosureColumnDefinition>
            {
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.DOB(),
                    Caption = descriptionHeader ?? UiStrings.wd(),
                    VisibleIndex = 0,
                    Width = 360,
                    DataType = DisclosureColumnDataType.Text,
                    Align = DisclosureColumnAlign.Near
                }
            };
            int index = 1;
            foreach ((string FieldName, string Caption, int Width) c in amountColumns)
            {
                cols.Add(new DisclosureColumnDefinition
                {
                    FieldName = c.FieldName,
                    Caption = c.Caption,
                    VisibleIndex = index++,
                    Width = c.Width,
                    DataType = DisclosureColumnDataType.Amount,
                    Align = DisclosureColumnAlign.Far,
                    FormatString = UiStrings.bEG()
                });
            }
            return cols;
        }

        /// <summary>
        /// Same first three columns as BuildComparisonColumns, followed by one amount column
        /// captioned by UiStrings.aXD() at index 3. Only the description caption varies between
        /// callers.
        /// </summary>
        private static List<DisclosureColumnDefinition> BuildAgingColumns(string descriptionHeader)
        {
            return new List<DisclosureColumnDefinition>
            {
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.Dfh(),
                    Caption = UiStrings.aLX(),
                    VisibleIndex = 0,
                    Width = 45,
                    IsButtonColumn = true,
                    FixedWidth = true,
                    Align = DisclosureColumnAlign.Center
                },
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.DGF(),
                    Caption = UiStrings.DAs(),
                    VisibleIndex = 1,
                    Width = 100,
                    DataType = DisclosureColumnDataType.Text,
                    Align = DisclosureColumnAlign.Center
                },
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.awV(),
                    Caption = descriptionHeader,
                    VisibleIndex = 2,
                    Width = 450,
                    DataType = DisclosureColumnDataType.Text,
                    Align = DisclosureColumnAlign.Near
                },
                new DisclosureColumnDefinition
                {
                    FieldName = UiStrings.bpV(),
                    Caption = UiStrings.aXD(),
                    VisibleIndex = 3,
                    Width = 140,
                    DataType = DisclosureColumnDataType.Amount,
                    Align = DisclosureColumnAlign.Far,
                    FormatString = UiStrings.bEG()
                }
            };
        }
    }
}
