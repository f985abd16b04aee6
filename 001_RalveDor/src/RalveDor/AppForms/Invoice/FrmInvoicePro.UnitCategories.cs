/*
 * Maps each item unit id on the invoice lines to a category id through a per-form cache, fetching
 * only the ids not yet cached in one batched service call. Ids the service leaves unresolved are
 * cached as 0 so they are not requested again. If the fetch fails, it logs and alerts once until a
 * later load succeeds, and it returns null instead of the map.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        private Dictionary<int, int> LoadItemUnitCategories(DataTable lines)
        {
            // Collects each positive, not-yet-cached id once; for example, lines with units 5, 5
            // and 0 and a cached unit 7 yield [5].
            List<int> uncachedUnitIds = new List<int>();
            foreach (DataRow row in lines.Rows)
            {
                // Deleted and detached rows are skipped because reading a field of a deleted row
                // throws.
                if (row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached)
                {
                    int itemUnitId = SafeConvert.ToInt(row[Localization2.UiStrings.UnitIdField()]);
                    if (itemUnitId > 0 && !_itemUnitCategoryCache.ContainsKey(itemUnitId) && !uncachedUnitIds.Contains(itemUnitId))
                    {
                        uncachedUnitIds.Add(itemUnitId);
                    }
                }
            }

            if (uncachedUnitIds.Count > 0)
            {
                try
                {
                    foreach (KeyValuePair<int, int> resolved in _discountPlanSvc.ResolveItemUnitCategories(database, null, uncachedUnitIds))
                    {
                        _itemUnitCategoryCache[resolved.Key] = resolved.Value;
                    }

                    // Marking ids the service did not return as 0 keeps them from being requested
                    // on every call.
                    foreach (int itemUnitId in uncachedUnitIds)
                    {
                        if (!_itemUnitCategoryCache.ContainsKey(itemUnitId))
                        {
                            _itemUnitCategoryCache[itemUnitId] = 0;
                        }
                    }

                    // A success re-arms the one-time warning, so a later failure alerts the user
                    // again.
                    _itemCategoriesLoadWarned = false;
                }
                catch (Exception ex)
                {
                    if (!_itemCategoriesLoadWarned)
                    {
                        _itemCategoriesLoadWarned = true;
                        MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Messages.MessageTexts.Uj(), Localization2.UiStrings.aDr(), sourceService: null, userMessage: Messages.MessageTexts.UK(), suggestedFix: null, entityName: null, entityRef: null, severity: MelroliaErrorSeverity.Error);
                        xClsMain.ShowErrorAlert(Messages.MessageTexts.Uk());
                    }

                    // Null tells the caller the map is unavailable; entries cached by earlier
                    // calls stay in the cache.
                    return null;
                }
            }

            // Returns the cache object itself, so it also holds units from earlier calls, not only
            // those on these lines.
            return _itemUnitCategoryCache;
        }
    }
}
