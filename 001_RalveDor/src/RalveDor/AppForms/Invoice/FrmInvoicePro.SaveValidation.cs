/*
 * Handles the invoice form's account side panel, its quick cash and statement buttons, and the
 * checks run before an invoice is saved. OpenAccountFlyout stores the chosen account id and name
 * in shared fields and shows placeholder labels. It then loads a summary in the background, which
 * RefreshAccountInfo draws, and sets quick-button visibility from Acc_Tree. The statement and
 * quick-payment handlers read those same fields to open other forms. ValidateInvoice runs its
 * header, cost-center, account, currency, store and line checks in order and stops at the first
 * failure with a warning. ShowPaymentDialog opens the payment dialog, applies permission limits to
 * its result, and writes pay type, cash box, header amounts and base-currency payment splits back
 * to the form only when every check passes.
 */
using App;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.Sanadat;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice;

public partial class FrmInvoicePro : XtraForm, IDisposable, IMelroliaGridLayoutOwner
{
    /// <summary>
    /// Fills the account labels from a loaded summary. It is the completion callback of the
    /// background load started in OpenAccountFlyout, so it replaces the loading placeholders set
    /// there.
    /// </summary>
    private void RefreshAccountInfo(AccountInfo dto)
    {
        ((Control)lblAccName).Text = "الاسم: " + dto.AccountName;
        ((Control)lblAccPhone).Text = "الهاتف: " + (string.IsNullOrEmpty(dto.Phone) ? "—" : dto.Phone);
        string address = dto.Address ?? "";
        // An address longer than 25 characters is cut to 22 characters plus three dots, so it
        // stays 25 long; a 30-character address shows as 25 characters. A null or empty address
        // shows a dash.
        if (address.Length > 25)
        {
            address = address.Substring(0, 22) + "...";
        }
        ((Control)lblAccAddress).Text = "العنوان: " + (string.IsNullOrEmpty(address) ? "—" : address);
        // When the balance could not be read, the balance and status labels turn red with warning
        // text. The method returns before the balance, last-transaction and status sections run,
        // so those labels keep the warning.
        if (dto.BalanceUnavailable)
        {
            ((Control)lblAccBalance).Text = "الرصيد: غير متوفر (قاعدة قديمة)";
            ((AppearanceObject)lblAccBalance.Appearance).ForeColor = Color.Red;
            ((Control)lblAccLastTrans).Text = "آخر حركة: تأكد من تشغيل كود InventoryEngine الأحدث";
            ((Control)lblAccStatus).Text = "الحالة: حاول تحديث المخزن";
            ((AppearanceObject)lblAccStatus.Appearance).ForeColor = Color.Red;
            return;
        }
        // Only the sign picks the side label, and zero counts with the positive side. The amount
        // is printed as an absolute value, so -250 prints as 250 with the negative-side label. The
        // colour is red below zero, green above, and dark grey at exactly zero.
        string balanceSide = ((!(dto.Balance >= 0m)) ? "مدين" : "دائن");
        string balanceText = "الرصيد: " + MelroliaMoneyPrint.FormatBase(Math.Abs(dto.Balance)) + " ج.م " + balanceSide + " ج.م";
        ((Control)lblAccBalance).Text = balanceText;
        ((AppearanceObject)lblAccBalance.Appearance).ForeColor = ((dto.Balance < 0m) ? Color.Red : ((dto.Balance > 0m) ? Color.Green : Color.FromArgb(64, 64, 64)));
        // Type and notes are appended only when a date exists. Without a date the fixed
        // no-movement text is shown even if type or notes are set.
        string lastTransText = (dto.LastTransactionDate.HasValue ? MelroliaFormats.FormatDateTime(dto.LastTransactionDate.Value) : "بلا حركات");
        if (dto.LastTransactionDate.HasValue)
        {
            if (!string.IsNullOrEmpty(dto.LastTransactionType))
            {
                lastTransText = lastTransText + " - " + dto.LastTransactionType;
            }
            if (!string.IsNullOrEmpty(dto.LastTransactionNotes))
            {
                string notes = dto.LastTransactionNotes;
                // Notes longer than 40 characters are cut to 37 plus three dots, 40 in total.
                if (notes.Length > 40)
                {
                    notes = notes.Substring(0, 37) + "...";
                }
                lastTransText = lastTransText + " - " + notes;
            }
        }
        ((Control)lblAccLastTrans).Text = "آخر حركة: " + lastTransText;
        // The status branches are tested in order. Below zero gives red with the absolute amount,
        // above 1,000,000 gives blue, and above zero gives green. Exactly zero gives grey. The
        // test is strict, so a balance of exactly 1,000,000 falls into the green branch.
        string statusText = "نشط";
        Color color = Color.Green;
        if (dto.Balance < 0m)
        {
            statusText = "مدين (عليك) " + MelroliaMoneyPrint.FormatBase(Math.Abs(dto.Balance)) + " ج.م";
            color = Color.Red;
        }
        else if (dto.Balance > 1000000m)
        {
            statusText = "دائن مرتفع (له) " + MelroliaMoneyPrint.FormatBase(dto.Balance) + " ج.م";
            color = Color.Blue;
        }
        else if (dto.Balance > 0m)
        {
            statusText = "دائن (له) " + MelroliaMoneyPrint.FormatBase(dto.Balance) + " ج.م";
            color = Color.Green;
        }
        else
        {
            statusText = "متوازن - لا توجد مستحقات";
            color = Color.FromArgb(120, 120, 120);
        }
        ((Control)lblAccStatus).Text = "الحالة: " + statusText;
        ((AppearanceObject)lblAccStatus.Appearance).ForeColor = color;
    }

