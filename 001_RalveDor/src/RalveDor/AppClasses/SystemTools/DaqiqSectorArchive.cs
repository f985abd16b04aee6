/*
 * Decides whether a navigation item of a sector group is shown normally, shown as a read-only
 * archive, or blocked, and refuses to create new sector documents while the group is hidden. A
 * group is hidden when the business type does not show it or, for one group, when a setting is
 * off. Only items listed in the two maps, and tied to that same group, can become archive entries,
 * and only while the sector still has data or open work. Those facts come from database count
 * queries that are cached per group key for 30 seconds under a lock and cleared through a callback
 * registered with the database context.
 */
global using MelroliaSectorArchive = RalveDor.AppClasses.SystemTools.DaqiqSectorArchive;
using System;
using System.Collections.Generic;
using System.Globalization;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// دورة حياة مجموعات قطاعات النشاط: المجموعة المخفية محجوبة، وعناصر مختارة منها تظهر
    /// كأرشيف للقراءة متى وُجدت بيانات القطاع.
    /// </summary>
    public static class DaqiqSectorArchive
    {
        public const string RestaurantGroup = "groupRestaurant";
        public const string ManufacturingGroup = "groupManufacturing";
        public const string ArchiveTitleSuffix = " (أرشيف - للقراءة)";

        /// <summary>
        /// Probe results are reused for 30 seconds per key; a result stored at 10:00:00 UTC is
        /// returned until 10:00:30.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
        private static readonly object Gate = new object();
        /// <summary>
        /// Keys compare case-insensitively, so group keys that differ only in case share one entry.
        /// </summary>
        private static readonly Dictionary<string, (bool HasSectorData, bool HasOpenWork, DateTime Ts)> Cache =
            new Dictionary<string, (bool, bool, DateTime)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// تقارير القطاع التي تظهر في الأرشيف متى وُجدت بيانات القطاع — كل واحد مرتبط بمجموعته صراحةً.
        /// </summary>
        private static readonly Dictionary<string, string> ReportItems =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [Localization2.UiStrings.aqD()] = Localization2.UiStrings.aQY(),
                [Localization2.UiStrings.aPW()] = Localization2.UiStrings.aMR()
            };

        /// <summary>عناصر عمل القطاع التي تظهر في الأرشيف متى وُجد عمل مفتوح فيه.</summary>
        private static readonly Dictionary<string, string> OpenWorkItems =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [Localization2.UiStrings.aQy()] = Localization2.UiStrings.aQY(),
                [Localization2.UiStrings.GKa()] = Localization2.UiStrings.aQY(),
                [Localization2.UiStrings.aqa()] = Localization2.UiStrings.aQY(),
                [Localization2.UiStrings.aPf()] = Localization2.UiStrings.aMR()
            };

        /// <summary>
        /// Registers InvalidateCache with the database context under a key, so cached probes can be
        /// cleared from there. This runs once, before the class is first used.
        /// </summary>
        static DaqiqSectorArchive()
        {
            DaqiqDatabaseContext.Register(Localization2.UiStrings.knr(), InvalidateCache);
        }

        public static void InvalidateCache()
        {
            lock (Gate)
            {
                Cache.Clear();
            }
        }

        /// <summary>القطاع محجوب إن لم تكن مجموعته ظاهرة لنوع النشاط، أو إن عُطِّل إعداده.</summary>
        public static bool IsSectorHidden(string groupKey)
        {
            // A group the business type does not show is hidden regardless of any setting.
            if (!DaqiqBusinessTypeService.IsSectorGroupVisible(groupKey))
                return true;
            // For the one group compared here, a disabled setting also hides it; true is passed as
            // the setting's default.
            return string.Equals(groupKey, Localization2.UiStrings.aMR(), StringComparison.OrdinalIgnoreCase)
                   && !DaqiqSettingsService.GetBool(Localization2.UiStrings.amX(), true);
        }

        /// <summary>
        /// لا يُعلَّم كأرشيف سوى العناصر المعروفة المرتبطة بمجموعتها، ومتى وُجدت بيانات أو عمل مفتوح في القطاع.
        /// </summary>
        public static bool IsArchiveCandidate(string groupKey, string navItemName)
        {
            if (string.IsNullOrWhiteSpace(navItemName))
                return false;
            // An item counts only when the map ties it to the group being asked about, so a report
            // item belonging to another group returns false.
            if (ReportItems.TryGetValue(navItemName, out string reportGroup)
                && string.Equals(reportGroup, groupKey, StringComparison.OrdinalIgnoreCase))
            {
                // Report items need any sector data, whereas the open-work items below need open
                // work specifically.
                return HasSectorData(groupKey);
            }
            if (OpenWorkItems.TryGetValue(navItemName, out string workGroup)
                && string.Equals(workGroup, groupKey, StringComparison.OrdinalIgnoreCase))
            {
                return HasOpenWork(groupKey);
            }
            return false;
        }

        public static bool HasSectorData(string groupKey)
        {
            return Probe(groupKey).HasSectorData;
        }

        public static bool HasOpenWork(string groupKey)
        {
            return Probe(groupKey).HasOpenWork;
        }

        /// <summary>
        /// Items of a visible group are always Normal; items of a hidden group are Archive when
        /// IsArchiveCandidate holds and Blocked otherwise.
        /// </summary>
        public static DaqiqSectorAccess GetAccess(string groupKey, string navItemName)
        {
            if (!IsSectorHidden(groupKey))
                return DaqiqSectorAccess.Normal;
            if (!IsArchiveCandidate(groupKey, navItemName))
                return DaqiqSectorAccess.Blocked;
            return DaqiqSectorAccess.Archive;
        }

        public static string BuildArchiveNotice(string groupKey, string navItemName)
        {
            string group = GroupDisplayName(groupKey);
            // Report items get one notice ending and every other item, including a blank name,
            // gets the other.
            if (string.IsNullOrWhiteSpace(navItemName) || !ReportItems.ContainsKey(navItemName))
            {
                return Localization2.UiStrings.knS() + group + Localization2.UiStrings.kns();
            }
            return Localization2.UiStrings.knS() + group + Localization2.UiStrings.knT();
        }

        /// <summary>
        /// حارس تنفيذي لإنشاء سجل جديد في قطاع محجوب.
        /// </summary>
        public static void EnsureCanCreateNewSectorDocument(string groupKey)
        {
            // A hidden group throws even when some of its items are reachable as an archive, so
            // archive access never permits new documents.
            if (!IsSectorHidden(groupKey))
                return;
            var group = GroupDisplayName(groupKey);
            var hint = string.Equals(groupKey, Localization2.UiStrings.aMR(), StringComparison.OrdinalIgnoreCase)
                ? Localization2.UiStrings.knU()
                : Localization2.UiStrings.knt();
            throw new InvalidOperationException(Localization2.UiStrings.knu() + group + Localization2.UiStrings.knV() + hint);
        }

        private static string GroupDisplayName(string groupKey)
        {
            // Any key other than the compared one, including null, gets the second display name.
            return string.Equals(groupKey, Localization2.UiStrings.aMR(), StringComparison.OrdinalIgnoreCase) ? Localization2.UiStrings.aKf() : Localization2.UiStrings.agb();
        }

        private static (bool HasSectorData, bool HasOpenWork, DateTime Ts) Probe(string groupKey)
        {
            // A null key is cached under the empty string and yields false for both flags.
            string key = groupKey ?? string.Empty;
            lock (Gate)
            {
                // The lock covers only cache reads and writes. The queries run outside it, so two
                // callers can query at the same time and the last stored result wins.
                if (Cache.TryGetValue(key, out var entry) && DateTime.UtcNow - entry.Ts < CacheTtl)
                    return entry;
            }

            bool hasSectorData = false;
            bool hasOpenWork = false;
            // Without an applied database both flags stay false, and that result is cached for the
            // full 30 seconds.
            if (DatabaseAccess.IsDatabaseApplied)
            {
                using (var db = new DatabaseAccess())
                {
                    if (string.Equals(key, Localization2.UiStrings.aQY(), StringComparison.OrdinalIgnoreCase))
                    {
                        var hasMeals = DaqiqSchemaProbeCache.TableExists(db, Localization2.UiStrings.cFL());
                        var hasMixes = DaqiqSchemaProbeCache.TableExists(db, Localization2.UiStrings.cFk());
                        // Each count query runs only when its table exists. Open work in either
                        // table also counts as sector data, and the || short-circuit skips the
                        // remaining queries once one is positive.
                        hasOpenWork = (hasMeals && ToLong(db.ExecuteScalar(Localization2.UiStrings.knv())) > 0)
                                   || (hasMixes && ToLong(db.ExecuteScalar(Localization2.UiStrings.knW())) > 0);
                        hasSectorData = hasOpenWork
                                     || (hasMeals && ToLong(db.ExecuteScalar(Localization2.UiStrings.kNJ())) > 0)
                                     || (hasMixes && ToLong(db.ExecuteScalar(Localization2.UiStrings.knw())) > 0);
                    }
                    else if (string.Equals(key, Localization2.UiStrings.aMR(), StringComparison.OrdinalIgnoreCase)
                             && DaqiqSchemaProbeCache.TableExists(db, Localization2.UiStrings.CLM()))
                    {
                        // For this group both counts depend on the single table checked above; any
                        // other group key yields false for both flags.
                        hasOpenWork = ToLong(db.ExecuteScalar(Localization2.UiStrings.knX())) > 0;
                        hasSectorData = hasOpenWork
                                     || ToLong(db.ExecuteScalar(Localization2.UiStrings.knx())) > 0;
                    }
                }
            }

            var result = (hasSectorData, hasOpenWork, DateTime.UtcNow);
            lock (Gate)
            {
                Cache[key] = result;
            }
            return result;
        }

        private static long ToLong(object value)
        {
            // Null and DBNull become 0, so an empty scalar result reads as no rows.
            return value == null || value == DBNull.Value ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
    }
}
