/*
 * Shows a modal invoice-approval dialog where the user confirms discount, shipping, additions,
 * tax, paid amount and cash box, then hands the confirmed figures back to the caller. ShowConfirm,
 * or the FrmInvoiceTotalsUnified subclasses, fill the public Initial and Can properties and the
 * currency context, capture a tax baseline, and open the form. Load binds the lookups and
 * permissions, and OnShown writes the starting values and runs the first recalculation. Each
 * amount editor and the shipping-bearer choice feed RecalculateTotals, which stores the net and
 * remaining and refreshes the summary in document and base currency. Approving validates, fills
 * the Out properties, lets an optional interceptor veto, and closes with OK.
 */
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using App;
using AccountModels;
using Localization2;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using LayoutVisibility = DevExpress.XtraLayout.Utils.LayoutVisibility;

namespace RalveDor.AppForms.Invoice
{
    public class FrmInvoiceTotalsPopup : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Pay type ids compared against InitialPayTypeId. Ids 3, 4 and 5 appear only as literals
        /// in UpdatePayTypeLabel and GetSelectedPayTypeId, where they pass through unchanged.
        /// </summary>
        private const int PAY_CASH = 0;
        private const int PAY_PARTIAL = 1;
        private const int PAY_CREDIT = 2;
        /// <summary>
        /// Shipping-bearer ids. They equal the combo indexes set by BindExpensesBearerOptions, so
        /// index 0 is the seller and index 1 is the customer.
        /// </summary>
        private const int EXP_SELLER = 0;
        private const int EXP_CUSTOMER = 1;

        /// <summary>
        /// N2 formats every money editor, the percent fields and the summary amounts with two
        /// decimals. CurrencyAmountFormat appends the currency code after the amount.
        /// </summary>
        private const string AmountFormat = "N2";
        private const string CurrencyAmountFormat = "{0:N2} {1}";

        /// <summary>
        /// Bottom action bar, built once by ApplyTotalsPopupResponsiveLayout. It holds the approve
        /// button, the foreign-print checkbox and the cancel button after they are taken out of the
        /// layout control.
        /// </summary>
        private Panel _pnlTotalsBottomBar;
        private TableLayoutPanel _tblTotalsBottomActions;
        /// <summary>
        /// Guards the one-time subscription in OnLoad so Shown and DpiChanged handlers are never
        /// added twice.
        /// </summary>
        private bool _totalsResponsiveHooked;
        /// <summary>
        /// Set the first time the bottom bar is built, so later layout passes only resize and
        /// reposition.
        /// </summary>
        private bool _totalsResponsiveBuilt;
        /// <summary>
        /// Tax amount and discount captured together. SyncTaxWithDiscountAdjustment scales the tax
        /// by the ratio of the new taxable base to the base at this baseline.
        /// </summary>
        private decimal _taxBaselineAmount;
        private decimal _taxBaselineDiscount;
        /// <summary>
        /// True while OnShown writes the initial editor values. RecalculateTotals and the
        /// recalculation in ApplyCurrencyContext return early meanwhile, so the summary is computed
        /// once after every field is filled.
        /// </summary>
        private bool _inCodeChange;
        /// <summary>
        /// Set while SyncTaxWithDiscountAdjustment writes the tax editor. SyncPercentWithAmount
        /// then returns at once instead of treating the write as a manual tax edit.
        /// </summary>
        private bool _taxSyncInProgress;
        /// <summary>
        /// Becomes true at the end of the Load handler. Before that, ApplyCurrencyContext only
        /// stores the currency and leaves recalculation to OnShown.
        /// </summary>
        private bool _isPopupLoaded;
        /// <summary>
        /// Set while code writes the discount amount or the discount percent. Without it, the
        /// change handlers would flip the entry mode or recurse.
        /// </summary>
        private bool _discountSyncInProgress;
        /// <summary>
        /// Net and remaining from the last RecalculateTotals. Validation, FillRemaining,
        /// GetSelectedPayTypeId and ApproveAndAccept read these values rather than recomputing.
        /// </summary>
        private decimal _net;
        private decimal _remaining;
        /// <summary>
        /// Records which discount field the user last edited. In Percentage mode, RecalculateTotals
        /// derives the amount from the percent on every pass.
        /// </summary>
        private EntryMode _discountEntryMode;
        private EntryMode _taxEntryMode;

        /// <summary>
        /// Used only to load cash boxes when the caller supplied none or an empty table.
        /// </summary>
        private readonly Account xAccount = new Account();
        private readonly ClsMain xClsMain = ClsMain.Instance;