    /// <summary>
    /// Ignores ids of zero or below and does the rest on the UI thread. The account name is used
    /// only for captions, and it defaults to empty.
    /// </summary>
    public void OpenAccountFlyout(int accountId, string accountName = "")
    {
        if (accountId <= 0)
        {
            return;
        }
        InvokeOnUi(delegate
        {
            // Labels and buttons are reset only when the account changes. Calling again with the
            // current id does nothing, so the panel is not reloaded even if the account's data has
            // changed.
            if (accountId != _currentAccountId)
            {
                _currentAccountId = accountId;
                _currentAccountName = accountName;
                ((Control)btnOpenAccountStatement).Text = "كشف: " + accountName;
                ((Control)btnNewRefundInvoice).Text = "فاتورة إرجاع جديدة: " + accountName;
                ((Control)lblAccName).Text = "الاسم: " + accountName;
                ((Control)lblAccPhone).Text = "الهاتف: جاري التحميل...";
                ((Control)lblAccAddress).Text = "العنوان: جاري التحميل...";
                ((Control)lblAccBalance).Text = "الرصيد: جاري التحميل...";
                ((Control)lblAccLastTrans).Text = "آخر حركة: جاري التحميل...";
                ((Control)lblAccStatus).Text = "الحالة: جاري التحميل...";
                // The summary is loaded by RunInBackground, and RefreshAccountInfo receives its
                // result. The id is captured by the lambda, so a later account change does not
                // alter which account this load fetches.
                RunInBackground(() => LoadAccountSummary(accountId), delegate (AccountInfo dto)
                {
                    RefreshAccountInfo(dto);
                });
                // This runs right after the background load starts, not after it finishes. It
                // reads _currentAccountId, which was already set above, and queries the database
                // synchronously.
                UpdateQuickButtons();
            }
        });
    }

    /// <summary>
    /// Routes ShowEmptyAccountDetails through InvokeOnUi, so it can be called from a non-UI thread.
    /// </summary>
    private void InvokeDeferredRefresh()
    {
        InvokeOnUi(ShowEmptyAccountDetails);
    }

    /// <summary>
    /// Sets quick-button visibility from the account's Acc_Tree row. The receipt button follows the
    /// buy flag and the payment button follows the sell flag. A missing row, or any exception from
    /// the query or conversion, hides both buttons.
    /// </summary>
    private void UpdateQuickButtons()
    {
        try
        {
            string sql = @"SELECT Pref_Buy, Pref_Sell, Acc_Type, Acc_Name FROM Acc_Tree WHERE Acc_ID = @AccID";
            DataTable dt = new DataTable();
            database.GetData(sql, new MySqlParameter[]
            {
                new MySqlParameter("@AccID", _currentAccountId)
            }, dt);

            if (dt.Rows.Count > 0)
            {
                int accType = Convert.ToInt32(dt.Rows[0]["Acc_Type"]);
                string accName = dt.Rows[0]["Acc_Name"]?.ToString() ?? "";

                // Account type 10 sets the buy flag and type 15 sets the sell flag. The Pref_Buy
                // and Pref_Sell columns are selected but these flags come from Acc_Type.
                bool prefBuy = accType == 10;
                bool prefSell = accType == 15;

                if (!prefBuy && !prefSell)
                {
                    // The name-substring fallback runs only when the type is neither 10 nor 15.
                    // Its two substring lists overlap, so one name can set both flags and show
                    // both buttons.
                    prefBuy = accName.Contains("حق المستخدم") || accName.Contains("حقوق المستخدم") || accName.Contains("صندوق") || accName.Contains("مستخدم");
                    prefSell = accName.Contains("حق المستخدمين") || accName.Contains("حقوق المستخدمين") || accName.Contains("المستخدمين") || accName.Contains("موظف");
                }

                ((Control)btnQuickPayment).Visible = prefSell;
                ((Control)btnQuickReceipt).Visible = prefBuy;
            }
            else
            {
                ((Control)btnQuickPayment).Visible = false;
                ((Control)btnQuickReceipt).Visible = false;
            }
        }
        catch (Exception)
        {
            ((Control)btnQuickPayment).Visible = false;
            ((Control)btnQuickReceipt).Visible = false;
        }
    }

