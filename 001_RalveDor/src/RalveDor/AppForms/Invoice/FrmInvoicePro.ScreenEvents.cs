/*
 * Builds invoice lines from picked or typed items, chooses their prices, and wires the invoice
 * form's controls, grid and lookups. Item text goes through ProcessItemInput to the picker, the
 * barcode search or the code lookup, and new lines reach the Lines table through AddLine, which
 * fills derived price and total columns before refreshing the grid, the invoice total and the
 * dirty state. AttachEventHandlers calls the Wire and Bind methods once, guarded by _eventsHooked.
 * Most change handlers do nothing while _init or _loadingInvoice is set. The lookup builders
 * return cached tables, or empty tables with the expected columns when no cached table has
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.GlobalClasses;
using RalveDor.Models;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : XtraForm, IDaqiqGridLayoutOwner
    {
        /// <summary>
        /// Adds one line to Lines: it checks and defaults the inputs, lets ResolveMeasureItem
        /// adjust them, fills every column of a new row, computes totals, then adds the row and
        /// refreshes the grid, the invoice total and the dirty state.
        /// </summary>
        private void AddLine(int invoiceMaterialId, string notes, string oldNotes, string simInvoiceNotes, decimal quantity, decimal unitPrice, decimal lastPrice, decimal salePrice, decimal discount, decimal unitsPerParentUnit, decimal sortIndex)
        {
            // A blank oldNotes value, which fills the item code column, stops the add before any
            // row is built or any refresh runs.
            if (string.IsNullOrWhiteSpace(oldNotes)) return;

            // A zero or negative quantity becomes 1 (for example -3 gives 1) before
            // ResolveMeasureItem or any total sees it.
            if (quantity <= 0m) quantity = 1m;

            // ResolveMeasureItem gets most arguments by ref and may replace them. When it sets
            // handled, it has dealt with the line itself and this method stops. Its returned info
            // is applied only after the row is in the table.
            var measureInfo = ResolveMeasureItem(ref invoiceMaterialId, ref notes, ref simInvoiceNotes, ref quantity, ref unitPrice, ref lastPrice, ref salePrice, ref discount, ref unitsPerParentUnit, ref sortIndex, out bool handled);
            if (handled) return;

            // A positive lastPrice from the caller is kept. Otherwise the GetItemUnitCost value is
            // used, but only if it is positive; if not, the original value stays.
            if (lastPrice <= 0m)
            {
                var historyLastPrice = GetItemUnitCost(invoiceMaterialId);
                if (historyLastPrice > 0m) lastPrice = historyLastPrice;
            }

            var dr = Lines.NewRow();
            // A new line starts with 0 in the adF and mG columns and the store from
            // ResolveDefaultStoreId.
            dr[Localization2.UiStrings.adF()] = 0;
            dr[Localization2.UiStrings.mG()] = 0;
            dr[Localization2.UiStrings.hW()] = ResolveDefaultStoreId();
            dr[Localization2.UiStrings.UnitIdField()] = invoiceMaterialId;
            // The bot column is written only when the table has it. A positive ItemID from the
            // pending picked context wins; otherwise the id is looked up from the unit id. A null
            // context makes the comparison false and leads to the lookup.
            if (dr.Table.Columns.Contains(Localization2.UiStrings.bot())) dr[Localization2.UiStrings.bot()] = _pendingPickedItemContext?.ItemID > 0 ? _pendingPickedItemContext.ItemID : LoadItemIdByItemUnitId(invoiceMaterialId);
            // Null text arguments fall back to EmptyValueText so the text columns never get a null
            // here.
            dr[Localization2.UiStrings.MZ()] = notes ?? Localization2.UiStrings.EmptyValueText();
            dr[Localization2.UiStrings.ItemCodeField()] = oldNotes ?? Localization2.UiStrings.EmptyValueText();
            dr[Localization2.UiStrings.ItemNameField()] = simInvoiceNotes ?? Localization2.UiStrings.EmptyValueText();
            dr[Localization2.UiStrings.QuantityField()] = quantity;
            dr[Localization2.UiStrings.IF()] = lastPrice;
            dr[Localization2.UiStrings.aXz()] = salePrice;
            dr[Localization2.UiStrings.axA()] = discount;
            dr[Localization2.UiStrings.axa()] = unitsPerParentUnit;
            dr[Localization2.UiStrings.axB()] = sortIndex;
            // GetLineSalePrice gets the row only after quantity, prices, discount, units and sort
            // index are set, so moving this line above them would hand it a partly filled row.
            dr[Localization2.UiStrings.PriceField()] = GetLineSalePrice(dr);
            // The discount argument is written to the axA column; DiscountField starts at 0 and ly
            // starts false.
            dr[Localization2.UiStrings.DiscountField()] = 0m;
            dr[Localization2.UiStrings.ly()] = false;
            dr[Localization2.UiStrings.kwW()] = lastPrice;

            // The line total is quantity times the price GetLineSalePrice stored, read back
            // through ToDecimalOrZero. For example, 3 × 2.50 gives 7.50. The ma column holds
            // lastPrice × quantity, so a last price of 2.00 gives 6.00.
            decimal totalAfterDiscount = quantity * ToDecimalOrZero(dr[Localization2.UiStrings.PriceField()]);
            dr[Localization2.UiStrings.TotalField()] = totalAfterDiscount;
            dr[Localization2.UiStrings.ma()] = lastPrice * quantity;
            // These calls run after the totals and before the row joins the table, so any values
            // they set replace the ones above without a second add.
            ApplyPendingPickedItemValues(dr, true);
            ApplyLineBehavior(dr, true);

            var lines = Lines;
            // The row is added before FillMeasureRow so the measure data goes onto a row that is
            // already part of Lines.
            lines.Rows.Add(dr);
            if (measureInfo != null) FillMeasureRow(dr, measureInfo);

            // The grid refresh and total recalculation run after the add, so the invoice total
            // includes the new line.
            RefreshBatchVisibility();
            gridView.RefreshData();
            RecalculateInvoiceTotal();
            MarkDirty();

            // _lastRowHandle points at the last grid row, or is -1 when the grid is null or empty.
            // With 5 rows it becomes 4.
            _lastRowHandle = gridView?.RowCount > 0 ? gridView.RowCount - 1 : -1;
        }

        /// <summary>
        /// Turns a cell value into a decimal. Null, DBNull and any value Convert.ToDecimal rejects,
        /// such as "abc", all give 0. Strings are parsed with the current culture.
        /// </summary>
        private static decimal ToDecimalOrZero(object obj)
        {
            try
            {
                return obj == null || obj == DBNull.Value ? 0 : Convert.ToDecimal(obj);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        #region [ PriceFor ]

        /// <summary>
        /// Purchase, purchase return and opening goods lines take the picked item's Cost. Every
        /// other type takes SalePrice1 to SalePrice4 by tier. A GetPriceTier value outside 1–4 is
        /// replaced by GetEffectiveTier, and if that is also outside the range the switch uses
        /// SalePrice1. For example, tier 0 with an effective tier of 3 gives SalePrice3.
        /// </summary>
        private decimal ResolveItemPrice(FrmItemPicker.PickedItem pickedItem)
        {
            try
            {
                switch (GetCurrentTypeId())
                {
                    case InvoiceTypePolicy.Purchase:
                    case InvoiceTypePolicy.PurchaseReturn:
                    case InvoiceTypePolicy.OpeningGoods:
                        return Convert.ToDecimal(pickedItem.Cost);
                    default:
                        {
                            var invoicePriceType = GetPriceTier();
                            if (invoicePriceType < 1 || invoicePriceType > 4)
                            {
                                invoicePriceType = GetEffectiveTier();
                            }

                            return invoicePriceType switch
                            {
                                1 => Convert.ToDecimal(pickedItem.SalePrice1),
                                2 => Convert.ToDecimal(pickedItem.SalePrice2),
                                3 => Convert.ToDecimal(pickedItem.SalePrice3),
                                4 => Convert.ToDecimal(pickedItem.SalePrice4),
                                _ => Convert.ToDecimal(pickedItem.SalePrice1)
                            };
                        }
                }
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // Only exceptions that are not user-facing validations reach this block;
                // validation exceptions pass through unchanged. Others are logged, then rethrown
                // as a user-facing InvalidOperationException that names the item, or a fallback
                // text when there is none, and keeps the original as its inner exception.
                DaqiqErrorHandling.TryLogException(ex,DaqiqErrorCategory.Business,Messages.MessageTexts.pG(),Localization2.UiStrings.aDr(),null,Messages.MessageTexts.pg(),null,null,null,DaqiqErrorSeverity.Error);
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(Messages.MessageTexts.PZ()+(pickedItem?.ItemName ?? Localization2.UiStrings.Pt())+Messages.MessageTexts.pH()+Environment.NewLine+Messages.MessageTexts.ph()+Environment.NewLine+Messages.MessageTexts.pa(),ex));
            }
        }
        #endregion

        #region [ Undo / Redo ]

        /// <summary>
        /// Reapplies the last undone change to Lines through _undoManager. On success it refreshes
        /// the grid and total, marks the form dirty and shows a message. A false result shows a
        /// different message, and an exception shows a warning. The finally block clears
        /// _isUndoRedoInProgress even when Redo throws.
        /// </summary>
        private void RedoLastChange()
        {
            try
            {
                _isUndoRedoInProgress = true;
                if (_undoManager.Redo(Lines))
                {
                    gridView.RefreshData();
                    RecalculateInvoiceTotal();
                    MarkDirty();
                    ShowPlainMessage(Messages.MessageTexts.pI());
                    return;
                }

                ShowPlainMessage(Messages.MessageTexts.pi());
            }
            catch (Exception)
            {
                ShowWarningMessage(Messages.MessageTexts.pJ());
            }
            finally
            {
                _isUndoRedoInProgress = false;
            }
        }
        #endregion

        // ========================================================================================
        // ========= أحداث الشاشة =========
        // ========================================================================================
        private void BindAccountHandlers()
        {
            // Each handler is removed before it is added, so repeated calls still leave one
            // subscription per event.
            accountLookup.EditValueChanged -= OnAccountEditValueChanged;
            accountLookup.EditValueChanged += OnAccountEditValueChanged;
            LkpType.EditValueChanged -= OnInvoiceTypeChanged;
            LkpType.EditValueChanged += OnInvoiceTypeChanged;
            accountLookup.Properties.ProcessNewValue -= HandleAccountQuickAdd;
            accountLookup.Properties.ProcessNewValue += HandleAccountQuickAdd;
            accountLookup.DoubleClick -= OnAccountDoubleClick;
            accountLookup.DoubleClick += OnAccountDoubleClick;
            txtPhone.KeyDown -= HandlePhoneKeyDown;
            txtPhone.KeyDown += HandlePhoneKeyDown;
        }

        private void OnAccountDoubleClick(object sender, EventArgs e) => ToggleAccountFlyout();

        private void EnableKeyPreview()
        {
            // With KeyPreview set, the form receives key events before the focused control does.
            KeyPreview = true;
        }

        /// <summary>
        /// Empty text opens the item picker, text that looks like a barcode goes to the barcode
        /// search, and anything else goes to AddItemByCode. Every barcode outcome returns, so
        /// barcode-like text never falls through to the code lookup.
        /// </summary>
        private void ProcessItemInput()
        {
            var raw = (txtItem.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();

            if (string.IsNullOrWhiteSpace(raw))
            {
                OpenItemPicker(true);
                return;
            }

            if (IsBarcodeCandidate(raw))
            {
                // A refused result moves focus to the WPF item input. Cancelled or no-permission
                // results select the typed text in txtItem for retyping. Error and other results
                // leave focus where it is.
                switch (SearchAndAddByBarcode(raw))
                {
                    case BarcodeSearchResult.AddedSuccessfully:
                        return;
                    case BarcodeSearchResult.NotFoundAndRefused:
                        FocusWpfItemInput(true);
                        return;
                    case BarcodeSearchResult.NotFoundAndCancelled:
                    case BarcodeSearchResult.NotFoundNoPermission:
                        txtItem.Focus();
                        txtItem.SelectAll();
                        return;
                    case BarcodeSearchResult.Error:
                        return;
                    default:
                        return;
                }
            }

            AddItemByCode(raw);
        }

        /// <summary>
        /// Text counts as a barcode when, after NormalizeDigits and trimming, it is 6 to 24
        /// characters long, uses only ASCII letters, digits, '-', '_' and '.', and has at least 4
        /// digits. For example, "AB-1234" passes (7 characters, 4 digits), but "ABC123" fails with
        /// 3 digits.
        /// </summary>
        private bool IsBarcodeCandidate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string v = DaqiqFormats.NormalizeDigits(text).Trim();

            if (v.Length < 6 || v.Length > 24)
                return false;

            // Trim only removes outer spaces, so this rejects text with inner whitespace such as
            // "12 345678".
            if (v.Any(char.IsWhiteSpace))
                return false;

            var digits = 0;

            foreach (char ch in v)
            {
                // Letters outside ASCII a–z and A–Z count as invalid characters and reject the
                // text.
                if (ch >= '0' && ch <= '9')
                {
                    digits++;
                }
                else if (!(ch >= 'a' && ch <= 'z') &&
                         !(ch >= 'A' && ch <= 'Z') &&
                         ch != '-' &&
                         ch != '_' &&
                         ch != '.')
                {
                    return false;
                }
            }

            return digits >= 4;
        }

        /// <summary>
        /// When Enter is pressed in the phone box and no account is chosen yet, this finds accounts
        /// whose stored phone contains the typed phone. Both sides are normalized with
        /// AccountDuplicateGuard.NormalizePhone first.
        /// </summary>
        private void HandlePhoneKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode != Keys.Return) return;
                if (_init || _loadingInvoice) return;

                // A positive account already in accountLookup leaves the key alone, so Enter does
                // not replace a chosen account.
                if (accountLookup.EditValue != null && accountLookup.EditValue != DBNull.Value && SafeConvert.ToInt(accountLookup.EditValue) > 0) return;

                string phoneNumber = AccountDuplicateGuard.NormalizePhone(txtPhone.Text);
                // Fewer than 3 normalized characters are ignored, so very short input does not
                // match most of the table.
                if (phoneNumber.Length < 3) return;

                DataTable accountTable = xAccount.Dt_Get_LkpAcc;
                if (accountTable == null || accountTable.Rows.Count == 0 || !accountTable.Columns.Contains(Localization2.UiStrings.ac())) return;

                List<DataRow> matchedRows = new List<DataRow>();
                // Matching is by substring and skips deleted rows, so typing "123" matches a
                // stored "9123456".
                foreach (DataRow row in accountTable.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;

                    string accountPhone = AccountDuplicateGuard.NormalizePhone(Convert.ToString(row[Localization2.UiStrings.ac()]));
                    if (accountPhone.Length > 0 && accountPhone.Contains(phoneNumber))
                        matchedRows.Add(row);
                }

                // One match selects that account and shows an alert. Several matches open the
                // account picker, and only a positive AccountID from it is applied. In both cases
                // the Enter key is consumed. No match shows a warning and leaves the key
                // unhandled.
                if (matchedRows.Count == 1)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    accountLookup.EditValue = SafeConvert.ToInt(matchedRows[0][Localization2.UiStrings.ey()]);
                    xClsMain.ShowAlert(Messages.MessageTexts.pj() + Convert.ToString(matchedRows[0][Localization2.UiStrings.aa()]) + Localization2.UiStrings.BKa());
                }
                else if (matchedRows.Count > 1)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    var pickerResult = FrmInvoiceAccountPickerPopup.Pick(
                    this,
                    accountTable,
                    Messages.MessageTexts.pK(),
                    Messages.MessageTexts.pk(),
                    null,
                    GetCurrentTypeId());

                    if (pickerResult != null && pickerResult.AccountID > 0) accountLookup.EditValue = pickerResult.AccountID;
                }
                else
                {
                    xClsMain.ShowAlertWarin(Messages.MessageTexts.pL());
                }
            }
            catch (Exception ex)
            {
                // Any failure in the lookup is logged under the UI category and shown as an error
                // alert instead of escaping the key handler.
                DaqiqErrorHandling.TryLogException(ex,DaqiqErrorCategory.Ui,Messages.MessageTexts.pl(),Localization2.UiStrings.aDr(),null,Messages.MessageTexts.pM(),null,null,null,DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.pm());
            }
        }

        // ========================================================================================
        // ========= الربط والأحداث =========
        // ========================================================================================
        private void AttachEventHandlers()
        {
            // _eventsHooked makes a second call return at once, so the += subscriptions below are
            // made a single time.
            if (_eventsHooked) return;
            _eventsHooked = true;

            WireButtonEvents();
            WireItemInputEvents();
            WireGridEvents();
            BindAccountHandlers();
            EnableKeyPreview();
            deDate.EditValueChanged += OnDateEditValueChanged;
            LkpStore.EditValueChanged += OnStoreChanged;
            txtAccName.TextChanged += OnAccNameTextChanged;
            txtAddress.TextChanged += OnAddressTextChanged;
            txtPhone.TextChanged += OnPhoneTextChanged;
            txtNote.TextChanged += OnNoteTextChanged;
            txtAccName.EditValueChanged += OnAccNameEditValueChanged;
            txtAddress.EditValueChanged += OnAddressEditValueChanged;
            txtPhone.EditValueChanged += OnPhoneEditValueChanged;
            LkpCostCenter.EditValueChanged += OnCostCenterEditValueChanged;
            LkpPayType.EditValueChanged += OnPayTypeChanged;
        }

        // ========================================================================================
        // ========= تحميل المصادر =========
        // ========================================================================================
        private DataTable BuildInvoiceTypeTable()
        {
            // Seven rows, one per invoice type, pair the type id with a display text.
            // GetInvoiceTypeId compares names against these same texts.
            DataTable table = new DataTable(Messages.MessageTexts.pN());
            table.Columns.Add(Localization2.UiStrings.bWi(), typeof(int));
            table.Columns.Add(Localization2.UiStrings.gN(), typeof(string));

            table.Rows.Add(InvoiceTypePolicy.Purchase, Localization2.UiStrings.TaxInvoiceKeyword());
            table.Rows.Add(InvoiceTypePolicy.Sale, Localization2.UiStrings.MN());
            table.Rows.Add(InvoiceTypePolicy.PurchaseReturn, Localization2.UiStrings.fq());
            table.Rows.Add(InvoiceTypePolicy.SaleReturn, Localization2.UiStrings.fQ());
            table.Rows.Add(InvoiceTypePolicy.OpeningGoods, Localization2.UiStrings.dYe());
            table.Rows.Add(InvoiceTypePolicy.ConsumablePurchase, Localization2.UiStrings.MO());

            table.Rows.Add(InvoiceTypePolicy.ServiceSale, Localization2.UiStrings.Mo());

            return table;
        }

        /// <summary>
        /// Pay type ids 0, 1 and 2 match the range GetValidPayTypeId accepts.
        /// </summary>
        private DataTable BuildPayTypeTable2()
        {
            DataTable d = new DataTable(Messages.MessageTexts.pn());
            d.Columns.Add(Localization2.UiStrings.bWi(), typeof(int));
            d.Columns.Add(Localization2.UiStrings.gN(), typeof(string));

            d.Rows.Add(0,Localization2.UiStrings.xA());
            d.Rows.Add(1,Localization2.UiStrings.lv());
            d.Rows.Add(2,Localization2.UiStrings.lW());

            return d;
        }

        /// <summary>
        /// The account table cached on xAccount is returned when it has columns. Otherwise an empty
        /// table with the account columns is built, so editors bound to it still find their fields.
        /// </summary>
        private DataTable GetAccountLookupTable()
        {
            DataTable dt = xAccount?.Dt_Get_LkpAcc;
            if (dt != null && dt.Columns.Count > 0) return dt;

            dt = new DataTable(Messages.MessageTexts.pO());
            dt.Columns.Add(Localization2.UiStrings.ey(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.z(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.aa(), typeof(string)); 
            dt.Columns.Add(Localization2.UiStrings.ac(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.DAt(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.ad(), typeof(decimal));
            dt.Columns.Add(Localization2.UiStrings.gyF(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.CPs(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.iW(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.iw(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.DDb(), typeof(decimal));
            dt.Columns.Add(Localization2.UiStrings.ByJ(), typeof(bool));
            return dt;
        }

        private DataTable GetStoreLookupTable()
        {
            DataTable dt = xStores?.Dt_Get_Lkp;
            if (dt != null && dt.Columns.Count > 0) return dt;

            dt = new DataTable(Messages.MessageTexts.po());
            dt.Columns.Add(Localization2.UiStrings.hW(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.Xo(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.ByJ(), typeof(bool));
            return dt;
        }

        private DataTable GetCostCenterLookupTable()
        {
            DataTable dt = xCostCenter?.Dt_Get_Lkp;
            if (dt != null && dt.Columns.Count > 0) return dt;

            dt = new DataTable(Messages.MessageTexts.pP());
            dt.Columns.Add(Localization2.UiStrings.adj(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.btw(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.CiD(), typeof(string));
            return dt;
        }

        /// <summary>
        /// Compares trimmed string forms without regard to case, so an int 5 matches a cell holding
        /// "5". Null or DBNull values, a blank member name, an empty table or a missing column all
        /// give false.
        /// </summary>
        private bool ContainsValue(DataTable source, string valueMember, object value)
        {
            if (source == null || source.Rows.Count == 0 || string.IsNullOrWhiteSpace(valueMember) || value == null || value == DBNull.Value) return false;
            if (!source.Columns.Contains(valueMember)) return false;

            string expected = Convert.ToString(value)?.Trim() ?? string.Empty;
            foreach (DataRow row in source.Rows)
            {
                string current = Convert.ToString(row[valueMember])?.Trim() ?? string.Empty;
                if (string.Equals(current, expected, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the editor to null when the value is not in its data source, so an id missing from
        /// the list is not kept as the edit value. SetLookUpValue does the same for a LookUpEdit.
        /// </summary>
        private void SetGridLookUpValue(GridLookUpEdit editor, string valueMember, object value)
        {
            if (editor == null) return;

            var source = editor.Properties.DataSource as DataTable;
            editor.EditValue = ContainsValue(source, valueMember, value) ? value : null;
        }

        private void SetLookUpValue(LookUpEdit editor, string valueMember, object value)
        {
            if (editor == null) return;

            var source = editor.Properties.DataSource as DataTable;
            editor.EditValue = ContainsValue(source, valueMember, value) ? value : null;
        }

        /// <summary>
        /// Starts from Sale, then tries FindTierIdByName on InvType. A null or 0 result falls back
        /// to matching InvType against the invoice type display texts, and any unknown text gives
        /// Sale.
        /// </summary>
        private int GetInvoiceTypeId()
        {
            int? invTypeId = InvoiceTypePolicy.Sale;
            if (!string.IsNullOrEmpty(InvType))
            {
                invTypeId = FindTierIdByName(InvType);
                if (invTypeId == null || invTypeId == 0)
                {
                    invTypeId = InvType switch
                    {
                        var t when t == Localization2.UiStrings.TaxInvoiceKeyword() => InvoiceTypePolicy.Purchase,
                        var t when t == Localization2.UiStrings.MN() => InvoiceTypePolicy.Sale,
                        var t when t == Localization2.UiStrings.fq() => InvoiceTypePolicy.PurchaseReturn,
                        var t when t == Localization2.UiStrings.fQ() => InvoiceTypePolicy.SaleReturn,
                        var t when t == Localization2.UiStrings.dYe() => InvoiceTypePolicy.OpeningGoods,
                        var t when t == Localization2.UiStrings.MO() => InvoiceTypePolicy.ConsumablePurchase,
                        var t when t == Localization2.UiStrings.Mo() => InvoiceTypePolicy.ServiceSale,
                        _ => InvoiceTypePolicy.Sale,
                    };
                }
            }

            return invTypeId ?? InvoiceTypePolicy.Sale;
        }

        /// <summary>
        /// Ids outside 0–2 are replaced by 2, so -1 or 7 both give 2.
        /// </summary>
        private int GetValidPayTypeId()
        {
            if (_payTypeId >= 0 && _payTypeId <= 2) return _payTypeId;
            return 2;
        }
        #region [ أدوات الدعم ]

        /// <summary>
        /// Drops the cached unit lookup tables and removes each cached unit editor from the grid's
        /// repository items before the dictionary is cleared. When closeEditor is true, the active
        /// cell editor is closed and the view refreshed.
        /// </summary>
        private void ClearUnitEditors(bool closeEditor)
        {
            _unitLookupTablesByKey.Clear();

            if (gridControl != null)
            {
                foreach (var repo in _unitEditorsByKey.Values)
                {
                    if (repo != null && gridControl.RepositoryItems.Contains(repo))
                    {
                        gridControl.RepositoryItems.Remove(repo);
                    }
                }
            }

            _unitEditorsByKey.Clear();

            if (closeEditor && gridView != null)
            {
                gridView.CloseEditor();
                gridView.RefreshData();
            }
        }
        #endregion

        // ========================================================================================
        // ========= معالجة الأحداث =========
        // ========================================================================================
        private void OnStoreChanged(object sender,EventArgs e)
        {
            // Unit editors are cleared before the _init and loading check, so this also runs while
            // an invoice is loading.
            ClearUnitEditors(true);

            if (_init || _loadingInvoice) return;
            MarkDirty();

            // The store is saved as the aXL setting only when the form is not in edit mode.
            if (!_isEditMode) SaveSetting(Localization2.UiStrings.aXL(),SafeConvert.ToInt(LkpStore.EditValue));
        }

        /// <summary>
        /// A null edit value is ignored. Otherwise the new id is kept in _payTypeId, the form is
        /// marked dirty, SaveStoreSetting receives the id, and the change is logged when
        /// CanAuditChanges allows it.
        /// </summary>
        private void OnPayTypeChanged(object sender, EventArgs e)
        {
            if (_init || _loadingInvoice) return;
            if (LkpPayType.EditValue != null)
            {
                _payTypeId = Convert.ToInt32(LkpPayType.EditValue);
                MarkDirty();

                SaveStoreSetting(_payTypeId);

                if (CanAuditChanges()) LogInvoiceAction(Localization2.UiStrings.cGq(),Messages.MessageTexts.pp()+GetPayTypeLabel(_payTypeId));
            }
        }

        // ========================================================================================
        // ========= قاموس الأوامر والأحداث =========
        // ========================================================================================
        private void WireButtonEvents()
        {
            btnNew.Click += OnNewInvoiceClick;
            btnSave.Click += OnSaveInvoiceClick;
            btnDelete.Click += OnDeleteInvoiceClick;
        }

        private void WireItemInputEvents()
        {
            txtItem.KeyDown += OnItemKeyDown;
            // Marking every key as an input key lets keys such as Tab and the arrow keys reach
            // OnItemKeyDown instead of moving focus.
            txtItem.PreviewKeyDown += (sender, e) => { e.IsInputKey = true; };
        }

        private void WireGridEvents()
        {
            // KeyDown, RowCountChanged, FocusedRowChanged and RowCellClick are added without a
            // prior removal, unlike the other events here. Both RowCellStyle handlers run in the
            // order they are added, so HighlightBelowCostCells runs after ApplyRowCellStyle.
            gridView.KeyDown += OnGridShortcutKeyDown;
            gridView.CellValueChanging -= CaptureOldCellValue;
            gridView.CellValueChanging += CaptureOldCellValue;
            gridView.CellValueChanged -= this.HandleCellValueChanged;
            gridView.CellValueChanged += this.HandleCellValueChanged;
            WireUnitEditorEvents();
            gridView.CustomColumnDisplayText -= FormatColumnDisplayText;
            gridView.CustomColumnDisplayText += FormatColumnDisplayText;
            gridView.RowCellStyle -= ApplyRowCellStyle;
            gridView.RowCellStyle += ApplyRowCellStyle;
            gridView.RowCellStyle -= HighlightBelowCostCells;
            gridView.RowCellStyle += HighlightBelowCostCells;
            gridView.PopupMenuShowing -= AddPickItemMenu;
            gridView.PopupMenuShowing += AddPickItemMenu;
            gridView.RowCountChanged += this.OnRowCountChangedMarkDirty;
            gridView.FocusedRowChanged += this.OnFocusedRowChangedRefresh;
            gridView.RowCellClick += OnRowCellDoubleClick;
        }

        /// <summary>
        /// Colors the price cell of sale, sale return and stock issue lines red and bold when the
        /// price is below a positive IF value. Lines whose ly column is true are skipped. For
        /// example, price 8 with IF 10 is highlighted, and IF 0 never is. AddLine fills IF with
        /// lastPrice and sets ly to false.
        /// </summary>
        private void HighlightBelowCostCells(object sender, RowCellStyleEventArgs e)
        {
            try
            {
                if (e == null || e.RowHandle < 0 || e.Column == null) return;
                if (!string.Equals(e.Column.FieldName, Localization2.UiStrings.PriceField(), StringComparison.Ordinal)) return;

                int ptype = GetCurrentTypeId();
                if (ptype != InvoiceTypePolicy.Sale && ptype != InvoiceTypePolicy.SaleReturn && ptype != InvoiceTypePolicy.StockIssue) return;

                DataRow r = gridView?.GetDataRow(e.RowHandle);
                if (r == null || r.Table == null) return;

                if (r.Table.Columns.Contains(Localization2.UiStrings.ly()) &&
                    SafeConvert.ToBoolean(r[Localization2.UiStrings.ly()])) return;

                if (!r.Table.Columns.Contains(Localization2.UiStrings.PriceField()) ||
                    !r.Table.Columns.Contains(Localization2.UiStrings.IF())) return;

                decimal sale = SafeConvert.ToDecimal(r[Localization2.UiStrings.PriceField()]);
                decimal last = SafeConvert.ToDecimal(r[Localization2.UiStrings.IF()]);

                if (last <= 0m || sale >= last) return;

                e.Appearance.BackColor = Color.FromArgb(254, 226, 226);
                e.Appearance.ForeColor = Color.FromArgb(153, 27, 27);
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);

            }
            catch (Exception) { }
        }
    }
}
