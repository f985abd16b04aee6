/*
 * Saves the manual journal entry shown on this WPF surface. The method runs a chain of guards in
 * order: re-entry and read-only mode, pending grid edits, permissions, entry type, posting locks,
 * fiscal year, currency and rate, and line balance. It then builds a detail DataTable from the
 * filled tree nodes and copies header values onto _xRegs. SaveManual runs on a worker thread,
 * after which attachments are linked, the action is logged, JournalSaved is raised, and the form
 * is reset or reloaded. The fields _isSaving, _regHeadId, _isEditMode and _reservedRegHeadRef
 * carry state across attempts. A finally block restores the header status and id whenever the save
 * did not commit.
 */
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using System;
using App;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
#nullable disable
namespace RalveDor.AppForms.RegsSurface;

public sealed partial class TreeSheetJournalWpfSurface : UserControl
{
    /// <summary>
    /// Severity passed to ShowNotice together with its message. This method passes only Warning and
    /// Success.
    /// </summary>
    private enum MessageKind
    {
        Success = 0,
        Warning = 1,
        Error = 2,
    }

    /// <summary>
    /// Any failed check shows its message and returns before anything is written. The flags are
    /// passed unchanged into the voucher split and into the supervisor-approved retry.
    /// </summary>
    private async Task SaveRegAsync(bool printAfterSave, bool saveAsDraft)
    {
        // Stops a second click from starting a parallel save while an earlier await is still
        // pending. The flag is cleared in the finally block, and also just before the recursive
        // retry so that the retry gets past this check.
        if (_isSaving)
        {
            ShowNotice(Localization2.UiStrings.lub(), MessageKind.Warning);
            return;
        }

        if (_isReadOnlyMode)
        {
            ShowLockNotice();
            return;
        }

        _isSaving = true;
        // These values are taken before any change so the finally block can put the status and id
        // back when nothing was committed.
        string originalStatus = _xRegs?.RegHeadStatus;
        int reservedRegHeadId = _regHeadId;
        bool journalCommitted = false;
        try
        {
            // Permissions are fetched again on every attempt, so each save is checked against the
            // current record.
            _permissionRecord = PermissionService.For(Localization2.UiStrings.RI());
            HideNotice();
            // Pushes the cell being edited, and then its row, into the bound nodes so the totals
            // below include the last typed value. The row commit is tried only if the cell commit
            // succeeds.
            if (!_grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true)
                || !_grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
            {
                ShowError(Localization2.UiStrings.luU());
                return;
            }

            // The print right is checked before saving, so a user without it saves nothing at all.
            if (printAfterSave)
            {
                if (_permissionRecord == null || !_permissionRecord.CanPrint)
                {
                    ShowError(Localization2.UiStrings.luu());
                    return;
                }
            }

            if (saveAsDraft)
            {
                // A non-null result is the reason the draft is blocked, and that text is shown as
                // it is.
                string draftBlock = ManualJournalDraftPolicy.GetDraftSaveBlockReason(_permissionRecord, _isEditMode, _xRegs?.RegHeadStatus);
                if (draftBlock != null)
                {
                    ShowError(draftBlock);
                    return;
                }
            }

            if (_isEditMode)
            {
                // Editing needs CanEdit, or RequireSupervisorEdit, which lets the save go ahead
                // after a supervisor PIN.
                if (_permissionRecord == null || (!_permissionRecord.CanEdit && !_permissionRecord.RequireSupervisorEdit))
                {
                    ShowError(Localization2.UiStrings.luV());
                    return;
                }

                string modifyBlock = ManualJournalDraftPolicy.GetModifyExistingBlockReason(
                    _permissionRecord,
                    _xRegs?.RegHeadStatus,
                    _loadedRegUserId,
                    AppSettings2.Default.CurrentUserID);
                if (modifyBlock != null)
                {
                    ShowError(modifyBlock);
                    return;
                }

                // Users who have only supervisor-edit rights must pass the PIN prompt, or the save
                // stops with a warning.
                if (!_permissionRecord.CanEdit && _permissionRecord.RequireSupervisorEdit
                    && !FrmSupervisorPin.Require(Localization2.UiStrings.luv(), _owner))
                {
                    ShowNotice(Localization2.UiStrings.luW(), MessageKind.Warning);
                    return;
                }
            }
            else if (_permissionRecord == null || !_permissionRecord.CanAdd)
            {
                ShowError(Localization2.UiStrings.luw());
                return;
            }

            // A missing or non-positive entry type is rejected before the type is parsed again for
            // the allowed-list check.
            if (_cboRegType.SelectedValue == null || Convert.ToInt32(_cboRegType.SelectedValue) <= 0)
            {
                ShowError(Localization2.UiStrings.luX());
                return;
            }

            int selectedRegType = Convert.ToInt32(_cboRegType.SelectedValue);
            // Only types 1, 2, 3 and 6 can be saved from this surface.
            if (selectedRegType != 1 && selectedRegType != 2 && selectedRegType != 3 && selectedRegType != 6)
            {
                ShowError(Localization2.UiStrings.lux());
                return;
            }

            // When no date is picked, the current local time is used for every date check that
            // follows.
            DateTime selectedDate = _dtDate.SelectedDate ?? DateTime.Now;
            string error = GetLockDateMessage(selectedDate, true);
            if (!string.IsNullOrEmpty(error))
            {
                ShowError(error);
                return;
            }

            // The lock service reports by throwing, and the catch blocks at the end turn that into
            // a message. In edit mode the original date is checked as well, so both the old and
            // the new dates must be open.
            MelroliaPostingLockService.EnsureDateNotLocked(selectedDate, null);
            if (_isEditMode && _originalCreatedDate.HasValue)
            {
                MelroliaPostingLockService.EnsureExistingEntryNotLocked(_originalCreatedDate.Value, null);
            }

            int fiscalYearId = new FiscalYear().GetFiscalYearIdByDate(selectedDate);
            // Applies only to new entries. If the fiscal year is a pre-system comparative year,
            // the user must confirm, and declining shows a warning naming that year.
            if (!_isEditMode
                && MelroliaFiscalYearPolicyService.IsPreSystemManualComparativeYear(
                    new DatabaseAccess(),
                    fiscalYearId,
                    out string priorJournalYearName)
                && !MelroliaDialogs.Confirm(this,
                    Localization2.UiStrings.luY(),
                    Localization2.UiStrings.bbc() + priorJournalYearName + Localization2.UiStrings.luy() + Environment.NewLine + Environment.NewLine
                    + Localization2.UiStrings.luZ() + Environment.NewLine + Localization2.UiStrings.luz(),
                    Localization2.UiStrings.lVA(),
                    Localization2.UiStrings.aI(),
                    false,
                    true))
            {
                ShowNotice(Localization2.UiStrings.lVa() + priorJournalYearName + Localization2.UiStrings.eP(), MessageKind.Warning);
                return;
            }

            // With no currency selected, the base currency is used. The entry counts as foreign
            // only when both ids are positive and differ, so a base id of 0 makes it local with a
            // rate of 1.
            int currencyId = _cboCurrency.SelectedValue != null
                ? Convert.ToInt32(_cboCurrency.SelectedValue)
                : _baseCurrencyId;
            int targetCurrencyId = currencyId;
            decimal exchangeRate = FormKit.ParseUserDecimal(_txtRate.Text, 0m);
            bool isForeign = targetCurrencyId > 0 && _baseCurrencyId > 0 && targetCurrencyId != _baseCurrencyId;
            bool useTransactionCurrency = isForeign;
            if (!useTransactionCurrency)
                exchangeRate = 1.0m;
            else
            {
                if (!_currencyPerms.CanUseForeignCurrency(Localization2.UiStrings.RI()))
                {
                    ShowError(Localization2.UiStrings.lVB());
                    return;
                }

                // Rate text that cannot be parsed becomes 0 and is rejected here. A foreign entry
                // may not use a rate of exactly 1.
                if (exchangeRate <= 0 || exchangeRate == 1.0m)
                {
                    ShowError(Localization2.UiStrings.lVb());
                    _txtRate.Focus();
                    return;
                }

                // Changing a rate that was resolved automatically needs the override permission.
                // Keeping that rate, or having none resolved, skips this check.
                if (_autoResolvedRate > 0 && exchangeRate != _autoResolvedRate
                    && !_currencyPerms.CanOverrideExchangeRate(Localization2.UiStrings.RI()))
                {
                    ShowError(Localization2.UiStrings.lVC());
                    return;
                }
            }

            List<TreeJournalNode> filled = _allNodes.Where(n => !n.IsEmpty).ToList();
            // A journal needs at least two non-empty lines.
            if (filled.Count < 2)
            {
                ShowError(Localization2.UiStrings.lVc());
                return;
            }

            decimal totalDebit = 0m, totalCredit = 0m;
            foreach (TreeJournalNode node in filled) { totalDebit += node.Debit; totalCredit += node.Credit; }
            // Totals must match within 0.0005. For example, 100.0004 against 100 passes, but
            // 100.001 against 100 fails, and the error names the larger side and the gap.
            decimal diff = Math.Abs(totalDebit - totalCredit);
            if (diff > 0.0005m)
            {
                string whichSide = totalDebit > totalCredit ? Localization2.UiStrings.wb() : Localization2.UiStrings.wc();
                ShowError(Localization2.UiStrings.lVD() + TreeSheetJournalWpfSurface.FormatAmount(totalDebit) + Localization2.UiStrings.cEh() + TreeSheetJournalWpfSurface.FormatAmount(totalCredit)
                    + Localization2.UiStrings.lVd() + whichSide + Localization2.UiStrings.doL() + TreeSheetJournalWpfSurface.FormatAmount(diff) + Localization2.UiStrings.lVE());
                return;
            }

            // A type 1 entry that has auto-balance lines goes to SaveVoucherAsync first. If that
            // call handles or cancels the save, this method returns. CommittedSplit is recorded so
            // the finally block does not roll back a split that was already written.
            if (selectedRegType == 1)
            {
                List<TreeJournalNode> balanceRows = filled.Where(n => n.IsAutoBalance).ToList();
                if (balanceRows.Count > 0)
                {
                    VoucherSaveResult saveResult = await SaveVoucherAsync(filled, balanceRows, fiscalYearId, selectedDate,
                                          targetCurrencyId, exchangeRate, useTransactionCurrency, saveAsDraft,
                                          printAfterSave);
                    if (saveResult.HandledCompletely || saveResult.Cancelled)
                    {
                        if (saveResult.CommittedSplit)
                            journalCommitted = true;
                        return;
                    }
                    // Otherwise the save continues as type 6 on the returned summary date. The
                    // auto-balance lines are dropped, so the remaining lines must still number at
                    // least two.
                    selectedRegType = 6;
                    _cboRegType.SelectedValue = selectedRegType;
                    selectedDate = saveResult.SummaryDate;
                    _dtDate.SelectedDate = selectedDate;
                    _overrideSourceDocType = Localization2.UiStrings.dLX();
                    if (string.IsNullOrWhiteSpace(_txtNotes.Text)) _txtNotes.Text = Localization2.UiStrings.FhI();
                    filled = _allNodes.Where(n => !n.IsEmpty && !n.IsAutoBalance).ToList();
                    if (filled.Count < 2)
                    {
                        ShowError(Localization2.UiStrings.lVe());
                        return;
                    }
                }
            }

            int? costCenterId = MelroliaCostCenterScope.EnforceNullable(GetHeaderCostCenterId(), Localization2.UiStrings.RI());

            // Clone copies only the column schema, so dt starts empty with the same columns as the
            // details table.
            _xRegs.InitializeDetailsTable();
            var dt = _xRegs.Dt_Details.Clone();
            string notes = (_txtNotes.Text ?? string.Empty).Trim();
            int lineNo = 1;
            foreach (TreeJournalNode node in filled)
            {
                // A line whose account does not accept this currency stops the whole save before
                // any header field is changed.
                if (!_accountCurrencyPolicy.CheckCurrency(node.AccountId, targetCurrencyId, _baseCurrencyId, out string currencyError))
                {
                    ShowError(currencyError);
                    return;
                }

                DataRow row = dt.NewRow();
                // Optional columns are filled only when present. The header id is 0 for a new
                // entry, and line numbers start at 1.
                if (dt.Columns.Contains(Localization2.UiStrings.aEb())) row[Localization2.UiStrings.aEb()] = _isEditMode ? _regHeadId : 0;
                if (dt.Columns.Contains(Localization2.UiStrings.bFU())) row[Localization2.UiStrings.bFU()] = lineNo++;
                row[Localization2.UiStrings.BFe()] = node.AccountId;
                decimal debit = node.Debit, credit = node.Credit;
                // Transaction amounts are stored as typed. Base amounts are amount times rate,
                // rounded to 6 places away from zero. For example, 10.123457 × 3.75 = 37.96296375,
                // which is stored as 37.962964.
                if (useTransactionCurrency)
                {
                    if (dt.Columns.Contains(Localization2.UiStrings.bIE())) row[Localization2.UiStrings.bIE()] = debit;
                    if (dt.Columns.Contains(Localization2.UiStrings.bIe())) row[Localization2.UiStrings.bIe()] = credit;
                    row[Localization2.UiStrings.WX()] = Math.Round(debit * exchangeRate, 6, MidpointRounding.AwayFromZero);
                    row[Localization2.UiStrings.Ww()] = Math.Round(credit * exchangeRate, 6, MidpointRounding.AwayFromZero);
                    if (dt.Columns.Contains(Localization2.UiStrings.iO())) row[Localization2.UiStrings.iO()] = targetCurrencyId;
                    if (dt.Columns.Contains(Localization2.UiStrings.io())) row[Localization2.UiStrings.io()] = _baseCurrencyId;
                    if (dt.Columns.Contains(Localization2.UiStrings.nD())) row[Localization2.UiStrings.nD()] = exchangeRate;
                }
                else
                {
                    row[Localization2.UiStrings.WX()] = debit;
                    row[Localization2.UiStrings.Ww()] = credit;
                }
                // A line with its own note keeps it, and the other lines take the header notes.
                if (dt.Columns.Contains(Localization2.UiStrings.Wx()))
                    row[Localization2.UiStrings.Wx()] = !string.IsNullOrWhiteSpace(node.Notes) ? node.Notes.Trim() : notes;
                if (dt.Columns.Contains(Localization2.UiStrings.bFt()) && string.Equals(_overrideSourceDocType, Localization2.UiStrings.dLX(), StringComparison.OrdinalIgnoreCase))
                    row[Localization2.UiStrings.bFt()] = Localization2.UiStrings.bDq();
                if (dt.Columns.Contains(Localization2.UiStrings.bFu()))
                    row[Localization2.UiStrings.bFu()] = (_txtNoPaper.Text ?? string.Empty).Trim();
                // A line's cost centre takes priority over the header's. A missing or non-positive
                // value is written as DBNull.
                int? effectiveCostCenter = MelroliaCostCenterScope.EnforceNullable(node.CostCenterId ?? costCenterId, Localization2.UiStrings.RI());
                if (dt.Columns.Contains(Localization2.UiStrings.adK()))
                    row[Localization2.UiStrings.adK()] = effectiveCostCenter.HasValue && effectiveCostCenter.Value > 0 ? (object)effectiveCostCenter.Value : DBNull.Value;
                dt.Rows.Add(row);
            }

            // Rounding each line can leave the base totals slightly apart. The loop sums both
            // sides and remembers the row with the largest debit (held in lastCreditCandidateRow)
            // and the row with the largest credit (held in lastDebitCandidateRow).
            if (useTransactionCurrency && dt.Rows.Count >= 2)
            {
                decimal totalBaseDr = 0m, totalBaseCr = 0m;
                DataRow lastDebitCandidateRow = null;
                DataRow lastCreditCandidateRow = null;
                // Starting at -1 means some row is always picked. If every credit is 0, the first
                // row becomes the credit candidate.
                decimal maxBaseDr = -1m, maxBaseCr = -1m;
                foreach (DataRow candidateRow in dt.Rows)
                {
                    decimal dr = Convert.ToDecimal(candidateRow[Localization2.UiStrings.WX()]);
                    decimal cr = Convert.ToDecimal(candidateRow[Localization2.UiStrings.Ww()]);
                    totalBaseDr += dr;
                    totalBaseCr += cr;
                    if (dr > maxBaseCr) { maxBaseCr = dr; lastCreditCandidateRow = candidateRow; }
                    if (cr > maxBaseDr) { maxBaseDr = cr; lastDebitCandidateRow = candidateRow; }
                }
                decimal residual = Math.Round(totalBaseDr - totalBaseCr, 6, MidpointRounding.AwayFromZero);
                // A gap of at most 0.005 goes onto one line. Excess debit is added to the credit
                // of the row with the largest credit, and excess credit to the debit of the row
                // with the largest debit. For example, a residual of +0.000001 raises that credit
                // by 0.000001. Larger gaps are left unchanged.
                if (residual != 0m && Math.Abs(residual) <= 0.005m)
                {
                    if (residual > 0m && lastDebitCandidateRow != null)
                        lastDebitCandidateRow[Localization2.UiStrings.Ww()] = Math.Round(Convert.ToDecimal(lastDebitCandidateRow[Localization2.UiStrings.Ww()]) + residual, 6, MidpointRounding.AwayFromZero);
                    else if (residual < 0m && lastCreditCandidateRow != null)
                        lastCreditCandidateRow[Localization2.UiStrings.WX()] = Math.Round(Convert.ToDecimal(lastCreditCandidateRow[Localization2.UiStrings.WX()]) + Math.Abs(residual), 6, MidpointRounding.AwayFromZero);
                }
            }

            // Marks every added row as Unchanged before the table reaches the validator and the
            // save.
            dt.AcceptChanges();

            try
            {
                // Only user-facing validation errors are shown here. Any other exception falls
                // through to the outer catch blocks.
                _projectValidator.EnsureCanPostRegsDetails(costCenterId, dt);
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                ShowError(ex.Message);
                return;
            }
            // If the user declines the inventory prompt, the save stops with nothing written.
            if (!ConfirmInventoryLines(dt))
                return;

            DateTime serverNow = TreeSheetJournalWpfSurface.GetServerDate();
            DateTime journalWallClock;
            // New entries combine the chosen day with the server's time of day. An edit that moves
            // the day keeps the original time, so day 2 at 09:15 moved to day 5 becomes day 5 at
            // 09:15. An edit on the same day keeps the original timestamp unchanged.
            if (!_isEditMode || !_originalCreatedDate.HasValue)
                journalWallClock = selectedDate.Date.Add(serverNow.TimeOfDay);
            else if (selectedDate.Date != _originalCreatedDate.Value.Date)
                journalWallClock = selectedDate.Date.Add(_originalCreatedDate.Value.TimeOfDay);
            else
                journalWallClock = _originalCreatedDate.Value;

            _xRegs.RegHeadNotes = notes;
            _xRegs.RegNoPaper = (_txtNoPaper.Text ?? string.Empty).Trim();
            // The type is read from the combo again, which gives 6 when the voucher path switched
            // it.
            _xRegs.RegHeadType = Convert.ToInt32(_cboRegType.SelectedValue);
            _xRegs.CreatedDate = journalWallClock;
            _xRegs.UserID = AppSettings2.Default.CurrentUserID;
            _xRegs.BaseCurrencyID = _baseCurrencyId;
            _xRegs.CurrencyID = targetCurrencyId;
            _xRegs.ExchangeRate = exchangeRate;
            // The resolved rate id and source are kept only when the saved rate equals the
            // resolved rate exactly. Otherwise the id is null and the source falls back to a fixed
            // value.
            bool usedResolution = useTransactionCurrency && _autoResolvedRate > 0 && exchangeRate == _autoResolvedRate;
            _xRegs.ExchangeRateID = usedResolution ? _autoResolvedRateId : (long?)null;
            _xRegs.RateSource = useTransactionCurrency
                ? (usedResolution && !string.IsNullOrWhiteSpace(_autoResolvedRateSource)
                    ? _autoResolvedRateSource
                    : Localization2.UiStrings.CZH())
                : Localization2.UiStrings.bPy();
            _xRegs.RateDate = journalWallClock;
            _xRegs.RateType = Localization2.UiStrings.bPY();
            _xRegs.CostCenterID = costCenterId;
            _xRegs.FiscalYearID = fiscalYearId;
            _xRegs.IsClosed = false;
            _xRegs.SourceDocType = !string.IsNullOrWhiteSpace(_overrideSourceDocType)
                ? _overrideSourceDocType
                : Localization2.UiStrings.nV();
            // New entries get a code generated from the timestamp, and it is shown in the form.
            // Edits keep the code the user typed.
            if (!_isEditMode)
            {
                _xRegs.GenerateNewRegCode(journalWallClock);
                _txtRegCode.Text = _xRegs.RegHeadCode;
            }
            else _xRegs.RegHeadCode = _txtRegCode.Text.Trim();
            _xRegs.Dt_Details = dt;
            _xRegs.RegHeadID = _isEditMode ? _regHeadId : 0;
            // The status comes from the policy, based on the current status, mode, post right and
            // draft flag. If the save fails, the finally block puts originalStatus back.
            _xRegs.RegHeadStatus = ManualJournalDraftPolicy.ResolveStatusForSave(
                _xRegs.RegHeadStatus,
                _isEditMode,
                _permissionRecord != null && _permissionRecord.CanPost,
                saveAsDraft);
            // The reference is reserved once and reused by later attempts. It is cleared only
            // after a successful save, so a failed or retried save keeps the same number.
            if (!_isEditMode || _xRegs.RegHeadID <= 0)
            {
                if (_reservedRegHeadRef <= 0)
                    _reservedRegHeadRef = ClsMain.Instance.GetRefCode();
                _xRegs.ReservedRegHeadRef = _reservedRegHeadRef;
                _xRegs.RegHeadRef = _reservedRegHeadRef;
            }

            // A pending attachment token is reused so files added earlier can be linked to this
            // entry. Otherwise a new token is made.
            string attachToken = !string.IsNullOrWhiteSpace(_pendingAttachToken)
                ? _pendingAttachToken
                : Guid.NewGuid().ToString();
            string committedAttachToken = attachToken;

            _btnSave.IsEnabled = false;
            _btnSavePrint.IsEnabled = false;
            _btnSaveDraft.IsEnabled = false;
            // Captured before _isEditMode is set to true just below, so the log and the follow-up
            // step still know this was a new entry.
            bool isNewVoucher = !_isEditMode;
            // SaveManual runs on the thread pool. Its exceptions come back through the await into
            // the catch blocks below.
            await Task.Run(new Action(SaveManual));
            // From this point the finally block must not roll back the status or id, because the
            // entry now exists.
            journalCommitted = true;
            _reservedRegHeadRef = 0;
            _regHeadId = _xRegs.RegHeadID;
            _loadedRegUserId = _xRegs.UserID;
            _isEditMode = true;
            TreeSheetJournalWpfSurface.ClearJournalDraft();
            _bannerWip.Visibility = Visibility.Collapsed;
            // Attachment and log failures are only recorded, so they never undo or hide an entry
            // that is already saved.
            try
            {
                _attachmentService.LinkPendingAttachmentsIfNeeded(
                    Localization2.UiStrings.fg(), Localization2.UiStrings.elH(), _xRegs.RegHeadID, committedAttachToken, AppSettings2.Default.CurrentUserID);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Localization2.UiStrings.lVF(),
                    Localization2.UiStrings.FfX(), null, Localization2.UiStrings.lVf(), null, null, null, MelroliaErrorSeverity.Error);
            }
            try
            {
                ClsMain.Instance.LogAction(
                    isNewVoucher ? Localization2.UiStrings.lVg() : Localization2.UiStrings.lVG(),
                    string.Format(Localization2.UiStrings.lVH(), _xRegs.RegHeadCode, _xRegs.RegHeadID, filled.Count, _xRegs.RegHeadStatus),
                    isNewVoucher ? SystemRecord.RecordLevel.Info : SystemRecord.RecordLevel.Warning,
                    isNewVoucher ? Localization2.UiStrings.cGQ() : Localization2.UiStrings.cGq(),
                    Localization2.UiStrings.fg(),
                    _xRegs.RegHeadID.ToString());
            }
            catch
            {
            }

            // The saved values are copied before the handlers, printing and the reset or reload
            // run, so the final notice shows the values as saved.
            int savedRegHeadId = _xRegs.RegHeadID;
            string savedRegHeadCode = _xRegs.RegHeadCode;
            string savedRegHeadStatus = _xRegs.RegHeadStatus;
            JournalSaved?.Invoke();

            if (printAfterSave)
                new RegReviewNavigationService(_owner as System.Windows.Forms.Form).PrintReg(savedRegHeadId);

            // A new, final entry clears the form for the next voucher. Edits and new drafts reload
            // the saved entry for further work.
            if (isNewVoucher && !saveAsDraft)
            {
                ResetForNewVoucher();
                ShowNotice(string.Format(Localization2.UiStrings.lVh(), savedRegHeadCode, filled.Count, savedRegHeadStatus), MessageKind.Success);
            }
            else
            {
                LoadRegForEdit(savedRegHeadId);
                ShowNotice(string.Format(Localization2.UiStrings.lVI(), savedRegHeadCode, filled.Count, savedRegHeadStatus), MessageKind.Success);
            }
        }
        catch (PostingPeriodLockedException ex)
        {
            ShowError(ex.Message);
        }
        catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            // Errors whose message contains this marker can be overridden. The user confirms, a
            // supervisor enters a PIN, and the save is retried with the negative-cash guard
            // bypassed.
            if (ex.Message != null && ex.Message.Contains(Localization2.UiStrings.ERm()))
            {
                string userMessage = ex.Message.Replace(Localization2.UiStrings.ERm(), string.Empty).Trim();
                if (MelroliaDialogs.Confirm(this, Localization2.UiStrings.lVi(),
                        userMessage + Environment.NewLine + Environment.NewLine + Localization2.UiStrings.lVJ(),
                        Localization2.UiStrings.lUX(), Localization2.UiStrings.lVj(), false, false)
                    && FrmSupervisorPin.Require(Localization2.UiStrings.lVK(), _owner))
                {
                    _xRegs.BypassNegativeCashGuard = true;
                    // Resetting the saving flag lets the retry past the re-entry check. The status
                    // and id are restored so the retry starts from the original values.
                    _isSaving = false;
                    _xRegs.RegHeadStatus = originalStatus;
                    _regHeadId = reservedRegHeadId;
                    // Setting this flag stops this call's finally block from overwriting whatever
                    // the retry leaves behind.
                    journalCommitted = true;
                    try
                    {
                        await SaveRegAsync(printAfterSave, saveAsDraft);
                    }
                    finally
                    {
                        // The bypass is switched off again whether the retry succeeds or fails.
                        _xRegs.BypassNegativeCashGuard = false;
                    }
                }
                else
                    ShowError(Localization2.UiStrings.lVk());
            }
            else if (MelroliaErrorHandling.IsUserFacingValidation(ex))
                ShowError(Localization2.UiStrings.lVL() + ex.Message);
            else
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Localization2.UiStrings.lVl(),
                    Localization2.UiStrings.FfX(), null, Localization2.UiStrings.lVM(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, Localization2.UiStrings.lVm(), Localization2.UiStrings.lVN(), Localization2.UiStrings.lVn(), ex);
            }
        }
        finally
        {
            // No commit happened, so the status and id return to their values from before the
            // attempt.
            if (!journalCommitted && _xRegs != null)
            {
                _xRegs.RegHeadStatus = originalStatus;
                _regHeadId = reservedRegHeadId;
            }

            // In edit mode the buttons are switched back on. Save-and-print follows the print
            // right and stays enabled when no permission record exists.
            if (!_isReadOnlyMode)
            {
                RefreshLockState();
                if (_isEditMode)
                {
                    _btnSave.IsEnabled = true;
                    _btnSavePrint.IsEnabled = _permissionRecord == null || _permissionRecord.CanPrint;
                    _btnSaveDraft.IsEnabled = true;
                }
            }
            // Cleared last, so another save cannot start until all the clean-up above has
            // finished.
            _isSaving = false;
        }
    }
}
