/*
 * Gathers summary-date choices from a dialog, then posts an opening-accounts register head and a
 * summary head in one database transaction. It also makes a temporary register head permanent
 * after checking permission, status and the lock date, and retries with a negative-cash override
 * once the user confirms and a supervisor PIN is given. It also saves the journal sheet: two or
 * more balanced entries are saved as a register, and an unbalanced new sheet is kept as a draft.
 * `_isSaving` stops these save paths from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MySql.Data.MySqlClient;
using RalveDor.Models;
using RalveDor.Classes;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.Permission;
using System.Windows.Threading;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.RegsSurface
{
public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        private sealed partial class DialogState
        {
            /// <summary>
            /// Chooses option 1 and keeps only the date part of the picker's value, using
            /// `defaultSummaryDate` when nothing is picked. Setting `DialogResult` to true closes
            /// the dialog.
            /// </summary>
            internal void OnKeepClicked(object sender, RoutedEventArgs e)
            {
                chosenOption = 1;
                DateTime? selected = dpSummary.SelectedDate;
                pickedDate = selected.HasValue
                    ? selected.GetValueOrDefault().Date
                    : defaultSummaryDate;
                Dialog.DialogResult = true;
            }
            /// <summary>
            /// Chooses option 0 and closes the dialog with a false result.
            /// </summary>
            internal void OnCancelClicked(object sender, RoutedEventArgs e)
            {
                chosenOption = 0;
                Dialog.DialogResult = false;
            }
            internal void PostInTransaction()
            {
                DatabaseAccess db = new DatabaseAccess();
                // The first call stores `PostPostings` in `TransactionAction`, and later calls
                // reuse that stored delegate.
                db.InTransaction(TransactionAction ?? (TransactionAction = PostPostings));
            }
            /// <summary>
            /// Posts two heads with the same transaction object, so the summary is written right
            /// after the opening head. Both bypass the negative-cash guard and use the selected
            /// currency with `exchangeRate` against the base currency.
            /// </summary>
            internal void PostPostings(MySqlConnection connection, MySqlTransaction transaction)
            {
                Regs openingBalanceRegs = new Regs();
                openingBalanceRegs.BypassNegativeCashGuard = true;
                // The opening head is dated eight hours after `fyStart`, and its code is read from
                // `RegHeadCode` once posting returns.
                openingBalanceRegs.PostFromLines(RalveDor.Classes.ClsMain.Instance.GetRefCode(), DaqiqRegHeadKinds.OpeningAccounts, UiStrings.lUR() + fyName + UiStrings.lUr(), UiStrings.OA(), userId, fyId, hdrCc, fyStart.AddHours(8), openLines, false, transaction, new int?(selectedCurrId), new int?(Owner._baseCurrencyId), new decimal?(exchangeRate), null, null, null, null, false, null, null);
                openCode = openingBalanceRegs.RegHeadCode;
                Regs summaryRegs = new Regs();
                summaryRegs.BypassNegativeCashGuard = true;
                // The summary head uses kind 6 and is dated twelve hours after `pickedDate`. Its
                // id comes from the return value and its code from `RegHeadCode`.
                sumHeadId = summaryRegs.PostFromLines(RalveDor.Classes.ClsMain.Instance.GetRefCode(), 6, UiStrings.lUS() + fyName + UiStrings.LTp(), UiStrings.OA(), userId, fyId, hdrCc, pickedDate.AddHours(12), summaryLines, false, transaction, new int?(selectedCurrId), new int?(Owner._baseCurrencyId), new decimal?(exchangeRate), null, null, null, null, false, UiStrings.dLX(), null);
                sumCode = summaryRegs.RegHeadCode;
            }
        }
        /// <summary>
        /// Predicate that matches nodes by account id, so `TargetAccountId` must be set before
        /// `MatchesAccount` is used.
        /// </summary>
        private sealed class AccountFilter
        {
            public int TargetAccountId;
            public AccountFilter() { }
            internal bool MatchesAccount(TreeJournalNode node)
            {
                return node.AccountId == TargetAccountId;
            }
        }
        private async Task SaveWithOverrideAsync(bool negativeCashOverrideApproved)
        {
            ManualRegPermanentAction action = new ManualRegPermanentAction();
            action.negativeCashOverrideApproved = negativeCashOverrideApproved;
            // Returns silently while a save is running or when no register head is loaded (id zero
            // or less).
            if (_isSaving || _regHeadId <= 0)
                return;
            _permissionRecord = PermissionService.For(UiStrings.RI());
            // A missing permission record counts as no permission, and either post or approve
            // rights are enough.
            if (_permissionRecord == null || (!_permissionRecord.CanPost && !_permissionRecord.CanApprove))
            {
                ShowError(UiStrings.lUs());
                return;
            }
            // Only a register in temporary status can be made permanent.
            if (!Regs.IsTemporaryStatus(_xRegs?.RegHeadStatus))
            {
                ShowNotice(UiStrings.lUT(), MessageKind.Warning);
                return;
            }
            // Checks the lock date against the original creation date first, then the picked date,
            // then the current time.
            DateTime checkDate = _originalCreatedDate ?? _dtDate.SelectedDate ?? DateTime.Now;
            string lockMessage = GetLockDateMessage(checkDate, true);
            if (!string.IsNullOrEmpty(lockMessage))
            {
                ShowError(lockMessage);
                return;
            }
            // Sets the busy flag and disables the button before any work, and the `finally` block
            // restores both.
            _isSaving = true;
            _btnApproveReadOnlyDraft.IsEnabled = false;
            try
            {
                Exception failure = null;
                try
                {
                    action.targetId = _regHeadId;
                    string regCode = _txtRegCode.Text;
                    action.uid = global::App.AppSettings2.Default.CurrentUserID;
                    // `MakePermanent` runs on a pool thread, and any exception it throws surfaces
                    // at this await.
                    await Task.Run(new Action(action.MakePermanent));
                    // A logging failure is ignored so it cannot turn a completed save into an
                    // error.
                    try
                    {
                        RalveDor.Classes.ClsMain.Instance.LogAction(UiStrings.lUt(), string.Format(UiStrings.lUU(), regCode, action.targetId), SystemRecord.RecordLevel.Info, UiStrings.lUu(), UiStrings.fg(), action.targetId.ToString(CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                    }
                    // Raises the saved event, reloads the register by its id, then tells the user.
                    JournalSaved?.Invoke();
                    LoadRegForEdit(action.targetId);
                    ShowNotice(UiStrings.lUV() + regCode + UiStrings.lUv(), MessageKind.Success);
                }
                catch (PostingPeriodLockedException lockedException)
                {
                    // A period-lock error is shown directly and is never retried with an override.
                    ShowError(lockedException.Message);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                if (failure != null)
                {
                    // A message holding the negative-cash marker is stripped of that marker to
                    // show the detail. A retry happens only if the user confirms and the
                    // supervisor PIN check passes.
                    if (failure.Message != null && failure.Message.Contains(UiStrings.ERm()))
                    {
                        string detail = failure.Message.Replace(UiStrings.ERm(), string.Empty).Trim();
                        if (MelroliaDialogs.Confirm(this, UiStrings.lUW(), detail + Environment.NewLine + Environment.NewLine + UiStrings.lUw(), UiStrings.lUX(), UiStrings.lUx(), false, false)
                            && FrmSupervisorPin.Require(UiStrings.lUY(), _owner))
                        {
                            // The flag is cleared first because the recursive call would otherwise
                            // return at its busy guard.
                            _isSaving = false;
                            await SaveWithOverrideAsync(true);
                        }
                        else
                        {
                            ShowError(UiStrings.lUy());
                        }
                    }
                    else if (MelroliaErrorHandling.IsUserFacingValidation(failure))
                    {
                        ShowError(failure.Message);
                    }
                    else
                    {
                        // Unexpected errors are logged under the accounting category and then
                        // shown in an error dialog.
                        MelroliaErrorHandling.TryLogException(failure, MelroliaErrorCategory.Accounting, UiStrings.lUZ(), UiStrings.FfX(), null, UiStrings.lUz(), null, null, null, MelroliaErrorSeverity.Error);
                        MelroliaDialogs.ErrorFromException(this, UiStrings.luA(), UiStrings.lua(), UiStrings.luB(), failure);
                    }
                }
            }
            finally
            {
                if (_btnApproveReadOnlyDraft != null)
                    _btnApproveReadOnlyDraft.IsEnabled = true;
                _isSaving = false;
            }
        }
        private async Task SaveSheetAsync()
        {
            if (_isSaving)
            {
                ShowNotice(UiStrings.lub(), MessageKind.Warning);
                return;
            }
            if (_isReadOnlyMode)
            {
                ShowLockNotice();
                return;
            }
            // Commits the pending cell and row edits so typed amounts reach the nodes before they
            // are filtered and summed.
            _grid.CommitEdit(DataGridEditingUnit.Cell, true);
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            List<TreeJournalNode> entries = _allNodes.Where(new Func<TreeJournalNode, bool>(CachedDelegates.Instance.IsAffectedEntry)).ToList();
            if (entries.Count == 0)
            {
                ShowError(UiStrings.luC());
                return;
            }
            decimal totalDebit = entries.Sum(new Func<TreeJournalNode, decimal>(CachedDelegates.Instance.GetDebit));
            decimal totalCredit = entries.Sum(new Func<TreeJournalNode, decimal>(CachedDelegates.Instance.GetCredit));
            decimal difference = Math.Abs(totalDebit - totalCredit);
            // Balanced means at least two entries and a gap of 0.0005 or less. For example, debit
            // 100.0004 against credit 100 gives 0.0004, so the sheet is saved. A single entry
            // never counts as balanced.
            if (entries.Count >= 2 && difference <= 0.0005m)
            {
                await SaveRegAsync(false, true);
                return;
            }
            // In edit mode an unbalanced sheet is refused and the difference is shown.
            if (_isEditMode)
            {
                ShowError(UiStrings.luc() + FormatAmount(difference) + UiStrings.luD());
                return;
            }
            // A new unbalanced sheet is saved as a draft, the change tracker is reset, and the
            // notice reports how many entries were kept.
            SaveJournalDraft(entries);
            _tracker.Reset();
            ShowNotice(string.Format(UiStrings.lud(), entries.Count), MessageKind.Success);
        }
    }
}
