/*
 * Clears entered amounts, decides whether a document date or a loaded voucher may be saved or
 * edited, keeps the lock banner, save buttons and exchange-rate box in step with those answers,
 * and resets the surface for a new voucher. The methods share form state: _allNodes with its
 * rollups, _tracker for unsaved changes, the edit, read-only and initializing flags, and the
 * cached auto-resolved rate. ResetForNewVoucher clears _isEditMode before calling
 * RefreshLockState, because RefreshLockState returns at once in edit mode. While _isInitializing
 * is true, OnRegTypeChanged does nothing, so the reset's own control changes do not regenerate the
 * code or reload balances.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.RegsSurface
{
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        /// <summary>
        /// Builds one card with a bold coloured title and then one wrapped text block per entry in
        /// lines, and appends it to host. An empty lines array gives a card with only the title; a
        /// null array throws at the foreach.
        /// </summary>
        private static void AddInfoCard(StackPanel host, string title, Color titleColor, string[] lines)
        {
            var card = FormKit.Card(new Thickness(14, 12, 14, 12), 10);
            card.Margin = new Thickness(0, 0, 0, 10);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13.5, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(titleColor), Margin = new Thickness(0, 0, 0, 8)
            });
            foreach (var line in lines)
                stack.Children.Add(new TextBlock
                {
                    Text = line, FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6), LineHeight = 20
                });
            card.Child = stack;
            host.Children.Add(card);
        }

        // ════════════════════════════════════════════════════════════════
        // CLEAR
        // ════════════════════════════════════════════════════════════════
        private void ClearNodes()
        {
            // In read-only mode the user sees the lock notice and no node is touched.
            if (_isReadOnlyMode) { ShowLockNotice(); return; }
            // When no node passes IsAffectedLine there is nothing to clear, so the method returns
            // without asking. The filter delegate is created on first use and cached for later
            // calls.
            if (!_allNodes.Any(TreeSheetJournalWpfSurface.CachedDelegates.CachedAffectedLineFilter ?? (TreeSheetJournalWpfSurface.CachedDelegates.CachedAffectedLineFilter = new Func<TreeJournalNode, bool>(TreeSheetJournalWpfSurface.CachedDelegates.Instance.IsAffectedLine))))
                return;
            // If the user cancels, nothing is changed.
            if (!DaqiqDialogs.Confirm(this, Localization2.UiStrings.Fgj(), Localization2.UiStrings.FgK(),
                    Localization2.UiStrings.Fgk(), Localization2.UiStrings.aI(), false, true))
                return;
            // ToList takes a snapshot first, because the loop removes nodes from _allNodes and
            // changing a collection while enumerating it would break the enumeration. Each
            // split-clone line is detached from its parent and from the master list.
            foreach (var node in _allNodes.Where(TreeSheetJournalWpfSurface.CachedDelegates.CachedSplitCloneLineFilter ?? (TreeSheetJournalWpfSurface.CachedDelegates.CachedSplitCloneLineFilter = new Func<TreeJournalNode, bool>(TreeSheetJournalWpfSurface.CachedDelegates.Instance.IsSplitCloneLine))).ToList())
            {
                node.Parent?.Children.Remove(node);
                _allNodes.Remove(node);
            }
            // Every other non-main line keeps its place but has its amounts set to zero silently.
            // No snapshot is needed because nothing is removed.
            foreach (var node in _allNodes.Where(TreeSheetJournalWpfSurface.CachedDelegates.CachedNonMainLineFilter ?? (TreeSheetJournalWpfSurface.CachedDelegates.CachedNonMainLineFilter = new Func<TreeJournalNode, bool>(TreeSheetJournalWpfSurface.CachedDelegates.Instance.IsNonMainLine))))
                node.AssignAmountsSilently(0, 0, string.Empty, null);
            // Rollups are recomputed only after every leaf change, so parent totals pick up the
            // zeros before the visible rows are rebuilt.
            TreeSheetJournalService.RecomputeAllRollups(_allNodes);
            RefreshVisibleNodes();
            // Marking the tracker dirty makes a later reset ask for confirmation.
            _tracker.MarkDirty();
            ShowNotice(Localization2.UiStrings.FgL(), MessageKind.Success);
        }

        // ════════════════════════════════════════════════════════════════
        // FISCAL LOCK
        // ════════════════════════════════════════════════════════════════
        private string GetLockDateMessage(DateTime date, bool reportErrors)
        {
            // Returns an empty string when the date can be posted to, otherwise a message. Three
            // checks run in order: a fiscal year covers the date, that year is not closed, and the
            // date is after the posting lock date. With reportErrors false, a failed fiscal-year
            // lookup counts as no lock, and a failure in either later check falls through to the
            // next check.
            int fiscalYearId;
            try { fiscalYearId = new FiscalYear().GetFiscalYearIdByDate(date); }
            catch (Exception ex) { if (!reportErrors) return string.Empty; DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, Localization2.UiStrings.Fgl(), Localization2.UiStrings.FfX(), null, Localization2.UiStrings.FgM(), null, null, null, DaqiqErrorSeverity.Error); return Localization2.UiStrings.Fgm(); }
            // An id of zero or less means no fiscal year was found for the date.
            if (fiscalYearId <= 0)
                return Localization2.UiStrings.FgN() + DaqiqFormats.FormatDate(date) + Localization2.UiStrings.Fgn();
            try
            {
                // The fiscal year id is passed as a typed Int32 parameter. A null or DBNull result
                // is treated as an open year.
                var isClosed = new DatabaseAccess().ExecuteScalar(Localization2.UiStrings.FgO(),
                    new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int32) { Value = fiscalYearId });
                if (isClosed != null && isClosed != DBNull.Value && Convert.ToBoolean(isClosed))
                    return Localization2.UiStrings.Fgo() + DaqiqFormats.FormatDate(date) + Localization2.UiStrings.FgP();
            }
            catch (Exception ex) { if (reportErrors) { DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, Localization2.UiStrings.Fgp(), Localization2.UiStrings.FfX(), null, Localization2.UiStrings.FgQ(), null, null, null, DaqiqErrorSeverity.Error); return Localization2.UiStrings.Fgq(); } }
            try
            {
                var lockDate = DaqiqPostingLockService.GetLockDate();
                // Only calendar dates are compared, and equality counts as locked. With a lock
                // date of the 31st, a document dated the 31st is refused and one dated the 1st of
                // the next month passes.
                if (lockDate.HasValue && date.Date <= lockDate.Value.Date)
                    return Localization2.UiStrings.FgR() + DaqiqFormats.FormatDate(lockDate.Value) + Localization2.UiStrings.Fgr();
            }
            catch (Exception ex) { if (reportErrors) { DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, Localization2.UiStrings.FgS(), Localization2.UiStrings.FfX(), null, Localization2.UiStrings.Fgs(), null, null, null, DaqiqErrorSeverity.Error); return Localization2.UiStrings.FgT(); } }
            return string.Empty;
        }

        /// <summary>
        /// Returns why the loaded voucher may not be edited, or an empty string when it may.
        /// Non-native asset entries and engine-owned documents (matched against
        /// PeriodicEngineMarkers) are refused; the remaining checks cover read-only and closed
        /// flags, source document, voucher type, status, posting lock and approved reconciliation.
        /// </summary>
        private string GetRowEditBlockMessage(DataRow row, int regHeadId, int regHeadType,
            string status, bool isClosed, bool isReadOnly)
        {
            // The checks run in a fixed order and the first failure wins. The status description
            // is worked out once up front for the messages further down.
            var statusText = Regs.DescribeStatus(status);
            if (isReadOnly) return Localization2.UiStrings.Fgt();
            if (isClosed || Regs.IsClosedStatus(status)) return Localization2.UiStrings.FgU();
            // Type 7 is refused before any database lookup.
            if (regHeadType == 7) return Localization2.UiStrings.Fgu();
            try
            {
                // The database object of the current Regs is reused when there is one; otherwise a
                // new DatabaseAccess is created.
                var db = _xRegs != null && _xRegs.xClsDb != null ? _xRegs.xClsDb : new DatabaseAccess();
                var kind = AssetEntryOwnership.Classify(regHeadId, db);
                if (kind != AssetEntryKind.Native)
                    return AssetEntryOwnership.DescribeRefusal(kind, Localization2.UiStrings.FgV());
                // Engine-owned document kinds → refuse with the engine's marker.
                var engineSource = row.Table.Columns.Contains(Localization2.UiStrings.bBH())
                    && row[Localization2.UiStrings.bBH()] != DBNull.Value
                    ? Convert.ToString(row[Localization2.UiStrings.bBH()]) : string.Empty;
                // Markers are matched as ordinal substrings of the engine source text, in list
                // order, and the first match gives the refusal reason.
                foreach (var marker in PeriodicEngineMarkers)
                    if (engineSource.IndexOf(marker.Marker, StringComparison.Ordinal) >= 0)
                        return Localization2.UiStrings.Fgv() + marker.Reason;
            }
            catch (Exception ex) { DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, Localization2.UiStrings.FgW(), Localization2.UiStrings.FfX(), null, string.Format(Localization2.UiStrings.Fgw(), regHeadId), null, Localization2.UiStrings.fg(), regHeadId.ToString(CultureInfo.InvariantCulture), DaqiqErrorSeverity.Error); return Localization2.UiStrings.FgX(); }
            // A missing column or a DBNull value counts as no source document type; other values
            // are trimmed before the policy check.
            var sourceDocType = row.Table.Columns.Contains(Localization2.UiStrings.CRs())
                && row[Localization2.UiStrings.CRs()] != DBNull.Value
                ? Convert.ToString(row[Localization2.UiStrings.CRs()]).Trim() : string.Empty;
            if (!string.IsNullOrEmpty(sourceDocType)
                && !RegTypePolicy.IsTreeSheetJournalSource(sourceDocType))
                return Localization2.UiStrings.Fgx() + RegTypePolicy.GetSourceName(sourceDocType) + Localization2.UiStrings.FgY();
            // Only voucher types 1, 2, 3 and 6 pass. A type-4 voucher, for example, gets the
            // not-editable message with its status text.
            var typeNotEditable = regHeadType != 1 && regHeadType != 2 && regHeadType != 3 && regHeadType != 6;
            // The non-short-circuit | still calls IsHardLockedAccountingStatus when the type alone
            // already blocks editing; the result is the same as with ||.
            if (Regs.IsHardLockedAccountingStatus(status) | typeNotEditable) return Localization2.UiStrings.Fgy() + statusText + Localization2.UiStrings.FgZ();
            if (!Regs.IsManualEditableStatus(status)) return Localization2.UiStrings.Fgz() + statusText + Localization2.UiStrings.FHA();
            try
            {
                var lockDate = DaqiqPostingLockService.GetLockDate();
                // The check uses the created date stored when the voucher was loaded, not the date
                // picker. When either date is missing the check is skipped. Unlike
                // GetLockDateMessage, a failure here returns a blocking message.
                if (_originalCreatedDate.HasValue && lockDate.HasValue && _originalCreatedDate.Value.Date <= lockDate.Value.Date)
                    return Localization2.UiStrings.FHa() + DaqiqFormats.FormatDate(_originalCreatedDate.Value) + Localization2.UiStrings.FHB()
                        + DaqiqFormats.FormatDate(lockDate.Value) + Localization2.UiStrings.FHb();
            }
            catch (Exception ex) {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, Localization2.UiStrings.FHC(), Localization2.UiStrings.FfX(), null,
                    string.Format(Localization2.UiStrings.FHc(), regHeadId), null, null, null, DaqiqErrorSeverity.Error);
                return Localization2.UiStrings.FHD();
            }
            try
            {
                // A non-empty result names an approved reconciliation that covers this voucher.
                // One token in that text is replaced with another before it goes into the message.
                var reconciliation = AccountReconciliationService.FindApprovedReconciliationForRegHead(regHeadId);
                if (!string.IsNullOrEmpty(reconciliation)) return Localization2.UiStrings.FHd() + reconciliation.Replace(Localization2.UiStrings.kc(), Localization2.UiStrings.BBJ()) + Localization2.UiStrings.FHE();
            }
            catch (Exception ex) {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, Localization2.UiStrings.FHe(), Localization2.UiStrings.FfX(), null,
                    string.Format(Localization2.UiStrings.FHF(), regHeadId), null, null, null, DaqiqErrorSeverity.Error);
                return Localization2.UiStrings.FHf();
            }
            return string.Empty;
        }

        private void RefreshLockState()
        {
            // Runs only for new vouchers; in edit mode the banner and buttons are left as they
            // are.
            if (_isEditMode) return;
            // Permissions are read again on each call. A missing record or no add right puts the
            // whole form into read-only mode behind the banner.
            _permissionRecord = PermissionService.For(Localization2.UiStrings.RI());
            if (!(_permissionRecord?.CanAdd == true)) { _activeLockSummary = Localization2.UiStrings.FHG(); _lblLockNotice.Text = Localization2.UiStrings.Eqt() + _activeLockSummary; _bannerLock.Visibility = Visibility.Visible; ApplyReadOnlyState(true); return; }
            // Read-only mode is lifted before the date check, so a locked date only disables the
            // save buttons and leaves the form open for input.
            ApplyReadOnlyState(false);
            // With no date selected the current time is used. Errors are not reported here, so a
            // failed lookup does not show a lock banner.
            var lockMessage = GetLockDateMessage(_dtDate.SelectedDate ?? DateTime.Now, false);
            if (!string.IsNullOrEmpty(lockMessage)) { _activeLockSummary = lockMessage; _lblLockNotice.Text = Localization2.UiStrings.FHg() + lockMessage + Localization2.UiStrings.FHH(); _bannerLock.Visibility = Visibility.Visible; _btnSave.IsEnabled = _btnSavePrint.IsEnabled = _btnSaveDraft.IsEnabled = false; }
            else { _activeLockSummary = string.Empty; _bannerLock.Visibility = Visibility.Collapsed; _btnSave.IsEnabled = true; _btnSavePrint.IsEnabled = _permissionRecord.CanPrint; _btnSaveDraft.IsEnabled = true; }
        }

        /// <summary>
        /// Regenerates the voucher code for the new type and date and refreshes lock state, but
        /// only for new vouchers. The exchange rate and, when shown, balances update in either
        /// mode.
        /// </summary>
        private void OnRegTypeChanged(object sender, EventArgs e)
        {
            // Returns at once during a reset or initial load.
            if (_isInitializing) return;
            if (!_isEditMode && _cboRegType.SelectedValue != null)
            {
                _xRegs.RegHeadType = Convert.ToInt32(_cboRegType.SelectedValue);
                _xRegs.GenerateNewRegCode(_dtDate.SelectedDate ?? DateTime.Now);
                _txtRegCode.Text = _xRegs.RegHeadCode;
                RefreshLockState();
            }
            UpdateExchangeRate(false);
            if (_chkShowBalances.IsChecked == true) LoadBalances();
        }

        /// <summary>
        /// Resolves the rate for the selected currency and date. A rate the user typed is kept
        /// unless force is true.
        /// </summary>
        private void UpdateExchangeRate(bool force)
        {
            // The controls may not exist yet during construction.
            if (_cboCurrency == null || _txtRate == null) return;
            // With no currency selected the base currency is assumed, which leads to the disabled
            // path below.
            var targetCurrencyId = _cboCurrency.SelectedValue != null
                ? Convert.ToInt32(_cboCurrency.SelectedValue)
                : _baseCurrencyId;
            // For the base currency, or when either id is unknown, the cached rate is cleared and
            // the box is disabled with its fixed text.
            if (!(targetCurrencyId > 0 && _baseCurrencyId > 0 && targetCurrencyId != _baseCurrencyId))
            {
                _autoResolvedRate       = 0m;
                _autoResolvedRateId     = null;
                _autoResolvedRateSource = null;
                _txtRate.Text = Localization2.UiStrings.FHh();
                _txtRate.IsEnabled = false;
                return;
            }
            var currentRate     = FormKit.ParseUserDecimal(_txtRate.Text, 0m);
            // The typed value is an override only when both it and the cached rate are positive
            // and they differ. With 3.75 resolved and 3.80 typed, a call without force keeps 3.80;
            // a box cleared to 0 is resolved again.
            var userOverride    = _autoResolvedRate > 0m && currentRate > 0m && currentRate != _autoResolvedRate;
            if (!force && userOverride) return;

            var canOverride = _currencyPerms.CanOverrideExchangeRate(Localization2.UiStrings.RI());
            // The box is enabled unless the form is read-only, and it can be typed into only with
            // the override permission.
            _txtRate.IsEnabled  = !_isReadOnlyMode;
            _txtRate.IsReadOnly = _isReadOnlyMode || !canOverride;
            var rateResult = _currencyUi.ResolveDocumentExchangeRate(targetCurrencyId,
                (_dtDate.SelectedDate ?? DateTime.Now).Date, _baseCurrencyId, Localization2.UiStrings.bPY());
            if (rateResult != null && rateResult.IsResolved && rateResult.ExchangeRate > 0m)
            {
                _autoResolvedRate       = rateResult.ExchangeRate;
                _autoResolvedRateId     = rateResult.ExchangeRateID;
                _autoResolvedRateSource = rateResult.RateSource;
                // The rate is written with the invariant culture.
                _txtRate.Text = rateResult.ExchangeRate.ToString(Localization2.UiStrings.bPt(), CultureInfo.InvariantCulture);
                HideNotice();
            }
            else
            {
                // Clearing the cache when no rate is found means a value typed later is not
                // mistaken for an override.
                _autoResolvedRate       = 0m;
                _autoResolvedRateId     = null;
                _autoResolvedRateSource = null;
                _txtRate.Text = string.Empty;
            }
        }
        // ════════════════════════════════════════════════════════════════
        // RESET
        // ════════════════════════════════════════════════════════════════

        private void ConfirmResetIfDirty()
        {
            // Confirmation is asked only when there are unsaved changes; a clean form resets
            // directly.
            if (_tracker.IsDirty && !DaqiqDialogs.Confirm(this, Localization2.UiStrings.FHI(), Localization2.UiStrings.FHi(), Localization2.UiStrings.FHJ(), Localization2.UiStrings.FHj(), false, true))
                return;
            ResetForNewVoucher();
        }

        public void ResetForNewVoucher()
        {
            // The flag is held for the whole reset and cleared in finally, even when a step
            // throws.
            _isInitializing = true;
            try
            {
                _permissionRecord = PermissionService.For(Localization2.UiStrings.RI());
                _isEditMode      = false;
                _regHeadId       = 0;
                _loadedRegUserId = 0;
                _originalCreatedDate = null;
                // Each new voucher gets a fresh attachment token and no reserved reference.
                _pendingAttachToken = Guid.NewGuid().ToString();
                _reservedRegHeadRef = 0;
                _overrideSourceDocType = null;
                _activeLockSummary = string.Empty;

                // The default date from the fiscal-year context is used both for the picker and
                // for generating the code.
                var tsjDate = DaqiqFiscalYearContext.GetDefaultDocumentDate();
                _lblTitle.Text                = Localization2.UiStrings.FHK();
                _dtDate.SelectedDate          = tsjDate;
                _txtNoPaper.Text              = string.Empty;
                _txtNotes.Text                = string.Empty;

                // A fresh Regs of type 2 is created, and the type combo is set to 2 below to
                // match.
                _xRegs = new Regs { RegHeadType = 2 };
                _xRegs.GenerateNewRegCode(tsjDate);
                _txtRegCode.Text = _xRegs.RegHeadCode;

                LoadRegTypes(null);
                _cboRegType.SelectedValue = 2;
                _cboCurrency.SelectedValue = _baseCurrencyId;
                _txtRate.Text = Localization2.UiStrings.FHh();
                _txtRate.IsEnabled = false;
                _autoResolvedRate = 0m; _autoResolvedRateId = null; _autoResolvedRateSource = null;
                // A cost center id of zero or less leaves no name to load and selects 0.
                var defCc1 = global::App.AppSettings2.Default.CurrentCostCenterID;
                EnsureCostCenterName(defCc1 > 0 ? (int?)defCc1 : null);
                _cboHeaderCostCenter.SelectedValue = defCc1 > 0 ? defCc1 : 0;

                // Same clearing as ClearNodes but with the row filters, and with no confirmation
                // and no dirty mark.
                foreach (var node in _allNodes.Where(TreeSheetJournalWpfSurface.CachedDelegates.CachedSplitCloneRowFilter ?? (TreeSheetJournalWpfSurface.CachedDelegates.CachedSplitCloneRowFilter = new Func<TreeJournalNode, bool>(TreeSheetJournalWpfSurface.CachedDelegates.Instance.IsSplitCloneRow))).ToList())
                {
                    node.Parent?.Children.Remove(node);
                    _allNodes.Remove(node);
                }
                foreach (var node in _allNodes.Where(TreeSheetJournalWpfSurface.CachedDelegates.CachedNonMainRowFilter ?? (TreeSheetJournalWpfSurface.CachedDelegates.CachedNonMainRowFilter = new Func<TreeJournalNode, bool>(TreeSheetJournalWpfSurface.CachedDelegates.Instance.IsNonMainRow))))
                    node.AssignAmountsSilently(0, 0, string.Empty, null);
                TreeSheetJournalService.RecomputeAllRollups(_allNodes);
                // The affected-only filter is turned off so that every row shows after the reset.
                if (_chkAffectedOnly.IsChecked == true)
                    _chkAffectedOnly.IsChecked  = false;
                // Without the post right the save button gets the other caption; a null permission
                // record keeps the default caption.
                _btnSave.Content            = _permissionRecord != null && !_permissionRecord.CanPost ? Localization2.UiStrings.FHL() : Localization2.UiStrings.FHk();
                _btnSaveDraft.Visibility    = Visibility.Visible;
                _btnApproveReadOnlyDraft.Visibility = Visibility.Collapsed;
                _btnPrintOnly.Visibility    = Visibility.Collapsed;

                // _isEditMode is already false at this point, so RefreshLockState really runs and
                // sets the banner and save buttons.
                RefreshLockState();
                HideNotice();
                ShowAttachmentCount(0);
                RefreshVisibleNodes();
                // The tracker is reset last, so the changes made during the reset do not count as
                // unsaved edits.
                _tracker.Reset();
            }
            finally { _isInitializing = false; }
        }
    }
}
