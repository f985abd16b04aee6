/*
 * Event handlers and small helpers for the invoice form: grid edits, keyboard shortcuts, header
 * field changes, item-picker callbacks, account and detail flyouts, and sizing of the hybrid WPF
 * hosts. Many handlers only forward to one shared routine, such as AdjustEntryBarLayout,
 * MarkDirtyUnlessLoading, QueueHostHeightUpdate or RecalculateHostHeights. The _init and
 * _loadingInvoice flags are shared state: while either is set, change handlers neither mark the
 * invoice dirty nor zero-fill cells, so bulk resets and loads stay silent. Picker and flyout
 * actions are often posted with BeginInvoke so they run after the current event finishes. The
 * nested FlyoutPanel is a borderless floating window that is shown without taking focus and faded
 * in or out by a timer.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        // ═════════════════════════════════════════════════════════
        // تهيئة
        // ═════════════════════════════════════════════════════════
        private void ApplyColumnWidthRules(string fieldName, int minWidth, int width = 0, int maxWidth = 0, bool fixedWidth = false)
        {
            // A field name with no matching column makes the method return without changing
            // anything, so it can be called for columns that may not exist.
            GridColumn column = gridView.Columns[fieldName];
            if (column == null)
            {
                return;
            }
            column.MinWidth = minWidth;
            // A maxWidth of 0 means no maximum, and the column's existing MaxWidth is left
            // unchanged.
            if (maxWidth > 0)
            {
                column.MaxWidth = maxWidth;
            }
            column.OptionsColumn.FixedWidth = fixedWidth;
            if (width > 0)
            {
                // The width is reset only when the current width falls outside the allowed range.
                // With min 60, max 200 and width 120, a column at 40 becomes 120, while a column
                // at 150 keeps 150. A width of 0 never resets anything.
                bool outOfRange = column.Width < minWidth || (maxWidth > 0 && column.Width > maxWidth);
                if (outOfRange)
                {
                    column.Width = width;
                }
            }
        }

        private bool MatchesSelectedPayType(DataRow row)
        {
            // The row's PayType goes through Convert.ToInt32, while the lookup's EditValue goes
            // through SafeConvert.ToInt.
            return Convert.ToInt32(row["PayType"]) == SafeConvert.ToInt(LkpPayType.EditValue);
        }

        private void OnCellValueChangedFillZero(object sender, CellValueChangedEventArgs e)
        {
            // Skipped while the form is initialising or loading an invoice, and for negative row
            // handles, which the grid uses for rows that are not data rows.
            if (_init || _loadingInvoice || e.RowHandle < 0)
            {
                return;
            }
            // Only the three numeric entry fields are zero-filled. Other columns may stay empty.
            if (Enumerable.Contains(new string[] { "Qty", "Price", "Disc" }, e.Column.FieldName))
            {
                DataRow row = gridView.GetDataRow(e.RowHandle);
                if (row != null)
                {
                    object value = row[e.Column.FieldName];
                    // Empty means null, DBNull, or a string holding only whitespace.
                    bool isEmpty = value == null || value == DBNull.Value || (value is string && string.IsNullOrWhiteSpace((string)value));
                    if (isEmpty)
                    {
                        // Raising _init while writing the 0 makes handlers that check the flag
                        // ignore this write. The finally block clears the flag even if the
                        // assignment throws.
                        _init = true;
                        try
                        {
                            row[e.Column.FieldName] = 0m;
                        }
                        finally
                        {
                            _init = false;
                        }
                        // The row is recalculated before the invoice total so that the total
                        // includes the corrected line.
                        RecalculateGridRow(e.RowHandle);
                        RecalculateInvoiceTotal();
                    }
                }
            }
        }

        private void OnEntryPanelResize(object sender, EventArgs e)
        {
            // Resizing, showing the form, and visibility changes of the exchange-rate and currency
            // controls all change the space available, so each of them re-runs the same layout.
            AdjustEntryBarLayout();
        }

        private void OnShownAdjustEntryBar(object sender, EventArgs e)
        {
            AdjustEntryBarLayout();
        }

        private void OnExchangeRateVisibleChanged(object sender, EventArgs e)
        {
            AdjustEntryBarLayout();
        }

        private void OnCurrencyVisibleChanged(object sender, EventArgs e)
        {
            AdjustEntryBarLayout();
        }

        private void OnCurrencyLabelVisibleChanged(object sender, EventArgs e)
        {
            AdjustEntryBarLayout();
        }

        private void FocusAndSelectItemInput()
        {
            // Selecting the text means the next keystroke replaces the previous item code instead
            // of appending to it.
            _ = txtItem.Focus();
            txtItem.SelectAll();
        }

        // ═════════════════════════════════════════════════════════
        // شريط الحالة والعنوان
        // ═════════════════════════════════════════════════════════
        private void RefreshFormTitle()
        {
            // Builds the title as type label + separator + invoice number. A blank number box
            // shows the new-invoice resource text instead.
            string typeLabel = GetTypeLabel(GetCurrentTypeId());
            string invoiceNo = string.IsNullOrWhiteSpace(txtInvoiceNo.Text) ? RalveDor.Properties.Resources.FrmInvoice_NewInvoice : txtInvoiceNo.Text;
            Text = typeLabel + RalveDor.Properties.Resources.Prev_TitleSep + invoiceNo;
            // The unsaved marker follows _state.IsDirty, so the title must be refreshed after the
            // dirty state changes.
            MelroliaUnsavedMark.Set(this, _state.IsDirty);
        }

        private static void EnsureDecimalColumn(string columnName, ref DetailsDataBag bag)
        {
            // Adds the decimal column only when it is missing, so repeated calls on the same bag
            // are harmless.
            if (!bag.dtDet.Columns.Contains(columnName))
            {
                _ = bag.dtDet.Columns.Add(columnName, typeof(decimal));
            }
        }

        private void OnResizePositionAttachmentButton(object sender, EventArgs e)
        {
            PositionAttachmentButton();
        }

        private void OnAttachmentCountRefreshRequested(object sender, EventArgs e)
        {
            RefreshAttachmentCount();
        }

        private void SetUpNewInvoiceScreen()
        {
            // _init stays raised for the whole reset, so the many value changes below do not mark
            // the new invoice dirty or trigger zero-fill.
            _init = true;
            try
            {
                // The invoice type is set first because ResolveOfferSaleMode, a line below, reads
                // it.
                xInvoice.InvoiceType = SafeConvert.ToInt(LkpType.EditValue);
                _cashBoxId = global::App.AppSettings2.Default.AccCashBoxID;
                _orderContext = new InvoiceOrderContextData
                {
                    SaleMode = ResolveOfferSaleMode(xInvoice.InvoiceType)
                };
                ResetHeaderTotals();
                ApplyDefaultHeaderValues();
                ClearPartyFields();
                LoadNewInvoiceState();
                chkPrint.Checked = global::App.AppSettings2.Default.InvPrintChecked;
                ApplyShareWhatsAppState();
                RestoreQuickCashState();
                WireReturnControls();
                WireEvents();
                UpdateMeasureCalculatorButton();
                ApplyDefaultLookupSelections();
                RefreshCurrencyDefaults();
                RecalculateInvoiceTotal();
                // A detail panel left open from the previous invoice is closed.
                if (_detailsShown)
                {
                    HideDetailsPanel();
                }
                _ = txtItem.Focus();
                txtItem.SelectAll();
            }
            finally
            {
                // ResetAccountSection runs after _init has been cleared, outside the guarded
                // block.
                _init = false;
            }
            ResetAccountSection(true);
        }

        private void SaveInvoiceSettings(global::App.AppSettings2 settings)
        {
            settings.InvPrintChecked = chkPrint.Checked;
            // If the quick-cash checkbox does not exist, its stored setting is left untouched.
            // SaveQuickCashSetting instead writes false in that case.
            if (chkQuickCash != null)
            {
                settings.InvQuickCashChecked = chkQuickCash.Checked;
            }
        }

        private bool HasCostCenterRows()
        {
            var table = xCostCenter?.Dt_Get_Lkp;
            // A null lookup or table gives false, and so does a table with only one row. Two or
            // more rows count as having cost centres.
            return table != null && table.Rows.Count > 1;
        }

        private void StopLiveItemTimer(object sender, FormClosedEventArgs e)
        {
            // Bound to FormClosed. The timer is stopped before it is disposed so that no further
            // ticks fire.
            _liveItemTimer.Stop();
            _liveItemTimer.Dispose();
        }

        private int CountPickerItemsA(string key, int storeId)
        {
            // The A, B, C and D variants of this counter, the page loader, the show-all-units
            // flag, the cost check and the token search are identical pass-throughs to the same
            // shared methods.
            return CountPickerItems(key, storeId);
        }

        /// <summary>اختصار للتوافق مع استدعاءات موجودة</summary>
        private DataTable LoadLookupTableWide(string filter, int storeId, int pageIndex, int pageSize)
        {
            return LoadPickerPage(filter, storeId, pageIndex, pageSize);
        }

        private bool IsShowAllUnitsEnabled()
        {
            return PickerShowAllUnits;
        }

        private bool CanViewCostAmounts()
        {
            // A missing permission object counts as no right to view costs.
            return CurrentPermission?.CanViewCost ?? false;
        }

        private DataTable LoadLookupTableNarrow(string filter, int storeId, int limit)
        {
            return SearchItemsByTokens(filter, storeId, limit);
        }

        private void OnItemPickerDeactivate(object sender, EventArgs e)
        {
            // The close is posted instead of run inline, so the picker is not closed while its own
            // Deactivate event is still being handled.
            _ = BeginInvoke(new Action(CloseItemPicker));
        }

        private void OnItemsPicked(List<FrmItemPicker.PickedItem> picked)
        {
            // The holder captures this form and the picked list. AddPickedAndFocus then runs later
            // on the UI thread through BeginInvoke.
            PickedItemsHolder holder = new PickedItemsHolder();
            holder.Form = this;
            holder.picked = picked;
            _ = BeginInvoke(new Action(holder.AddPickedAndFocus));
        }

        private void OnItemPickerClosed(object sender, FormClosedEventArgs e)
        {
            // The field is cleared only if the closing form is the picker currently tracked. An
            // older picker that closes late cannot null out a newer one.
            if (_itemPickerPopup == sender)
            {
                _itemPickerPopup = null;
            }
        }

        private void HidePickerWhenUnfocused()
        {
            FrmItemPicker picker = GetLiveItemPicker();
            if (picker == null || IsDisposed)
            {
                return;
            }
            // Yields false when the WPF header surface or its barcode box is absent.
            bool barcodeFocused = _headerWpfSurface?.TxtItemBarcode?.IsFocused == true;
            // The picker stays open while it is the active form, while the item box or its
            // children have focus, or while the WPF barcode box has focus. Otherwise it is closed.
            bool keepOpen = (Form.ActiveForm == picker || txtItem.ContainsFocus) | barcodeFocused;
            if (!keepOpen)
            {
                CloseItemPicker();
            }
        }

        private void OnTypeChangedApplyTierTheme(object sender, EventArgs e)
        {
            ApplyTierTheme();
        }

        private int CountPickerItemsB(string key, int storeId)
        {
            return CountPickerItems(key, storeId);
        }

        /// <summary>اختصار للتوافق</summary>
        private DataTable LoadLookupTableWideB(string filter, int storeId, int pageIndex, int pageSize)
        {
            return LoadPickerPage(filter, storeId, pageIndex, pageSize);
        }

        private bool IsShowAllUnitsEnabledB()
        {
            return PickerShowAllUnits;
        }

        private bool CanViewCostAmountsB()
        {
            return CurrentPermission?.CanViewCost ?? false;
        }

        private DataTable LoadLookupTableNarrowB(string filter, int storeId, int limit)
        {
            return SearchItemsByTokens(filter, storeId, limit);
        }

        private void MarkDirtyUnlessLoading()
        {
            // Shared guard for every header field-change handler below, so no edit counts as
            // unsaved while a load or reset is in progress.
            if (_init || _loadingInvoice)
            {
                return;
            }
            MarkDirty();
        }

        private void OnDateEditValueChanged(object sender, EventArgs e)
        {
            // Date, account name, address, phone, note and cost-centre handlers, both the text and
            // the edit-value versions, all route through the same guard.
            MarkDirtyUnlessLoading();
        }

        private void OnAccNameTextChanged(object sender, EventArgs e)
        {
            MarkDirtyUnlessLoading();
        }

        private void OnAddressTextChanged(object sender, EventArgs e)
        {
            MarkDirtyUnlessLoading();
        }

        private void OnPhoneTextChanged(object sender, EventArgs e)
        {
            MarkDirtyUnlessLoading();
        }

        private void OnNoteTextChanged(object sender, EventArgs e)
        {
            MarkDirtyUnlessLoading();
        }

        private void OnAccNameEditValueChanged(object sender, EventArgs e)
        {
            MarkDirtyUnlessLoading();
        }

        private void OnAddressEditValueChanged(object sender, EventArgs e)
        {
            MarkDirtyUnlessLoading();
        }

        private void OnPhoneEditValueChanged(object sender, EventArgs e)
        {
            MarkDirtyUnlessLoading();
        }

        private void OnCostCenterEditValueChanged(object sender, EventArgs e)
        {
            MarkDirtyUnlessLoading();
        }

        private void OnNewInvoiceClick(object sender, EventArgs e)
        {
            // If the user declines to discard changes, nothing happens. Otherwise drafts are
            // deleted, lookups are reloaded, and only then is the form reset, so the new invoice
            // starts from fresh lookup data.
            if (!ConfirmDiscardChanges())
            {
                return;
            }
            DeleteAllDrafts();
            LoadLookupsSafely();
            ResetInvoiceForNew();
        }

        private void OnDeleteInvoiceClick(object sender, EventArgs e)
        {
            DeleteInvoiceAsync();
        }

        private void OnItemKeyDown(object sender, KeyEventArgs e)
        {
            // An open live picker gets the first chance at the key, for example to move its
            // selection. If it handles the key, the item box does nothing more.
            if (HandleLivePickerKey(e))
            {
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                ProcessItemInput();
                return;
            }
            // F2 closes the picker and moves focus to the WPF item input.
            if (e.KeyCode == Keys.F2)
            {
                e.Handled = true;
                CloseItemPicker();
                FocusWpfItemInput(true);
                return;
            }
            // Tab is intercepted only when the box has text. Text that looks like a barcode goes
            // through the barcode path, and anything else is added as an item code. Tab on an
            // empty box is left alone, so focus moves normally.
            if (e.KeyCode == Keys.Tab && !string.IsNullOrWhiteSpace(txtItem.Text))
            {
                e.Handled = true;
                if (IsBarcodeCandidate(txtItem.Text.Trim()))
                {
                    ProcessBarcodeInput();
                    return;
                }
                AddItemByCode(txtItem.Text.Trim());
            }
        }

        private void OnGridShortcutKeyDown(object sender, KeyEventArgs e)
        {
            // With the back-to-item setting on, Enter in the Qty column commits the edit and
            // returns to the item box. CloseEditor and UpdateCurrentRow come first so that the
            // typed quantity is in the row before recalculation.
            if (e.KeyCode == Keys.Return && global::App.AppSettings2.Default.InvBackToItemAfterQty)
            {
                if (gridView.FocusedColumn?.FieldName == "Qty")
                {
                    e.Handled = true;
                    gridView.CloseEditor();
                    gridView.UpdateCurrentRow();
                    // A negative focused handle is not a data row, so recalculation is skipped and
                    // only focus returns.
                    if (gridView.FocusedRowHandle >= 0)
                    {
                        RecalculateGridRow(gridView.FocusedRowHandle);
                        RecalculateInvoiceTotal();
                    }
                    _ = txtItem.Focus();
                    txtItem.SelectAll();
                    return;
                }
            }
            // Numpad plus and Shift plus the equals/plus key add 1 to the focused row. Numpad
            // minus and the main minus key subtract 1. The minus key needs no modifier.
            if (e.KeyCode == Keys.Add)
            {
                e.Handled = true;
                ApplyAmountToFocusedRow(1m);
                return;
            }
            if (e.KeyCode == Keys.Subtract)
            {
                e.Handled = true;
                ApplyAmountToFocusedRow(-1m);
                return;
            }
            if (e.KeyCode == Keys.Oemplus && e.Shift)
            {
                e.Handled = true;
                ApplyAmountToFocusedRow(1m);
                return;
            }
            if (e.KeyCode == Keys.OemMinus)
            {
                e.Handled = true;
                ApplyAmountToFocusedRow(-1m);
                return;
            }
            // Delete removes all selected rows, not just the focused one.
            if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                DeleteSelectedRows();
            }
        }

        private void OnRowCountChangedMarkDirty(object sender, EventArgs e)
        {
            // Adding or removing grid rows marks the invoice dirty, except during initialisation
            // or loading.
            if (!_init && !_loadingInvoice)
            {
                MarkDirty();
            }
        }

        private void OnFocusedRowChangedRefresh(object sender, FocusedRowChangedEventArgs e)
        {
            // The details content is refreshed on focus change only while the panel is shown.
            if (_detailsShown)
            {
                RefreshDetailsForFocusedRow();
            }
        }

        private void OnRowCellDoubleClick(object sender, RowCellClickEventArgs e)
        {
            // Only a double click on the item code or item name column opens the details. The row
            // handle, column and click point are stored so ShowDetailsFlyout can place the popup
            // at that cell.
            if (e.Clicks == 2)
            {
                if (e.Column?.FieldName == Localization2.UiStrings.ItemCodeField() || e.Column?.FieldName == Localization2.UiStrings.ItemNameField())
                {
                    _detailsLastRowHandle = e.RowHandle;
                    _detailsLastColumn = e.Column;
                    _detailsLastHitPoint = e.Location;
                    ToggleDetailsPanel();
                    e.Handled = true;
                }
            }
        }

        private int CountPickerItemsC(string key, int storeId)
        {
            return CountPickerItems(key, storeId);
        }

        /// <summary>اختصار للتوافق</summary>
        private DataTable LoadLookupTableWideC(string filter, int storeId, int pageIndex, int pageSize)
        {
            return LoadPickerPage(filter, storeId, pageIndex, pageSize);
        }

        private bool IsShowAllUnitsEnabledC()
        {
            return PickerShowAllUnits;
        }

        private bool CanViewCostAmountsC()
        {
            return CurrentPermission?.CanViewCost ?? false;
        }

        /// <summary>اختصار للتوافق مع استدعاءات موجودة</summary>
        private DataTable LoadLookupTableNarrowC(string filter, int storeId, int limit)
        {
            return SearchItemsByTokens(filter, storeId, limit);
        }

        private Dictionary<int, string> BuildStoreNameMap()
        {
            // Returns an empty map when the store lookup has no DataTable source. Store ids of 0
            // or below are skipped, and a repeated id keeps the name from the last row.
            Dictionary<int, string> map = new Dictionary<int, string>();
            if (LkpStore?.Properties?.DataSource is not DataTable table)
            {
                return map;
            }
            foreach (DataRow row in table.Rows)
            {
                int storeId = SafeConvert.ToInt(row["StoreId"]);
                if (storeId > 0)
                {
                    map[storeId] = row["StoreName"]?.ToString() ?? RalveDor.Properties.Resources.Prev_NoStoreName;
                }
            }
            return map;
        }

        private void OnFlyDetailsBodyLayout(object sender, EventArgs e)
        {
            // Re-centres the details layout inside the flyout whenever its body lays out.
            CenterLayoutTable(flyDetailsBody, flyDetailsStack, flyDetails);
        }

        private void ShowDetailsFlyout()
        {
            try
            {
                // إغلاق البطاقة الأخرى أولاً
                if (_accountFlyoutShown)
                {
                    // Only one flyout is open at a time: the account card closes before the
                    // details card opens.
                    CloseAccountFlyout();
                }

                BuildDetailsPanel();
                // The flag is set before the refresh, so later focused-row changes keep refreshing
                // this panel.
                _detailsShown = true;
                RefreshDetailsForFocusedRow();
                // Placement uses the handle, column and point stored by the double-click handler.
                PositionPopupAtCell(flyDetails, gridView, _detailsLastRowHandle, _detailsLastColumn, _detailsLastHitPoint);
                flyDetails.ShowSmooth(this); // عرض بدون تركيز لمنع تعارض النوافذ
            }
            catch (Exception)
            { /* إخفاء خطأ العرض الثانوي */ }
        }

        private void HideDetailsFlyout()
        {
            // The shown flag is cleared even when the flyout is null or already disposed.
            try { _detailsShown = false; if (flyDetails != null && !flyDetails.IsDisposed) flyDetails.HideSmooth(); }
            catch (Exception) { }
        }

        private static string ResolveColumnAlias(string columnName, string prefix, ref HashSet<string> holder)
        {
            // Names not in the set get the prefix. With prefix "S" and column "Qty", a set without
            // "Qty" yields "S_Qty", and a set containing it yields "Qty".
            if (!holder.Contains(columnName))
            {
                return prefix + "_" + columnName;
            }
            return columnName;
        }

        private static void AppendNonEmptyPart(string label, string columnName, ref DetailsBuildState state)
        {
            // Appends "label: value" only when the row, its table and the column all exist and the
            // value is not blank. The value is trimmed, so " Red " under "Color" becomes "Color:
            // Red".
            if (state.row != null && state.row.Table != null && state.row.Table.Columns.Contains(columnName))
            {
                string value = Convert.ToString(state.row[columnName]);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    state.parts.Add(label + ": " + value.Trim());
                }
            }
        }

        private void SelectAccountById(int accountId)
        {
            // The flyout closes before the account id changes. The statement handler is then
            // called directly, with this form as sender, to show that account's statement.
            CloseAccountFlyout();
            _currentAccountId = accountId;
            OnStatementClick(this, EventArgs.Empty);
        }

        private void OnAccountFlyoutClosing(object sender, EventArgs e)
        {
            CloseAccountFlyout();
        }

        private void HideAccountFlyouts()
        {
            try
            {
                // The flag is cleared first. Each of the two account flyouts is hidden only if it
                // still exists and is not disposed.
                _accountFlyoutShown = false;
                if (_proAccountFlyout != null && !_proAccountFlyout.IsDisposed)
                {
                    _proAccountFlyout.Hide();
                }
                if (flyAccount != null && !flyAccount.IsDisposed)
                {
                    flyAccount.Hide();
                }
            }
            catch (Exception)
            { /* إخفاء خطأ العرض الثانوي */ }
        }

        private void ShowAccountDetails()
        {
            // Exits when either the balance label or the last-transaction label is absent.
            // Otherwise it sets every label from the message texts and resets the balance and
            // status colours to dark grey.
            if (lblAccBalance == null || lblAccLastTrans == null)
            {
                return;
            }
            lblAccName.Text = Messages.MessageTexts.AccountNameText();
            lblAccPhone.Text = Messages.MessageTexts.AccountPhoneText();
            lblAccAddress.Text = Messages.MessageTexts.AccountAddressText();
            lblAccBalance.Text = Messages.MessageTexts.AccountBalanceText();
            lblAccLastTrans.Text = Messages.MessageTexts.AccountLastTransText();
            lblAccStatus.Text = Messages.MessageTexts.AccountStatusText();
            lblAccBalance.Appearance.ForeColor = Color.FromArgb(64, 64, 64);
            lblAccStatus.Appearance.ForeColor = Color.FromArgb(64, 64, 64);
        }

        /// <summary>حالة لا يوجد حساب بعد (نقدي): تصفير الحقول وإخفاء أزرار السند.</summary>
        private void ShowEmptyAccountDetails()
        {
            lblAccName.Text = RalveDor.Properties.Resources.FrmAccountInfo_NameLabel;
            lblAccPhone.Text = "—";
            lblAccAddress.Text = "—";
            lblAccBalance.Text = RalveDor.Properties.Resources.FrmAccountInfo_NameLabel;
            lblAccLastTrans.Text = RalveDor.Properties.Resources.FrmAccountInfo_NameLabel;
            lblAccStatus.Text = RalveDor.Properties.Resources.FrmAccountInfo_NameLabel;
            // Uses the same dark grey as ShowAccountDetails for the balance and status labels.
            lblAccBalance.Appearance.ForeColor = Color.FromArgb(64, 64, 64);
            lblAccStatus.Appearance.ForeColor = Color.FromArgb(64, 64, 64);
            btnQuickPayment.Visible = false;
            btnQuickReceipt.Visible = false;
        }

        private int CountPickerItemsD(string key, int storeId)
        {
            return CountPickerItems(key, storeId);
        }

        /// <summary>اختصار للتوافق</summary>
        private DataTable LoadLookupTableWideD(string filter, int storeId, int pageIndex, int pageSize)
        {
            return LoadPickerPage(filter, storeId, pageIndex, pageSize);
        }

        private bool IsShowAllUnitsEnabledD()
        {
            return PickerShowAllUnits;
        }

        private bool CanViewCostAmountsD()
        {
            return CurrentPermission?.CanViewCost ?? false;
        }

        /// <summary>اختصار للتوافق</summary>
        private DataTable LoadLookupTableNarrowD(string filter, int storeId, int limit)
        {
            return SearchItemsByTokens(filter, storeId, limit);
        }

        private void RefreshAccountOnSelection()
        {
            // Stops for a disposed form or a missing lookup.
            if (IsDisposed || accountLookup == null) return;
            // ignore empty flash
            if (accountLookup.EditValue == null || accountLookup.EditValue == DBNull.Value) return;
            // The price tier is refreshed only for a real selection, not for an empty value.
            RefreshPriceTierForAccount();
        }

        private void ApplyReadOnlyStateAfterLoad()
        {
            ApplyReadOnlyState();
        }

        private void SaveQuickCashSetting(global::App.AppSettings2 settings)
        {
            // Writes false when the checkbox does not exist, unlike SaveInvoiceSettings, which
            // skips the write.
            settings.InvQuickCashChecked = (chkQuickCash != null && chkQuickCash.Checked);
        }

        private void OnMeasureCalculatorClick(object sender, EventArgs e)
        {
            OpenMeasureCalculator();
        }

        private bool HasPositiveBalanceOrQty(DataRow row)
        {
            // Deleted and detached rows always return false. Otherwise the result is true if the
            // quantity is above 0 or the class-2 column is above 0. A missing class-2 column
            // counts as 0, so a row with quantity 0 and no such column gives false.
            return !(row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) && (GetDecimalValue(row, ColunmnInvQty) > 0m || SafeConvert.ToInt(row.Table.Columns.Contains(ColunmnInvItemClass2) ? row[ColunmnInvItemClass2] : ((object)0)) > 0);
        }

        /// <summary>
        /// Pairs the document currency with the base currency: id, code, name and symbol for each,
        /// plus the exchange rate.
        /// </summary>
        private sealed class CurrencyInfo
        {
            public int DocumentCurrencyId { get; set; }
            public int BaseCurrencyId { get; set; }
            public decimal ExchangeRate { get; set; }
            public string DocumentCurrencyCode { get; set; }
            public string BaseCurrencyCode { get; set; }
            public string DocumentCurrencyName { get; set; }

            public string BaseCurrencyName { get; set; }

            public string DocumentCurrencySymbol { get; set; }

            public string BaseCurrencySymbol { get; set; }
        }


        private void OnHeaderSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Size changes of the WPF header and bottom surfaces both trigger a recalculation of
            // the host heights.
            RecalculateHostHeights();
        }

        private void OnBottomSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            RecalculateHostHeights();
        }

        private void OnHybridHostHeightRefresh(object sender, EventArgs e)
        {
            UpdateHybridWpfHostHeights(0d);
        }

        private void OnDpiChangedAfterParentRefresh(object sender, EventArgs e)
        {
            // DPI changes, load and handle creation only queue a host-height update rather than
            // running it at once.
            QueueHostHeightUpdate();
        }

        private void OnDpiChangedRefresh(object sender, System.Windows.Forms.DpiChangedEventArgs e)
        {
            QueueHostHeightUpdate();
        }

        private void OnLoadRefresh(object sender, EventArgs e)
        {
            QueueHostHeightUpdate();
        }

        private void OnHandleCreatedRefresh(object sender, EventArgs e)
        {
            // Queued only while the form is alive and has a window handle.
            if (!this.IsDisposed && !this.Disposing && this.IsHandleCreated)
            {
                QueueHostHeightUpdate();
            }
        }

        private void OnFormShownSync(object sender, EventArgs e)
        {
            // The first-show sync is guarded by _initialWpfSyncDone. Default lookup values are
            // applied only for a new invoice: not in edit mode, not loading, and with no saved id.
            if (!_initialWpfSyncDone)
            {
                if (!_isEditMode && !_loadingInvoice && _currentInvoiceId <= 0)
                {
                    ApplyDefaultLookupValues();
                }
                SyncAllToHybridWpf();
            }
            // The height update and raising the details panel happen on every Shown event, not
            // just the first.
            QueueHostHeightUpdate();
            detailsPanel.BringToFront();
        }

        private void UpdateHybridHostHeights()
        {
            // A disposed or disposing form is ignored.
            if (IsDisposed || Disposing) return;
            UpdateHybridWpfHostHeights(0d);
        }

        private void FocusGridEditor()
        {
            // Focus moves to the grid control, then the view, and only then is the cell editor
            // opened, so typing goes straight into the cell.
            if (IsDisposed || gridControl == null || gridView == null)
            {
                return;
            }

            // Focus grid first
            gridControl.Focus();

            // Focus grid view
            gridView.Focus();

            // Show cell editor for quick entry
            gridView.ShowEditor();
        }

        private void ShowEditorForEmptyRow()
        {
            if (IsDisposed || gridView == null || gridView.FocusedRowHandle < 0)
            {
                return;
            }

            var row = gridView.GetDataRow(gridView.FocusedRowHandle);
            // The editor opens only for a row whose Id is 0 or less, and only if no editor is
            // already active.
            if (row != null && SafeConvert.ToInt(row["Id"]) <= 0)
            {
                // Show cell editor immediately
                if (gridView.ActiveEditor == null)
                {
                    gridView.ShowEditor();
                }
            }
        }

        private void OnInsertRowRequested(object sender, EventArgs e)
        {
            InsertEditableInlineInvoiceRow();

        }

        private void OnQuickAddItemRequested(object sender, EventArgs e)
        {
            QuickAddItemFromInput();
        }

        /// <summary>
        /// نافذة عائمة بحدّ رفيع — تختفي عند النقر خارجها.
        /// </summary>
        private sealed partial class FlyoutPanel : XtraForm, IMessageFilter
        {
            /// <summary>
            /// Win32 values: CS_DROPSHADOW gives the window a shadow, and WS_EX_NOACTIVATE keeps
            /// clicks from activating it. The message ids are the mouse-button-down, non-client
            /// left-button-down and key-down messages.
            /// </summary>
            private const int CS_DROPSHADOW = 0x00020000;
            private const int WS_EX_NOACTIVATE = 0x08000000;
            private const int WM_LBUTTONDOWN = 0x0201;
            private const int WM_RBUTTONDOWN = 0x0204;
            private const int WM_MBUTTONDOWN = 0x0207;
            private const int WM_NCLBUTTONDOWN = 0xA1;
            private const int WM_KEYDOWN = 0x0100;

            /// <summary>
            /// Ticks every 12 ms and drives OnFadeTick, which steps the opacity during a fade.
            /// </summary>
            private readonly Timer _fadeTimer;
            private bool _filterAdded;
            /// <summary>
            /// The two flags give the current fade direction. ShowSmooth and HideSmooth each set
            /// one and clear the other.
            /// </summary>
            private bool _isClosingSmooth;
            private bool _isShowingSmooth;

            /// <summary>
            /// Radius of the rounded outline drawn in OnPaint. Defaults to 14.
            /// </summary>
            public int CornerRadius { get; set; } = 14;

            public FlyoutPanel()
            {
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = false;
                // ✅ ابدأ مخفي لمنع الوميض
                Opacity = 0.0;
                KeyPreview = true;
                BackColor = Color.White;
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
                Padding = new Padding(1);

                // Double-buffered user painting with a repaint on resize, so the rounded border is
                // redrawn cleanly.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

                _fadeTimer = new Timer { Interval = 12 };
                _fadeTimer.Tick += OnFadeTick;

                // The panel subscribes to its own FormClosed event.
                FormClosed += OnOwnerFormClosed;
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    // Adds the drop shadow and the no-activate style on top of the base form's
                    // window parameters.
                    CreateParams cp = base.CreateParams;
                    cp.ClassStyle |= CS_DROPSHADOW;
                    cp.ExStyle |= WS_EX_NOACTIVATE;
                    return cp;
                }
            }

            protected override bool ShowWithoutActivation
            {
                // Show does not take focus away from the invoice form, so typing in the grid or
                // item box continues.
                get { return true; }
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // The rounded region is rebuilt on every resize so the window's shape follows its
                // new size.
                ApplyRoundedRegion();
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle rect = ClientRectangle;
                // Shrinking by one pixel keeps the right and bottom border strokes inside the
                // client area. A 300×200 client is outlined within 299×199.
                rect.Width -= 1;
                rect.Height -= 1;
                using (GraphicsPath path = CreateRoundedPath(rect, CornerRadius))
                using (SolidBrush brush = new SolidBrush(Color.White))
                using (Pen pen = new Pen(Color.FromArgb(207, 214, 226)))
                {
                    e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(pen, path);
                }
            }

            /// <summary>عرض النافذة بتلاشٍ تدريجي دون تنشيطها، مع فلتر رسائل للإغلاق.</summary>
            public void ShowSmooth(IWin32Window owner)
            {
                // Does nothing on a disposed panel. Otherwise the flags are reset, which cancels a
                // hide in progress, and opacity restarts at 0. Show is called only when the panel
                // is not already visible, so a repeat call just replays the fade-in.
                if (IsDisposed)
                {
                    return;
                }
                _isClosingSmooth = false;
                _isShowingSmooth = true;
                base.Opacity = 0.0;
                if (!Visible)
                {
                    Show(owner);
                }
                AddMessageFilter();
                BringToFront();
                _fadeTimer.Start();
            }
            /// <summary>إخفاء النافذة بتلاشٍ تدريجي.</summary>
            public void HideSmooth()
            {
                // Returns when the panel is disposed, hidden, or already fading out, so repeated
                // calls do not restart the fade. Clearing the showing flag turns a running fade-in
                // into a fade-out.
                if (IsDisposed || !Visible)
                {
                    return;
                }
                if (_isClosingSmooth)
                {
                    return;
                }
                _isShowingSmooth = false;
                _isClosingSmooth = true;
                _fadeTimer.Start();
            }
        }
    }
}
