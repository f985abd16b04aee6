/*
 * Loads an existing journal voucher into the tree-sheet surface, decides whether it can be edited,
 * and handles the work-in-progress draft, printing, attachments and navigation for that surface.
 * LoadRegForEdit reads the head and detail rows and checks cost-center access. It groups detail
 * amounts by account into the shape ApplyBalances takes, then picks one of three lock states and
 * calls ApplyReadOnlyState. The draft methods share one per-user, per-fiscal-year settings key
 * from BuildSettingsKey. SaveJournalDraft writes the text that ShowWipBanner counts and
 * RestoreJournalDraft reads back, and ClearJournalDraft empties it. Attachment calls use the saved
 * journal ID once one exists, and a pending token before that.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.Home.Modern;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using WinForms = System.Windows.Forms;
using UiStrings = Localization2.UiStrings;
using AppSettings2 = App.AppSettings2;

namespace RalveDor.AppForms.RegsSurface
{
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        /// <summary>
        /// Loads the saved journal with the given head ID for editing, or for read-only viewing
        /// when it is locked or not permitted. It resets to a new voucher when the record is
        /// missing, access is denied or loading throws.
        /// </summary>
        public void LoadRegForEdit(int regHeadId)
        {
            // Zero or negative IDs return at once and leave the current form state unchanged.
            if (regHeadId <= 0)
            {
                return;
            }
            // Held true for the whole load and cleared in the finally block on every exit path,
            // including the early returns and the catch.
            _isInitializing = true;
            try
            {
                // The permission record is fetched again on every load, so the lock decision below
                // always uses current rights.
                _permissionRecord = PermissionService.For(UiStrings.RegsFormKey());
                _regHeadId = regHeadId;
                _isEditMode = true;
                // Clears state a previous new-voucher session may have set, so it does not carry
                // over into the loaded record.
                _overrideSourceDocType = null;
                _reservedRegHeadRef = 0;

                // Order matters: the head row is read first, the details table is initialized, and
                // only then are detail rows fetched into it.
                _xRegs = new Regs { RegHeadID = regHeadId };
                _xRegs.Data_Get_WithID();
                _xRegs.InitializeDetailsTable();
                _xRegs.Data_Get_Details();

                // A missing head row means the ID no longer exists; the user is warned and the
                // form falls back to a blank voucher.
                if (_xRegs.Dt_Get_WithID == null || _xRegs.Dt_Get_WithID.Rows.Count == 0)
                {
                    MelroliaDialogs.Warn(this, UiStrings.JournalNotFound(), UiStrings.RecordMissing(), null);
                    ResetForNewVoucher();
                    return;
                }

                DataRow rowHead = _xRegs.Dt_Get_WithID.Rows[0];

                // ===== امنیت دسترسی به مرکز هزینهٔ سند =====
                if (MelroliaCostCenterScope.IsLockedForForm(UiStrings.RegsFormKey()))
                {
                    // A missing column and a DBNull value both count as no cost center on the
                    // head.
                    int? headCostCenterId = rowHead.Table.Columns.Contains(UiStrings.CostCenterIdColumn())
                                             && rowHead[UiStrings.CostCenterIdColumn()] != DBNull.Value
                        ? (int?)Convert.ToInt32(rowHead[UiStrings.CostCenterIdColumn()])
                        : null;
                    var canAccessHead = MelroliaCostCenterScope.CanAccessCenter(headCostCenterId,
                        UiStrings.RegsFormKey(), true);
                    // Even when the head's center is not accessible, the journal is allowed if
                    // every non-deleted detail line is accessible. With no detail rows, the denial
                    // stands.
                    if (!canAccessHead && _xRegs.Dt_Details != null && _xRegs.Dt_Details.Rows.Count > 0)
                    {
                        canAccessHead = true;
                        foreach (DataRow d in _xRegs.Dt_Details.Rows)
                        {
                            if (d.RowState == DataRowState.Deleted)
                            {
                                continue;
                            }
                            // A line without its own center inherits the head's center. So when
                            // the head is denied, any such line also fails the check.
                            int? ccId = d.Table.Columns.Contains(UiStrings.CostCenterIdColumn())
                                        && d[UiStrings.CostCenterIdColumn()] != DBNull.Value
                                ? (int?)Convert.ToInt32(d[UiStrings.CostCenterIdColumn()])
                                : headCostCenterId;
                            if (!MelroliaCostCenterScope.CanAccessCenter(ccId,
                                UiStrings.RegsFormKey(), true))
                            {
                                canAccessHead = false;
                                break;
                            }
                        }
                    }
                    if (!canAccessHead)
                    {
                        MelroliaDialogs.Warn(this, UiStrings.NoJournalAccess(),
                            UiStrings.AccessDeniedReg(), null);
                        ResetForNewVoucher();
                        return;
                    }
                }

                // ===== بندهای سرآیند =====
                string code = Convert.ToString(rowHead[UiStrings.RegHeadRefColumn()] ?? string.Empty);
                string statusCode = rowHead[UiStrings.RegHeadStatusColumn()] != DBNull.Value
                    ? Convert.ToString(rowHead[UiStrings.RegHeadStatusColumn()]) : string.Empty;
                string statusDesc = Regs.DescribeStatus(statusCode);

                // The title is built from the voucher code and the readable status text that
                // DescribeStatus returns for the raw status code.
                _lblTitle.Text = UiStrings.EditJournalPrefix() + code + UiStrings.EditJournalInfix() + statusDesc + UiStrings.EditJournalSuffix();
                _txtRegCode.Text = code;
                _txtNoPaper.Text = rowHead.Table.Columns.Contains(UiStrings.NoPaperColumn())
                                   && rowHead[UiStrings.NoPaperColumn()] != DBNull.Value
                    ? Convert.ToString(rowHead[UiStrings.NoPaperColumn()]) : string.Empty;
                _txtNotes.Text = rowHead[UiStrings.RegHeadNotesColumn()] != DBNull.Value
                    ? Convert.ToString(rowHead[UiStrings.RegHeadNotesColumn()]) : string.Empty;

                // The stored creation date is kept in _originalCreatedDate. When it is DBNull, the
                // date picker keeps whatever it already showed.
                if (rowHead[UiStrings.CreatedDateColumn()] != DBNull.Value)
                {
                    _originalCreatedDate = Convert.ToDateTime(rowHead[UiStrings.CreatedDateColumn()]);
                    _dtDate.SelectedDate = _originalCreatedDate.Value.Date;
                }
                else
                {
                    _originalCreatedDate = null;
                }

                // The type column is read without a DBNull check; a null value throws here and
                // ends in the catch block, which resets the form.
                int regType = Convert.ToInt32(rowHead[UiStrings.RegHeadTypeColumn()]);
                LoadRegTypes(regType);
                _xRegs.RegHeadType = regType;
                _xRegs.SourceDocType = rowHead.Table.Columns.Contains(UiStrings.SourceDocTypeColumn())
                                       && rowHead[UiStrings.SourceDocTypeColumn()] != DBNull.Value
                    ? Convert.ToString(rowHead[UiStrings.SourceDocTypeColumn()]) : null;

                // The currency falls back to the base currency when the column is absent or null.
                // A stored non-positive ID also selects the base currency in the combo.
                int recordCurrency = rowHead.Table.Columns.Contains(UiStrings.CurrencyIdColumn())
                                     && rowHead[UiStrings.CurrencyIdColumn()] != DBNull.Value
                    ? Convert.ToInt32(rowHead[UiStrings.CurrencyIdColumn()]) : _baseCurrencyId;
                _cboCurrency.SelectedValue = recordCurrency > 0 ? recordCurrency : _baseCurrencyId;
                // The rate defaults to 1 when not stored. It is shown using the invariant culture,
                // so the text uses a period as the decimal separator on every locale.
                decimal recordRate = rowHead.Table.Columns.Contains(UiStrings.ExchangeRateColumn())
                                     && rowHead[UiStrings.ExchangeRateColumn()] != DBNull.Value
                    ? Convert.ToDecimal(rowHead[UiStrings.ExchangeRateColumn()]) : 1m;
                _txtRate.Text = recordRate.ToString(UiStrings.ExchangeRateFormat(),
                    CultureInfo.InvariantCulture);
                // Clears any automatically resolved rate, so the rate shown is the one saved with
                // the record.
                _autoResolvedRate = 0m;
                _autoResolvedRateId = null;
                _autoResolvedRateSource = null;

                if (rowHead.Table.Columns.Contains(UiStrings.CostCenterIdColumn())
                    && rowHead[UiStrings.CostCenterIdColumn()] != DBNull.Value)
                {
                    int headCc = Convert.ToInt32(rowHead[UiStrings.CostCenterIdColumn()]);
                    EnsureCostCenterName(headCc);
                    // Non-positive stored centers select 0 in the combo, the same as when the head
                    // has no center.
                    _cboHeaderCostCenter.SelectedValue = headCc > 0 ? headCc : 0;
                }
                else
                {
                    _cboHeaderCostCenter.SelectedValue = 0;
                }

                _xRegs.RegHeadStatus = statusCode;
                // The owner user ID is 0 when it is not stored. It feeds the draft-policy check
                // for modifying an existing journal below.
                _loadedRegUserId = rowHead.Table.Columns.Contains(UiStrings.UserIdColumn())
                                   && rowHead[UiStrings.UserIdColumn()] != DBNull.Value
                    ? Convert.ToInt32(rowHead[UiStrings.UserIdColumn()]) : 0;
                // Both closed-entry flags are false unless the column exists, is non-null and
                // converts to true.
                bool hasClosedPeriodEntry = rowHead.Table.Columns.Contains(UiStrings.HasClosedPeriodEntryColumn())
                                            && rowHead[UiStrings.HasClosedPeriodEntryColumn()] != DBNull.Value
                                            && Convert.ToBoolean(rowHead[UiStrings.HasClosedPeriodEntryColumn()]);
                bool hasClosedInventoryEntry = rowHead.Table.Columns.Contains(UiStrings.HasClosedInventoryEntryColumn())
                                               && rowHead[UiStrings.HasClosedInventoryEntryColumn()] != DBNull.Value
                                               && Convert.ToBoolean(rowHead[UiStrings.HasClosedInventoryEntryColumn()]);

                // ===== بندها =====
                var linesByAccount = new Dictionary<int, List<(decimal dr, decimal cr, string note, int? costCenterId)>>();
                // Lines are shown in foreign amounts only when both currency IDs are positive and
                // they differ.
                bool fxLines = recordCurrency > 0 && _baseCurrencyId > 0 && recordCurrency != _baseCurrencyId;
                bool hasLineAmountFields = _xRegs.Dt_Details.Columns.Contains(UiStrings.ForeignDebitColumn())
                                            && _xRegs.Dt_Details.Columns.Contains(UiStrings.ForeignCreditColumn());
                foreach (DataRow r in _xRegs.Dt_Details.Rows)
                {
                    // Deleted rows and rows without an account are skipped, and so are
                    // non-positive account IDs below.
                    if (r.RowState == DataRowState.Deleted || r[UiStrings.AccountRefColumn()] == DBNull.Value)
                    {
                        continue;
                    }
                    int accountId = Convert.ToInt32(r[UiStrings.AccountRefColumn()]);
                    if (accountId <= 0)
                    {
                        continue;
                    }
                    decimal dr = MelroliaDecimalPrecision.ToDecimalOrZero(r[UiStrings.DebitColumn()]);
                    decimal cr = MelroliaDecimalPrecision.ToDecimalOrZero(r[UiStrings.CreditColumn()]);
                    string note = _xRegs.Dt_Details.Columns.Contains(UiStrings.DetailNotesColumn())
                                  && r[UiStrings.DetailNotesColumn()] != DBNull.Value
                        ? Convert.ToString(r[UiStrings.DetailNotesColumn()]) : string.Empty;
                    int? lineCcId = r.Table.Columns.Contains(UiStrings.CostCenterIdColumn())
                                    && r[UiStrings.CostCenterIdColumn()] != DBNull.Value
                        ? (int?)Convert.ToInt32(r[UiStrings.CostCenterIdColumn()])
                        : null;
                    // Called for each line's center, including null, before the line is grouped.
                    EnsureCostCenterName(lineCcId);
                    if (fxLines)
                    {
                        decimal forexDr = hasLineAmountFields
                            ? MelroliaDecimalPrecision.ToDecimalOrZero(r[UiStrings.ForeignDebitColumn()]) : 0m;
                        decimal forexCr = hasLineAmountFields
                            ? MelroliaDecimalPrecision.ToDecimalOrZero(r[UiStrings.ForeignCreditColumn()]) : 0m;
                        // Stored foreign amounts win when either is non-zero. Otherwise the base
                        // amounts are divided by the voucher rate, rounded to 6 places away from
                        // zero. Example: base debit 1,250,000 at rate 42,000 gives 29.76190476…
                        // and shows 29.761905. A non-positive rate leaves the base amounts
                        // unchanged.
                        if (forexDr != 0m || forexCr != 0m)
                        {
                            dr = forexDr;
                            cr = forexCr;
                        }
                        else if (recordRate > 0m)
                        {
                            dr = Math.Round(dr / recordRate, 6, MidpointRounding.AwayFromZero);
                            cr = Math.Round(cr / recordRate, 6, MidpointRounding.AwayFromZero);
                        }
                    }
                    // A new list is created the first time an account appears; later lines for the
                    // same account are added to it.
                    if (!linesByAccount.TryGetValue(accountId, out List<(decimal, decimal, string, int?)> list))
                    {
                        list = new List<(decimal, decimal, string, int?)>();
                        linesByAccount[accountId] = list;
                    }
                    list.Add((dr, cr, note, lineCcId));
                }
                // The account tree is rebuilt with the used account IDs before balances are
                // applied. The rollups are then recomputed over all nodes, so parent totals
                // reflect the loaded lines.
                ReloadAccountTree(false, linesByAccount.Keys);
                ApplyBalances(linesByAccount);
                TreeSheetJournalService.RecomputeAllRollups(_allNodes);
                // The affected-only filter is switched on when the journal has at least one usable
                // line, and off for an empty one.
                _chkAffectedOnly.IsChecked = linesByAccount.Count > 0;

                // ===== تصمیم‌گیری قفل و نمایش =====
                string lockReason = GetRowEditBlockMessage(
                    rowHead,
                    regHeadId,
                    regType,
                    statusCode,
                    hasClosedPeriodEntry,
                    hasClosedInventoryEntry);
                // Computes the three permission inputs used below: whether the status is
                // temporary, whether the user or a supervisor holds edit rights, and any
                // draft-policy block tied to the status, owner and current user.
                bool isTemp = Regs.IsTemporaryStatus(statusCode);
                bool hasGlobalEditPermission = PermissionUI.HasDirectOrSupervisor(
                    _permissionRecord, p => p.CanEdit, p => p.CanEdit);
                string modifyBlockReason = ManualJournalDraftPolicy.GetModifyExistingBlockReason(
                    _permissionRecord,
                    statusCode,
                    _loadedRegUserId,
                    AppSettings2.Default.CurrentUserID);
                // Approving a temporary journal from read-only mode needs either post or approve
                // rights; a null permission record gives neither.
                bool canApproveTempHere = isTemp && _permissionRecord != null
                    && (_permissionRecord.CanPost || _permissionRecord.CanApprove);

                if (!string.IsNullOrEmpty(lockReason))
                {
                    _activeLockSummary = lockReason;
                    _lblLockNotice.Text = UiStrings.LockedJournalPrefix() + lockReason;
                    _bannerLock.Visibility = Visibility.Visible;
                    _btnApproveReadOnlyDraft.Visibility = Visibility.Collapsed;
                    _btnSaveDraft.Visibility = Visibility.Collapsed;
                    ApplyReadOnlyState(true);
                }
                else if (!hasGlobalEditPermission || !string.IsNullOrEmpty(modifyBlockReason))
                {
                    // A missing edit permission outranks a draft-policy block when choosing the
                    // text shown in the banner.
                    string reason = !hasGlobalEditPermission
                        ? UiStrings.NoUpdatePermission()
                        : modifyBlockReason;
                    _activeLockSummary = reason;
                    _lblLockNotice.Text = UiStrings.ReadOnlyPrefix() + reason + (canApproveTempHere
                        ? UiStrings.ApproveTempNoSaveHint() : string.Empty);
                    _bannerLock.Visibility = Visibility.Visible;
                    _btnApproveReadOnlyDraft.Visibility = canApproveTempHere
                        ? Visibility.Visible : Visibility.Collapsed;
                    _btnSaveDraft.Visibility = Visibility.Collapsed;
                    ApplyReadOnlyState(true);
                }
                else
                {
                    _activeLockSummary = string.Empty;
                    _bannerLock.Visibility = Visibility.Collapsed;
                    _btnApproveReadOnlyDraft.Visibility = Visibility.Collapsed;
                    // When a temporary journal is editable and the user can post, the save button
                    // is labelled to post right away. The draft button appears only for temporary
                    // status.
                    _btnSave.Content = isTemp && _permissionRecord != null && _permissionRecord.CanPost
                        ? UiStrings.SavePostedNow() : UiStrings.SaveJournal();
                    _btnSaveDraft.Visibility = isTemp ? Visibility.Visible : Visibility.Collapsed;
                    ApplyReadOnlyState(false);
                }

                // Print is shown in every lock state but enabled only with print permission.
                _btnPrintOnly.Visibility = Visibility.Visible;
                _btnPrintOnly.IsEnabled = _permissionRecord != null && _permissionRecord.CanPrint;
                HideNotice();
                RefreshAttachmentCount();
                RefreshVisibleNodes();
                // The tracker is reset last, so the freshly loaded values become the unchanged
                // baseline.
                _tracker.Reset();
            }
            catch (Exception ex)
            {
                // The head ID is added to the logged context before the user sees the error and
                // the form is reset.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    UiStrings.LoadJournalError(),
                    UiStrings.LoadRegForEditSource(),
                    null,
                    string.Format(UiStrings.RegHeadIdContextFormat(), regHeadId),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, UiStrings.LoadJournalFailed(),
                    UiStrings.LoadJournalTitle(), UiStrings.LoadJournalErrorPrefix(), ex);
                ResetForNewVoucher();
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Turns editing on or off for every input and action on the surface and records the mode
        /// in _isReadOnlyMode, which OpenAttachments reads.
        /// </summary>
        private void ApplyReadOnlyState(bool readOnly)
        {
            _isReadOnlyMode = readOnly;
            _grid.IsReadOnly = readOnly;
            _cboRegType.IsEnabled = !readOnly;
            _dtDate.IsEnabled = !readOnly;
            _txtNoPaper.IsReadOnly = readOnly;
            _txtNotes.IsReadOnly = readOnly;
            bool canForeignCurrency = _currencyPerms.CanUseForeignCurrency(UiStrings.RegsFormKey());
            bool canOverrideRate = _currencyPerms.CanOverrideExchangeRate(UiStrings.RegsFormKey());
            // With no selection, the current currency is treated as the base currency, which makes
            // isForeign false.
            int currentCurrency = _cboCurrency?.SelectedValue != null
                ? Convert.ToInt32(_cboCurrency.SelectedValue) : _baseCurrencyId;
            bool isForeign = currentCurrency > 0 && _baseCurrencyId > 0 && currentCurrency != _baseCurrencyId;
            bool costCenterLocked = MelroliaCostCenterScope.IsLockedForForm(UiStrings.RegsFormKey());
            _cboCurrency.IsEnabled = !readOnly && canForeignCurrency;
            // The rate box is enabled only in edit mode with a foreign currency. It stays
            // read-only unless the user may override exchange rates.
            _txtRate.IsEnabled = !readOnly && isForeign;
            _txtRate.IsReadOnly = readOnly || !canOverrideRate;
            // A cost-center lock from the scope service keeps the header center, the grid's center
            // column and the split action read-only even in edit mode.
            _cboHeaderCostCenter.IsEnabled = !readOnly && !costCenterLocked;
            if (_colCostCenter != null) { _colCostCenter.IsReadOnly = readOnly || costCenterLocked; }
            if (_btnFillBlankNotes != null) { _btnFillBlankNotes.IsEnabled = !readOnly; }
            if (_btnImportTemplate != null) { _btnImportTemplate.IsEnabled = !readOnly; }
            if (_btnPasteExcel != null) { _btnPasteExcel.IsEnabled = !readOnly; }
            if (_btnPlugBalance != null) { _btnPlugBalance.IsEnabled = !readOnly; }
            if (_btnSplitCenter != null) { _btnSplitCenter.IsEnabled = !readOnly && !costCenterLocked; }
            if (_btnClearAmounts != null) { _btnClearAmounts.IsEnabled = !readOnly; }
            // Export depends only on export permission, not on the read-only mode.
            if (_btnExportTemplate != null) { _btnExportTemplate.IsEnabled = _permissionRecord != null && _permissionRecord.CanExport; }
            _btnSave.IsEnabled = !readOnly;
            _btnSavePrint.IsEnabled = !readOnly && (_permissionRecord == null || _permissionRecord.CanPrint);
            _btnSaveDraft.IsEnabled = !readOnly;
        }

        /// <summary>
        /// Returns true when the table has no inventory-account lines. Otherwise it lets them
        /// through only for a user with approve or close-period rights who confirms the dialog and
        /// passes the supervisor PIN check.
        /// </summary>
        private bool ConfirmInventoryLines(DataTable t)
        {
            try
            {
                var inv = ManualInventoryJournalGuardService.FindInventoryLines(t);
                if (inv.Count == 0)
                {
                    return true;
                }

                // The codes FindInventoryLines returns are joined for the error and confirmation
                // messages.
                string joined = string.Join(UiStrings.CodesSeparator(), inv);
                bool selfInv = _permissionRecord != null && (_permissionRecord.CanApprove || _permissionRecord.CanClosePeriod);
                if (!selfInv)
                {
                    ShowError(UiStrings.JournalHasInventoryPrefix() + joined
                        + UiStrings.InventoryAccountsAutoOnly());
                    return false;
                }

                // The dialog call passes false and then true as its last two arguments.
                if (!MelroliaDialogs.Confirm(
                        this,
                        UiStrings.InventoryConfirmTitle(),
                        UiStrings.InventoryConfirmBodyPrefix() + joined
                        + UiStrings.InventoryConfirmBodySuffix(),
                        UiStrings.InventoryConfirmCancel(),
                        UiStrings.InventoryConfirmProceed(),
                        false,
                        true))
                {
                    return false;
                }

                if (!FrmSupervisorPin.Require(
                        UiStrings.InventoryPinPrompt(), _owner))
                {
                    return false;
                }

                // The closed-inventory tag is put in front of the head notes only when it is not
                // already there, so repeated saves do not stack it. The result is trimmed.
                if (!((_xRegs.RegHeadNotes ?? string.Empty).Contains(
                        UiStrings.ClosedInventoryTag())))
                {
                    _xRegs.RegHeadNotes = (UiStrings.ClosedInventoryNotePrefix()
                                           + (_xRegs.RegHeadNotes ?? string.Empty)).Trim();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the draft key from the current user ID and active fiscal year, giving one draft
        /// slot per user per year; saving again overwrites it.
        /// </summary>
        private static string BuildSettingsKey()
        {
            int userId = AppSettings2.Default.CurrentUserID;
            int fy = AppSettings2.Default.ActiveFiscalYearID;
            return string.Format(
                UiStrings.WipSettingKeyFormat(),
                userId,
                fy);
        }

        /// <summary>
        /// Writes the given nodes as a text draft: one header record with type, date and notes,
        /// then one record per node with account, debit, credit, cost center and note.
        /// </summary>
        private void SaveJournalDraft(List<TreeJournalNode> nodes)
        {
            try
            {
                var sb = new StringBuilder();
                // With no type selected, the header stores 2.
                int regType = _cboRegType.SelectedValue != null
                    ? Convert.ToInt32(_cboRegType.SelectedValue) : 2;
                // The date is written with the ISO format and the invariant culture, matching the
                // exact parse in RestoreJournalDraft. With no selection, today is used.
                string journalDate = (_dtDate.SelectedDate ?? DateTime.Today)
                    .ToString(UiStrings.IsoDateFormat(), CultureInfo.InvariantCulture);
                // In notes, the column-delimiter and line-break strings are replaced with the
                // field separator, so a note cannot split its record into more fields or lines.
                string notes = (_txtNotes.Text ?? string.Empty)
                    .Replace(UiStrings.ColumnDelimiter(), UiStrings.FieldSeparator())
                    .Replace(UiStrings.LineBreak(), UiStrings.FieldSeparator());
                sb.AppendLine(string.Format(UiStrings.WipHeaderFormat(), regType, journalDate, notes));
                foreach (var node in nodes)
                {
                    string rowNotes = (node.Notes ?? string.Empty)
                        .Replace(UiStrings.ColumnDelimiter(), UiStrings.FieldSeparator())
                        .Replace(UiStrings.LineBreak(), UiStrings.FieldSeparator());
                    // A node without a cost center writes an empty field, which
                    // RestoreJournalDraft reads back as null.
                    string costCenterValue = node.CostCenterId.HasValue
                        ? node.CostCenterId.Value.ToString(CultureInfo.InvariantCulture)
                        : string.Empty;
                    sb.AppendLine(string.Format(
                        UiStrings.WipLineFormat(),
                        node.AccountId,
                        node.Debit.ToString(CultureInfo.InvariantCulture),
                        node.Credit.ToString(CultureInfo.InvariantCulture),
                        costCenterValue,
                        rowNotes));
                }

                // Stored in the settings service under the user-and-year key, with the current
                // user ID and a description.
                MelroliaSettingsService.Set(
                    BuildSettingsKey(),
                    sb.ToString(),
                    AppSettings2.Default.CurrentUserID,
                    UiStrings.WipSettingDescription());
            }
            catch (Exception ex)
            {
                // A failed draft save is logged at info severity and never shown to the user.
                MelroliaErrorHandling.LogNonCritical(ex, UiStrings.SaveDraftError(),
                    MelroliaErrorCategory.Database, null, null, MelroliaErrorSeverity.Info);
            }
        }

        /// <summary>
        /// Shows the draft banner only when a stored draft starts with the header prefix and has at
        /// least one line record. A header plus three line records shows a count of 3. Any error
        /// hides the banner.
        /// </summary>
        private void ShowWipBanner()
        {
            try
            {
                string wip = MelroliaSettingsService.GetString(BuildSettingsKey(), string.Empty);
                if (string.IsNullOrWhiteSpace(wip)
                    || !wip.StartsWith(UiStrings.WipHeaderPrefix(), StringComparison.Ordinal))
                {
                    _bannerWip.Visibility = Visibility.Collapsed;
                    return;
                }
                // Only lines starting with the line tag are counted, so the header and any empty
                // trailing line are left out.
                int lineCount = wip.Split('\n')
                    .Count(line => line.StartsWith(UiStrings.WipLineTag(), StringComparison.Ordinal));
                if (lineCount <= 0)
                {
                    _bannerWip.Visibility = Visibility.Collapsed;
                    return;
                }
                _lblWipText.Text = string.Format(UiStrings.WipBannerFormat(), lineCount);
                _bannerWip.Visibility = Visibility.Visible;
            }
            catch
            {
                _bannerWip.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reads the stored draft back into the form: the header sets type, date and notes, and
        /// line records become per-account balances applied to the current tree.
        /// </summary>
        private void RestoreJournalDraft()
        {
            try
            {
                string wip = MelroliaSettingsService.GetString(BuildSettingsKey(), string.Empty);
                if (string.IsNullOrWhiteSpace(wip))
                {
                    return;
                }
                var linesByAccount = new Dictionary<int, List<(decimal dr, decimal cr, string note, int? costCenterId)>>();
                // The alternate line-break string is changed to the line break before splitting on
                // newline characters, so drafts using either ending split the same way.
                var lines = wip.Replace(UiStrings.AltLineBreak(), UiStrings.LineBreak()).Split('\n');
                foreach (string raw in lines)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }
                    string[] parts = raw.Split('\t');
                    // Header records need at least four tab-separated fields. A type or date that
                    // does not parse leaves that control unchanged.
                    if (parts[0] == UiStrings.WipHeaderTag() && parts.Length >= 4)
                    {
                        if (int.TryParse(parts[1], out int wipRegType))
                        {
                            _cboRegType.SelectedValue = wipRegType;
                        }
                        if (DateTime.TryParseExact(parts[2], UiStrings.IsoDateFormat(),
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime wipJournalDate))
                        {
                            _dtDate.SelectedDate = wipJournalDate;
                        }
                        _txtNotes.Text = parts[3];
                    }
                    else if (parts[0] == UiStrings.WipLineTag() && parts.Length >= 6
                             && int.TryParse(parts[1], out int accId) && accId > 0)
                    {
                        // An amount that does not parse becomes 0. A missing, non-numeric or
                        // non-positive cost center becomes null.
                        decimal.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out decimal dr);
                        decimal.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out decimal cr);
                        int? costCenter = int.TryParse(parts[4], out int ccId) && ccId > 0
                            ? ccId : (int?)null;
                        string note = parts[5];
                        if (!linesByAccount.TryGetValue(accId, out List<(decimal, decimal, string, int?)> list))
                        {
                            list = new List<(decimal, decimal, string, int?)>();
                            linesByAccount[accId] = list;
                        }
                        list.Add((dr, cr, note, costCenter));
                    }
                }
                // Balances are applied before the rollups are recomputed, as in LoadRegForEdit.
                // Unlike a load, the tracker is marked dirty, so the restored draft counts as
                // unsaved work.
                ApplyBalances(linesByAccount);
                TreeSheetJournalService.RecomputeAllRollups(_allNodes);
                _bannerWip.Visibility = Visibility.Collapsed;
                RefreshVisibleNodes();
                _tracker.MarkDirty();
                ShowNotice(UiStrings.DraftRestored(), MessageKind.Success);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogNonCritical(ex, UiStrings.RestoreDraftError(),
                    MelroliaErrorCategory.Ui, null, null, MelroliaErrorSeverity.Info);
            }
        }

        /// <summary>
        /// Writes an empty value under the draft key. ShowWipBanner and RestoreJournalDraft both
        /// treat an empty or whitespace value as no draft.
        /// </summary>
        private static void ClearJournalDraft()
        {
            try
            {
                MelroliaSettingsService.Set(
                    BuildSettingsKey(),
                    string.Empty,
                    AppSettings2.Default.CurrentUserID,
                    UiStrings.WipClearDescription());
            }
            catch
            {
                // مقدار خالی = پیش‌نوشته پاک‌شده؛ خطا در پاک‌سازی DB بی‌ضرر است.
            }
        }

        /// <summary>
        /// Prints only a saved journal with a positive ID and requires print permission. A null
        /// permission record shows the same error as a missing right.
        /// </summary>
        private void PrintRegister()
        {
            if (_regHeadId <= 0)
            {
                return;
            }
            if (_permissionRecord == null || !_permissionRecord.CanPrint)
            {
                ShowNotice(UiStrings.NoPrintPermission(), MessageKind.Error);
                return;
            }
            // The owner is passed as a WinForms form; when the owner is not one, the cast yields
            // null.
            var nav = new RegReviewNavigationService(_owner as WinForms.Form);
            nav.PrintReg(_regHeadId);
        }

        /// <summary>
        /// Opens the attachment dialog with rights taken from the permission record and the
        /// read-only mode. A locked journal can still be viewed, but adding, editing and deleting
        /// are turned off.
        /// </summary>
        private void OpenAttachments()
        {
            try
            {
                // An unsaved voucher has no ID, so attachments are tracked by the pending token;
                // once saved, the token is dropped and the ID is used.
                string token = _regHeadId > 0 ? null : _pendingAttachToken;
                var ctx = new DocumentAttachmentContext
                {
                    CanView = _permissionRecord != null && _permissionRecord.CanView,
                    CanAdd = !_isReadOnlyMode && _permissionRecord != null && _permissionRecord.CanAdd,
                    CanEdit = !_isReadOnlyMode && _permissionRecord != null && _permissionRecord.CanEdit,
                    CanDelete = !_isReadOnlyMode && _permissionRecord != null && _permissionRecord.CanDelete,
                    IsLocked = _isReadOnlyMode,
                    SourceModule = UiStrings.AttachmentModule(),
                    SourceDocType = UiStrings.AttachmentDocType(),
                    SourceDocID = _regHeadId,
                    PendingToken = token,
                    DocumentTitle = UiStrings.AttachmentDocumentTitle(),
                    DocumentCode = string.IsNullOrWhiteSpace(_txtRegCode.Text)
                        ? UiStrings.NewVoucherCode()
                        : _txtRegCode.Text.Trim(),
                    DocumentDate = _dtDate.SelectedDate,
                    DocumentNotes = string.IsNullOrWhiteSpace(_txtNotes.Text)
                        ? null : _txtNotes.Text.Trim(),
                    CurrentUserID = AppSettings2.Default.CurrentUserID
                };

                using (var frm = new RalveDor.AppForms.Attachments.FrmDocumentAttachments(ctx))
                {
                    frm.ShowDialog(_owner);
                }

                // The count is refreshed after the dialog closes, so additions and deletions made
                // there appear on the button.
                RefreshAttachmentCount();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogNonCritical(ex, UiStrings.OpenAttachmentsError(),
                    MelroliaErrorCategory.Ui, null, null, MelroliaErrorSeverity.Info);
            }
        }

        /// <summary>
        /// Uses the same ID-or-token rule as OpenAttachments. A failed lookup shows 0 instead of
        /// raising an error.
        /// </summary>
        private void RefreshAttachmentCount()
        {
            try
            {
                string token = _regHeadId > 0 ? null : _pendingAttachToken;
                int n = _attachmentService.GetAttachmentCount(
                    UiStrings.AttachmentModule(),
                    UiStrings.AttachmentDocType(),
                    _regHeadId,
                    token);
                ShowAttachmentCount(n);
            }
            catch
            {
                ShowAttachmentCount(0);
            }
        }

        /// <summary>
        /// Does nothing when the attach button is null.
        /// </summary>
        private void ShowAttachmentCount(int count)
        {
            if (_btnAttach != null)
            {
                _btnAttach.Content = string.Format(UiStrings.AttachmentCountFormat(), count);
            }
        }

        /// <summary>
        /// Leaves only after the user confirms discarding unsaved changes. Handles the quick entry
        /// form as a special case, then tries the navigate callback, the modern home host and the
        /// MDI parent, in that order.
        /// </summary>
        private void NavigateTo(string module)
        {
            if (string.IsNullOrWhiteSpace(module) || !ConfirmDiscardUnsaved(UiStrings.LeaveFormConfirm()))
            {
                return;
            }

            // For the quick entry form while editing a saved journal, the same journal is handed
            // over instead of opening a blank form.
            if (string.Equals(module, UiStrings.RegsQuickFormKey(),
                              StringComparison.OrdinalIgnoreCase)
                && _isEditMode && _regHeadId > 0)
            {
                // The ID is captured before anything else runs, so the deferred call below uses
                // the value from the time of the request.
                int targetRegHeadId = _regHeadId;
                if (!PermissionUI.EnsureCanView(nameof(FrmRegsAddQuick), _owner))
                {
                    return;
                }

                // An open, undisposed quick entry form is reused: it must confirm its own unsaved
                // work first, then it loads the journal and is brought forward. When no shell tab
                // could be activated, the window is restored and activated.
                foreach (WinForms.Form f in WinForms.Application.OpenForms)
                {
                    if (f is FrmRegsAddQuick q && !q.IsDisposed)
                    {
                        if (!q.ConfirmDiscardUnsavedWork(UiStrings.OpenRegsQuickPrompt()))
                        {
                            return;
                        }

                        q.InitEditRegFromOutside(targetRegHeadId);
                        if (!MelroliaScreenHostPolicy.TryActivateExistingTab(UiStrings.RegsQuickFormKey()))
                        {
                            q.WindowState = WinForms.FormWindowState.Normal;
                            q.BringToFront();
                            q.Activate();
                        }
                        return;
                    }
                }

                var frm = new FrmRegsAddQuick();
                MelroliaScreenHostPolicy.OpenInShellOrShow(frm, _owner, UiStrings.RegsQuickFormKey());
                // BeginInvoke queues the load on the form's UI thread, so it runs after
                // OpenInShellOrShow has returned.
                frm.BeginInvoke(new Action(() => frm.InitEditRegFromOutside(targetRegHeadId)));
                return;
            }
            if (_navigateCallback != null)
            {
                _navigateCallback(module);
                return;
            }
            var hostTab = MelroliaMainWindow.Current as IModernHomeHost;
            if (hostTab != null)
            {
                hostTab.OpenNav(module);
                return;
            }
            // Last fallback: the screen built by NavigationRouter is hosted as an MDI child. If no
            // screen is returned, nothing opens.
            var mainBk = MelroliaMainWindow.CurrentMdiParent;
            if (mainBk != null)
            {
                var navForm = NavigationRouter.CreateScreen(module, mainBk);
                if (navForm != null)
                {
                    MelroliaScreenHostPolicy.HostAsMdiChild(navForm, mainBk, module);
                }
            }
        }

        /// <summary>
        /// Returns the database server's current time when the query returns a value, or the local
        /// clock when it returns null or DBNull or the query throws.
        /// </summary>
        private static DateTime GetServerDate()
        {
            try
            {
                var db = new DatabaseAccess();
                object o = db.ExecuteScalar(UiStrings.SelectServerNow(), null);
                if (o != null && o != DBNull.Value)
                {
                    return Convert.ToDateTime(o);
                }
            }
            catch
            {
                // سرور در دسترس نیست؛ روی زمان سامانه fall back می‌کنیم.
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Attaches the preview key handler once per call; calling it twice would attach the
        /// handler twice.
        /// </summary>
        private void WirePreviewKeyDown()
        {
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// Shows the lock summary from the last LoadRegForEdit, or a generic read-only notice when
        /// that summary is empty.
        /// </summary>
        private void ShowLockNotice()
        {
            string reason = !string.IsNullOrWhiteSpace(_activeLockSummary)
                ? _activeLockSummary
                : UiStrings.ReadOnlyJournalNotice();
            ShowNotice(reason, MessageKind.Warning);
        }
    }
}
