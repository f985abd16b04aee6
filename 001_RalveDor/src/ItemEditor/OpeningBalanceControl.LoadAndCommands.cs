/*
 * Loads and drives the opening balances screen for one fiscal year and cost center. LoadViewAsync
 * resolves the center name, fills the year combo and loads the selected year. Every later year
 * load goes through LoadYearAsync, which builds a BalancesSnapshot on a worker thread and applies
 * it on the UI thread. Values such as _centerId and CanSave are copied into locals before
 * Task.Run, so the background code does not read control fields. Handlers check _busy to avoid
 * starting work while another operation runs. _suppressYearEvent stops ItemsSource swaps made in
 * code from starting a year load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace ItemEditor
{
    /// <summary>Loading, reload and command handlers of the opening balances screen.</summary>
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        /// <summary>First load when the host shows the screen: center name, year list, then the chosen year.</summary>
        internal async void LoadViewAsync()
        {
            try
            {
                // Copied on the UI thread so the worker lambda captures a value rather than
                // reading the field.
                int centerId = _centerId;
                string centerName = await Task.Run(() => _service.ResolveCostCenterName(centerId));
                // A blank result keeps the current _centerName instead of overwriting it.
                if (!string.IsNullOrWhiteSpace(centerName)) _centerName = centerName;
                if (_title != null) _title.Text = GetTitleText();
                LoadYearsCombo();
                // The load runs only when the combo holds a FiscalYearItem, so an empty year list
                // leaves the grid unloaded.
                if (_year.SelectedItem is FiscalYearItem year) await LoadYearAsync(year);
            }
            catch (Exception ex)
            {
                // _initFailed is set before UpdateButtonStates runs, so the button refresh sees
                // the failed first load.
                _initFailed = true;
                UpdateButtonStates();
                MelroliaUiGuard.Report(ex, UiStrings.IkD(), UiStrings.aew(), UiStrings.IkD(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error);
            }
        }

        private List<FiscalYearItem> LoadFiscalYearList()
        {
            var years = new List<FiscalYearItem>();
            foreach (DataRow row in new FiscalYear().GetAll().Rows)
            {
                // Each fiscal year row becomes one item. The dates drop their time part, and a
                // null name becomes an empty string.
                years.Add(new FiscalYearItem
                {
                    Id = Convert.ToInt32(row[UiStrings.gC()], CultureInfo.InvariantCulture),
                    Name = Convert.ToString(row[UiStrings.gN()], CultureInfo.InvariantCulture) ?? string.Empty,
                    StartDate = Convert.ToDateTime(row[UiStrings.gX()], CultureInfo.InvariantCulture).Date,
                    EndDate = Convert.ToDateTime(row[UiStrings.gY()], CultureInfo.InvariantCulture).Date
                });
            }
            return years;
        }

        /// <summary>Rebuilds the year list and keeps the shown year; with none shown the year before the active one is picked.</summary>
        private void LoadYearsCombo()
        {
            if (_year == null) return;
            // The id to keep comes from the combo's current selection, then from the loaded year,
            // then 0, which means none.
            int keepId = (_year.SelectedItem as FiscalYearItem)?.Id ?? _loadedYear?.Id ?? 0;
            List<FiscalYearItem> years = LoadFiscalYearList();
            // The flag is set around the ItemsSource swap so OnYearSelectionChangedAsync returns
            // at once. The finally clears it even if the assignment throws.
            _suppressYearEvent = true;
            try { _year.ItemsSource = years; }
            finally { _suppressYearEvent = false; }
            // With no years, nothing is selected and only the button states are refreshed.
            if (years.Count == 0) { UpdateButtonStates(); return; }
            // A missing or stale id falls back to the year that FindActiveYear picks using the
            // active fiscal year setting. For example, keepId 7 in a list holding only ids 3 and 4
            // takes this fallback.
            if (keepId <= 0 || !years.Exists(y => y.Id == keepId))
                keepId = FindActiveYear(years, AppSettings2.Default.ActiveFiscalYearID).Id;
            SelectYear(keepId);
            UpdateButtonStates();
        }

        private BalancesSnapshot BuildBalancesSnapshot(int fiscalYearId, int centerId, bool canEdit)
        {
            // Runs on a worker thread and creates its own service instance instead of using
            // _service.
            var service = new OpeningBalanceJournalService();
            DataTable table = service.LoadBalancesSheet(fiscalYearId, centerId);
            PrepareBalanceRows(table);
            ResolveAccountIds(table, out HashSet<int> taxExpenseAccIds, out int legalReserveAccId);
            return new BalancesSnapshot
            {
                Table = table,
                State = service.LoadEditState(fiscalYearId, centerId, canEdit),
                StoredAsOf = GetLatestRowDate(table),
                TaxExpenseAccIds = taxExpenseAccIds,
                LegalReserveAccId = legalReserveAccId
            };
        }

        private async Task LoadYearAsync(FiscalYearItem year)
        {
            if (year == null) return;
            int centerId = _centerId;
            // CanSave is read here on the UI thread and passed into the worker as canEdit.
            bool canEdit = CanSave;
            SetBusy(true, null);
            try
            {
                // The snapshot is built off the UI thread, and ApplyLoadResult applies it after
                // the await resumes.
                BalancesSnapshot snapshot = await Task.Run(() => BuildBalancesSnapshot(year.Id, centerId, canEdit));
                ApplyLoadResult(year, snapshot);
            }
            catch (Exception ex)
            {
                // Failures go to HandleLoadError along with the requested year, and the finally
                // clears the busy state either way.
                HandleLoadError(year, ex);
            }
            finally { SetBusy(false, null); }
        }

        /// <summary>Reloads the loaded year so the grid shows what is stored after a failed operation.</summary>
        private Task RunAsync()
        {
            // With no year loaded there is nothing to reload, so a completed task is returned.
            return _loadedYear == null ? Task.CompletedTask : LoadYearAsync(_loadedYear);
        }

        private OpeningBalanceJournalService.PreClosingResolution ResolvePreClosingContext(DateTime asOf, int userId)
        {
            return new OpeningBalanceJournalService().ResolvePreClosingByAsOfDate(asOf);
        }

        /// <summary>Moves the balances stored on the session center to the general (company) level, then reloads.</summary>
        private async Task TransferCenterDraftToGeneralAsync()
        {
            // Skipped while busy, when no year is loaded, or at the general level, where _centerId
            // is 0 or less.
            if (_busy || _loadedYear == null || _centerId <= 0) return;
            int yearId = _loadedYear.Id;
            int fromCenterId = _centerId;
            int userId = AppSettings2.Default.CurrentUserID;
            SetBusy(true, null);
            try
            {
                await Task.Run(() => _service.TransferCenterDraftToGeneral(yearId, fromCenterId, userId));
                // Pending grid edits are discarded so that the reload shows only stored data.
                _rows.RejectChanges();
                await LoadYearAsync(_loadedYear);
            }
            catch (Exception ex)
            {
                // A failed transfer is reported without reloading the grid.
                MelroliaUiGuard.Report(ex, UiStrings.IKp(), UiStrings.aew(), UiStrings.IKQ(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error);
            }
            finally { SetBusy(false, null); }
        }

        private string DebitColumnName() => UiStrings.DebitColumn();

        private string CreditColumnName() => UiStrings.CreditColumn();

        private string AccountIdColumnName() => UiStrings.IdColumn();

        private async void OnYearSelectionChangedAsync(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressYearEvent) return;
            try
            {
                var year = _year.SelectedItem as FiscalYearItem;
                // Nothing happens when the year already loaded is reselected or when the control
                // is busy.
                if (year == null || _busy || (_loadedYear != null && _loadedYear.Id == year.Id)) return;
                // The shown year goes back to the loaded one when the user keeps the unsaved edits.
                if (!await HasUnsavedChangesAsync()) { if (_loadedYear != null) SelectYear(_loadedYear.Id); return; }
                await LoadYearAsync(year);
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.IkD(), UiStrings.aew(), UiStrings.IkD(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error);
            }
        }

        private async void OnLoadClickAsync(object sender, RoutedEventArgs e)
        {
            try { await ReloadSelectedYearAsync(); }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, UiStrings.IkD(), UiStrings.aew(), UiStrings.IkD(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error); }
        }

        // Save button: saves without approving.
        private async void OnSaveClickAsync(object sender, RoutedEventArgs e)
        {
            try { await ConfirmSaveAsync(false, false); }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, Messages.MessageTexts.aES(), UiStrings.aew(), Messages.MessageTexts.aET(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error); }
        }

        // Clear button: deletes the stored balances of the year.
        private async void OnClearClickAsync(object sender, RoutedEventArgs e)
        {
            try { await ClearBalancesAsync(); }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, Messages.MessageTexts.adh(), UiStrings.aew(), Messages.MessageTexts.adI(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error); }
        }

        // Approve button: saves, approves and reloads.
        private async void OnApproveClickAsync(object sender, RoutedEventArgs e)
        {
            try { await ConfirmSaveAsync(true, true); }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, Messages.MessageTexts.aEs(), UiStrings.aew(), Messages.MessageTexts.aET(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error); }
        }

        // Top "edit fixed assets" button: opens the asset register screen.
        private void OpenFixedAssetsMasterDataFromOpeningHost(object sender, RoutedEventArgs e)
        {
            try { RalveDor.AppForms.Home.DaqiqNavigationBridge.OpenKnownForm(_owner, RalveDor.AppForms.Home.ConstNavigationNames.AssetRegister); }
            catch (Exception ex) { FormKit.ShowError(this, L.T("الرصيد الافتتاحي"), ex.Message); }
        }

        // Ctrl+S saves, F5 reloads the selected year.
        private void OnKeyDownAsync(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+S is ignored. The click handlers
            // are called with null event args.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; OnSaveClickAsync(sender, null); }
            else if (e.Key == Key.F5) { e.Handled = true; OnLoadClickAsync(sender, null); }
        }

        /// <summary>
        /// Holds predicates for picking the active year and the years that end before it. The
        /// active field must be set before EndsBeforeActive is called.
        /// </summary>
        private sealed class ActiveYearFilter
        {
            public int activeFiscalYearId;
            public FiscalYearItem active;

            public bool IsActiveYear(FiscalYearItem year) => year.Id == activeFiscalYearId;

            /// <summary>
            /// The comparison is strict: a year ending the day before active.StartDate qualifies,
            /// but one ending on that date does not.
            /// </summary>
            public bool EndsBeforeActive(FiscalYearItem year) => year.EndDate < active.StartDate;
        }

        /// <summary>Holds one filter box and its placeholder; typing restarts the filter timer.</summary>
        private sealed class SearchInputHandlers
        {
            /// <summary>
            /// Owner gives access to the control's filter timer, row filter and grid.
            /// </summary>
            public OpeningBalanceControl Owner;
            public TextBox input;
            public TextBlock placeholder;

            public void OnInputTextChanged(object sender, TextChangedEventArgs e)
            {
                // The placeholder shows only while the box is empty.
                placeholder.Visibility = string.IsNullOrEmpty(input.Text) ? Visibility.Visible : Visibility.Collapsed;
                // Calling Stop and then Start restarts the countdown, so the timer fires only
                // after typing pauses for its interval.
                Owner._filterTimer.Stop();
                Owner._filterTimer.Start();
            }

            public void OnInputKeyDown(object sender, KeyEventArgs e)
            {
                // Enter stops the pending timer first, then applies the filter at once and moves
                // focus to the grid.
                if (e.Key != Key.Enter) return;
                Owner._filterTimer.Stop();
                Owner.ApplyRowFilter();
                Owner._grid.Focus();
                e.Handled = true;
            }
        }

        private sealed class ClickForwarder
        {
            public Action onClick;

            /// <summary>
            /// Does nothing when onClick is null.
            /// </summary>
            public void OnClickInvoke(object sender, RoutedEventArgs e) => onClick?.Invoke();
        }
    }
}
