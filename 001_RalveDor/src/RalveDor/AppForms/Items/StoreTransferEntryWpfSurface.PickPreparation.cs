using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.AppClasses.Items.Measure;

namespace RalveDor.AppForms.Items
{
    public sealed partial class StoreTransferEntryWpfSurface
    {
        /// <summary>
        /// Runs off the UI thread: expands the picks to their units (refusals collected), then reads
        /// the measure data, the source-store balances and the pack factors of the resulting units.
        /// </summary>
        private static ItemPickResult PrepareItems(int storeId, int kind, List<FrmItemPicker.PickedItem> items,
            Dictionary<int, List<FrmStoreTransfer.ItemUnitComboItem>> units,
            Func<int, IEnumerable<int>, Dictionary<int, decimal>> getBalances,
            Func<IEnumerable<int>, Dictionary<int, decimal>> getFactors)
        {
            var refusals = new List<string>();
            var picks = ExpandPickedItemsToUnits(items, kind, refusals);
            List<int> unitIds = picks.Select(p => p.Key.ItemUnitID).Distinct().ToList();
            return new ItemPickResult
            {
                Picks = picks,
                Refusals = refusals,
                Units = units,
                Measures = unitIds.Count > 0 ? MeasureItemService.GetByItemUnits(unitIds) : null,
                Balances = storeId > 0 && unitIds.Count > 0 ? getBalances(storeId, unitIds) : null,
                Factors = unitIds.Count > 0 ? getFactors(unitIds) : null
            };
        }
    }
}
