/*
 * Applies an invoice fetched by a background worker to the form, and holds helpers for read-only
 * viewing, duplicate-line removal, table cloning, stock checks and row lookups.
 * LoadInvoiceCompleted runs on the worker's completion event. It stops early on cancellation,
 * errors, worker-reported failures, an empty result or a cost-center denial, and resets
 * _loadingInvoice on each of these exits. Otherwise it fills the header controls and cached header
 * totals, copies the detail rows into xInvoice.Dt_Details, binds the grid and recalculates totals.
 * It keeps _init and _loadingInvoice set to true while it does this. Stock validation delegates to
 * InvoiceInventoryValidationService and can ask for supervisor approval when stock would go
 * negative.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraGrid.Columns;
using D = global::Localization2.UiStrings;
using Loc = global::Messages.MessageTexts;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        #region ExecuteInvoiceLoading
        private void LoadInvoiceCompleted(object s, RunWorkerCompletedEventArgs e)
        {
            UseWaitCursor = false;
            // Cancellation is checked first, then a thrown worker exception, then the error type
            // recorded by the worker. No result data is read until all three have passed.
            if (e.Cancelled) { _loadingInvoice = false; return; }
            if (e.Error != null) { MelroliaErrorHandling.ShowErrorAlert(e.Error, "عرض فاتورة", this, MelroliaErrorCategory.Business, Loc.Invoice_LoadOperation()); _loadingInvoice = false; return; }
            // إذا كان لدينا خطأ محدد من العامل الخلفي، اعرض الرسالة المناسبة واخرج.
            if (_loadErrType != LoadInvErrorType.None)
            {
                switch (_loadErrType)
                {
                    case LoadInvErrorType.NoPermission: ShowInfoMessage(D.Permission_NoPermission()); break;
                    // An empty invoice number uses the worker's own message when it set one, and
                    // falls back to the generic enter-or-select text otherwise.
                    case LoadInvErrorType.EmptyInvoiceNumber: ShowInfoMessage(string.IsNullOrWhiteSpace(_loadErrorMessage) ? Loc.Invoice_EnterOrSelectNumber() : _loadErrorMessage); break;
                    case LoadInvErrorType.InvoiceNotFoundBySearch: ShowWarningMessage(Loc.Invoice_NotFoundBySearch()); break;
                    case LoadInvErrorType.InvoiceNotFoundByNumber: ShowWarningMessage(Loc.Invoice_NotFoundByNumber()); break;
                    default: ShowInfoMessage(Loc.Invoice_GenericLoadFailed()); break;
                }
                _loadingInvoice = false;
                return;
            }
            // The result is read dynamically and is expected to expose Header and Details tables.
            // If either is missing or is not a DataTable, the "as" casts give null.
            dynamic data = e.Result;
            if (data == null) { ShowInfoMessage(Loc.Invoice_NoLoadResult()); _loadingInvoice = false; return; }
            var h = data.Header as DataTable;
            var d = data.Details as DataTable;
            if (h == null || h.Rows.Count == 0) { ShowWarningMessage(Loc.Invoice_NotFound()); _loadingInvoice = false; return; }
            // A missing or empty details table becomes an empty DataTable, so a header-only
            // invoice still loads with no lines.
            if (d == null || d.Rows.Count == 0) d = new DataTable();
            var row = h.Rows[0];
            // Cost-center checks run only when the form is scoped. A missing CostID column or a
            // DBNull value is passed on as null to CanAccessCenter, which decides whether such an
            // invoice is allowed.
            if (MelroliaCostCenterScope.IsLockedForForm(FormID))
            {
                int? invoiceCostCenterId = !row.Table.Columns.Contains(D.CostID_Column()) || row[D.CostID_Column()] == DBNull.Value
                    ? (int?)null
                    : SafeConvert.ToInt(row[D.CostID_Column()]);
                if (!MelroliaCostCenterScope.CanAccessCenter(invoiceCostCenterId, FormID, true))
                {
                    ShowWarningMessage(Loc.Invoice_CostCenterNoAccess());
                    _loadingInvoice = false;
                    return;
                }
            }
            // Both flags stay true until the finally block below resets them, including when
            // population throws part way.
            _loadingInvoice = true; _init = true;
            try
            {
                if (_isFiscalYearClosed)
                {
                    ShowWarningMessage(Loc.Invoice_FiscalClosed());
                }
                originalInvoiceType = SafeConvert.ToInt(row[D.InvoiceType_Column()]);
                xInvoice.InvoiceID = SafeConvert.ToInt(row[D.InvoiceID_Column()]);
                xInvoice.TrackLoadedVersion(row);
                xInvoice.InvoiceRef = 0;
                // InvoiceRef stays 0 if the column is DBNull or holds anything Convert.ToInt64
                // rejects, because the exception is swallowed.
                try { xInvoice.InvoiceRef = Convert.ToInt64(row[D.InvoiceRef_Column()]); } catch (Exception) { }
                // Initialize cached state
                _currentInvoiceId = xInvoice.InvoiceID;
                _isEditMode = true;
                LoadMasterData();
                SetOriginInvoiceFromRow(row);
                LoadInstallmentPlan(row);
                ApplyCurrencyFromRow(row);
                _payTypeId = SafeConvert.ToInt(row[D.PayTypeID_Column()]);
                // Stored pay types 3, 4 and 5 are turned into an order sale mode plus a regular
                // pay type. For type 3 the regular type is worked out from the amount paid. For
                // example, with a total of 500: paid 0 gives 2, paid 200 gives 1, and paid 500 or
                // more gives 0.
                if (_payTypeId == 3)
                {
                    if (_orderContext == null) _orderContext = new InvoiceOrderContextData();
                    _orderContext.SaleMode = InvoiceSaleMode.Delivery;
                    decimal totalDeliveryAmount = SafeConvert.ToDecimal(row[D.BeforDiscountTotal_Column()]);
                    decimal deliveryPaid = SafeConvert.ToDecimal(row[D.Paid_Column()]);
                    _payTypeId = deliveryPaid <= 0m ? 2 : (deliveryPaid < totalDeliveryAmount ? 1 : 0);
                }
                else if (_payTypeId == 4)
                {
                    if (_orderContext == null) _orderContext = new InvoiceOrderContextData();
                    _orderContext.SaleMode = InvoiceSaleMode.Quotation;
                    // Quotations and purchase orders (stored types 4 and 5) are both shown with
                    // pay type 2, whatever amount was paid.
                    _payTypeId = 2;
                }
                else if (_payTypeId == 5)
                {
                    if (_orderContext == null) _orderContext = new InvoiceOrderContextData();
                    _orderContext.SaleMode = InvoiceSaleMode.PurchaseOrder;
                    _payTypeId = 2;
                }
                if (LkpPayType != null) LkpPayType.EditValue = _payTypeId;
                // CostCenter — legacy invoices missing or NULL CostID → default to user's current cost center
                int loadedCostCenterId = row.Table.Columns.Contains(D.CostID_Column()) ? SafeConvert.ToInt(row[D.CostID_Column()]) : 0;
                // Cost-center fallback chain: the invoice's own CostID if it is positive, then the
                // current cost center from app settings, then 1. A row with CostID 0 and no
                // setting therefore shows cost center 1.
                if (loadedCostCenterId <= 0)
                {
                    loadedCostCenterId = global::App.AppSettings2.Default?.CurrentCostCenterID ?? 0;
                    if (loadedCostCenterId <= 0)
                    {
                        loadedCostCenterId = 1;
                    }
                }
                LkpCostCenter.EditValue = loadedCostCenterId;
                _cashBoxId = SafeConvert.ToInt(row[D.CashBoxID_Column()]);
                _hdrExpensesBearerId = GetExpensesBearerId(row);
                // Each header amount is read through GetDecimalWithForeignFallback. It is given
                // the primary column name plus alternative column names, because header rows may
                // carry different column sets.
                decimal hdrItemsTotal = GetDecimalWithForeignFallback(row, D.BeforDiscountTotal_Column(), new[] { D.ItemTotalPrice(), D.ItemTotalPriceForeign() });
                _hdrDiscount = GetDecimalWithForeignFallback(row, D.Discount_Column(), new[] { D.DiscountValue() });
                _hdrDiscountPercent = row.Table.Columns.Contains(D.DiscountPercent_Column()) && row[D.DiscountPercent_Column()] != DBNull.Value ? (decimal?)SafeConvert.ToDecimal(row[D.DiscountPercent_Column()]) : null;
                _hdrExpenses = GetDecimalWithForeignFallback(row, D.OtherExpenses_Column(), new[] { D.OtherExpenseValue() });
                _hdrAdditions = GetDecimalWithForeignFallback(row, D.OtherAdditions_Column(), new[] { D.OtherAdditionValue() });
                _hdrTaxAmount = GetDecimalWithForeignFallback(row, D.TotalTaxes_Column(), new[] { D.TotalTaxesValue() });
                _hdrWithholdingAmount = GetDecimalWithForeignFallback(row, D.WithholdingDiscount_Column(), new[] { D.WithholdingDiscountValue() });
                _hdrWithholdingPercent = row.Table.Columns.Contains(D.WithholdingDiscountPercent()) && row[D.WithholdingDiscountPercent()] != DBNull.Value ? (decimal?)SafeConvert.ToDecimal(row[D.WithholdingDiscountPercent()]) : null;
                _hdrPaid = GetDecimalWithForeignFallback(row, D.Paid_Column(), new[] { D.PaidValue(), D.PaidForeignValue() });
                _hdrRemaining = GetDecimalWithForeignFallback(row, D.Remaining_Column(), new[] { D.RemainingValue(), D.RemainingForeignValue() });
                // Whether expenses count toward net is decided from the invoice type and the
                // expenses bearer. The net is then rebuilt from the stored components rather than
                // read as a single stored value.
                bool hdrExpensesAdd = ShouldIncludeExpenses(SafeConvert.ToInt(row[D.InvoiceType_Column()]), _hdrExpensesBearerId, false);
                _hdrNet = ComputeNetAmount(hdrItemsTotal, _hdrDiscount, _hdrAdditions, _hdrExpenses, _hdrTaxAmount, hdrExpensesAdd);
                // Remaining is recomputed, which overwrites the value read above, and clamped at
                // zero. For example, net 1000, withholding 50 and paid 1200 give -250, which is
                // stored as 0.
                _hdrRemaining = _hdrNet - _hdrWithholdingAmount - _hdrPaid;
                if (_hdrRemaining < 0) _hdrRemaining = 0;
                deDate.EditValue = SafeConvert.ToDateTime(row[D.D_Date_Column()]);
                txtInvoiceNo.Text = row[D.InvoiceNo_Column()]?.ToString() ?? D.EmptyValueText();
                LkpType.EditValue = row[D.InvoiceType_Column()];
                accountLookup.EditValue = row[D.AccID_Column()];
                // Price Tier — قراءة الفئة المخزّنة في الفاتورة
                int loadedPriceTier = row.Table.Columns.Contains(D.PriceTierID_Column()) && row[D.PriceTierID_Column()] != DBNull.Value
                    ? NormalizeTier(SafeConvert.ToInt(row[D.PriceTierID_Column()]))
                    : 0;
                // Only a normalized tier from 1 to 4 counts as stored on the invoice. Anything
                // else falls to the else branch, which takes the tier from the account or from the
                // global default.
                if (loadedPriceTier >= 1 && loadedPriceTier <= 4)
                {
                    // The tier in force before the first loaded invoice is saved once. Later loads
                    // keep that first saved value, because HasValue is already true.
                    if (!_sessionTierBeforeLoadedInvoice.HasValue)
                        _sessionTierBeforeLoadedInvoice = _globalDefaultTier;

                    _currentTier = loadedPriceTier;
                    _globalDefaultTier = loadedPriceTier;
                    // عند تحميل فاتورة: نطبّق فئتها بدون أي MessageBox حتى لو تختلف عن الموظف أو الحساب.
                    // نعتبر الفئة مُغيَّرة يدوياً إذا اختلفت عن الموظف أو الحساب.
                    int employeeTier = accountLookup.EditValue != null ? ResolveSaleMode(false) : 0;
                    // The tier is flagged as user-overridden when it differs from the tier
                    // resolved for the account. With no account selected the resolved tier is 0,
                    // so any valid stored tier counts as overridden.
                    _priceTierOverriddenByUser = (employeeTier != loadedPriceTier);

                    // _init is forced to true around the lookup assignment, and its earlier value
                    // is put back in finally even if setting EditValue throws.
                    bool prev = _init; _init = true;
                    try { if (LkpDefaultPriceType != null) LkpDefaultPriceType.EditValue = loadedPriceTier; }
                    finally { _init = prev; }
                }
                else
                {
                    // فاتورة بلا فئة صالحة: نعتمد فئة الحساب أو الفئة العامة.
                    if (accountLookup.EditValue != null)
                        _currentTier = GetInvoiceSaleMode();
                    else
                        _currentTier = _globalDefaultTier;
                }
                txtAddress.Text = GetFirstColumnText(row, new[] { D.AddressName(), D.AddressNameCol() });
                txtPhone.Text = GetFirstColumnText(row, new[] { D.Phone_Column(), D.PhoneCol() });
                txtAccName.Text = GetFirstColumnText(row, new[] { D.AccName_Column(), D.AccNameCol() });
                txtNote.Text = row[D.Note_Column()]?.ToString() ?? D.EmptyValueText();
                // The account section and the recorded original quantities are reset before new
                // lines arrive. AcceptChanges then marks the loaded detail rows as unchanged.
                ResetAccountSection(true);
                ClearOriginalQuantities();
                d.AcceptChanges();
                if (d.Rows.Count > 0)
                {
                    try
                    {
                        // A failure while loading line amounts is logged and shown, then rethrown.
                        // The rethrow sends control to the outer catch, which stops the rest of
                        // the load, and the finally block still clears the flags.
                        LoadLineAmounts(d);
                    }
                    catch (Exception lineEx)
                    {
                        MelroliaErrorHandling.TryLogException(lineEx, MelroliaErrorCategory.Business, Loc.Invoice_LineAmountsLoadFailedLog(), FormID, null, Loc.Invoice_LineAmountsLoadOperation(), null, null, null, MelroliaErrorSeverity.Error);
                        xClsMain.ShowErrorAlert(Loc.Invoice_LineAmountsLoadFailed());
                        throw;
                    }
                }
                ClearInspectorState();
                // A fresh details table is built and its schema checked before any loaded rows are
                // copied in, so the copy below matches columns against that schema.
                xInvoice.Data_Get_NewInvoiceDetails();
                EnsureAdvancedInvoiceReady();
                EnsureLineSchema();
                // Loaded rows are copied column by column, and only columns whose names exist in
                // Dt_Details are copied; extra columns from the query are dropped. Stock is
                // reserved for each copied row against that row's own store ID.
                foreach (DataRow r in d.Rows) { if (r.RowState != DataRowState.Deleted) { DataRow nr = xInvoice.Dt_Details.NewRow(); foreach (DataColumn c in d.Columns) { if (xInvoice.Dt_Details.Columns.Contains(c.ColumnName)) { nr[c.ColumnName] = r[c.ColumnName]; } } xInvoice.Dt_Details.Rows.Add(nr); ReserveStockForRow(nr, SafeConvert.ToInt(nr[D.LStoreID_Column()])); } }
                // عرض المخزن من الفاتورة في الـ Header lookup
                if (LkpStore != null && xInvoice.Dt_Details.Rows.Count > 0)
                {
                    // The header store lookup shows the store of the first detail line, and only
                    // when that ID is positive.
                    int invStore = SafeConvert.ToInt(xInvoice.Dt_Details.Rows[0][D.LStoreID_Column()]);
                    if (invStore > 0) LkpStore.EditValue = invStore;
                }
                PrefetchUnitLookups(xInvoice.Dt_Details);
                // The grid is bound before currency defaults and the second round of schema
                // checks. These later steps run on the bound table, so the grid shows their
                // changes.
                gridControl.DataSource = xInvoice.Dt_Details;
                MelroliaGridDecimalFormatHelper.ApplySmartDecimalFormat(InvoiceView);
                ApplyCurrencyDefaultsToRows(xInvoice.Dt_Details);
                EnsureAdvancedInvoiceReady();
                EnsureLineSchema();
                RefreshInvoiceLines(h, xInvoice.Dt_Details);
                EnsureNetAmountColumn();
                RecalculateGridRows();
                gridView.RefreshData();
                RecalculateInvoiceTotal();
                // The form is marked clean only after every recalculation, so the clean baseline
                // includes the recalculated line and total values.
                MarkClean();
                UpdateDeleteButtonState();
                if (_isFiscalYearClosed)
                {
                    // Read-only state for a closed fiscal year is posted with BeginInvoke. It
                    // therefore runs after this handler, and its finally block, have finished.
                    BeginInvoke(new Action(ApplyReadOnlyStateAfterLoad));
                }
            }
            catch (Exception e35) { MelroliaErrorHandling.TryLogException(e35, MelroliaErrorCategory.Business, "فشل ضبط بيانات الفاتورة المحملة في الواجهة", FormID, null, "ضبط بيانات الفاتورة المحملة في الواجهة", null, null, null, MelroliaErrorSeverity.Error); ShowInfoMessage(Loc.Invoice_ParseFailed()); }
            finally { _init = false; _loadingInvoice = false; }

            // مزامنة الواجهات الهجينة وبيانات الحساب مع الفاتورة المحمّلة.
            try
            {
                // Hybrid view sync and the account-details refresh run outside the loading flags.
                // Any exception here is discarded, so it cannot undo the invoice that has already
                // been applied.
                SyncAllToHybridWpf();
                QueueHostHeightUpdate();
                int loadedAccountId = SafeConvert.ToInt(accountLookup?.EditValue);
                if (loadedAccountId > 0)
                {
                    // Account details are requested only for a positive account ID; an empty or
                    // zero lookup value skips the request.
                    LoadAccountDetailsAsync(loadedAccountId);
                }
            }
            catch { }

            ShowPlainMessage(Loc.Invoice_Loaded());
        }
        #endregion

        /// <summary>
        /// Makes the header controls read-only but leaves them enabled, so their values stay
        /// readable and selectable. The grid is made non-editable and unfocusable for every column.
        /// </summary>
        private void ApplyReadOnlyState()
        {
            LkpType.Properties.ReadOnly = true; LkpType.Enabled = true;
            accountLookup.Properties.ReadOnly = true; accountLookup.Enabled = true;
            LkpStore.Properties.ReadOnly = true; LkpStore.Enabled = true;
            LkpCostCenter.Properties.ReadOnly = true; LkpCostCenter.Enabled = true;
            LkpPayType.Properties.ReadOnly = true; LkpPayType.Enabled = true;
            deDate.Properties.ReadOnly = true; deDate.Enabled = true;
            txtNote.Properties.ReadOnly = true; txtNote.Enabled = true;
            txtItem.Properties.ReadOnly = true; txtItem.Enabled = true;
            txtInvoiceNo.Properties.ReadOnly = true; txtAccName.Properties.ReadOnly = true; txtAddress.Properties.ReadOnly = true;
            txtPhone.Properties.ReadOnly = true; spPrevBalance.Properties.ReadOnly = true;
            gridView.OptionsBehavior.ReadOnly = true; gridView.OptionsBehavior.Editable = false;
            gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView.OptionsSelection.EnableAppearanceFocusedRow = true;
            foreach (GridColumn col in gridView.Columns) { col.OptionsColumn.AllowEdit = false; col.OptionsColumn.AllowFocus = false; col.OptionsColumn.ReadOnly = true; }
            // Save and Delete stay visible but are disabled. Printing stays enabled.
            btnSave.Enabled = false;
            btnSave.Visible = true;
            btnDelete.Enabled = false;
            btnDelete.Visible = true;
            chkPrint.Enabled = true;
            // The permission record is replaced with one that denies add, edit, delete, line
            // delete, price change, line discount and gift. Later permission checks on this form
            // see these denials.
            _permissionRecord = new PermissionRecord { CanAdd = false, CanEdit = false, CanDelete = false, CanDeleteInvoiceLine = false, CanChangePrice = false, CanDiscountLine = false, CanGift = false };
            BackColor = Color.FromArgb(255, LiveItemSearchDelayMs, LiveItemSearchDelayMs);
            gridControl.BackColor = Color.FromArgb(255, 250, 250);
            // The view-mode suffix is appended only when the title does not already contain the
            // view-mode text, so repeated calls do not keep lengthening it.
            if (!Text.Contains(Loc.Invoice_ViewModeSuffix()))
            {
                Text = Text + Loc.Invoice_ViewModeTitleSuffix();
            }
        }

        #region RemoveDuplicateRows

        /// <summary>
        /// حذف الصفوف المكررة بنفس الوحدة والمخزن من جدول معيّن
        /// </summary>
        private void RemoveDuplicateRows(DataTable table)
        {
            // A null table or an empty table is left as is.
            if (table == null || table.Rows.Count == 0) return;
            HashSet<string> seen = new HashSet<string>();
            List<DataRow> toRemove = new List<DataRow>();

            foreach (DataRow r in table.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // Rows are keyed by unit ID plus store ID, and the first row with a key is kept.
                // For example, rows (unit 5, store 1), (5, 1), (5, 2) lose only the second row.
                string key = string.Format(Loc.Invoice_DuplicateKeyFormat(), r[D.UnitIdField()], r[D.LStoreID_Column()]);
                if (seen.Contains(key))
                    toRemove.Add(r);
                else
                    seen.Add(key);
            }

            // Rows are removed after the loop because the Rows collection cannot change while it
            // is being enumerated. Rows.Remove drops them outright instead of marking them
            // deleted, and AcceptChanges then commits the table.
            if (toRemove.Count > 0)
            {
                foreach (DataRow r in toRemove)
                    table.Rows.Remove(r);
                table.AcceptChanges();
            }
        }
        #endregion

        #region CloneActiveRows
        /// <summary>
        /// Returns a copy with the same schema that holds every row not marked deleted. Null input
        /// gives null, and an empty table gives an empty copy with the same columns.
        /// </summary>
        private System.Data.DataTable CloneActiveRows(System.Data.DataTable dt)
        {
            if (dt == null) return null;

            // Clone copies the schema only. Rows are added one by one, so each copied row is in
            // the Added state rather than keeping its source state.
            DataTable clone = dt.Clone();
            foreach (DataRow r in dt.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                DataRow nr = clone.NewRow();
                foreach (DataColumn c in dt.Columns)
                {
                    if (clone.Columns.Contains(c.ColumnName))
                        nr[c.ColumnName] = r[c.ColumnName];
                }
                clone.Rows.Add(nr);
            }
            return clone;
        }

        #endregion

        #region RemoveDuplicateDetails

        /// <summary>
        /// حذف الأصناف المكررة بنفس الوحدة والمخزن من تفاصيل الفاتورة
        /// </summary>
        private void RemoveDuplicateDetails()
        {
            // Works like RemoveDuplicateRows, but on the bound details table. After removal it
            // also refreshes the grid and reports how many rows were removed.
            if (xInvoice.Dt_Details == null) return;
            HashSet<string> seen = new HashSet<string>();
            List<DataRow> toRemove = new List<DataRow>();

            foreach (DataRow r in xInvoice.Dt_Details.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                string key = string.Format(Loc.Invoice_DuplicateKeyFormat(), r[D.UnitIdField()], r[D.LStoreID_Column()]);
                if (seen.Contains(key))
                    toRemove.Add(r);
                else
                    seen.Add(key);
            }

            if (toRemove.Count > 0)
            {
                foreach (DataRow r in toRemove)
                    xInvoice.Dt_Details.Rows.Remove(r);
                xInvoice.Dt_Details.AcceptChanges();
                gridView.RefreshData();
                // The count shown is the number of rows removed, not the number of distinct lines
                // left.
                ShowPlainMessage(string.Format(Loc.Invoice_DuplicatesMergedFormat(), toRemove.Count));
            }
        }
        #endregion

        #region Stock

        private bool ValidateStockAvailability()
        {
            try
            {
                // The supervisor approval flag is cleared at the start of every check, so an
                // approval from an earlier save attempt does not carry over.
                _supervisorNegativeStockApproved = false;
                // The Lines table is preferred over the invoice details table. A missing or empty
                // table passes validation.
                DataTable lines = Lines ?? xInvoice?.Dt_Details;
                if (lines == null || lines.Rows.Count == 0)
                    return true;

                var validationService = new InvoiceInventoryValidationService();
                int defaultStoreId = ResolveDefaultStoreId();
                bool canSellNegative = _permissionRecord?.CanSellNegativeStock ?? false;
                // In edit mode with a positive current invoice ID, that ID is passed as the
                // invoice to exclude; otherwise 0 is passed.
                int excludedInvoiceId = _isEditMode && _currentInvoiceId > 0 ? _currentInvoiceId : 0;
                int typeId = GetCurrentTypeId();
                InvoiceInventoryValidationService.ValidationResult result = validationService.Validate(lines, typeId, defaultStoreId, canSellNegative, excludedInvoiceId, null);

                if (result.IsValid)
                {
                    // A valid result can still carry negative-stock notices. Only the first notice
                    // is shown, followed by a count of the others; three notices show the first
                    // plus "2 more" through the format string.
                    if (result.NegativeStockNotices != null && result.NegativeStockNotices.Count > 0)
                    {
                        xClsMain.ShowAlert(result.NegativeStockNotices[0]
                            + (result.NegativeStockNotices.Count > 1 ? string.Format(Loc.Invoice_MoreNegativeStockFormat(), result.NegativeStockNotices.Count - 1) : D.EmptyValueText()));
                    }
                    return true;
                }

                // When the service allows a supervisor override, the user must confirm and then
                // pass the supervisor PIN. The PIN prompt is not shown if the confirmation is
                // declined, and either refusal blocks the save.
                if (result.CanRequestSupervisorOverride)
                {
                    if (MelroliaDialogs.Confirm(this, Loc.Invoice_NegativeStockTitle(), result.Message + Environment.NewLine + Environment.NewLine + Loc.Invoice_RequestSupervisorApproval(), D.ConfirmOkText(), D.ConfirmCancelText(), false, false)
                        && FrmSupervisorPin.Require(Loc.Invoice_NegativeStockApprovalReason(), this))
                    {
                        _supervisorNegativeStockApproved = true;
                        xClsMain.ShowAlert(Loc.Invoice_SupervisorApproved());
                        return true;
                    }
                    return false;
                }

                ShowWarningMessage(result.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Any exception during validation is logged and shown, and the method returns
                // false, so a failure blocks the operation rather than letting it through.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Loc.Invoice_StockValidationFailedLog(), FormID, null, Loc.Invoice_StockValidationOperation(), null, null, null, MelroliaErrorSeverity.Error);
                ShowInfoMessage(Loc.Invoice_StockValidationFailed());
                return false;
            }
        }

        /// <summary>
        /// Returns the stock balance for each distinct (unit, store) pair in the lines. Every
        /// collected pair is present in the result, and pairs missing from the query result map to
        /// 0.
        /// </summary>
        private Dictionary<(int, int), decimal> GetStockBalances(DataTable lines, int defaultStoreId)
        {
            var balances = new Dictionary<(int, int), decimal>();
            if (lines == null || lines.Rows.Count == 0)
                return balances;

            bool hasStoreColumn = lines.Columns.Contains(D.LStoreID_Column());
            var keys = new List<(int, int)>();
            var seenKeys = new HashSet<(int, int)>();

            foreach (DataRow r in lines.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                int itemUnitId = SafeConvert.ToInt(r[D.UnitIdField()]);
                if (itemUnitId <= 0) continue;

                // The store comes from the row when the column exists and is positive, and falls
                // back to the default store otherwise. Rows with no usable unit or store are
                // skipped.
                int storeId = defaultStoreId;
                if (hasStoreColumn)
                    storeId = SafeConvert.ToInt(r[D.LStoreID_Column()]);
                if (storeId <= 0)
                    storeId = defaultStoreId;
                if (storeId <= 0) continue;

                var key = (itemUnitId, storeId);
                // HashSet.Add returns false for a repeated pair, so keys keeps each pair once, in
                // first-seen order.
                if (seenKeys.Add(key))
                    keys.Add(key);
            }

            if (keys.Count == 0)
                return balances;

            var parameters = new List<MySqlParameter>();
            var pairs = new List<string>();
            // Each pair gets its own unit and store parameters, named from prefixes plus the
            // pair's index, so every value is sent as an Int32 parameter rather than placed in the
            // SQL text.
            for (int i = 0; i < keys.Count; i++)
            {
                string unitParam = D.UnitParamPrefix() + i.ToString();
                string storeParam = D.StoreParamPrefix() + i.ToString();
                pairs.Add(D.TupleOpen() + unitParam + D.ListSeparator() + storeParam + D.TupleClose());
                parameters.Add(new MySqlParameter(unitParam, MySqlDbType.Int32) { Value = keys[i].Item1 });
                parameters.Add(new MySqlParameter(storeParam, MySqlDbType.Int32) { Value = keys[i].Item2 });
            }

            string sql = Loc.Invoice_StockBalanceQueryStart() + string.Join(D.ListSeparator(), pairs) + Loc.Invoice_StockBalanceQueryEnd();
            var result = new DataTable();
            database.GetData(sql, parameters.ToArray(), result);

            foreach (DataRow r in result.Rows)
            {
                int itemUnitId = SafeConvert.ToInt(r[D.UnitIdField()]);
                int storeId = SafeConvert.ToInt(r[D.LStoreID_Column()]);
                decimal balance = SafeConvert.ToDecimal(r[D.BalanceQty_Column()]);
                // Result rows are stored only when both IDs are positive. A repeated pair in the
                // result overwrites the earlier balance.
                if (itemUnitId > 0 && storeId > 0)
                    balances[(itemUnitId, storeId)] = balance;
            }

            foreach (var key in keys)
            {
                if (!balances.ContainsKey(key))
                    balances[key] = 0m;
            }

            return balances;
        }

        #endregion

        /// <summary>
        /// Returns the trimmed item code. A null row, a deleted row, a detached row, a missing code
        /// column, DBNull or a blank code all return the no-code text.
        /// </summary>
        private string GetRowCode(DataRow row)
        {
            if (row == null || row.RowState == DataRowState.Deleted || row.Table == null)
                return D.NoCodeText();
            if (!row.Table.Columns.Contains(D.ItemCodeField()))
                return D.NoCodeText();

            string code = row[D.ItemCodeField()] == DBNull.Value ? null : Convert.ToString(row[D.ItemCodeField()]);
            if (!string.IsNullOrWhiteSpace(code))
                return code.Trim();
            return D.NoCodeText();
        }

        /// <summary>
        /// Looks up a store name in the store lookup's data source. The first non-deleted row with
        /// a matching ID decides the result; a blank name, no match or an unusable source returns
        /// the empty marker.
        /// </summary>
        private string GetStoreNameFromLiveRows(int storeId)
        {
            DataTable stores = LkpStore?.Properties?.DataSource as DataTable;
            if (stores == null || storeId <= 0)
                return D.EmptyMarker();
            if (!stores.Columns.Contains(D.LStoreID_Column()) || !stores.Columns.Contains(D.StoreName_Column()))
                return D.EmptyMarker();

            foreach (DataRow r in stores.Rows)
            {
                if (r.RowState == DataRowState.Deleted || SafeConvert.ToInt(r[D.LStoreID_Column()]) != storeId) continue;
                string name = r[D.StoreName_Column()] == DBNull.Value ? null : Convert.ToString(r[D.StoreName_Column()]);
                return string.IsNullOrWhiteSpace(name) ? D.EmptyMarker() : name;
            }
            return D.EmptyMarker();
        }

        /// <summary>
        /// A null table gives a warning and false. Otherwise every missing column is gathered and
        /// listed in a single warning, not just the first one found.
        /// </summary>
        private bool ValidateRequiredColumns(DataTable table, params string[] cols)
        {
            if (table == null)
            {
                ShowWarningMessage(Loc.Invoice_LinesTableMissing());
                return false;
            }

            List<string> missing = cols.Where(c => !table.Columns.Contains(c)).ToList();
            if (missing.Count == 0)
                return true;

            ShowWarningMessage(Loc.Invoice_MissingColumnsPrefix() + string.Join(D.ColumnListSeparator(), missing));
            return false;
        }
    }
}
