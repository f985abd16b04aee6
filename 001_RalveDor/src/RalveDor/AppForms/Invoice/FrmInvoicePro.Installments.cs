/*
 * Handles the invoice form's measure lines, its instalment plan and its item discount plans. Grid
 * events limit which quantity columns can be edited and reformat the measure columns for display.
 * The measure calculator window returns a chosen item, which goes through AddItemLine and a
 * recalculation of totals. Instalment state lives in _installmentDraft, _installmentHadStoredPlan,
 * _installmentLoadFailed and the _installmentsUiSuppress guard: LoadInstallmentPlan or
 * ResetInstallments sets it, the check box and schedule button change it, and
 * RefreshInstallmentsUi copies it onto the WinForms and WPF controls. ValidateInstallments runs
 * before a save and writes the resolved plan onto xInvoice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Items.Measure;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// Cancels editing by column. Material quantity and package quantity open only on measure
        /// rows, and the item unit column is locked on measure rows, so a measure line's unit stays
        /// fixed. With no focused row, measure is false, so both quantity columns stay closed.
        /// </summary>
        private void OnMeasureShowingEditor(object sender, CancelEventArgs e)
        {
            GridColumn col = gridView.FocusedColumn;
            if (col == null) return;

            DataRow focused = gridView.GetDataRow(gridView.FocusedRowHandle);
            bool measure = focused != null && InvoiceMeasurePersistence.IsMeasureRow(focused);

            if (col.FieldName == InvoiceLineColumns.QtyInMaterial
                || col.FieldName == InvoiceLineColumns.PackageQtyDisplay)
            {
                if (!measure) { e.Cancel = true; return; }
            }
            if (col.FieldName == InvoiceLineColumns.ItemUnitId && measure)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// تنسيق عرض أعمدة القياس بمعزل عن القيمة المخزّنة داخل الـDataTable.
        /// </summary>
        private void OnMeasureColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            // Only the three measure columns are reformatted. Other columns, and cells with a
            // negative list-source index, keep the grid's default text.
            if (e.Column == null || e.ListSourceRowIndex < 0) return;
            string fieldName = e.Column.FieldName;
            if (fieldName != InvoiceLineColumns.QtyInMaterial
                && fieldName != InvoiceLineColumns.ItemMeasurementDisplay
                && fieldName != InvoiceLineColumns.PackageQtyDisplay)
            {
                return;
            }

            // The list-source index is applied directly to Lines.Rows, which relies on the grid
            // being bound to Lines in row order. An index past the end, or a deleted row, leaves
            // the text unchanged.
            DataTable dt = Lines;
            if (dt == null || e.ListSourceRowIndex >= dt.Rows.Count) return;
            DataRow row = dt.Rows[e.ListSourceRowIndex];
            if (row.RowState == DataRowState.Deleted) return;
            // Non-measure lines show an empty cell in all three columns, whatever value is stored.
            if (!InvoiceMeasurePersistence.IsMeasureRow(row))
            {
                e.DisplayText = string.Empty;
                return;
            }

            // Any stored kind that is not Meter's integer value is displayed as Kg.
            MeasureKind kind = SafeConvert.ToInt(row[InvoiceLineColumns.MeasurementKind]) == (int)MeasureKind.Meter
                ? MeasureKind.Meter
                : MeasureKind.Kg;

            if (fieldName == InvoiceLineColumns.ItemMeasurementDisplay)
            {
                string unitRaw = Convert.ToString(row[InvoiceLineColumns.ItemMeasurementDisplay], CultureInfo.InvariantCulture) ?? string.Empty;
                object o = row[InvoiceLineColumns.MeasureValue];
                string measurePart = o == DBNull.Value ? string.Empty : MeasureCalculator.FormatMeasure(SafeConvert.ToDecimal(o), kind);

                // Joins the stored unit text with the formatted MeasureValue. With both present
                // the result is unit, MeasureMulSep, measure. A blank unit gives only the measure,
                // and a null MeasureValue gives only the unit text.
                e.DisplayText = string.IsNullOrWhiteSpace(unitRaw) ? measurePart : measurePart.Length == 0 ? unitRaw : unitRaw + MeasureMulSep + measurePart;
                return;
            }

            // A null cell keeps its default text. For the two remaining columns the cell value is
            // read as a decimal.
            if (e.Value == null || e.Value == DBNull.Value) return;

            decimal number = SafeConvert.ToDecimal(e.Value);

            if (fieldName == InvoiceLineColumns.PackageQtyDisplay)
            {
                // Package quantity uses F3Format in invariant culture, followed by
                // PercentSymbolWithSpace and the unit symbol of the row's kind.
                e.DisplayText = number.ToString(F3Format, CultureInfo.InvariantCulture) + PercentSymbolWithSpace + MeasureCalculator.Symbol(kind);
                return;
            }

            // Only QtyInMaterial reaches this point; it is formatted with the row's kind.
            e.DisplayText = MeasureCalculator.FormatMeasure(number, kind);
        }

        /// <summary>
        /// Enter in the material quantity column commits the editor and the row, then returns focus
        /// to the item box with its text selected so the next item can be typed. Setting Handled
        /// stops the grid's own Enter handling. Enter in any other column is left to the default
        /// behaviour.
        /// </summary>
        private void OnMaterialQtyEnterKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            if (gridView.FocusedColumn?.FieldName != InvoiceLineColumns.QtyInMaterial) return;

            e.Handled = true;
            gridView.CloseEditor();
            gridView.UpdateCurrentRow();
            txtItem.Focus();
            txtItem.SelectAll();
        }

        private void ShowWarning(string message)
        {
            ShowWarningMessage(message);
        }

        /// <summary>
        /// Opens the calculator only when the measure module is enabled and the view permission
        /// check passes. Any exception is reported through MelroliaUiGuard and is not rethrown, so
        /// the form stays open.
        /// </summary>
        private void OpenMeasureCalculator()
        {
            try
            {
                if (!MeasureModuleGate.EnsureEnabled(this))
                    return;
                if (!RalveDor.Permission.PermissionUI.EnsureCanView("DeliverNotebook", this))
                    return;

                int storeId = ResolveDefaultStoreId();
                // With no grid or a negative row handle, nothing is preselected.
                DataRow focused = gridView != null && gridView.FocusedRowHandle >= 0
                    ? gridView.GetDataRow(gridView.FocusedRowHandle)
                    : null;
                int preselect = 0;
                if (focused != null)
                {
                    // The focused line's item unit preselects its item only when
                    // MeasureItemService maps that unit to a measure item.
                    MeasureItemInfo info = MeasureItemService.GetByItemUnit(SafeConvert.ToInt(focused[InvoiceLineColumns.ItemUnitId]));
                    if (info != null)
                        preselect = info.ItemID;
                }

                // The context carries the current price tier and the rounding and return-document
                // flags. CanApprove is false whenever IsGridReadOnly is true. ApplyMeasureResult
                // is the callback that receives the window's result.
                MeasureCalculatorContext ctx = new MeasureCalculatorContext
                {
                    StoreId = storeId,
                    PriceTier = _currentTier,
                    ApplySaleRounding = IsSaleRoundingApplied(),
                    ReturnDocument = IsReturnDocument(),
                    PreselectItemId = preselect,
                    CanApprove = !IsGridReadOnly()
                };

                MeasureCalculatorWindow.Run(this, ctx, ApplyMeasureResult);
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "حاسبة القياس - الفاتورة", "InvoiceProForm", "wee", MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private bool IsGridReadOnly()
        {
            // A missing grid counts as read-only.
            return gridView == null || gridView.Editable == false;
        }

        private void ApplyMeasureResult(MeasureCalculatorResult result)
        {
            // Ignores a null result, or one with a non-positive item unit id or quantity.
            if (result == null || result.ItemUnitId <= 0 || result.Qty <= 0)
                return;

            // Comparing the row count before and after AddItemLine shows whether a new row was
            // appended. If none was, the requested measure is not written anywhere.
            int beforeCount = Lines?.Rows.Count ?? 0;
            // The line is added with a discount of 0 and the purchase and four sale prices from
            // the calculator.
            AddItemLine(ResolveDefaultStoreId(), result.ItemUnitId, result.Barcode, result.ItemName, result.UnitName,
                result.Qty, 0m, result.PurPrice,
                result.SalePrice1, result.SalePrice2, result.SalePrice3, result.SalePrice4);

            DataTable dt = Lines;
            if (result.IsMeasureItem)
            {
                if (result.RequestedMeasure.HasValue && dt != null && dt.Rows.Count > beforeCount)
                {
                    // The appended row is taken as the last row of Lines. Its QtyInMaterial is set
                    // only if it is a measure row.
                    DataRow newRow = dt.Rows[dt.Rows.Count - 1];
                    if (InvoiceMeasurePersistence.IsMeasureRow(newRow))
                        newRow[InvoiceLineColumns.QtyInMaterial] = result.RequestedMeasure.Value;
                }
            }

            // Totals, the grid and the dirty flag are refreshed whether or not a measure was
            // written.
            RecalculateInvoiceTotal();
            gridView.RefreshData();
            MarkDirty();
        }

        private static bool ShouldShowInstallments()
        {
            return MelroliaBusinessTypeService.IsInstallmentsVisible();
        }

        private void WireEvents()
        {
            // Returns without wiring anything if either instalment control is missing. Each
            // handler is removed before it is added, so repeated calls, such as one per
            // LoadInstallmentPlan, never attach it twice. LkpType is wired only when it exists.
            if (chkInstallments == null || btnInstallmentSchedule == null) return;
            chkInstallments.CheckedChanged -= OnInstallmentsCheckedChanged;
            chkInstallments.CheckedChanged += OnInstallmentsCheckedChanged;
            btnInstallmentSchedule.Click -= OnInstallmentScheduleClick;
            btnInstallmentSchedule.Click += OnInstallmentScheduleClick;
            if (LkpType != null)
            {
                LkpType.EditValueChanged -= OnLookupTypeChanged;
                LkpType.EditValueChanged += OnLookupTypeChanged;
            }
            RefreshInstallmentsUi();
        }

        private static string BuildStoreSettingKey(int invoiceType)
        {
            // The key depends only on the invoice type, for example type 2 gives
            // InvoiceForm.LastPriceList_Type2. The user id goes separately to the settings
            // service.
            return "InvoiceForm.LastPriceList_Type" + invoiceType.ToString(CultureInfo.InvariantCulture);
        }

        private void SaveStoreSetting(int priceList)
        {
            // Only negative values are skipped; 0 is stored. The key uses the type from
            // GetCurrentTypeId.
            if (priceList <= 0 && priceList != 0) return;
            MelroliaSettingsService.Set(BuildStoreSettingKey(GetCurrentTypeId()), priceList.ToString(CultureInfo.InvariantCulture),
                global::App.AppSettings2.Default.CurrentUserID, "القائمة الافتراضية المستخدمة مع نوع الفاتورة ");
        }
        private static string BuildSettingKey(string scope, int invoiceType)
        {
            // Example: scope X, type 3, user 7 gives InvoiceForm.PinnedItemUnit.X.Type3.User7, so
            // pinned units are kept per scope, invoice type and user.
            return "InvoiceForm.PinnedItemUnit." + scope + ".Type" + invoiceType.ToString(CultureInfo.InvariantCulture) + ".User" + global::App.AppSettings2.Default.CurrentUserID.ToString(CultureInfo.InvariantCulture);
        }

        private void SaveSetting(string scope, int itemUnitId)
        {
            // Non-positive item unit ids are never stored.
            if (itemUnitId <= 0) return;
            MelroliaSettingsService.Set(BuildSettingKey(scope, GetCurrentTypeId()), itemUnitId.ToString(CultureInfo.InvariantCulture),
                global::App.AppSettings2.Default.CurrentUserID, "آخر واحد أساسي مثبت مستخدم مع نوع الفاتورة");
        }

        /// <summary>
        /// Returns 0 when the setting is missing, blank, not an invariant integer or not positive,
        /// so 0 stands for no stored unit.
        /// </summary>
        private int LoadIntSetting(string scope, int invoiceType)
        {
            string raw = MelroliaSettingsService.GetString(BuildSettingKey(scope, invoiceType), string.Empty);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                int v;
                if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0)
                    return v;
            }
            return 0;
        }

        private static bool ContainsItemId(DataTable lines, int itemId)
        {
            if (lines == null || itemId <= 0) return false;
            // The item id column is searched under three names in order: ItemID, then
            // SourceItemId, then ItemId. If none exists, the result is false.
            string itemIdCol = lines.Columns.Contains("ItemID") ? "ItemID"
                : (lines.Columns.Contains(InvoiceLineColumns.SourceItemId) ? InvoiceLineColumns.SourceItemId
                : (lines.Columns.Contains("ItemId") ? "ItemId" : null));
            if (itemIdCol == null) return false;
            foreach (DataRow row in lines.Rows)
            {
                // Deleted rows are skipped because reading their current values throws.
                if (row.RowState == DataRowState.Deleted) continue;
                if (SafeConvert.ToInt(row[itemIdCol]) == itemId) return true;
            }
            return false;
        }

        /// <summary>
        /// القائمة الافتراضية لنوع فاتورة معيّن: الإعداد المحفوظ في MelroliaSettings إن كان صالحاً، وإلا defaultValue.
        /// </summary>
        private int LoadTypeSetting(int invoiceType, int defaultValue)
        {
            string raw = MelroliaSettingsService.GetString(BuildStoreSettingKey(invoiceType), string.Empty);
            int v;
            if (!string.IsNullOrWhiteSpace(raw) &&
                int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) &&
                v >= 0 && v <= 2)
                return v;
            return defaultValue;
        }

        /// <summary>
        /// نوع الفاتورة الحالي. يفضّل قيمة LkpType الحالية، وإلا نوع الفاتورة المحمّلة.
        /// </summary>
        private int GetInvoiceType()
        {
            // A non-null lookup value means the type comes from GetCurrentTypeId. Otherwise a
            // loaded invoice's type is used, and Sale when there is no invoice.
            object editValue = LkpType?.EditValue;
            if (editValue != null && editValue != DBNull.Value)
                return GetCurrentTypeId();
            return xInvoice == null ? InvoiceTypePolicy.Sale : xInvoice.InvoiceType;
        }

        private void OnLookupTypeChanged(object sender, EventArgs e)
        {
            RefreshInstallmentsUi();
        }

        private void RefreshInstallmentsUi()
        {
            if (chkInstallments == null || btnInstallmentSchedule == null) return;
            int invoiceType = GetInvoiceType();
            // Instalments are offered only for Sale and ServiceSale. Even then they need the
            // business-type switch or a plan already stored on the invoice, so an existing plan
            // stays reachable when the feature is turned off.
            bool typeAllowsInstallments = (invoiceType == InvoiceTypePolicy.Sale || invoiceType == InvoiceTypePolicy.ServiceSale);
            bool visible = typeAllowsInstallments && (ShouldShowInstallments() || _installmentHadStoredPlan);

            // Hiding the option also unchecks it, so a hidden box is never left enabled.
            if (!visible && chkInstallments.Checked)
            {
                // لا تسمح بتفعيل الأقساط لنوع فاتورة غير قبول أو بلا ترخيص.
                chkInstallments.Checked = false;
            }

            chkInstallments.Visible = visible;
            // The schedule button shows only while the box is visible and checked. The WPF bottom
            // surface, when present, gets the same visibility and checked state.
            btnInstallmentSchedule.Visible = visible && chkInstallments.Checked;

            if (_bottomWpfSurface != null)
            {
                if (_bottomWpfSurface.ChkInstallments != null)
                {
                    _bottomWpfSurface.ChkInstallments.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    _bottomWpfSurface.ChkInstallments.IsChecked = visible && chkInstallments.Checked;
                }
                if (_bottomWpfSurface.BtnInstallments != null)
                {
                    _bottomWpfSurface.BtnInstallments.Visibility = (visible && chkInstallments.Checked) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
            }

            // تحديث نص زر الجدول
            if (_installmentDraft != null && _installmentDraft.Lines != null && _installmentDraft.Lines.Count > 0)
            {
                int count = _installmentDraft.MonthsCount;
                int paid = _installmentDraft.PaidCount;
                int overdue = _installmentDraft.OverdueCount;
                int remaining = _installmentDraft.RemainingCount;
                if (paid > 0 || overdue > 0)
                {
                    string status = overdue > 0 ? string.Format("{0} متأخر", overdue) : string.Format("{0} مدفوع", paid);
                    btnInstallmentSchedule.Text = string.Format("📅 جدول الأقساط ({0}/{1} - {2})", remaining, count, status);
                    btnInstallmentSchedule.ToolTip = string.Format("{0} أقساط · مجموع النظام {2} د.{1} · مدفوع {3} د.{1} · متأخر {4} - متبقي {5} د.{1} · النظام خصم {6} د.{1}", count, _installmentDraft.TotalScheduledBC, paid, _installmentDraft.TotalPaidBC, overdue, remaining, _installmentDraft.TotalRemainingBC);
                }
                else
                {
                    btnInstallmentSchedule.Text = string.Format("📅 جدول الأقساط ({0})", count);
                    btnInstallmentSchedule.ToolTip = string.Format("{0} أقساط · مجموع النظام {1} د.{1}", count, _installmentDraft.TotalScheduledBC);
                }
            }
            else
            {
                btnInstallmentSchedule.Text = "📅 إنشاء جدول الأقساط";
                btnInstallmentSchedule.ToolTip =
                    "افتح جدولاً مقترحاً بدفعة أولى صريحة، ثم عدّل التواريخ والمبالغ يدوياً. \"فعّل الأقساط\" وحده لا يعرض جدول المشروع تلقائياً.";
            }
        }

        private void ResetInstallments()
        {
            // Clears the draft and both flags before unchecking. The uncheck runs under the
            // suppress guard, so OnInstallmentsCheckedChanged neither asks for confirmation nor
            // marks the form dirty.
            _installmentDraft = null;
            _installmentHadStoredPlan = false;
            _installmentLoadFailed = false;
            _installmentsUiSuppress = true;
            try
            {
                if (chkInstallments != null) chkInstallments.Checked = false;
            }
            finally { _installmentsUiSuppress = false; }
            // The plan fields on xInvoice are cleared as well, so a following save carries no plan
            // or interest.
            if (xInvoice != null)
            {
                xInvoice.InstallmentPlanDraft = null;
                xInvoice.InstallmentInterestBC = 0m;
                xInvoice.InstallmentPlanResolved = false;
            }
            RefreshInstallmentsUi();
        }

        private void LoadInstallmentPlan(DataRow h)
        {
            // Wires handlers first so later changes to the box reach OnInstallmentsCheckedChanged.
            // The state is then cleared before the reload. An unsaved invoice (no xInvoice, or id
            // of 0 or less) only refreshes the UI.
            WireEvents();
            _installmentDraft = null;
            _installmentHadStoredPlan = false;
            _installmentLoadFailed = false;
            if (xInvoice == null || xInvoice.InvoiceID <= 0)
            {
                RefreshInstallmentsUi();
                return;
            }
            // Stored interest is copied from the header row only when the column exists and is not
            // null. Otherwise xInvoice keeps its current value.
            if (h != null && h.Table.Columns.Contains(InvoiceColumns.InstallmentInterestBC)
                && h[InvoiceColumns.InstallmentInterestBC] != DBNull.Value)
            {
                xInvoice.InstallmentInterestBC = SafeConvert.ToDecimal(h[InvoiceColumns.InstallmentInterestBC]);
            }
            try
            {
                // A successful read that returns null means no stored plan.
                _installmentDraft = InvoiceInstallmentService.LoadPlanForInvoice(xInvoice.InvoiceID);
                _installmentHadStoredPlan = _installmentDraft != null;
            }
            catch (Exception ex)
            {
                // A failed read sets _installmentLoadFailed instead of failing the form.
                // ValidateInstallments later retries the read before saving, so a plan that could
                // not be read is not treated as absent.
                _installmentLoadFailed = true;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "تحميل جدول الأقساط (تحذير)", "InvoiceProForm", null, "استمرار العرض مع تحذير دون إخفاء الفاتورة", null, null, null, MelroliaErrorSeverity.Error);
                ShowWarningMessage("تعذر قراءة جدول الأقساط. احفظ الفاتورة بعد مراجعة الاتصال لتجنّب محو خطة موجودة في قاعدة البيانات.");
            }
            // The box is set to whether a stored plan was found. The suppress guard keeps this
            // from counting as a user edit.
            _installmentsUiSuppress = true;
            try
            {
                if (chkInstallments != null) chkInstallments.Checked = _installmentHadStoredPlan;
            }
            finally { _installmentsUiSuppress = false; }
            RefreshInstallmentsUi();
        }

        private void OnInstallmentsCheckedChanged(object sender, EventArgs e)
        {
            // Ignores changes made by code under the suppress guard.
            if (_installmentsUiSuppress) return;
            if (chkInstallments == null) return;
            // Unchecking while a stored plan exists needs confirmation. If the user declines, the
            // box is re-checked under the guard and nothing is marked dirty.
            if (!chkInstallments.Checked && _installmentHadStoredPlan)
            {
                // المستخدم يحاول إزالة الخطة المحفوظة — تأكيد صريح قبل التصفير
                if (!MelroliaDialogs.Confirm(this,
                        "إزالة الأقساط",
                        "سيتم حذف خطة الأقساط المحفوظة عند الحفظ. هل تريد المتابعة؟" + Environment.NewLine
                        + "(التغيير لا يعكس تلقائياً القيد المحاسبي — راجع الدفتر قبل التأكيد)",
                        "نعم، احذف الخطة",
                        "تراجع", false, true))
                {
                    _installmentsUiSuppress = true;
                    try { chkInstallments.Checked = true; }
                    finally { _installmentsUiSuppress = false; }
                    return;
                }
            }
            // Any accepted toggle marks the form dirty and updates the button.
            MarkDirty();
            RefreshInstallmentsUi();
        }

        private void OnInstallmentScheduleClick(object sender, EventArgs e)
        {
            int invoiceType = GetCurrentTypeId();
            // The plan dialog opens only for Sale and ServiceSale types.
            bool canEditPlan = (invoiceType == InvoiceTypePolicy.Sale || invoiceType == InvoiceTypePolicy.ServiceSale);
            if (!canEditPlan)
                return;

            // The seed is the invoice net in base currency. If that is 0, it falls back to the
            // instalment amount still on the plan or invoice. Example: a net of 0 with a draft
            // scheduling 1,100 that includes 100 interest seeds 1,000.
            decimal seed = ToBaseCurrency(GetInvoiceNetTotal());
            if (seed <= 0m) seed = GetRemainingInstallmentAmount();
            if (seed <= 0m)
            {
                ShowWarningMessage("لا يوجد رصيد متاح لتقسيط حسب حساب الأقساط المرجعية. راجع الدفعة المحفوظة، الصافي، الضرائب، والمصروفات، ثم احسب أو احفظ الفاتورة.");
                return;
            }

            using (InstallmentPlanDialog dlg = new InstallmentPlanDialog(seed, _installmentDraft))
            {
                // A cancelled dialog, or one without a result, keeps the previous draft and leaves
                // the form clean.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null)
                    return;
                _installmentDraft = dlg.Result;
            }
            MarkDirty();
            RefreshInstallmentsUi();
        }

        /// <summary>
        /// المبلغ القابل للتقسيط بالعملة الأساسية: من الجدول الحالي بعد طرح الفائدة، وإلا من المتبقي المحفوظ في الفاتورة.
        /// </summary>
        private decimal GetRemainingInstallmentAmount()
        {
            // Draft route: scheduled total minus interest (interest floored at 0), rounded to 3
            // places away from zero. It is used only when the result is positive.
            if (_installmentDraft != null && _installmentDraft.Lines != null && _installmentDraft.Lines.Count > 0)
            {
                decimal row = _installmentDraft.TotalScheduledBC - Math.Max(0m, _installmentDraft.InterestAmountBC);
                if (row > 0m) return Math.Round(row, 3, MidpointRounding.AwayFromZero);
            }
            // Otherwise a saved invoice uses Rimining minus stored interest, each floored at 0. An
            // unsaved invoice or a non-positive difference gives 0.
            if (xInvoice == null || xInvoice.InvoiceID <= 0) return 0m;
            decimal saved = Math.Max(0m, xInvoice.Rimining) - Math.Max(0m, xInvoice.InstallmentInterestBC);
            if (saved <= 0m) return 0m;
            return Math.Round(saved, 3, MidpointRounding.AwayFromZero);
        }

        private decimal GetInvoiceNetTotal()
        {
            // Net = grid total - header discount + additions + tax, plus expenses only when
            // _hdrExpensesBearerId is 1. Example: 1,000 - 50 + 0 + 150 + 20 = 1,120; with 300 paid
            // the result is 820. The result is floored at 0 and stays in document currency.
            decimal remaining = SafeConvert.ToDecimal(spTotalInvoice.EditValue) - SafeConvert.ToDecimal(_hdrDiscount)
                + SafeConvert.ToDecimal(_hdrAdditions) + SafeConvert.ToDecimal(_hdrTaxAmount)
                + (_hdrExpensesBearerId == 1 ? SafeConvert.ToDecimal(_hdrExpenses) : 0m);
            return Math.Max(0m, remaining - SafeConvert.ToDecimal(_hdrPaid));
        }

        /// <summary>
        /// حوّل قيمة من عملة المستند إلى العملة الأساسية (BC) بسعر الصرف الحالي، مقرّبة إلى 3 خانات.
        /// </summary>
        private decimal ToBaseCurrency(decimal documentAmount)
        {
            // The cached base currency id is used when set. Otherwise it is asked from
            // _currencyUi.
            int baseId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
            if (GetDocumentCurrencyId() == baseId) return Math.Round(documentAmount, 3, MidpointRounding.AwayFromZero);
            // A non-positive rate is treated as 1, so the amount only gets rounded. Example: 100
            // at rate 3.5 becomes 350.000.
            decimal xr = GetExchangeRateValue();
            if (xr <= 0m) xr = 1m;
            return Math.Round(documentAmount * xr, 3, MidpointRounding.AwayFromZero);
        }

        private decimal FromBaseCurrency(decimal baseAmount)
        {
            // This is the inverse of ToBaseCurrency, dividing by the rate without rounding. For
            // example, 350 at rate 3.5 gives 100. The same fallback to 1 keeps the rate from being
            // zero.
            int baseId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
            if (GetDocumentCurrencyId() == baseId) return baseAmount;
            decimal xr = GetExchangeRateValue();
            if (xr <= 0m) xr = 1m;
            return baseAmount / xr;
        }

        /// <summary>
        /// يتحقق من خطة الأقساط ويجهّز النسخة التي ستُحفظ مع الفاتورة.
        /// يعيد false عند وجود ما يمنع الحفظ.
        /// </summary>
        private bool ValidateInstallments(bool showMessages)
        {
            // With no invoice there is nothing to check. Otherwise the plan fields are cleared
            // first, so an early return leaves them empty. InstallmentPlanResolved then stays
            // false unless the check reaches the point where it is set.
            if (xInvoice == null) return true;
            xInvoice.InstallmentPlanDraft = null;
            xInvoice.InstallmentInterestBC = 0m;
            xInvoice.InstallmentPlanResolved = false;
            int invoiceType = GetCurrentTypeId();
            bool canEditPlan = (invoiceType == InvoiceTypePolicy.Sale || invoiceType == InvoiceTypePolicy.ServiceSale);
            // Other invoice types pass without a plan. So does any invoice where instalments are
            // hidden and no plan was stored.
            if (!canEditPlan) return true;
            if (!ShouldShowInstallments() && !_installmentHadStoredPlan) return true;

            bool enabled = (chkInstallments != null && chkInstallments.Checked);
            // A failed load with the box off would look like removing the plan, so the read is
            // retried before the save. This only runs when showMessages is true. If the retry
            // returns null, validation goes on as if there were no plan.
            if (_installmentLoadFailed & showMessages && !enabled)
            {
                // إعادة تحميل صريحة قبل الحفظ لمنع حذف خطة موجودة بسبب قراءة فاشلة أثناء فتح الشاشة.
                try
                {
                    _installmentDraft = InvoiceInstallmentService.LoadPlanForInvoice(xInvoice.InvoiceID);
                    _installmentHadStoredPlan = _installmentDraft != null;
                    _installmentLoadFailed = false;
                    // A plan found on retry re-checks the box and returns false, so the user saves
                    // again with instalments on.
                    if (_installmentHadStoredPlan)
                    {
                        ShowWarningMessage("تم العثور على جدول أقساط محفوظ أفضل من المعاينة الفاشلة. سيُحفظ الجدول كما هو - فعّل \"الأقساط\" إذا كنت تريد تعديله.");
                        _installmentsUiSuppress = true;
                        try { if (chkInstallments != null) chkInstallments.Checked = true; }
                        finally { _installmentsUiSuppress = false; }
                        RefreshInstallmentsUi();
                        return false; // يوقف الحفظ لإعادة التنفيذ بـ chk=ON
                    }
                }
                catch (Exception ex)
                {
                    // A second failed read blocks the save, so an unread plan is never
                    // overwritten.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "إعادة تحميل جدول الأقساط قبل الحفظ", "InvoiceProForm", null, "إيقاف الحفظ حماية من فقدان خطة موجودة", null, null, null, MelroliaErrorSeverity.Error);
                    ShowWarningMessage("لا يمكن الحفظ لأن تحميل جدول الأقساط فشل مرة أخرى. افتح الجدول يدوياً بعد عودة الاتصال، أو فعّل الأقساط لإنشاء خطة جديدة وحفظها.");
                    return false;
                }
            }

            // From here the plan counts as resolved. An unchecked box resolves to no plan and
            // passes.
            xInvoice.InstallmentPlanResolved = true;
            if (!enabled) return true;

            // An enabled plan needs _payTypeId to be something other than 0.
            if (_payTypeId == 0)
            {
                ShowWarningMessage("خصم الأقساط من الصندوق يتطلب دفعة محفوظة بالصندوق (الدفعة الأولى نقداً). اختر طريقة دفع صندوق أو استخدم دفعة أولى نقدية، ثم افتح جدول الأقساط.");
                return false;
            }

            // When the header carries no tax, the expected VAT is computed from the lines. Any
            // positive expected tax blocks the plan, and so does a failure while computing it.
            if (SafeConvert.ToDecimal(_hdrTaxAmount) <= 0m)
            {
                decimal requiredTax = 0m;
                try
                {
                    InvoiceVatService vatSvc = new InvoiceVatService();
                    InvoiceVatService.VatComputation expected = vatSvc.ComputeExpected(Lines, invoiceType,
                        SafeConvert.ToDecimal(_hdrDiscount), true, null, false);
                    if (expected != null && expected.Applicable) requiredTax = expected.ExpectedTax;
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "حساب الضريبة قبل الأقساط", "InvoiceProForm", null, "إيقاف الحفظ حتى تصحيح الضريبة عند المزامنة", null, null, null, MelroliaErrorSeverity.Error);
                    ShowWarningMessage("تعذر حساب الضريبة قبل تفعيل الأقساط. احفظ الفاتورة بعد مراجعة الإعدادات.");
                    return false;
                }

                if (requiredTax > 0m)
                {
                    ShowWarningMessage("فاتورة ضريبية بمبلغ " + requiredTax.ToString(F3Format) + " لا يمكن أقساطها للعميل الآن. احفظ أو اعتمد الفاتورة أولاً حتى تنشأ فاتورة ضريبة منفصلة بتاريخ الضريبة، وبعدها أنشئ جدول الأقساط على الفاتورة والضريبة منفصلتين.");
                    return false;
                }
            }

            // The seed is the header remaining amount in base currency. If nothing remains, the
            // save is blocked.
            decimal seed = ToBaseCurrency(SafeConvert.ToDecimal(_hdrRemaining));
            if (seed <= 0m)
            {
                ShowWarningMessage("لا يوجد رصيد متبقي لتقسيطه حالياً. عدّل الدفعة الأولى أو الإجماليات أولاً.");
                return false;
            }

            InstallmentPlanDraft draft = _installmentDraft;
            // A draft is stale when it has no lines. It is also stale when its scheduled total
            // differs from seed plus interest by more than 0.005 after both are rounded to 3
            // places. Example: seed 900 and interest 100 match a schedule of 1,000.000, but a
            // schedule of 1,050 reopens the dialog.
            bool resetBecausePlanIsStale = draft == null || draft.Lines == null || draft.Lines.Count == 0;
            if (!resetBecausePlanIsStale)
            {
                decimal existingScheduled = seed + Math.Max(0m, draft.InterestAmountBC);
                if (Math.Abs(Math.Round(draft.TotalScheduledBC, 3, MidpointRounding.AwayFromZero)
                            - Math.Round(existingScheduled, 3, MidpointRounding.AwayFromZero)) > 0.005m)
                {
                    resetBecausePlanIsStale = true;
                }
            }
            if (resetBecausePlanIsStale)
            {
                using (InstallmentPlanDialog dlg = new InstallmentPlanDialog(seed, draft))
                {
                    // Cancelling the dialog blocks the save. Accepting it replaces the form's
                    // draft and refreshes the button.
                    if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null)
                    {
                        ShowWarningMessage("تم تفعيل الأقساط. افتح جدول الأقساط، راجع الدفعة الأولى والأقساط في الشاشة الرئيسية ثم اضغط حسنا قبل الحفظ.");
                        return false;
                    }
                    draft = dlg.Result;
                }
                _installmentDraft = draft;
                RefreshInstallmentsUi();
            }

            // The down payment is refreshed from the header paid amount on every validation.
            draft.DownPaymentBC = ToBaseCurrency(SafeConvert.ToDecimal(_hdrPaid));
            decimal interestBC = Math.Max(0m, Math.Round(draft.InterestAmountBC, 3, MidpointRounding.AwayFromZero));
            // Positive interest is added to the header remaining after converting it to document
            // currency. For example, 50 in base currency at rate 2 adds 25.
            if (interestBC > 0m)
                _hdrRemaining = SafeConvert.ToDecimal(_hdrRemaining) + FromBaseCurrency(interestBC);
            // Only now do the plan and rounded interest reach xInvoice for the save.
            xInvoice.InstallmentPlanDraft = draft;
            xInvoice.InstallmentInterestBC = interestBC;
            return true;
        }

        private decimal ComputeLineUnitPrice(DataRow row)
        {
            // Reads the line's plan discount total, and returns 0 when it is not positive.
            decimal measure = GetDecimalValue(row, InvoiceLineColumns.ItemDiscountTotal);
            if (measure <= 0m)
                return 0m;

            // Missing basis columns read as 0. If either basis is 0 or less, or both bases are
            // equal, the discount is returned unchanged.
            int quantityBasis = SafeConvert.ToInt(row.Table.Columns.Contains(InvoiceLineColumns.DiscountBasis) ? row[InvoiceLineColumns.DiscountBasis] : 0);
            int storedBasis = SafeConvert.ToInt(row.Table.Columns.Contains("MeasurementKindAtSearch") ? row["MeasurementKindAtSearch"] : 0);
            if (quantityBasis <= 0 || storedBasis <= 0 || quantityBasis == storedBasis)
                return measure;

            // When the two bases differ, the discount is divided by a positive ItemMeasurementRaw.
            // Example: discount 12 with measurement 4 gives 3. A non-positive measurement keeps
            // the discount as it is.
            decimal measurement = GetDecimalValue(row, InvoiceLineColumns.ItemMeasurementRaw);
            if (measurement <= 0m)
                return measure;

            return measure / measurement;
        }

        /// <summary>
        /// يحسب خصومات خطط الخصم على الأصناف ويعيد حساب إجماليات الأسطر.
        /// </summary>
        private void ApplyDiscountPlans()
        {
            // _applyingDiscountPlans guards against re-entry while rows are being rewritten. It is
            // cleared in finally even if a recalculation throws.
            if (_applyingDiscountPlans) return;
            DataTable lines = Lines;
            if (lines == null) return;

            // The plan columns are ensured before anything reads them. Invoice types that are not
            // eligible have every stored plan discount cleared.
            DiscountPlanService.EnsurePlanColumns(lines);
            int invoiceType = GetCurrentTypeId();
            if (!DiscountPlanService.IsPlanEligibleInvoiceType(invoiceType))
            {
                ClearDiscountPlans(lines);
                return;
            }

            DateTime invoiceDate = SafeConvert.ToDateTime(deDate.EditValue);
            // A missing invoice date falls back to now.
            if (invoiceDate == DateTime.MinValue) invoiceDate = DateTime.Now;

            List<DiscountPlanDef> plans = GetDiscountPlans(invoiceDate);
            // A failed plan load or category lookup leaves the lines untouched.
            if (plans == null) return;

            Dictionary<int, int> measureByRow = LoadItemUnitCategories(lines);
            if (measureByRow == null) return;

            // Line inputs and per-line results come from the plan service, using the invoice type,
            // date and cached plans.
            List<DiscountPlanLineInput> inputs = _discountPlanSvc.BuildLineInputs(lines, measureByRow);
            List<DiscountPlanLineResult> results = DiscountPlanService.ComputePlanDiscounts(
                invoiceType, invoiceDate, plans, inputs);

            _applyingDiscountPlans = true;
            try
            {
                // Lines are recalculated and the grid refreshed only when StampResults reports
                // true. Deleted and detached rows are skipped.
                if (_discountPlanSvc.StampResults(lines, results))
                {
                    foreach (DataRow row in lines.Rows)
                    {
                        if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;
                        RecalculateLine(row);
                    }
                    gridView?.RefreshData();
                }
            }
            finally { _applyingDiscountPlans = false; }
        }

        private void ClearDiscountPlans(DataTable lines)
        {
            // Does nothing unless some row passes HasPositiveBalanceOrQty.
            bool any = lines.Rows.Cast<DataRow>().Any(HasPositiveBalanceOrQty);
            if (!any) return;

            _applyingDiscountPlans = true;
            try
            {
                // Otherwise every live row has its plan discount, plan id and summary cleared, and
                // its total recomputed, under the same re-entry guard.
                foreach (DataRow row in lines.Rows)
                {
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;
                    row[InvoiceLineColumns.ItemDiscountTotal] = 0m;
                    row[InvoiceLineColumns.ItemDiscountPlanId] = 0;
                    row[InvoiceLineColumns.ItemDiscountSummary] = string.Empty;
                    RecalculateLine(row);
                }
                gridView?.RefreshData();
            }
            finally { _applyingDiscountPlans = false; }
        }

        private void RecalculateLine(DataRow row)
        {
            // Total = quantity x price - extra discount - plan discount, where the plan discount
            // comes from ComputeLineUnitPrice.
            decimal qty = SafeConvert.ToDecimal(row[InvoiceLineColumns.QuantityPacked]);
            decimal price = SafeConvert.ToDecimal(row[InvoiceLineColumns.SalePrice]);
            decimal extraDis = SafeConvert.ToDecimal(row[InvoiceLineColumns.ExtraDiscount]);
            bool returnDoc = SafeConvert.ToBoolean(row[InvoiceLineColumns.ReturnDocument]);

            // Negative inputs and a negative result are clamped to 0, and rows marked as a return
            // document get 0. Example: quantity 3, price 10, extra 2, plan 4 gives 24.
            if (qty < 0m) qty = 0m;
            if (price < 0m) price = 0m;
            if (extraDis < 0m) extraDis = 0m;
            decimal defaultTotal = returnDoc ? 0m : qty * price - extraDis - ComputeLineUnitPrice(row);
            if (defaultTotal < 0m) defaultTotal = 0m;

            row[InvoiceLineColumns.TotalPrice] = defaultTotal;
            // The currency values are updated after TotalPrice is written.
            UpdateLineCurrencyValues(row);
        }

        private List<DiscountPlanDef> GetDiscountPlans(DateTime invoiceDate)
        {
            // The cache is reused only for the same date and edit mode, within 60 seconds of
            // loading. Any change or an older cache triggers a reload.
            if (_discountPlansCache != null && _discountPlansCacheDate == invoiceDate.Date
                && _discountPlansCacheIsEdit == _isEditMode && (DateTime.Now - _discountPlansCacheLoadedAt).TotalSeconds < 60)
                return _discountPlansCache;

            try
            {
                _discountPlansCache = _discountPlanSvc.LoadPlans(database, null, invoiceDate, _isEditMode);
                _discountPlansCacheDate = invoiceDate.Date;
                _discountPlansCacheIsEdit = _isEditMode;
                _discountPlansCacheLoadedAt = DateTime.Now;
                // A successful load resets the warning flag, so a later failure is reported again.
                _discountPlansLoadWarned = false;
                return _discountPlansCache;
            }
            catch (Exception ex)
            {
                // A failure is logged and shown once until the next successful load. It returns
                // null so ApplyDiscountPlans leaves the lines unchanged.
                if (!_discountPlansLoadWarned)
                {
                    _discountPlansLoadWarned = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "تحميل خطط الخصم على الأصناف والوحدات", "InvoiceProForm", null, "تعذر تحميل خطط الامتياز", null, null, null, MelroliaErrorSeverity.Error);
                    xClsMain.ShowErrorAlert("تعذر احتساب الخصومات على الأصناف/الوحدات من قاعدة البيانات");
                }
                return null;
            }
        }
    }
}
