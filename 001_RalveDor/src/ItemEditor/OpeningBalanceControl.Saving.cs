/*
 * Loads the edit state for the selected fiscal year and saves manually entered opening balances.
 * LoadEditStateAsync fetches `_state` on a worker thread. ReloadSelectedYearAsync and
 * HasUnsavedChangesAsync decide whether the grid can be thrown away, and they save through
 * ConfirmSaveAsync when the user asks for it. ConfirmSaveAsync runs checks and dialogs in order:
 * permissions, year match, pending edits, validation, rows needing attention, temporary-account
 * imbalance, and the as-of date against the year start. Only after all of these does it commit on
 * a worker thread. The methods share `_loadedYear`, `_state`, `_rows`, `_loadedAsOf` and `_busy`,
 * and ConfirmSaveAsync refuses to save while `_state` is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        private async Task LoadEditStateAsync()
        {
            if (_loadedYear == null) return;
            // The year id, center and CanSave are copied into locals before the await, so the
            // background lambda reads no control fields.
            int fiscalYearId = _loadedYear.Id;
            int centerId = _centerId;
            bool canEdit = CanSave;
            try
            {
                OpeningBalanceJournalService.OpeningBalancesEditState state = await Task.Run(() => new OpeningBalanceJournalService().LoadEditState(fiscalYearId, centerId, canEdit));
                // The result is dropped if the loaded year changed during the load. For example,
                // if a load started for year 7 returns after year 8 was loaded, year 8's state is
                // not overwritten.
                if (_loadedYear == null || _loadedYear.Id != fiscalYearId) return;
                _state = state;
                UpdateBanners();
                UpdateButtonStates();
            }
            catch (Exception ex)
            {
                // A failed load leaves `_state` null, so ConfirmSaveAsync stops at its null-state
                // check until a later load succeeds.
                _state = null;
                _roleText.Visibility = Visibility.Collapsed;
                SetStatus(Messages.MessageTexts.aEd(), MessageSeverity.Error);
                UpdateButtonStates();
                MelroliaUiGuard.Report(ex, Messages.MessageTexts.aEE(), Localization2.UiStrings.aew(), Messages.MessageTexts.aEe(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error);
            }
        }

        private async Task ReloadSelectedYearAsync()
        {
            FiscalYearItem accountingYear = _year.SelectedItem as FiscalYearItem;
            if (accountingYear == null) { ShowWarning(Localization2.UiStrings.IJo()); return; }
            // The year is reloaded only when HasUnsavedChangesAsync returns true. False means the
            // user cancelled or the save did not go through.
            if (_busy || !await HasUnsavedChangesAsync()) return;
            await LoadYearAsync(accountingYear);
        }

        /// <summary>
        /// Returns true when the current grid may be replaced. That is the case when nothing is
        /// unsaved, when the user chose to discard, or when the save succeeded.
        /// </summary>
        private async Task<bool> HasUnsavedChangesAsync()
        {
            // If a pending cell edit cannot be committed, the user may discard it. The whole row
            // edit is then cancelled before the unsaved-change check.
            if (!CommitPendingEdits())
            {
                if (!MelroliaDialogs.Confirm(this, Localization2.UiStrings.ILm(), Localization2.UiStrings.ILN() + newLine + Messages.MessageTexts.aEF(), Messages.MessageTexts.aEf(), Localization2.UiStrings.fLN(), false, true))
                    return false;
                _grid.CancelEdit(DataGridEditingUnit.Row);
            }
            if (!HasUnsavedChanges()) return true;
            MelroliaDialogResult decision = MelroliaDialogs.ConfirmYesNoCancel(this, Localization2.UiStrings.Esq(), Localization2.UiStrings.ILO() + _loadedYear.Name + Localization2.UiStrings.eP() + newLine + Localization2.UiStrings.IPW(), Localization2.UiStrings.HW(), Localization2.UiStrings.aJ(), Localization2.UiStrings.aI());
            if (decision == MelroliaDialogResult.Cancel) return false;
            if (decision == MelroliaDialogResult.No)
            {
                // Discard path: the row changes are rejected and the as-of date goes back to the
                // last loaded or saved value. That value is restored only if one was recorded.
                // Totals are then recomputed.
                _rows.RejectChanges();
                if (_loadedAsOf != default) asOfPicker.SelectedDate = _loadedAsOf;
                RecalculateTotals();
                ScheduleRefresh();
                return true;
            }
            // Save path: a plain save with no approval and no reload, since the caller decides
            // what to load next.
            return await ConfirmSaveAsync(false, false);
        }

        /// <summary>
        /// Returns true only when the service reports a successful commit. Every rejection shows a
        /// warning or dialog and returns false. Setting approve makes the flow stricter: rows
        /// needing attention block it outright instead of asking.
        /// </summary>
        private async Task<bool> ConfirmSaveAsync(bool approve, bool reloadAfter)
        {
            if (_busy) return false;
            if (!CanSave) { ShowWarning(approve ? Localization2.UiStrings.IJC() : Localization2.UiStrings.IJv()); return false; }
            if (_rows == null || _loadedYear == null || _state == null) { ShowWarning(approve ? Localization2.UiStrings.IJd() : Messages.MessageTexts.aEG()); return false; }
            if (_state.IsReadOnly) { ShowWarning(string.IsNullOrWhiteSpace(_state.StatusText) ? Localization2.UiStrings.IJW() : _state.StatusText); return false; }
            FiscalYearItem selectedYear = _year.SelectedItem as FiscalYearItem;
            // Guards against saving the grid's rows under a year other than the one they were
            // loaded for, when the combo box selection has changed since.
            if (selectedYear == null || selectedYear.Id != _loadedYear.Id) { ShowWarning(Messages.MessageTexts.aEg() + _loadedYear.Name + Messages.MessageTexts.aEH()); return false; }
            if (!CommitPendingEdits()) { ShowWarning(Messages.MessageTexts.aEh()); return false; }
            if (!asOfPicker.SelectedDate.HasValue) { ShowWarning(Messages.MessageTexts.aEI()); return false; }

            string localValidation = ValidateBalances();
            if (localValidation != null) { ShowWarning(localValidation); return false; }
            List<string> missingAccounts = CollectRowsNeedingAttention();
            if (missingAccounts.Count > 0)
            {
                // At most five account names are listed, followed by a suffix when there are more.
                // With seven accounts, five are shown plus the suffix.
                string accounts = string.Join(Localization2.UiStrings.Lh(), missingAccounts.Take(5)) + (missingAccounts.Count > 5 ? Localization2.UiStrings.bBF() : string.Empty);
                if (approve) { ShowWarning(Messages.MessageTexts.aEi() + newLine + accounts + newLine + Messages.MessageTexts.aEJ()); return false; }
                if (!MelroliaDialogs.Confirm(this, Localization2.UiStrings.IJk(), Localization2.UiStrings.IJj() + newLine + accounts + newLine + Localization2.UiStrings.IJK() + newLine + Localization2.UiStrings.HEp(), Messages.MessageTexts.aEj(), Localization2.UiStrings.aI(), false, false))
                    return false;
            }

            // In pre-closing mode none of the checks below run; the save is handed over entirely.
            if (IsPreClosingMode)
                return await EnsurePreClosingForWithinYearBalances(reloadAfter);

            TotalsAccumulator preClosing = ComputeTotals();
            // Detects an imbalance fully explained by temporary accounts, within a 0.01 tolerance.
            // For example, debit 10,000, credit 9,200 and TemporaryNet 800 give 0, so the hint is
            // shown. At least one temporary row is required.
            if (preClosing.TemporaryCount > 0 && Math.Abs(preClosing.Debit - preClosing.Credit - preClosing.TemporaryNet) <= 0.01m)
            {
                string rolloverHint = string.Format(Localization2.UiStrings.bCb(), MelroliaMoneyPrint.FormatBase(Math.Abs(preClosing.TemporaryNet)), preClosing.TemporaryCount)
                    + newLine + newLine + Messages.MessageTexts.aEK()
                    + newLine + Messages.MessageTexts.aEk()
                    + newLine + Messages.MessageTexts.aEL() + _loadedYear.Name + Messages.MessageTexts.aEl();
                if (_state.CanUsePreClosingTrialBalanceMode)
                {
                    MelroliaDialogResult decision = MelroliaDialogs.ConfirmYesNoCancel(this, Messages.MessageTexts.aEM(), rolloverHint, Messages.MessageTexts.aEm(), Messages.MessageTexts.aEN(), Localization2.UiStrings.aI());
                    if (decision == MelroliaDialogResult.Yes)
                    {
                        // `_suppressModeToggle` is raised while the radio buttons are set by code
                        // and is reset in finally even if a step throws.
                        _suppressModeToggle = true;
                        try
                        {
                            _rbModePreClosing.IsChecked = true;
                            _rbModePostClosing.IsChecked = false;
                            if (_preClosingClosingBar != null) _preClosingClosingBar.Visibility = Visibility.Visible;
                            if (_title != null) _title.Text = GetTitleText();
                            UpdateBanners();
                            RecalculateTotals();
                        }
                        finally { _suppressModeToggle = false; }
                        return await EnsurePreClosingForWithinYearBalances(reloadAfter);
                    }
                    // "No" submits the period summary instead of saving the balances; Cancel also
                    // ends without a commit.
                    if (decision == MelroliaDialogResult.No) { SubmitPeriodSummary(); return false; }
                    return false;
                }
                // When pre-closing mode is unavailable, the only choice offered is submitting the
                // period summary. The balances are not committed either way.
                if (MelroliaDialogs.Confirm(this, Messages.MessageTexts.aEn(), rolloverHint, Messages.MessageTexts.aEN(), Localization2.UiStrings.aI(), false, false))
                    SubmitPeriodSummary();
                return false;
            }

            // The date warning applies only when the resolution targets the loaded year and that
            // year is neither comparative nor a pre-closing trial-balance year.
            if (_state.Resolution != null && !_state.Resolution.IsComparativeYear && !_state.Resolution.IsPreClosingTrialBalanceYear
                && _state.Resolution.Target.HasValue && _state.Resolution.Target.Value.Item1 == _loadedYear.Id)
            {
                DateTime warningDate = asOfPicker.SelectedDate.Value.Date;
                // Warns when the as-of date is more than one day after the year start. Start plus
                // one day passes; start plus two days warns.
                if (warningDate > _loadedYear.StartDate.AddDays(1))
                {
                    DateTime nextYearStart = _loadedYear.EndDate.AddDays(1);
                    string message = string.Format(Localization2.UiStrings.bbL(), warningDate, _loadedYear.Name, nextYearStart, _loadedYear.StartDate) + newLine + newLine + string.Format(Messages.MessageTexts.aEO(), _loadedYear.Name, nextYearStart.Year, nextYearStart.Year, nextYearStart) + newLine
                        + string.Format(Messages.MessageTexts.aEo(), _loadedYear.Name, _loadedYear.StartDate.AddDays(-1));
                    MelroliaDialogResult warningDecision = MelroliaDialogs.ConfirmYesNoCancel(this, Messages.MessageTexts.aEP(), message, string.Format(Messages.MessageTexts.aEp(), nextYearStart.Year), string.Format(Messages.MessageTexts.aEQ(), _loadedYear.StartDate.AddDays(-1)), Localization2.UiStrings.aI());
                    if (warningDecision == MelroliaDialogResult.Cancel) return false;
                    if (warningDecision == MelroliaDialogResult.Yes)
                    {
                        // "Yes" continues into the next fiscal year and aborts if that step fails.
                        // "No" moves the as-of date to the day before the year start.
                        if (!await ContinueIntoNextFiscalYearAsync()) return false;
                    }
                    else
                    {
                        asOfPicker.SelectedDate = _loadedYear.StartDate.AddDays(-1);
                    }
                }
            }

            // An existing journal means this save overwrites it, so it gets its own confirmation
            // and expected totals.
            bool hadRows = _state.Existing != null;
            decimal? expectedDebit = null;
            decimal? expectedCredit = null;
            if (approve)
            {
                if (!MelroliaDialogs.Confirm(this, hadRows ? Localization2.UiStrings.IJJ() : Localization2.UiStrings.IJi(), BuildSummaryText(preClosing), Localization2.UiStrings.alC(), Localization2.UiStrings.aI(), false, false))
                    return false;
                // Expected totals are sent only for approval or overwrite. A first plain save
                // leaves them null.
                expectedDebit = preClosing.Debit;
                expectedCredit = preClosing.Credit;
            }
            else if (hadRows)
            {
                string preview = Localization2.UiStrings.IJX() + _state.Existing.RegHeadCode + Localization2.UiStrings.IJx() + newLine + Localization2.UiStrings.IJY()
                    + newLine + newLine + Localization2.UiStrings.IJy() + MelroliaMoneyPrint.FormatBase(preClosing.Debit) + newLine + Localization2.UiStrings.IJZ() + MelroliaMoneyPrint.FormatBase(preClosing.Credit)
                    + newLine + newLine + Localization2.UiStrings.IJz();
                if (!MelroliaDialogs.Confirm(this, Localization2.UiStrings.IJJ(), preview, Messages.MessageTexts.aEq(), Localization2.UiStrings.aI(), false, false))
                    return false;
                expectedDebit = preClosing.Debit;
                expectedCredit = preClosing.Credit;
            }

            // All inputs are captured before Task.Run, so the commit reads no UI state off the UI
            // thread.
            int yearId = _loadedYear.Id;
            string yearName = _loadedYear.Name;
            int selectedCenterId = _centerId;
            DateTime asOf = asOfPicker.SelectedDate.Value.Date;
            int userId = App.AppSettings2.Default.CurrentUserID;
            var inputs = BuildManualBalanceInputs();
            OpeningBalanceJournalService.OpeningBalancesCommitResult result = null;
            Exception ex = null;
            // The busy state is cleared in finally whether the commit returns or throws. The
            // exception is kept and handled after that.
            SetBusy(true, approve ? Messages.MessageTexts.aEr() : Messages.MessageTexts.aER());
            try
            {
                result = await Task.Run(() => new OpeningBalanceJournalService().CommitManualBalances(yearId, selectedCenterId, asOf, userId, inputs, approve, expectedDebit, expectedCredit));
            }
            catch (Exception caught)
            {
                ex = caught;
            }
            finally { SetBusy(false, null); }

            if (ex != null)
            {
                MelroliaUiGuard.Report(ex, approve ? Messages.MessageTexts.aEs() : Messages.MessageTexts.aES(), Localization2.UiStrings.aew(), Messages.MessageTexts.aET(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error);
                // After a failure, RunAsync is awaited before returning false.
                await RunAsync();
                return false;
            }
            // A null result, a blocked result and an unsuccessful result are all treated as
            // failure. The service message is shown when there is one.
            if (result == null || result.Blocked || !result.Success)
            {
                ShowWarning(result == null || string.IsNullOrWhiteSpace(result.Message) ? Localization2.UiStrings.IJp() : result.Message);
                await RunAsync();
                return false;
            }

            ClsMain.Instance.LogAction(Localization2.UiStrings.IJQ(), string.Format(Messages.MessageTexts.aEt(), yearName, yearId, BuildTitle(), result.SavedCount, result.RemovedCount) + Localization2.UiStrings.IJR() + DescribeCommitResult(result), SystemRecord.RecordLevel.Warning, Localization2.UiStrings.cgQ(), Localization2.UiStrings.bPP(), yearId.ToString(CultureInfo.InvariantCulture));
            // Accepting changes marks the rows as saved. `_loadedAsOf` records the saved date, so
            // a later discard restores it instead of the old one.
            _rows.AcceptChanges();
            _loadedAsOf = asOf;
            ScheduleRefresh();
            if (reloadAfter) await LoadYearAsync(_loadedYear);
            // A non-default EntryAction shows the service message as information; otherwise a
            // plain success dialog is shown.
            if (result.EntryAction != default(OpeningBalanceJournalService.OpeningEntryAction))
                MelroliaDialogs.Info(this, Localization2.UiStrings.Kbp(), result.Message, null);
            else
                MelroliaDialogs.Success(this, result.Message);
            return true;
        }
    }
}
