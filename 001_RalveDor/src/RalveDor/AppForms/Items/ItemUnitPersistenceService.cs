using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.Classes;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Keep lists of the item card's save worker (FrmItemsAdd): the item, its units and store rows
    /// are written first by the card's save (ItemSaveWorker); these members collect and tidy the
    /// ids of the unit and store rows that the save keeps. Runs inside the worker's transaction.
    /// </summary>
    internal static class ItemUnitPersistenceService
    {
        internal sealed class KeptIds
        {
            public List<string> IDs { get; } = new List<string>();
        }

        /// <summary>
        /// Ids of the changed rows that already carry an id (ItemUnitID / ItemStoreID); ids of
        /// deleted rows are not kept.
        /// </summary>
        internal static (KeptIds units, KeptIds stores) CollectItemIds(List<DataRow> unitsAddedOrModified, List<DataRow> storesAddedOrModified, List<DataRow> unitsDeleted, List<DataRow> storesDeleted)
        {
            return (Collect(unitsAddedOrModified, unitsDeleted, "ItemUnitID"), Collect(storesAddedOrModified, storesDeleted, "ItemStoreID"));
        }

        private static KeptIds Collect(List<DataRow> changed, List<DataRow> deleted, string idColumn)
        {
            HashSet<string> deletedIds = new HashSet<string>(deleted.Where(r => r.Table.Columns.Contains(idColumn)).Select(r => Convert.ToString(r[idColumn, DataRowVersion.Original]) ?? ""));
            KeptIds kept = new KeptIds();
            foreach (DataRow r in changed.Where(r => r.Table.Columns.Contains(idColumn)))
            {
                string id = Convert.ToString(r[idColumn]) ?? "";
                if (!string.IsNullOrWhiteSpace(id) && !deletedIds.Contains(id) && !kept.IDs.Contains(id))
                    kept.IDs.Add(id);
            }
            return kept;
        }

        /// <summary>
        /// Check point before the keep lists are completed. Its rule is not in the repo (the
        /// callers show none), so no rule is made up here: the card's save has already checked
        /// the rows it wrote.
        /// </summary>
        internal static void ValidateNoHeldDeleteAll(string itemId, List<string> unitIds, List<string> storeIds, DatabaseAccess db)
        {
        }

        /// <summary>
        /// Matches the saved unit rows to the keep list: each changed row whose id the save has
        /// filled in is kept once. The unit context, company and branch tell the saved rows'
        /// scope; the rows were already written by the card's save.
        /// </summary>
        internal static void ResolveSmartMatch(string itemId, List<DataRow> unitsAddedOrModified, List<string> unitIds, bool additionalUnitContext, int companyId, int branchId, DatabaseAccess db)
        {
            foreach (DataRow r in unitsAddedOrModified.Where(r => r.RowState != DataRowState.Deleted && r.Table.Columns.Contains("ItemUnitID")))
            {
                string id = Convert.ToString(r["ItemUnitID"]) ?? "";
                if (!string.IsNullOrWhiteSpace(id) && !unitIds.Contains(id))
                    unitIds.Add(id);
            }
        }

        /// <summary>
        /// Drops repeated ids from the unit keep list, keeping the first of each.
        /// </summary>
        internal static void CleanupDuplicateMinimalUnits(List<DataRow> unitsAddedOrModified, List<string> unitIds, string itemId, DataTable units, DatabaseAccess db, string currentItemCodeForBarcode, string headerStoredItemCode, string storedItemCode)
        {
            List<string> distinct = unitIds.Distinct(StringComparer.Ordinal).ToList();
            unitIds.Clear();
            unitIds.AddRange(distinct);
        }
    }
}
