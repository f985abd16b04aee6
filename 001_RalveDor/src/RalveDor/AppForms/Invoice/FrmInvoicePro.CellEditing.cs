/*
 * Drives cell-level behaviour of the invoice line grid: it colours expiry-related cells, adds a
 * context-menu action that replaces a line's item through the item picker, picks a unit lookup
 * editor per row, and reacts to cell edits. Edits pass through two handlers that share state:
 * CaptureOldCellValue stores the row handle, field name and prior value, and
 * HandleCellValueChanged reads them for undo, audit and reverts, then clears them in its finally
 * block. Programmatic writes are wrapped in _init = true so the change handlers skip them. Unit
 * editors are cached in _unitEditorsByKey per item and store. After an accepted change, the row
 * and the invoice totals are recalculated and the form is marked dirty.
 */
using DevExpress.Skins;
using DevExpress.Utils.Menu;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms;
using RalveDor.AppForms.Items;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// تلوين خلايا الصلاحية: تاريخ ناقص بالأصفر، منتهي بالأحمر، قريب الانتهاء بالبرتقالي.
        /// </summary>
        private void ApplyRowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Negative handles are group or new-item rows that have no DataRow, so only real data
            // rows are styled.
            if (e == null || e.RowHandle < 0 || e.Column == null) return;
            string field = e.Column.FieldName ?? "";
            // Only the expiry and batch columns are coloured. Every other cell keeps the grid's
            // default appearance.
            if (field != "HasExpiry" && field != "ExpiryAlertStatus"
                && field != "DefaultAlertDays" && field != "ExpDate" && field != "AlertDays"
                && field != "ExpiryStatusDisplay" && field != "SelectedBatch")
                return;

            DataRow r = gridView?.GetDataRow(e.RowHandle);
            if (r == null || r.Table == null) return;

            bool hasExpiry = r.Table.Columns.Contains("HasExpiry")
                && SafeConvert.ToBoolean(r["HasExpiry"]);
            // A row counts as expiry-relevant even without the HasExpiry flag if it has status
            // text, an expiry date or default alert days. A missing column counts as absent.
            bool hasAlert = (r.Table.Columns.Contains("ExpiryAlertStatus")
                && !string.IsNullOrWhiteSpace(Convert.ToString(r["ExpiryAlertStatus"])))
                || (r.Table.Columns.Contains("ExpDate") && r["ExpDate"] != DBNull.Value)
                || (r.Table.Columns.Contains("DefaultAlertDays") && r["DefaultAlertDays"] != DBNull.Value);
            if (!hasExpiry && !hasAlert) return;

            string status = r.Table.Columns.Contains("ExpiryStatusDisplay")
                ? (Convert.ToString(r["ExpiryStatusDisplay"]) ?? "")
                : "";

            DateTime? expDate = null;
            if (r.Table.Columns.Contains("ExpDate") && r["ExpDate"] != DBNull.Value)
                expDate = Convert.ToDateTime(r["ExpDate"]).Date;

            // The threshold comes from AlertDays and falls back to 30 when the column is missing
            // or the value is zero or negative. For example, AlertDays 0 becomes 30, so an expiry
            // 20 days ahead is flagged as soon.
            int thresholdDays = r.Table.Columns.Contains("AlertDays")
                ? SafeConvert.ToInt(r["AlertDays"]) : 30;
            if (thresholdDays <= 0) thresholdDays = 30;

            // Worked cases: HasExpiry true with no date means missing. A date before today means
            // expired. With a threshold of 14, a date 10 days ahead is expiring soon, but one 20
            // days ahead is not.
            bool missingDate = hasExpiry && !expDate.HasValue;
            bool expired = expDate.HasValue && expDate.Value.Date < DateTime.Today;
            bool expiringSoon = !expired && expDate.HasValue
                && expDate.Value.Date <= DateTime.Today.AddDays(thresholdDays);

            // The checks run in priority order: missing, then expired, then soon. Each can also
            // fire from a marker word in the stored status text, even when the computed flag is
            // false.
            if (missingDate || status.IndexOf("ناقص", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                e.Appearance.BackColor = Color.FromArgb(255, 245, 204);
                e.Appearance.ForeColor = Color.FromArgb(120, 75, 0);
                // The bold font is built from the cell's current font, so only the style changes
                // and the family and size stay the same.
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
            }
            else if (expired || status.IndexOf("منتهي", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                e.Appearance.BackColor = Color.FromArgb(255, 220, 220);
                e.Appearance.ForeColor = Color.FromArgb(150, 30, 30);
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
            }
            else if (expiringSoon || status.IndexOf("قريب", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The near-expiry colours are applied without bold, which sets them apart from the
                // missing and expired cases.
                e.Appearance.BackColor = Color.FromArgb(255, 238, 210);
                e.Appearance.ForeColor = Color.FromArgb(135, 75, 0);
            }
        }

        /// <summary>
        /// يضيف إجراء «تحديد متعدد» في القائمة السياقية لسطر الفاتورة عندما تكون الأسطر قابلة للتعديل.
        /// </summary>
        private void AddPickItemMenu(object sender, PopupMenuShowingEventArgs e)
        {
            if (gridView == null || e?.Menu == null || e.HitInfo == null) return;
            // The menu item is offered only when the click hits a data row or one of its cells.
            if (!e.HitInfo.InRow && !e.HitInfo.InRowCell) return;

            int rowHandle = e.HitInfo.RowHandle;
            if (rowHandle < 0 || gridView.GetDataRow(rowHandle) == null) return;
            // No item is added when the invoice lines are read-only, so the action never appears
            // for locked invoices.
            if (!CanEditLines()) return;

            // The lambda captures the row handle from the moment the menu opened, and that row is
            // the one replaced later.
            e.Menu.Items.Add(new DXMenuItem("Select Multiple Units...", (_, __) => PickItemForRow(rowHandle)) { BeginGroup = true });
        }

        private void PickItemForRow(int rowHandle)
        {
            try
            {
                if (gridView == null || rowHandle < 0) return;
                // Closing the editor and posting the current row commits any in-progress cell edit
                // before the row is read and replaced.
                gridView.CloseEditor();
                gridView.UpdateCurrentRow();
                gridView.FocusedRowHandle = rowHandle;
                DataRow row = gridView.GetDataRow(rowHandle);
                if (row == null) return;
                if (!CanEditLines()) { ShowWarningMessage("لا يمكن تعديل أسطر هذه الفاتورة."); return; }

                // The line's current item name text goes to the picker as its starting text and is
                // later logged as the old value in the audit entry.
                string scanCode = row.Table.Columns.Contains(colItemName)
                    ? Convert.ToString(row[colItemName]) ?? ""
                    : "";
                // The user confirms before the picker opens. Declining leaves the row untouched.
                if (!ShowConfirmDialog("سيتم استبدال صنف السطر الحالي. هل تريد المتابعة؟", "اختيار صنف")) return;

                // The picker searches the row's store, or the default store when the row has none
                // or a non-positive id.
                int storeId = SafeConvert.ToInt(row.Table.Columns.Contains("ItemStoreID") ? row["ItemStoreID"] : 0);
                if (storeId <= 0) storeId = ResolveDefaultStoreId();

                var picked = FrmItemPicker.PickItems(this,
                    CountPickerItemsC,
                    LoadLookupTableWideC,
                    GetCurrentTypeId,
                    storeId,
                    GetPickerScreenLocation(),
                    scanCode,
                    50,
                    IsShowAllUnitsEnabledC,
                    SetShowAllUnits,
                    CanViewCostAmountsC,
                    LoadLookupTableNarrowC,
                    ComputeTier,
                    GetTierLabel);
                // A cancelled or empty pick returns without any change. Only the first picked
                // entry is applied to the row.
                if (picked == null || picked.Count == 0) return;

                ApplyPickedItem(row, rowHandle, picked[0], scanCode);
            }
            catch (Exception ex)
            {
                // Any failure in the picker or in applying the pick is logged under the business
                // category, and the user sees an info message instead of an exception.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "Invoice.SelectMultipleUnits", "SelectMultipleUnitsForInvoiceRow",
                    userMessage: "MultipleUnitSelectionFailed", severity: MelroliaErrorSeverity.Error);
                ShowInfoMessage("فشل تحديد الوحدات المتعددة. راجع سجل الخطأ قبل المتابعة.");
            }
        }

        /// <summary>
        /// يطبّق الصنف المختار على سطر الفاتورة المحدد، ويصفّر بيانات الدفعة والصلاحية السابقة ثم يعيد حساب السطر والإجماليات.
        /// </summary>
        private void ApplyPickedItem(DataRow row, int rowHandle, FrmItemPicker.PickedItem first, string oldScanCode)
        {
            // Picks with no positive ItemUnitID are ignored, because the row is keyed by that
            // unit.
            if (row == null || first == null || first.ItemUnitID <= 0) return;

            // The undo snapshot is taken before any field changes, so undo brings back the
            // previous item.
            SaveUndoState("اختيار صنف");

            int oldLineNo = row.Table.Columns.Contains("LineNo") ? SafeConvert.ToInt(row["LineNo"]) : 0;
            // Pending batch allocations and component data are keyed by line number and belong to
            // the old item, so they are dropped before the new item is written.
            if (oldLineNo > 0)
            {
                _pendingBatchAllocationsByLineNo.Remove(oldLineNo);
                _pendingComponentsByLineNo.Remove(oldLineNo);
            }

            // The picked context stays available to ApplyPendingPickedItemValues. _init keeps the
            // cell-change handlers from reacting to each field written below. The finally block
            // resets both, even if a write throws.
            _pendingPickedItemContext = first;
            _init = true;
            try
            {
                int appliedStoreId = first.StoreID > 0 ? first.StoreID : ResolveDefaultStoreId();
                decimal appliedCost = SafeConvert.ToDecimal(first.Cost);

                if (row.Table.Columns.Contains("ItemStoreID"))
                    row["ItemStoreID"] = appliedStoreId;
                if (row.Table.Columns.Contains("ItemID"))
                    row["ItemID"] = first.ItemID > 0 ? first.ItemID : LoadItemIdByItemUnitId(first.ItemUnitID);
                row["ItemUnitID"] = first.ItemUnitID;
                row["Barcode"] = first.Barcode ?? "";
                row[colItemName] = string.IsNullOrWhiteSpace(first.DisplayName) ? first.ItemName ?? "" : first.DisplayName;
                row[colUnitName] = first.UnitName ?? "";
                row["SalePrice1"] = SafeConvert.ToDecimal(first.SalePrice1);
                row["SalePrice2"] = SafeConvert.ToDecimal(first.SalePrice2);
                row["SalePrice3"] = SafeConvert.ToDecimal(first.SalePrice3);
                row["SalePrice4"] = SafeConvert.ToDecimal(first.SalePrice4);
                // LandCostCost holds the cost converted from base currency for display and checks,
                // while CostPriceSnapshot keeps the unconverted picked cost.
                row["LandCostCost"] = ConvertFromBaseCurrency(appliedCost);
                if (row.Table.Columns.Contains("CostPriceSnapshot"))
                    row["CostPriceSnapshot"] = appliedCost;
                // Clearing the manual-price flag lets the new item's resolved price stand instead
                // of a price the user typed for the old item.
                if (row.Table.Columns.Contains("IsManualPrice"))
                    row["IsManualPrice"] = false;
                row[colPrice] = ResolveItemPrice(first);
                // The old item's expiry and batch data are cleared so nothing carries over.
                // ApplyLineBehavior and UpdateBatchStatus then rebuild them for the new item.
                if (row.Table.Columns.Contains("ExpiryAlertStatus"))
                    row["ExpiryAlertStatus"] = string.Empty;
                if (row.Table.Columns.Contains("DefaultAlertDays"))
                    row["DefaultAlertDays"] = DBNull.Value;
                if (row.Table.Columns.Contains("ExpDate"))
                    row["ExpDate"] = DBNull.Value;
                if (row.Table.Columns.Contains("AlertDays"))
                    row["AlertDays"] = 0;
                if (row.Table.Columns.Contains("SelectedBatch"))
                    row["SelectedBatch"] = string.Empty;
                if (row.Table.Columns.Contains("ExpiryStatusDisplay"))
                    row["ExpiryStatusDisplay"] = string.Empty;
                if (row.Table.Columns.Contains("ExpiryActivationDate"))
                    row["ExpiryActivationDate"] = DBNull.Value;

                // This must run inside the try, while _pendingPickedItemContext is still set,
                // because the finally block clears it.
                ApplyPendingPickedItemValues(row, true);
            }
            finally
            {
                _init = false;
                _pendingPickedItemContext = null;
            }

            // The order matters: line behaviour first, then batch status and visibility, then the
            // row and invoice totals, so the totals reflect the new item's settings.
            ApplyLineBehavior(row, true);
            _invoiceAdvancedPersistence.UpdateBatchStatus(row);
            RefreshBatchVisibility();
            RecalculateGridRow(rowHandle);
            RecalculateInvoiceTotal();
            MarkDirty();
            gridView.RefreshRow(rowHandle);
            if (_detailsShown) RefreshDetailsForFocusedRow();
            // The audit entry records the old text and the new item name only when the user may
            // audit edits.
            if (CanAuditEdit())
                LogInvoiceAction("Replace Units", BuildRowSummary(row) + " | Barcode " + oldScanCode + " → " + Convert.ToString(row[colItemName]));
        }

        /// <summary>
        /// يربط محرر الوحدة لكل سطر في الشبكة للعرض وللتعديل.
        /// </summary>
        private void WireUnitEditorEvents()
        {
            if (gridView == null) return;
            // Unsubscribing before subscribing means repeated calls never attach a handler twice.
            gridView.CustomRowCellEdit -= AssignUnitRepositoryItem;
            gridView.CustomRowCellEdit += AssignUnitRepositoryItem;
            gridView.CustomRowCellEditForEditing -= AssignUnitRepositoryItemForEditing;
            gridView.CustomRowCellEditForEditing += AssignUnitRepositoryItemForEditing;
        }

        /// <summary>
        /// Display-time editor: a cached editor is reused for the row's item and store. Otherwise
        /// one is built and cached through GetUnitRepositoryItem. Rows without a resolvable item
        /// get the shared _repUnit editor.
        /// </summary>
        private void AssignUnitRepositoryItem(object sender, CustomRowCellEditEventArgs e)
        {
            if (e.RowHandle < 0 || e.Column == null || e.Column.FieldName != "ItemUnitID") return;
            DataRow row = gridView?.GetDataRow(e.RowHandle);
            if (row == null) return;
            int itemUnitId = SafeConvert.ToInt(row.Table.Columns.Contains("ItemUnitID") ? row["ItemUnitID"] : 0);
            int storeId = SafeConvert.ToInt(row.Table.Columns.Contains("ItemStoreID") ? row["ItemStoreID"] : 0);
            if (storeId <= 0) storeId = ResolveDefaultStoreId();
            int itemId = ResolveItemId(row, itemUnitId);
            if (itemId <= 0) { e.RepositoryItem = _repUnit; return; }
            string key = BuildCacheKey(itemId, storeId);
            if (_unitEditorsByKey.TryGetValue(key, out RepositoryItemGridLookUpEdit cached) && cached != null)
            {
                e.RepositoryItem = cached;
                return;
            }

            var editor = GetUnitRepositoryItem(row);
            e.RepositoryItem = editor ?? (RepositoryItem)_repUnit;
        }

        /// <summary>
        /// Edit-time editor: the lookup always goes through GetUnitRepositoryItem, which returns
        /// the cached editor when one exists, so display and editing share the same instance.
        /// </summary>
        private void AssignUnitRepositoryItemForEditing(object sender, CustomRowCellEditEventArgs e)
        {
            if (e.RowHandle < 0 || e.Column == null || e.Column.FieldName != "ItemUnitID") return;
            DataRow row = gridView?.GetDataRow(e.RowHandle);
            if (row == null) return;
            RepositoryItemGridLookUpEdit editor = GetUnitRepositoryItem(row);
            e.RepositoryItem = editor ?? (RepositoryItem)_repUnit;
        }

        /// <summary>
        /// يجهز محرر وحدات صنف السطر في مخزنه الحالي، ويحفظه في الذاكرة حسب الصنف والمخزن.
        /// </summary>
        private RepositoryItemGridLookUpEdit GetUnitRepositoryItem(DataRow row)
        {
            if (row == null) return _repUnit;
            int itemUnitId = SafeConvert.ToInt(row.Table.Columns.Contains("ItemUnitID") ? row["ItemUnitID"] : 0);
            int storeId = SafeConvert.ToInt(row.Table.Columns.Contains("ItemStoreID") ? row["ItemStoreID"] : 0);
            // The store falls back to the default store the same way as in the picker, so the
            // cache key matches the store the line actually uses.
            if (storeId <= 0) storeId = ResolveDefaultStoreId();
            int itemId = ResolveItemId(row, itemUnitId);
            if (itemId <= 0) return _repUnit;

            // The key combines item and store, so the same item in two stores gets two editors
            // with separate unit lists.
            string cacheKey = BuildCacheKey(itemId, storeId);
            if (_unitEditorsByKey.TryGetValue(cacheKey, out RepositoryItemGridLookUpEdit cached) && cached != null)
                return cached;

            DataTable unitsTable = GetUnitLookupTable(itemId, storeId);
            var editor = new RepositoryItemGridLookUpEdit();
            ConfigureInvoiceLookUp(editor, unitsTable);

            // The new editor is added to the grid control's repository items, next to the editors
            // defined at design time, unless the control is gone.
            if (gridControl != null && !gridControl.IsDisposed && !gridControl.RepositoryItems.Contains(editor))
                gridControl.RepositoryItems.Add(editor);

            _unitEditorsByKey[cacheKey] = editor;
            return editor;
        }

        /// <summary>
        /// يحفظ القيمة السابقة للخلية المعدلة لاستخدامها في التدقيق والاسترجاع.
        /// </summary>
        private void CaptureOldCellValue(object sender, CellValueChangedEventArgs e)
        {
            // Captures are skipped while values are set in code, while an invoice loads or during
            // undo/redo, so those writes are not audited or reverted.
            if (_init || _loadingInvoice || _isUndoRedoInProgress) return;
            if (e.RowHandle < 0 || e.Column == null) return;
            string fieldName = e.Column.FieldName;
            // This field list is narrower than the one HandleCellValueChanged accepts. For
            // example, LandCostCost edits are recalculated but have no captured old value and are
            // not audited.
            if (fieldName != colQty && fieldName != colPrice && fieldName != colDiscount && fieldName != colDiscountPercent && fieldName != "IsGift"
                && fieldName != "ItemUnitID" && fieldName != "HasExpiry" && fieldName != "ExpiryAlertStatus" && fieldName != "DefaultAlertDays"
                && fieldName != "ExpDate" && fieldName != "AlertDays" && fieldName != "SelectedBatch")
                return;
            // A unit change snapshots undo before the new unit is applied, because the row still
            // holds the old unit at this point.
            if (fieldName == "ItemUnitID") SaveUndoState("تغيير الوحدة");

            // These three fields are the hand-off to HandleCellValueChanged, which acts on them
            // only when its row handle and field match.
            _cellAuditRowHandle = e.RowHandle;
            _cellAuditField = fieldName;
            try
            {
                DataRow row = gridView.GetDataRow(e.RowHandle);
                _cellOldValueForAudit = row == null ? null : row[fieldName];
            }
            catch (Exception)
            {
                // If reading the row fails, the old value is left null. Later steps then skip the
                // audit, and the below-cost revert falls back to zeroing the discount.
                _cellOldValueForAudit = null;
            }
        }

        private void HandleCellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Writes made under _init, such as reverts and forced values below, return here
            // instead of re-entering this handler.
            if (_init || e.RowHandle < 0 || _isUndoRedoInProgress) return;
            string field = e.Column?.FieldName ?? "";
            bool isExpiryBackstopField = field == "HasExpiry"
                || field == "ExpiryAlertStatus"
                || field == "DefaultAlertDays"
                || field == "ExpDate"
                || field == "AlertDays"
                || field == "SelectedBatch";
            if (field != colQty && field != colPrice && field != colDiscount && field != colDiscountPercent && field != "IsGift"
                && field != "ItemUnitID" && field != "LandCostCost" && !isExpiryBackstopField)
                return;

            try
            {
                DataRow row = gridView.GetDataRow(e.RowHandle);
                if (row == null) return;
                // ── الوحدة: استبدال صحيح إذا ارتبطت بعنصر مختلف، وإلا إعادة تحميل لنفس العنصر ──
                if (field == "ItemUnitID")
                {
                    string oldUnit = row.Table.Columns.Contains(colUnitName) ? Convert.ToString(row[colUnitName]) ?? "" : "";
                    int oldUnitId = SafeConvert.ToInt(_cellOldValueForAudit);
                    int newUnitId = SafeConvert.ToInt(row["ItemUnitID"]);
                    // ApplyStockRow receives the captured old unit and the new unit. If it returns
                    // false, the handler stops before totals are recalculated, and the finally
                    // block still clears the captured state.
                    if (!ApplyStockRow(row, e.RowHandle, oldUnitId, newUnitId)) return;
                    // After a unit change, the line price is no longer treated as manual.
                    if (row.Table.Columns.Contains("IsManualPrice")) row["IsManualPrice"] = false;
                    string newUnit = row.Table.Columns.Contains(colUnitName) ? Convert.ToString(row[colUnitName]) ?? "" : "";
                    // The unit swap is logged only when a previous unit was known and actually
                    // differs.
                    if (CanAuditEdit() && oldUnitId > 0 && oldUnitId != newUnitId)
                        LogInvoiceAction("Replace Units", BuildRowSummary(row) + " | " + oldUnit + " → " + newUnit);
                }
                else if (isExpiryBackstopField)
                {
                    if (field == "HasExpiry")
                    {
                        int itemUnitId = row.Table.Columns.Contains("ItemUnitID") ? SafeConvert.ToInt(row["ItemUnitID"]) : 0;
                        if (itemUnitId > 0)
                        {
                            ResolvedInvoiceItemBehavior resolved = _invoiceBehaviorResolver.Resolve(itemUnitId);
                            // If the item's resolved behaviour tracks expiry, unticking HasExpiry
                            // is reversed under _init and the user is warned.
                            if (resolved?.TracksExpiry == true && !SafeConvert.ToBoolean(row["HasExpiry"]))
                            {
                                _init = true;
                                try { row["HasExpiry"] = true; }
                                finally { _init = false; }
                                ShowWarningMessage("المنتج يتطلب بيانات صلاحية في الشراء؛ لا يمكن إيقافها من الفاتورة.");
                            }
                        }
                    }
                    int oldLineNo = row.Table.Columns.Contains("LineNo") ? SafeConvert.ToInt(row["LineNo"]) : 0;
                    // Any change to expiry data drops the line's pending batch allocation, so it
                    // is rebuilt against the new values.
                    if (oldLineNo > 0) _pendingBatchAllocationsByLineNo.Remove(oldLineNo);
                    _invoiceAdvancedPersistence.UpdateBatchStatus(row);
                    RefreshBatchVisibility();
                    SaveUndoState("تحديث حالة الصلاحية بعد تغيير عمود " + field);
                    gridView.RefreshRow(e.RowHandle);
                }
                else
                {
                    // For a percentage edit, the percent is clamped to 0–100 and then capped at
                    // the policy maximum unless the user may discount lines. The amount is then
                    // derived from it. For example, qty 3 at price 10 with 15% gives 4.5. With a
                    // 10% policy and no permission, the percent becomes 10 and the amount 3.
                    if (field == colDiscountPercent)
                    {
                        if (row.Table.Columns.Contains(colDiscountIsManual)) row[colDiscountIsManual] = true;
                        decimal mGross = SafeConvert.ToDecimal(row[colQty]) * SafeConvert.ToDecimal(row[colPrice]);
                        decimal mPct = SafeConvert.ToDecimal(row[colDiscountPercent]);
                        if (mPct < 0) { mPct = 0m; row[colDiscountPercent] = 0m; }
                        if (mPct > 100) { mPct = 100m; row[colDiscountPercent] = 100m; }

                        // الحد الأقصى لنسبة الخصم حسب السياسة.
                        decimal mPolicyPct = PermissionService.CurrentPolicy.Item1;
                        // A policy maximum of zero or less means no cap is applied.
                        if (mPolicyPct > 0m && mPct > mPolicyPct)
                        {
                            if (_permissionRecord == null || !_permissionRecord.CanDiscountLine)
                            {
                                mPct = mPolicyPct;
                                row[colDiscountPercent] = mPct;
                                ShowWarningMessage(string.Format("Discount pct above policy maximum ({0}%) capped automatically.", mPolicyPct));
                            }
                        }

                        row[colDiscount] = Math.Round(mGross * (mPct / 100.0m), 4);
                    }
                    else if (field == colDiscount)
                    {
                        // For an amount edit, a negative amount is set to zero and the percent is
                        // derived from it. For example, qty 2 at price 25 gives gross 50, and an
                        // amount of 5 gives 10%. An amount above gross keeps its value while the
                        // percent is capped at 100. When gross is zero, the percent is set to 0.
                        if (row.Table.Columns.Contains(colDiscountIsManual)) row[colDiscountIsManual] = false;
                        decimal qDisc = SafeConvert.ToDecimal(row[colQty]);
                        decimal pDisc = SafeConvert.ToDecimal(row[colPrice]);
                        decimal gross = qDisc * pDisc;
                        decimal discVal = SafeConvert.ToDecimal(row[colDiscount]);
                        if (discVal < 0)
                        {
                            discVal = 0;
                            row[colDiscount] = 0m;
                        }

                        if (gross > 0m && row.Table.Columns.Contains(colDiscountPercent))
                        {
                            decimal pct = Math.Round((discVal / gross) * 100m, 4);
                            if (pct > 100m) pct = 100m;
                            row[colDiscountPercent] = pct;
                        }
                        else if (row.Table.Columns.Contains(colDiscountPercent))
                        {
                            row[colDiscountPercent] = 0m;
                        }
                    }
                    // A price edit with a captured, differing old value goes through the tier
                    // prompt. If that is declined, the old price is restored under _init and
                    // totals are recomputed, skipping audit and undo.
                    if (field == colPrice && !_loadingInvoice && _cellAuditRowHandle == e.RowHandle && _cellAuditField == field
                        && _cellOldValueForAudit != null && !ValuesEqual(field, _cellOldValueForAudit, row[field])
                        && !PromptTierChange(row))
                    {
                        bool oldInitPrice = _init; _init = true;
                        try { row[field] = _cellOldValueForAudit; } finally { _init = oldInitPrice; }
                        RecalculateGridRow(e.RowHandle);
                        RecalculateInvoiceTotal();
                        return;
                    }

                    int inTypeForPolicy = GetCurrentTypeId();
                    bool isSalesPolicy = inTypeForPolicy == InvoiceTypePolicy.Sale || inTypeForPolicy == InvoiceTypePolicy.ServiceSale;
                    int effUnitForPolicy = row.Table.Columns.Contains("ItemUnitID") ? SafeConvert.ToInt(row["ItemUnitID"]) : 0;
                    // The below-cost check applies only to sale and service-sale invoices, to
                    // lines with a unit, and to discount, percent or price edits. Gifts and lines
                    // with a cost of zero or less are exempt.
                    if (isSalesPolicy && effUnitForPolicy > 0)
                    {
                        if (field == colDiscount || field == colDiscountPercent || field == colPrice)
                        {
                            decimal qty = SafeConvert.ToDecimal(row[colQty]);
                            decimal pr = SafeConvert.ToDecimal(row[colPrice]);
                            decimal disc = SafeConvert.ToDecimal(row[colDiscount]);
                            decimal costP = SafeConvert.ToDecimal(row["LandCostCost"]);
                            if (!SafeConvert.ToBoolean(row["IsGift"]) && costP > 0)
                            {
                                // The effective unit price is the net line amount per unit. For
                                // example, qty 4 at price 10 with discount 8 gives (40 − 8) / 4 =
                                // 8, which is below a cost of 9. With qty 0, it is price minus
                                // discount.
                                decimal effPrice = qty > 0 ? ((qty * pr) - disc) / qty : (pr - disc);
                                if (effPrice < costP)
                                {
                                    bool isAdmin = MelroliaCompanyFinancialPrivacyService.IsAdmin(null);
                                    bool hasPerm = _permissionRecord != null && _permissionRecord.CanSellBelowCost && !_permissionRecord.RequireSupervisorBelowCost;
                                    // An admin, or a user allowed to sell below cost without
                                    // supervisor approval, only sees a warning, and the edit
                                    // stands.
                                    if (isAdmin | hasPerm)
                                    {
                                        MelroliaDialogs.Warn(this, "خسارة بيع", string.Format("لا يمكن البيع بخسارة للمنتج «{0}» بسعر {1} < تكلفة {2}.", row[colItemName], effPrice, costP), null);
                                    }
                                    else
                                    {
                                        string prodName = Convert.ToString(row[colItemName] ?? string.Empty);
                                        string lblProd = string.IsNullOrWhiteSpace(prodName) ? "" : " للمنتج «" + prodName + "»";
                                        // Everyone else goes through CheckPermission. If it
                                        // refuses, the edited field gets its captured old value
                                        // back, or both discount fields are zeroed when nothing
                                        // was captured, and the handler stops after recomputing
                                        // totals.
                                        if (!CheckPermission(r => r.CanSellBelowCost && !r.RequireSupervisorBelowCost, r => r.RequireSupervisorBelowCost,
                                            string.Format("طلب بيع بخسارة بسعر أقل من التكلفة ({0}).", costP), lblProd, "توثيق طلب بيع بخسارة"))
                                        {
                                            bool init2 = _init; _init = true;
                                            try
                                            {
                                                if (_cellOldValueForAudit != null)
                                                {
                                                    row[field] = _cellOldValueForAudit;
                                                }
                                                else
                                                {
                                                    row[colDiscount] = 0m;
                                                    row[colDiscountPercent] = 0m;
                                                }
                                            }
                                            finally
                                            {
                                                _init = init2;
                                            }
                                            RecalculateGridRow(e.RowHandle);
                                            RecalculateInvoiceTotal();
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The audit is written only when the capture belongs to this row and field and
                    // the value actually changed.
                    if (_cellAuditRowHandle == e.RowHandle && _cellAuditField == field)
                    {
                        object newVal = row[field];
                        if (!ValuesEqual(field, _cellOldValueForAudit, newVal))
                            AuditLineChange(row, field, _cellOldValueForAudit, newVal);
                    }
                    // After the flag update and undo snapshot, only this row is recalculated here.
                    // The invoice totals follow below for every branch that reaches them.
                    MarkFlagForColumn(row, field);
                    SaveUndoState("تعديل السطر بعد تغيير عمود " + field);
                    RecalculateGridRow(e.RowHandle);
                }

                // حساب الإجماليات
                RecalculateInvoiceTotal();
                // Every edit that reaches this point marks the invoice dirty, and the details
                // panel is refreshed only when it is visible.
                MarkDirty();
                if (_detailsShown) RefreshDetailsForFocusedRow();
            }
            finally
            {
                // The captured state is always cleared, including after early returns, so a later
                // edit never compares against a stale value.
                _cellOldValueForAudit = null;
                _cellAuditRowHandle = -1;
                _cellAuditField = "";
            }
        }

        private void FormatColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            try
            {
                if (e == null || e.Column == null) return;
                // NetUnitPrice is computed from the row each time it is displayed. Zero or
                // negative results show as blank.
                if (e.Column.FieldName == "NetUnitPrice")
                {
                    if (e.ListSourceRowIndex < 0) return;
                    // The event gives a data-source index, so it is turned into a row handle
                    // before the DataRow is read.
                    DataRow priceRow = gridView?.GetDataRow(gridView.GetRowHandle(e.ListSourceRowIndex));
                    if (priceRow == null) return;
                    decimal unitPrice = ComputeLineUnitPrice(priceRow);
                    e.DisplayText = unitPrice <= 0m ? "" : MelroliaGridDecimalFormatHelper.FormatValue(unitPrice);
                    return;
                }
                // The unit column stores an id but shows the row's stored unit name. An empty name
                // leaves the grid's default text.
                if (e.Column.FieldName != "ItemUnitID") return;
                if (e.ListSourceRowIndex < 0) return;
                DataRow row = gridView?.GetDataRow(gridView.GetRowHandle(e.ListSourceRowIndex));
                if (row == null) return;
                string unitName = row.Table.Columns.Contains(colUnitName)
                    ? Convert.ToString(row[colUnitName]) ?? ""
                    : "";
                if (!string.IsNullOrWhiteSpace(unitName))
                    e.DisplayText = unitName;
            }
            catch (Exception)
            {
            }
        }

    }
}
