/*
 * Keeps the invoice grid's item lines in step with their units, stores and totals. Unit lookups
 * are cached per item and store: `PrefetchUnitLookups` fills them in batches, `GetUnitLookupTable`
 * fills them one at a time on a miss, and both feed a reverse cache from unit id to item id.
 * `ApplyStockRow` reads these caches when a line changes unit. Store ids are resolved from the
 * loaded store list first, then from a database query, and each query failure is reported once
 * until a later query of the same kind succeeds. Other helpers delete lines with undo and audit
 * entries, add or merge new lines, sum totals, allocate purchase expenses and open the profit
 * report.
 */
using DevExpress.LookAndFeel;
using DevExpress.Skins;
using DevExpress.Utils.Menu;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Customization;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraSplashScreen;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppForms.Acc;
using RalveDor.AppForms.Acc.PaymentAllocations;
using RalveDor.AppForms.Inv;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.Measure;
using RalveDor.AppForms.Maintenance;
using RalveDor.AppForms.Registers;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.Stor;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Models.OfflineInvoice;
using ClosedXML.Excel;
using DevExpress.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.Properties;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// Switches a grid line to the unit `itemUnitId` and refills its unit-dependent fields. It
        /// returns false when the row is null, the unit id is not positive, or the unit cannot be
        /// found for the item and store. It returns true straight away, changing nothing, when the
        /// new unit equals the previous one. Row writes happen while `_init` is raised, and `_init`
        /// is lowered in `finally` even if a write throws.
        /// </summary>
        private bool ApplyStockRow(DataRow row, int rowHandle, int previousItemUnitId, int itemUnitId)
        {
            PrepareTableColumns(row?.Table);
            if (row == null)
            {
                return false;
            }

            if (itemUnitId <= 0)
            {
                return false;
            }

            if (previousItemUnitId > 0 && previousItemUnitId == itemUnitId)
            {
                return true;
            }

            // A missing or non-positive line store falls back to the header store, resolved
            // through `ResolveDefaultStoreId`.
            int storeId = SafeConvert.ToInt(row.Table.Columns.Contains(Constantdb.cl_StoreID) ? row[Constantdb.cl_StoreID] : 0);
            if (storeId <= 0)
            {
                storeId = ResolveDefaultStoreId();
            }

            // The item is resolved from the previous unit when there is one. If the row has no
            // positive ItemID, unit 12 changing to unit 15 looks up the item through 12, the unit
            // the row still belonged to.
            int itemIdSnapshot = ResolveItemId(row, previousItemUnitId > 0 ? previousItemUnitId : itemUnitId);
            DataRow selectedUnit = FindUnitLookupRow(itemIdSnapshot, storeId, itemUnitId);
            // On failure the row's unit goes back to the previous one when it was positive, so the
            // grid does not keep an unknown unit. The user is warned and the row is redrawn.
            if (itemIdSnapshot <= 0 || selectedUnit == null)
            {
                _init = true;
                try
                {
                    if (previousItemUnitId > 0)
                    {
                        row[Constantdb.cl_ItemUnitID] = previousItemUnitId;
                    }
                }
                finally
                {
                    _init = false;
                }
                ShowWarningMessage("تعذر العثور على الوحدة المحددة لهذا الصنف.");
                gridView.RefreshRow(rowHandle);
                return false;
            }

            int selectedItemId = SafeConvert.ToInt(selectedUnit[Constantdb.cl_ItemID]);
            // Pending batch allocations and components are keyed by line number and belong to the
            // old unit, so they are dropped before the line takes the new unit.
            int pendingLineNo = row.Table.Columns.Contains(Constantdb.cl_lineNo) ? SafeConvert.ToInt(row[Constantdb.cl_lineNo]) : 0;
            if (pendingLineNo > 0)
            {
                _pendingBatchAllocationsByLineNo.Remove(pendingLineNo);
                _pendingComponentsByLineNo.Remove(pendingLineNo);
            }
            _init = true;
            try
            {
                if (row.Table.Columns.Contains(Constantdb.cl_ItemID))
                {
                    row[Constantdb.cl_ItemID] = selectedItemId;
                }
                row[Constantdb.cl_ItemUnitID] = SafeConvert.ToInt(selectedUnit[Constantdb.cl_ItemUnitID]);
                row[Constantdb.cl_ItemCode] = Convert.ToString(selectedUnit[Constantdb.cl_ItemCode]) ?? string.Empty;
                row[Constantdb.cl_units] = Convert.ToString(selectedUnit[Constantdb.cl_units]) ?? string.Empty;
                row[Constantdb.cl_ConversionFactor] = SafeConvert.ToDecimal(selectedUnit[Constantdb.cl_ConversionFactor]);
                row[Constantdb.cl_Sprice] = SafeConvert.ToDecimal(selectedUnit[Constantdb.cl_Sprice]);
                row[Constantdb.cl_Pprice] = SafeConvert.ToDecimal(selectedUnit[Constantdb.cl_Pprice]);
                row[Constantdb.cl_CoustPrice] = SafeConvert.ToDecimal(selectedUnit[Constantdb.cl_CoustPrice]);
                decimal weightedCost = SafeConvert.ToDecimal(selectedUnit[Constantdb.cl_ItemCost]);
                // ItemCost is shown in the document currency. Cost and WeightedCostAtSave keep the
                // unconverted base-currency figure read from the lookup row.
                row[Constantdb.cl_ItemCost] = ConvertFromBaseCurrency(weightedCost);
                if (row.Table.Columns.Contains(Constantdb.cf_WeightedCostAtSave))
                {
                    row[Constantdb.cf_WeightedCostAtSave] = weightedCost;
                }
                // Barcode vendor, lot, expiry and secondary-unit values described the old unit, so
                // they are cleared, but only for columns the table actually has.
                if (row.Table.Columns.Contains(Constantdb.cl_BarcodeVendorID))
                {
                    row[Constantdb.cl_BarcodeVendorID] = string.Empty;
                }
                if (row.Table.Columns.Contains(Constantdb.cl_LotNumber))
                {
                    row[Constantdb.cl_LotNumber] = DBNull.Value;
                }
                if (row.Table.Columns.Contains(Constantdb.cl_ExpiryDate))
                {
                    row[Constantdb.cl_ExpiryDate] = DBNull.Value;
                }
                if (row.Table.Columns.Contains(Constantdb.cl_SecondaryUnitName))
                {
                    row[Constantdb.cl_SecondaryUnitName] = string.Empty;
                }
                if (row.Table.Columns.Contains(Constantdb.cl_SecondaryItemCode))
                {
                    row[Constantdb.cl_SecondaryItemCode] = string.Empty;
                }
                if (row.Table.Columns.Contains(Constantdb.cl_SecondaryConversionFactor))
                {
                    row[Constantdb.cl_SecondaryConversionFactor] = DBNull.Value;
                }
                // Removing the cached sale tiers for this row makes `GetRowSalePrice` work the
                // price out again for the new unit.
                _inspectorSaleTiers.Remove(row);
                decimal effectiveUnitPrice = GetRowSalePrice(row);
                row[Constantdb.cl_Qprice] = effectiveUnitPrice;
                // The price with tax is converted from the document currency into the base
                // currency. The base currency id comes from `_baseCurrencyId` when it is positive,
                // otherwise from `_currencyUi`.
                row[Constantdb.V_PriceWithTax] = ConvertToBase(
                    effectiveUnitPrice,
                    GetDocumentCurrencyId(),
                    _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId(),
                    GetExchangeRateValue());
                row[Constantdb.cl_Cost] = weightedCost;
                row[Constantdb.cf_ManualBaseUnitPrice] = false;
            }
            finally
            {
                _init = false;
            }
            // Line behaviour, row totals and the redraw run after `_init` is lowered, once every
            // unit field has its final value.
            ApplyLineBehavior(row, true);
            RecalculateGridRow(rowHandle);
            gridView.RefreshRow(rowHandle);
            return true;
        }

        /// <summary>
        /// Builds the cache key for one item in one store, e.g. item 42 in store 7 gives "42|7".
        /// Store 0 gives its own key, "42|0".
        /// </summary>
        private string BuildCacheKey(int itemId, int storeId)
        {
            return itemId.ToString() + "|" + storeId.ToString();
        }

        /// <summary>
        /// Returns the row's own ItemID when it is positive. Otherwise it resolves the item through
        /// the unit id and writes a positive result back into the row when the column exists, so
        /// the next call does not need the lookup.
        /// </summary>
        private int ResolveItemId(DataRow row, int itemUnitId)
        {
            if (row != null && row.Table.Columns.Contains(Constantdb.cl_ItemID))
            {
                int itemId = SafeConvert.ToInt(row[Constantdb.cl_ItemID]);
                if (itemId > 0)
                {
                    return itemId;
                }
            }

            int resolvedItemId = LoadItemIdByItemUnitId(itemUnitId);
            if (resolvedItemId > 0 && row != null && row.Table.Columns.Contains(Constantdb.cl_ItemID))
            {
                row[Constantdb.cl_ItemID] = resolvedItemId;
            }

            return resolvedItemId;
        }

        /// <summary>
        /// Maps a unit id to its item id. It returns 0 for a non-positive id. Only positive results
        /// are cached, so a unit with no item is queried again on every call. Database errors are
        /// logged and rethrown to the caller.
        /// </summary>
        private int LoadItemIdByItemUnitId(int itemUnitId)
        {
            if (itemUnitId <= 0)
            {
                return 0;
            }

            if (_itemIdByItemUnitIdCache.TryGetValue(itemUnitId, out int cachedItemId))
            {
                return cachedItemId;
            }

            try
            {
                object val = database.ExecuteScalar(
                    "SELECT ItemID FROM item_unit WHERE ItemUnitID = @iu LIMIT 1",
                    new[] { new MySqlParameter("@iu", MySqlDbType.Int32) { Value = itemUnitId } });
                int resolved = val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val);
                if (resolved > 0)
                {
                    _itemIdByItemUnitIdCache[itemUnitId] = resolved;
                }

                return resolved;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, nameof(LoadItemIdByItemUnitId), nameof(FrmInvoicePro), null, "Failed to compute LoadItemIdByItemUnitId.", null, null, null, MelroliaErrorSeverity.Error);
                throw;
            }
        }

        /// <summary>
        /// Loads unit lookup tables for many lines at once: one query per store instead of one per
        /// item. Items already cached, items with no positive id and deleted rows are skipped. The
        /// HashSet drops an item that appears on several lines of the same store.
        /// </summary>
        private void PrefetchUnitLookups(DataTable lines)
        {
            try
            {
                if (lines == null || lines.Rows.Count == 0)
                {
                    return;
                }

                Dictionary<int, HashSet<int>> pendingByStore = new Dictionary<int, HashSet<int>>();
                foreach (DataRow row in lines.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    int itemId = lines.Columns.Contains(Constantdb.cl_ItemID)
                        ? SafeConvert.ToInt(row[Constantdb.cl_ItemID])
                        : 0;
                    int storeId = lines.Columns.Contains(Constantdb.cl_StoreID)
                        ? SafeConvert.ToInt(row[Constantdb.cl_StoreID])
                        : 0;
                    // A line with no store column or a zero store is grouped under store 0 and
                    // cached under that key.
                    if (itemId <= 0 || _unitLookupTablesByKey.ContainsKey(BuildCacheKey(itemId, storeId)))
                    {
                        continue;
                    }

                    if (!pendingByStore.TryGetValue(storeId, out HashSet<int> idSet))
                    {
                        pendingByStore[storeId] = idSet = new HashSet<int>();
                    }

                    idSet.Add(itemId);
                }

                foreach (KeyValuePair<int, HashSet<int>> kvp in pendingByStore)
                {
                    int storeId = kvp.Key;
                    List<int> ids = kvp.Value.ToList();
                    if (ids.Count == 0)
                    {
                        continue;
                    }

                    List<MySqlParameter> parameters = new List<MySqlParameter>
                    {
                        new MySqlParameter("@store_id", MySqlDbType.Int32) { Value = storeId }
                    };
                    List<string> inParams = new List<string>();
                    // Each item id gets its own numbered parameter, @iu0, @iu1 and so on, bound
                    // into the IN list. The query text then varies only with the number of items.
                    for (int i = 0; i < ids.Count; i++)
                    {
                        string name = "@iu" + i;
                        inParams.Add(name);
                        parameters.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = ids[i] });
                    }

                    DataTable fetched = new DataTable("unit_lines");
                    // The filter is appended with AND, so the text from `SelectConversion(false)`
                    // must already end in a WHERE clause that uses @store_id.
                    database.GetData(
                        SelectConversion(false) +
                        " AND iu.ItemID IN (" + string.Join(",", inParams) + ")",
                        parameters.ToArray(),
                        fetched);

                    if (fetched.Rows.Count > 0)
                    {
                        xItem.ApplyCostForPage(fetched);
                    }

                    // Every requested item gets a cached slice, even an empty one when the query
                    // returned no rows for it. `GetUnitLookupTable` then finds the key and does
                    // not query that item again.
                    foreach (int itemId in ids)
                    {
                        DataTable slice = fetched.Clone();
                        foreach (DataRow fr in fetched.Rows)
                        {
                            if (SafeConvert.ToInt(fr[Constantdb.cl_ItemID]) == itemId)
                            {
                                slice.ImportRow(fr);
                            }
                        }

                        _unitLookupTablesByKey[BuildCacheKey(itemId, storeId)] = slice;
                        foreach (DataRow r in slice.Rows)
                        {
                            int uid = SafeConvert.ToInt(r[Constantdb.cl_ItemUnitID]);
                            if (uid > 0)
                            {
                                _itemIdByItemUnitIdCache[uid] = itemId;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // أي فشل في الجلب المسبق يُعاود الاستعلام عند الحاجة إليه فردياً.
            }
        }

        /// <summary>
        /// Returns the cached unit table for an item and store, or queries and caches it on a miss.
        /// An empty result is cached as well.
        /// </summary>
        private DataTable GetUnitLookupTable(int itemId, int storeId)
        {
            string key = BuildCacheKey(itemId, storeId);
            if (_unitLookupTablesByKey.TryGetValue(key, out DataTable cached))
            {
                return cached;
            }

            DataTable dt = new DataTable("unit_lines");
            database.GetData(
                SelectConversion(false) + " AND iu.ItemID = @item_id",
                new[]
                {
                    new MySqlParameter("@item_id", MySqlDbType.Int32) { Value = itemId },
                    new MySqlParameter("@store_id", MySqlDbType.Int32) { Value = storeId }
                },
                dt);

            // The ItemCost column is added when the query does not return it, because
            // `ApplyStockRow` reads it from the selected unit row.
            if (!dt.Columns.Contains(Constantdb.cl_ItemCost))
            {
                dt.Columns.Add(Constantdb.cl_ItemCost, typeof(decimal));
            }

            if (dt.Rows.Count > 0)
            {
                xItem.ApplyCostForPage(dt);
            }

            _unitLookupTablesByKey[key] = dt;
            foreach (DataRow dr in dt.Rows)
            {
                int uid = SafeConvert.ToInt(dr[Constantdb.cl_ItemUnitID]);
                if (uid > 0)
                {
                    _itemIdByItemUnitIdCache[uid] = itemId;
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns null for a non-positive item or unit id without touching the cache. Otherwise it
        /// returns the first cached or freshly loaded row whose ItemUnitID matches, or null when
        /// none does.
        /// </summary>
        private DataRow FindUnitLookupRow(int itemId, int storeId, int itemUnitId)
        {
            if (itemId <= 0 || itemUnitId <= 0)
            {
                return null;
            }

            return GetUnitLookupTable(itemId, storeId).AsEnumerable().FirstOrDefault(r =>
                SafeConvert.ToInt(r[Constantdb.cl_ItemUnitID]) == itemUnitId);
        }

        /// <summary>
        /// Compares a saved value with a current one by field type. isService is compared as a
        /// boolean and ItemUnitID as an integer. Quantity, price and discount count as equal within
        /// 0.0001, so 1.00005 equals 1. Every other field is compared as an ordinal string, where
        /// two nulls are equal but null and an empty string are not. Any conversion error falls
        /// back to the string comparison.
        /// </summary>
        private bool ValuesEqual(string fieldName, object saved, object values)
        {
            try
            {
                if (fieldName == Constantdb.cl_isService)
                {
                    return SafeConvert.ToBoolean(saved) == SafeConvert.ToBoolean(values);
                }

                if (fieldName == Constantdb.cl_ItemUnitID)
                {
                    return SafeConvert.ToInt(saved) == SafeConvert.ToInt(values);
                }

                if (fieldName == Constantdb.cl_Qty || fieldName == Constantdb.cl_Qprice || fieldName == Constantdb.cl_Discount)
                {
                    return Math.Abs(SafeConvert.ToDecimal(saved) - SafeConvert.ToDecimal(values)) < 0.0001m;
                }

                return string.Equals(saved?.ToString(), values?.ToString(), StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return string.Equals(saved?.ToString(), values?.ToString(), StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// `_isUndoRedoInProgress` stays raised for the whole undo and is always cleared in
        /// `finally`. Totals and the dirty flag are updated only when the undo manager reports that
        /// it restored a state.
        /// </summary>
        private void UndoLastChange()
        {
            try
            {
                _isUndoRedoInProgress = true;

                if (_undoManager.Undo(Lines))
                {
                    gridView.RefreshData();
                    RecalculateInvoiceTotal();
                    MarkDirty();
                    ShowPlainMessage("تم التراجع عن آخر تغيير");
                }
                else
                {
                    ShowPlainMessage("لا توجد تغييرات للتراجع عنها");
                }
            }
            catch (Exception)
            {
                ShowWarningMessage("فشل التراجع عن التغيير");
            }
            finally
            {
                _isUndoRedoInProgress = false;
            }
        }

        /// <summary>
        /// Deletes the selected grid rows, or the focused row when nothing is selected. It refuses
        /// when `CanDeleteLines` fails. The undo state is saved before anything is removed.
        /// </summary>
        private void DeleteSelectedRows()
        {
            if (!CanDeleteLines())
            {
                ShowWarningMessage("تعذر تعديل الفاتورة بسبب ربطها بقيد محاسبي");
                return;
            }

            _undoManager.SaveState(Lines);

            int[] selected = gridView.GetSelectedRows();
            if (selected == null || selected.Length == 0)
            {
                int focusedHandle = gridView.FocusedRowHandle;
                if (gridView.IsDataRow(focusedHandle))
                {
                    string deletedItemLabel = Constantdb.cs_EmptyStr;
                    DataRow focusedRow = gridView.GetDataRow(focusedHandle);
                    if (focusedRow != null)
                    {
                        // The summary is built from a copy of the row, taken before `DeleteRow`
                        // runs.
                        DataTable snapshot = focusedRow.Table.Clone();
                        snapshot.ImportRow(focusedRow);
                        deletedItemLabel = BuildRowSummary(snapshot.Rows[0]);
                    }

                    if (_detailsShown && gridView.FocusedRowHandle == focusedHandle)
                    {
                        HideDetailsPanel();
                    }

                    gridView.DeleteRow(focusedHandle);
                    if (CanAuditEdit() && !string.IsNullOrWhiteSpace(deletedItemLabel))
                    {
                        LogInvoiceAction(Constantdb.cf_DeleteSingleMessageKey, deletedItemLabel);
                    }
                }

                // `AcceptChanges` on the grid's table commits the deletion, so deleted rows leave
                // the table instead of staying in the Deleted state.
                RecalculateInvoiceTotal();
                MarkDirty();
                (gridControl.DataSource as DataTable)?.AcceptChanges();
                return;
            }

            if (_detailsShown && selected.Contains(gridView.FocusedRowHandle))
            {
                HideDetailsPanel();
            }

            List<string> deletedItemLabels = new List<string>();
            // Handles are deleted from highest to lowest, so removing one row does not shift the
            // handles of the rows still waiting to be deleted.
            foreach (int handle in selected.OrderByDescending(h => h))
            {
                if (gridView.IsDataRow(handle))
                {
                    DataRow visibleRow = gridView.GetDataRow(handle);
                    if (visibleRow != null)
                    {
                        DataTable snapshot = visibleRow.Table.Clone();
                        snapshot.ImportRow(visibleRow);
                        deletedItemLabels.Add(BuildRowSummary(snapshot.Rows[0]));
                    }

                    gridView.DeleteRow(handle);
                }
            }

            if (deletedItemLabels.Count > 0 && CanAuditEdit() && deletedItemLabels.Count > 0)
            {
                // The audit entry carries the full count but at most five item summaries. Deleting
                // 8 rows logs the prefix, 8, the suffix and the first five summaries collected.
                LogInvoiceAction(
                    Constantdb.cf_DeleteSingleMessageKey,
                    Constantdb.cf_DeleteBulkPrefix + deletedItemLabels.Count +
                    Constantdb.cf_DeleteBulkSuffix +
                    string.Join(Constantdb.cf_DeleteSeparator, deletedItemLabels.Take(5)));
            }

            RecalculateInvoiceTotal();
            MarkDirty();
            SaveUndoState("تم حذف الأسطر المحددة");
            (gridControl.DataSource as DataTable)?.AcceptChanges();
        }

        /// <summary>
        /// Builds the store-name map through `InvokeOnUiWithResult`, so callers on other threads
        /// receive the map built on the UI thread.
        /// </summary>
        private Dictionary<int, string> LoadLabelMap()
        {
            return InvokeOnUiWithResult<Dictionary<int, string>>(BuildStoreNameMap);
        }

        private void ClearItemText()
        {
            txtItem.Text = string.Empty;
        }

        /// <summary>
        /// These static helpers pass their arguments unchanged to `InvoiceNetCalculator` and return
        /// its result.
        /// </summary>
        private static decimal ToPositiveMoney(decimal value)
        {
            return InvoiceNetCalculator.PositiveMoney(value);
        }

        private static decimal ComputeTaxableBase(decimal qty, decimal unitPrice, decimal discountPercent, decimal discountValue, bool discountIsValue)
        {
            return InvoiceNetCalculator.TaxableBase(
                qty,
                unitPrice,
                discountPercent,
                discountValue,
                discountIsValue);
        }

        private static decimal ComputeNetAmount(decimal qty, decimal unitPrice, decimal discountPercent, decimal taxPercent, decimal discountValue, bool discountIsValue)
        {
            return InvoiceNetCalculator.Net(
                qty,
                unitPrice,
                discountPercent,
                taxPercent,
                discountValue,
                discountIsValue);
        }

        private static bool ShouldIncludeExpenses(int invoiceTypeId, int paymentMethod, bool containsRestrictedPurchaseItem = false)
        {
            return InvoiceNetCalculator.IncludeExpensesInCustomerAmount(
                invoiceTypeId,
                paymentMethod,
                containsRestrictedPurchaseItem);
        }

        /// <summary>
        /// Passes straight to `OpenForEdit` with the same invoice id.
        /// </summary>
        public void OpenInvoiceReadOnly(int invoiceId)
        {
            OpenForEdit(invoiceId);
        }

        /// <summary>
        /// Offers the expense allocation dialog for purchase invoices that have header expenses and
        /// lines, when the costing engine is off. It returns false only when the user cancels the
        /// dialog. Any skipped case, an applied allocation, or an OK without applying returns true.
        /// </summary>
        private bool AllocateExpensesIfNeeded()
        {
            if (System.Convert.ToInt32(LkpType.EditValue ?? 0) != InvoiceTypePolicy.Purchase)
            {
                return true;
            }

            if (ItemCostingEngine.IsEnabled())
            {
                return true;
            }

            decimal exp = _hdrExpenses;
            if (exp <= 0m)
            {
                return true;
            }

            DevExpress.XtraGrid.Views.Grid.GridView view = InvoiceView;
            if (view == null || view.DataRowCount == 0)
            {
                return true;
            }

            // The open cell editor is closed and the current row committed first, so the dialog
            // works on the table with the latest typed values.
            view.CloseEditor();
            view.UpdateCurrentRow();

            System.Data.DataTable tbl = gridControl.DataSource as System.Data.DataTable;
            if (tbl == null || tbl.Rows.Count == 0)
            {
                return true;
            }

            using (FrmAllocateExpenses dlg = new FrmAllocateExpenses(tbl, exp))
            {
                DialogResult dr = dlg.ShowDialog(this);
                if (dr == DialogResult.OK && dlg.Applied)
                {
                    gridControl.RefreshDataSource();
                    view.RefreshData();
                    RecalculateInvoiceTotal();
                    return true;
                }

                if (dr == DialogResult.Cancel)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sums net totals and costs over rows that are not deleted, then shows the net total and
        /// refreshes the form title.
        /// </summary>
        private void RecalculateTotals()
        {
            if (Lines == null)
                return;

            decimal totalNet = 0;
            decimal totalCost = 0;

            foreach (DataRow row in Lines.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;

                totalNet += SafeConvert.ToDecimal(row[Constantdb.cl_NetTotal]);

                if (row.Table.Columns.Contains(Constantdb.cl_CostTotal))
                {
                    // CostTotal is used when the table has it. Otherwise cost is ItemCost times
                    // Qty, e.g. 2.5 × 4 gives 10.
                    totalCost += SafeConvert.ToDecimal(row[Constantdb.cl_CostTotal]);
                }
                else if (row.Table.Columns.Contains(Constantdb.cl_ItemCost) &&
                         row.Table.Columns.Contains(Constantdb.cl_Qty))
                {
                    // طبقة توافق خلفية لو كانت Lines نسخة قديمة فيها Cost/Qty فقط.
                    decimal cost = SafeConvert.ToDecimal(row[Constantdb.cl_ItemCost]);
                    decimal qty = SafeConvert.ToDecimal(row[Constantdb.cl_Qty]);
                    totalCost += cost * qty;
                }
            }

            spTotalInvoice.EditValue = totalNet;
            UpdateTitle(totalNet, totalCost);
        }


        /// <summary>
        /// Sets the window title from the invoice type text, the invoice number and the net total
        /// formatted in the base currency.
        /// </summary>
        private void UpdateTitle(decimal netTotal, decimal totalCost)
        {
            Text =
                LkpType.Text +
                " - " +
                txtInvoiceNo.Text +
                " - صافي " +
                MelroliaMoneyPrint.FormatBase(netTotal) +
                " - تكلفة ";
        }

        /// <summary>
        /// Returns 0 for null, DBNull or an overflowing value. Any other conversion exception from
        /// `MelroliaDecimalPrecision` reaches the caller.
        /// </summary>
        private decimal ToDecimalSafe(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0m;

            try
            {
                return MelroliaDecimalPrecision.ToDecimalOrZero(value);
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        #region Helper Methods

        /// <summary>
        /// Sets ReadOnly and Enabled together, so the editor is either fully editable or both
        /// locked and disabled.
        /// </summary>
        private void SetEditEnabled(DevExpress.XtraEditors.BaseEdit control, bool enabled)
        {
            control.Properties.ReadOnly = !enabled;
            control.Enabled = enabled;
        }

        /// <summary>
        /// نسخة من جدول الأسطر الحالي.
        /// </summary>
        private DataTable CloneLinesTable()
        {
            System.Data.DataTable t = gridControl.DataSource as System.Data.DataTable;
            if (t == null)
            {
                return null;
            }

            // `DataTable.Copy` copies schema and rows, so edits to the result do not reach the
            // grid. The method returns null when the grid is not bound to a DataTable.
            return t.Copy();
        }

        /// <summary>
        /// Builds and opens the profit report for the visible lines. It stops with a message when
        /// the user lacks profit permission, when the grid has no rows, or when the invoice type
        /// does not support profit.
        /// </summary>
        private void ShowProfitReport(object sender, EventArgs e)
        {
            if (!(_permissionRecord?.CanViewProfit ?? false))
            {
                xClsMain.ShowValidationAlert("لا تملك الصلاحية لعرض الربح والتكلفة.");
                return;
            }

            DevExpress.XtraGrid.Views.Grid.GridView view = InvoiceView;
            if (view == null || view.DataRowCount == 0)
            {
                xClsMain.ShowAlert("لا توجد أصناف للعرض.");
                return;
            }

            int currentInvoiceTypeId = GetCurrentTypeId();
            if (!InvoiceProfitReportService.SupportsProfit(currentInvoiceTypeId))
            {
                xClsMain.ShowValidationAlert(InvoiceProfitReportService.DescribeUnsupported(currentInvoiceTypeId));
                return;
            }

            // Profit is shown without tax only for an unsaved invoice (no invoice object or id ≤
            // 0) of a taxable type whose prices are entered tax-inclusive. Only that case needs
            // per-line VAT rates.
            bool entryExcludesTax = chkPricesIncludeTax != null
                && chkPricesIncludeTax.Checked
                && (xInvoice == null || xInvoice.InvoiceID <= 0)
                && InvoiceVatService.IsTaxableInvoiceType(currentInvoiceTypeId);
            Dictionary<int, decimal> lineTaxRates = null;
            if (entryExcludesTax)
            {
                try
                {
                    lineTaxRates = new InvoiceVatService().GetLineRatesForDisplay(Lines);
                }
                catch (Exception vatEx)
                {
                    // A `VatRatesUnavailableException` shows its own message; any other error
                    // shows a general one. In both cases the report is not opened.
                    string vatMessage = vatEx is InvoiceVatService.VatRatesUnavailableException
                        ? vatEx.Message
                        : "تعذّر تحميل نسب ضريبة الأصناف لإظهار الربح بدون الضريبة. حدّث معدلات VAT في الإعدادات أو افصل السعر شامل الضريبة.";
                    MelroliaErrorHandling.TryLogException(
                        vatEx,
                        MelroliaErrorCategory.Accounting,
                        "إظهار الربح بدون الضريبة",
                        nameof(FrmInvoicePro),
                        null,
                        vatMessage,
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                    xClsMain.ShowErrorAlert(vatMessage);
                    return;
                }
            }

            DataTable items = InvoiceProfitReportService.CreateTable();
            // The new-item row and handles with no data row are skipped, so only real lines reach
            // the report table.
            for (int i = 0; i < view.DataRowCount; i++)
            {
                if (view.IsNewItemRow(i))
                {
                    continue;
                }

                DataRow row = view.GetDataRow(i);
                if (row == null)
                {
                    continue;
                }

                InvoiceProfitReportService.AddLine(items, row, currentInvoiceTypeId, entryExcludesTax, lineTaxRates);
            }

            FrmItemsProfitWpfHost.Open(
                this,
                items,
                InvoiceProfitReportService.BuildScreenTitle(currentInvoiceTypeId, Text),
                false);
        }

        /// <summary>
        /// Returns the header invoice type as an integer. Null, DBNull, blank or unparsable text
        /// gives Sale. Other numeric types are converted, and text such as " 3 " parses invariantly
        /// to 3.
        /// </summary>
        private int GetCurrentTypeId()
        {
            object value = LkpType?.EditValue;
            if (value == null || value == DBNull.Value)
            {
                return InvoiceTypePolicy.Sale;
            }

            if (value is int intValue)
            {
                return intValue;
            }

            if (value is long || value is short || value is byte || value is decimal || value is double || value is float)
            {
                return SafeConvert.ToInt(value);
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return !string.IsNullOrWhiteSpace(text) && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : InvoiceTypePolicy.Sale;
        }

        /// <summary>
        /// Resolves the header store with the usual fallbacks but does not write the result back to
        /// the header.
        /// </summary>
        private int ResolveDefaultStoreId()
        {
            return ResolveStoreId(LkpStore?.EditValue, false);
        }

        /// <summary>
        /// يحل المستودع المرجعي للفاتورة الحالية: المستودع المطلوب إن كان نشطاً،
        /// وإلا المستودع الافتراضي ثم أول مستودع نشط في قائمة المستودعات.
        /// </summary>
        /// <param name="currentValue">القيمة الحالية في المستودع.</param>
        /// <param name="syncHeader">هل يحدّث حقل المستودع في الرأس عند اختيار بديل؟</param>
        /// <returns>معرّف المستودع المعتمد للحساب.</returns>
        private int ResolveStoreId(object currentValue, bool syncHeader)
        {
            int requestedStoreId = SafeConvert.ToInt(currentValue);
            return ResolveStoreIdOrFallback(
                requestedStoreId,
                GetDefaultStoreId(),
                syncHeader);
        }

        /// <summary>
        /// يختار المستودع الفعّال وفق أولوية صريحة ويضبطه في الرأس عند الطلب.
        /// </summary>
        private int ResolveStoreIdOrFallback(int requestedStoreId, int configuredDefaultStoreId, bool syncHeader)
        {
            int resolvedStoreId;
            // The fallback order is: the requested store if it exists, then the configured default
            // if it exists, then `GetDefaultStoreId` again. For example, a missing store 9 with an
            // existing default 3 gives 3. The result can be 0 when no store resolves.
            if (StoreExists(requestedStoreId))
            {
                resolvedStoreId = requestedStoreId;
            }
            else if (StoreExists(configuredDefaultStoreId))
            {
                resolvedStoreId = configuredDefaultStoreId;
            }
            else
            {
                resolvedStoreId = GetDefaultStoreId();
            }

            // The header is only rewritten when syncing is asked for, the result is positive and
            // differs from the header. The write goes through the UI invoke helper.
            if (syncHeader
                && resolvedStoreId > 0
                && LkpStore != null
                && SafeConvert.ToInt(LkpStore.EditValue) != resolvedStoreId)
            {
                InvokeOnUiWithResult<object>(() => LkpStore.EditValue = resolvedStoreId);
            }

            return resolvedStoreId;
        }

        /// <summary>
        /// يسجل خللاً في قراءة المستودعات مرة واحدة لكل عملية.
        /// </summary>
        /// <param name="ex">الاستثناء الأصلي.</param>
        /// <param name="operation">اسم العملية.</param>
        /// <param name="userMessage">رسالة واضحة للمستخدم.</param>
        private void LogStoreLookupError(Exception ex, string operation, string userMessage)
        {
            // `HashSet.Add` returns false when the operation is already recorded. Only the first
            // failure per operation is logged and shown until `ClearStoreLookupError` removes it.
            // The lock guards the shared set.
            bool shouldLog;
            lock (_storeLookupFailedOps)
            {
                shouldLog = _storeLookupFailedOps.Add(operation);
            }

            if (!shouldLog)
            {
                return;
            }

            MelroliaErrorHandling.TryLogException(
                ex,
                MelroliaErrorCategory.Database,
                operation,
                nameof(FrmInvoicePro),
                null,
                userMessage,
                null,
                null,
                null,
                MelroliaErrorSeverity.Error);
            ShowInfoMessage(userMessage);
        }

        /// <summary>
        /// Called after a successful query, so the next failure of the same operation is reported
        /// again.
        /// </summary>
        private void ClearStoreLookupError(string operation)
        {
            lock (_storeLookupFailedOps)
            {
                if (_storeLookupFailedOps.Count > 0)
                {
                    _storeLookupFailedOps.Remove(operation);
                }
            }
        }

        /// <summary>
        /// يتحقق من وجود مستودع نشط بهذا المعرّف في قائمة الشاشة المحمّلة مسبقاً.
        /// </summary>
        /// <param name="storeId">معرّف المستودع.</param>
        /// <returns>true عند العثور على مستودع غير محذوف.</returns>
        private bool StoreExists(int storeId)
        {
            if (storeId <= 0)
            {
                return false;
            }

            try
            {
                // When the loaded list has rows and a StoreID column, it alone decides the answer,
                // and "not found" returns false without querying. Only an empty list, a missing
                // column or a change while reading leads to the database query.
                DataTable storeTable = xStores?.Dt_Get_Lkp;
                if (storeTable != null
                    && storeTable.Rows.Count > 0
                    && storeTable.Columns.Contains(Constantdb.cl_StoreID))
                {
                    DataRow[] rows = storeTable.Select();
                    for (int i = 0; i < rows.Length; i++)
                    {
                        if (rows[i].RowState != DataRowState.Deleted
                            && SafeConvert.ToInt(rows[i][Constantdb.cl_StoreID]) == storeId)
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }
            catch (InvalidOperationException)
            {
                // المجموعة متبدلة أثناء القراءة فقط.
            }

            // استعلام احتياطي يحافظ على تنفيذ الحفظ إذا لم تُملأ قائمة العرض بعد.
            try
            {
                // The database query counts only stores whose isDeleted is not 1 (NULL is treated
                // as 0). A failed query returns false after a single report.
                object found = database.ExecuteScalar(
                    "SELECT StoreID FROM store WHERE StoreID = @store_id AND ifnull(isDeleted, 0) <> 1 LIMIT 1",
                    new MySqlParameter("@store_id", MySqlDbType.Int32) { Value = storeId });
                ClearStoreLookupError("IsKnownActiveStore");
                return found != null && found != DBNull.Value;
            }
            catch (Exception ex)
            {
                LogStoreLookupError(ex, "IsKnownActiveStore", "تعذر التحقق من المستودع المحدد.");
                return false;
            }
        }

        private int GetDefaultStoreId()
        {
            try
            {
                DataTable storeTable = xStores?.Dt_Get_Lkp;
                if (storeTable != null
                    && storeTable.Rows.Count > 0
                    && storeTable.Columns.Contains(Constantdb.cl_StoreID))
                {
                    bool hasDefault = storeTable.Columns.Contains(Constantdb.cl_IsDefaultStore);
                    // In the loaded list, rows flagged IsDefaultStore come first (only when that
                    // column exists), then the lowest StoreID. Stores 5 (default), 2 and 8 give 5;
                    // with no default they give 2.
                    List<DataRow> active = storeTable
                        .Select()
                        .ToList();
                    active = active
                        .Where(r => r.RowState != DataRowState.Deleted)
                        .OrderByDescending(r => hasDefault && SafeConvert.ToBoolean(r[Constantdb.cl_IsDefaultStore]))
                        .ThenBy(r => SafeConvert.ToInt(r[Constantdb.cl_StoreID]))
                        .ToList();

                    if (active.Count > 0)
                    {
                        return SafeConvert.ToInt(active[0][Constantdb.cl_StoreID]);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // المجموعة متبدلة أثناء القراءة فقط.
            }

            // استعلام احتياطي يحافظ على تنفيذ الحفظ إذا لم تُملأ قائمة العرض بعد.
            try
            {
                // The database query also puts default stores first but breaks ties by StoreName
                // rather than by id. A query failure returns 0.
                object value = database.ExecuteScalar(
                    "SELECT StoreID FROM store WHERE ifnull(isDeleted, 0) <> 1 ORDER BY IsDefaultStore DESC, StoreName LIMIT 1",
                    null);
                ClearStoreLookupError("FirstActiveStoreId");
                return SafeConvert.ToInt(value);
            }
            catch (Exception ex)
            {
                LogStoreLookupError(ex, "FirstActiveStoreId", "تعذر قراءة أول مستودع نشط.");
                return 0;
            }
        }

        /// <summary>
        /// Reads the stored cost of a unit in one store, skipping deleted units and items. A NULL
        /// cost becomes 0 through COALESCE, and a query failure returns 0 after a single report.
        /// </summary>
        private decimal GetCostForItem(int itemUnitId, int storeId)
        {
            try
            {
                string sql = @"
SELECT COALESCE(u.ItemCost, 0)
FROM item_unit u
JOIN item i ON i.ItemID = u.ItemID
WHERE u.ItemUnitID = @item_unit_id
  AND u.StoreID = @store_id
  AND IFNULL(u.isDeleted, b'0') <> 1
  AND IFNULL(i.isDeleted, b'0') <> 1
LIMIT 1;";

                object value = database.ExecuteScalar(
                    sql,
                    new MySqlParameter("@item_unit_id", MySqlDbType.Int32) { Value = itemUnitId },
                    new MySqlParameter("@store_id", MySqlDbType.Int32) { Value = storeId });

                ClearStoreLookupError("ResolveStoreUnitCost");
                return SafeConvert.ToDecimal(value);
            }
            catch (Exception ex)
            {
                LogStoreLookupError(ex, "ResolveStoreUnitCost", "تعذر حساب كلفة الوحدة في المستودع المحدد.");
                return 0m;
            }
        }

        /// <summary>
        /// Adds an item line to the invoice, or merges it into a matching line. It returns without
        /// change for a blank item code or a non-positive quantity.
        /// </summary>
        private void AddItemLine(
            int storeId,
            int itemUnitId,
            string barcode,
            string itemCode,
            string unitName,
            decimal qty,
            decimal defaultPrice,
            decimal purchasePriceHint,
            decimal manualDiscount,
            decimal lineTaxPercent,
            decimal lineTaxAmount,
            decimal lineNet)
        {
            if (string.IsNullOrWhiteSpace(itemCode) || qty <= 0) return;

            // جلب كائن العنصر المقاس
            bool stopProcessing;
            // The measure step may rewrite the unit, barcode, name, quantity, prices, discount and
            // tax values through the ref arguments. It can also stop the add entirely.
            RalveDor.AppClasses.Items.Measure.MeasureItemInfo measureData = ResolveMeasureItem(ref itemUnitId, ref barcode, ref unitName, ref qty, ref defaultPrice, ref purchasePriceHint, ref manualDiscount, ref lineTaxPercent, ref lineTaxAmount, ref lineNet, out stopProcessing);
            if (stopProcessing)
            {
                return;
            }
            _undoManager.SaveState(Lines);
            DataTable lines = Lines;
            if (lines == null)
            {
                return;
            }
            if (storeId <= 0)
            {
                storeId = ResolveDefaultStoreId();
            }
            int invoiceTypeId = GetCurrentTypeId();
            bool pendingCompositeOrSticker = (_pendingPickedItemContext?.CompositionID ?? 0) > 0
                || (_pendingPickedItemContext?.PickerSelectionMode ?? 0) == 2;

            switch (invoiceTypeId)
            {
                case InvoiceTypePolicy.Purchase:
                case InvoiceTypePolicy.PurchaseReturn:
                case InvoiceTypePolicy.OpeningGoods:
                    break;
                default:
                    // For sales-side types, purchasePriceHint is replaced by the resolved unit
                    // cost when that cost is positive. Purchase, purchase return and opening goods
                    // keep the value passed in, as do composite items and picker mode 2. With
                    // dated costing switched on, the invoice date is passed only when it is later
                    // than `DateTime.MinValue`.
                    if (!pendingCompositeOrSticker)
                    {
                        DateTime? issueDate = null;
                        if (ItemCostingEngine.IsDatedCostingSwitchOn())
                        {
                            DateTime d = SafeConvert.ToDateTime(deDate.EditValue);
                            if (d > DateTime.MinValue)
                            {
                                issueDate = d;
                            }
                        }

                        decimal resolved = MelroliaTraditionalCostService.ResolveUnitCost(itemUnitId, storeId, issueDate);
                        if (resolved > 0)
                        {
                            purchasePriceHint = resolved;
                        }
                    }

                    break;
            }

            // Scale labels that forbid merging, and measured items, always get a new line. Other
            // lines merge first by unit and store, then by a case-insensitive barcode match in the
            // same store.
            bool measurePreventsMerge = (_pendingScaleLabelContext != null && _pendingScaleLabelContext.PreventMergeLines)
                || measureData != null;
            DataRow existing = measurePreventsMerge ? null : FindMatchingRow(lines, itemUnitId, storeId);
            if (!measurePreventsMerge && existing == null && !string.IsNullOrWhiteSpace(barcode))
            {
                existing = lines.AsEnumerable().FirstOrDefault(r =>
                    string.Equals(Convert.ToString(r[Constantdb.cl_barcode]), barcode, StringComparison.OrdinalIgnoreCase) &&
                    SafeConvert.ToInt(r[Constantdb.cl_StoreID]) == storeId);
            }

            if (existing != null)
            {
                UpdateLineAmounts(existing, qty, purchasePriceHint, manualDiscount, lineTaxPercent, lineTaxAmount, lineNet);
            }
            else
            {
                AddLineRow(lines, storeId, itemUnitId, barcode, itemCode, unitName, qty, defaultPrice, purchasePriceHint, manualDiscount, lineTaxPercent, lineTaxAmount, lineNet);

                // ربط بيانات العنصر المقاس بالسطر المضاف حديثاً
                if (measureData != null && lines.Rows.Count > 0)
                {
                    // The measure data is attached to the table's last row, the one `AddLineRow`
                    // has just appended.
                    DataRow addedRow = lines.Rows[lines.Rows.Count - 1];
                    FillMeasureRow(addedRow, measureData);
                }
            }
            // The grid, invoice total and dirty flag are refreshed for both the merge and the add
            // path.
            gridView.RefreshData();
            RecalculateInvoiceTotal();
            MarkDirty();
        }
        #endregion
    }
}
