/*
 * Finds which inventory accounts a journal's detail rows touch and returns their descriptions. The
 * inventory account IDs come from CostLayerRebuildService and are cached in static fields that
 * every caller shares, guarded by SyncRoot. The cache is refreshed after 60 seconds, or after
 * InvalidateCache clears it. The static constructor registers InvalidateCache as a callback with
 * MelroliaDatabaseContext.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveDor.Models
{
    /// <summary>
    /// تحذير قيود اليومية اليدوية من المساس بحسابات المخزون.
    /// </summary>
    public static class ManualInventoryJournalGuardService
    {
        public const string OverrideMarker = "[تجاوز حارس المخزون]";

        private static List<int> _cachedAccounts;
        private static DateTime _cachedAtUtc = DateTime.MinValue;
        private static readonly object SyncRoot = new object();

        static ManualInventoryJournalGuardService()
        {
            Classes.MelroliaDatabaseContext.Register(Localization2.UiStrings.BFE(), () => InvalidateCache());
        }

        /// <summary>
        /// يرجع أوصاف حسابات المخزون التي تمسها بنود اليومية.
        /// </summary>
        public static List<string> FindInventoryLines(DataTable dtDetails)
        {
            var result = new List<string>();
            if (dtDetails == null || dtDetails.Rows.Count == 0 || !ItemCostingEngine.IsEnabled())
                return result;

            List<int> inventory;
            lock (SyncRoot)
            {
                // The list reloads when it has been cleared or is more than 60 seconds old. If it
                // was loaded at second 0, a call at second 45 reuses it and a call at second 61
                // reloads it.
                if (_cachedAccounts == null || (DateTime.UtcNow - _cachedAtUtc) > TimeSpan.FromSeconds(60))
                {
                    _cachedAccounts = CostLayerRebuildService.GetBoundInventoryAccountIds();
                    _cachedAtUtc = DateTime.UtcNow;
                }

                inventory = _cachedAccounts;
            }

            if (inventory == null || inventory.Count == 0)
                return result;

            var inv = new HashSet<int>(inventory);
            var hit = new HashSet<int>();
            foreach (DataRow r in dtDetails.Rows)
            {
                // Deleted rows, tables without the account column and null account values are
                // skipped. A repeated account is kept only once in hit.
                if (r.RowState == DataRowState.Deleted || !r.Table.Columns.Contains(Localization2.UiStrings.BFe()) || r[Localization2.UiStrings.BFe()] == DBNull.Value)
                    continue;

                int acc = Convert.ToInt32(r[Localization2.UiStrings.BFe()]);
                if (inv.Contains(acc))
                    hit.Add(acc);
            }

            if (hit.Count == 0)
                return result;

            using (var db = new Classes.DatabaseAccess())
            {
                // The distinct matched IDs are joined into the query text, and one description is
                // added for each returned row.
                string list = string.Join(Localization2.UiStrings.ld(), hit);
                foreach (DataRow row in db.GetData(Localization2.UiStrings.BFF() + list + Localization2.UiStrings.mc(), null).Rows)
                {
                    result.Add(Convert.ToString(row[Localization2.UiStrings.Bev()]));
                }
            }

            return result;
        }

        public static void InvalidateCache()
        {
            lock (SyncRoot)
            {
                // Only the list is cleared. The null makes the next FindInventoryLines call
                // reload, whatever the timestamp.
                _cachedAccounts = null;
            }
        }
    }
}
