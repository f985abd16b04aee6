using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        private Dictionary<int, int> LoadItemUnitCategories(DataTable da)
        {
            List<int> db = new List<int>();
            foreach (DataRow dd in da.Rows)
            {
                // Reading fields of a deleted row throws.
                if (dd.RowState != DataRowState.Deleted && dd.RowState != DataRowState.Detached)
                {
                    int de = SafeConvert.ToInt(dd[Localization2.UiStrings.UnitIdField()]);
                    if (de > 0 && !_itemUnitCategoryCache.ContainsKey(de) && !db.Contains(de))
                    {
                        db.Add(de);
                    }
                }
            }

            if (db.Count > 0)
            {
                try
                {
                    foreach (KeyValuePair<int, int> dh in _discountPlanSvc.ResolveItemUnitCategories(database, null, db))
                    {
                        _itemUnitCategoryCache[dh.Key] = dh.Value;
                    }

                    foreach (int dj in db)
                    {
                        if (!_itemUnitCategoryCache.ContainsKey(dj))
                        {
                            // Units the service returned no category for are cached as 0, so they
                            // are not queried again.
                            _itemUnitCategoryCache[dj] = 0;
                        }
                    }

                    // A successful load re-arms the warning, so a later failure alerts the user
                    // again.
                    _itemCategoriesLoadWarned = false;
                }
                catch (Exception dk)
                {
                    if (!_itemCategoriesLoadWarned)
                    {
                        _itemCategoriesLoadWarned = true;
                        MelroliaErrorHandling.TryLogException(dk, MelroliaErrorCategory.Business, Messages.MessageTexts.Uj(), Localization2.UiStrings.aDr(), sourceService: null, userMessage: Messages.MessageTexts.UK(), suggestedFix: null, entityName: null, entityRef: null, severity: MelroliaErrorSeverity.Error);
                        xClsMain.ShowErrorAlert(Messages.MessageTexts.Uk());
                    }

                    // On failure nothing is cached for the queued units, so the next call retries
                    // them.
                    return null;
                }
            }

            // Returns the shared cache itself, holding every unit cached so far.
            return _itemUnitCategoryCache;
        }
    }
}
