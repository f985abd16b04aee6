/*
 * Holds per-tile disclosure usage figures, and a snapshot that looks them up by tile code without
 * regard to letter case.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppModules.Disclosures;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class DisclosureUsage
    {
        public string TileCode { get; set; }
        public DisclosureUsageState State { get; set; }
        public int LinesCurrent { get; set; }
        public int LinesPrevious { get; set; }
        public decimal? CurrentAmount { get; set; }
        public decimal? PreviousAmount { get; set; }
        public bool HasManualPrevious { get; set; }
        /// <summary>
        /// Defaults to true, so amounts show unless a caller turns them off.
        /// </summary>
        public bool ShowAmount { get; set; } = true;
        /// <summary>
        /// True only for the WithBalance, MovementOnly and ManualOnly states, and false for every
        /// other state.
        /// </summary>
        public bool IsUsed
        {
            get
            {
                return State == DisclosureUsageState.WithBalance
                    || State == DisclosureUsageState.MovementOnly
                    || State == DisclosureUsageState.ManualOnly;
            }
        }
    }

    public sealed class DisclosureUsageSnapshot
    {
        /// <summary>
        /// Copies the input into a new case-insensitive dictionary, with null treated as empty.
        /// Input keys that differ only in case make the Dictionary constructor throw.
        /// </summary>
        public DisclosureUsageSnapshot(System.Collections.Generic.IDictionary<string, DisclosureUsage> usages, DateTime computedAt)
        {
            Usages = new System.Collections.Generic.Dictionary<string, DisclosureUsage>(usages ?? new System.Collections.Generic.Dictionary<string, DisclosureUsage>(), StringComparer.OrdinalIgnoreCase);
            ComputedAt = computedAt;
        }
        public System.Collections.Generic.IReadOnlyDictionary<string, DisclosureUsage> Usages { get; }
        public DateTime ComputedAt { get; }
        /// <summary>
        /// Returns null for a null tile code or for a code that is not in the snapshot.
        /// </summary>
        public DisclosureUsage For(string tileCode) { DisclosureUsage u; return tileCode != null && Usages.TryGetValue(tileCode, out u) ? u : null; }
    }
}
