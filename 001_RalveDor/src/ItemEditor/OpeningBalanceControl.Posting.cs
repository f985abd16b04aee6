/*
 * This part of the class handles three posting actions on opening balances: moving on into the
 * next fiscal year, clearing manually entered balances, and repairing or regenerating the target
 * year's opening entry. Each action copies control state into locals, marks the control busy, and
 * runs service calls on a worker thread with Task.Run. It then resumes on the UI thread to refresh
 * the year list, edit state, banners or grid. Failures are passed to DaqiqUiGuard.Report, and
 * SetBusy(false) sits in a finally block, so the busy state is cleared on both success and
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.WpfNative;
using App;
using static RalveDor.Classes.OpeningBalanceJournalService;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        // The date warning's Yes: carry on into the next fiscal year (CreateNextFiscalYearAsync).
        private Task<bool> ContinueIntoNextFiscalYearAsync()
        {
            return CreateNextFiscalYearAsync();
        }

        /// <summary>
        /// Returns false when no year is loaded or when any exception is thrown. Returns true only
        /// after the next year is created and the year list is rebound.
        /// </summary>
        private async Task<bool> CreateNextFiscalYearAsync()
        {
            if (_loadedYear == null)
                return false;

            // These values are read here on the UI thread so the worker lambda does not touch
            // control fields or settings from a background thread.
            int srcFyId = _loadedYear.Id;
            int userId = AppSettings2.Default.CurrentUserID;
            bool canEdit = CanSave;
            int centerId = _centerId; // لقطة على thread الـ UI
            SetBusy(true, MessageTexts.adK());
            try
            {
                // The worker creates the year and then reloads every fiscal year, so the rebuilt
                // list already contains the new one. It returns the new year, the list and the
                // edit state together as one tuple.
                var data = await Task.Run(() =>
                {
                    (int Id, string Name, DateTime Start, DateTime End) nextFy = _service.CreateNextFiscalYearAfter(srcFyId, userId);
                    var fy = new FiscalYear();
                    DataTable tbl = fy.GetAll();
                    var year = new List<FiscalYearItem>();
                    foreach (DataRow row in tbl.Rows)
                    {
                        // Each row is converted with the invariant culture. A null name becomes an
                        // empty string, and both dates are cut to .Date so any time part is
                        // dropped.
                        year.Add(new FiscalYearItem
                        {
                            Id = Convert.ToInt32(row[UiStrings.gC()], CultureInfo.InvariantCulture),
                            Name = Convert.ToString(row[UiStrings.gN()], CultureInfo.InvariantCulture) ?? string.Empty,
                            StartDate = Convert.ToDateTime(row[UiStrings.gX()], CultureInfo.InvariantCulture).Date,
                            EndDate = Convert.ToDateTime(row[UiStrings.gY()], CultureInfo.InvariantCulture).Date
                        });
                    }
                    // The edit state is described for the source year, not for the new one,
                    // because the view stays on the source year.
                    OpeningBalancesEditState st = _service.DescribeEditState(srcFyId, centerId, canEdit);
                    return (nextFy, year, st);
                }).ConfigureAwait(true);

                // The flag stops the year-selection handler from reacting to the list swap.
                // Resetting it in finally keeps events enabled even if binding throws.
                _suppressYearEvent = true;
                try { _year.ItemsSource = data.year; }
                finally { _suppressYearEvent = false; }

                // The source year is selected again after the items are replaced.
                SelectYear(srcFyId);
                _state = data.st;
                UpdateBanners();
                UpdateButtonStates();
                // The success notice shows the new year's name and its start date.
                ShowNotice(
                    string.Format(MessageTexts.adk(), data.nextFy.Name, data.nextFy.Start),
                    StatusKind.Success);
                return true;
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, MessageTexts.adL(), UiStrings.aew(), MessageTexts.adl(), DaqiqErrorCategory.Accounting, DaqiqErrorSeverity.Error);
                return false;
            }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// The guards run in a fixed order: busy, delete permission, loaded data, read-only state,
        /// and an already existing entry. Only when all of them pass is the user asked to confirm.
        /// </summary>
        private async Task ClearBalancesAsync()
        {
            if (_busy) return;

            if (!CanDelete)
            {
                ShowWarning(UiStrings.IjB());
                return;
            }

            if (_rows == null || _loadedYear == null || _state == null)
            {
                ShowWarning(UiStrings.IjK());
                return;
            }

            if (_state.IsReadOnly)
            {
                ShowWarning(string.Concat(UiStrings.Ijb(), newLine, _state.StatusText));
                return;
            }

            // Clearing is refused when an entry already exists, and the warning names its
            // RegHeadCode.
            if (_state.Existing != null)
            {
                ShowWarning(
                    UiStrings.IjC() + _state.Existing.RegHeadCode + UiStrings.Ijc() + newLine +
                    UiStrings.IjD() + newLine + UiStrings.Ijd());
                return;
            }

            // When committing the pending edits fails, the row edit is cancelled so the grid does
            // not stay in edit mode during the clear and reload.
            if (!CommitPendingEdits()) _grid.CancelEdit(DataGridEditingUnit.Row);

            // With a cost center above zero, the prompt also names the center. When there are
            // unsaved changes, an extra line is added to warn about them.
            var chars = _centerId > 0
                ? MessageTexts.adf() + _loadedYear.Name + MessageTexts.adG() + _centerName + UiStrings.IjF()
                : MessageTexts.adF() + _loadedYear.Name + UiStrings.HUx();
            if (HasUnsavedChanges())
                chars += newLine + MessageTexts.adg();

            if (!DaqiqDialogs.Confirm(this, UiStrings.IjQ(), chars, UiStrings.HY(), UiStrings.aI(), false, true))
                return;

            int yearId = _loadedYear.Id;
            string yearName = _loadedYear.Name;
            int centerId = _centerId;
            int userId = AppSettings2.Default.CurrentUserID;
            // The result and any exception are kept outside the try block so that busy is cleared
            // before any message is shown or any reload starts.
            OpeningBalancesCommitResult result = null;
            Exception fault = null;
            SetBusy(true, MessageTexts.adH());
            try
            {
                result = await Task.Run(() => _service.ClearManualBalances(yearId, centerId, userId)).ConfigureAwait(true);
            }
            catch (Exception ex) { fault = ex; }
            finally { SetBusy(false, null); }

            if (fault != null)
            {
                DaqiqUiGuard.Report(fault, MessageTexts.adh(), UiStrings.aew(), MessageTexts.adI(), DaqiqErrorCategory.Accounting, DaqiqErrorSeverity.Error);
                await RunAsync().ConfigureAwait(true);
                return;
            }

            // A null result, a Blocked result or a result that is not Success all count as
            // failure. A non-blank service message is shown, and otherwise a default text is used.
            if (result == null || result.Blocked || !result.Success)
            {
                ShowWarning(result == null || string.IsNullOrWhiteSpace(result.Message) ? MessageTexts.adi() : result.Message);
                await RunAsync().ConfigureAwait(true);
                return;
            }

            // The clear is logged at Warning level with the removed count, year name, year id and
            // title. The year id is written with the invariant culture as the record key.
            ClsMain.Instance.LogAction(MessageTexts.adJ(),
                string.Format(MessageTexts.adj(), result.RemovedCount, yearName, yearId, BuildTitle()),
                SystemRecord.RecordLevel.Warning,
                UiStrings.cgR(), UiStrings.bPP(), yearId.ToString(CultureInfo.InvariantCulture));
            // Local grid edits are discarded before LoadYearAsync reloads the rows. The success
            // dialog appears only after that reload.
            _rows.RejectChanges();
            ScheduleRefresh();
            await LoadYearAsync(_loadedYear).ConfigureAwait(true);
            DaqiqDialogs.Success(this, result.Message);
        }

        /// <summary>
        /// A misposted head id above zero takes precedence and is repaired by itself. Otherwise the
        /// opening entry is regenerated only when the state allows it, and in every other case
        /// nothing happens.
        /// </summary>
        private async Task RepairOpeningAsync()
        {
            if (_busy || _loadedYear == null || _state == null)
                return;

            int userId = AppSettings2.Default.CurrentUserID;

            if (_state.MispostedTargetOpeningRegHeadId > 0)
            {
                int badHeadId = _state.MispostedTargetOpeningRegHeadId;
                if (!DaqiqDialogs.Confirm(this, MessageTexts.adM(), string.Concat(MessageTexts.adm(), newLine, newLine, MessageTexts.adN()), MessageTexts.kW(), UiStrings.aI(), false, false))
                    return;

                SetBusy(true, MessageTexts.adn());
                try
                {
                    // Without ConfigureAwait, the awaits resume on the captured UI context, so the
                    // dialog and the reload run on the UI thread.
                    string repairMessage = await Task.Run(() => OpeningBalanceJournalService.RepairMispostedOpeningEntry(badHeadId, userId));
                    await LoadYearAsync(_loadedYear);
                    DaqiqDialogs.Info(this, MessageTexts.adO(), repairMessage, null);
                }
                catch (Exception ex)
                {
                    DaqiqUiGuard.Report(ex, MessageTexts.ado(), UiStrings.aew(), MessageTexts.adP(), DaqiqErrorCategory.Accounting, DaqiqErrorSeverity.Error);
                }
                finally { SetBusy(false, null); }
                return;
            }

            if (!_state.CanRegenerateTargetOpeningFromComparative)
                return;

            // Item2 of the resolved target is used as its display name, with a default text when
            // Resolution or Target is null.
            string targetName = _state.Resolution?.Target?.Item2 ?? MessageTexts.adp();
            if (!DaqiqDialogs.Confirm(this, MessageTexts.adQ(),
                    string.Concat(new[] { MessageTexts.adq(), targetName, MessageTexts.adR(), _loadedYear.Name, UiStrings.bbe(), newLine, newLine, UiStrings.GTR() }),
                    MessageTexts.adr(), UiStrings.aI(), false, false))
                return;

            int compFyId = _loadedYear.Id;
            // In pre-closing mode, 0 is passed instead of the current center id.
            int ccId = IsPreClosingMode ? 0 : _centerId;
            SetBusy(true, MessageTexts.adS());
            try
            {
                OpeningBalancesCommitResult result = await Task.Run(() => _service.RegenerateTargetOpeningFromComparative(compFyId, ccId, userId));
                // On failure the method returns without reloading the year, and the finally block
                // still clears busy.
                if (result == null || result.Blocked || !result.Success)
                {
                    ShowWarning(result?.Message ?? MessageTexts.ads());
                    return;
                }

                await LoadYearAsync(_loadedYear);
                DaqiqDialogs.Info(this, MessageTexts.adT(), result.Message, null);
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, MessageTexts.adt(), UiStrings.aew(), MessageTexts.adU(), DaqiqErrorCategory.Accounting, DaqiqErrorSeverity.Error);
            }
            finally { SetBusy(false, null); }
        }
    }
}
