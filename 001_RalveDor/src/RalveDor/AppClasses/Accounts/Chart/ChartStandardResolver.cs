/*
 * Decides the active chart standard. A process-wide override wins; otherwise the database setting
 * is read, parsed and cached for 60 seconds, keyed by MelroliaDatabaseContext.Epoch. The static
 * constructor passes Invalidate to MelroliaDatabaseContext.Register with the setting key. The raw
 * setting text is cached beside the parsed value so CurrentSettingValue can return it.
 */
using System;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Accounts.Chart
{
    /// <summary>
    /// Resolves the 60-second cached setting that determines the active chart family.
    /// </summary>
    public static class ChartStandardResolver
    {
        public const string SettingKey = "Chart.Standard";
        public const string Uas2026SettingValue = "UAS2026-CI";

        private static readonly object Sync = new object();
        private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// -1 and MinValue mark an empty cache; with MinValue the elapsed time always exceeds the
        /// TTL, so the next read refreshes.
        /// </summary>
        private static long _epoch = -1;
        private static DateTime _resolvedAtUtc = DateTime.MinValue;
        private static ChartStandard _value = ChartStandard.Legacy;
        private static string _rawValue;
        private static ChartStandard? _processOverride;

        static ChartStandardResolver()
        {
            MelroliaDatabaseContext.Register(SettingKey, Invalidate);
        }

        public static void Invalidate()
        {
            lock (Sync)
            {
                _epoch = -1;
                _resolvedAtUtc = DateTime.MinValue;
                _rawValue = null;
            }
        }

        public static ChartStandard Current
        {
            get
            {
                // Copied to a local so the check and the return see the same value.
                var override0 = _processOverride;
                if (override0.HasValue)
                    return override0.Value;

                // Epoch and time are taken before the lock. A cached value is reused only when the
                // epoch is unchanged and it is under 60 seconds old; one resolved 59 seconds ago
                // is reused, while one resolved 60 seconds ago is read again.
                var epoch = MelroliaDatabaseContext.Epoch;
                var now = DateTime.UtcNow;

                lock (Sync)
                {
                    if (epoch == _epoch && now - _resolvedAtUtc < Ttl)
                        return _value;
                }

                // The read happens outside the lock, so concurrent misses may each query and the
                // last writer's result stays. When no database is applied, raw is null and parses
                // to Legacy.
                string raw = DatabaseAccess.IsDatabaseApplied
                    ? MelroliaSettingsService.GetString(SettingKey, null)
                    : null;
                var resolved = Parse(raw);

                lock (Sync)
                {
                    _epoch = epoch;
                    _resolvedAtUtc = now;
                    _value = resolved;
                    _rawValue = raw;
                }

                return resolved;
            }
        }

        public static string CurrentSettingValue
        {
            get
            {
                // Refreshes the cache first. While an override is active, Current returns early,
                // so this yields the last cached raw text, which is null right after an override
                // clears it.
                _ = Current;
                lock (Sync) return _rawValue;
            }
        }

        public static ChartStandard Parse(string raw)
        {
            // Null or blank input gives Legacy; only the trimmed value matching "UAS2026-CI"
            // ignoring case gives Uas2026, for example " uas2026-ci ".
            var value = (raw ?? string.Empty).Trim();
            return string.Equals(value, Uas2026SettingValue, StringComparison.OrdinalIgnoreCase)
                ? ChartStandard.Uas2026
                : ChartStandard.Legacy;
        }

        /// <summary>
        /// Process-wide override. Passing null returns to the 60-second setting resolution.
        /// </summary>
        public static void OverrideForProcess(ChartStandard? standard)
        {
            _processOverride = standard;
            // Clears the cache so that removing the override forces a fresh setting read.
            Invalidate();
        }

        /// <summary>Hidden disclosure note codes named by ScheduleDisclosureHelper.AssetSchedules.cs: each returns its own name.</summary>
        public static class AssetNoteCodes
        {
            public const string BiologicalAssets = nameof(BiologicalAssets);
            public const string FixedAssets = nameof(FixedAssets);
            public const string IntangibleAssets = nameof(IntangibleAssets);
            public const string InvestmentProperties = nameof(InvestmentProperties);
            public const string RightOfUseAssets = nameof(RightOfUseAssets);
        }
    }
}