        /// <summary>
        /// base.OnLoad raises Load first, so FrmInvoiceTotalsPopup_Load has bound data, applied
        /// theme and reset the print option before the responsive layout runs.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!_totalsResponsiveHooked)
            {
                _totalsResponsiveHooked = true;
                Shown += FrmInvoiceTotalsPopup_ResponsiveShown;
                DpiChanged += FrmInvoiceTotalsPopup_ResponsiveDpiChanged;
            }
            ApplyTotalsPopupResponsiveLayout(true);
        }

        /// <summary>
        /// Runs the layout again once the dialog is on screen, when Owner and the final position
        /// are known, and keeps it inside the owner's working area.
        /// </summary>
        private void FrmInvoiceTotalsPopup_ResponsiveShown(object sender, EventArgs e)
        {
            ApplyTotalsPopupResponsiveLayout(true);
        }

        /// <summary>
        /// A DPI change alters the scale factor used for the bar height and the fixed button
        /// column, so the layout is recomputed.
        /// </summary>
        private void FrmInvoiceTotalsPopup_ResponsiveDpiChanged(object sender, DpiChangedEventArgs e)
        {
            ApplyTotalsPopupResponsiveLayout(true);
        }

        /// <summary>
        /// تحكم في الحجم والسكرول والموضع — لا يُستدعى من Load قبل ShowDialog(owner).
        /// </summary>
        private void ApplyTotalsPopupResponsiveLayout(bool ensureOnScreen)
        {
            // Returns without effect while the form is being torn down or before the designer
            // controls exist.
            if (IsDisposed || Disposing || pnlMain == null || layoutControl1 == null)
            {
                return;
            }

            // The screen is taken from the owner when there is one, so the popup is clamped to the
            // monitor of the invoice window.
            var owner = Owner ?? this;
            var ownerScreen = System.Windows.Forms.Screen.FromControl(owner);
            var work = ownerScreen.WorkingArea;
            // Scale relative to 96 DPI. At 144 DPI this gives 1.5, so the bar is max(56, 93) = 93
            // pixels high and the cancel column is max(130, 225) = 225 pixels wide. At 96 DPI they
            // are 62 and 150.
            var dpiScale = DeviceDpi > 0 ? DeviceDpi / 96.0 : 1.0;

            // The bar is built only once. Later calls only adjust visibility, column widths,
            // colour, size and position.
            if (!_totalsResponsiveBuilt)
            {
                _totalsResponsiveBuilt = true;
                pnlMain.SuspendLayout();
                layoutControl1.BeginUpdate();
                try
                {
                    // Hides the layout items that hosted the approve button, the cancel button and
                    // the checkbox, because those controls move into the bottom bar below.
                    if (layoutControlItem16 != null) layoutControlItem16.Visibility = LayoutVisibility.Never;
                    if (layoutControlItem11 != null) layoutControlItem11.Visibility = LayoutVisibility.Never;
                    if (layoutControlItem3 != null) layoutControlItem3.Visibility = LayoutVisibility.Never;

                    // Lets the remaining fields scroll when the form is shrunk to fit a small
                    // working area.
                    layoutControl1.AutoScroll = true;

                    _pnlTotalsBottomBar = new Panel
                    {
                        Name = "pnlTotalsBottomBar",
                        Dock = DockStyle.Bottom,
                        Height = Math.Max(56, (int)Math.Round(62 * dpiScale)),
                        Padding = new Padding(4, 6, 4, 2),
                        BackColor = MelroliaInvoiceThemeService.PanelColor(_isDarkMode)
                    };
                    // With RightToLeft set, column 0 is drawn on the right. Approve sits on the
                    // right, the checkbox in the middle, and cancel in the fixed-width left
                    // column.
                    _tblTotalsBottomActions = new TableLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        ColumnCount = 3,
                        RowCount = 1,
                        RightToLeft = RightToLeft.Yes,
                        BackColor = Color.Transparent
                    };
                    _tblTotalsBottomActions.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                    _tblTotalsBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
                    _tblTotalsBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
                    _tblTotalsBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (float)Math.Max(130, (int)Math.Round(150 * dpiScale))));

                    // Each control loses its layout-control style controller and is detached from
                    // its old parent before being docked into a table cell. Null entries are
                    // skipped.
                    foreach (var control in new Control[] { btnApprove, chkLatinPrint, btnCancel })
                    {
                        if (control == null) continue;
                        if (control is DevExpress.XtraEditors.BaseControl baseControl)
                            baseControl.StyleController = null;
                        control.Parent?.Controls.Remove(control);
                        control.Dock = DockStyle.Fill;
                        control.Margin = new Padding(4, 2, 4, 2);
                    }

                    if (btnApprove != null) _tblTotalsBottomActions.Controls.Add(btnApprove, 0, 0);
                    if (chkLatinPrint != null) _tblTotalsBottomActions.Controls.Add(chkLatinPrint, 1, 0);
                    if (btnCancel != null) _tblTotalsBottomActions.Controls.Add(btnCancel, 2, 0);
                    _pnlTotalsBottomBar.Controls.Add(_tblTotalsBottomActions);
                    pnlMain.Controls.Add(_pnlTotalsBottomBar);
                    // WinForms docks controls in reverse z-order. Sending the bottom bar to the
                    // back lets it claim its strip first, and the fill-docked layout control
                    // brought to the front takes the rest.
                    _pnlTotalsBottomBar.SendToBack();

                    layoutControl1.BringToFront();
                }
                finally
                {
                    // EndUpdate and ResumeLayout sit in finally so a failure while moving controls
                    // cannot leave the layout suspended.
                    layoutControl1.EndUpdate();
                    pnlMain.ResumeLayout(true);
                }
            }

            // Hidden again on each call because ResetLatinPrintOption, run from Load before this,
            // may have made it visible.
            if (layoutControlItem3 != null)
                layoutControlItem3.Visibility = LayoutVisibility.Never;
            // The foreign-print checkbox only makes sense when the invoice is about to be printed.
            if (chkLatinPrint != null)
                chkLatinPrint.Visible = IsSaveAndPrintRequest;
            // Without printing, column 0 takes 100 percent and column 1 collapses to zero width,
            // so approve fills the space the hidden checkbox would use.
            if (_tblTotalsBottomActions != null && _tblTotalsBottomActions.ColumnStyles.Count >= 3)
            {
                _tblTotalsBottomActions.ColumnStyles[0] = new ColumnStyle(SizeType.Percent, IsSaveAndPrintRequest ? 52f : 100f);
                _tblTotalsBottomActions.ColumnStyles[1] = IsSaveAndPrintRequest
                    ? new ColumnStyle(SizeType.Percent, 48f)
                    : new ColumnStyle(SizeType.Absolute, 0f);
            }

            // Repainted on every pass so the bar follows the current dark or light setting.
            if (_pnlTotalsBottomBar != null)
                _pnlTotalsBottomBar.BackColor = MelroliaInvoiceThemeService.PanelColor(_isDarkMode);

            // Caps the size at the working area minus 24 pixels but never below 520 by 380. On a
            // 1366 by 728 area the caps are 1342 and 704, so the 724 by 687 designer size is kept.
            var maxW = Math.Max(520, work.Width - 24);
            var maxH = Math.Max(380, work.Height - 24);
            if (Width > maxW) Width = maxW;
            if (Height > maxH) Height = maxH;

            // Clamps the position to leave a 12 pixel margin. With a working area 0 to 1366, width
            // 724 and Left 900, left becomes min(630, 900) = 630. The outer Math.Max is applied
            // last, so the left and top edges win when the form is larger than the area.
            if (ensureOnScreen)
            {
                var left = Math.Max(work.Left + 12, Math.Min(work.Right - Width - 12, Left));
                var top = Math.Max(work.Top + 12, Math.Min(work.Bottom - Height - 12, Top));
                Location = new Point(left, top);
            }
        }

        /// <summary>مبلغ الضريبة عند قاعدة الحسم من المعاملة — يُعاد حسابه من نسبة الضريبة عند تغيير الحسم.</summary>
        protected void CaptureTaxAmountBaseline()
        {
            // A positive initial percent takes precedence over the stored discount amount as the
            // baseline discount. Either way it is capped at the total, so the base total minus
            // discount cannot go negative.
            _taxBaselineAmount = PositiveMoney(InitialTaxAmount);
            var baseDiscount = InitialDiscountPercent.HasValue && InitialDiscountPercent.Value > 0m
                ? InvoiceHeaderDiscountPercent.AmountFromPercent(TotalAmount, InitialDiscountPercent.Value)
                : PositiveMoney(InitialDiscount);
            var totalCeiling = PositiveMoney(TotalAmount);
            _taxBaselineDiscount = baseDiscount > totalCeiling ? totalCeiling : baseDiscount;
        }

        /// <summary>
        /// Keeps the tax proportional to the taxable base when the discount changes. With total
        /// 1000, baseline discount 100, baseline tax 90 and a new discount of 200, the tax becomes
        /// 90 × 800 / 900 = 80.00. Does nothing when the tax editor is missing or a tax sync is
        /// already running.
        /// </summary>
        private void SyncTaxWithDiscountAdjustment()
        {
            var spTax = GetNamedControl<SpinEdit>(nameof(spTaxAmount));
            if (spTax == null || _taxSyncInProgress)
                return;

            var total = PositiveMoney(TotalAmount);
            var baseBase = total - _taxBaselineDiscount;
            // When the baseline discount equals the total there is no base to scale from, and the
            // tax is left as the user typed it.
            if (baseBase <= 0m)
                return;

            var currentDiscount = PositiveMoney(ToDecimal(spDiscount.EditValue));
            // The discount is capped at the total before scaling, so the adjusted base is never
            // negative.
            if (currentDiscount > total) currentDiscount = total;
            var adjustedBase = total - currentDiscount;
            var adjustedTax = Math.Round(
                _taxBaselineAmount * PositiveMoney(adjustedBase) / baseBase,
                2,
                MidpointRounding.AwayFromZero);
            // Skips the write when the rounded value is unchanged, which avoids raising the
            // editor's change event for nothing.
            if (adjustedTax == Math.Round(ToDecimal(spTax.EditValue), 2, MidpointRounding.AwayFromZero))
                return;

            _taxSyncInProgress = true;
            try
            {
                spTax.EditValue = adjustedTax;
            }
            finally
            {
                _taxSyncInProgress = false;
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure, which shows a message, focuses
        /// the offending editor where there is one, and returns false. GetCurrentPopupPayTypeId is
        /// the pay type the popup was opened with; GetSelectedPayTypeId is what it resolves to from
        /// paid versus net.
        /// </summary>
        private bool ValidateAndAccept()
        {
            var paid = ToDecimal(spPaid.EditValue);
            var tax = GetDec(nameof(spTaxAmount));
            var discount = ToDecimal(spDiscount.EditValue);
            var net = _net;
            var payType = GetCurrentPopupPayTypeId();
            var resolvedPayType = GetSelectedPayTypeId();
            var maxTaxableBase = CalculateCurrentTaxableBase();
            // The discount ceiling is the raw invoice total, not the taxable base, so additions
            // and shipping do not raise it.
            var maxDiscount = Math.Max(0m, TotalAmount);

            if (discount < 0m)
            {
                ShowValidationError("قيمة الخصم لا تكون أقل من صفر.");
                spDiscount.Focus();
                return false;
            }

            if (discount > maxDiscount)
            {
                ShowValidationError("قاعدة حساب الضريبة أصبحت أقل من صفر بعد الخصم. قلّل الخصم أو الشحن قبل إقرار الدفع.");
                spDiscount.Focus();
                return false;
            }

            if (tax < 0m)
            {
                ShowValidationError("قيمة الضريبة لا تكون أقل من صفر.");
                FocusControl(nameof(spTaxAmount));
                return false;
            }

            // The tax may not exceed the taxable base computed from the current discount,
            // additions, shipping and bearer, the same base RecalculateTotals shows.
            if (tax > maxTaxableBase)
            {
                ShowValidationError("الضريبة أصبحت أكبر من قاعدة الضريبة بعد الحسم. قلّل الضريبة أو الخصم قبل إقرار الدفع.");
                FocusControl(nameof(spTaxAmount));
                return false;
            }

            // Only a popup opened as partial payment needs a positive net and a positive paid
            // amount. Other pay types accept a zero paid amount.
            if (payType == PAY_PARTIAL)
            {
                if (net <= 0m)
                {
                    ShowValidationError("المدّ الجزئي يتطلب أن يكون الصافي أكبر من صفر.");
                    return false;
                }

                if (paid <= 0m)
                {
                    ShowValidationError("للمدّ الجزئي يجب إدخال مبلغ أكبر من صفر ولا يتجاوز الصافي.");
                    spPaid.Focus();
                    return false;
                }
            }

            // For non-sale invoices, paid may exceed net only when AllowPaidWithCredit is set.
            // Sale invoices are never checked here.
            if (!AllowPaidWithCredit && !IsSaleInvoice && paid > net)
            {
                ShowValidationError("المبلغ المدفوع لا يستطيع تجاوز الصافي لأنه يُستخدم فقط لتعبئة الرصيد.");
                spPaid.Focus();
                return false;
            }

            // Every resolved pay type except credit needs a cash box id above zero. An initial
            // credit invoice with 40 paid of a 100 net resolves to partial and therefore needs a
            // cash box.
            if (resolvedPayType != PAY_CREDIT && (lkpCashBox.EditValue == null ||
                ToDecimal(lkpCashBox.EditValue) <= 0m))
            {
                ShowValidationError("يرجى اختيار صندوق.");
                lkpCashBox.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prefers the application-wide validation alert. If that throws ObjectDisposedException or
        /// InvalidOperationException, or the singleton is null, a warning dialog owned by this form
        /// is shown instead.
        /// </summary>
        private void ShowValidationError(string message)
        {
            if (xClsMain != null)
            {
                try
                {
                    xClsMain.ShowValidationAlert(message);
                }
                catch (ObjectDisposedException)
                {
                    MelroliaDialogs.Warn(this, "تنبيه", message, null);
                }
                catch (InvalidOperationException)
                {
                    MelroliaDialogs.Warn(this, "تنبيه", message, null);
                }

                return;
            }

            MelroliaDialogs.Warn(this, "تنبيه", message, null);
        }

        /// <summary>
        /// Same fallback pattern as ShowValidationError, but for error alerts.
        /// </summary>
        private void ShowErrorAlert(string message)
        {
            if (xClsMain != null)
            {
                try
                {
                    xClsMain.ShowErrorAlert(message);
                }
                catch (ObjectDisposedException)
                {
                    MelroliaDialogs.Error(this, "خطأ في التطبيق", message, "RALVEDOR", null);
                }

                catch (InvalidOperationException)
                {
                    MelroliaDialogs.Error(this, "خطأ في التطبيق", message, "RALVEDOR", null);
                }

                return;
            }

            MelroliaDialogs.Error(this, "خطأ في التطبيق", message, "RALVEDOR", null);
        }

        /// <summary>
        /// Receives the template chosen by the key or button that triggered approval; the save-only
        /// keys pass string.Empty. The Out properties are written before the interceptor runs, but
        /// they reach ShowConfirm only when the dialog closes with OK.
        /// </summary>
        private void ApproveAndAccept(string requestedTemplateCode = null)
        {
            try
            {
                if (!ValidateAndAccept())
                    return;

                // The requested template code is normalised against the current effective Arabic
                // template before being stored.
                RequestedPrintTemplateCode = MelroliaPrintCenterService.NormalizeAnyInvoiceTemplateCode(
                    requestedTemplateCode,
                    MelroliaPrintCenterService.GetEffectiveArabicInvoiceTemplateCode()
                );
                // The pay type is resolved from the current paid and net, so an initial credit
                // invoice that is fully paid is returned as cash.
                SelectedPayTypeId = GetSelectedPayTypeId();
                SelectedCashBoxId = lkpCashBox.EditValue == null
                    ? 0
                    : Convert.ToInt32(lkpCashBox.EditValue);

                OutDiscount = ToDecimal(spDiscount.EditValue);
                // النسبة المسجّلة على الفاتورة تتبع وضع الإدخال: حقل النسبة لا يُعدّ البنود مرة أخرى عند الحفظ.
                OutDiscountPercent = _discountEntryMode == EntryMode.Percentage
                    ? GetDec(nameof(spDiscountPercintge))
                    : (decimal?)null;
                OutExpenses = ToDecimal(spExpenses.EditValue);
                // Additions are returned only for sale invoices, matching IsAdditionsApplicable
                // and the zero that OnShown writes for other types.
                OutAdditions = IsAdditionsApplicable()
                    ? ToDecimal(spAdditions.EditValue)
                    : 0m;
                OutTaxAmount = GetDec(nameof(spTaxAmount));
                OutPaid = ToDecimal(spPaid.EditValue); // المبلغ المدفوع بالعملة الأصلية
                OutNet = _net;        // الصافي بالعملة الأصلية
                OutRemaining = _remaining; // المتبقي بالعملة الأصلية
                SelectedExpensesBearerId = GetExpensesBearerValue();

                // The interceptor sees each initial value beside its new value and can veto
                // approval. Returning false leaves the dialog open without a result.
                if (ApprovalInterceptor != null)
                {
                    var context = new InvoiceTotalsApprovalContext
                    {
                        IsEditMode = IsEditModeContext,
                        CurrentInvoiceId = CurrentInvoiceIdContext,
                        InvoiceType = InvoiceType,
                        InvoiceCode = InvoiceCode ?? string.Empty,
                        TotalAmount = TotalAmount,
                        InitialPayTypeId = InitialPayTypeId ?? 0,
                        NewPayTypeId = SelectedPayTypeId,
                        InitialCashBoxId = InitialCashBoxId ?? 0,
                        NewCashBoxId = SelectedCashBoxId,
                        InitialDiscount = InitialDiscount,
                        NewDiscount = OutDiscount,
                        InitialExpenses = InitialExpenses,
                        NewExpenses = OutExpenses,
                        InitialAdditions = InitialAdditions,
                        NewAdditions = OutAdditions,
                        InitialTaxAmount = InitialTaxAmount,
                        NewTaxAmount = OutTaxAmount,
                        InitialPaid = InitialPaid,
                        NewPaid = OutPaid,
                        InitialExpensesBearerId = InitialExpensesBearerId,
                        NewExpensesBearerId = SelectedExpensesBearerId,
                        NetAmount = OutNet,
                        RemainingAmount = OutRemaining
                    };

                    bool ok = false;

                    ok = ApprovalInterceptor.Invoke(context);

                    if (!ok)
                        return;
                }


                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "ApproveInvoiceTotals",
                    nameof(FrmInvoiceTotalsPopup), null, nameof(ApproveAndAccept), null, "InvoiceCode", InvoiceCode,
                    MelroliaErrorSeverity.Error);
                ShowErrorAlert(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر اعتماد الفاتورة.", MelroliaErrorCategory.Business));
            }
        }
        private void Cancel() { DialogResult = DialogResult.Cancel; Close(); }
        /// <summary>
        /// Sets paid to the whole current net, so the remaining drops to zero on the next
        /// recalculation. Ignored when paid is not editable.
        /// </summary>
        private void FillRemaining()
        {
            if (!CanEditPaid)
                return;
            spPaid.EditValue = _net;
        }
        /// <summary>
        /// KeyPreview lets these shortcuts reach the form before the focused editor handles them.
        /// Enter with no modifiers approves with the template from the checkbox and clears
        /// LastActionOverride. Ctrl+Enter fills paid. F3, F6 and Ctrl+S approve as save-only with
        /// an empty template. F5 approves as save-and-print. Escape cancels.
        /// </summary>
        private void FrmInvoiceTotalsPopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && ModifierKeys == Keys.None)
            {
                LastActionOverride = null;
                ApproveAndAccept(ResolveRequestedPrintTemplateCode());
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Return && ModifierKeys == Keys.Control)
            {
                FillRemaining();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F3 || e.KeyCode == Keys.F6 || (e.KeyCode == Keys.S && ModifierKeys == Keys.Control))
            {
                LastActionOverride = MelroliaInvoicePaymentAction.SaveOnly;
                ApproveAndAccept(string.Empty);
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F5)
            {
                LastActionOverride = MelroliaInvoicePaymentAction.SaveAndPrint;
                ApproveAndAccept(ResolveRequestedPrintTemplateCode());
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Escape) { Cancel(); e.Handled = true; return; }
        }

        /// <summary>
        /// Finds a control by name anywhere in the form, returns the first match of type T, and
        /// returns null for a blank name or no match. Callers treat null as an absent field and
        /// skip it.
        /// </summary>
        private T GetNamedControl<T>(string controlName) where T : Control
        {
            if (string.IsNullOrWhiteSpace(controlName))
                return null;

            var matches = Controls.Find(controlName, true);
            return matches.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Controls are tried first. If none matches, the layout-item tree is searched, so captions
        /// of layout items such as lblTax can be set by name as well.
        /// </summary>
        private object GetNamedUiElement(string controlName)
        {
            if (string.IsNullOrWhiteSpace(controlName))
                return null;

            var matches = Controls.Find(controlName, true);
            var firstMatch = matches.FirstOrDefault();
            if (firstMatch != null)
                return firstMatch;

            return layoutControl1 == null ? null : FindLayoutItem(layoutControl1.Root, controlName);
        }

        /// <summary>
        /// Depth-first search by exact ordinal name. Plain items pass a null group to the recursive
        /// call, which returns null at once.
        /// </summary>
        private static BaseLayoutItem FindLayoutItem(LayoutGroup group, string controlName)
        {
            if (group == null)
                return null;

            foreach (var item in group.Items.OfType<BaseLayoutItem>())
            {
                if (string.Equals(item.Name, controlName, StringComparison.Ordinal))
                    return item;

                var nested = FindLayoutItem(item as LayoutGroup, controlName);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription even if this runs more
        /// than once for the same editor.
        /// </summary>
        private void AttachPercentSyncHandler(string controlName)
        {
            var control = GetNamedControl<SpinEdit>(controlName);
            if (control == null)
                return;

            control.EditValueChanged -= SyncPercentWithAmount;
            control.EditValueChanged += SyncPercentWithAmount;
        }

        /// <summary>
        /// Both percent editors get the same format and range. The tax percent is then hidden and
        /// zeroed, so tax is entered only as an amount.
        /// </summary>
        private void ConfigurePercentFields()
        {
            ConfigurePercentField(nameof(spTaxPercintge), "نسبة الضريبة");
            ConfigurePercentField(nameof(spDiscountPercintge), "نسبة الخصم");
            HideTaxPercentField();
        }

        private void HideTaxPercentField()
        {
            var taxPercentControl = GetNamedControl<SpinEdit>(nameof(spTaxPercintge));
            if (taxPercentControl == null)
                return;

            taxPercentControl.EditValue = 0m;
            taxPercentControl.Properties.ReadOnly = true;
            taxPercentControl.Visible = false;

            if (layoutControl1 == null)
                return;

            var layoutItem = layoutControl1.GetItemByControl(taxPercentControl);
            if (layoutItem != null)
                layoutItem.Visibility = LayoutVisibility.Never;
        }

        /// <summary>
        /// Limits entry to 0 to 100 in steps of 0.25 and adds a custom display text with a percent
        /// sign. The handler is removed before it is added, so at most one subscription remains.
        /// </summary>
        private void ConfigurePercentField(string controlName, string toolTip)
        {
            var percentControl = GetNamedControl<SpinEdit>(controlName);
            if (percentControl == null)
                return;

            percentControl.Properties.DisplayFormat.FormatString = AmountFormat;
            percentControl.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            percentControl.Properties.EditFormat.FormatString = AmountFormat;
            percentControl.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;

            percentControl.Properties.Increment = 0.25m;
            percentControl.Properties.MaxValue = 100m;
            percentControl.Properties.MinValue = 0m;
            percentControl.ToolTip = toolTip;
            percentControl.CustomDisplayText -= OnPercentControlCustomDisplayText;
            percentControl.CustomDisplayText += OnPercentControlCustomDisplayText;
        }

        /// <summary>
        /// Null or DBNull shows "0 %". Other values use the invariant culture, so 12.5 is shown as
        /// "12.50 %" whatever the user's locale.
        /// </summary>
        private void OnPercentControlCustomDisplayText(object sender, DevExpress.XtraEditors.Controls.CustomDisplayTextEventArgs e)
        {
            if (e.Value == null || e.Value == DBNull.Value)
            {
                e.DisplayText = "0 %";
                return;
            }

            var value = ToDecimal(e.Value);

            e.DisplayText = value.ToString(AmountFormat, System.Globalization.CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>
        /// Shared change handler for the tax amount, tax percent and discount percent editors. A
        /// manual tax edit rebaselines: typing 150 while the discount is 100 makes 150 and 100 the
        /// new pair that later discount changes scale from. A discount percent edit switches to
        /// Percentage mode, rewrites the discount amount and rescales the tax. Every path ends in
        /// RecalculateTotals.
        /// </summary>
        private void SyncPercentWithAmount(object sender, EventArgs e)
        {
            if (_taxSyncInProgress || _discountSyncInProgress)
                return;

            var taxPercentControl = GetNamedControl<SpinEdit>(nameof(spTaxPercintge));
            var taxAmountControl = GetNamedControl<SpinEdit>(nameof(spTaxAmount));
            var percentControl = GetNamedControl<SpinEdit>(nameof(spDiscountPercintge));

            if (sender == taxPercentControl)
                _taxEntryMode = EntryMode.Amount;
            else if (sender == taxAmountControl)
            {
                _taxEntryMode = EntryMode.Amount;
                _taxBaselineAmount = PositiveMoney(ToDecimal(taxAmountControl.EditValue));
                _taxBaselineDiscount = Math.Min(PositiveMoney(TotalAmount), PositiveMoney(ToDecimal(spDiscount.EditValue)));
            }
            else if (sender == percentControl)
            {
                _discountEntryMode = EntryMode.Percentage;
                SyncDiscountAmountFromPercent();
                SyncTaxWithDiscountAdjustment();
            }

            RecalculateTotals();
        }

        /// <summary>
        /// A change to the discount amount, when not written by the percent sync, means the user
        /// typed an amount. The mode switches back to Amount and the tax is rescaled.
        /// </summary>
        private void OnDiscountAmountChanged(object sender, EventArgs e)
        {
            if (_discountSyncInProgress)
                return;

            _discountEntryMode = EntryMode.Amount;
            SyncTaxWithDiscountAdjustment();
            RecalculateTotals();
        }

        /// <summary>
        /// Shipping, additions, paid and the bearer choice affect only the totals, not the discount
        /// or tax baselines.
        /// </summary>
        private void OnTotalsInputChanged(object sender, EventArgs e)
        {
            RecalculateTotals();
        }

        /// <summary>
        /// Reads a spin editor by name and returns zero when it is missing.
        /// </summary>
        private decimal GetDec(string controlName)
        {
            var control = GetNamedControl<SpinEdit>(controlName);
            return control == null ? 0m : ToDecimal(control.EditValue);
        }

        private void SetDec(string controlName, decimal value)
        {
            var control = GetNamedControl<SpinEdit>(controlName);
            if (control == null)
                return;

            control.EditValue = value;
        }

        private void FocusControl(string controlName)
        {
            var control = GetNamedControl<SpinEdit>(controlName);
            if (control == null)
                return;

            if (control.CanFocus)
                control.Focus();
        }

        /// <summary>
        /// Accepts either a LabelControl or a layout item, because lblTaxBaseValue is a label while
        /// lblTax is a layout-item caption.
        /// </summary>
        private void SetLabelText(string controlName, string value)
        {
            var control = GetNamedUiElement(controlName);
            if (control == null)
                return;

            if (control is LabelControl label)
                label.Text = value ?? string.Empty;
            else if (control is BaseLayoutItem item)
                item.Text = value ?? string.Empty;
        }

        /// <summary>
        /// The base that a discount percent is applied to, never below zero.
        /// </summary>
        private decimal CalculateGrandTotal()
        {
            return Math.Max(0m, TotalAmount);
        }

        /// <summary>
        /// Gathers the same inputs RecalculateTotals uses, with additions counted only for sale
        /// invoices, so validation compares the tax against the base the user sees.
        /// </summary>
        private decimal CalculateCurrentTaxableBase()
        {
            decimal total = PositiveMoney(TotalAmount);
            decimal discount = PositiveMoney(ToDecimal(spDiscount.EditValue));
            decimal addition = IsAdditionsApplicable()
                ? PositiveMoney(ToDecimal(spAdditions.EditValue))
                : 0m;
            decimal expenses = PositiveMoney(ToDecimal(spExpenses.EditValue));
            return CalculateInvoiceTaxableBase(total, discount, addition, expenses, ResolveIncludeExpensesInRemainingFlag());
        }

        private static decimal PositiveMoney(decimal value)
        {
            return InvoiceNetCalculator.PositiveMoney(value);
        }

        private static decimal CalculateInvoiceTaxableBase(decimal total, decimal totalDiscount, decimal additions, decimal shipping, bool includeExpensesOnCustomer)
        {
            return InvoiceNetCalculator.TaxableBase(total, totalDiscount, additions, shipping, includeExpensesOnCustomer);
        }

        private static decimal CalculateNetFromTaxableBase(decimal taxableBase, decimal tax)
        {
            return InvoiceNetCalculator.NetFromTaxableBase(taxableBase, tax);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so shipping counts when IncludeExpensesInNetAlways is
        /// set, or when the invoice is a sale and the customer bears the shipping.
        /// </summary>
        private bool ResolveIncludeExpensesInRemainingFlag()
        {
            return IncludeExpensesInNetAlways || IsSaleInvoice && IsExpensesOnCustomer();
        }

        /// <summary>
        /// Converts the current percent into an amount of the grand total and writes it to the
        /// discount editor. Skipped when the percent editor is missing or a discount sync is
        /// already in progress.
        /// </summary>
        private void SyncDiscountAmountFromPercent()
        {
            var percentControl = GetNamedControl<SpinEdit>(nameof(spDiscountPercintge));
            if (percentControl == null || _discountSyncInProgress)
                return;

            var amount = InvoiceHeaderDiscountPercent.AmountFromPercent(CalculateGrandTotal(), ToDecimal(percentControl.EditValue));

            // Without this flag, OnDiscountAmountChanged would see the write as a manual edit and
            // switch back to amount mode.
            _discountSyncInProgress = true;
            try
            {
                spDiscount.EditValue = amount;
            }
            finally
            {
                _discountSyncInProgress = false;
            }
        }

        /// <summary>
        /// Sets tax entry to amount mode.
        /// </summary>
        private void ResetTaxToAmountMode()
        {
            _taxEntryMode = EntryMode.Amount;
        }

        /// <summary>
        /// Static, so it outlives the dialog. ShowConfirm overwrites it with the percent from the
        /// accepted popup, which is null when the discount was entered as an amount.
        /// </summary>
        public static decimal? LastDiscountPercent { get; private set; }

        /// <summary>
        /// Cleared when ShowConfirm starts and set only on OK, so a cancelled dialog leaves it
        /// empty.
        /// </summary>
        public static string LastRequestedPrintTemplateCode { get; private set; } = string.Empty;

        /// <summary>
        /// Opens the popup modally and returns true only when the user approves. The out parameters
        /// start as the clamped initial values with a net and remaining of zero, so callers get
        /// defined values on cancel too.
        /// </summary>
        public static bool ShowConfirm(
            IWin32Window owner,
            decimal totalAmount,
            string customerName,
            int invoiceType,
            bool isSaleInvoice,
            int? initialPayTypeId,
            string initialPayTypeText,
            DataTable cashBoxesSource,
            int? initialCashBoxId,
            decimal initialDiscount,
            decimal initialExpenses,
            int initialExpensesBearerId,
            decimal initialAdditions,
            decimal initialTaxAmount,
            decimal initialPaid,
            out int payTypeId,
            out int cashBoxId,
            out decimal discount,
            out decimal expenses,
            out int expensesBearerId,
            out decimal additions,
            out decimal taxAmount,
            out decimal paid,
            out decimal net,
            out decimal remaining,
            bool canChangeCashBox = true,
            bool canEditDiscount = true,
            bool canEditExpenses = true,
            bool canEditTax = true,
            bool canEditAdditions = true,
            bool canEditPaid = true,
            int documentCurrencyId = 1,
            int baseCurrencyId = 1,
            decimal exchangeRate = 1m,
            string documentCurrencyCode = "",
            string baseCurrencyCode = "",
            string documentCurrencyName = "",
            string baseCurrencyName = "",
            string invoiceCode = null,
            Func<InvoiceTotalsApprovalContext, bool> approvalInterceptor = null,
            bool isEditMode = false,
            int currentInvoiceId = 0,
            decimal? initialDiscountPercent = null,
            bool isSaveAndPrintRequest = true)
        {
            // Negative starting amounts are raised to zero before they reach the editors and the
            // out parameters.
            if (initialDiscount < 0) initialDiscount = 0;
            if (initialExpenses < 0) initialExpenses = 0;
            if (initialAdditions < 0) initialAdditions = 0;
            if (initialTaxAmount < 0) initialTaxAmount = 0;
            if (initialPaid < 0) initialPaid = 0;

            payTypeId = initialPayTypeId ?? 0;
            cashBoxId = initialCashBoxId ?? 0;
            discount = initialDiscount;
            expenses = initialExpenses;
            expensesBearerId = initialExpensesBearerId;
            additions = initialAdditions;
            taxAmount = initialTaxAmount;
            paid = initialPaid;
            net = 0m;
            remaining = 0m;
            // Both statics are reset before the popup opens so nothing from an earlier call is
            // read back.
            LastRequestedPrintTemplateCode = string.Empty;
            LastActionOverride = null;

            using (var pop = new FrmInvoiceTotalsPopup())
            {
                pop.TotalAmount = totalAmount;
                pop.CustomerName = customerName;
                pop.InvoiceCode = invoiceCode;
                pop.IsEditModeContext = isEditMode;
                pop.CurrentInvoiceIdContext = currentInvoiceId;
                pop.ApprovalInterceptor = approvalInterceptor;

                pop.IsSaveAndPrintRequest = isSaveAndPrintRequest;
                pop.InvoiceType = invoiceType;
                pop.IsSaleInvoice = isSaleInvoice;
                pop.InitialPayTypeId = initialPayTypeId;
                pop.InitialPayTypeText = initialPayTypeText;
                pop.CashBoxesSource = cashBoxesSource;
                pop.InitialCashBoxId = initialCashBoxId;
                pop.InitialDiscount = initialDiscount;
                pop.InitialDiscountPercent = initialDiscountPercent;
                pop.InitialExpenses = initialExpenses;
                pop.InitialExpensesBearerId = initialExpensesBearerId;
                pop.InitialAdditions = initialAdditions;
                pop.InitialTaxAmount = initialTaxAmount;
                pop.InitialPaid = initialPaid;
                pop.CanChangeCashBox = canChangeCashBox;
                pop.CanEditDiscount = canEditDiscount;
                pop.CanEditExpenses = canEditExpenses;
                pop.CanEditTax = canEditTax;
                pop.CanEditAdditions = canEditAdditions;
                pop.CanEditPaid = canEditPaid;

                // The currency context and the tax baseline are set before ShowDialog. OnShown's
                // recalculation then formats amounts in the right currencies, and the baseline
                // reflects the initial discount and tax.
                pop.ApplyCurrencyContext(
                    documentCurrencyId,
                    baseCurrencyId,
                    exchangeRate,
                    documentCurrencyCode,
                    baseCurrencyCode,
                    documentCurrencyName,
                    baseCurrencyName);
                pop.CaptureTaxAmountBaseline();
                var result = pop.ShowDialog(owner);
                if (result != DialogResult.OK) return false;

                payTypeId = pop.SelectedPayTypeId;
                cashBoxId = pop.SelectedCashBoxId;
                discount = pop.OutDiscount;
                expenses = pop.OutExpenses;
                expensesBearerId = pop.SelectedExpensesBearerId;
                additions = pop.OutAdditions;
                taxAmount = pop.OutTaxAmount;
                paid = pop.OutPaid;
                net = pop.OutNet;
                remaining = pop.OutRemaining;
                LastRequestedPrintTemplateCode = pop.RequestedPrintTemplateCode ?? string.Empty;
                LastDiscountPercent = pop.OutDiscountPercent; // ✅ التقاطه من الـ popup
                return true;
            }

        }


        /// <summary>
        /// يحوّل قيمة خلية أو محرر إلى قيمة عشرية؛ القيم الفارغة تُعاد صفراً.
        /// </summary>
        /// <param name="val">القيمة المراد تحويلها</param>
        /// <returns>قيمة عشرية (decimal)</returns>
        private static decimal ToDecimal(object val)
        {
            if (val == null || val == DBNull.Value)
            {
                return 0m;
            }

            return MelroliaDecimalPrecision.ToDecimalOrZero(val, CultureInfo.InvariantCulture);
        }


        // ============================================================
        // 🌍 فلتر العملات
        // ============================================================
        private int _docCurrencyId = 1;        // عملة العرض (المستند)
        /// <summary>
        /// Document and base currency settings, normalised by SetCurrencyContext. Equal ids mean a
        /// single-currency invoice, and the base-currency summary lines stay empty.
        /// </summary>
        private int _baseCurrencyId = 1;        // عملة الأساس للمحل
        private decimal _exchangeRate = 1m;    // سعر الصرف
        private string _docCurrencyCode = string.Empty;   // رمز عملة المستند
        private string _baseCurrencyCode = string.Empty;   // رمز عملة الأساس
        private string _docCurrencyName = string.Empty;   // اسم عملة المستند
        private string _baseCurrencyName = string.Empty;   // اسم عملة الأساس

        /// <summary>هل تعرض النافذة والمدخلات والمحولات بعملة الأساس؟</summary>
        private bool IsBaseCurrency => _docCurrencyId == _baseCurrencyId;

        /// <summary>يحوّل من عملة العرض إلى عملة الأساس</summary>
        private decimal ToBase(decimal docAmt)
        {
            if (!IsBaseCurrency)
                return Math.Round(docAmt * (_exchangeRate > 0m ? _exchangeRate : 1m), 6, MidpointRounding.AwayFromZero);
            return docAmt;
        }

        /// <summary>
        /// Invariant culture with the code appended, such as 1,234.50 USD. Trim drops the trailing
        /// space when the code is empty.
        /// </summary>
        private string FormatDocAmt(decimal v) => string.Format(CultureInfo.InvariantCulture, CurrencyAmountFormat, v, _docCurrencyCode).Trim();
        private string FormatBaseAmt(decimal v) => string.Format(CultureInfo.InvariantCulture, CurrencyAmountFormat, v, _baseCurrencyCode).Trim();

        private static string Words(decimal amt, string symbol) => CurrencyFormatter.FormatAmountInWords(amt, symbol);

        /// <summary>
        /// Unchecks foreign printing on each load and shows its layout item only for save-and-print
        /// requests.
        /// </summary>
        private void ResetLatinPrintOption()
        {
            if (chkLatinPrint == null)
                return;

            chkLatinPrint.Checked = false;
            layoutControlItem3.Visibility = IsSaveAndPrintRequest ? LayoutVisibility.Always : LayoutVisibility.Never;
        }

        /// <summary>
        /// An unchecked or missing checkbox selects the effective Arabic template. When foreign
        /// printing is checked and resolving the foreign template throws, the error is logged, the
        /// user is told, and the Arabic template is used instead.
        /// </summary>
        private string ResolveRequestedPrintTemplateCode()
        {
            var arabicTemplate = MelroliaPrintCenterService.GetEffectiveArabicInvoiceTemplateCode();
            if (chkLatinPrint == null || !chkLatinPrint.Checked)
                return arabicTemplate;

            try
            {
                var foreignTemplate = MelroliaInvoicePrintTemplateService.ResolveForeign80TemplateCode();
                return MelroliaPrintCenterService.GetEffectiveForeignInvoiceTemplateCode(foreignTemplate);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "SelectForeignPrintTemplate",
                    nameof(FrmInvoiceTotalsPopup), null, nameof(ResolveRequestedPrintTemplateCode), null, null, null,
                    MelroliaErrorSeverity.Error);
                ShowErrorAlert("تعذر اختيار نموذج الطباعة الأجنبي. سيتم استخدام نموذج العربي بدلاً منه.");
                return arabicTemplate;
            }
        }

        /// <summary>
        /// InitializeComponent must run first because everything below uses the designer fields.
        /// </summary>
        public FrmInvoiceTotalsPopup()
        {
            InitializeComponent();

            // ✅ جعل النموذج حساساً للإدخال
            KeyPreview = true;

            MelroliaMoneyPrint.ApplyMoneyEditors(
                spExpenses?.Properties,
                spDiscount?.Properties,
                spAdditions?.Properties,
                spTaxAmount?.Properties,
                spPaid?.Properties);

            // The base title is captured before any decoration, so UpdateTitleWithInvoiceCode never
            // appends the invoice code twice.
            _titleBaseText = string.IsNullOrWhiteSpace(lblTitle?.Text) ? "اعتماد الفاتورة" : lblTitle.Text.Trim();

            // Only the discount amount uses OnDiscountAmountChanged, because only it switches the
            // discount out of percent mode. The other amount inputs just recalculate.
            spDiscount.EditValueChanged += OnDiscountAmountChanged;
            spExpenses.EditValueChanged += OnTotalsInputChanged;
            spAdditions.EditValueChanged += OnTotalsInputChanged;
            AttachPercentSyncHandler(nameof(spTaxAmount));
            AttachPercentSyncHandler(nameof(spTaxPercintge));
            AttachPercentSyncHandler(nameof(spDiscountPercintge));
            ConfigurePercentFields();
            spPaid.EditValueChanged += OnTotalsInputChanged;
            cmbExpensesBearer.SelectedIndexChanged += OnTotalsInputChanged;
            btnCancel.Click += (_, __) => Cancel();
            btnApprove.Click += (_, __) => ApproveAndAccept(ResolveRequestedPrintTemplateCode());

            // ✅ الاشتراك في حدث الضغط على المفاتيح
            this.KeyDown += FrmInvoiceTotalsPopup_KeyDown;
            this.Load += FrmInvoiceTotalsPopup_Load;
            if (spPaid != null)
            {
                spPaid.DoubleClick += OnSpPaidDoubleClick;
                spPaid.Cursor = Cursors.Hand;
            }


        }
        /// <summary>
        /// Double-clicking the paid editor does the same as Ctrl+Enter.
        /// </summary>
        private void OnSpPaidDoubleClick(object sender, EventArgs e)
        {
            FillRemaining();
        }

        #region ============================================ اكتمال النافذة =====================================

        /// <summary>
        /// Picks a display name for amount-in-words text in this order: the given name, then the
        /// Name column of the currency row whose Id matches, then the code, then the supplied
        /// fallback. Returns empty when all are blank. Deleted rows are skipped, and database or
        /// invalid-operation errors fall through to the next choice.
        /// </summary>
        private string ResolveAmountWordsCurrencyName(int currencyId, string currencyName, string currencyCode, string baseCurrencyName)
        {
            var normalized = (currencyName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(normalized))
                return normalized;

            try
            {
                var currenciesBusiness = new Currencies();
                currenciesBusiness.Data_Get(false);
                var dt = currenciesBusiness.Dt_Get;
                if (dt != null && dt.Columns.Contains("Id"))
                {
                    var hasName = dt.Columns.Contains("Name");
                    foreach (DataRow row in dt.Rows)
                    {
                        if (row != null && row.RowState != DataRowState.Deleted && CurrencyFormatter.ToInt(row["Id"]) == currencyId)
                        {
                            var rowName = Convert.ToString(hasName ? row["Name"] : null);
                            if (!string.IsNullOrWhiteSpace(rowName))
                                return rowName.Trim();
                        }
                    }
                }
            }
            catch (MySqlException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            if (!string.IsNullOrWhiteSpace(currencyCode))
                return currencyCode.Trim();

            if (!string.IsNullOrWhiteSpace(baseCurrencyName))
                return baseCurrencyName.Trim();

            return string.Empty;
        }

        /// <summary>
        /// Ids and rate are normalised first: a document id of 0 or less becomes 1, a base id of 0
        /// or less copies the document id, and a rate of 0 or less becomes 1. With all three zero,
        /// both ids are 1 and the invoice is single-currency. The base name is resolved before the
        /// document name because it is the document's last fallback.
        /// </summary>
        public void SetCurrencyContext(int documentCurrencyId, int baseCurrencyId, decimal exchangeRate, string documentCurrencyCode, string baseCurrencyCode, string documentCurrencyName, string baseCurrencyName)
        {
            _docCurrencyId = documentCurrencyId <= 0 ? 1 : documentCurrencyId;
            _baseCurrencyId = baseCurrencyId <= 0 ? _docCurrencyId : baseCurrencyId;
            _exchangeRate = exchangeRate <= 0m ? 1m : exchangeRate;

            var baseFallback = CurrencyFormatter.ResolveNameOrFallback(
                _baseCurrencyId,
                CurrencyFormatter.PickName(null, baseCurrencyName, baseCurrencyCode, null),
                CurrencyFormatter.ResolveDefaultCurrencyName(null));
            _baseCurrencyName = ResolveAmountWordsCurrencyName(_baseCurrencyId, baseCurrencyName, baseCurrencyCode, baseFallback);
            // A blank code falls back to the resolved name, so formatted amounts always carry some
            // currency label when a name was found.
            _baseCurrencyCode = string.IsNullOrWhiteSpace(baseCurrencyCode) ? _baseCurrencyName : baseCurrencyCode.Trim();

            var docFallback = CurrencyFormatter.ResolveNameOrFallback(
                _docCurrencyId,
                CurrencyFormatter.PickName(null, documentCurrencyName, documentCurrencyCode, null),
                _baseCurrencyName);
            _docCurrencyName = ResolveAmountWordsCurrencyName(_docCurrencyId, documentCurrencyName, documentCurrencyCode, docFallback);
            _docCurrencyCode = string.IsNullOrWhiteSpace(documentCurrencyCode) ? _docCurrencyName : documentCurrencyCode.Trim();

            UpdateCurrencyHint();
        }

        /// <summary>
        /// Public entry used by ShowConfirm and by the CurrencyContext setter. It recalculates only
        /// after Load, and not while OnShown is filling the editors.
        /// </summary>
        public void ApplyCurrencyContext(int documentCurrencyId, int baseCurrencyId, decimal exchangeRate, string documentCurrencyCode, string baseCurrencyCode, string documentCurrencyName, string baseCurrencyName)
        {
            SetCurrencyContext(documentCurrencyId, baseCurrencyId, exchangeRate, documentCurrencyCode, baseCurrencyCode, documentCurrencyName, baseCurrencyName);
            UpdateCurrencyHint();
            if (_isPopupLoaded && !_inCodeChange)
                RecalculateTotals();
        }

        /// <summary>
        /// Input properties. The caller sets them before the dialog is shown; Load and OnShown read
        /// them.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public string CustomerName { get; set; }
        public string InvoiceCode { get; set; }
        public int? InitialPayTypeId { get; set; }
        public string InitialPayTypeText { get; set; }
        public DataTable CashBoxesSource { get; set; }
        public int? InitialCashBoxId { get; set; }
        public decimal InitialDiscount { get; set; }
        public decimal? InitialDiscountPercent { get; set; }
        public decimal InitialExpenses { get; set; }
        public decimal InitialAdditions { get; set; }
        public decimal InitialTaxAmount { get; set; }
        public decimal InitialPaid { get; set; }

        public int InvoiceType { get; set; } = InvoiceTypePolicy.Sale;
        public string RequestedPrintTemplateCode { get; private set; } = string.Empty;
        public bool IsSaveAndPrintRequest { get; set; } = true;
        public bool CanChangeCashBox { get; set; } = true;
        public bool CanEditDiscount { get; set; } = true;
        public bool CanEditExpenses { get; set; } = true;
        public bool CanEditTax { get; set; } = true;
        public bool CanEditAdditions { get; set; } = true;
        public bool CanEditPaid { get; set; } = true;
        /// <summary>
        /// Defaults to dark until ResolveDarkMode detects the owner's theme or IsDarkMode is set
        /// explicitly.
        /// </summary>
        private bool _isDarkMode = true;
        /// <summary>
        /// Replaced in the constructor with the designer title text, and used by
        /// UpdateTitleWithInvoiceCode as the undecorated title.
        /// </summary>
        private readonly string _titleBaseText = "اعتماد الفاتورة";

        /// <summary>
        /// Runs inside base.OnLoad. It loads cash boxes when none were supplied, binds the lookup
        /// and bearer options, applies edit permissions and theme, and resets the print option.
        /// _isPopupLoaded is set last, so ApplyCurrencyContext may recalculate only after this.
        /// </summary>
        private void FrmInvoiceTotalsPopup_Load(object sender, EventArgs e)
        {
            try
            {
                SuspendLayout();
                if (CashBoxesSource == null || CashBoxesSource.Rows.Count == 0)
                {
                    xAccount.Data_Get_LkpAcc_CashBox(true);
                    CashBoxesSource = xAccount.Dt_Get_LkpCashBox;
                }

                BindCashBoxLookup();
                BindExpensesBearerOptions();
                ApplyAmountEditPermissions();
                ApplyThemeCore();
                ResetLatinPrintOption();
                _isPopupLoaded = true;
            }
            finally
            {
                ResumeLayout(false);
            }
        }

        /// <summary>
        /// Fills the editors after the form is visible. The writes still raise the change handlers,
        /// but RecalculateTotals returns early while _inCodeChange is set, so one recalculation
        /// runs at the end.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            SuspendLayout();
            try
            {
                UpdateCurrencyHint();
                UpdateTitleWithInvoiceCode();
                // ✅ تعيين قيمة العميل من CustomerName
                lblCustomerValue.Text = string.IsNullOrWhiteSpace(CustomerName) ? CustomerUnknown : CustomerName.Trim();
                UpdatePayTypeLabel();
                _inCodeChange = true;
                try
                {
                    spDiscount.EditValue = InitialDiscount;
                    spExpenses.EditValue = InitialExpenses;
                    spAdditions.EditValue = IsAdditionsApplicable() ? InitialAdditions : 0m;
                    SetDec(nameof(spTaxAmount), InitialTaxAmount);
                    spPaid.EditValue = InitialPaid;
                    SetExpensesBearerSelection(InitialExpensesBearerId);
                    UpdateExpensesBearerVisibility();

                    // ✅ تطبيق الأنظمة على الحقول الإضافية
                    ApplyCostEditPermissions();
                    // An editable cash box uses the initial id or else the first row. A locked one
                    // goes through ApplyLockedCashBoxSelection, which picks the same way and then
                    // disables the lookup.
                    if (CanChangeCashBox && InitialCashBoxId.HasValue)
                        lkpCashBox.EditValue = InitialCashBoxId.Value;
                    else if (CanChangeCashBox)
                        SetDefaultCashBoxSelection();
                    else
                        ApplyLockedCashBoxSelection();
                }
                finally { _inCodeChange = false; }
                // تهيئة أوضاع الإدخال
                _discountEntryMode = EntryMode.Amount;
                _taxEntryMode = EntryMode.Amount;
                // A positive initial percent is written under the discount sync flag so
                // SyncPercentWithAmount ignores it, and the mode is then set to Percentage by
                // hand. The following RecalculateTotals derives the discount amount from that
                // percent.
                if (InitialDiscountPercent.HasValue)
                {
                    if (InitialDiscountPercent.Value > 0m)
                    {
                        var percentControl = GetNamedControl<SpinEdit>(nameof(spDiscountPercintge));
                        if (percentControl != null)
                        {
                            _discountSyncInProgress = true;
                            try
                            {
                                percentControl.EditValue = InitialDiscountPercent.Value;
                            }
                            finally
                            {
                                _discountSyncInProgress = false;
                            }

                            _discountEntryMode = EntryMode.Percentage;
                        }
                    }
                }

                RecalculateTotals();
                // Focus goes to paid, with its text selected for overtyping, when it is editable;
                // otherwise to the approve button.
                if (CanEditPaid)
                {
                    spPaid.Focus();
                    spPaid.SelectAll();
                }
                else
                    btnApprove.Focus();
            }
            finally
            {
                ResumeLayout(false);
            }
        }

        /// <summary>
        /// Sets both the in-form title label and the window text. The invoice code is added only
        /// when it is not blank.
        /// </summary>
        private void UpdateTitleWithInvoiceCode()
        {
            var invoiceCode = (InvoiceCode ?? string.Empty).Trim();
            var decoratedTitle = string.IsNullOrWhiteSpace(_titleBaseText) ? "اعتماد الفاتورة" : _titleBaseText;
            if (!string.IsNullOrWhiteSpace(invoiceCode))
                decoratedTitle += " - رقم الفاتورة: " + invoiceCode + ")";

            if (lblTitle != null)
                lblTitle.Text = decoratedTitle;

            this.Text = decoratedTitle;
        }

        /// <summary>
        /// The tax caption is a layout item, reached through SetLabelText. For two currencies the
        /// hint shows the exchange rate with six decimals.
        /// </summary>
        private void UpdateCurrencyHint()
        {
            SetLabelText(nameof(lblTax), "مبلغ الضريبة");
            if (IsBaseCurrency)
                lblHint.Text = "جميع المبالغ بعملة " + _docCurrencyName;
            else
                lblHint.Text = string.Format(
                    "المبالغ مدخلة بـ {0} وتحويلها إلى {1} يتم بسعر الصرف {2:N6}.",
                    _docCurrencyName, _baseCurrencyName, _exchangeRate);
        }

        /// <summary>
        /// Shows Name and binds to Id. The code and name columns are added only when the source has
        /// them, and Id is kept as a hidden column. A null source leaves an empty, configured grid.
        /// </summary>
        private void BindCashBoxLookup()
        {
            lkpCashBox.Properties.DataSource = CashBoxesSource;
            lkpCashBox.Properties.DisplayMember = CashBoxNameField;
            lkpCashBox.Properties.ValueMember = CashBoxIdField;
            lkpCashBox.Properties.NullText = string.Empty;
            lkpCashBox.Properties.PopupView = gvCashBox;

            gvCashBox.Columns.Clear();
            gvCashBox.OptionsBehavior.Editable = false;
            gvCashBox.OptionsView.ShowGroupPanel = false;
            gvCashBox.OptionsView.ShowIndicator = false;
            gvCashBox.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.CellFocus;
            gvCashBox.OptionsSelection.EnableAppearanceFocusedCell = false;

            if (CashBoxesSource == null)
                return;

            if (CashBoxesSource.Columns.Contains(CashBoxCodeField))
            {
                var colId = gvCashBox.Columns.AddVisible(CashBoxCodeField, "الرمز");
                colId.VisibleIndex = 0;
                colId.Width = 90;
            }

            if (CashBoxesSource.Columns.Contains(CashBoxNameField))
            {
                var colNum = gvCashBox.Columns.AddVisible(CashBoxNameField, "اسم الصندوق");
                colNum.VisibleIndex = 1;
                colNum.Width = 220;
            }

            if (CashBoxesSource.Columns.Contains(CashBoxIdField))
            {
                var colHidden = gvCashBox.Columns.AddField(CashBoxIdField);
                colHidden.Visible = false;
            }
        }

        /// <summary>
        /// تعبئة خيارات تحمّل الشحن (البائع / العميل)
        /// </summary>
        private void BindExpensesBearerOptions()
        {
            cmbExpensesBearer.Properties.Items.Clear();
            cmbExpensesBearer.Properties.Items.Add(ExpensesOnSeller);
            cmbExpensesBearer.Properties.Items.Add(ExpensesOnCustomer);
            cmbExpensesBearer.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbExpensesBearer.SelectedIndex = 0;
        }

        /// <summary>
        /// تحديد الإظهار / الاخفاء لبعض الحقول عند فاتورة شراء
        /// </summary>
        private void UpdateExpensesBearerVisibility()
        {
            var shouldShow = IsSaleInvoice && !IncludeExpensesInNetAlways;
            cmbExpensesBearer.Visible = shouldShow;
            cmbExpensesBearer.Enabled = shouldShow && CanEditExpenses;
            cmbExpensesBearer.Properties.ReadOnly = !shouldShow || !CanEditExpenses;

            if (!shouldShow)
            {
                cmbExpensesBearer.SelectedIndex = 0;
                cmbExpensesBearer.Width = 0;
            }
            else
            {
                cmbExpensesBearer.Width = 150;
            }
        }

        /// <summary>
        /// Any id other than EXP_CUSTOMER selects the seller.
        /// </summary>
        private void SetExpensesBearerSelection(int bearerId)
        {
            cmbExpensesBearer.SelectedIndex = bearerId == EXP_CUSTOMER ? 1 : 0;
        }

        /// <summary>
        /// تهيئة اختيار من بين اختيار الشحن المحصل عليه من قبل العميل أو التاجر
        /// </summary>
        /// <returns></returns>
        private int GetExpensesBearerValue()
        {
            if (!IsSaleInvoice)
                return EXP_SELLER;

            if (cmbExpensesBearer.SelectedIndex < 0)
                return EXP_SELLER;

            return cmbExpensesBearer.SelectedIndex == 1 ? EXP_CUSTOMER : EXP_SELLER;
        }

        private bool IsExpensesOnCustomer()
        {
            return GetExpensesBearerValue() == EXP_CUSTOMER;
        }

        private bool IsAdditionsApplicable()
        {
            return IsSaleInvoice;
        }

        /// <summary>
        /// Opening-goods and stock-issue invoices lock every amount editor and the bearer choice.
        /// Other types follow the Can flags, with additions editable only on sale invoices.
        /// </summary>
        private void ApplyCostEditPermissions()
        {
            var lockForAdjustment = InvoiceType == InvoiceTypePolicy.OpeningGoods || InvoiceType == InvoiceTypePolicy.StockIssue;
            SetAmountEditorReadOnly(spDiscount, !lockForAdjustment && CanEditDiscount);
            SetAmountEditorReadOnly(spExpenses, !lockForAdjustment && CanEditExpenses);
            SetAmountEditorReadOnly(spAdditions, !lockForAdjustment && CanEditAdditions && IsAdditionsApplicable());
            SetAmountEditorReadOnly(spPaid, !lockForAdjustment && CanEditPaid);
            SetNamedAmountEditorReadOnly(nameof(spDiscountPercintge), !lockForAdjustment && CanEditDiscount);
            SetNamedAmountEditorReadOnly(nameof(spTaxAmount), !lockForAdjustment && CanEditTax);
            SetNamedAmountEditorReadOnly(nameof(spTaxPercintge), !lockForAdjustment && CanEditTax);
            cmbExpensesBearer.Properties.ReadOnly = lockForAdjustment || !IsSaleInvoice || !CanEditExpenses;
            cmbExpensesBearer.Enabled = !cmbExpensesBearer.Properties.ReadOnly;
        }

        /// <summary>
        /// Runs from Load. It applies the Can flags to the amount editors and the cash box lookup;
        /// ApplyCostEditPermissions later applies the invoice-type lock on top.
        /// </summary>
        private void ApplyAmountEditPermissions()
        {
            SetAmountEditorReadOnly(spDiscount, CanEditDiscount);
            SetAmountEditorReadOnly(spExpenses, CanEditExpenses);
            SetAmountEditorReadOnly(spAdditions, CanEditAdditions && IsAdditionsApplicable());
            SetAmountEditorReadOnly(spPaid, CanEditPaid);
            SetNamedAmountEditorReadOnly(nameof(spDiscountPercintge), CanEditDiscount);
            SetNamedAmountEditorReadOnly(nameof(spTaxAmount), CanEditTax);
            SetNamedAmountEditorReadOnly(nameof(spTaxPercintge), CanEditTax);
            lkpCashBox.Properties.ReadOnly = !CanChangeCashBox;
            lkpCashBox.Enabled = CanChangeCashBox;
            lkpCashBox.Properties.Appearance.BackColor = CanChangeCashBox ? Color.White : Color.FromArgb(240, 240, 240);
            lkpCashBox.Properties.Appearance.Options.UseBackColor = true;
        }

        /// <summary>
        /// The flag means editable. False makes the editor read-only, disables it and paints it
        /// grey, which blocks both typing and the spin buttons.
        /// </summary>
        private static void SetAmountEditorReadOnly(SpinEdit editor, bool editable)
        {
            if (editor == null)
                return;
            editor.Properties.ReadOnly = !editable;
            editor.Enabled = editable;
            editor.Properties.Appearance.BackColor = editable ? Color.White : Color.FromArgb(240, 240, 240);
            editor.Properties.Appearance.Options.UseBackColor = true;
        }

        private void SetNamedAmountEditorReadOnly(string controlName, bool editable)
        {
            SetAmountEditorReadOnly(GetNamedControl<SpinEdit>(controlName), editable);
        }

        /// <summary>
        /// Caller-supplied text wins. Otherwise the id is mapped to a fixed label, and a missing or
        /// unknown id shows the cash label.
        /// </summary>
        private void UpdatePayTypeLabel()
        {
            var labelText = InitialPayTypeText?.Trim();
            if (string.IsNullOrWhiteSpace(labelText))
            {
                switch (InitialPayTypeId ?? 0)
                {
                    case PAY_CASH:
                        labelText = PayCashPrimaryName;
                        break;
                    case PAY_PARTIAL:
                        labelText = PayPartialName;
                        break;
                    case PAY_CREDIT:
                        labelText = PayCreditPrimaryName;
                        break;
                    case 3:
                        labelText = PayTransferAlias;
                        break;
                    case 4:
                        labelText = PayReturnToSeller;
                        break;
                    case 5:
                        labelText = PayReturnToCustomer;
                        break;
                    default:
                        labelText = PayCashPrimaryName;
                        break;
                }
            }

            lblPayTypeValue.Text = labelText;
        }

        /// <summary>
        /// Chooses the Id of the first row in the source. Does nothing when the source is empty or
        /// has no Id column.
        /// </summary>
        private void SetDefaultCashBoxSelection()
        {
            if (CashBoxesSource == null || CashBoxesSource.Rows.Count == 0)
                return;

            var firstRow = CashBoxesSource.Rows.Cast<DataRow>().FirstOrDefault();
            if (firstRow != null && CashBoxesSource.Columns.Contains(CashBoxIdField))
                lkpCashBox.EditValue = Convert.ToInt32(firstRow[CashBoxIdField]);
        }

        /// <summary>
        /// Keeps the given cash box, or the first one when none was given, and disables the lookup
        /// so it cannot be changed.
        /// </summary>
        private void ApplyLockedCashBoxSelection()
        {
            if (InitialCashBoxId.HasValue)
                lkpCashBox.EditValue = InitialCashBoxId.Value;
            else
                SetDefaultCashBoxSelection();

            lkpCashBox.Properties.ReadOnly = true;
            lkpCashBox.Enabled = false;
            lkpCashBox.Properties.Appearance.BackColor = Color.FromArgb(240, 240, 240);
            lkpCashBox.Properties.Appearance.Options.UseBackColor = true;
        }

        private int GetCurrentPopupPayTypeId()
        {
            return InitialPayTypeId ?? PAY_CASH;
        }

        /// <summary>
        /// Derives the pay type saved with the invoice. Types 3, 4 and 5 pass through, and a net of
        /// zero or less is cash. An initial credit invoice with a net of 100 becomes credit at paid
        /// 0, partial at 40 and cash at 100 or more. An initial partial becomes cash once paid
        /// reaches the net.
        /// </summary>
        private int GetSelectedPayTypeId()
        {
            var payType = GetCurrentPopupPayTypeId();
            var paidValue = ToDecimal(spPaid.EditValue);
            var netValue = _net;

            if (payType == 3 || payType == 4 || payType == 5)
            {
                return payType;
            }

            if (netValue <= 0m)
                return PAY_CASH;

            if (payType == PAY_CREDIT)
            {
                if (paidValue <= 0m)
                    return PAY_CREDIT;

                if (paidValue < netValue)
                    return PAY_PARTIAL;

                return PAY_CASH;
            }

            if (payType == PAY_PARTIAL)
                return paidValue >= netValue ? PAY_CASH : PAY_PARTIAL;

            return payType;
        }

        /// <summary>
        /// إعادة حساب الصافي والمتبقي وتحديث الملخص عند تغيير أي قيمة
        /// </summary>
        private void RecalculateTotals()
        {
            if (_inCodeChange)
                return;

            decimal total = PositiveMoney(TotalAmount);

            // الخصم: النسبة تُحوَّل إلى مبلغ بين نفس القاعدة المستخدمة في العرض والحفظ.
            if (_discountEntryMode == EntryMode.Percentage)
            {
                SyncDiscountAmountFromPercent();
            }
            decimal disc = PositiveMoney(ToDecimal(spDiscount.EditValue));
            decimal exp = PositiveMoney(ToDecimal(spExpenses.EditValue));
            decimal add = IsAdditionsApplicable()
                ? PositiveMoney(ToDecimal(spAdditions.EditValue))
                : 0m;

            // Tax entered as a percent is turned back into amount mode, and the tax editor's
            // amount is always what enters the net.
            if (_taxEntryMode == EntryMode.Percentage)
            {
                ResetTaxToAmountMode();
            }
            decimal tax = PositiveMoney(GetDec(nameof(spTaxAmount)));
            decimal paid = PositiveMoney(ToDecimal(spPaid.EditValue));
            bool includeExp = ResolveIncludeExpensesInRemainingFlag();

            decimal baseForTax = CalculateInvoiceTaxableBase(total, disc, add, exp, includeExp);

            // With a net of 1092.50 and paid 1100, the remaining is -7.50. The label then switches
            // to the credit-balance caption instead of the remaining caption.
            decimal net = CalculateNetFromTaxableBase(baseForTax, tax);

            // ✅ الباقي = الصافي المحسوب - المدفوع
            decimal rem = Math.Round(net - paid, 2, MidpointRounding.AwayFromZero);

            // ✅ تخزين القيم الجديدة
            _net = net;
            _remaining = rem;

            // ------------------- العملة المختارة -------------------
            lblTotalAmountValue.Text = FormatDocAmt(total);
            lblNetValue.Text = FormatDocAmt(net);
            lblRemainingValue.Text = FormatDocAmt(rem);

            // تمييز العملية بالعملة الأصلية (المدفوع/المتبقي)
            if (rem < 0m)
                lblRemaining.Text = "الرصيد الدائن (" + _docCurrencyName + ")";
            else
                lblRemaining.Text = "المتبقي (" + _docCurrencyName + ")";

            // ------------------- عملة الأساس -------------------
            lblTotalAmountBaseValue.Text = IsBaseCurrency
                ? string.Empty
                : "الإجمالي بعملة الأساس: " + FormatBaseAmt(ToBase(total));
            lblNetBaseValue.Text = IsBaseCurrency ? string.Empty : "الصافي بعملة الأساس: " + FormatBaseAmt(ToBase(net));
            lblRemainingBaseValue.Text = IsBaseCurrency
                ? string.Empty
                : rem < 0m
                ? "الرصيد الدائن بعملة الأساس: " + FormatBaseAmt(ToBase(rem))
                : "المتبقي بعملة الأساس: " + FormatBaseAmt(ToBase(rem));

            // ------------------- الضريبة -------------------
            SetLabelText(nameof(lblTaxBaseValue),
                         IsBaseCurrency
                             ? "وعاء الضريبة: " + FormatDocAmt(baseForTax)
                             : "وعاء الضريبة: " + FormatDocAmt(baseForTax) +
                               " | الضريبة بعملة الأساس: " + FormatBaseAmt(ToBase(tax)));

            // ------------------- كتابة المبلغ الصافي بالحروف -------------------
            lblAmountWordsValue.Text = Words(net, _docCurrencyName);
            lblAmountWordsBaseValue.Text = IsBaseCurrency ? string.Empty : Words(ToBase(net), _baseCurrencyName);

            // ✅ ------------------- ملاحظة الشحن (المصروفات) -------------------
            lblExpensesNoteValue.Text = BuildExpenseNoteText(total, disc, add, exp, includeExp, baseForTax, tax);
        }
        #endregion

        /// <summary>
        /// Releases the designer container when one was created, then lets the base form dispose
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// 🧮 ملاحظة تفصيل المبالغ بعملة الفاتورة
        /// </summary>
        private string BuildExpenseNoteText(decimal total, decimal disc, decimal add, decimal exp, bool includeExp, decimal baseForTax, decimal tax)
        {
            string note = "الإجمالي: " + FormatDocAmt(total) + " - الخصم: " + FormatDocAmt(disc);

            if (add > 0m)
                note += " + الإضافات: " + FormatDocAmt(add);

            if (exp > 0m)
                note += includeExp ? " + الشحن: " + FormatDocAmt(exp) : " (الشحن غير مضاف)";

            note +=
                " | وعاء الضريبة: " + FormatDocAmt(baseForTax) +
                " + الضريبة: " + FormatDocAmt(tax) + ".";

            return note;
        }


        #region ========================================== مساعدين نصيين  ==========================================

        /// <summary>
        /// Column names expected in the cash box table, whether the caller supplied it or it came
        /// from the account lookup.
        /// </summary>
        private const string CashBoxIdField = "Id";
        private const string CashBoxNameField = "Name";
        private const string CashBoxCodeField = "Code";

        private const string ExpensesOnSeller = "الشحن على البائع";
        private const string ExpensesOnCustomer = "الشحن على العميل";
        private const string PayCashPrimaryName = "نقدي";
        private const string PayPartialName = "جزئي";
        private const string PayCreditPrimaryName = "آجل";
        private const string PayTransferAlias = "تحويل";
        private const string PayReturnToSeller = "مرتجع للبائع";
        private const string PayReturnToCustomer = "مرتجع للعميل";
        private const string CustomerUnknown = "عميل غير محدد";

        public bool IsSaleInvoice { get; set; }
        public int InitialExpensesBearerId { get; set; }

        public bool IsEditModeContext { get; set; } = false;
        public int CurrentInvoiceIdContext { get; set; } = 0;

        /// <summary>
        /// Output properties, written by ApproveAndAccept and read by ShowConfirm and
        /// FrmInvoiceTotalsUnified.Result once the dialog has closed with OK.
        /// </summary>
        public int SelectedPayTypeId { get; private set; }
        public int SelectedCashBoxId { get; private set; }
        public decimal OutDiscount { get; private set; }
        public decimal? OutDiscountPercent { get; private set; }
        public decimal OutExpenses { get; private set; }
        public decimal OutAdditions { get; private set; }
        public decimal OutTaxAmount { get; private set; }
        public decimal OutPaid { get; private set; }
        public decimal OutNet { get; private set; }
        public decimal OutRemaining { get; private set; }
        /// <summary>
        /// Static, so it is shared by every popup. Keyboard approval sets it to save-only or
        /// save-and-print, or clears it. ShowConfirm clears it before opening, and the unified
        /// Result falls back to IsSaveAndPrintRequest when it is null.
        /// </summary>
        public static MelroliaInvoicePaymentAction? LastActionOverride { get; private set; } = null;
        public int SelectedExpensesBearerId { get; private set; }
        public bool OutExpensesOnCustomer => SelectedExpensesBearerId == EXP_CUSTOMER;
        public bool OutExpensesOnSeller => SelectedExpensesBearerId == EXP_SELLER;

        /// <summary>
        /// theme switch support
        /// </summary>
        public bool IsDarkMode
        {
            get => _isDarkMode;
            set
            {
                // Setting the mode marks it explicit, so ResolveDarkMode stops detecting it from
                // the owner.
                _isDarkMode = value;
                _themeExplicit = true;
            }
        }

        private bool _themeExplicit;

        /// <summary>
        /// هل تدخل المصاريف في الصافي دائماً
        /// </summary>
        public bool IncludeExpensesInNetAlways { get; set; }

        /// <summary>
        /// هل يسمح بتجاوز المبلغ المدفوع للصافي
        /// </summary>
        public bool AllowPaidWithCredit { get; set; }

        public Func<InvoiceTotalsApprovalContext, bool> ApprovalInterceptor { get; set; }

        /// <summary>
        /// Detects the theme from the owner, or from the form itself when there is no owner, unless
        /// a caller chose one explicitly.
        /// </summary>
        private void ResolveDarkMode()
        {
            if (!_themeExplicit)
            {
                _isDarkMode = MelroliaInvoiceThemeService.DetectDarkMode(Owner ?? this, true);
            }
        }

        /// <summary>
        /// قم بإعادة تطبيق الثيم المحدد حالياً على جميع عناصر التحكم
        /// </summary>
        public void RefreshTheme()
        {
            ResolveDarkMode();
            ApplyThemeCore();
        }

        /// <summary>
        /// Applies form, panel, label, editor, button, checkbox, grid and summary colours for the
        /// current mode. Any exception is swallowed, so a styling failure never blocks approval.
        /// </summary>
        private void ApplyThemeCore()
        {
            if (IsDisposed || Disposing)
                return;

            try
            {
                ResolveDarkMode();
                MelroliaInvoiceThemeService.ApplyFormTheme(this, _isDarkMode);
                MelroliaInvoiceThemeService.ApplyRecursiveTheme(this, _isDarkMode);

                MelroliaInvoiceThemeService.ApplyPanelTheme(pnlMain, _isDarkMode);
                MelroliaInvoiceThemeService.ApplyPanelTheme(pnlSummary, _isDarkMode);

                MelroliaInvoiceThemeService.ApplyLabelTheme(lblTitle, _isDarkMode, MelroliaThemeLabelTone.Title);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblHint, _isDarkMode, MelroliaThemeLabelTone.Muted);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblCustomerValue, _isDarkMode, MelroliaThemeLabelTone.Normal);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblPayTypeValue, _isDarkMode, MelroliaThemeLabelTone.Normal);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblTotalAmountValue, _isDarkMode, MelroliaThemeLabelTone.Accent);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblNetValue, _isDarkMode, MelroliaThemeLabelTone.Accent);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblRemainingValue, _isDarkMode, MelroliaThemeLabelTone.Accent);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblTotalAmountBaseValue, _isDarkMode, MelroliaThemeLabelTone.Muted);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblNetBaseValue, _isDarkMode, MelroliaThemeLabelTone.Muted);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblRemainingBaseValue, _isDarkMode, MelroliaThemeLabelTone.Muted);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblTaxValue, _isDarkMode, MelroliaThemeLabelTone.Accent);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblTaxBaseValue, _isDarkMode, MelroliaThemeLabelTone.Muted);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblAmountWordsValue, _isDarkMode, MelroliaThemeLabelTone.Normal);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblAmountWordsBaseValue, _isDarkMode, MelroliaThemeLabelTone.Muted);
                MelroliaInvoiceThemeService.ApplyLabelTheme(lblExpensesNoteValue, _isDarkMode, MelroliaThemeLabelTone.Muted);

                var editors = new BaseEdit[] { spDiscount, spExpenses, cmbExpensesBearer, spAdditions, spTaxAmount, spPaid, lkpCashBox, spDiscountPercintge, spTaxPercintge };
                foreach (var editor in editors)
                {
                    if (editor != null && !editor.IsDisposed)
                        MelroliaInvoiceThemeService.ApplyEditorTheme(editor, _isDarkMode);
                }

                MelroliaInvoiceThemeService.ApplyButtonTheme(btnApprove, _isDarkMode, true);
                MelroliaInvoiceThemeService.ApplyButtonTheme(btnCancel, _isDarkMode, false);

                if (chkLatinPrint != null && !chkLatinPrint.IsDisposed)
                {
                    chkLatinPrint.Properties.Appearance.ForeColor = MelroliaInvoiceThemeService.TextColor(_isDarkMode);
                    chkLatinPrint.Properties.Appearance.Options.UseForeColor = true;
                }

                MelroliaInvoiceThemeService.ApplyGridTheme(null, gvCashBox, _isDarkMode);

                if (tblSummary != null)
                {
                    tblSummary.BackColor = MelroliaInvoiceThemeService.PanelColor(_isDarkMode);
                    tblSummary.ForeColor = MelroliaInvoiceThemeService.TextColor(_isDarkMode);
                }
            }
            catch (Exception)
            {
                // تجاهل أخطاء التصميم حتى لا تتوقف العملية الأساسية
            }
        }

        #endregion

        /// <summary>
        /// How a discount or tax figure was entered: Amount uses the editor value directly, and
        /// Percentage derives the amount from the percent editor.
        /// </summary>
        private enum EntryMode
        {
            Amount = 0,
            Percentage = 1
        }

        #region ============================================ Designer =====================================

        /// <summary>
        /// Designer container. Dispose releases it only when it is not null.
        /// </summary>
        private IContainer components = null;
        private PanelControl pnlMain;
        private PanelControl pnlSummary;
        private TableLayoutPanel tblSummary;
        private LabelControl lblTitle;
        private LabelControl lblHint;
        private LabelControl lblTotalAmountValue;
        private SpinEdit spDiscount;
        private SpinEdit spExpenses;
        private ComboBoxEdit cmbExpensesBearer;
        private SpinEdit spAdditions;
        private SpinEdit spTaxAmount;
        private LabelControl lblNetValue;
        private SpinEdit spPaid;
        private LabelControl lblRemainingValue;
        private LabelControl lblCustomerValue;
        private LabelControl lblPayTypeValue;
        private GridLookUpEdit lkpCashBox;
        private DevExpress.XtraGrid.Views.Grid.GridView gvCashBox;
        private SimpleButton btnApprove;
        private SimpleButton btnCancel;
        private LabelControl lblTotalAmountBaseValue;
        private LabelControl lblNetBaseValue;
        private LabelControl lblRemainingBaseValue;
        private LabelControl lblTaxValue;
        private LabelControl lblTaxBaseValue;
        private LabelControl lblAmountWordsValue;
        private LabelControl lblAmountWordsBaseValue;
        private LabelControl lblExpensesNoteValue;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private LayoutControlItem lblTotalAmount;
        private LayoutControlItem lblAdditions;
        private LayoutControlItem lblPaid;
        private LayoutControlItem lblRemaining;
        private LayoutControlItem lblDiscount;
        private LayoutControlItem layoutControlItem6;
        private LayoutControlItem lblExpenses;
        /// <summary>
        /// Layout item holding the tax amount editor. UpdateCurrencyHint sets its caption by name.
        /// </summary>
        private LayoutControlItem lblTax;
        private LayoutControlItem lblNet;
        private LayoutControlItem layoutControlItem9;
        private LayoutControlItem layoutControlItem10;
        private LayoutControlItem layoutControlItem11;
        private LayoutControlItem layoutControlItem12;
        private LayoutControlItem layoutControlItem13;
        private LayoutControlItem layoutControlItem14;
        private LayoutControlItem layoutControlItem15;
        private LayoutControlItem layoutControlItem16;
        /// <summary>
        /// Hidden at start by HideTaxPercentField, zeroed and made read-only. It stays in the
        /// editor lists for permissions and theme.
        /// </summary>
        private SpinEdit spTaxPercintge;
        private LayoutControlItem layoutControlItem1;
        private SpinEdit spDiscountPercintge;
        private LayoutControlItem layoutControlItem2;
        /// <summary>
        /// Moved out of layoutControl1 into the bottom bar by the responsive layout, and shown only
        /// for save-and-print requests.
        /// </summary>
        private CheckEdit chkLatinPrint;
        private LayoutControlItem layoutControlItem3;

        /// <summary>
        /// Builds the designer layout: a fill-docked main panel holding a layout control with the
        /// header, cash box, amount editors, net, paid and remaining row, summary table and
        /// buttons. The form is right-to-left, borderless and centred on its parent.
        /// </summary>
        private void InitializeComponent()
        {
            var fontFamily = UiStrings.DefaultFontFamily();

            this.pnlMain = new PanelControl();
            this.layoutControl1 = new LayoutControl();
            this.chkLatinPrint = new CheckEdit();
            this.spDiscountPercintge = new SpinEdit();
            this.btnCancel = new SimpleButton();
            this.btnApprove = new SimpleButton();
            this.lblTitle = new LabelControl();
            this.lblHint = new LabelControl();
            this.pnlSummary = new PanelControl();
            this.tblSummary = new TableLayoutPanel();
            this.lblTotalAmountBaseValue = new LabelControl();
            this.lblNetBaseValue = new LabelControl();
            this.lblRemainingBaseValue = new LabelControl();
            this.lblTaxValue = new LabelControl();
            this.lblTaxBaseValue = new LabelControl();
            this.lblAmountWordsValue = new LabelControl();
            this.lblAmountWordsBaseValue = new LabelControl();
            this.lblExpensesNoteValue = new LabelControl();
            this.cmbExpensesBearer = new ComboBoxEdit();
            this.spExpenses = new SpinEdit();
            this.lblTotalAmountValue = new LabelControl();
            this.spDiscount = new SpinEdit();
            this.lblNetValue = new LabelControl();
            this.lblCustomerValue = new LabelControl();
            this.lblPayTypeValue = new LabelControl();
            this.lkpCashBox = new GridLookUpEdit();
            this.gvCashBox = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.spAdditions = new SpinEdit();
            this.spTaxAmount = new SpinEdit();
            this.spPaid = new SpinEdit();
            this.lblRemainingValue = new LabelControl();
            this.spTaxPercintge = new SpinEdit();
            this.Root = new LayoutControlGroup();
            this.layoutControlItem15 = new LayoutControlItem();
            this.layoutControlItem16 = new LayoutControlItem();
            this.layoutControlItem11 = new LayoutControlItem();
            this.lblExpenses = new LayoutControlItem();
            this.lblPaid = new LayoutControlItem();
            this.lblRemaining = new LayoutControlItem();
            this.lblTotalAmount = new LayoutControlItem();
            this.lblTax = new LayoutControlItem();
            this.layoutControlItem12 = new LayoutControlItem();
            this.layoutControlItem10 = new LayoutControlItem();
            this.lblNet = new LayoutControlItem();
            this.layoutControlItem6 = new LayoutControlItem();
            this.layoutControlItem1 = new LayoutControlItem();
            this.layoutControlItem13 = new LayoutControlItem();
            this.layoutControlItem9 = new LayoutControlItem();
            this.lblAdditions = new LayoutControlItem();
            this.lblDiscount = new LayoutControlItem();
            this.layoutControlItem2 = new LayoutControlItem();
            this.layoutControlItem14 = new LayoutControlItem();
            this.layoutControlItem3 = new LayoutControlItem();
            ((ISupportInitialize)(this.pnlMain)).BeginInit();
            this.pnlMain.SuspendLayout();
            ((ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((ISupportInitialize)(this.chkLatinPrint.Properties)).BeginInit();
            ((ISupportInitialize)(this.spDiscountPercintge.Properties)).BeginInit();
            ((ISupportInitialize)(this.pnlSummary)).BeginInit();
            this.pnlSummary.SuspendLayout();
            this.tblSummary.SuspendLayout();
            ((ISupportInitialize)(this.cmbExpensesBearer.Properties)).BeginInit();
            ((ISupportInitialize)(this.spExpenses.Properties)).BeginInit();
            ((ISupportInitialize)(this.spDiscount.Properties)).BeginInit();
            ((ISupportInitialize)(this.lkpCashBox.Properties)).BeginInit();
            ((ISupportInitialize)(this.gvCashBox)).BeginInit();
            ((ISupportInitialize)(this.spAdditions.Properties)).BeginInit();
            ((ISupportInitialize)(this.spTaxAmount.Properties)).BeginInit();
            ((ISupportInitialize)(this.spPaid.Properties)).BeginInit();
            ((ISupportInitialize)(this.spTaxPercintge.Properties)).BeginInit();
            ((ISupportInitialize)(this.Root)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem15)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem16)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            ((ISupportInitialize)(this.lblExpenses)).BeginInit();
            ((ISupportInitialize)(this.lblPaid)).BeginInit();
            ((ISupportInitialize)(this.lblRemaining)).BeginInit();
            ((ISupportInitialize)(this.lblTotalAmount)).BeginInit();
            ((ISupportInitialize)(this.lblTax)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem12)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((ISupportInitialize)(this.lblNet)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((ISupportInitialize)(this.lblAdditions)).BeginInit();
            ((ISupportInitialize)(this.lblDiscount)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem14)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlMain.Controls.Add(this.layoutControl1);
            this.pnlMain.Dock = DockStyle.Fill;
            this.pnlMain.Location = new Point(0, 0);
            this.pnlMain.Margin = new Padding(4, 3, 4, 3);
            this.pnlMain.Name = nameof(pnlMain);
            this.pnlMain.Padding = new Padding(10);
            this.pnlMain.Size = new Size(724, 687);
            this.pnlMain.TabIndex = 0;
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.chkLatinPrint);
            this.layoutControl1.Controls.Add(this.spDiscountPercintge);
            this.layoutControl1.Controls.Add(this.btnCancel);
            this.layoutControl1.Controls.Add(this.btnApprove);
            this.layoutControl1.Controls.Add(this.lblTitle);
            this.layoutControl1.Controls.Add(this.lblHint);
            this.layoutControl1.Controls.Add(this.pnlSummary);
            this.layoutControl1.Controls.Add(this.cmbExpensesBearer);
            this.layoutControl1.Controls.Add(this.spExpenses);
            this.layoutControl1.Controls.Add(this.lblTotalAmountValue);
            this.layoutControl1.Controls.Add(this.spDiscount);
            this.layoutControl1.Controls.Add(this.lblNetValue);
            this.layoutControl1.Controls.Add(this.lblCustomerValue);
            this.layoutControl1.Controls.Add(this.lblPayTypeValue);
            this.layoutControl1.Controls.Add(this.lkpCashBox);
            this.layoutControl1.Controls.Add(this.spAdditions);
            this.layoutControl1.Controls.Add(this.spTaxAmount);
            this.layoutControl1.Controls.Add(this.spPaid);
            this.layoutControl1.Controls.Add(this.lblRemainingValue);
            this.layoutControl1.Controls.Add(this.spTaxPercintge);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new Point(10, 10);
            this.layoutControl1.Margin = new Padding(4, 3, 4, 3);
            this.layoutControl1.Name = nameof(layoutControl1);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new Size(704, 667);
            this.layoutControl1.TabIndex = 1;
            this.layoutControl1.Text = nameof(layoutControl1);
            // 
            // chkLatinPrint
            // 
            this.chkLatinPrint.Location = new Point(201, 614);
            this.chkLatinPrint.Margin = new Padding(4, 3, 4, 3);
            this.chkLatinPrint.Name = nameof(chkLatinPrint);
            this.chkLatinPrint.Properties.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.chkLatinPrint.Properties.Appearance.Options.UseFont = true;
            this.chkLatinPrint.Properties.Appearance.Options.UseTextOptions = true;
            this.chkLatinPrint.Properties.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.chkLatinPrint.Properties.AutoHeight = false;
            this.chkLatinPrint.Properties.Caption = "طباعة بنموذج أجنبي";
            this.chkLatinPrint.Size = new Size(243, 50);
            this.chkLatinPrint.StyleController = this.layoutControl1;
            this.chkLatinPrint.TabIndex = 19;
            this.chkLatinPrint.ToolTip = "طباعة الفاتورة بنموذج الطباعة الأجنبي";
            // 
            // spDiscountPercintge
            // 
            this.spDiscountPercintge.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spDiscountPercintge.Location = new Point(3, 168);
            this.spDiscountPercintge.Margin = new Padding(4, 3, 4, 3);
            this.spDiscountPercintge.Name = nameof(spDiscountPercintge);
            this.spDiscountPercintge.Properties.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.spDiscountPercintge.Properties.Appearance.Options.UseFont = true;
            this.spDiscountPercintge.Properties.Appearance.Options.UseTextOptions = true;
            this.spDiscountPercintge.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.spDiscountPercintge.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spDiscountPercintge.Size = new Size(73, 38);
            this.spDiscountPercintge.StyleController = this.layoutControl1;
            this.spDiscountPercintge.TabIndex = 18;
            // 
            // btnCancel
            // 
            this.btnCancel.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.btnCancel.Appearance.ForeColor = Color.Black;
            this.btnCancel.Appearance.Options.UseFont = true;
            this.btnCancel.Appearance.Options.UseForeColor = true;
            this.btnCancel.Location = new Point(3, 614);
            this.btnCancel.Margin = new Padding(4, 3, 4, 3);
            this.btnCancel.Name = nameof(btnCancel);
            this.btnCancel.Size = new Size(192, 50);
            this.btnCancel.StyleController = this.layoutControl1;
            this.btnCancel.TabIndex = 16;
            this.btnCancel.Text = "إلغاء";
            // 
            // btnApprove
            // 
            this.btnApprove.Appearance.BackColor = Color.FromArgb(26, 122, 211);
            this.btnApprove.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.btnApprove.Appearance.ForeColor = Color.White;
            this.btnApprove.Appearance.Options.UseBackColor = true;
            this.btnApprove.Appearance.Options.UseFont = true;
            this.btnApprove.Appearance.Options.UseForeColor = true;
            this.btnApprove.Location = new Point(450, 614);
            this.btnApprove.Margin = new Padding(4, 3, 4, 3);
            this.btnApprove.Name = nameof(btnApprove);
            this.btnApprove.Size = new Size(251, 50);
            this.btnApprove.StyleController = this.layoutControl1;
            this.btnApprove.TabIndex = 15;
            this.btnApprove.Text = "اعتماد";
            // 
            // lblTitle
            // 
            this.lblTitle.Appearance.Font = new Font(fontFamily, 11.5F, FontStyle.Bold);
            this.lblTitle.Appearance.ForeColor = SystemColors.MenuHighlight;
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.Appearance.Options.UseTextOptions = true;
            this.lblTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblTitle.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblTitle.Location = new Point(396, 3);
            this.lblTitle.Margin = new Padding(4, 3, 4, 3);
            this.lblTitle.Name = nameof(lblTitle);
            this.lblTitle.Padding = new Padding(0, 0, 12, 0);
            this.lblTitle.Size = new Size(305, 30);
            this.lblTitle.StyleController = this.layoutControl1;
            this.lblTitle.TabIndex = 4;
            this.lblTitle.Text = "اعتماد الفاتورة";
            // 
            // lblHint
            // 
            this.lblHint.Appearance.Font = new Font(fontFamily, 9F);
            this.lblHint.Appearance.ForeColor = Color.Gray;
            this.lblHint.Appearance.Options.UseFont = true;
            this.lblHint.Appearance.Options.UseForeColor = true;
            this.lblHint.Appearance.Options.UseTextOptions = true;
            this.lblHint.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblHint.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblHint.Location = new Point(3, 3);
            this.lblHint.Margin = new Padding(4, 3, 4, 3);
            this.lblHint.Name = nameof(lblHint);
            this.lblHint.Size = new Size(387, 30);
            this.lblHint.StyleController = this.layoutControl1;
            this.lblHint.TabIndex = 5;
            this.lblHint.Text = "جميع المبالغ بعملة الأساس";
            // 
            // pnlSummary
            // 
            this.pnlSummary.Appearance.BackColor = Color.White;
            this.pnlSummary.Appearance.Options.UseBackColor = true;
            this.pnlSummary.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.pnlSummary.Controls.Add(this.tblSummary);
            this.pnlSummary.Location = new Point(3, 337);
            this.pnlSummary.Margin = new Padding(4, 3, 4, 3);
            this.pnlSummary.Name = nameof(pnlSummary);
            this.pnlSummary.Padding = new Padding(5);
            this.pnlSummary.Size = new Size(698, 271);
            this.pnlSummary.TabIndex = 1;
            // 
            // tblSummary
            // 
            this.tblSummary.ColumnCount = 1;
            this.tblSummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tblSummary.Controls.Add(this.lblTotalAmountBaseValue, 0, 0);
            this.tblSummary.Controls.Add(this.lblNetBaseValue, 0, 1);
            this.tblSummary.Controls.Add(this.lblRemainingBaseValue, 0, 2);
            this.tblSummary.Controls.Add(this.lblTaxValue, 0, 3);
            this.tblSummary.Controls.Add(this.lblTaxBaseValue, 0, 4);
            this.tblSummary.Controls.Add(this.lblAmountWordsValue, 0, 5);
            this.tblSummary.Controls.Add(this.lblAmountWordsBaseValue, 0, 6);
            this.tblSummary.Controls.Add(this.lblExpensesNoteValue, 0, 7);
            this.tblSummary.Dock = DockStyle.Fill;
            this.tblSummary.Location = new Point(7, 7);
            this.tblSummary.Margin = new Padding(4, 3, 4, 3);
            this.tblSummary.Name = nameof(tblSummary);
            this.tblSummary.RowCount = 8;
            this.tblSummary.RowStyles.Add(new RowStyle(SizeType.Absolute, 33F));
            this.tblSummary.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            this.tblSummary.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            this.tblSummary.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            this.tblSummary.RowStyles.Add(new RowStyle(SizeType.Absolute, 33F));
            this.tblSummary.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            this.tblSummary.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            this.tblSummary.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tblSummary.Size = new Size(684, 257);
            this.tblSummary.TabIndex = 0;
            // 
            // lblTotalAmountBaseValue
            // 
            this.lblTotalAmountBaseValue.Appearance.Font = new Font(fontFamily, 9.5F, FontStyle.Bold);
            this.lblTotalAmountBaseValue.Appearance.Options.UseFont = true;
            this.lblTotalAmountBaseValue.Appearance.Options.UseTextOptions = true;
            this.lblTotalAmountBaseValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblTotalAmountBaseValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblTotalAmountBaseValue.Dock = DockStyle.Fill;
            this.lblTotalAmountBaseValue.Location = new Point(4, 3);
            this.lblTotalAmountBaseValue.Margin = new Padding(4, 3, 4, 3);
            this.lblTotalAmountBaseValue.Name = nameof(lblTotalAmountBaseValue);
            this.lblTotalAmountBaseValue.Size = new Size(676, 27);
            this.lblTotalAmountBaseValue.TabIndex = 0;
            // 
            // lblNetBaseValue
            // 
            this.lblNetBaseValue.Appearance.Font = new Font(fontFamily, 9.5F, FontStyle.Bold);
            this.lblNetBaseValue.Appearance.Options.UseFont = true;
            this.lblNetBaseValue.Appearance.Options.UseTextOptions = true;
            this.lblNetBaseValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblNetBaseValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblNetBaseValue.Dock = DockStyle.Fill;
            this.lblNetBaseValue.Location = new Point(4, 36);
            this.lblNetBaseValue.Margin = new Padding(4, 3, 4, 3);
            this.lblNetBaseValue.Name = nameof(lblNetBaseValue);
            this.lblNetBaseValue.Size = new Size(676, 28);
            this.lblNetBaseValue.TabIndex = 1;
            // 
            // lblRemainingBaseValue
            // 
            this.lblRemainingBaseValue.Appearance.Font = new Font(fontFamily, 9.5F, FontStyle.Bold);
            this.lblRemainingBaseValue.Appearance.Options.UseFont = true;
            this.lblRemainingBaseValue.Appearance.Options.UseTextOptions = true;
            this.lblRemainingBaseValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblRemainingBaseValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblRemainingBaseValue.Dock = DockStyle.Fill;
            this.lblRemainingBaseValue.Location = new Point(4, 70);
            this.lblRemainingBaseValue.Margin = new Padding(4, 3, 4, 3);
            this.lblRemainingBaseValue.Name = nameof(lblRemainingBaseValue);
            this.lblRemainingBaseValue.Size = new Size(676, 25);
            this.lblRemainingBaseValue.TabIndex = 2;
            // 
            // lblTaxValue
            // 
            this.lblTaxValue.Appearance.Font = new Font(fontFamily, 9.5F, FontStyle.Bold);
            this.lblTaxValue.Appearance.ForeColor = Color.FromArgb(160, 90, 0);
            this.lblTaxValue.Appearance.Options.UseFont = true;
            this.lblTaxValue.Appearance.Options.UseForeColor = true;
            this.lblTaxValue.Appearance.Options.UseTextOptions = true;
            this.lblTaxValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblTaxValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblTaxValue.Dock = DockStyle.Fill;
            this.lblTaxValue.Location = new Point(4, 101);
            this.lblTaxValue.Margin = new Padding(4, 3, 4, 3);
            this.lblTaxValue.Name = nameof(lblTaxValue);
            this.lblTaxValue.Size = new Size(676, 26);
            this.lblTaxValue.TabIndex = 3;
            // 
            // lblTaxBaseValue
            // 
            this.lblTaxBaseValue.Appearance.Font = new Font(fontFamily, 9.25F);
            this.lblTaxBaseValue.Appearance.Options.UseFont = true;
            this.lblTaxBaseValue.Appearance.Options.UseTextOptions = true;
            this.lblTaxBaseValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblTaxBaseValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblTaxBaseValue.Dock = DockStyle.Fill;
            this.lblTaxBaseValue.Location = new Point(4, 133);
            this.lblTaxBaseValue.Margin = new Padding(4, 3, 4, 3);
            this.lblTaxBaseValue.Name = nameof(lblTaxBaseValue);
            this.lblTaxBaseValue.Size = new Size(676, 27);
            this.lblTaxBaseValue.TabIndex = 4;
            // 
            // lblAmountWordsValue
            // 
            this.lblAmountWordsValue.Appearance.Font = new Font(fontFamily, 9.25F, FontStyle.Bold);
            this.lblAmountWordsValue.Appearance.Options.UseFont = true;
            this.lblAmountWordsValue.Appearance.Options.UseTextOptions = true;
            this.lblAmountWordsValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblAmountWordsValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblAmountWordsValue.Dock = DockStyle.Fill;
            this.lblAmountWordsValue.Location = new Point(4, 166);
            this.lblAmountWordsValue.Margin = new Padding(4, 3, 4, 3);
            this.lblAmountWordsValue.Name = nameof(lblAmountWordsValue);
            this.lblAmountWordsValue.Size = new Size(676, 26);
            this.lblAmountWordsValue.TabIndex = 5;
            // 
            // lblAmountWordsBaseValue
            // 
            this.lblAmountWordsBaseValue.Appearance.Font = new Font(fontFamily, 9F);
            this.lblAmountWordsBaseValue.Appearance.ForeColor = Color.DimGray;
            this.lblAmountWordsBaseValue.Appearance.Options.UseFont = true;
            this.lblAmountWordsBaseValue.Appearance.Options.UseForeColor = true;
            this.lblAmountWordsBaseValue.Appearance.Options.UseTextOptions = true;
            this.lblAmountWordsBaseValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblAmountWordsBaseValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblAmountWordsBaseValue.Dock = DockStyle.Fill;
            this.lblAmountWordsBaseValue.Location = new Point(4, 198);
            this.lblAmountWordsBaseValue.Margin = new Padding(4, 3, 4, 3);
            this.lblAmountWordsBaseValue.Name = nameof(lblAmountWordsBaseValue);
            this.lblAmountWordsBaseValue.Size = new Size(676, 22);
            this.lblAmountWordsBaseValue.TabIndex = 6;
            // 
            // lblExpensesNoteValue
            // 
            this.lblExpensesNoteValue.Appearance.Font = new Font(fontFamily, 8.75F);
            this.lblExpensesNoteValue.Appearance.ForeColor = Color.Gray;
            this.lblExpensesNoteValue.Appearance.Options.UseFont = true;
            this.lblExpensesNoteValue.Appearance.Options.UseForeColor = true;
            this.lblExpensesNoteValue.Appearance.Options.UseTextOptions = true;
            this.lblExpensesNoteValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblExpensesNoteValue.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblExpensesNoteValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblExpensesNoteValue.Dock = DockStyle.Fill;
            this.lblExpensesNoteValue.Location = new Point(4, 226);
            this.lblExpensesNoteValue.Margin = new Padding(4, 3, 4, 3);
            this.lblExpensesNoteValue.Name = nameof(lblExpensesNoteValue);
            this.lblExpensesNoteValue.Size = new Size(676, 28);
            this.lblExpensesNoteValue.TabIndex = 7;
            // 
            // cmbExpensesBearer
            // 
            this.cmbExpensesBearer.Location = new Point(359, 212);
            this.cmbExpensesBearer.Margin = new Padding(4, 3, 4, 3);
            this.cmbExpensesBearer.Name = nameof(cmbExpensesBearer);
            this.cmbExpensesBearer.Properties.Appearance.Font = new Font(fontFamily, 9F, FontStyle.Bold);
            this.cmbExpensesBearer.Properties.Appearance.Options.UseFont = true;
            this.cmbExpensesBearer.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbExpensesBearer.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbExpensesBearer.Size = new Size(231, 38);
            this.cmbExpensesBearer.StyleController = this.layoutControl1;
            this.cmbExpensesBearer.TabIndex = 4;
            // 
            // spExpenses
            // 
            this.spExpenses.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spExpenses.EnterMoveNextControl = true;
            this.spExpenses.Location = new Point(3, 212);
            this.spExpenses.Margin = new Padding(4, 3, 4, 3);
            this.spExpenses.Name = nameof(spExpenses);
            this.spExpenses.Properties.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.spExpenses.Properties.Appearance.Options.UseFont = true;
            this.spExpenses.Properties.DisplayFormat.FormatString = AmountFormat;
            this.spExpenses.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spExpenses.Properties.EditFormat.FormatString = AmountFormat;
            this.spExpenses.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spExpenses.Properties.Increment = new decimal(new int[] { 250, 0, 0, 0 });
            this.spExpenses.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            this.spExpenses.RightToLeft = RightToLeft.No;
            this.spExpenses.Size = new Size(239, 38);
            this.spExpenses.StyleController = this.layoutControl1;
            this.spExpenses.TabIndex = 5;
            // 
            // lblTotalAmountValue
            // 
            this.lblTotalAmountValue.Appearance.Font = new Font(fontFamily, 12F, FontStyle.Bold);
            this.lblTotalAmountValue.Appearance.Options.UseFont = true;
            this.lblTotalAmountValue.Appearance.Options.UseTextOptions = true;
            this.lblTotalAmountValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblTotalAmountValue.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblTotalAmountValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblTotalAmountValue.Location = new Point(359, 124);
            this.lblTotalAmountValue.Margin = new Padding(4, 3, 4, 3);
            this.lblTotalAmountValue.Name = nameof(lblTotalAmountValue);
            this.lblTotalAmountValue.Padding = new Padding(0, 0, 5, 0);
            this.lblTotalAmountValue.Size = new Size(231, 38);
            this.lblTotalAmountValue.StyleController = this.layoutControl1;
            this.lblTotalAmountValue.TabIndex = 1;
            this.lblTotalAmountValue.Text = "0.00";
            // 
            // spDiscount
            // 
            this.spDiscount.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spDiscount.EnterMoveNextControl = true;
            this.spDiscount.Location = new Point(82, 168);
            this.spDiscount.Margin = new Padding(4, 3, 4, 3);
            this.spDiscount.Name = nameof(spDiscount);
            this.spDiscount.Properties.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.spDiscount.Properties.Appearance.Options.UseFont = true;
            this.spDiscount.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.spDiscount.Properties.DisplayFormat.FormatString = AmountFormat;
            this.spDiscount.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spDiscount.Properties.EditFormat.FormatString = AmountFormat;
            this.spDiscount.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spDiscount.Properties.Increment = new decimal(new int[] { 250, 0, 0, 0 });
            this.spDiscount.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            this.spDiscount.RightToLeft = RightToLeft.No;
            this.spDiscount.Size = new Size(160, 38);
            this.spDiscount.StyleController = this.layoutControl1;
            this.spDiscount.TabIndex = 3;
            // 
            // lblNetValue
            // 
            this.lblNetValue.Appearance.Font = new Font(fontFamily, 13F, FontStyle.Bold);
            this.lblNetValue.Appearance.ForeColor = Color.FromArgb(0, 135, 130);
            this.lblNetValue.Appearance.Options.UseFont = true;
            this.lblNetValue.Appearance.Options.UseForeColor = true;
            this.lblNetValue.Appearance.Options.UseTextOptions = true;
            this.lblNetValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblNetValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblNetValue.Location = new Point(483, 287);
            this.lblNetValue.Margin = new Padding(4, 3, 4, 3);
            this.lblNetValue.Name = nameof(lblNetValue);
            this.lblNetValue.Padding = new Padding(0, 0, 5, 0);
            this.lblNetValue.Size = new Size(209, 44);
            this.lblNetValue.StyleController = this.layoutControl1;
            this.lblNetValue.TabIndex = 1;
            this.lblNetValue.Text = "0.00";
            // 
            // lblCustomerValue
            // 
            this.lblCustomerValue.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.lblCustomerValue.Appearance.Options.UseFont = true;
            this.lblCustomerValue.Appearance.Options.UseTextOptions = true;
            this.lblCustomerValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblCustomerValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblCustomerValue.Location = new Point(355, 39);
            this.lblCustomerValue.Margin = new Padding(4, 3, 4, 3);
            this.lblCustomerValue.Name = nameof(lblCustomerValue);
            this.lblCustomerValue.Padding = new Padding(20, 0, 0, 0);
            this.lblCustomerValue.Size = new Size(287, 35);
            this.lblCustomerValue.StyleController = this.layoutControl1;
            this.lblCustomerValue.TabIndex = 1;
            this.lblCustomerValue.Text = CustomerUnknown;
            // 
            // lblPayTypeValue
            // 
            this.lblPayTypeValue.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.lblPayTypeValue.Appearance.Options.UseFont = true;
            this.lblPayTypeValue.Appearance.Options.UseTextOptions = true;
            this.lblPayTypeValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblPayTypeValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblPayTypeValue.Location = new Point(3, 39);
            this.lblPayTypeValue.Margin = new Padding(4, 3, 4, 3);
            this.lblPayTypeValue.Name = nameof(lblPayTypeValue);
            this.lblPayTypeValue.Size = new Size(277, 35);
            this.lblPayTypeValue.StyleController = this.layoutControl1;
            this.lblPayTypeValue.TabIndex = 1;
            this.lblPayTypeValue.Text = PayCashPrimaryName;
            // 
            // lkpCashBox
            // 
            this.lkpCashBox.Location = new Point(3, 80);
            this.lkpCashBox.Margin = new Padding(4, 3, 4, 3);
            this.lkpCashBox.Name = nameof(lkpCashBox);
            this.lkpCashBox.Properties.Appearance.Font = new Font(fontFamily, 9.5F, FontStyle.Bold);
            this.lkpCashBox.Properties.Appearance.Options.UseFont = true;
            this.lkpCashBox.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpCashBox.Properties.NullText = UiStrings.EmptyValueText();
            this.lkpCashBox.Properties.PopupView = this.gvCashBox;
            this.lkpCashBox.Size = new Size(587, 38);
            this.lkpCashBox.StyleController = this.layoutControl1;
            this.lkpCashBox.TabIndex = 0;
            // 
            // gvCashBox
            // 
            this.gvCashBox.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.CellFocus;
            this.gvCashBox.Name = nameof(gvCashBox);
            this.gvCashBox.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gvCashBox.OptionsView.ShowGroupPanel = false;
            this.gvCashBox.OptionsView.ShowIndicator = false;
            // 
            // spAdditions
            // 
            this.spAdditions.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spAdditions.EnterMoveNextControl = true;
            this.spAdditions.Location = new Point(3, 124);
            this.spAdditions.Margin = new Padding(4, 3, 4, 3);
            this.spAdditions.Name = nameof(spAdditions);
            this.spAdditions.Properties.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.spAdditions.Properties.Appearance.Options.UseFont = true;
            this.spAdditions.Properties.DisplayFormat.FormatString = AmountFormat;
            this.spAdditions.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spAdditions.Properties.EditFormat.FormatString = AmountFormat;
            this.spAdditions.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spAdditions.Properties.Increment = new decimal(new int[] { 250, 0, 0, 0 });
            this.spAdditions.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            this.spAdditions.RightToLeft = RightToLeft.No;
            this.spAdditions.Size = new Size(239, 38);
            this.spAdditions.StyleController = this.layoutControl1;
            this.spAdditions.TabIndex = 2;
            // 
            // spTaxAmount
            // 
            this.spTaxAmount.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spTaxAmount.EnterMoveNextControl = true;
            this.spTaxAmount.Location = new Point(435, 168);
            this.spTaxAmount.Margin = new Padding(4, 3, 4, 3);
            this.spTaxAmount.Name = nameof(spTaxAmount);
            this.spTaxAmount.Properties.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.spTaxAmount.Properties.Appearance.Options.UseFont = true;
            this.spTaxAmount.Properties.DisplayFormat.FormatString = AmountFormat;
            this.spTaxAmount.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spTaxAmount.Properties.EditFormat.FormatString = AmountFormat;
            this.spTaxAmount.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spTaxAmount.Properties.Increment = new decimal(new int[] { 250, 0, 0, 0 });
            this.spTaxAmount.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            this.spTaxAmount.RightToLeft = RightToLeft.No;
            this.spTaxAmount.Size = new Size(155, 38);
            this.spTaxAmount.StyleController = this.layoutControl1;
            this.spTaxAmount.TabIndex = 6;
            // 
            // spPaid
            // 
            this.spPaid.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spPaid.EnterMoveNextControl = true;
            this.spPaid.Location = new Point(233, 285);
            this.spPaid.Margin = new Padding(4, 3, 4, 3);
            this.spPaid.Name = nameof(spPaid);
            this.spPaid.Properties.Appearance.Font = new Font(fontFamily, 13F, FontStyle.Bold);
            this.spPaid.Properties.Appearance.Options.UseFont = true;
            this.spPaid.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.spPaid.Properties.DisplayFormat.FormatString = AmountFormat;
            this.spPaid.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spPaid.Properties.EditFormat.FormatString = AmountFormat;
            this.spPaid.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spPaid.Properties.Increment = new decimal(new int[] { 250, 0, 0, 0 });
            this.spPaid.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            this.spPaid.RightToLeft = RightToLeft.No;
            this.spPaid.Size = new Size(235, 46);
            this.spPaid.StyleController = this.layoutControl1;
            this.spPaid.TabIndex = 7;
            // 
            // lblRemainingValue
            // 
            this.lblRemainingValue.Appearance.Font = new Font(fontFamily, 13F, FontStyle.Bold);
            this.lblRemainingValue.Appearance.ForeColor = Color.FromArgb(210, 70, 70);
            this.lblRemainingValue.Appearance.Options.UseFont = true;
            this.lblRemainingValue.Appearance.Options.UseForeColor = true;
            this.lblRemainingValue.Appearance.Options.UseTextOptions = true;
            this.lblRemainingValue.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblRemainingValue.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblRemainingValue.Location = new Point(3, 285);
            this.lblRemainingValue.Margin = new Padding(4, 3, 4, 3);
            this.lblRemainingValue.Name = nameof(lblRemainingValue);
            this.lblRemainingValue.Padding = new Padding(0, 0, 6, 0);
            this.lblRemainingValue.Size = new Size(215, 46);
            this.lblRemainingValue.StyleController = this.layoutControl1;
            this.lblRemainingValue.TabIndex = 1;
            this.lblRemainingValue.Text = "0.00";
            // 
            // spTaxPercintge
            // 
            this.spTaxPercintge.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spTaxPercintge.Location = new Point(359, 168);
            this.spTaxPercintge.Margin = new Padding(4, 3, 4, 3);
            this.spTaxPercintge.Name = nameof(spTaxPercintge);
            this.spTaxPercintge.Properties.Appearance.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.spTaxPercintge.Properties.Appearance.Options.UseFont = true;
            this.spTaxPercintge.Properties.Appearance.Options.UseTextOptions = true;
            this.spTaxPercintge.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.spTaxPercintge.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spTaxPercintge.Size = new Size(70, 38);
            this.spTaxPercintge.StyleController = this.layoutControl1;
            this.spTaxPercintge.TabIndex = 17;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new BaseLayoutItem[] {
            this.layoutControlItem15,
            this.layoutControlItem16,
            this.layoutControlItem11,
            this.lblExpenses,
            this.lblPaid,
            this.lblRemaining,
            this.lblTotalAmount,
            this.lblTax,
            this.layoutControlItem12,
            this.layoutControlItem10,
            this.lblNet,
            this.layoutControlItem6,
            this.layoutControlItem1,
            this.layoutControlItem13,
            this.layoutControlItem9,
            this.lblAdditions,
            this.lblDiscount,
            this.layoutControlItem2,
            this.layoutControlItem14,
            this.layoutControlItem3});
            this.Root.Name = nameof(Root);
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 0);
            this.Root.Size = new Size(704, 667);
            this.Root.TextVisible = false;
            // 
            // layoutControlItem15
            // 
            this.layoutControlItem15.Control = this.pnlSummary;
            this.layoutControlItem15.Location = new Point(0, 334);
            this.layoutControlItem15.Name = nameof(layoutControlItem15);
            this.layoutControlItem15.Size = new Size(704, 277);
            this.layoutControlItem15.TextSize = new Size(0, 0);
            this.layoutControlItem15.TextVisible = false;
            // 
            // layoutControlItem16
            // 
            this.layoutControlItem16.Control = this.btnApprove;
            this.layoutControlItem16.Location = new Point(447, 611);
            this.layoutControlItem16.MaxSize = new Size(0, 56);
            this.layoutControlItem16.MinSize = new Size(108, 56);
            this.layoutControlItem16.Name = nameof(layoutControlItem16);
            this.layoutControlItem16.Size = new Size(257, 56);
            this.layoutControlItem16.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem16.TextSize = new Size(0, 0);
            this.layoutControlItem16.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            this.layoutControlItem11.Control = this.btnCancel;
            this.layoutControlItem11.Location = new Point(0, 611);
            this.layoutControlItem11.MinSize = new Size(44, 39);
            this.layoutControlItem11.Name = nameof(layoutControlItem11);
            this.layoutControlItem11.Size = new Size(198, 56);
            this.layoutControlItem11.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem11.TextSize = new Size(0, 0);
            this.layoutControlItem11.TextVisible = false;
            // 
            // lblExpenses
            // 
            this.lblExpenses.AppearanceItemCaption.Font = new Font(fontFamily, 9.5F);
            this.lblExpenses.AppearanceItemCaption.Options.UseFont = true;
            this.lblExpenses.Control = this.spExpenses;
            this.lblExpenses.Location = new Point(0, 209);
            this.lblExpenses.MinSize = new Size(113, 44);
            this.lblExpenses.Name = nameof(lblExpenses);
            this.lblExpenses.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.lblExpenses.Size = new Size(356, 44);
            this.lblExpenses.SizeConstraintsType = SizeConstraintsType.Custom;
            this.lblExpenses.Text = "الشحن";
            // 
            // lblPaid
            // 
            this.lblPaid.AppearanceItemCaption.Font = new Font(fontFamily, 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblPaid.AppearanceItemCaption.Options.UseFont = true;
            this.lblPaid.Control = this.spPaid;
            this.lblPaid.Location = new Point(230, 253);
            this.lblPaid.MaxSize = new Size(0, 81);
            this.lblPaid.MinSize = new Size(65, 81);
            this.lblPaid.Name = nameof(lblPaid);
            this.lblPaid.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.lblPaid.Size = new Size(250, 81);
            this.lblPaid.SizeConstraintsType = SizeConstraintsType.Custom;
            this.lblPaid.Text = "المدفوع";
            this.lblPaid.TextAlignMode = TextAlignModeItem.AutoSize;
            this.lblPaid.TextLocation = DevExpress.Utils.Locations.Top;
            this.lblPaid.TextToControlDistance = 5;
            // 
            // lblRemaining
            // 
            this.lblRemaining.AppearanceItemCaption.Font = new Font(fontFamily, 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblRemaining.AppearanceItemCaption.Options.UseFont = true;
            this.lblRemaining.Control = this.lblRemainingValue;
            this.lblRemaining.Location = new Point(0, 253);
            this.lblRemaining.MaxSize = new Size(0, 81);
            this.lblRemaining.MinSize = new Size(66, 81);
            this.lblRemaining.Name = nameof(lblRemaining);
            this.lblRemaining.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.lblRemaining.Size = new Size(230, 81);
            this.lblRemaining.SizeConstraintsType = SizeConstraintsType.Custom;
            this.lblRemaining.Text = "المتبقي";
            this.lblRemaining.TextAlignMode = TextAlignModeItem.AutoSize;
            this.lblRemaining.TextLocation = DevExpress.Utils.Locations.Top;
            this.lblRemaining.TextToControlDistance = 5;
            // 
            // lblTotalAmount
            // 
            this.lblTotalAmount.AppearanceItemCaption.Font = new Font(fontFamily, 9.5F);
            this.lblTotalAmount.AppearanceItemCaption.Options.UseFont = true;
            this.lblTotalAmount.Control = this.lblTotalAmountValue;
            this.lblTotalAmount.Location = new Point(356, 121);
            this.lblTotalAmount.MaxSize = new Size(0, 44);
            this.lblTotalAmount.MinSize = new Size(72, 44);
            this.lblTotalAmount.Name = nameof(lblTotalAmount);
            this.lblTotalAmount.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.lblTotalAmount.Size = new Size(348, 44);
            this.lblTotalAmount.SizeConstraintsType = SizeConstraintsType.Custom;
            this.lblTotalAmount.Text = UiStrings.ItemCodeHeader();
            // 
            // lblTax
            // 
            this.lblTax.AppearanceItemCaption.Font = new Font(fontFamily, 9.5F);
            this.lblTax.AppearanceItemCaption.Options.UseFont = true;
            this.lblTax.Control = this.spTaxAmount;
            this.lblTax.Location = new Point(432, 165);
            this.lblTax.Name = nameof(lblTax);
            this.lblTax.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.lblTax.Size = new Size(272, 44);
            this.lblTax.Text = "الضريبة";
            // 
            // layoutControlItem12
            // 
            this.layoutControlItem12.AppearanceItemCaption.Font = new Font(fontFamily, 9.5F);
            this.layoutControlItem12.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem12.Control = this.lkpCashBox;
            this.layoutControlItem12.Location = new Point(0, 77);
            this.layoutControlItem12.MaxSize = new Size(0, 44);
            this.layoutControlItem12.MinSize = new Size(173, 44);
            this.layoutControlItem12.Name = nameof(layoutControlItem12);
            this.layoutControlItem12.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.layoutControlItem12.Size = new Size(704, 44);
            this.layoutControlItem12.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem12.Text = "الصندوق";
            this.layoutControlItem12.TextLocation = DevExpress.Utils.Locations.Right;
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.AppearanceItemCaption.Font = new Font(fontFamily, 9.5F, FontStyle.Bold);
            this.layoutControlItem10.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem10.Control = this.lblCustomerValue;
            this.layoutControlItem10.Location = new Point(352, 36);
            this.layoutControlItem10.MinSize = new Size(17, 32);
            this.layoutControlItem10.Name = nameof(layoutControlItem10);
            this.layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 15, 3, 3);
            this.layoutControlItem10.Size = new Size(352, 41);
            this.layoutControlItem10.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem10.Text = "العميل";
            this.layoutControlItem10.TextAlignMode = TextAlignModeItem.AutoSize;
            this.layoutControlItem10.TextLocation = DevExpress.Utils.Locations.Right;
            this.layoutControlItem10.TextToControlDistance = 5;
            // 
            // lblNet
            // 
            this.lblNet.AppearanceItemCaption.Font = new Font(fontFamily, 10F, FontStyle.Bold);
            this.lblNet.AppearanceItemCaption.ForeColor = Color.Black;
            this.lblNet.AppearanceItemCaption.Options.UseFont = true;
            this.lblNet.AppearanceItemCaption.Options.UseForeColor = true;
            this.lblNet.Control = this.lblNetValue;
            this.lblNet.Location = new Point(480, 253);
            this.lblNet.MaxSize = new Size(0, 81);
            this.lblNet.MinSize = new Size(62, 81);
            this.lblNet.Name = nameof(lblNet);
            this.lblNet.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.lblNet.Size = new Size(224, 81);
            this.lblNet.SizeConstraintsType = SizeConstraintsType.Custom;
            this.lblNet.Text = "الصافي";
            this.lblNet.TextAlignMode = TextAlignModeItem.AutoSize;
            this.lblNet.TextLocation = DevExpress.Utils.Locations.Top;
            this.lblNet.TextToControlDistance = 5;
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.AppearanceItemCaption.Font = new Font(fontFamily, 9.5F);
            this.layoutControlItem6.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem6.Control = this.cmbExpensesBearer;
            this.layoutControlItem6.Location = new Point(356, 209);
            this.layoutControlItem6.Name = nameof(layoutControlItem6);
            this.layoutControlItem6.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.layoutControlItem6.Size = new Size(348, 44);
            this.layoutControlItem6.Text = "تحمّل الشحن";
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.spTaxPercintge;
            this.layoutControlItem1.Location = new Point(356, 165);
            this.layoutControlItem1.MinSize = new Size(75, 34);
            this.layoutControlItem1.Name = nameof(layoutControlItem1);
            this.layoutControlItem1.Size = new Size(76, 44);
            this.layoutControlItem1.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem13
            // 
            this.layoutControlItem13.Control = this.lblTitle;
            this.layoutControlItem13.Location = new Point(393, 0);
            this.layoutControlItem13.MaxSize = new Size(311, 36);
            this.layoutControlItem13.MinSize = new Size(311, 36);
            this.layoutControlItem13.Name = nameof(layoutControlItem13);
            this.layoutControlItem13.Size = new Size(311, 36);
            this.layoutControlItem13.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem13.TextSize = new Size(0, 0);
            this.layoutControlItem13.TextVisible = false;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.AppearanceItemCaption.Font = new Font(fontFamily, 9.5F, FontStyle.Bold);
            this.layoutControlItem9.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem9.Control = this.lblPayTypeValue;
            this.layoutControlItem9.Location = new Point(0, 36);
            this.layoutControlItem9.MinSize = new Size(120, 32);
            this.layoutControlItem9.Name = nameof(layoutControlItem9);
            this.layoutControlItem9.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.layoutControlItem9.Size = new Size(352, 41);
            this.layoutControlItem9.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem9.Text = "طريقة الدفع";
            this.layoutControlItem9.TextAlignMode = TextAlignModeItem.AutoSize;
            this.layoutControlItem9.TextLocation = DevExpress.Utils.Locations.Right;
            this.layoutControlItem9.TextToControlDistance = 5;
            // 
            // lblAdditions
            // 
            this.lblAdditions.AppearanceItemCaption.Font = new Font(fontFamily, 9.5F);
            this.lblAdditions.AppearanceItemCaption.Options.UseFont = true;
            this.lblAdditions.Control = this.spAdditions;
            this.lblAdditions.Location = new Point(0, 121);
            this.lblAdditions.MinSize = new Size(106, 44);
            this.lblAdditions.Name = nameof(lblAdditions);
            this.lblAdditions.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.lblAdditions.Size = new Size(356, 44);
            this.lblAdditions.SizeConstraintsType = SizeConstraintsType.Custom;
            this.lblAdditions.Text = "الإضافات";
            // 
            // lblDiscount
            // 
            this.lblDiscount.AppearanceItemCaption.Font = new Font(fontFamily, 9.5F);
            this.lblDiscount.AppearanceItemCaption.Options.UseFont = true;
            this.lblDiscount.Control = this.spDiscount;
            this.lblDiscount.Location = new Point(79, 165);
            this.lblDiscount.MinSize = new Size(167, 44);
            this.lblDiscount.Name = nameof(lblDiscount);
            this.lblDiscount.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 12, 3, 3);
            this.lblDiscount.Size = new Size(277, 44);
            this.lblDiscount.SizeConstraintsType = SizeConstraintsType.Custom;
            this.lblDiscount.Text = UiStrings.ItemNameHeader();
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.spDiscountPercintge;
            this.layoutControlItem2.Location = new Point(0, 165);
            this.layoutControlItem2.Name = nameof(layoutControlItem2);
            this.layoutControlItem2.Size = new Size(79, 44);
            this.layoutControlItem2.TextVisible = false;
            // 
            // layoutControlItem14
            // 
            this.layoutControlItem14.Control = this.lblHint;
            this.layoutControlItem14.Location = new Point(0, 0);
            this.layoutControlItem14.MaxSize = new Size(393, 36);
            this.layoutControlItem14.MinSize = new Size(393, 36);
            this.layoutControlItem14.Name = nameof(layoutControlItem14);
            this.layoutControlItem14.Size = new Size(393, 36);
            this.layoutControlItem14.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem14.TextSize = new Size(0, 0);
            this.layoutControlItem14.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.chkLatinPrint;
            this.layoutControlItem3.Location = new Point(198, 611);
            this.layoutControlItem3.MinSize = new Size(93, 39);
            this.layoutControlItem3.Name = nameof(layoutControlItem3);
            this.layoutControlItem3.Size = new Size(249, 56);
            this.layoutControlItem3.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem3.TextVisible = false;
            // 
            // FrmInvoiceTotalsPopup
            // 
            this.Appearance.BackColor = Color.White;
            this.Appearance.Options.UseBackColor = true;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(724, 687);
            this.ControlBox = false;
            this.Controls.Add(this.pnlMain);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Margin = new Padding(4, 3, 4, 3);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = nameof(FrmInvoiceTotalsPopup);
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "اعتماد الفاتورة";
            ((ISupportInitialize)(this.pnlMain)).EndInit();
            this.pnlMain.ResumeLayout(false);
            ((ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)(this.chkLatinPrint.Properties)).EndInit();
            ((ISupportInitialize)(this.spDiscountPercintge.Properties)).EndInit();
            ((ISupportInitialize)(this.pnlSummary)).EndInit();
            this.pnlSummary.ResumeLayout(false);
            this.tblSummary.ResumeLayout(false);
            this.tblSummary.PerformLayout();
            ((ISupportInitialize)(this.cmbExpensesBearer.Properties)).EndInit();
            ((ISupportInitialize)(this.spExpenses.Properties)).EndInit();
            ((ISupportInitialize)(this.spDiscount.Properties)).EndInit();
            ((ISupportInitialize)(this.lkpCashBox.Properties)).EndInit();
            ((ISupportInitialize)(this.gvCashBox)).EndInit();
            ((ISupportInitialize)(this.spAdditions.Properties)).EndInit();
            ((ISupportInitialize)(this.spTaxAmount.Properties)).EndInit();
            ((ISupportInitialize)(this.spPaid.Properties)).EndInit();
            ((ISupportInitialize)(this.spTaxPercintge.Properties)).EndInit();
            ((ISupportInitialize)(this.Root)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem15)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem16)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem11)).EndInit();
            ((ISupportInitialize)(this.lblExpenses)).EndInit();
            ((ISupportInitialize)(this.lblPaid)).EndInit();
            ((ISupportInitialize)(this.lblRemaining)).EndInit();
            ((ISupportInitialize)(this.lblTotalAmount)).EndInit();
            ((ISupportInitialize)(this.lblTax)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem12)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((ISupportInitialize)(this.lblNet)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((ISupportInitialize)(this.lblAdditions)).EndInit();
            ((ISupportInitialize)(this.lblDiscount)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem14)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem3)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }

    /// <summary>
    /// The totals popup as the payment router opens it directly: filled from the dialog context,
    /// and its confirmed values handed back as one result at the level it was opened for.
    /// </summary>
    public class FrmInvoiceTotalsUnified : FrmInvoiceTotalsPopup
    {
        /// <summary>
        /// The totals level this popup was opened for, copied into Result as LevelUsed.
        /// </summary>
        private readonly MelroliaInvoiceTotalsLevel _level;

        /// <summary>
        /// Copies the router context into the base properties. The shipping bearer is converted to
        /// a popup index, and FromPopupIndex in Result converts it back. A null context leaves
        /// every property at its default. CurrencyContext is assigned last because its setter
        /// captures the tax baseline from the total, discount and tax set above.
        /// </summary>
        public FrmInvoiceTotalsUnified(MelroliaInvoicePaymentDialogContext ctx, MelroliaInvoiceTotalsLevel level)
        {
            _level = level;
            if (ctx == null) return;
            IsDarkMode = ctx.IsDarkMode;
            IsSaveAndPrintRequest = ctx.IsSaveAndPrintRequest;
            TotalAmount = ctx.TotalAmount;
            CustomerName = ctx.CustomerName;
            InvoiceCode = ctx.InvoiceCode;
            InvoiceType = ctx.InvoiceType;
            IsSaleInvoice = ctx.IsSaleInvoice;
            IsEditModeContext = ctx.IsEditMode;
            CurrentInvoiceIdContext = ctx.CurrentInvoiceId;
            ApprovalInterceptor = ctx.ApprovalInterceptor;
            InitialPayTypeId = ctx.InitialPayTypeId;
            InitialPayTypeText = ctx.InitialPayTypeText;
            CashBoxesSource = ctx.CashBoxesSource;
            InitialCashBoxId = ctx.InitialCashBoxId;
            InitialDiscount = ctx.InitialDiscount;
            InitialDiscountPercent = ctx.InitialDiscountPercent;
            InitialExpenses = ctx.InitialExpenses;
            InitialExpensesBearerId = InvoiceNetCalculator.ToPopupIndex(ctx.InitialExpensesBearerId);
            InitialAdditions = ctx.InitialAdditions;
            InitialTaxAmount = ctx.InitialTaxAmount;
            InitialPaid = ctx.InitialPaid;
            CanChangeCashBox = ctx.CanChangeCashBox;
            CanEditDiscount = ctx.CanEditDiscount;
            CanEditExpenses = ctx.CanEditExpenses;
            CanEditTax = ctx.CanEditTax;
            CanEditAdditions = ctx.CanEditAdditions;
            CanEditPaid = ctx.CanEditPaid;
            CurrencyContext = ctx.Currency;
        }

        /// <summary>
        /// For subclasses that set their own properties instead of taking a dialog context.
        /// </summary>
        protected FrmInvoiceTotalsUnified(MelroliaInvoiceTotalsLevel level)
        {
            _level = level;
        }

        /// <summary>Applied before the form loads, as ShowConfirm does.</summary>
        public MelroliaInvoicePaymentCurrencyContext CurrencyContext
        {
            // A null context is ignored, leaving the single-currency defaults and no baseline
            // capture. Otherwise the currency is applied and the tax baseline captured, as
            // ShowConfirm does before showing.
            set
            {
                if (value == null) return;
                ApplyCurrencyContext(value.DocumentCurrencyId, value.BaseCurrencyId, value.ExchangeRate,
                    value.DocumentCurrencyCode, value.BaseCurrencyCode, value.DocumentCurrencyName, value.BaseCurrencyName);
                CaptureTaxAmountBaseline();
            }
        }

        /// <summary>The confirmed values; the router's Normalize fills what is left open.</summary>
        public MelroliaInvoicePaymentDialogResult Result => new MelroliaInvoicePaymentDialogResult
        {
            Accepted = DialogResult == DialogResult.OK,
            Action = LastActionOverride ?? (IsSaveAndPrintRequest ? MelroliaInvoicePaymentAction.SaveAndPrint : MelroliaInvoicePaymentAction.SaveOnly),
            RequestedPrintTemplateCode = RequestedPrintTemplateCode ?? string.Empty,
            SelectedPayTypeId = SelectedPayTypeId,
            SelectedCashBoxId = SelectedCashBoxId,
            Discount = OutDiscount,
            DiscountPercent = OutDiscountPercent,
            Expenses = OutExpenses,
            ExpensesBearerId = InvoiceNetCalculator.FromPopupIndex(SelectedExpensesBearerId),
            Additions = OutAdditions,
            TaxAmount = OutTaxAmount,
            Paid = OutPaid,
            Net = OutNet,
            Remaining = OutRemaining,
            LevelUsed = _level
        };
    }

    /// <summary>The simple level: the same popup with the cash box kept as given.</summary>
    public sealed class FrmInvoiceSimpleTotalsPopup : FrmInvoiceTotalsUnified
    {
        /// <summary>
        /// Uses the protected constructor, so nothing comes from a context. Turning off
        /// CanChangeCashBox makes OnShown keep the given or first cash box and lock the lookup.
        /// </summary>
        public FrmInvoiceSimpleTotalsPopup() : base(MelroliaInvoiceTotalsLevel.SimpleLockedCashBox)
        {
            CanChangeCashBox = false;
        }
    }
}