    /// <summary>
    /// Closes the flyout first, then acts only when an account is set and the user may view the
    /// account-statement report. The statement host opens as an MDI child when this form has an MDI
    /// parent, and standalone otherwise. Any failure while creating or showing it is logged and an
    /// alert is shown.
    /// </summary>
    private void OnStatementClick(object sender, EventArgs e)
    {
        CloseAccountFlyout();
        if (_currentAccountId > 0)
        {
            if (!PermissionUI.EnsureCanView("Report:AccountStatement", this))
            {
                return;
            }

            try
            {
                var f = new FrmAccountStatementWpfHost()
                {
                    InitialAccountId = _currentAccountId
                };
                ((Form)f).StartPosition = FormStartPosition.CenterScreen;
                ((Control)f).Text = "كشف حساب: " + _currentAccountName;

                if (MdiParent != null)
                {
                    ((Form)f).MdiParent = MdiParent;
                    ((Control)f).Show();
                }
                else
                {
                    ((Control)f).Show();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "BtnAccountStatement_Click", "FrmInvoicePro", null, "فتح كشف الحساب", null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("فشل في فتح كشف الحساب");
            }
        }
    }

    /// <summary>
    /// Sets a public instance property by name through reflection. A property that is absent or
    /// read-only is skipped, and any exception, including one from the setter, is swallowed, so the
    /// caller gets no signal of failure.
    /// </summary>
    private void SetPropertyIfWritable(Form form, string propertyName, object value)
    {
        try
        {
            PropertyInfo property = form.GetType().GetProperty(propertyName);
            if (property != null && property.CanWrite)
            {
                property.SetValue(form, value);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens the quick cash voucher with sanad type 1 for the current account. It uses the same
    /// flyout close, account check, permission key, MDI placement and error handling as the receipt
    /// handler below.
    /// </summary>
    private void OnQuickPaymentClick(object sender, EventArgs e)
    {
        CloseAccountFlyout();
        if (_currentAccountId > 0)
        {
            if (!PermissionUI.EnsureCanView("Cash:Payment", this))
            {
                return;
            }

            try
            {
                var receiptForm = new FrmSanadQuickWpfHost()
                {
                    DefaultSanadType = 1,
                    DefaultAccountId = _currentAccountId
                };

                receiptForm.StartPosition = FormStartPosition.CenterScreen;
                receiptForm.Text = "🧾 إثبات صرف سريع - " + _currentAccountName;
                receiptForm.Size = new Size(988, 487);

                if (MdiParent != null)
                {
                    receiptForm.MdiParent = MdiParent;
                    ((Control)receiptForm).Show();
                }
                else
                {
                    ((Control)receiptForm).Show();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "BtnQuickPayment_Click", "FrmInvoicePro", null, "فتح إثبات الصرف", null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("فشل في فتح إثبات الصرف");
            }
        }
    }

    /// <summary>
    /// Same as the payment handler, but with sanad type 2 and the receipt caption. It checks the
    /// same Cash:Payment permission key.
    /// </summary>
    private void OnQuickReceiptClick(object sender, EventArgs e)
    {
        CloseAccountFlyout();
        if (_currentAccountId > 0)
        {
            if (!PermissionUI.EnsureCanView("Cash:Payment", this))
            {
                return;
            }

            try
            {
                var receiptForm = new FrmSanadQuickWpfHost()
                {
                    DefaultSanadType = 2,
                    DefaultAccountId = _currentAccountId
                };

                receiptForm.StartPosition = FormStartPosition.CenterScreen;
                receiptForm.Text = "🧾 إثبات قبض سريع - " + _currentAccountName;
                receiptForm.Size = new Size(988, 487);

                if (MdiParent != null)
                {
                    receiptForm.MdiParent = MdiParent;
                    ((Control)receiptForm).Show();
                }
                else
                {
                    ((Control)receiptForm).Show();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "BtnQuickReceipt_Click", "FrmInvoicePro", null, "فتح إثبات القبض", null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("فشل في فتح إثبات القبض");
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure shows a warning and returns false. An
    /// invoice type must be set before anything else, because later steps convert it to an int.
    /// </summary>
    private bool ValidateInvoice()
    {
        if (LkpType.EditValue == null)
        {
            ShowWarningMessage("فضلاً ... أدخل  نوع الفاتورة");
            ShowEditorDeferred(LkpType);
            return false;
        }
        // When the cost center is not positive, a value is written into the lookup. It comes from
        // the flyout combo selection if that id is positive, otherwise from the current settings,
        // and finally 1. For example, with no selection and a setting of 0, the lookup becomes 1.
        if (LkpCostCenter != null && SafeConvert.ToInt(LkpCostCenter.EditValue) <= 0)
        {
            if (_headerWpfSurface?.MoreFlyout?.CboCostCenter?.SelectedItem is InvoiceGeneralLookupItem item
                && SafeConvert.ToInt(item.ID) > 0)
                LkpCostCenter.EditValue = SafeConvert.ToInt(item.ID);
            else
            {
                int defCc = AppSettings2.Default?.CurrentCostCenterID ?? 0;
                LkpCostCenter.EditValue = defCc > 0 ? defCc : 1;
            }
        }

        // After the defaulting above this is the remaining guard. The message depends on whether
        // the lookup is visible to the user.
        if (LkpCostCenter.EditValue == null)
        {
            ShowWarningMessage(LkpCostCenter.Visible ? "فضلاً ... أختر مركز التكلفة" : "مركز التكلفة غير محدد");
            ShowEditorDeferred(LkpCostCenter);
            return false;
        }

        // ValidateCostCenter also asks the project validator whether postings to this cost center
        // are allowed.
        if (!ValidateCostCenter())
        {
            return false;
        }
        int _invType = Convert.ToInt32(LkpType.EditValue);

        // Opening-goods and stock-issue invoices skip the account and pay-type checks here, and
        // also skip the negative-total check further down.
        if (_invType != InvoiceTypePolicy.OpeningGoods && _invType != InvoiceTypePolicy.StockIssue)
        {
            if (accountLookup.EditValue == null)
            {
                ShowWarningMessage("فضلاً ... أختر حساب العميل او الحساب النقدي");
                return false;
            }

            // Quotation-like and purchase-order-like order contexts do not need a pay type.
            if (!(_orderContext != null && (_orderContext.IsQuotationLike || _orderContext.IsPurchaseOrderLike)) && LkpPayType.EditValue == null)
            {
                ShowWarningMessage("فضلاً ... أختر  طريقة الدفع او القبض ");
                return false;
            }
        }

        // Adjustment types skip the cash-account and currency checks. ValidateCashAccount is given
        // the stored _payTypeId, not the lookup value.
        if (!IsAdjustmentInvoiceType(_invType))
        {
            if (!ValidateCashAccount(_payTypeId))
            {
                return false;
            }
            if (!ValidateCurrencies())
            {
                return false;
            }
        }

        // A resolved store id of zero or below fails.
        if (ResolveStoreId(LkpStore?.EditValue, true) <= 0)
        {
            ShowWarningMessage("فضلاً ... أختر المخزن/الموقع");
            return false;
        }

        // Selecting with CurrentRows leaves out deleted rows, so a grid that holds only deleted
        // rows counts as empty.
        if (Lines == null || Lines.Select("", "", DataViewRowState.CurrentRows).Length == 0)
        {
            ShowWarningMessage("يجب أن تحتوي الفاتورة على صنف واحد على الأقل");
            return false;
        }

        if (!ValidateLineItems(_invType))
        {
            return false;
        }

        // A negative total is rejected only for trading types, and a total of exactly zero passes.
        if (_invType != InvoiceTypePolicy.OpeningGoods && _invType != InvoiceTypePolicy.StockIssue && SafeConvert.ToDecimal(spTotalInvoice.EditValue) < 0)
        {
            ShowWarningMessage("لا يمكن أن يكون إجمالي الفاتورة أقل من صفر");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks that both the party account and the cash box accept the document currency. The base
    /// currency comes from the cached field, or from the currency UI when the field is not
    /// positive. A document currency of zero or below falls back to the base currency.
    /// </summary>
    private bool ValidateCurrencies()
    {
        if (IsAdjustmentInvoiceType(GetCurrentTypeId()))
        {
            return true;
        }
        int baseCurrencyId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
        int documentCurrencyId = GetDocumentCurrencyId();
        if (documentCurrencyId <= 0)
        {
            documentCurrencyId = baseCurrencyId;
        }
        // The account check is skipped when no account is chosen or its id is not positive.
        if (accountLookup.EditValue != null && Convert.ToInt32(accountLookup.EditValue) > 0)
        {
            int accountId = Convert.ToInt32(accountLookup.EditValue);
            if (!_accountCurrencyPolicy.CheckCurrency(accountId, documentCurrencyId, baseCurrencyId, out string accountMessage))
            {
                ShowWarningMessage(accountMessage);
                return false;
            }
        }
        // The cash box falls back to the settings value. For example, with _cashBoxId 0 and a
        // setting of 5, account 5 is checked; when both are 0 the check is skipped.
        int cashBoxId = _cashBoxId > 0 ? _cashBoxId : AppSettings2.Default.AccCashBoxID;
        if (cashBoxId > 0 && !_accountCurrencyPolicy.CheckCurrency(cashBoxId, documentCurrencyId, baseCurrencyId, out string cashBoxMessage))
        {
            ShowWarningMessage(cashBoxMessage);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Walks every row of the table and skips deleted ones. The line number in messages is i + 1
    /// over all rows, deleted ones included.
    /// </summary>
    private bool ValidateLineItems(int invoiceType)
    {
        for (int i = 0; i < Lines.Rows.Count; i++)
        {
            DataRow row = Lines.Rows[i];
            if (row.RowState == DataRowState.Deleted)
            {
                continue;
            }

            int itemId = SafeConvert.ToInt(row["Item_ID"]);
            // A row with no item id but a code or barcode is resolved through EnsureRowItem. A
            // failed lookup focuses the row and stops; on success the id is read again from the
            // row.
            if (itemId <= 0)
            {
                string itemCode = row.Table.Columns.Contains(Localization2.UiStrings.ItemCodeField()) ? (row[Localization2.UiStrings.ItemCodeField()]?.ToString() ?? string.Empty).Trim() : string.Empty;
                string barcode = row.Table.Columns.Contains("Barcode") ? (row["Barcode"]?.ToString() ?? string.Empty).Trim() : string.Empty;
                if (!string.IsNullOrWhiteSpace(itemCode) || !string.IsNullOrWhiteSpace(barcode))
                {
                    if (!EnsureRowItem(row, i, true))
                    {
                        FocusRowOnUi(row);
                        return false;
                    }
                    itemId = SafeConvert.ToInt(row["Item_ID"]);
                }
            }

            decimal quantity = SafeConvert.ToDecimal(row[Localization2.UiStrings.QuantityField()]);
            // A row still without an item after resolution is rejected.
            if (itemId == 0)
            {
                FocusRowOnUi(row);
                ShowWarningMessage(string.Format("لا يوجد معرف صنف صالح في السطر {0}", i + 1));
                return false;
            }
            // The quantity must be strictly positive, so zero fails as well as negative values.
            if (quantity <= 0m)
            {
                FocusRowOnUi(row);
                ShowWarningMessage(string.Format("الكمية غير صالحة في السطر {0}", i + 1));
                return false;
            }

            bool isService = SafeConvert.ToBoolean(row["IsService"]);
            decimal discount = SafeConvert.ToDecimal(row[Localization2.UiStrings.DiscountField()]);
            decimal itemCost = SafeConvert.ToDecimal(row["item_cost"]);
            decimal unitPrice = SafeConvert.ToDecimal(row["Unit_Price"]);

            // Opening goods: no service items and no discount. The price must equal the cost
            // within 0.0001, and the cost must not be negative. A price of 10.00005 against a cost
            // of 10 passes; a price of 10.001 fails.
            if (invoiceType == InvoiceTypePolicy.OpeningGoods)
            {
                if (isService)
                {
                    ShowWarningMessage(string.Format("لا يمكن استخدام صنف خدمي في السطر {0}", i + 1));
                    return false;
                }
                if (discount != 0m)
                {
                    ShowWarningMessage(string.Format("لا يُسمح بالخصم في السطر {0}", i + 1));
                    return false;
                }
                if (Math.Abs(unitPrice - itemCost) > 0.0001m)
                {
                    ShowWarningMessage(string.Format("يجب أن يساوي السعر التكلفة في السطر {0}", i + 1));
                    return false;
                }
                if (itemCost < 0m)
                {
                    ShowWarningMessage(string.Format("التكلفة سالبة في السطر {0}", i + 1));
                    return false;
                }
            }
            else if (invoiceType == InvoiceTypePolicy.StockIssue)
            {
                // Stock issue: no service items and no discount. The price only has to be
                // non-negative and is not compared with the cost.
                if (isService)
                {
                    ShowWarningMessage(string.Format("لا يمكن استخدام صنف خدمي في السطر {0}", i + 1));
                    return false;
                }
                if (discount != 0m)
                {
                    ShowWarningMessage(string.Format("لا يُسمح بالخصم في السطر {0}", i + 1));
                    return false;
                }
                if (unitPrice < 0m)
                {
                    ShowWarningMessage(string.Format("السعر سالب في السطر {0}", i + 1));
                    return false;
                }
            }
            else if (!isService && unitPrice < 0m)
            {
                ShowWarningMessage(string.Format("السعر سالب في السطر {0}", i + 1));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Applies only to sale and sale-return invoices. Each non-deleted, non-service row priced
    /// below its cost goes through CheckPermission, and the first refusal returns false. A price
    /// equal to the cost passes; a price of 8 against a cost of 10 triggers the check.
    /// </summary>
    private bool ValidateLinePermissions()
    {
        int typeId = GetCurrentTypeId();
        bool isSales = typeId == InvoiceTypePolicy.Sale;
        bool isSalesReturn = typeId == InvoiceTypePolicy.SaleReturn;
        if (!isSales && !isSalesReturn)
        {
            return true;
        }
        foreach (DataRow row in Lines.Rows)
        {
            if (row.RowState == DataRowState.Deleted || SafeConvert.ToBoolean(row["IsService"]))
            {
                continue;
            }
            decimal sellPrice = SafeConvert.ToDecimal(row["Unit_Price"]);
            decimal itemCost = SafeConvert.ToDecimal(row["item_cost"]);
            if (sellPrice < itemCost)
            {
                // The message names the item code when the row has one, and uses a generic subject
                // otherwise.
                string itemCode = Convert.ToString(row[Localization2.UiStrings.ItemCodeField()] ?? string.Empty);
                string subject = string.IsNullOrWhiteSpace(itemCode)
                    ? "صنف بسعر أقل من التكلفة"
                    : "الصنف " + itemCode + " سعره أقل من التكلفة";
                if (!CheckPermission(record => record.CanSellBelowCost, record => record.RequireSupervisorBelowCost, "بيع بأقل من التكلفة", subject, "يتطلب موافقة المشرف"))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// saveAndPrint is read as the initial request and overwritten with the dialog's chosen action.
    /// Form header fields change only when the method returns true. LastCashBoxId and
    /// _pendingPrintTemplateCode are written before the later permission checks, so they persist
    /// even when the method returns false.
    /// </summary>
    private bool ShowPaymentDialog(ref bool saveAndPrint)
    {
        try
        {
            if (!ValidateCostCenter())
            {
                return false;
            }
            // Builds the pay types and removes those not allowed for this sale type. An empty
            // result stops before the dialog opens.
            DataTable payTypes = BuildPayTypeTable();
            RemoveDisallowedSaleTypes(payTypes);
            if (payTypes.Rows.Count == 0)
            {
                ShowWarningMessage("لا توجد طرق دفع متاحة لهذه الفاتورة");
                return false;
            }
            // Loads the cash-box lookup only when it is missing or empty.
            if (xAccount.Dt_Get_LkpCashBox == null || xAccount.Dt_Get_LkpCashBox.Rows.Count == 0)
            {
                xAccount.Data_Get_LkpAcc_CashBox(true);
            }
            DataTable cashBoxes = xAccount.Dt_Get_LkpCashBox;
            bool isEdit = _isEditMode && _currentInvoiceId > 0;
            // Editing keeps the stored pay type. A new invoice uses the stored value if it is
            // non-zero, and otherwise the default from the table.
            int? initialPayTypeId = isEdit
                ? (int?)_payTypeId
                : (_payTypeId != 0 ? _payTypeId : GetDefaultPayType(payTypes));
            // Editing uses the stored cash box when it is positive; otherwise the accounting cash
            // box is used. A new invoice then takes the last saved cash box for its invoice type,
            // but only if that box is still in the list.
            int? initialCashBoxId = isEdit && _cashBoxId > 0 ? _cashBoxId : GetAccountingCashBoxId();
            if (!isEdit)
            {
                int savedCashBoxId = LoadIntSetting("LastCashBoxId", GetCurrentTypeId());
                if (savedCashBoxId > 0 && ContainsItemId(cashBoxes, savedCashBoxId))
                {
                    initialCashBoxId = savedCashBoxId;
                }
            }

            // With no permission record, pay type, discount, expenses, tax and additions are all
            // editable, but the cash box cannot be changed.
            bool canChangePayType = _permissionRecord == null || _permissionRecord.CanChangePayTypeAfterSave;
            bool canChangeCashBox = _permissionRecord != null && _permissionRecord.CanChangeCashAccount;
            bool canDiscount = _permissionRecord == null || _permissionRecord.CanDiscountHeader;
            bool canExpenses = _permissionRecord == null || _permissionRecord.CanSetExpenses;
            bool canTax = _permissionRecord == null || _permissionRecord.CanSetTax;
            bool canAdditions = _permissionRecord == null || _permissionRecord.CanSetAdditions;

            // When the cash box is locked, the initial box is forced. The order is the stored box
            // when editing, then the settings box, then the accounting box.
            if (!canChangeCashBox)
            {
                if (isEdit && _cashBoxId > 0)
                {
                    initialCashBoxId = _cashBoxId;
                }
                else if (AppSettings2.Default.AccCashBoxID > 0)
                {
                    initialCashBoxId = AppSettings2.Default.AccCashBoxID;
                }
                else
                {
                    initialCashBoxId = GetAccountingCashBoxId();
                }
            }

            // Header VAT is recalculated before the dialog opens, and cancelling that step aborts.
            RecalculateHeaderVat(out bool cancelled);
            if (cancelled)
            {
                return false;
            }

            bool isSaleInvoice = IsSalesLikeType(GetCurrentTypeId());
            int expensesBearerId = _hdrExpensesBearerId;
            CurrencyInfo currencyInfo = BuildCurrencyInfo();
            MelroliaInvoicePaymentCurrencyContext currencyContext = BuildPaymentCurrencyContext(currencyInfo);
            // Withholding editing follows the tax permission, and the paid amount is always
            // editable. CheckApprovalContext is passed in so the dialog can request approvals.
            MelroliaInvoicePaymentDialogResult result = MelroliaInvoicePaymentDialogRouter.Show(new MelroliaInvoicePaymentDialogContext()
            {
                Owner = this,
                SourceForm = "FrmInvoicePro",
                IsDarkMode = IsDarkSkin(),
                IsSaveAndPrintRequest = saveAndPrint,
                TotalAmount = SafeConvert.ToDecimal(spTotalInvoice.EditValue),
                CustomerName = ((Control)txtAccName).Text,
                InvoiceCode = GetInvoiceCode(),
                InvoiceType = GetCurrentTypeId(),
                IsSaleInvoice = isSaleInvoice,
                IsCashParty = IsCashPartyAccount(),
                IsEditMode = isEdit,
                CurrentInvoiceId = _currentInvoiceId,
                InitialPayTypeId = initialPayTypeId,
                InitialPayTypeText = GetPayTypeLabel(initialPayTypeId.GetValueOrDefault(_payTypeId)),
                CashBoxesSource = cashBoxes,
                InitialCashBoxId = initialCashBoxId,
                InitialDiscount = _hdrDiscount,
                InitialDiscountPercent = _hdrDiscountPercent,
                InitialExpenses = _hdrExpenses,
                InitialExpensesBearerId = expensesBearerId,
                InitialAdditions = _hdrAdditions,
                InitialTaxAmount = _hdrTaxAmount,
                InitialWithholdingAmount = _hdrWithholdingAmount,
                InitialWithholdingPercent = _hdrWithholdingPercent,
                InitialPaid = _hdrPaid,
                CanChangeCashBox = canChangeCashBox,
                CanEditDiscount = canDiscount,
                CanEditExpenses = canExpenses,
                CanEditTax = canTax,
                CanEditWithholding = canTax,
                CanEditAdditions = canAdditions,
                CanEditPaid = true,
                ApprovalInterceptor = CheckApprovalContext,
                Currency = currencyContext
            });
            if (result == null || !result.Accepted)
            {
                return false;
            }

            // The template code is trimmed and kept only for save-and-print; otherwise it is
            // cleared.
            saveAndPrint = result.Action == MelroliaInvoicePaymentAction.SaveAndPrint;
            _pendingPrintTemplateCode = saveAndPrint ? (result.RequestedPrintTemplateCode ?? string.Empty).Trim() : string.Empty;
            // The pay type falls back from the dialog's selection to the initial pay type, then to
            // the stored one.
            int payTypeId = result.SelectedPayTypeId.GetValueOrDefault(initialPayTypeId.GetValueOrDefault(_payTypeId));
            // An unlisted pay type is rejected except for adjustment types, quotation or
            // purchase-order contexts, and edits that keep the stored pay type. Editing an invoice
            // whose unchanged pay type is no longer offered therefore passes.
            if (!IsAdjustmentInvoiceType(GetCurrentTypeId())
                && (_orderContext == null || (!_orderContext.IsQuotationLike && !_orderContext.IsPurchaseOrderLike))
                && !ContainsPayType(payTypes, payTypeId)
                && (!isEdit || payTypeId != _payTypeId))
            {
                ShowWarningMessage("طريقة الدفع " + GetPayTypeLabel(payTypeId) + " غير متاحة لهذه الفاتورة");
                return false;
            }

            int cashBoxId = result.SelectedCashBoxId;
            // The chosen box is remembered only for new invoices by users allowed to change it.
            if (!isEdit && canChangeCashBox)
            {
                SaveSetting("LastCashBoxId", cashBoxId);
            }
            decimal discount = result.Discount;
            decimal expenses = result.Expenses;
            int bearerId = result.ExpensesBearerId;
            decimal additions = result.Additions;
            decimal taxAmount = result.TaxAmount;
            decimal paid = result.Paid;
            decimal net = result.Net;
            decimal remaining = result.Remaining;

            // A locked cash box overrides the dialog's choice using the same order as above. The
            // box becomes 0 when no accounting cash box exists.
            if (!canChangeCashBox)
            {
                if (isEdit && _cashBoxId > 0)
                {
                    cashBoxId = _cashBoxId;
                }
                else if (AppSettings2.Default.AccCashBoxID > 0)
                {
                    cashBoxId = AppSettings2.Default.AccCashBoxID;
                }
                else
                {
                    cashBoxId = GetAccountingCashBoxId().GetValueOrDefault();
                }
            }

            // These checks compare against the previous header values, so an unchanged value
            // passes even without the permission.
            if (!canDiscount && discount != _hdrDiscount)
            {
                ShowWarningMessage("لا تملك صلاحية إضافة جماعي/خصم في هذه الفاتورة");
                return false;
            }
            if (!canExpenses && expenses != _hdrExpenses)
            {
                ShowWarningMessage("لا تملك صلاحية إضافة مصاريف في هذه الفاتورة");
                return false;
            }
            if (!canAdditions && additions != _hdrAdditions)
            {
                ShowWarningMessage("لا تملك صلاحية إضافة إضافات في هذه الفاتورة");
                return false;
            }
            if (isEdit && !canChangePayType && payTypeId != _payTypeId)
            {
                ShowWarningMessage("لا تملك صلاحية تغيير طريقة الدفع بعد الحفظ");
                return false;
            }
            // This check is skipped when neither the stored box nor the settings box is positive.
            int defaultCashBoxId = _cashBoxId > 0 ? _cashBoxId : AppSettings2.Default.AccCashBoxID;
            if (!canChangeCashBox && cashBoxId != defaultCashBoxId && defaultCashBoxId > 0)
            {
                ShowWarningMessage("لا تملك صلاحية تغيير الخزينة");
                return false;
            }
            // CheckCreditSale can change the pay type, paid and remaining amounts through ref, so
            // ValidateCashAccount sees the adjusted pay type.
            if (!CheckCreditSale(ref payTypeId, ref paid, ref remaining, net))
            {
                return false;
            }
            if (!ValidateCashAccount(payTypeId))
            {
                return false;
            }

            // Dialog splits are copied and converted to base currency. Pay type 2 or a paid amount
            // of zero or below clears them. When no valid split remains, a single cash split for
            // the full paid amount is built on the chosen box and run through the same conversion.
            _currentPaymentSplits = CopyPaymentSplits(result.PaymentSplits, currencyContext);
            if (payTypeId == 2 || paid <= 0m)
            {
                _currentPaymentSplits = new List<InvoicePaymentSplit>();
            }
            else if ((_currentPaymentSplits == null || _currentPaymentSplits.Count == 0) && cashBoxId > 0 && paid > 0m)
            {
                _currentPaymentSplits = CopyPaymentSplits(new InvoicePaymentSplit[]
                {
                    new InvoicePaymentSplit()
                    {
                        CashBoxID = cashBoxId,
                        SettlementAccountID = cashBoxId,
                        Amount = paid,
                        PayMethod = Localization2.UiStrings.DefaultCustomerName(),
                        MethodKind = "Cash",
                        IsCashDrawer = true,
                        SettlementStatus = "Settled"
                    }
                }, currencyContext);
            }

            // All header fields are written together, only after every check has passed. Additions
            // are kept only for sales-like types and set to 0 otherwise.
            _payTypeId = payTypeId;
            _cashBoxId = cashBoxId;
            _hdrDiscount = discount;
            _hdrDiscountPercent = result.DiscountPercent;
            _hdrExpenses = expenses;
            _hdrExpensesBearerId = bearerId;
            _hdrAdditions = IsSalesLikeType(GetCurrentTypeId()) ? additions : 0m;
            _hdrTaxAmount = taxAmount;
            _hdrWithholdingAmount = result.WithholdingAmount;
            _hdrWithholdingPercent = result.WithholdingPercent;
            _hdrPaid = paid;
            _hdrNet = net;
            _hdrRemaining = remaining;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is logged and shown as a friendly warning. The header fields above are
            // not written in that case.
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "ShowPaymentDialog", "FrmInvoicePro", null, "فتح نافذة الدفع", null, null, null, MelroliaErrorSeverity.Error);
            ShowWarningMessage(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر فتح نافذة الدفع", MelroliaErrorCategory.Business));
            return false;
        }
    }

    /// <summary>
    /// A null lookup or value counts as 0, and zero or below fails. The validator rejects a cost
    /// center by throwing InvalidOperationException. Other exception types are not caught here.
    /// </summary>
    private bool ValidateCostCenter()
    {
        int costCenterId = SafeConvert.ToInt(LkpCostCenter?.EditValue ?? (object)0);
        if (costCenterId <= 0)
        {
            ShowWarningMessage("فضلاً ... اختر مركز التكلفة");
            return false;
        }

        try
        {
            _projectCostCenterValidator.EnsureCanPostToCostCenter(costCenterId);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            ShowWarningMessage(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "لا يمكن الترحيل على مركز التكلفة المحدد", MelroliaErrorCategory.Validation));
            return false;
        }
    }

    /// <summary>
    /// A null info is rebuilt. A document currency of zero or below becomes 1, a non-positive base
    /// currency takes the document currency, and a non-positive rate becomes 1. For example, 0, 0
    /// and 0 become document 1, base 1 and rate 1. Symbols are preferred over codes when not blank.
    /// </summary>
    private MelroliaInvoicePaymentCurrencyContext BuildPaymentCurrencyContext(CurrencyInfo info)
    {
        info = info ?? BuildCurrencyInfo();
        int documentCurrencyId = info.DocumentCurrencyId <= 0 ? 1 : info.DocumentCurrencyId;
        return new MelroliaInvoicePaymentCurrencyContext()
        {
            DocumentCurrencyId = documentCurrencyId,
            BaseCurrencyId = info.BaseCurrencyId <= 0 ? documentCurrencyId : info.BaseCurrencyId,
            ExchangeRate = info.ExchangeRate <= 0m ? 1m : info.ExchangeRate,
            DocumentCurrencyCode = !string.IsNullOrWhiteSpace(info.DocumentCurrencySymbol) ? info.DocumentCurrencySymbol : info.DocumentCurrencyCode,
            BaseCurrencyCode = !string.IsNullOrWhiteSpace(info.BaseCurrencySymbol) ? info.BaseCurrencySymbol : info.BaseCurrencyCode,
            DocumentCurrencyName = info.DocumentCurrencyName ?? string.Empty,
            BaseCurrencyName = info.BaseCurrencyName ?? string.Empty
        };
    }

    /// <summary>
    /// Returns a new list and never changes the input. Null splits are skipped. The account is the
    /// settlement account when positive, otherwise the cash box, and both ids on the copy are set
    /// to it. For example, settlement 0 with cash box 7 gives 7 for both.
    /// </summary>
    private List<InvoicePaymentSplit> CopyPaymentSplits(IEnumerable<InvoicePaymentSplit> splits, MelroliaInvoicePaymentCurrencyContext currency)
    {
        List<InvoicePaymentSplit> copies = new List<InvoicePaymentSplit>();
        foreach (InvoicePaymentSplit split in splits ?? Enumerable.Empty<InvoicePaymentSplit>())
        {
            if (split == null)
            {
                continue;
            }
            int accountId = split.SettlementAccountID > 0 ? split.SettlementAccountID : split.CashBoxID;
            // Amounts are converted with ToBase when a currency context is given and used as-is
            // otherwise. A split with no account, or a converted amount of zero or below, is
            // dropped.
            decimal amount = currency == null ? split.Amount : currency.ToBase(split.Amount);
            if (accountId <= 0 || amount <= 0m)
            {
                continue;
            }
            decimal fee = currency == null ? split.FeeAmount : currency.ToBase(split.FeeAmount);
            // The copy takes the effective net settlement amount, converted like the other
            // amounts. A blank status becomes Settled and null strings become empty.
            decimal netSettlement = currency == null ? split.EffectiveNetSettlementAmount : currency.ToBase(split.EffectiveNetSettlementAmount);
            copies.Add(new InvoicePaymentSplit()
            {
                CashBoxID = accountId,
                SettlementAccountID = accountId,
                CashBoxName = split.CashBoxName ?? string.Empty,
                Amount = amount,
                PayMethod = split.PayMethod ?? string.Empty,
                Notes = split.Notes ?? string.Empty,
                PaymentMethodID = split.PaymentMethodID,
                MethodKind = split.MethodKind ?? string.Empty,
                IsCashDrawer = split.IsCashDrawer,
                ReferenceNo = split.ReferenceNo ?? string.Empty,
                TerminalNo = split.TerminalNo ?? string.Empty,
                ChequeNo = split.ChequeNo ?? string.Empty,
                ChequeDueDate = split.ChequeDueDate,
                FeeAmount = fee,
                NetSettlementAmount = netSettlement,
                SettlementStatus = string.IsNullOrWhiteSpace(split.SettlementStatus) ? "Settled" : split.SettlementStatus,
                ShiftID = split.ShiftID
            });
        }
        return copies;
    }
}
