/*
 * Partial form logic for an invoice screen: it builds and filters the pay-type choices, turns the
 * paid amount into payment splits for the open shift, and copies header fields, currency amounts
 * and grid lines into xInvoice before saving. It also checks the fiscal year, adds items from
 * typed codes, and reacts to account changes. An account change is checked against the invoice
 * type's allowed account nature, may switch the price tier and reprice matching lines, and then
 * reloads the customer fields. The flags _init, _loadingInvoice and _revertingAccountNature are
 * shared by these handlers, so programmatic changes do not trigger validation again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using MySql.Data.MySqlClient;
using App;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : XtraForm, IDisposable, IDaqiqGridLayoutOwner
    {
        /// <summary>
        /// Makes sure a shift-bound invoice has payment splits, then publishes them to the posting
        /// context. When a shift is open, no splits exist and something was paid, one split is made
        /// that carries the whole paid amount. Its cash box is taken from the first positive value
        /// among the form's _cashBoxId, the invoice's CashBoxID, and the accounting cash box
        /// setting. If none is positive, no split is created.
        /// </summary>
        private void EnsurePaymentSplits()
        {
            if (_currentInvoiceProShiftId > 0)
            {
                if (_currentPaymentSplits == null || _currentPaymentSplits.Count == 0)
                {
                    // Uses the invoice's PaidAmount when an invoice object exists, otherwise the
                    // header field _hdrPaid.
                    decimal paid = SafeConvert.ToDecimal(this.xInvoice != null ? this.xInvoice.PaidAmount : _hdrPaid);
                    if (paid > 0m)
                    {
                        int cashBoxId = _cashBoxId > 0 ? _cashBoxId : (this.xInvoice != null && this.xInvoice.CashBoxID.HasValue && this.xInvoice.CashBoxID.GetValueOrDefault() > 0 ? this.xInvoice.CashBoxID.GetValueOrDefault() : (GetAccountingCashBoxId() ?? AppSettings2.Default?.AccCashBoxID ?? 0));
                        if (cashBoxId > 0)
                        {
                            // Pay type 3 is treated as card, and every other pay type as cash.
                            // Only the cash variant is flagged as a cash drawer movement.
                            bool isCard = this.xInvoice != null && this.xInvoice.InvoicePayType == 3;
                            var paymentCurrencyContext = BuildPaymentCurrencyContext(null);
                            // The single split is passed through CopyPaymentSplits with the
                            // current currency context, so it is stored in the same form as splits
                            // copied from elsewhere.
                            _currentPaymentSplits = CopyPaymentSplits(new List<InvoicePaymentSplit>
                            {
                                new InvoicePaymentSplit
                                {
                                    CashBoxID = cashBoxId,
                                    SettlementAccountID = cashBoxId,
                                    Amount = paid,
                                    PayMethod = isCard ? UiStrings.CardPayMethod() : UiStrings.DefaultCustomerName(),
                                    MethodKind = isCard ? UiStrings.CardMethodKind() : UiStrings.CashMethodKind(),
                                    IsCashDrawer = !isCard,
                                    ShiftID = _currentInvoiceProShiftId,
                                    SettlementStatus = UiStrings.PostedSettlementStatus()
                                }
                            }, paymentCurrencyContext);
                        }
                    }
                }
            }
            // Splits that came in without a shift (ShiftID of zero or less) are stamped with the
            // current shift. Splits that already have one keep it.
            if (_currentInvoiceProShiftId > 0 && _currentPaymentSplits != null)
            {
                foreach (InvoicePaymentSplit split in _currentPaymentSplits)
                {
                    if (split != null && split.ShiftID <= 0)
                    {
                        split.ShiftID = _currentInvoiceProShiftId;
                    }
                }
            }
            // A null split list is published as an empty list, so the posting context always gets
            // a list for this invoice.
            InvoicePaymentSplitPostingContext.SafeSetForInvoice(this.xInvoice.InvoiceID, this.xInvoice.InvoiceRef, _currentPaymentSplits ?? new List<InvoicePaymentSplit>(), UiStrings.SourceName());
        }
        /// <summary>
        /// Returns the invoice number typed in the text box when it is not blank after trimming,
        /// and otherwise the stored invoice code, trimmed. It never returns null.
        /// </summary>
        private string GetInvoiceCode()
        {
            string typedText = ((txtInvoiceNo != null) ? txtInvoiceNo.Text : null) ?? string.Empty;
            string typedCode = typedText.Trim();
            if (!string.IsNullOrWhiteSpace(typedCode))
            {
                return typedCode;
            }
            return (this.xInvoice?.InvoiceCode ?? string.Empty).Trim();
        }
        /// <summary>
        /// Maps the pay-type ids 0, 1 and 2, the same ids BuildPayTypeTable uses, to their labels.
        /// Any other id gets the unknown label.
        /// </summary>
        private string GetPayTypeLabel(int typeId)
        {
            string result;
            switch (typeId)
            {
                case 0:
                    result = UiStrings.PayTypeCash();
                    break;
                case 1:
                    result = UiStrings.PayTypePartial();
                    break;
                case 2:
                    result = UiStrings.PayTypeCredit();
                    break;
                default:
                    result = UiStrings.PayTypeUnknown();
                    break;
            }
            return result;
        }
        /// <summary>
        /// Adds a step to the quantity of the focused grid line, or of the last remembered line
        /// when focus is not on a data row. The quantity never goes below zero. The total is then
        /// recalculated and an undo state is saved.
        /// </summary>
        private void ApplyAmountToFocusedRow(decimal addition)
        {
            if (gridView == null)
            {
                return;
            }
            int fHandle = gridView.FocusedRowHandle;
            if (!gridView.IsDataRow(fHandle))
            {
                // When focus sits on a non-data row, _lastRowHandle is used instead. If that is
                // not a data row either, nothing changes.
                fHandle = _lastRowHandle;
            }
            if (!gridView.IsDataRow(fHandle))
            {
                return;
            }
            // The change is blocked only when a permission record exists and it grants neither add
            // nor edit. With no record at all, the change goes ahead.
            if (_permissionRecord != null && !_permissionRecord.CanAdd && !_permissionRecord.CanEdit)
            {
                ShowWarningMessage(MessageTexts.NoInvoicePermission());
                return;
            }
            DataRow row = gridView.GetDataRow(fHandle);
            if (row != null)
            {
                // Despite its name, discountPerEach holds the row's quantity value here.
                // ApplyMeasureStep adjusts it by the addition.
                decimal discountPerEach = SafeConvert.ToDecimal(row[UiStrings.QuantityField()]);
                discountPerEach = ApplyMeasureStep(row, discountPerEach, addition);
                // A step that would make the quantity negative is clamped to 0. For example, a
                // quantity of 1 with an addition of -2 ends at 0.
                if (discountPerEach < 0m)
                {
                    discountPerEach = 0m;
                }
                row[UiStrings.QuantityField()] = discountPerEach;
                // The row is recalculated before the invoice total, because the total is built
                // from row values. The undo snapshot is taken after the change, so it captures the
                // new quantity.
                RecalculateGridRow(fHandle);
                RecalculateInvoiceTotal();
                MarkDirty();
                SaveUndoState(MessageTexts.AmountChangedUndo());
                if (_detailsShown)
                {
                    RefreshDetailsForFocusedRow();
                }
                return;
            }
        }
        /// <summary>
        /// Builds the pay-type lookup source with the three fixed rows 0, 1 and 2.
        /// RemoveDisallowedSaleTypes then trims it to what the user may use.
        /// </summary>
        private DataTable BuildPayTypeTable()
        {
            DataTable dtbl = new DataTable();
            dtbl.Columns.Add(UiStrings.IdColumn(), typeof(int));
            dtbl.Columns.Add(UiStrings.TitleColumn(), typeof(string));
            dtbl.Rows.Add(new object[]
            {
                0,
                UiStrings.PayTypeCash()
            });
            dtbl.Rows.Add(new object[]
            {
                1,
                UiStrings.PayTypePartial()
            });
            dtbl.Rows.Add(new object[]
            {
                2,
                UiStrings.PayTypeCredit()
            });
            return dtbl;
        }
        /// <summary>
        /// Removes the pay types the user's permission record does not allow. With no permission
        /// record, all three types stay.
        /// </summary>
        private void RemoveDisallowedSaleTypes(DataTable dtbl)
        {
            if (_permissionRecord == null)
            {
                return;
            }
            if (!_permissionRecord.CanSellCash)
            {
                RemovePayTypeRows(dtbl, 0);
            }
            if (!_permissionRecord.CanSellPartial)
            {
                RemovePayTypeRows(dtbl, 1);
            }
            if (!_permissionRecord.CanSellCredit)
            {
                RemovePayTypeRows(dtbl, 2);
            }
        }
        /// <summary>
        /// Picks the default pay type from the filtered table: id 0 when present, else id 2 when
        /// present, else the id of the first remaining row. For example, if only rows 1 and 2
        /// remain, the result is 2.
        /// </summary>
        private int GetDefaultPayType(DataTable dtbl)
        {
            if (ContainsPayType(dtbl, 0))
            {
                return 0;
            }
            int typeId = 2;
            if (!ContainsPayType(dtbl, typeId))
            {
                typeId = Convert.ToInt32(dtbl.Rows[0][UiStrings.IdColumn()]);
            }
            return typeId;
        }
        /// <summary>
        /// Returns the configured accounting cash box, or null when it is zero or negative. This
        /// lets callers fall through to the next option with ??.
        /// </summary>
        private int? GetAccountingCashBoxId()
        {
            if (AppSettings2.Default.AccCashBoxID <= 0)
            {
                return null;
            }
            return AppSettings2.Default.AccCashBoxID;
        }
        /// <summary>
        /// Walks the rows from last to first, so each RemoveAt does not shift rows that are still
        /// to be checked. Rows with a DBNull id are skipped.
        /// </summary>
        private void RemovePayTypeRows(DataTable dtbl, int typeId)
        {
            for (int rowIndex = dtbl.Rows.Count - 1; rowIndex >= 0; rowIndex--)
            {
                if (dtbl.Rows[rowIndex][UiStrings.IdColumn()] != DBNull.Value && Convert.ToInt32(dtbl.Rows[rowIndex][UiStrings.IdColumn()]) == typeId)
                {
                    dtbl.Rows.RemoveAt(rowIndex);
                }
            }
        }
        /// <summary>
        /// Reports whether any row has the given id. Rows with a DBNull id never match.
        /// </summary>
        private bool ContainsPayType(DataTable dtbl, int typeId)
        {
            foreach (DataRow r in dtbl.Rows)
            {
                if (r[UiStrings.IdColumn()] != DBNull.Value && Convert.ToInt32(r[UiStrings.IdColumn()]) == typeId)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Copies everything on the form into xInvoice: header fields, totals, currency amounts,
        /// invoice code and a fresh copy of the grid lines. It commits the grid editor first and
        /// throws InvalidOperationException when no store is chosen or a line's item cannot be
        /// resolved. fromSave decides whether a blank code is cleared and whether a reference code
        /// is generated.
        /// </summary>
        private void FillInvoiceFromForm(bool fromSave)
        {
            // Closing the editor and updating the current row push any half-typed cell value into
            // the DataTable before it is read.
            gridView.CloseEditor();
            gridView.UpdateCurrentRow();
            EnsureAdvancedInvoiceReady();
            RefreshDeliveryDetails();
            int selectedStoreId = ResolveStoreId(LkpStore?.EditValue, true);
            if (selectedStoreId <= 0)
            {
                throw new InvalidOperationException(MessageTexts.ChooseStore());
            }
            int invoiceTypeId = SafeConvert.ToInt(LkpType.EditValue ?? 0);
            // When IsAdjustmentInvoiceType is true for the chosen type, the invoice gets no
            // account, no cash box, pay type 2, zero paid and remaining amounts, and an empty
            // split list.
            bool isCash = IsAdjustmentInvoiceType(invoiceTypeId);
            xInvoice.InvoiceType = invoiceTypeId;
            // Negative stock outflow is allowed when the user holds that permission or a
            // supervisor has approved it for this form.
            xInvoice.AllowNegativeStockOutflow = ((_permissionRecord?.CanSellNegativeStock ?? false) || _supervisorNegativeStockApproved);
            xInvoice.StoreID = selectedStoreId;
            xInvoice.AccID = (isCash ? null : ToNullableId(accountLookup.EditValue));
            xInvoice.InvoicePayType = (isCash ? 2 : _payTypeId);
            // A stored tier is used only when it lies in 1..4, otherwise GetPriceTier decides. For
            // purchase-priced types the tier is null.
            xInvoice.PriceTier = (IsPurchasePricedType(invoiceTypeId) ? null : new int?((_currentTier >= 1 && _currentTier <= 4) ? _currentTier : GetPriceTier()));
            xInvoice.CashBoxID = (isCash ? null : ToNullableId(_cashBoxId > 0 ? _cashBoxId : AppSettings2.Default.AccCashBoxID));
            xInvoice.InvoiceDate = SafeConvert.ToDateTime(deDate.EditValue);
            xInvoice.CenterID = DaqiqCostCenterScope.Enforce(SafeConvert.ToInt(LkpCostCenter.EditValue ?? 0), UiStrings.SourceName());
            xInvoice.BaseCurrencyID = (_baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId());
            xInvoice.CurrencyID = new int?(GetDocumentCurrencyId());
            xInvoice.ExchangeRate = DaqiqDecimalPrecision.ToDecimalOrZero(GetExchangeRateValue());
            xInvoice.RateDate = xInvoice.InvoiceDate;
            xInvoice.RateType = UiStrings.ManualRateType();
            xInvoice.ExchangeRateID = _currentExchangeRateID;
            // A rate source already set on the form wins. Otherwise it is the not-applicable
            // source when document and base currency match, and the manual source when they
            // differ.
            xInvoice.RateSource = (!string.IsNullOrWhiteSpace(_currentRateSource) ? _currentRateSource : ((xInvoice.CurrencyID == xInvoice.BaseCurrencyID) ? UiStrings.NotApplicableRateSource() : UiStrings.ManualRateSource()));
            xInvoice.ExpensesBearerId = _hdrExpensesBearerId;
            int? accId = xInvoice.AccID;
            int hdrAccId = accId.GetValueOrDefault();
            // The previous balance is read from the database only when the invoice has an account
            // id greater than zero. Otherwise it is 0.
            fhprevbalance = ((hdrAccId > 0) ? xInvoice.Data_Get_AccountBalance(hdrAccId) : 0m);
            if (isCash)
            {
                _hdrPaid = 0m;
                _hdrRemaining = 0m;
                _currentPaymentSplits = new List<InvoicePaymentSplit>();
            }
            xInvoice.TotalAmount = SafeConvert.ToDecimal(spTotalInvoice.EditValue);
            xInvoice.TotalDiscount = SafeConvert.ToDecimal(_hdrDiscount);
            xInvoice.TotalDiscountPercent = _hdrDiscountPercent;
            xInvoice.Expenses = SafeConvert.ToDecimal(_hdrExpenses);
            xInvoice.Additions = (IsSalesLikeType(xInvoice.InvoiceType) ? SafeConvert.ToDecimal(_hdrAdditions) : 0m);
            xInvoice.TaxAmount = SafeConvert.ToDecimal(_hdrTaxAmount);
            xInvoice.WithholdingTaxAmount = SafeConvert.ToDecimal(_hdrWithholdingAmount);
            xInvoice.WithholdingTaxPercent = _hdrWithholdingPercent;
            xInvoice.PaidAmount = SafeConvert.ToDecimal(_hdrPaid);
            xInvoice.Rimining = SafeConvert.ToDecimal(_hdrRemaining);
            SavePricesIncludeTax(fromSave);
            // From here the variable accId holds the base currency id, not the account id.
            int selectedCurrency = GetDocumentCurrencyId();
            accId = xInvoice.BaseCurrencyID;
            bool sameAsBase = selectedCurrency == accId.GetValueOrDefault();
            // The exchange rate is used as a multiplier. A missing or non-positive rate falls back
            // to 1, so the amounts never become zero or negative.
            decimal rateDivisor = sameAsBase ? 1m : GetExchangeRateValue();
            if (rateDivisor <= 0m)
            {
                rateDivisor = 1m;
            }
            // When the document currency differs from the base currency, each FC field keeps the
            // amount as entered on the form, and the base fields are multiplied by the rate. For
            // example, a total of 100 at rate 3.5 gives TotalAmountFC 100 and TotalAmount 350.
            // When the currencies match, all FC fields are 0.
            xInvoice.TotalAmountFC = (sameAsBase ? 0m : SafeConvert.ToDecimal(spTotalInvoice.EditValue));
            xInvoice.TotalDiscountFC = (sameAsBase ? 0m : SafeConvert.ToDecimal(_hdrDiscount));
            xInvoice.ExpensesFC = (sameAsBase ? 0m : SafeConvert.ToDecimal(_hdrExpenses));
            xInvoice.AdditionsFC = (sameAsBase ? 0m : (IsSalesLikeType(xInvoice.InvoiceType) ? SafeConvert.ToDecimal(_hdrAdditions) : 0m));
            xInvoice.TaxAmountFC = (sameAsBase ? 0m : SafeConvert.ToDecimal(_hdrTaxAmount));
            xInvoice.WithholdingTaxAmountFC = (sameAsBase ? 0m : SafeConvert.ToDecimal(_hdrWithholdingAmount));
            xInvoice.PaidAmountFC = (sameAsBase ? 0m : SafeConvert.ToDecimal(_hdrPaid));
            xInvoice.RiminingFC = (sameAsBase ? 0m : SafeConvert.ToDecimal(_hdrRemaining));
            if (!sameAsBase)
            {
                xInvoice.TotalAmount = xInvoice.TotalAmount * rateDivisor;
                xInvoice.TotalDiscount = xInvoice.TotalDiscount * rateDivisor;
                xInvoice.Expenses = xInvoice.Expenses * rateDivisor;
                xInvoice.Additions = xInvoice.Additions * rateDivisor;
                xInvoice.TaxAmount = xInvoice.TaxAmount * rateDivisor;
                xInvoice.WithholdingTaxAmount = xInvoice.WithholdingTaxAmount * rateDivisor;
                xInvoice.PaidAmount = xInvoice.PaidAmount * rateDivisor;
                xInvoice.Rimining = xInvoice.Rimining * rateDivisor;
            }
            // A typed code that is not blank and not one of the placeholder titles replaces the
            // invoice code. A blank or placeholder code empties it only when saving, and is left
            // as it was otherwise.
            string typedCode = (txtInvoiceNo.Text ?? string.Empty).Trim();
            if (!IsBlankOrPlaceholderCode(typedCode))
            {
                xInvoice.InvoiceCode = typedCode;
            }
            else if (fromSave)
            {
                xInvoice.InvoiceCode = string.Empty;
            }
            xInvoice.Address = txtAddress.Text.Trim();
            xInvoice.Phone = txtPhone.Text.Trim();
            xInvoice.AccName = txtAccName.Text.Trim();
            xInvoice.Notes = txtNote.Text.Trim();
            // A reference code is generated only outside of saving, and only when the invoice does
            // not have one yet.
            if (!fromSave && xInvoice.InvoiceRef == 0L)
            {
                xInvoice.InvoiceRef = xClsMain.GetRefCode();
            }
            // The editor is committed again before the grid's DataTable is read.
            gridView.CloseEditor();
            gridView.UpdateCurrentRow();
            DataTable dt = gridControl.DataSource as DataTable;
            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    if (row.RowState != DataRowState.Deleted)
                    {
                        // Each live line's item id is run through ResolveStoreIdOrFallback with
                        // the selected store, and the result is written back into the grid row. A
                        // result of zero or less aborts the whole fill with an exception.
                        int itemId = (row.Table.Columns.Contains(UiStrings.ItemIdColumn()) ? SafeConvert.ToInt(row[UiStrings.ItemIdColumn()]) : 0);
                        itemId = ResolveStoreIdOrFallback(itemId, selectedStoreId, false);
                        if (itemId <= 0)
                        {
                            throw new InvalidOperationException(MessageTexts.ItemNotFoundForUnit());
                        }
                        if (row.Table.Columns.Contains(UiStrings.ItemIdColumn()))
                        {
                            row[UiStrings.ItemIdColumn()] = itemId;
                        }
                        UpdateLineCurrencyValues(row);
                    }
                }
                // Dt_Details gets the grid table's schema and then a new row for each line that is
                // not deleted, with values copied column by column. Deleted lines are left out of
                // the copy.
                xInvoice.Dt_Details = dt.Clone();
                foreach (DataRow r in dt.Rows)
                {
                    if (r.RowState != DataRowState.Deleted)
                    {
                        DataRow nr = xInvoice.Dt_Details.NewRow();
                        foreach (DataColumn dc in dt.Columns)
                        {
                            if (xInvoice.Dt_Details.Columns.Contains(dc.ColumnName))
                            {
                                nr[dc.ColumnName] = r[dc.ColumnName];
                            }
                        }
                        xInvoice.Dt_Details.Rows.Add(nr);
                    }
                }
            }
            // Resolves the item ids again on the copied detail rows, using the same rule as on the
            // grid rows but a different error message.
            if (xInvoice.Dt_Details != null)
            {
                foreach (DataRow row2 in xInvoice.Dt_Details.Rows)
                {
                    if (row2.RowState != DataRowState.Deleted)
                    {
                        int itemId2 = (row2.Table.Columns.Contains(UiStrings.ItemIdColumn()) ? SafeConvert.ToInt(row2[UiStrings.ItemIdColumn()]) : 0);
                        itemId2 = ResolveStoreIdOrFallback(itemId2, selectedStoreId, false);
                        if (itemId2 <= 0)
                        {
                            throw new InvalidOperationException(MessageTexts.ItemNotFoundForDetail());
                        }
                        if (row2.Table.Columns.Contains(UiStrings.ItemIdColumn()))
                        {
                            row2[UiStrings.ItemIdColumn()] = itemId2;
                        }
                    }
                }
            }
            // Currency values are applied to the detail copy last, after its item ids are final.
            ApplyCurrencyToRows(xInvoice.Dt_Details, true);
        }
        /// <summary>
        /// Checks that the invoice date falls in a known fiscal year that is not locked and that a
        /// current user is set. On failure it sets errType (7, 8 or 9) and errorMessage and returns
        /// false. FiscalYearID is set only once the year passes both checks.
        /// </summary>
        private bool ValidateFiscalYear()
        {
            // InvoiceDate is read with .Value, so FillInvoiceFromForm must have set it before this
            // is called.
            int fyId = new FiscalYear().GetFiscalYearIdByDate(xInvoice.InvoiceDate.Value);
            if (fyId == 0)
            {
                errType = 7;
                errorMessage = MessageTexts.ActiveFiscalYearNotFound();
                return false;
            }
            object locked = xInvoice.xClsDb.ExecuteScalar(UiStrings.FiscalYearIsLockedSql(), new MySqlParameter[]
            {
                new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32)
                {
                    Value = fyId
                }
            });
            if (Convert.ToBoolean(locked))
            {
                errType = 8;
                errorMessage = MessageTexts.ActiveFiscalYearLocked();
                return false;
            }
            xInvoice.FiscalYearID = fyId;
            if (AppSettings2.Default.CurrentUserID <= 0)
            {
                errType = 9;
                errorMessage = MessageTexts.SaveUserNotFound();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Adds lines for the typed search text. When nothing matches in the default store, it
        /// offers to create the item instead; if that is declined, the text stays selected for
        /// another try. Otherwise it opens the item picker, capped at 50 results, and adds the
        /// picked items. Any exception is logged and shown as a warning instead of being thrown.
        /// </summary>
        private void AddItemByCode(string searchText)
        {
            try
            {
                int storeId = ResolveDefaultStoreId();
                if (CountPickerItems(searchText, storeId) == 0)
                {
                    if (QuickAddNewItem(searchText, storeId))
                    {
                        return;
                    }
                    txtItem.Focus();
                    txtItem.SelectAll();
                    return;
                }
                List<FrmItemPicker.PickedItem> picked = FrmItemPicker.PickItems(this, CountPickerItemsD, LoadLookupTableWideD, GetCurrentTypeId, storeId, new Point?(GetPickerScreenLocation()), searchText, 50, IsShowAllUnitsEnabledD, SetShowAllUnits, CanViewCostAmountsD, LoadLookupTableNarrowD, ComputeTier, GetTierLabel);
                AddPickedItems(picked, true);
                ClearAndFocusItemInput();
                txtItem.Focus();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, MessageTexts.AddItemByCodeFailed(), UiStrings.SourceName(), null, MessageTexts.SearchItemRetryHint(), null, null, null, DaqiqErrorSeverity.Error);
                ShowWarningMessage(MessageTexts.CannotAddItem());
            }
        }
        /// <summary>
        /// Offers to create a new item named by the typed text and adds it as one invoice line. It
        /// returns true only when the item was created and added. Without line-add rights it shows
        /// the not-found warning and returns false.
        /// </summary>
        private bool QuickAddNewItem(string rawText, int storeId)
        {
            if (!CanAddInvoiceLines())
            {
                ShowWarning(UiStrings.ItemNotFoundWarning(), rawText);
                return false;
            }
            bool createNew = DaqiqDialogs.Confirm(this, UiStrings.QuickAddItemTitle(), UiStrings.QuickAddItemPrompt() + rawText + MessageTexts.QuickAddItemPromptSuffix(), MessageTexts.QuickAddConfirm(), UiStrings.QuickAddAction(), true, false);
            if (!createNew)
            {
                return false;
            }
            FrmQuickAddItem.QuickItemResult quickItem = FrmQuickAddItem.OpenQuickAdd(this, string.Empty, rawText);
            if (!quickItem.Added)
            {
                return false;
            }
            // For purchase-priced types the line uses the purchase price, otherwise sale price 1. A
            // quantity of zero or less from the dialog becomes 1.
            decimal requestedPrice = IsPurchasePricedType(GetCurrentTypeId()) ? quickItem.PurPrice : quickItem.SalePrice1;
            decimal requestedQty = ((quickItem.InvoiceQuantity > 0m) ? quickItem.InvoiceQuantity : 1m);
            AddItemLine(storeId, quickItem.ItemUnitID, quickItem.Barcode, quickItem.ItemName, LookupBarcodeById(quickItem.UnitID), requestedQty, requestedPrice, quickItem.PurPrice, quickItem.SalePrice1, quickItem.SalePrice2, quickItem.SalePrice3, quickItem.SalePrice4);
            ClearAndFocusItemInput();
            txtItem.Focus();
            return true;
        }
        /// <summary>
        /// Each handler is removed before it is added, so calling this more than once still leaves
        /// exactly one subscription per event.
        /// </summary>
        private void WireAccountLookupEvents()
        {
            accountLookup.EditValueChanged -= new EventHandler(OnAccountEditValueChanged);
            accountLookup.EditValueChanged += new EventHandler(OnAccountEditValueChanged);
            ((RepositoryItemPopupBase)accountLookup.Properties).CloseUp -= new CloseUpEventHandler(OnAccountLookupCloseUp);
            ((RepositoryItemPopupBase)accountLookup.Properties).CloseUp += new CloseUpEventHandler(OnAccountLookupCloseUp);
        }
        private void HandleFormLoadNoop(object sender, EventArgs e)
        {
        }
        private void HandleFormClosing(object sender, CancelEventArgs e)
        {
            RefreshAccountLookupCompact();
        }
        /// <summary>
        /// The refresh is queued with BeginInvoke, so it runs after the popup has finished closing.
        /// It is skipped during setup, while an invoice is loading, and while the account lookup
        /// state is being cleared.
        /// </summary>
        private void OnAccountLookupCloseUp(object sender, CloseUpEventArgs e)
        {
            if (this._init || this._loadingInvoice || this._clearingAccountLookupState)
            {
                return;
            }
            this.BeginInvoke(new Action(RefreshAccountOnSelection));
        }
        private void HandleFormShownNoop(object sender, EventArgs e)
        {
        }
        private void HandleKeyDownNoop(object sender, KeyEventArgs e)
        {
        }
        /// <summary>
        /// Recomputes the price tier for the current account and reprices lines only when the tier
        /// actually changes. It does nothing during setup or loading.
        /// </summary>
        private void RefreshPriceTierForAccount()
        {
            if (_init || _loadingInvoice)
            {
                return;
            }
            _globalDefaultTier = GetEffectiveTier();
            int newTier = GetPriceTier();
            if (newTier != _currentTier)
            {
                ChangeTier(_currentTier, newTier);
                MarkDirty();
            }
        }
        /// <summary>
        /// Looks up the account's nature and title in the cached account lookup table. It returns
        /// false when the table or the nature column is missing, when the id is zero or less, or
        /// when no live row matches. The title is empty when that column is absent.
        /// </summary>
        private bool TryGetAccountNatureAndName(int accountId, out string selectedNature, out string selectedTitle)
        {
            selectedNature = string.Empty;
            selectedTitle = string.Empty;
            DataTable accounts = xAccount?.Dt_Get_LkpAcc;
            if (accounts == null || accountId <= 0 || !accounts.Columns.Contains(UiStrings.AccountIdColumn()) || !accounts.Columns.Contains(UiStrings.AccountNatureColumn()))
            {
                return false;
            }
            foreach (DataRow row in accounts.Rows)
            {
                if (row.RowState != DataRowState.Deleted && row[UiStrings.AccountIdColumn()] != DBNull.Value && SafeConvert.ToInt(row[UiStrings.AccountIdColumn()]) == accountId)
                {
                    selectedNature = Convert.ToString(row[UiStrings.AccountNatureColumn()] ?? string.Empty);
                    selectedTitle = (accounts.Columns.Contains(UiStrings.AccountTitleColumn()) ? Convert.ToString(row[UiStrings.AccountTitleColumn()] ?? string.Empty) : string.Empty);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks the selected account against the invoice type's allowed account nature and
        /// records it as the last accepted account. It returns false only when the user chooses to
        /// revert a mismatch, after the lookup has been set back.
        /// </summary>
        private bool ValidateAccountNature()
        {
            // When the lookup is being set back by this method, setting EditValue raises the
            // change event again. This early return stops that nested call from validating a
            // second time.
            if (_revertingAccountNature)
            {
                return true;
            }
            int selectedAccountId = SafeConvert.ToInt(accountLookup.EditValue);
            if (selectedAccountId <= 0)
            {
                _lastAcceptedAccountId = 0;
                return true;
            }
            string selectedNature;
            string selectedTitle;
            // Accounts whose nature cannot be found, or is blank, are accepted without checking.
            if (!TryGetAccountNatureAndName(selectedAccountId, out selectedNature, out selectedTitle) || string.IsNullOrWhiteSpace(selectedNature))
            {
                _lastAcceptedAccountId = selectedAccountId;
                return true;
            }
            int invoiceTypeId = GetCurrentTypeId();
            if (InvoiceAccountNaturePolicy.IsCompatible(invoiceTypeId, selectedNature))
            {
                _lastAcceptedAccountId = selectedAccountId;
                return true;
            }
            bool keepSelection = DaqiqDialogs.Confirm(this, UiStrings.InvalidAccountSelectionTitle(), InvoiceAccountNaturePolicy.DescribeMismatch(invoiceTypeId, selectedNature, selectedTitle), MessageTexts.KeepAccountSelection(), MessageTexts.RevertAccountSelection(), false, false);
            if (keepSelection)
            {
                _lastAcceptedAccountId = selectedAccountId;
                return true;
            }
            // The revert target is the last accepted account, or the lookup's previous value when
            // none was accepted. If that equals the rejected account, the lookup is cleared
            // instead, so the same bad account is not put back.
            int revertAccountId = ((_lastAcceptedAccountId > 0) ? _lastAcceptedAccountId : SafeConvert.ToInt(accountLookup.OldEditValue));
            if (revertAccountId == selectedAccountId)
            {
                revertAccountId = 0;
            }
            _revertingAccountNature = true;
            try
            {
                accountLookup.EditValue = ((revertAccountId > 0) ? ((object)revertAccountId) : null);
            }
            finally
            {
                _revertingAccountNature = false;
            }
            _lastAcceptedAccountId = revertAccountId;
            return false;
        }
        /// <summary>
        /// Handles a change of account on the form. During setup or loading it only records the
        /// account id. Otherwise it validates the account nature, then either clears the customer
        /// fields (no account) or loads them, adjusting the price tier on the way. Each path marks
        /// the invoice dirty.
        /// </summary>
        private void OnAccountEditValueChanged(object sender, EventArgs e)
        {
            if (this._init || base.IsDisposed || this._loadingInvoice)
            {
                if (!base.IsDisposed)
                {
                    this._lastAcceptedAccountId = SafeConvert.ToInt(accountLookup?.EditValue);
                }
                return;
            }
            if (!ValidateAccountNature())
            {
                return;
            }
            // The global default tier is refreshed before GetPriceTier runs, so the new tier is
            // worked out against the current effective default.
            _globalDefaultTier = GetEffectiveTier();
            if (accountLookup.EditValue == null)
            {
                ClearCustomerFields();
                ChangeTier(_currentTier, GetPriceTier());
                CloseAccountFlyout();
                MarkDirty();
                return;
            }
            int oldTier = _currentTier;
            int newTier = GetPriceTier();
            if (newTier != oldTier)
            {
                ChangeTier(oldTier, newTier);
            }
            LoadCustomerFromAccount();
            // When the account flyout is open, its content is reloaded for the new account.
            if (_accountFlyoutShown)
            {
                OpenFlyoutAsync();
                UpdateQuickButtons();
            }
            MarkDirty();
            if (CanAuditChanges())
            {
                LogInvoiceAction(UiStrings.AccountChangedAuditAction(), string.Format(MessageTexts.AccountChangedAuditFormat(), accountLookup.Text, SafeConvert.ToInt(accountLookup.EditValue)));
            }
        }
        /// <summary>
        /// Returns the cached item row for a positive id, or null when the id is zero or less or
        /// the item is not cached.
        /// </summary>
        private DataRow GetCachedItemRow(int itemId)
        {
            if (itemId <= 0)
            {
                return null;
            }
            DataRow found;
            if (this._itemsCache.TryGetValue(itemId, out found))
            {
                return found;
            }
            return null;
        }
        /// <summary>
        /// Reprices the visible lines for a new tier. Only lines whose current price still equals
        /// one of their tier prices are changed, so prices typed by hand are kept.
        /// </summary>
        private void RecalculatePricesForTier(int newTier)
        {
            if (Lines == null || gridView == null || Lines.Rows.Count == 0)
            {
                return;
            }
            bool anyChanged = false;
            // _init is set while rows are rewritten, so handlers that check it, such as the
            // account and tier handlers above, ignore these changes. The finally block resets it
            // and ends the batch update even if a row fails.
            _init = true;
            gridView.BeginDataUpdate();
            try
            {
                // Only rows visible in the grid are visited, through their visible row handles.
                for (int i = 0; i < gridView.RowCount; i++)
                {
                    int handle = gridView.GetVisibleRowHandle(i);
                    if (handle >= 0 && gridView.IsDataRow(handle))
                    {
                        DataRow row = gridView.GetDataRow(handle);
                        if (row != null && row.RowState != DataRowState.Deleted)
                        {
                            decimal curPrice = SafeConvert.ToDecimal(row[UiStrings.PriceField()]);
                            if (MatchesAnyTierPrice(curPrice, row))
                            {
                                decimal newPrice = GetLinePrice(row, newTier);
                                // A new price is written only when it is positive and differs from
                                // the current price by more than 0.01. For example, going from
                                // 10.00 to 9.995 is skipped.
                                if (!(newPrice <= 0m) && Math.Abs(curPrice - newPrice) > 0.01m)
                                {
                                    row[UiStrings.PriceField()] = newPrice;
                                    RecalculateGridRow(handle);
                                    anyChanged = true;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                gridView.EndDataUpdate();
                _init = false;
            }
            // The grid refresh and total recalculation run only when at least one line changed.
            if (anyChanged)
            {
                gridView.RefreshData();
                RecalculateInvoiceTotal();
                if (_detailsShown)
                {
                    RefreshDetailsForFocusedRow();
                }
            }
        }
        /// <summary>
        /// Reads a line's sale price for the given tier. Tiers outside 1..4 use sale price 1. A
        /// missing column or a DBNull value gives 0.
        /// </summary>
        private decimal GetRowAmountForTier(DataRow r, int tier)
        {
            string col;
            switch (tier)
            {
                case 1:
                    col = UiStrings.SalePrice1Column();
                    break;
                case 2:
                    col = UiStrings.SalePrice2Column();
                    break;
                case 3:
                    col = UiStrings.SalePrice3Column();
                    break;
                case 4:
                    col = UiStrings.SalePrice4Column();
                    break;
                default:
                    col = UiStrings.SalePrice1Column();
                    break;
            }
            string colName = col;
            if (!r.Table.Columns.Contains(colName))
            {
                return 0m;
            }
            if (r[colName] != DBNull.Value)
            {
                return Convert.ToDecimal(r[colName]);
            }
            return 0m;
        }
        /// <summary>
        /// Resets the customer name, address and phone to the empty display text, and sets the
        /// previous balance to zero.
        /// </summary>
        private void ClearCustomerFields()
        {
            txtAccName.Text = UiStrings.EmptyValueText();
            txtAddress.Text = UiStrings.EmptyValueText();
            txtPhone.Text = UiStrings.EmptyValueText();
            spPrevBalance.EditValue = 0m;
        }
        /// <summary>
        /// Fills the customer fields from the selected account row and starts loading the account
        /// details in the background. It does nothing when no row is selected. The previous balance
        /// is reset to 0 here and comes later from that background load.
        /// </summary>
        private void LoadCustomerFromAccount()
        {
            DataRow row = GetSelectedAccountRow();
            if (row == null)
            {
                return;
            }
            txtAccName.Text = GetRowStringOrEmpty(row, UiStrings.AccountTitleColumn());
            txtAddress.Text = GetRowStringOrEmpty(row, UiStrings.AddressColumn());
            txtPhone.Text = GetRowStringOrEmpty(row, UiStrings.PhoneColumn());
            spPrevBalance.EditValue = 0m;
            LoadAccountDetailsAsync(SafeConvert.ToInt(accountLookup.EditValue));
            if (row.Table.Columns.Contains(UiStrings.CreditLimitColumn()))
            {
                // decimal.TryParse sets customerCreditLimit to 0 when the value cannot be parsed.
                // When the column is absent, the old limit is kept.
                decimal.TryParse(row[UiStrings.CreditLimitColumn()]?.ToString(), out this.customerCreditLimit);
            }
            RecalculateInvoiceTotal();
        }
        /// <summary>
        /// The lookup may return either a DataRow or a DataRowView, so both are turned into a
        /// DataRow. Anything else gives null.
        /// </summary>
        private DataRow GetSelectedAccountRow()
        {
            object selectedRow = accountLookup.GetSelectedDataRow();
            DataRow row = selectedRow as DataRow;
            if (row != null)
            {
                return row;
            }
            DataRowView drv = selectedRow as DataRowView;
            return drv != null ? drv.Row : null;
        }
        /// <summary>
        /// A missing column or a null value both give the empty display text.
        /// </summary>
        private string GetRowStringOrEmpty(DataRow r, string col)
        {
            if (!r.Table.Columns.Contains(col))
            {
                return UiStrings.EmptyValueText();
            }
            return r[col]?.ToString() ?? UiStrings.EmptyValueText();
        }
        private decimal GetRowCreditLimit(DataRow r)
        {
            if (r.Table.Columns.Contains(UiStrings.AccountCreditColumn()))
            {
                return SafeConvert.ToDecimal(r[UiStrings.AccountCreditColumn()]);
            }
            return 0m;
        }
        /// <summary>
        /// A code counts as blank when it is empty after trimming, or when it equals one of the two
        /// default titles, compared without regard to case.
        /// </summary>
        private bool IsBlankOrPlaceholderCode(string text)
        {
            text = (text ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(text) || text.Equals(UiStrings.DefaultAccountTitle(), StringComparison.OrdinalIgnoreCase) || text.Equals(UiStrings.DefaultSupplierTitle(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Maps invoice type ids 0 to 7 to their titles. Any other id gets the generic invoice type
        /// header.
        /// </summary>
        private string GetPriceTierLabel(int invoiceTypeId)
        {
            switch (invoiceTypeId)
            {
                case 0:
                    return UiStrings.SaleInvoiceTitle();
                case 1:
                    return UiStrings.SaleReturnTitle();
                case 2:
                    return UiStrings.CustomerSaleTitle();
                case 3:
                    return UiStrings.PurchaseInvoiceTitle();
                case 4:
                    return UiStrings.PurchaseReturnTitle();
                case 5:
                    return UiStrings.SupplierPurchaseTitle();
                case 6:
                    return UiStrings.SupplierReturnTitle();
                case 7:
                    return UiStrings.SupplierInvoiceLineTitle();
                default:
                    return UiStrings.InvoiceTypeHeader();
            }
        }
        private string GetEmptyPlaceholder()
        {
            return string.Empty;
        }
        /// <summary>
        /// Returns the fiscal year id for the date on the form, or 0 when the date is unset
        /// (DateTime.MinValue) or the lookup throws. A lookup failure is logged only the first time
        /// for this form, through _invoiceCodeFiscalYearFailureLogged.
        /// </summary>
        private int GetFiscalYearFromDate()
        {
            try
            {
                DateTime invoiceDate = SafeConvert.ToDateTime(deDate?.EditValue);
                if (invoiceDate != DateTime.MinValue)
                {
                    return new FiscalYear().GetFiscalYearIdByDate(invoiceDate);
                }
            }
            catch (Exception ex)
            {
                if (!_invoiceCodeFiscalYearFailureLogged)
                {
                    _invoiceCodeFiscalYearFailureLogged = true;
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, MessageTexts.FiscalYearLookupFailed(), UiStrings.SourceName(), null, MessageTexts.CheckInvoiceDateHint(), null, null, null, DaqiqErrorSeverity.Error);
                }
            }
            return 0;
        }
    }
}
