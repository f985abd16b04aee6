/*
 * Decides which disclosures are active in a reporting context by building each candidate's
 * schedule data, then wraps the result in a DisclosureNumberingMap. ResolveForContextIfSequential
 * reads the template settings and goes on to compute only when sequential renumbering is on;
 * ResolveForContext always computes the active sets. The computed canonical and primary sets live
 * in a single static cache entry guarded by Sync, keyed by the database epoch and the context
 * values, and valid for 60 seconds. Invalidate, registered with MelroliaDatabaseContext in the
 * static constructor, clears that entry. Compute walks the catalog in number order, skips work it
 * can prove redundant, and treats build failures as inactive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.AppReports.Builders;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Resolves which disclosures are rendered in the current reporting context and how they are renumbered.
    /// Canonical numbers stay on <see cref="DisclosureDefinition.ScheduleNumber"/>; display numbers use <see cref="DisclosureNumberingMap"/>.
    /// </summary>
    public static class DisclosureNumberingService
    {
        /// <summary>
        /// Guards the four cache fields; the costly Compute runs outside the lock.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only one entry is cached: a request for a different context replaces the stored sets.
        /// </summary>
        private static string _cacheKey;
        private static DateTime _cachedAtUtc;
        private static HashSet<int> _cachedActiveNumbers;
        private static HashSet<int> _cachedActivePrimaryNumbers;

        /// <summary>
        /// Runs once before the class is first used, so Invalidate is registered before any caching
        /// happens.
        /// </summary>
        static DisclosureNumberingService()
        {
            // Invalidate is passed to MelroliaDatabaseContext under this key so the cache can be
            // cleared from there.
            MelroliaDatabaseContext.Register(
                Localization2.UiStrings.dOW(),
                Invalidate);
        }

        public static void Invalidate()
        {
            lock (Sync)
            {
                _cacheKey = null;
                _cachedActiveNumbers = null;
                _cachedActivePrimaryNumbers = null;
                // MinValue also makes any later age check fail, on top of the cleared sets.
                _cachedAtUtc = DateTime.MinValue;
            }
        }

        public static DisclosureNumberingMap ResolveForContextIfSequential(
            FinancialPackageTemplateSettings settings,
            int fiscalYearId,
            int? previousFiscalYearId,
            DateTime asOfDate,
            DateTime? previousAsOfDate,
            int costCenterId,
            bool hideZeroRows = true,
            CancellationToken cancellationToken = default)
        {
            // A null settings argument triggers a load; if loading throws, LoadSettingsSafe
            // returns null and the canonical map is used.
            var s = settings ?? LoadSettingsSafe();
            // Returns Canonical() with no filter, so every positive number counts as active and
            // keeps its number; ResolveForContext with sequential false, by contrast, still
            // filters out inactive disclosures.
            if (s == null || !s.RenumberActiveDisclosuresSequentially || fiscalYearId <= 0)
                return DisclosureNumberingMap.Canonical();

            return ResolveForContext(
                fiscalYearId,
                previousFiscalYearId,
                asOfDate,
                previousAsOfDate,
                costCenterId,
                hideZeroRows,
                sequential: true,
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Builds an active-disclosure map for the given context (used by pickers and template renderer).
        /// Results are cached per context for a short time.
        /// </summary>
        public static DisclosureNumberingMap ResolveForContext(
            int fiscalYearId,
            int? previousFiscalYearId,
            DateTime asOfDate,
            DateTime? previousAsOfDate,
            int costCenterId,
            bool hideZeroRows = true,
            bool sequential = true,
            CancellationToken cancellationToken = default)
        {
            // With no fiscal year there is nothing to evaluate, so the unfiltered canonical map is
            // returned.
            if (fiscalYearId <= 0)
                return DisclosureNumberingMap.Canonical();

            long epoch = 0;
            // Putting the epoch in the key means a changed database epoch gives a new key; if
            // reading it fails, 0 is used.
            try { epoch = MelroliaDatabaseContext.Epoch; } catch (Exception) { epoch = 0; }
            // Only the date part of each date goes into the key, so times on the same day share an
            // entry. The sequential flag is left out because the cached sets do not depend on it,
            // and the map is rebuilt from them on every call.
            string cacheKey = string.Join(Localization2.UiStrings.kc(), new[]
            {
                epoch.ToString(Inv),
                fiscalYearId.ToString(Inv),
                previousFiscalYearId?.ToString(Inv) ?? Localization2.UiStrings.dOw(),
                asOfDate.Date.ToString(Localization2.UiStrings.Py(), Inv),
                previousAsOfDate?.Date.ToString(Localization2.UiStrings.Py(), Inv) ?? Localization2.UiStrings.dOw(),
                costCenterId.ToString(Inv),
                hideZeroRows ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP()
            });

            lock (Sync)
            {
                // A hit needs stored sets, an ordinal key match and an age under 60 seconds.
                if (_cachedActiveNumbers != null
                    && string.Equals(_cacheKey, cacheKey, StringComparison.Ordinal)
                    && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
                {
                    return DisclosureNumberingMap.FromActiveNumbers(_cachedActiveNumbers, sequential, _cachedActivePrimaryNumbers);
                }
            }

            // Computed without holding the lock, so two callers that miss at once may both
            // compute, and whichever stores last becomes the cached entry. A cancellation throws
            // before the store and leaves the cache as it was.
            var active = Compute(
                fiscalYearId,
                previousFiscalYearId,
                asOfDate,
                previousAsOfDate,
                costCenterId,
                hideZeroRows,
                cancellationToken);

            lock (Sync)
            {
                _cacheKey = cacheKey;
                _cachedActiveNumbers = active.ActiveCanonicalNumbers;
                _cachedActivePrimaryNumbers = active.ActivePrimaryCanonicalNumbers;
                _cachedAtUtc = DateTime.UtcNow;
            }

            return DisclosureNumberingMap.FromActiveNumbers(
                active.ActiveCanonicalNumbers,
                sequential,
                active.ActivePrimaryCanonicalNumbers);
        }

        private static (HashSet<int> ActiveCanonicalNumbers, HashSet<int> ActivePrimaryCanonicalNumbers) Compute(
            int fiscalYearId,
            int? previousFiscalYearId,
            DateTime asOfDate,
            DateTime? previousAsOfDate,
            int costCenterId,
            bool hideZeroRows,
            CancellationToken cancellationToken)
        {
            var activeNumbers = new HashSet<int>();
            var activePrimaryNumbers = new HashSet<int>();

            // Fast path: account-direct disclosures are skipped without building their data
            // when the usage snapshot proves their accounts unused.
            DisclosureUsageSnapshot usageSnapshot = null;
            // The usage snapshot is taken only when no cost center is given (costCenterId 0 or
            // below).
            if (costCenterId <= 0)
            {
                // Cancellation propagates; any other failure leaves the snapshot null, so every
                // disclosure is built.
                try
                {
                    // The snapshot gets a resolved previous year when none is given, while the
                    // data builds below still receive the caller's value.
                    int? prev = previousFiscalYearId ?? FinancialStatementPackageReports.ResolvePreviousFiscalYearId(fiscalYearId);
                    usageSnapshot = DisclosureUsageService.Compute(
                        fiscalYearId,
                        prev,
                        asOfDate.Date,
                        previousAsOfDate,
                        forceRefresh: false,
                        cancellationToken: cancellationToken);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { usageSnapshot = null; }
            }

            var definitions = DisclosureCatalogHelper.GetAll();
            // Sorts by canonical number with primaries before supplements for the same number;
            // null entries compare as 0 and are skipped below.
            definitions.Sort((a, b) =>
            {
                int cmp = (a?.ScheduleNumber ?? 0).CompareTo(b?.ScheduleNumber ?? 0);
                if (cmp != 0) return cmp;
                return (a?.IsSupplementarySchedule == true ? 1 : 0)
                    .CompareTo(b?.IsSupplementarySchedule == true ? 1 : 0);
            });

            var helper = new ScheduleDisclosureHelper();
            foreach (var definition in definitions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (definition == null || definition.ScheduleNumber <= 0 || string.IsNullOrWhiteSpace(definition.Name))
                    continue;
                // Because primaries come first, a later primary is built only when earlier
                // primaries for its number were inactive, and a supplement only when nothing has
                // yet made its number active.
                if (activeNumbers.Contains(definition.ScheduleNumber)
                    && (definition.IsSupplementarySchedule
                        || activePrimaryNumbers.Contains(definition.ScheduleNumber)))
                    continue;

                // Disclosures that FinancialPackageService excludes are never active.
                if (!FinancialPackageService.IsDisclosureIncluded(definition))
                    continue;

                // Skip the data build for account-direct disclosures proven unused.
                if (usageSnapshot != null && TryFastSkipInactiveAccountDirect(definition, usageSnapshot))
                    continue;

                try
                {
                    // Builds the full schedule with the caller's previousFiscalYearId and cost
                    // center, the costly step that the skips above avoid.
                    var di = helper.GetScheduleData(
                        definition,
                        fiscalYearId,
                        previousFiscalYearId,
                        asOfDate.Date,
                        previousAsOfDate,
                        costCenterId,
                        hideZeroRows);

                    // Active means at least one row and amounts that HasMeaningfulAmounts accepts.
                    // Only non-supplements also mark the number as primary, so a number made
                    // active only by a supplement is later treated as an orphan by
                    // ApplyToDefinition.
                    if (di != null && di.Rows.Count > 0 && FinancialPackageService.HasMeaningfulAmounts(di))
                    {
                        activeNumbers.Add(definition.ScheduleNumber);
                        if (!definition.IsSupplementarySchedule)
                            activePrimaryNumbers.Add(definition.ScheduleNumber);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { /* build failure — treat as inactive */ }
            }

            return (activeNumbers, activePrimaryNumbers);
        }

        private static bool TryFastSkipInactiveAccountDirect(
            DisclosureDefinition definition,
            DisclosureUsageSnapshot snapshot)
        {
            if (definition == null || snapshot == null)
                return false;
            // These five schedule numbers are never fast-skipped and always go through the full
            // build.
            if (definition.ScheduleNumber == 7 || definition.ScheduleNumber == 8
                || definition.ScheduleNumber == 27 || definition.ScheduleNumber == 28
                || definition.ScheduleNumber == 29)
                return false;

            string accountKey = DisclosureNumberToAccountKey(definition.Code);
            if (string.IsNullOrEmpty(accountKey))
                return false;

            // Skips only when the snapshot has an entry for the key and reports it unused; with no
            // entry, the data is built.
            DisclosureUsage usage = snapshot.For(accountKey);
            return usage != null && !usage.IsUsed;
        }

        private static string DisclosureNumberToAccountKey(string disclosureNumber)
        {
            // Blank codes map to null, which turns off the fast skip.
            if (string.IsNullOrWhiteSpace(disclosureNumber))
                return null;
            // Two codes are matched case-insensitively and replaced with the keys from dOX and
            // dOx; any other code is its own key.
            if (string.Equals(disclosureNumber, Localization2.UiStrings.DRF(),
                    StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.dOX();
            if (string.Equals(disclosureNumber, Localization2.UiStrings.DRg(),
                    StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.dOx();
            return disclosureNumber;
        }

        private static FinancialPackageTemplateSettings LoadSettingsSafe()
        {
            // Load failures are swallowed, so the caller falls back to canonical numbering.
            try { return FinancialPackageTemplateSettings.Load(); }
            catch (Exception) { return null; }
        }
    }
}
