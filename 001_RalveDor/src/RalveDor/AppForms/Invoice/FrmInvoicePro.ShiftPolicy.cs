/*
 * Decides whether an invoice may be saved by checking for an open shift, applies quick-cash
 * defaults and a single cash-drawer payment, links return invoices to their origin invoice, and
 * sums settled debits per company/account pair in one query. Shift checks pick a cash box from
 * _cashBoxId, GetAccountingCashBoxId or the AccCashBoxID setting, look up the open shift through
 * PosShiftService, and store it in _currentInvoiceProShiftId; each path that shows a shift dialog
 * then invalidates and refreshes the hybrid shift status. ApplyCashPartyDefault resets and sets
 * _cashPartyDefaultedForThisSave, which ApplyCashDrawerPayment reads, so the flag only reflects
 * the current save when the party default runs first. Return handling wires its events
 * idempotently and keeps xInvoice.OriginInvoiceID, _originInvoiceCodeDisplay and control
 * visibility in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using MySql.Data.MySqlClient;
using RalveDor.AppForms;
using RalveDor.Classes;
using RalveDor.Classes.DaqiqInvoice;
using RalveDor.Classes.ExtensionMethods;
using RalveDor.AppClasses.Invoice;
using RalveDor.Controls;
using RalveDor.Permission;
using RalveDor.Models;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : XtraForm, IDaqiqGridLayoutOwner
    {
        #region Indexed account resolution — تحميل حسابات الصفوف بدفعة واحدة

        /// <summary>
        /// يجلب المبالغ المجمّعة لكل زوج <c>(CompanyID, IDAccount)</c> بدفعة واحدة،
        /// ويعيد صفراً للأزواج التي لا توجد لها حركة.
        /// </summary>
        private Dictionary<(int CompanyId, int IdAccount), decimal> LoadAmountsByPair(
            IEnumerable<(int CompanyId, int IdAccount)> pairsSource)
        {
            // Each key the caller passed (after filtering) ends up in this map, so callers can
            // index it without a ContainsKey check.
            var settledMap = new Dictionary<(int CompanyId, int IdAccount), decimal>();
            // Pairs with a non-positive company or account are dropped and duplicates removed, so
            // each pair gets only one parameter set; e.g. [(1,10),(1,10),(2,0)] becomes [(1,10)].
            // A null source is treated as empty.
            var pairs = pairsSource?.Where(p => p.CompanyId > 0 && p.IdAccount > 0).Distinct().ToList() ?? new List<(int CompanyId, int IdAccount)>();
            if (pairs.Count == 0)
            {
                // With nothing to look up, no query is sent, because an empty IN list would be
                // invalid SQL.
                return settledMap;
            }

            var parameters = new List<MySqlParameter>();
            var tupleConditions = new List<string>();

            // Builds one "(company, account)" placeholder tuple and two Int32 parameters per pair,
            // suffixed by the loop index so names stay unique; pair 0 gets the ParamJsCo prefix
            // plus 0 and "@IA0".
            for (int i = 0; i < pairs.Count; i++)
            {
                string companyParam = DaqiqInvoiceSchema.ParamJsCo + i;
                string accountParam = "@IA" + i;
                tupleConditions.Add("(" + companyParam + ", " + accountParam + ")");

                parameters.Add(new MySqlParameter(companyParam, MySqlDbType.Int32) { Value = pairs[i].CompanyId });
                parameters.Add(new MySqlParameter(accountParam, MySqlDbType.Int32) { Value = pairs[i].IdAccount });
            }

            // Sums Debit over journal details whose header is not deleted, whose header source
            // type is one of the two schema constants, whose origin source type (falling back to
            // the header's) equals the invoice constant, and whose origin source id (falling back
            // to the header's) matches the detail's IDInvoice; results are grouped per requested
            // pair.
            string sql =
                "SELECT d.CompanyID, d.IDAccount, IFNULL(SUM(d.Debit), 0) AS SettledDebit " +
                "FROM " + DaqiqInvoiceSchema.T_ACC_JOURNAL_DETAILS + " d " +
                "INNER JOIN " + DaqiqInvoiceSchema.T_ACC_JOURNAL_HEADER + " h ON h.CompanyID = d.CompanyID AND h.IDJournal = d.IDJournal " +
                "WHERE IFNULL(h.IsDeleted, 0) = 0 " +
                "AND COALESCE(NULLIF(TRIM(h.SourceType), ''), '') IN (" + DaqiqInvoiceSchema.S_RV + ", " + DaqiqInvoiceSchema.S_PV + ") " +
                "AND COALESCE(NULLIF(TRIM(d.OriginSourceType), ''), NULLIF(TRIM(h.SourceType), ''), '') = " + DaqiqInvoiceSchema.S_IN + " " +
                "AND COALESCE(d.OriginSourceId, h.SourceId) = d.IDInvoice " +
                "AND (d.CompanyID, d.IDAccount) IN (" + string.Join(", ", tupleConditions) + ") " +
                "GROUP BY d.CompanyID, d.IDAccount";

            var settledSource = new DataTable();
            // The query runs through the form's shared database object, filling settledSource with
            // one row per pair that has matching movements.
            database.GetData(sql, parameters.ToArray(), settledSource);

            foreach (System.Data.DataRow dr in settledSource.Rows)
            {
                int companyId = SafeConvert.ToInt(dr[DaqiqInvoiceSchema.SqlCompanyId]);
                int idAccount = SafeConvert.ToInt(dr[DaqiqInvoiceSchema.SqlIdAccount]);
                decimal settled = SafeConvert.ToDecimal(dr[DaqiqInvoiceSchema.SqlSettledDebit]);
                // Rows whose ids convert to zero or below are ignored rather than stored under an
                // invalid key.
                if (companyId > 0 && idAccount > 0)
                {
                    settledMap[(companyId, idAccount)] = settled;
                }
            }

            // Pairs with no matching journal lines get no result row, so they are filled with 0
            // here; e.g. asking for (1,10) and (1,11) with only (1,10) returning 250 yields
            // {(1,10):250, (1,11):0}.
            foreach (var key in pairs)
            {
                if (!settledMap.ContainsKey(key))
                {
                    settledMap[key] = 0;
                }
            }

            return settledMap;
        }

        /// <summary>
        /// يعيد أول قيمة غير فارغة من الأعمدة المعطاة في الصف.
        /// </summary>
        private static string GetFirstColumnText(System.Data.DataRow row, params string[] columns)
        {
            // A null row or column list gives an empty string instead of throwing.
            if (row == null || columns == null)
            {
                return string.Empty;
            }

            foreach (string col in columns)
            {
                // Blank column names are skipped so callers can pass optional names without
                // filtering them first.
                if (string.IsNullOrWhiteSpace(col))
                {
                    continue;
                }

                // Missing columns and DBNull cells are passed over; only a value with visible text
                // wins, trimmed, and the order of the columns sets priority.
                if (row.Table.Columns.Contains(col) && row[col] != DBNull.Value)
                {
                    string v = Convert.ToString(row[col]);
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        return v.Trim();
                    }
                }
            }

            return string.Empty;
        }

        #endregion

        #region Shift policy — حوارات الوردية والشراء السريع

        /// <summary>
        /// Returns true when saving may proceed: the user needs no shift, an open shift already
        /// exists for the user and cash box, or the user opens one through the dialog. Any failure
        /// returns false, so the save is blocked rather than allowed without a shift.
        /// </summary>
        bool EnsureOpenShift()
        {
            try
            {
                int currentUserId = global::App.AppSettings2.Default.CurrentUserID;
                if (!InvoiceProShiftPolicyService.IsShiftRequiredForUser(currentUserId))
                {
                    return true;
                }

                // ?: binds looser than ??, so this reads as _cashBoxId when positive, else
                // GetAccountingCashBoxId(), and only when that is null the AccCashBoxID setting; a
                // returned 0 is kept and ends in the warning below.
                int cashBoxId = _cashBoxId > 0 ? _cashBoxId : GetAccountingCashBoxId() ?? global::App.AppSettings2.Default.AccCashBoxID;
                if (cashBoxId <= 0)
                {
                    ShowWarningMessage(DaqiqUiTextService.Postings("خزينة الفاتورة غير محددة"));
                    return false;
                }

                // The shift schema is ensured before any shift query, in this method and in the
                // other shift entry points.
                PosShiftService.EnsureSchema();
                var currentShift = PosShiftService.GetCurrentOpenShift(currentUserId, cashBoxId, 0);
                if (currentShift != null && currentShift.ShiftID > 0)
                {
                    // Remembering the found shift id lets later save steps use it without another
                    // query.
                    _currentInvoiceProShiftId = currentShift.ShiftID;
                    return true;
                }

                // Cleared before asking, so a stale id from an earlier shift cannot survive a
                // declined or failed open.
                _currentInvoiceProShiftId = 0;
                bool shouldOpenShift = DaqiqDialogs.Confirm(
                    this,
                    DaqiqUiTextService.Shifts("تنبيه الوردية"),
                    DaqiqUiTextService.Shifts("لا توجد وردية فاتورة مفتوحة.") + Environment.NewLine +
                    DaqiqUiTextService.Shifts("للحفظ/النقدي/الإلغاء بالحكمة يجب أولاً تشغيل وردية من القائمة الرئيسية.") + Environment.NewLine + Environment.NewLine +
                    DaqiqUiTextService.Invoice("هل تريد فتح وردية الآن؟"),
                    DaqiqUiTextService.Shifts("فتح وردية الفاتورة"),
                    DaqiqUiTextService.Shifts("فتح الوردية"),
                    true,
                    false);

                if (!shouldOpenShift)
                {
                    ShowWarningMessage(DaqiqUiTextService.Invoice("لم يتم حفظ الفاتورة لأن وردية الفاتورة مغلقة."));
                    return false;
                }

                // OpenShiftDialog returns nothing and can exit early on missing permission or cash
                // box, so success is judged only by querying for an open shift again afterwards.
                OpenShiftDialog();
                currentShift = PosShiftService.GetCurrentOpenShift(currentUserId, cashBoxId, 0);
                if (currentShift != null && currentShift.ShiftID > 0)
                {
                    _currentInvoiceProShiftId = currentShift.ShiftID;
                    return true;
                }

                ShowWarningMessage(DaqiqUiTextService.Invoice("لم يتم فتح وردية الفاتورة. لن يتم حفظ الفاتورة."));
                return false;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Business,
                    DaqiqUiTextService.Invoice("فحص وردية الفاتورة قبل الحفظ"),
                    RalveDorErrorHandler.Source(),
                    null,
                    DaqiqUiTextService.Invoice("تعذر فحص وردية الفاتورة قبل الحفظ."),
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                // Exceptions are logged under the Business category and treated as "no shift",
                // which stops the save.
                return false;
            }
        }

        /// <summary>
        /// Returns a positive opening amount for the cash box from the Inv5.S07 scalar query, or 0
        /// when the id is not positive, the result is null, DBNull, zero or negative, or any
        /// exception occurs; exceptions are swallowed so a failed suggestion never prevents opening
        /// a shift.
        /// </summary>
        static decimal QuerySuggestedOpeningCash(int cashBoxId)
        {
            if (cashBoxId <= 0)
            {
                return 0m;
            }

            try
            {
                PosShiftService.EnsureSchema();
                // A separate DatabaseAccess instance is used here because the method is static and
                // cannot reach the form's database field; the using block disposes it.
                using (DatabaseAccess sessionDb = new DatabaseAccess())
                {
                    object closingBalance = sessionDb.ExecuteScalar(Inv5.S07,
                        new MySqlParameter(VamkoSalesPageContract.ParamCash, cashBoxId));

                    if (closingBalance != null && closingBalance != DBNull.Value)
                    {
                        decimal suggested = Convert.ToDecimal(closingBalance);
                        if (suggested > 0)
                        {
                            return suggested;
                        }
                    }
                }
            }
            catch
            {
            }

            return 0m;
        }

        /// <summary>
        /// Subscribes an OpeningCashPrefill handler to the dialog's Shown event, carrying the
        /// dialog and the suggested amount, so the handler runs once the dialog is on screen.
        /// Nothing is subscribed, and no query runs, when the dialog is null or the cash box id is
        /// not positive; no subscription is made when the suggestion is 0.
        /// </summary>
        static void PrefillOpeningCash(FrmPosShiftOpenDialog shiftDialog, int cashBoxId)
        {
            var prefill = new OpeningCashPrefill();
            prefill.shiftDialog = shiftDialog;
            if (prefill.shiftDialog == null || cashBoxId <= 0)
            {
                return;
            }

            prefill.suggested = QuerySuggestedOpeningCash(cashBoxId);
            if (prefill.suggested <= 0m)
            {
                return;
            }

            prefill.shiftDialog.Shown += prefill.OnDialogShown;
        }

        /// <summary>
        /// Shows the open-shift dialog for the invoice's cash box after a permission check; used by
        /// EnsureOpenShift, which re-queries the shift itself afterwards.
        /// </summary>
        void OpenShiftDialog()
        {
            try
            {
                if (!CanOpenShift(this))
                {
                    return;
                }

                int cashBoxId = _cashBoxId > 0 ? _cashBoxId : GetAccountingCashBoxId() ?? global::App.AppSettings2.Default.AccCashBoxID;
                if (cashBoxId <= 0)
                {
                    ShowWarningMessage(DaqiqUiTextService.Postings("خزينة الفاتورة غير محددة"));
                    return;
                }

                using (var frmShift = new FrmPosShiftOpenDialog())
                {
                    frmShift.IsDarkMode = IsDarkSkin();
                    frmShift.CurrentUserID = global::App.AppSettings2.Default.CurrentUserID;
                    frmShift.MainCashBoxID = cashBoxId;
                    PrefillOpeningCash(frmShift, cashBoxId);

                    // A new shift counts only when the dialog returns OK and reports a positive
                    // shift id; then it is stored and its number shown to the user.
                    if (frmShift.ShowDialog(this) == DialogResult.OK && frmShift.OpenedShiftId > 0)
                    {
                        _currentInvoiceProShiftId = frmShift.OpenedShiftId;
                        InvalidateHybridShiftCache();
                        RefreshHybridShiftStatus(true);
                        ShowPlainMessage($"{DaqiqUiTextService.Invoice("تم فتح وردية الفاتورة بنجاح — رقم الوردية:")}{frmShift.OpenedShiftId}{DaqiqUiTextService.Invoice(".")}");
                    }
                    else
                    {
                        // Even on cancel the shift cache is invalidated and the status refreshed,
                        // so the form reflects whatever state the dialog left behind.
                        InvalidateHybridShiftCache();
                        RefreshHybridShiftStatus(true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the Ui category and otherwise swallowed, which leaves
                // _currentInvoiceProShiftId unchanged.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    DaqiqUiTextService.Invoice("فتح وردية من الفاتورة"),
                    RalveDorErrorHandler.Source(),
                    null,
                    DaqiqUiTextService.Invoice("تعذر فتح الوردية من شاشة الفاتورة."),
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Grants opening a shift in three tiers: view rights on the shift dialog's type name, then
        /// POS rights with view plus add or approve, and finally PermissionUI.EnsureCanView on the
        /// dialog name with the owner window.
        /// </summary>
        static bool CanOpenShift(IWin32Window owner)
        {
            PermissionRecord shiftPermission = PermissionService.For(typeof(FrmPosShiftOpenDialog).Name);
            if (shiftPermission != null && shiftPermission.CanView)
            {
                return true;
            }

            PermissionRecord posPermission = PermissionService.For(global::App.AppSettings2.Default.ViewPOS);
            if (posPermission != null && posPermission.CanView && (posPermission.CanAdd || posPermission.CanApprove))
            {
                return true;
            }

            return PermissionUI.EnsureCanView(typeof(FrmPosShiftOpenDialog).Name, owner);
        }

        /// <summary>يفتح وردية فاتورة إن لم توجد، وإلا يعرض خيارات تسوية الوردية الحالية.</summary>
        public void ExecuteSmartInvoiceProShiftAction()
        {
            try
            {
                int currentUserId = global::App.AppSettings2.Default.CurrentUserID;
                int cashBoxId = _cashBoxId > 0 ? _cashBoxId : GetAccountingCashBoxId() ?? global::App.AppSettings2.Default.AccCashBoxID;
                // Unlike EnsureOpenShift, a non-positive user id also stops here, with the same
                // cash-box warning.
                if (currentUserId <= 0 || cashBoxId <= 0)
                {
                    ShowWarningMessage(DaqiqUiTextService.Postings("خزينة الفاتورة غير محددة"));
                    return;
                }

                // The cache is invalidated before querying so the decision between opening and
                // reconciling uses fresh shift state.
                InvalidateHybridShiftCache();
                PosShiftService.EnsureSchema();
                var currentShift = PosShiftService.GetCurrentOpenShift(currentUserId, cashBoxId, 0)
                    ?? PosShiftService.GetCurrentOpenShift(currentUserId, cashBoxId, 0);

                if (currentShift == null || currentShift.ShiftID <= 0)
                {
                    // No open shift: the id is cleared and the open-shift dialog is offered
                    // directly, ending the method afterwards.
                    _currentInvoiceProShiftId = 0;
                    if (!CanOpenShift(this))
                    {
                        return;
                    }

                    using (var frmShift = new FrmPosShiftOpenDialog())
                    {
                        frmShift.IsDarkMode = IsDarkSkin();
                        frmShift.CurrentUserID = currentUserId;
                        frmShift.MainCashBoxID = cashBoxId;
                        PrefillOpeningCash(frmShift, cashBoxId);

                        if (frmShift.ShowDialog(this) == DialogResult.OK && frmShift.OpenedShiftId > 0)
                        {
                            _currentInvoiceProShiftId = frmShift.OpenedShiftId;
                            InvalidateHybridShiftCache();
                            RefreshHybridShiftStatus(true);
                            ShowPlainMessage($"{DaqiqUiTextService.Invoice("تم فتح وردية الفاتورة بنجاح — رقم الوردية:")}{frmShift.OpenedShiftId}{DaqiqUiTextService.Invoice("، يمكن إدخال الفواتير الآن.")}");
                        }
                        else
                        {
                            // After a cancel or zero id, the shift is re-read from the database so
                            // a shift opened by other means is still picked up, or the id drops to
                            // 0.
                            var refreshed = PosShiftService.GetCurrentOpenShift(currentUserId, cashBoxId, 0)
                                ?? PosShiftService.GetCurrentOpenShift(currentUserId, cashBoxId, 0);
                            _currentInvoiceProShiftId = refreshed != null && refreshed.ShiftID > 0 ? refreshed.ShiftID : 0;
                            InvalidateHybridShiftCache();
                            RefreshHybridShiftStatus(true);
                        }
                    }

                    return;
                }

                // An open shift exists, so the reconciliation options dialog is shown instead of
                // the open dialog.
                _currentInvoiceProShiftId = currentShift.ShiftID;

                if (!PermissionUI.EnsureCanView(typeof(FrmPosShiftReconciliationOptions).Name, this))
                {
                    return;
                }

                PermissionRecord pr = _permissionRecord ?? CurrentPermission;
                PermissionRecord posPermission = PermissionService.For(global::App.AppSettings2.Default.ViewPOS);
                // A user manages shifts with approve, edit, delete, close-period or
                // supervisor-edit rights on this form, or approve or edit rights on POS.
                bool canManageShift =
                    (pr != null && (pr.CanApprove || pr.CanEdit || pr.CanDelete || pr.CanClosePeriod || pr.RequireSupervisorEdit))
                    || (posPermission != null && (posPermission.CanApprove || posPermission.CanEdit));

                // Closing is allowed to the shift's owner or a manager; printing also to anyone
                // with print, reprint or approve. E.g. user 7 on a shift owned by user 9, holding
                // only CanPrint, gets canClose false and canPrint true.
                bool canClose = currentShift.UserID == currentUserId || canManageShift;
                bool canPrint = canClose || (pr != null && (pr.CanPrint || pr.CanReprint || pr.CanApprove));

                using (var frmOptions = new FrmPosShiftReconciliationOptions())
                {
                    frmOptions.IsDarkMode = IsDarkSkin();
                    frmOptions.CurrentUserID = currentUserId;
                    // The shift's own main cash box wins over the one resolved for the invoice
                    // when it is set.
                    frmOptions.MainCashBoxID = currentShift.MainCashBoxID > 0 ? currentShift.MainCashBoxID : cashBoxId;
                    frmOptions.TargetShiftId = currentShift.ShiftID;
                    frmOptions.CanPrintReport = canPrint;
                    frmOptions.CanCloseShift = canClose;
                    // Supervisor confirmation for closing is required only when the form
                    // permission exists, lacks approve and has RequireSupervisorEdit.
                    frmOptions.RequireSupervisorForClose = pr != null && !pr.CanApprove && pr.RequireSupervisorEdit;
                    // The options dialog is told not to open a shift itself; opening is handled
                    // only by the branch above.
                    frmOptions.AutoOpenShiftIfMissing = false;
                    frmOptions.CurrencyCaption = global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
                    frmOptions.ShowDialog(this);
                }

                // The options dialog may have closed the shift, so the id is re-read and set to 0
                // when no open shift remains.
                var finalShift = PosShiftService.GetCurrentOpenShift(currentUserId, cashBoxId, 0)
                    ?? PosShiftService.GetCurrentOpenShift(currentUserId, cashBoxId, 0);
                _currentInvoiceProShiftId = finalShift != null && finalShift.ShiftID > 0 ? finalShift.ShiftID : 0;
                InvalidateHybridShiftCache();
                RefreshHybridShiftStatus(true);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    DaqiqUiTextService.Invoice("التحقق الذكي للوردية اليومية"),
                    RalveDorErrorHandler.Source(),
                    null,
                    DaqiqUiTextService.Invoice("تعذر تنفيذ الإجراء المناسب للوردية اليومية."),
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Event-friendly entry point that simply delegates to ExecuteSmartInvoiceProShiftAction.
        /// </summary>
        void RunShiftAction()
        {
            ExecuteSmartInvoiceProShiftAction();
        }

        bool IsQuickCashChecked()
        {
            // A missing checkbox counts as unchecked, so quick cash is off rather than throwing.
            return chkQuickCash != null && chkQuickCash.Checked;
        }

        void RestoreQuickCashState()
        {
            if (chkQuickCash == null)
            {
                return;
            }

            // The save handler is detached while the stored value is applied, so loading the
            // preference does not immediately write it back.
            chkQuickCash.CheckedChanged -= SaveQuickCashPreference;
            try
            {
                chkQuickCash.Checked = global::App.AppSettings2.Default.InvQuickCashChecked;
            }
            catch (System.Exception) { }
            // Reattached outside the try so the handler is restored even when setting Checked
            // throws.
            chkQuickCash.CheckedChanged += SaveQuickCashPreference;
        }

        void SaveQuickCashPreference(object sender, EventArgs e)
        {
            try
            {
                // Stores only the quick-cash flag through RunWithBaseline, reading the checkbox's
                // current state.
                InvoiceUserPreferenceService.RunWithBaseline(s => s.InvQuickCashChecked = IsQuickCashChecked());
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    DaqiqUiTextService.Postings("حفظ خيار الكاش السريع"),
                    RalveDorErrorHandler.Source(),
                    null,
                    DaqiqUiTextService.Postings("تعذر حفظ خيار الكاش السريع."),
                    null, null, null, DaqiqErrorSeverity.Error);
                // Besides logging, the user is told the preference was not saved, since the
                // checkbox and stored value may now differ.
                ShowInfoMessage(DaqiqUiTextService.Invoice("تعذر حفظ خيار الكاش السريع."));
            }
        }

        /// <summary>
        /// Fills the account field with the type's cash account when quick cash is on, or when
        /// forced and the payment is cash-only. Returns false only when the user lacks cash-sale
        /// rights; every other case returns true, including when no cash account is configured.
        /// </summary>
        bool EnsureQuickCashAccount(bool forceWhenSalesWithoutBilan = false)
        {
            if (!IsQuickCashChecked() && !forceWhenSalesWithoutBilan)
            {
                return true;
            }

            // When forced without quick cash, the cash account is applied only for cash-only
            // payments; when quick cash is checked the payment shape is not checked.
            if (forceWhenSalesWithoutBilan && !IsCashOnlyPayment())
            {
                return true;
            }

            int invoiceType = GetCurrentTypeId();
            if (IsAdjustmentInvoiceType(invoiceType))
            {
                return true;
            }

            if (_permissionRecord != null && !_permissionRecord.CanSellCash)
            {
                ShowWarningMessage(DaqiqUiTextService.Invoice("حسابك لا يملك صلاحية البيع بالكاش."));
                return false;
            }

            int currentAccountId = SafeConvert.ToInt(accountLookup?.EditValue);
            // An account the user already chose is never replaced.
            if (currentAccountId > 0)
            {
                return true;
            }

            int cashAccountId = GetCashAccountForType(invoiceType);
            if (cashAccountId <= 0)
            {
                return true;
            }

            // The lookup data source is loaded first so the new EditValue matches a row and
            // GetAccountName can find it.
            EnsureAccountLookupLoaded();
            accountLookup.EditValue = cashAccountId;

            string cashAccountName = GetAccountName(cashAccountId);
            if (!string.IsNullOrWhiteSpace(cashAccountName) && txtAccName != null)
            {
                txtAccName.Text = cashAccountName;
            }

            return true;
        }

        /// <summary>
        /// Resolves an account id through PostingAccountSettingsService once and caches it in the
        /// caller's nullable field, so later calls return the cached value without another lookup.
        /// A null logicalKey is passed as an empty string.
        /// </summary>
        int ResolveCachedAccount(ref int? cachedId, string logicalKey, int fallback, string conceptName, string fallbackDescription)
        {
            if (cachedId.HasValue)
            {
                return cachedId.Value;
            }

            int resolved = 0;
            try
            {
                var settings = new RalveDor.AppForms.Settings.PostingAccountSettingsService();
                resolved = settings.ResolveAccount(logicalKey ?? string.Empty, fallback, conceptName);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, DaqiqUiTextService.Postings("قراءة حساب القيد بوصفه"), RalveDorErrorHandler.Source(), null, DaqiqUiTextService.Invoice("تعذر قراءة حساب القيد ") + fallbackDescription + DaqiqUiTextService.Invoice(" بوصفه. سيستخدم النظام الحساب الافتراضي."), null, null, null, DaqiqErrorSeverity.Error);
            }

            // The result is cached even when resolution threw and left it at 0, so later calls
            // return that 0 without retrying.
            cachedId = resolved;
            return resolved;
        }

        /// <summary>
        /// إن بقي حقل العميل/المورد فارغاً يُعيَّن تلقائياً حساب الكاش عميل أو الكاش مورد.
        /// </summary>
        bool ApplyCashPartyDefault()
        {
            // The context carries the form and the party label into the confirmation callback run
            // on the UI thread.
            var partyContext = new CashPartyDefaultContext();
            partyContext.owner = this;
            // Reset before any early return so a true left from an earlier save cannot make
            // ApplyCashDrawerPayment treat this save as a defaulted cash party.
            _cashPartyDefaultedForThisSave = false;
            int invoiceType = GetCurrentTypeId();
            if (IsAdjustmentInvoiceType(invoiceType))
            {
                return true;
            }

            if (SafeConvert.ToInt(accountLookup?.EditValue) > 0)
            {
                return true;
            }

            // Quotation-like and purchase-order-like order contexts are left without a default
            // party.
            if (_orderContext != null && (_orderContext.IsQuotationLike || _orderContext.IsPurchaseOrderLike))
            {
                return true;
            }

            // Only sales-like types and the three purchase types get a cash party; other types
            // pass unchanged.
            bool isSalesLike = InvoiceNetCalculator.IsSalesLikeInvoiceType(invoiceType);
            bool isPurchaseLike =
                invoiceType == InvoiceTypePolicy.Purchase ||
                invoiceType == InvoiceTypePolicy.PurchaseReturn ||
                invoiceType == InvoiceTypePolicy.ConsumablePurchase;

            if (!isSalesLike && !isPurchaseLike)
            {
                return true;
            }

            partyContext.partyLabel = isSalesLike ? DaqiqUiTextService.SalesOrders("العميل") : DaqiqUiTextService.PurchasesOrder("المورد");

            int cashAccountId = GetCashAccountForType(invoiceType);
            // Without a configured cash account the user must pick the party, so saving stops and
            // focus moves to the account field.
            if (cashAccountId <= 0)
            {
                ShowWarningMessage(DaqiqUiTextService.Invoice("يرجى اختيار ") + partyContext.partyLabel + DaqiqUiTextService.Invoice(" قبل الحفظ."));
                accountLookup?.Focus();
                return false;
            }

            if (_permissionRecord != null && !_permissionRecord.CanSellCash)
            {
                ShowWarningMessage(DaqiqUiTextService.Invoice("لا يمكنك البيع خارج الوردية اليومية."));
                accountLookup?.Focus();
                return false;
            }

            // Declining the confirmation blocks the save and returns focus to the account field.
            if (!InvokeOnUiWithResult<bool>(partyContext.ConfirmPartyChange))
            {
                accountLookup?.Focus();
                return false;
            }

            EnsureAccountLookupLoaded();
            accountLookup.EditValue = cashAccountId;

            string cashAccountName = GetAccountName(cashAccountId);
            if (!string.IsNullOrWhiteSpace(cashAccountName) && txtAccName != null)
            {
                txtAccName.Text = cashAccountName;
            }

            // The payment type is reset to 0 because IsCashOnlyPayment treats any other pay type
            // as non-cash.
            _payTypeId = 0;
            if (LkpPayType != null)
            {
                LkpPayType.EditValue = 0;
            }

            // Set last, only after the account was actually defaulted; ApplyCashDrawerPayment
            // reads it to apply a cash payment automatically.
            _cashPartyDefaultedForThisSave = true;

            return true;
        }

        /// <summary>
        /// Sales-like types are checked first and get the cash customer account; Purchase,
        /// PurchaseReturn and ConsumablePurchase get the cash supplier account; any other type gets
        /// 0, which callers read as "no cash account".
        /// </summary>
        int GetCashAccountForType(int invoiceType)
        {
            if (InvoiceNetCalculator.IsSalesLikeInvoiceType(invoiceType))
            {
                return CashCustomerAccountId;
            }

            if (invoiceType == InvoiceTypePolicy.Purchase ||
                invoiceType == InvoiceTypePolicy.PurchaseReturn ||
                invoiceType == InvoiceTypePolicy.ConsumablePurchase)
            {
                return CashSupplierAccountId;
            }

            return 0;
        }

        void EnsureAccountLookupLoaded()
        {
            // Loads the account lookup table only when it is null or empty, so an already filled
            // table is reused.
            if (xAccount.Dt_Get_LkpAcc == null || xAccount.Dt_Get_LkpAcc.Rows.Count == 0)
            {
                xAccount.Dt_Get_LkpAcc = DaqiqLookupCacheService.GetInvoiceAccounts(false);
            }
        }

        /// <summary>
        /// Linear search of the cached lookup table; returns an empty string when the table, either
        /// column or the id is missing.
        /// </summary>
        string GetAccountName(int accountId)
        {
            var dt = xAccount?.Dt_Get_LkpAcc;
            if (dt == null || !dt.Columns.Contains(DaqiqInvoiceSchema.ColIdAccount) || !dt.Columns.Contains(DaqiqInvoiceSchema.ColAccountName))
            {
                return string.Empty;
            }

            foreach (System.Data.DataRow dr in dt.Rows)
            {
                // Deleted rows are skipped because reading their current values throws.
                if (dr.RowState == System.Data.DataRowState.Deleted)
                {
                    continue;
                }

                int id = SafeConvert.ToInt(dr[DaqiqInvoiceSchema.ColIdAccount]);
                if (id == accountId)
                {
                    return System.Convert.ToString(dr[DaqiqInvoiceSchema.ColAccountName]) ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Applies a full cash-drawer payment without a dialog when quick cash is on, the caller
        /// forces it, or the party was defaulted to cash for this save; otherwise, for adjustment
        /// types or non-cash-only payments, it falls back to ShowPaymentDialog, which is the only
        /// path that passes paymentHandled on. Returns false to stop the save.
        /// </summary>
        bool ApplyCashDrawerPayment(ref bool paymentHandled, bool forceCashDrawer = false)
        {
            if (!IsQuickCashChecked() && !forceCashDrawer && !_cashPartyDefaultedForThisSave)
            {
                return ShowPaymentDialog(ref paymentHandled);
            }

            if (IsAdjustmentInvoiceType(GetCurrentTypeId()))
            {
                return ShowPaymentDialog(ref paymentHandled);
            }

            if (!IsCashOnlyPayment())
            {
                return ShowPaymentDialog(ref paymentHandled);
            }

            if (_permissionRecord != null && !_permissionRecord.CanSellCash)
            {
                ShowWarningMessage(DaqiqUiTextService.Invoice("حسابك لا يملك صلاحية البيع بالكاش."));
                return false;
            }

            // The cash box comes from the accounting setting first and then from the terminal
            // default; a failed terminal lookup counts as no cash box.
            int cashBoxIdThis = GetAccountingCashBoxId().GetValueOrDefault();
            if (cashBoxIdThis <= 0)
            {
                try
                {
                    cashBoxIdThis = PosTerminalService.ResolveCurrentDefaultCashBoxId();
                }
                catch
                {
                    cashBoxIdThis = 0;
                }
            }

            if (cashBoxIdThis <= 0)
            {
                // A forced call without quick cash can still fall back to the payment dialog;
                // otherwise a missing cash box stops the save.
                if (forceCashDrawer && !IsQuickCashChecked())
                {
                    return ShowPaymentDialog(ref paymentHandled);
                }

                ShowWarningMessage(DaqiqUiTextService.Invoice("خزينة الفاتورة غير محددة"));
                return false;
            }

            // VAT is recalculated first so the header tax used in the net amount is current; a
            // failed recalculation stops the save.
            RecalculateHeaderVat(out bool vatFailed);
            if (vatFailed)
            {
                return false;
            }

            decimal total = SafeConvert.ToDecimal(spTotalInvoice.EditValue);
            int invType = GetCurrentTypeId();
            // Net combines total, discount, additions, expenses and tax, with expenses counted in
            // the party amount according to the type and expense bearer.
            var net = InvoiceNetCalculator.Net(total, _hdrDiscount, _hdrAdditions, _hdrExpenses, _hdrTaxAmount, InvoiceNetCalculator.IncludeExpensesInCustomerAmount(invType, _hdrExpensesBearerId, false));
            if (total < 0)
            {
                ShowWarningMessage(DaqiqUiTextService.Invoice("قيمة الفاتورة غير صالحة."));
                return false;
            }

            // The payment is recorded as fully settled: paid equals net and remaining is 0, e.g. a
            // net of 115 gives paid 115 and remaining 0, and any pending print template is
            // cleared.
            _pendingPrintTemplateCode = string.Empty;
            _payTypeId = 0;
            _cashBoxId = cashBoxIdThis;
            _hdrPaid = net;
            _hdrNet = net;
            _hdrRemaining = 0;
            if (LkpPayType != null)
            {
                LkpPayType.EditValue = 0;
            }

            var paymentCurrencyContext = BuildPaymentCurrencyContext(BuildCurrencyInfo());
            // Replaces any earlier splits with one cash-drawer split for the whole net amount,
            // settled against the cash box itself, in the currency context built from the current
            // currency info.
            _currentPaymentSplits = CopyPaymentSplits(new[]
            {
                new InvoicePaymentSplit
                {
                    CashBoxID = cashBoxIdThis,
                    SettlementAccountID = cashBoxIdThis,
                    Amount = net,
                    PayMethod = DaqiqInvoicePaymentStatusDictionary.Cash,
                    MethodKind = PosInvoiceSalePageContract.MethodKindCash,
                    IsCashDrawer = true,
                    SettlementStatus = DaqiqInvoicePaymentSettlementStatus.Paid
                }
            }, paymentCurrencyContext);
            return true;
        }

        /// <summary>
        /// Reports whether the payment can be settled fully in cash without a dialog.
        /// </summary>
        bool IsCashOnlyPayment()
        {
            // Editing an already saved invoice never counts as cash-only.
            if (_isEditMode && _currentInvoiceId > 0)
            {
                return false;
            }

            if (_payTypeId != 0)
            {
                return false;
            }

            // Any withholding, by amount or a positive percent, needs the full payment dialog.
            if (_hdrWithholdingAmount > 0m || (_hdrWithholdingPercent.HasValue && _hdrWithholdingPercent.Value > 0m))
            {
                return false;
            }

            // A split blocks cash-only only when it is non-drawer with a positive amount; null
            // splits, zero amounts and drawer splits are allowed, e.g. a 0 card split plus a 50
            // drawer split still counts as cash-only.
            if (_currentPaymentSplits != null)
            {
                foreach (var split in _currentPaymentSplits)
                {
                    if (split != null && !split.IsCashDrawer && split.Amount > 0m)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        #endregion

        #region Original invoice (sales return / exchange)

        /// <summary>
        /// Detaching before attaching each handler keeps one subscription even when this method
        /// runs several times.
        /// </summary>
        void WireReturnControls()
        {
            if (btnReturnFromInvoice == null || txtOriginInvoice == null)
            {
                return;
            }

            btnReturnFromInvoice.Click -= OnReturnFromInvoiceClick;
            btnReturnFromInvoice.Click += OnReturnFromInvoiceClick;

            txtOriginInvoice.Properties.ButtonClick -= ClearOriginInvoice;
            txtOriginInvoice.Properties.ButtonClick += ClearOriginInvoice;

            if (LkpType != null)
            {
                LkpType.EditValueChanged -= RefreshReturnControls;
                LkpType.EditValueChanged += RefreshReturnControls;
            }

            if (gridView != null)
            {
                gridView.ShowingEditor -= BlockLinkedOriginEdit;
                gridView.ShowingEditor += BlockLinkedOriginEdit;
            }

            UpdateReturnControlVisibility();
        }

        /// <summary>
        /// Cancels editing product, quantity, price or average price on grid rows whose line id
        /// column is positive; other columns and rows without that column stay editable.
        /// </summary>
        void BlockLinkedOriginEdit(object sender, CancelEventArgs e)
        {
            GridColumn gc = gridView?.FocusedColumn;
            if (gc == null)
            {
                return;
            }

            string fn = gc.FieldName;
            if (fn != DaqiqInvoiceSchema.ColProduct
                && fn != DaqiqInvoiceSchema.ColProductQty
                && fn != DaqiqInvoiceSchema.ColPric
                && fn != DaqiqInvoiceSchema.ColAvgPrice)
            {
                return;
            }

            System.Data.DataRow row = gridView.GetDataRow(gridView.FocusedRowHandle);
            if (row == null || !row.Table.Columns.Contains(DaqiqInvoiceSchema.ColLineId))
            {
                return;
            }

            if (SafeConvert.ToInt(row[DaqiqInvoiceSchema.ColLineId]) > 0)
            {
                e.Cancel = true;
                xClsMain.ShowAlert(DaqiqUiTextService.Invoice("للفاتورة المعكوسة لا يمكن تعديل الكمية أو السعر مباشرة."));
            }
        }

        void RefreshReturnControls(object sender, EventArgs e)
        {
            UpdateReturnControlVisibility();
        }

        /// <summary>
        /// The pick button shows only for purchase and sale returns; the origin text also needs a
        /// positive OriginInvoiceID.
        /// </summary>
        void UpdateReturnControlVisibility()
        {
            if (btnReturnFromInvoice == null || txtOriginInvoice == null)
            {
                return;
            }

            int t = GetCurrentTypeId();
            bool shouldShow = t == InvoiceTypePolicy.PurchaseReturn || t == InvoiceTypePolicy.SaleReturn;
            btnReturnFromInvoice.Visible = shouldShow;
            txtOriginInvoice.Visible = shouldShow && xInvoice != null && xInvoice.OriginInvoiceID.GetValueOrDefault() > 0;
        }

        /// <summary>
        /// Removes the origin link together with the unlinked-return override, then refreshes the
        /// text and visibility.
        /// </summary>
        void ClearOriginInvoice()
        {
            if (xInvoice != null)
            {
                xInvoice.OriginInvoiceID = null;
                xInvoice.AllowUnlinkedReturnOverride = false;
            }

            _originInvoiceCodeDisplay = string.Empty;
            RefreshOriginInvoiceText();
        }

        void SetOriginInvoiceFromRow(System.Data.DataRow pickRow)
        {
            if (xInvoice == null || pickRow == null)
            {
                return;
            }

            // The link is cleared first so a picked row without a valid bill id leaves the invoice
            // unlinked.
            xInvoice.OriginInvoiceID = null;
            _originInvoiceCodeDisplay = string.Empty;

            if (pickRow.Table.Columns.Contains(DaqiqInvoiceSchema.ColBillId) &&
                pickRow[DaqiqInvoiceSchema.ColBillId] != DBNull.Value)
            {
                int bid = SafeConvert.ToInt(pickRow[DaqiqInvoiceSchema.ColBillId]);
                if (bid > 0)
                {
                    xInvoice.OriginInvoiceID = bid;
                    try
                    {
                        // Looks up the origin's display code through Inv5.S06; a null result or a
                        // failure falls back to the numeric id, e.g. bill 42 shows as "#42".
                        object resolved = new DatabaseAccess().ExecuteScalar(Inv5.S06, new MySqlParameter(VamkoSalesPageContract.ParamInvoiceId, bid));
                        _originInvoiceCodeDisplay = resolved == null || resolved == DBNull.Value
                            ? bid.ToString()
                            : Convert.ToString(resolved);
                    }
                    catch (Exception ex)
                    {
                        DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, DaqiqUiTextService.Invoice("قراءة رقم الفاتورة الأصلية"), RalveDorErrorHandler.Source(), null, DaqiqUiTextService.Invoice("تعذر قراءة رقم الفاتورة الأصلية."), null, null, null, DaqiqErrorSeverity.Error);
                        _originInvoiceCodeDisplay = bid.ToString();
                    }
                }
            }

            RefreshOriginInvoiceText();
        }

        /// <summary>
        /// Reads the origin invoice through Inv5.S08 and applies only the currency from the first
        /// row; no row or a logged failure leaves the currency unchanged.
        /// </summary>
        void LoadInvoiceById(int originInvoiceId)
        {
            if (originInvoiceId <= 0)
            {
                return;
            }

            try
            {
                var dt = new DataTable();
                new DatabaseAccess().GetData(Inv5.S08,
                    new[] { new MySqlParameter(VamkoSalesPageContract.ParamInvoiceId, originInvoiceId) }, dt);
                if (dt.Rows.Count > 0)
                {
                    ApplyCurrencyFromRow(dt.Rows[0]);
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, DaqiqUiTextService.Invoice("تحميل الفاتورة الأصلية المرتبطة"), RalveDorErrorHandler.Source(), null, DaqiqUiTextService.Invoice("تعذر تحميل بيانات الفاتورة الأصلية."), null, null, null, DaqiqErrorSeverity.Error);
            }
        }

        void RefreshOriginInvoiceText()
        {
            if (txtOriginInvoice == null)
            {
                return;
            }

            bool hasLink = xInvoice != null && xInvoice.OriginInvoiceID.GetValueOrDefault() > 0;
            // The "#" prefix is added only while a link exists; the visibility update that follows
            // hides the box when it does not.
            txtOriginInvoice.Text = hasLink ? "#" + _originInvoiceCodeDisplay : string.Empty;
            UpdateReturnControlVisibility();
        }

        void OnReturnFromInvoiceClick(object sender, EventArgs e)
        {
            int t = GetCurrentTypeId();
            if (t != InvoiceTypePolicy.PurchaseReturn && t != InvoiceTypePolicy.SaleReturn)
            {
                return;
            }

            // Only non-deleted lines count, so a grid holding just deleted rows reloads without
            // asking.
            if (Lines != null && Lines.Rows.Cast<System.Data.DataRow>().Any(r => r.RowState != System.Data.DataRowState.Deleted))
            {
                if (!DaqiqDialogs.Confirm(this, DaqiqUiTextService.Postings("تأكيد إعادة التحميل"), DaqiqUiTextService.Invoice("الفاتورة الحالية تحتوي على أصناف. إعادة التحميل ستحل محل أصناف التعديل الحالية."), DaqiqUiTextService.Invoice("إعادة تحميل الأصناف من الفاتورة الأصلية"), DaqiqUiTextService.Invoice("متابعة"), false, true))
                {
                    return;
                }
            }

            int accId = SafeConvert.ToInt(accountLookup?.EditValue);
            // The picker gets the invoice type and the current account id, which is 0 when no
            // account is chosen.
            using (var dlg = new ReturnOriginPickerDialog(t, accId))
            {
                // A cancelled dialog or a null result changes nothing; only an OK with a result is
                // applied.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null)
                {
                    return;
                }

                ApplyOriginPick(dlg.Result);
            }
        }

        #endregion
    }
}
