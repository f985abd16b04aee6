/*
 * Handles two parts of the invoice form: linking a return document to an original invoice, and the
 * measure (size) quantity feature of the line grid. The return side copies a picked original
 * invoice into `Lines`, can clear that link, and at save time checks for an unlinked return or a
 * refused cash refund before asking for supervisor approval. The measure side adds and hides the
 * measure grid columns and wires the grid events once. It also converts a picked pack unit into
 * base-unit quantity and prices, and recomputes quantity or price when a measure cell is edited.
 * The `_init`, `_loadingInvoice` and `_isUndoRedoInProgress` flags are shared with the rest of the
 * form, and the measure cell handler does nothing while any of them is set.
 * `_pendingCashRefundRefusal` is filled outside this part and is consumed exactly once by
 * `RetryCashRefundWithApproval`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using RalveDor.AppClasses.Numbering;
using RalveDor.AppClasses.Parties;
using RalveDor.AppClasses.Queries;
using RalveDor.AppClasses.Sales;
using RalveDor.AppClasses.Security;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.UI;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WarehouseExpenses;
using RalveDor.ClassesDataBase;
using RalveDor.Models;
using RalveDor.AppClasses.Data;
using RalveDor.AppClasses.Invoices;
using Invoice = RalveDor.Invoice;
using RalveDor.Classes;
using RalveDor.ClassesDataBase.Finance;
using RalveDor.ClassesDataBase.Payments;
using RalveDor.ClassesDataBase.Warehouse;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// Replaces the document's lines with the lines picked from an original invoice and points
        /// the header at that invoice and its account. Totals, the discount and tax shares, the
        /// dirty flag and the summary message are applied only after the grid update block has
        /// ended.
        /// </summary>
        private void ApplyOriginPick(WpfNative.ReturnOriginPickResult picked)
        {
            // Any missing input or an unready form makes the pick a silent no-op, so nothing is
            // half applied.
            if (picked == null || Lines == null || xInvoice == null)
                return;

            // While `_init` is true, `OnMeasureCellValueChanged` returns at once, so writing many
            // cells below does not start a measure recalculation per cell. The `finally` block
            // clears the flag even when a step throws.
            _init = true;
            gridView?.BeginDataUpdate();
            try
            {
                xInvoice.OriginInvoiceID = picked.OriginInvoiceID;
                // When the pick carries no code, the numeric ID is shown instead; for example, ID
                // 1207 with a null code displays as "1207".
                _originInvoiceCodeDisplay = picked.OriginInvoiceCode ?? picked.OriginInvoiceID.ToString();

                // The account is changed only for a positive origin account ID.
                // `EnsureAccountLookupLoaded` runs before `EditValue` is assigned, and the name
                // box is overwritten only when a non-blank name was supplied.
                if (picked.OriginAccID > 0)
                {
                    EnsureAccountLookupLoaded();
                    accountLookup.EditValue = picked.OriginAccID;
                    if (txtAccName != null && !string.IsNullOrWhiteSpace(picked.OriginAccName))
                        txtAccName.Text = picked.OriginAccName;
                }

                // `LoadInvoiceById` runs before the existing rows are deleted below, so any rows
                // left in `Lines` at that point are removed and replaced by the picked lines.
                LoadInvoiceById(picked.OriginInvoiceID);
                _invoiceAdvancedPersistence.EnsureAdvancedLineSchema(Lines);

                // The rows are copied to a list first because `Delete` on a newly added row
                // removes it from the collection, which would break a live enumeration. Rows
                // already marked deleted are skipped.
                foreach (DataRow r in Lines.Rows.Cast<DataRow>().ToList())
                {
                    if (r.RowState != DataRowState.Deleted)
                        r.Delete();
                }

                // Each picked line becomes a new row. Columns that always exist are written
                // directly, and optional columns are written only when `Lines` contains them.
                foreach (var line in picked.Lines)
                {
                    var dr = Lines.NewRow();
                    dr[Invoice_DB.ColumnItemUnitID] = line.ItemUnitID;
                    if (Lines.Columns.Contains(Invoice_DB.colItemName))
                        dr[Invoice_DB.colItemName] = line.ItemName ?? string.Empty;
                    if (Lines.Columns.Contains(Invoice_DB.colItemCode))
                        dr[Invoice_DB.colItemCode] = line.ItemCode ?? string.Empty;
                    if (Lines.Columns.Contains(Invoice_DB.colItemUnitBarcode))
                        dr[Invoice_DB.colItemUnitBarcode] = line.Barcode ?? string.Empty;
                    if (Lines.Columns.Contains(Invoice_DB.colStoreID) && line.StoreID > 0)
                        dr[Invoice_DB.colStoreID] = line.StoreID;
                    dr[Invoice_DB.colQty] = line.ReturnQty;
                    // Picked prices and costs are in base currency and are converted for display.
                    // The extended amount is quantity times the converted price, rounded to 3
                    // places away from zero; for example, 3 × 0.3335 = 1.0005 becomes 1.001.
                    dr[Invoice_DB.colItemPrice] = ConvertFromBaseCurrency(line.UnitPriceBC);
                    if (Lines.Columns.Contains(Invoice_DB.colExtAfterLineDisc))
                        dr[Invoice_DB.colExtAfterLineDisc] = Math.Round(line.ReturnQty * ConvertFromBaseCurrency(line.UnitPriceBC), 3, MidpointRounding.AwayFromZero);
                    // The line discount starts at zero and is marked not manual; the original
                    // header discount comes back through `ApplyHeaderShares` instead.
                    if (Lines.Columns.Contains(Invoice_DB.colLineDiscPercent))
                        dr[Invoice_DB.colLineDiscPercent] = 0m;
                    if (Lines.Columns.Contains(Invoice_DB.colIsManualLineDisc))
                        dr[Invoice_DB.colIsManualLineDisc] = false;
                    // The cost price column gets the converted value, while the base-currency cost
                    // and average cost columns both keep the unconverted `CostBC`.
                    dr[Invoice_DB.colCostPrice] = ConvertFromBaseCurrency(line.CostBC);
                    if (Lines.Columns.Contains(Invoice_DB.colCostPriceBC))
                        dr[Invoice_DB.colCostPriceBC] = line.CostBC;
                    if (Lines.Columns.Contains(Invoice_DB.colAvgCostBC))
                        dr[Invoice_DB.colAvgCostBC] = line.CostBC;
                    // `OriginDetailID` ties this row to its detail line on the original invoice;
                    // `ClearOriginInvoice` resets it to 0.
                    dr[Invoice_DB.colOriginDetailID] = line.OriginDetailID;
                    if (!string.IsNullOrWhiteSpace(line.BatchNo) && Lines.Columns.Contains(Invoice_DB.colBatchNo))
                        dr[Invoice_DB.colBatchNo] = line.BatchNo;
                    if (line.ExpiryDate.HasValue && Lines.Columns.Contains(Invoice_DB.colExpiryDate))
                        dr[Invoice_DB.colExpiryDate] = line.ExpiryDate.Value;
                    // Returned lines are never tied to a restaurant order item, so that column is
                    // forced to 0.
                    if (Lines.Columns.Contains(Invoice_DB.colRestaurantOrderItemID))
                        dr[Invoice_DB.colRestaurantOrderItemID] = 0;
                    // The row is added to the table before numbering and line behaviour are
                    // applied, so both helpers see it as a member of `Lines`.
                    Lines.Rows.Add(dr);
                    AssignLineNumber(dr);
                    ApplyLineBehavior(dr, false);
                }
            }
            finally
            {
                // `EndDataUpdate` is in `finally` so the grid is never left in batch-update mode
                // after a failure.
                gridView?.EndDataUpdate();
                _init = false;
            }

            // Header shares are set before `RecalculateInvoiceTotal`, so the new total includes
            // the carried-over discount and tax.
            ApplyHeaderShares(picked);
            gridView?.RefreshData();
            RecalculateInvoiceTotal();
            MarkDirty();
            RefreshOriginInvoiceText();
            ShowPlainMessage(BuildOriginSummary(picked));
        }

        /// <summary>
        /// Copies the original invoice's header discount share and tax share into the form's header
        /// fields, converted from base currency. The discount percent is reset to its default
        /// value.
        /// </summary>
        private void ApplyHeaderShares(WpfNative.ReturnOriginPickResult picked)
        {
            if (picked == null)
                return;

            _hdrDiscount = ConvertFromBaseCurrency(picked.HeaderDiscountShareBC);
            _hdrDiscountPercent = default;
            _hdrTaxAmount = ConvertFromBaseCurrency(picked.TaxShareBC);
        }

        /// <summary>
        /// Builds the Arabic confirmation text shown after a pick. The discount and tax parts are
        /// appended only when their base-currency share is positive, and each one reports how many
        /// picked lines carry a positive share of that kind.
        /// </summary>
        private string BuildOriginSummary(WpfNative.ReturnOriginPickResult picked)
        {
            string msg = string.Format(" تم استرجاع الفاتورة الأصلية (#{0}) مع {1} صنف.", _originInvoiceCodeDisplay, picked.Lines.Count);
            if (picked.HeaderDiscountShareBC > 0)
            {
                int linesWithValue = picked.Lines.Count(l => l.LineDiscountShareBC > 0m);
                msg += string.Format(" وتوزيع خصم الرأس بنسبة {0:N2} (على {1} سطر).", _hdrDiscount, linesWithValue);
            }
            if (picked.TaxShareBC > 0)
            {
                int linesWithValue = picked.Lines.Count(l => l.LineTaxShareBC > 0m);
                msg += string.Format(" وتوزيع الضريبة بنسبة {0:N2} (على {1} سطر).", _hdrTaxAmount, linesWithValue);
            }
            return msg + " يمكن استبدال أي بند بعد العرض مع بقاء التخصيص مجموعاً لأسطر الأصل.";
        }

        /// <summary>
        /// Handler for the clear button on the origin field; it does nothing when no original
        /// invoice is linked or the user declines. The lines themselves are kept, but every
        /// non-deleted row loses its `OriginDetailID`, which turns the document into an unlinked
        /// one.
        /// </summary>
        private void ClearOriginInvoice(object sender, ButtonPressedEventArgs e)
        {
            if (xInvoice == null || xInvoice.OriginInvoiceID.GetValueOrDefault() <= 0)
                return;
            if (!MelroliaDialogs.Confirm(this, "إزالة ربط الفاتورة الأصلية",
                    "سيتم إزالة ربط الفاتورة الأصلية (#" + _originInvoiceCodeDisplay + ") من هذا المستند." + Environment.NewLine +
                    "سيعود المستند قيد الإعداد يدوياً بدون فحص مقارنة السطور.",
                    "جار", "لا", false, true))
                return;

            xInvoice.OriginInvoiceID = null;
            _originInvoiceCodeDisplay = string.Empty;
            if (Lines != null && Lines.Columns.Contains(Invoice_DB.colOriginDetailID))
            {
                foreach (DataRow r in Lines.Rows)
                {
                    if (r.RowState != DataRowState.Deleted)
                        r[Invoice_DB.colOriginDetailID] = 0;
                }
            }

            MarkDirty();
            RefreshOriginInvoiceText();
        }

        /// <summary>
        /// Clears all five cash-refund override fields so no earlier approval carries into a new
        /// save attempt; `CheckUnlinkedReturnOverride` calls it first.
        /// </summary>
        private void ResetCashRefundOverride()
        {
            if (xInvoice == null)
                return;
            xInvoice.AllowCashRefundForNonCashSaleOverride = false;
            xInvoice.CashRefundOverrideReason = string.Empty;
            xInvoice.CashRefundOverrideApproverUserID = 0;
            xInvoice.CashRefundOverrideApproverName = string.Empty;
            xInvoice.CashRefundOverrideApprovedAmount = 0m;
        }

        /// <summary>
        /// Opens the supervisor approval flow for a refused cash refund, then retries the save once.
        /// </summary>
        private void RetryCashRefundWithApproval()
        {
            // The pending refusal is taken and cleared at once, so a second call cannot reuse the
            // same refusal; the update-or-insert flag of the failed save is kept for the retry.
            var ex = _pendingCashRefundRefusal;
            _pendingCashRefundRefusal = null;
            bool wasUpdate = _cashRefundRetryIsUpdate;

            if (ex == null)
            {
                xClsMain.ShowValidationAlert(UIMessages.InvalidData);
                return;
            }

            // The form's `errorMessage` text is preferred over the exception message whenever it
            // is non-blank.
            string logicalMessage = string.IsNullOrWhiteSpace(errorMessage) ? ex.Message : errorMessage;

            if (!MelroliaDialogs.Confirm(this,
                    "خطأ ومشكلة في السماح بإستثناء التعاملات غير النقدية",
                    logicalMessage + Environment.NewLine +
                    "هل ترغب في الاستمرار عبر ربط الاستثناء بموافقة المشرف؟",
                    "جاري", "رجوع", false, false))
            {
                xClsMain.ShowValidationAlert(UIMessages.InvalidData);
                return;
            }

            // Keeps asking until the trimmed reason has at least 5 characters; cancelling (a null
            // result) ends the flow with a validation alert. For example, "  ok  " trims to "ok",
            // which has length 2, so the user is warned and asked again.
            string reason = null;
            while (true)
            {
                reason = MelroliaDialogs.Ask(this,
                    "تأكيد قيمة الاستثناء", "إدخال الخبرة لإكمال عملية بيع مرتجع نقداً:",
                    string.Empty, "البحث");
                if (reason == null)
                {
                    xClsMain.ShowValidationAlert(UIMessages.InvalidData);
                    return;
                }
                reason = reason.Trim();
                if (reason.Length >= 5)
                    break;
                MelroliaDialogs.Warn(this,
                    "تأكيد قيمة الاستثناء",
                    "يجب إدخال الخبرة لحفظ المرتجع كونه مرتجع نقدي من دون فاتورة أصلية معتمدة.\n الخبرة يجب أن تكون " + 5 + " أحرف على الأقل.",
                    null);
            }

            int approverId;
            string approverName;

            // The supervisor prompt shows the refund amount in N2 format together with the
            // original invoice code, and returns the approver's ID and name through `out`
            // parameters.
            if (!FrmSupervisorPin.RequireWithApprover(
                    "الباسورد المستخدم للموافقة على بيع المرتجع على قيمة " +
                    ex.RefundAmount.ToString("N2") + " للفاتورة الأصلية: " + ex.OriginInvoiceCode + ".",
                    this, out approverId, out approverName))
            {
                xClsMain.ShowValidationAlert(UIMessages.InvalidData);
                return;
            }

            // The approval, reason and approved amount are stored on the invoice before the save
            // worker is restarted with the original update flag. If the worker is still busy, no
            // retry is started.
            xInvoice.AllowCashRefundForNonCashSaleOverride = true;
            xInvoice.CashRefundOverrideReason = reason;
            xInvoice.CashRefundOverrideApproverUserID = approverId;
            xInvoice.CashRefundOverrideApproverName = approverName;
            xInvoice.CashRefundOverrideApprovedAmount = ex.RefundAmount;

            if (!bgwSave.IsBusy)
                bgwSave.RunWorkerAsync(wasUpdate);
        }

        /// <summary>
        /// Enforces original-invoice linkage when the document type requires it and
        /// the owner setting ReturnInvoiceRequiresOriginInvoice is enabled.
        /// </summary>
        /// <returns>True to allow save; false to cancel gracefully.</returns>
        private bool CheckUnlinkedReturnOverride()
        {
            // Returns true to let the save go on and false to stop it. Only purchase and sale
            // returns are checked, and only when they are unlinked and the owner setting is on.
            ResetCashRefundOverride();

            // Both override flags are reset before any early return, so each validation pass
            // starts with no approval from earlier.
            int cmd = GetCurrentTypeId();

            // Forward sales do not need an original invoice
            if (cmd != InvoiceTypePolicy.PurchaseReturn && cmd != InvoiceTypePolicy.SaleReturn)
                return true;

            // Guard null / inconsistent invoice state
            if (xInvoice == null)
                return true;

            // Reset override flag at the start of each validation pass
            xInvoice.AllowUnlinkedReturnOverride = false;

            // If already linked, nothing to enforce
            if (xInvoice.OriginInvoiceID.GetValueOrDefault() > 0)
                return true;

            // Read owner setting safely — fall back to disabled on any DB/IO error
            bool enforce;
            try
            {
                // If the setting cannot be read, the error is logged and enforcement is treated as
                // off, so the save is not blocked.
                enforce = MelroliaSettingsService.GetBool(KeysMelroliaErrors.ReturnInvoiceRequiresOriginInvoice, false);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    "تعذر قراءة إعداد مطلب فاتورة الأصل",
                    "MelroliaSettings",
                    null,
                    "An unexpected error occurred. Contact support if this persists.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                enforce = false;
            }

            if (!enforce)
                return true;

            // Ask for confirmation before allowing an unlinked return document
            if (MelroliaDialogs.Confirm(this,
                    "تنبيه — فاتورة مرتجع بدون فاتورة أصلية",
                    "لم يتم ربط هذا المرتجع بفاتورة أصلية." + Environment.NewLine +
                    "وفقاً لإعداد العمل يجب ربط فاتورة الأصل قبل الحفظ." + Environment.NewLine +
                    "هل ترغب في الاستمرار عبر ربط الاستثناء بموافقة المشرف؟",
                    "جاري", "رجوع", false, false))
            {
                // User confirmed — mark as supervisor-approved and continue
                if (FrmSupervisorPin.Require("الباسورد المستخدم للموافقة على بيع مرتجع ليس مربوط بماتورة أصلية. الإستعاضة عن عملية الربط و موافقة المشرف باليد.", this))
                {
                    // The approval is recorded on the invoice and in the invoice action log before
                    // the save is allowed.
                    xInvoice.AllowUnlinkedReturnOverride = true;
                    LogInvoiceAction("مرتجع بدون فاتورة أصل (بموافقة المشرف)", "بيع مرتجع ليس مربوط بخطابة أصلية. الإستعاضة عن عملية الربط و موافقة المشرف باليد.");
                    return true;
                }
            }

            xClsMain.ShowValidationAlert(UIMessages.ValidationError);
            return false;
        }
        /// <summary>بناء أعمدة المقاس في الشبكة ثم إخفاؤها.</summary>
        private void SetupMeasureColumns()
        {
            // The measure text editor is created only once and reused on later calls. Its
            // `ParseEditValue` hook sends typed text through `ParseMeasureInput` before the value
            // reaches the cell.
            if (_repMeasure == null)
            {
                _repMeasure = new RepositoryItemTextEdit
                {
                    Appearance = { TextOptions = { HAlignment = DevExpress.Utils.HorzAlignment.Far } }
                };
                _repMeasure.ParseEditValue += ParseMeasureInput;

                if (gridControl != null && !gridControl.RepositoryItems.Contains(_repMeasure))
                    gridControl.RepositoryItems.Add(_repMeasure);
            }

            // Three measure columns are added. The price display column uses its field name as its
            // caption, and the pack factor column uses the money editor.
            AddVisibleGridColumn(Invoice_DB.colMeasureQty, DaqiqLn.TXT_SIZE, 76, DevExpress.Utils.HorzAlignment.Far, _repMeasure);
            AddVisibleGridColumn(Invoice_DB.colMeasurePriceDisplay, Invoice_DB.colMeasurePriceDisplay, 236, DevExpress.Utils.HorzAlignment.Near, null);
            AddVisibleGridColumn(Invoice_DB.colMeasurePackFactor, Invoice_DB.colMeasurePackFactor, 88, DevExpress.Utils.HorzAlignment.Far, _repMoney);
            // The price display column is computed, so it is made read-only and skipped by Tab.
            foreach (var readOnlyField in new[] { Invoice_DB.colMeasurePriceDisplay })
            {
                var readOnlyColumn = gridView.Columns[readOnlyField];
                if (readOnlyColumn != null)
                {
                    readOnlyColumn.OptionsColumn.AllowEdit = false;
                    readOnlyColumn.OptionsColumn.TabStop = false;
                }
            }

            var baseQtyColumn = gridView.Columns[Invoice_DB.colMeasureQty];
            if (baseQtyColumn != null)
                baseQtyColumn.ToolTip = "مِن الكمية تُحسب الكمية الأساسية قبل الطباعة والتخزين، ولا يُكتب فوق الكمية الأساسية.";

            // `_measureColumnsShown` is set to true first so that `ShowMeasureColumns(false)` does
            // not hit its "no change" early return and actually hides the new columns.
            _measureColumnsShown = true;
            ShowMeasureColumns(false);
        }

        /// <summary>
        /// Shows/hides the measure columns. When shown, the measure quantity and its display are placed right
        /// after the quantity column and the measure price takes the item price position.
        /// The columns stay available in the customization form when shown or when the measures sector group is visible.
        /// </summary>
        /// <param name="show">true → show the measure columns; false → hide them.</param>
        private void ShowMeasureColumns(bool show)
        {
            // Customization-form availability is updated on every call, but visibility and column
            // order change only when `show` differs from `_measureColumnsShown`.
            if (gridView == null)
                return;

            // The columns stay in the customization form while hidden only if the measures sector
            // group is visible.
            bool customizable = show || MelroliaBusinessTypeService.IsSectorGroupVisible(MelroliaBusinessTypeService.GroupKeyMeasures);
            foreach (string field in MeasureColumnFields)
            {
                var column = gridView.Columns[field];
                if (column != null) column.OptionsColumn.ShowInCustomizationForm = customizable;
            }
            if (_measureColumnsShown == show)
                return;

            _measureColumnsShown = show;
            foreach (string field in MeasureColumnFields)
            {
                var column = gridView.Columns[field];
                if (column != null && column.Visible != show) column.Visible = show;
            }
            if (show)
            {
                var qty = gridView.Columns[Invoice_DB.colQty];
                var itemPrice = gridView.Columns[Invoice_DB.colItemPrice];
                if (qty != null)
                {
                    // The measure quantity and price display columns take the next indexes after
                    // quantity; for example, quantity at visible index 3 puts them at 4 and 5.
                    int next = qty.VisibleIndex + 1;
                    foreach (string field in new[] { Invoice_DB.colMeasureQty, Invoice_DB.colMeasurePriceDisplay })
                    {
                        var col = gridView.Columns[field];
                        if (col != null) col.VisibleIndex = next++;
                    }
                }
                // The pack factor column is given the visible index that the item price column has
                // at this moment.
                var measurePrice = gridView.Columns[Invoice_DB.colMeasurePackFactor];
                if (measurePrice != null && itemPrice != null)
                    measurePrice.VisibleIndex = itemPrice.VisibleIndex;
            }
        }

        /// <summary>
        /// Shows the measure calculator button when the measure module is enabled and wires the grid's measure events once.
        /// </summary>
        private void UpdateMeasureCalculatorButton()
        {
            // The measure UI is off unless the gate says otherwise; a failure to read the gate is
            // logged at info level and leaves it off.
            bool enabled = false;
            try
            {
                enabled = MeasureModuleGate.IsEnabled();
            }
            catch (Exception ex)
            {
                // Display setting read failure silently disables the measure UI.
                MelroliaErrorHandling.LogNonCritical(ex,
                    "نضب تحميل إعداد نظام المقاس والكمية.",
                    MelroliaErrorCategory.Ui,
                    "MelroliaSettings", null, MelroliaErrorSeverity.Info);
            }

            // The button is created once, only when the module is enabled and the entry panel and
            // item box exist. It is placed at the item box's position with the same height, and
            // the entry bar layout is adjusted after it is added.
            if (enabled && _btnMeasureCalculator == null && pnlEntry != null && txtItem != null)
            {
                _btnMeasureCalculator = new SimpleButton
                {
                    Text = "حاسبة المقاس",
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    Size = new System.Drawing.Size(108, txtItem.Height),
                    Location = new System.Drawing.Point(txtItem.Left, txtItem.Top),
                    TabStop = false
                };
                _btnMeasureCalculator.ToolTip = "يحوّل الطول/العرض إلى الكمية الأساسية في وحدة القياس.";
                _btnMeasureCalculator.Appearance.Font = new System.Drawing.Font("Sulaf-R", 8.5F, System.Drawing.FontStyle.Bold);
                _btnMeasureCalculator.Appearance.Options.UseFont = true;
                _btnMeasureCalculator.Click += OnMeasureCalculatorClick;
                pnlEntry.Controls.Add(_btnMeasureCalculator);
                AdjustEntryBarLayout();
            }

            // On every call, visibility follows the current gate value, so an existing button is
            // hidden once the module is disabled.
            if (_btnMeasureCalculator != null)
            {
                _btnMeasureCalculator.Visible = enabled;
                AdjustEntryBarLayout();
            }

            // The four grid handlers are attached once per form, guarded by `_measureUiWired`,
            // whether or not the module is enabled. This stops repeated calls from stacking
            // duplicate handlers.
            if (_measureUiWired || gridView == null)
                return;
            _measureUiWired = true;
            gridView.CellValueChanged += OnMeasureCellValueChanged;
            gridView.ShowingEditor += OnMeasureShowingEditor;
            gridView.CustomColumnDisplayText += OnMeasureColumnDisplayText;
            gridView.KeyDown += OnMaterialQtyEnterKeyDown;
        }

        /// <summary>
        /// Rewrites a picked item unit to its measure base unit through the `ref` parameters. It
        /// returns null when the item has no usable measure data, and sets `blocked` only when an
        /// unconfirmed pack factor stops a non-return document.
        /// </summary>
        private MeasureItemInfo ResolveMeasureItem(ref int itemUnitId, ref string barcode, ref string unitName,
            ref decimal qty, ref decimal buyPrice, ref decimal dealerPrice, ref decimal salePrice,
            ref decimal wholesalePrice, ref decimal takeawayPrice, ref decimal semiWholesalePrice, out bool blocked)
        {
            blocked = false;
            MeasureItemInfo info = MeasureItemService.GetByItemUnit(itemUnitId);
            if (info == null || !info.IsUsable)
                return null;

            bool returnDocument = IsReturnDocument();
            // Return documents skip the unconfirmed pack factor check.
            var unconfirmedPack = returnDocument ? null : MeasureCalculator.UnconfirmedPackFactorError(info);
            if (unconfirmedPack != null)
            {
                blocked = true;
                ShowWarning(unconfirmedPack);
                return info;
            }

            // If the unit is not found, or the configuration has an error, the info is returned
            // with every `ref` value unchanged.
            MeasureUnit selected = info.FindUnit(itemUnitId);
            MeasureUnit purchase = info.BaseUnit;
            if (selected == null)
                return info;
            string configurationError = MeasureCalculator.ConfigurationError(info, returnDocument);
            if (configurationError != null)
            {
                ShowWarning("تحذير: " + info.ItemName + "｜" + configurationError);
                return info;
            }

            string conversionMessage = null;
            // For a non-base unit, quantity is multiplied by the unit factor and buy and dealer
            // prices are divided by it, rounded to 7 places. For example, factor 12, quantity 2
            // and buy price 30 become quantity 24 and buy price 2.5. Unit, barcode and the four
            // sale prices are then replaced with the base unit's values.
            if (!info.IsBaseUnit(selected))
            {
                conversionMessage = MeasureCalculator.PackConversionText(info, selected, qty);
                string legacyWarning = MeasureCalculator.LegacyPackWarning(info);
                if (legacyWarning != null)
                    conversionMessage += Environment.NewLine + legacyWarning;

                qty = qty * selected.Factor;
                if (buyPrice > 0)
                    buyPrice = Math.Round(buyPrice / selected.Factor, 7, MidpointRounding.AwayFromZero);
                if (dealerPrice > 0)
                    dealerPrice = Math.Round(dealerPrice / selected.Factor, 7, MidpointRounding.AwayFromZero);
                itemUnitId = purchase.ItemUnitID;
                barcode = purchase.Barcode;
                unitName = purchase.UnitName;
                salePrice = purchase.SalePrice1;
                wholesalePrice = purchase.SalePrice2;
                takeawayPrice = purchase.SalePrice3;
                semiWholesalePrice = purchase.SalePrice4;
            }

            // A positive base quantity is then passed through `FromBaseQuantity`. It is replaced,
            // with a rounding note added, only when the result differs by more than 0.000001.
            if (qty > 0)
            {
                MeasureResult measured = MeasureCalculator.FromBaseQuantity(info, qty, IsSaleRoundingApplied(), returnDocument);
                if (Math.Abs(measured.BaseQty - qty) > 0.000001m)
                {
                    qty = measured.BaseQty;
                    string roundingNote = DescribeMeasureConversion(info, measured);
                    conversionMessage = conversionMessage == null ? roundingNote : conversionMessage + Environment.NewLine + roundingNote;
                }
            }

            // The pack conversion and rounding notes are shown together as one warning.
            if (conversionMessage != null)
                ShowWarning(conversionMessage);
            return info;
        }

        /// <summary>
        /// Builds the warning text for a changed base quantity. It shows the quantity with its base
        /// unit name, the breakdown and the covered measure. When the result was rounded up to a
        /// sale unit, it names the round unit, or the larger pack when no round unit is set.
        /// </summary>
        private static string DescribeMeasureConversion(MeasureItemInfo info, MeasureResult measured)
        {
            string body = MeasureCalculator.FormatNumber(measured.BaseQty) + " " + info.BaseUnit.UnitName
                + " (" + measured.BreakdownText + " ويغطي "
                + MeasureCalculator.FormatMeasure(measured.CoveredMeasure, info.Kind) + ")";
            return measured.RoundedToSaleUnit
                ? "تحذير: " + info.ItemName + " | تم التقريب لأعلى إلى " + MeasureCalculator.SoldByWholeText(info.RoundUnit != null ? info.RoundUnit.UnitName : "العبوة الأكبر") + " | الفاتورة المطبوعة والمخزون: " + body + "؛"
                : "تحذير: " + info.ItemName + " | قياس مُخصص: " + body + "؛";
        }

        /// <summary>
        /// Returns the new base quantity after a step of `measureValue`. Plain addition is used
        /// unless the row is a measure row with a usable, error-free item whose selected unit is
        /// the base unit.
        /// </summary>
        private decimal ApplyMeasureStep(DataRow row, decimal currentBaseQty, decimal measureValue)
        {
            if (row == null || measureValue == 0 || !InvoiceMeasurePersistence.IsMeasureRow(row))
                return currentBaseQty + measureValue;
            MeasureItemInfo info = MeasureItemService.GetByItemUnit(SafeConvert.ToInt(row[Invoice_DB.ColumnItemUnitID]));
            bool returnDocument = IsReturnDocument();
            if (info == null || !info.IsUsable || MeasureCalculator.ConfigurationError(info, returnDocument) != null)
                return currentBaseQty + measureValue;

            MeasureUnit selected = info.FindUnit(SafeConvert.ToInt(row[Invoice_DB.ColumnItemUnitID]));
            if (selected == null || !info.IsBaseUnit(selected))
                return currentBaseQty + measureValue;

            // The step count is the absolute value rounded away from zero, at least 1, with its
            // sign kept; for example, 2.5 becomes 3 steps and -0.2 becomes -1 step.
            int steps = (int)Math.Max(1m, Math.Round(Math.Abs(measureValue), MidpointRounding.AwayFromZero)) * Math.Sign(measureValue);
            decimal newBaseQty = MeasureCalculator.SteppedBaseQuantity(info, currentBaseQty, steps, IsSaleRoundingApplied(), returnDocument);
            // The typed measure cell is cleared because the quantity now comes from stepping, not
            // from a measure value.
            row[Invoice_DB.colMeasureQty] = DBNull.Value;
            return newBaseQty;
        }

        /// <summary>يملأ بيانات المقاس في الصف ويُظهر أعمدة المقاس.</summary>
        private void FillMeasureRow(DataRow row, MeasureItemInfo info)
        {
            // Null input is ignored; otherwise the row gets its measure data and the columns are
            // shown.
            if (row == null || info == null)
                return;
            InvoiceMeasurePersistence.FillRowFromInfo(row, info);
            ShowMeasureColumns(true);
        }

        /// <summary>
        /// Chooses which quantity column a row edits: the measure quantity column for a measure row
        /// while that column is visible, otherwise the plain quantity column. Negative row handles
        /// always get the quantity column.
        /// </summary>
        private GridColumn GetMeasureColumnForRow(int rowHandle)
        {
            DataRow row = rowHandle >= 0 ? gridView.GetDataRow(rowHandle) : null;
            var measureQty = gridView.Columns[Invoice_DB.colMeasureQty];
            return row != null && InvoiceMeasurePersistence.IsMeasureRow(row) && measureQty != null && measureQty.Visible
                ? measureQty
                : gridView.Columns[Invoice_DB.colQty];
        }

        /// <summary>يعيد ملء بيانات المقاس للصفوف المحمّلة ويُظهر الأعمدة إن وُجد صف مقاس.</summary>
        private void RefreshMeasureRows()
        {
            // Without the pack factor column or the measure schema there is nothing to refresh,
            // and in the schema case the columns are hidden.
            DataTable table = Lines;
            if (table == null || !table.Columns.Contains(Invoice_DB.colMeasurePackFactor))
                return;
            if (!MeasureModuleGate.HasSchema())
            {
                ShowMeasureColumns(false);
                return;
            }

            bool saved = false;
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                    continue;
                // Rows with no pack factor yet, and rows that are already measure rows, are
                // refilled from the item's current measure data. Detached and deleted rows are
                // skipped.
                if (row[Invoice_DB.colMeasurePackFactor] == DBNull.Value || InvoiceMeasurePersistence.IsMeasureRow(row))
                {
                    MeasureItemInfo info = MeasureItemService.GetByItemUnit(SafeConvert.ToInt(row[Invoice_DB.ColumnItemUnitID]));
                    InvoiceMeasurePersistence.FillRowFromInfo(row, info);
                }
                if (InvoiceMeasurePersistence.IsMeasureRow(row))
                    saved = true;
            }

            // The columns are shown only if at least one row is a measure row after the refill.
            ShowMeasureColumns(saved);
        }

        /// <summary>
        /// Whether rounding up to a sale unit applies depends only on the current document type.
        /// </summary>
        private bool IsSaleRoundingApplied()
        {
            return MeasureCalculator.SaleRoundingApplies(GetCurrentTypeId());
        }

        private bool IsReturnDocument()
        {
            return MeasureCalculator.IsReturnDocument(GetCurrentTypeId());
        }

        /// <summary>
        /// Runs after a grid cell changes on a measure row, for the measure quantity, pack factor,
        /// quantity and item price fields only. An item price edit skips all three branches and
        /// goes straight to the shared recalculation at the end.
        /// </summary>
        private void OnMeasureCellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        {
            if (_init || _loadingInvoice || _isUndoRedoInProgress || e.RowHandle < 0 || e.Column == null)
                return;
            string field = e.Column.FieldName;
            if (field != Invoice_DB.colMeasureQty && field != Invoice_DB.colMeasurePackFactor &&
                field != Invoice_DB.colQty && field != Invoice_DB.colItemPrice)
                return;

            DataRow row = gridView.GetDataRow(e.RowHandle);
            if (row == null || !InvoiceMeasurePersistence.IsMeasureRow(row))
                return;
            MeasureItemInfo info = MeasureItemService.GetByItemUnit(SafeConvert.ToInt(row[Invoice_DB.ColumnItemUnitID]));
            if (info == null || !info.IsUsable)
                return;

            try
            {
                // A measure quantity of zero or less, or an empty one, only clears the cell and
                // returns without any recalculation.
                if (field == Invoice_DB.colMeasureQty)
                {
                    object raw = row[Invoice_DB.colMeasureQty];
                    decimal value = raw == DBNull.Value ? 0m : SafeConvert.ToDecimal(raw);
                    if (value <= 0m)
                    {
                        row[Invoice_DB.colMeasureQty] = DBNull.Value;
                        return;
                    }
                    // A positive measure value is converted into a base quantity that is written
                    // into the quantity column, with a warning when it was rounded up to a whole
                    // piece.
                    MeasureResult measured = MeasureCalculator.FromMeasure(info, value, IsSaleRoundingApplied(), IsReturnDocument());
                    ShowMeasureColumns(_measureColumnsShown || info.ShowTargetQty);
                    row[Invoice_DB.colQty] = measured.BaseQty;
                    if (measured.RoundedToSaleUnit)
                        ShowWarning("تحذير: تم التقريب لأعلى إلى قطعة كاملة؛ الكمية الأساسية " +
                            measured.BreakdownText + " ويغطي " +
                            MeasureCalculator.FormatMeasure(measured.CoveredMeasure, info.Kind) + "؛");
                }
                else if (field == Invoice_DB.colQty)
                {
                    // A typed quantity is checked against the measure rules, with negatives
                    // treated as 0 for the calculation. The measure cell is cleared, and the
                    // quantity is overwritten with a warning only when the result differs.
                    decimal qty = SafeConvert.ToDecimal(row[Invoice_DB.colQty]);
                    MeasureResult measured = MeasureCalculator.FromBaseQuantity(info, qty < 0 ? 0m : qty,
                        IsSaleRoundingApplied(), IsReturnDocument());
                    row[Invoice_DB.colMeasureQty] = DBNull.Value;
                    if (measured.BaseQty != qty)
                    {
                        row[Invoice_DB.colQty] = measured.BaseQty;
                        ShowWarning(DescribeMeasureConversion(info, measured));
                    }
                }
                else if (field == Invoice_DB.colMeasurePackFactor)
                {
                    // The pack factor column holds the displayed measure price, and
                    // `colCurrencyConvert` supplies the factor. A negative price or a factor of
                    // zero or less stops the handler before any recalculation.
                    decimal displayedPrice = SafeConvert.ToDecimal(row[Invoice_DB.colMeasurePackFactor]);
                    decimal factor = SafeConvert.ToDecimal(row[Invoice_DB.colCurrencyConvert]);
                    if (displayedPrice < 0m || factor <= 0m)
                        return;
                    ShowMeasureColumns(_measureColumnsShown || info.ShowTargetQty);
                    // Measure-based items use a factor of 1; other items use the row's currency
                    // factor. The row is then marked as having a manual measure price when that
                    // column exists.
                    row[Invoice_DB.colItemPrice] = MeasureCalculator.UnitPriceFromMeasurePrice(
                        displayedPrice,
                        1m,
                        info.BaseKind == MeasureBaseKind.Measure ? 1m : factor);
                    if (row.Table.Columns.Contains(Invoice_DB.colIsManualMeasurePrice))
                        row[Invoice_DB.colIsManualMeasurePrice] = true;
                }

                // Every handled edit recalculates the row, refills its measure data, updates the
                // invoice total and dirty state, and repaints the row. Exceptions are reported and
                // not rethrown.
                RecalculateGridRow(e.RowHandle);
                InvoiceMeasurePersistence.FillRowFromInfo(row, info);
                RecalculateInvoiceTotal();
                MarkDirty();
                gridView.RefreshRow(e.RowHandle);
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "تعذر حساب حقل المقاس " + field, "MelroliaSettings",
                    "تعذر حساب حقل المقاس المعروض أو الكمية الأساسية المرافقة له.",
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Editor parse hook for measure cells. Non-string values pass through untouched; blank
        /// text becomes DBNull; otherwise the text is evaluated as an expression.
        /// </summary>
        private void ParseMeasureInput(object sender, ConvertEditValueEventArgs e)
        {
            if (!(e.Value is string text))
                return;
            if (string.IsNullOrWhiteSpace(text))
            {
                e.Value = DBNull.Value;
                e.Handled = true;
                return;
            }
            decimal result;
            string error;
            // A valid expression stores its decimal result. An invalid one shows the evaluator's
            // error and stores DBNull, and both paths mark the value as handled.
            if (MeasureExpression.TryEvaluate(text, out result, out error))
            {
                e.Value = result;
                e.Handled = true;
            }
            else
            {
                ShowWarningMessage(error);
                e.Value = DBNull.Value;
                e.Handled = true;
            }
        }
    }
}
