using System;
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace ItemCatalog.Views
{
    internal sealed partial class RegReviewView : UserControl
    {
        /// <summary>
        /// Numeric values are fixed; nothing in the code shown converts them to or from integers.
        /// </summary>
        private enum DatePreset { Today = 0, ThisMonth = 1, ThisYear = 2 }

        // Filter events: the date pickers, the filter combos and the account lookup all reload through
        // RefreshDataAsync; the refresh and retry buttons do too, and the clear button resets the filters.
        private async void OnFromDateChanged(object sender, EventArgs e) { await RunFilterActionAsync(RefreshDataAsync, nameof(OnFromDateChanged)); }
        private async void OnToDateChanged(object sender, EventArgs e) { await RunFilterActionAsync(RefreshDataAsync, nameof(OnToDateChanged)); }
        private async void OnFilterChanged(object sender, EventArgs e) { await RunFilterActionAsync(RefreshDataAsync, nameof(OnFilterChanged)); }
        private async void ApplyFilterAsync() { await RunFilterActionAsync(RefreshDataAsync, nameof(ApplyFilterAsync)); }
        private async void OnRefreshButtonClick(object sender, RoutedEventArgs e) { await RunFilterActionAsync(RefreshDataAsync, nameof(OnRefreshButtonClick)); }
        private async void OnRetryClick(object sender, RoutedEventArgs e) { await RunFilterActionAsync(RefreshDataAsync, nameof(OnRetryClick)); }
        private async void OnClearFiltersClick(object sender, RoutedEventArgs e) { await RunFilterActionAsync(ResetFiltersAsync, nameof(OnClearFiltersClick)); }

        private async void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter applies the code filter at once instead of waiting for the debounce.
            if (e.Key != System.Windows.Input.Key.Enter) return;
            e.Handled = true;
            _textDebounce.Stop();
            await RunFilterActionAsync(RefreshDataAsync, nameof(OnSearchKeyDown));
        }

        private static async System.Threading.Tasks.Task RunFilterActionAsync(Func<System.Threading.Tasks.Task> action, string name)
        {
            try
            {
                await action();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, name, "inv_verify_mm"); }
        }

        private async System.Threading.Tasks.Task RefreshDataAsync()
        {
            // This skips reloads while filter controls are being set in code, so one batch of
            // changes does not trigger several queries.
            if (_suppressFilterEvents) return;
            _viewModel.DateFrom = _dpFrom.SelectedDate;
            _viewModel.DateTo = toDatePicker.SelectedDate;
            var accId = _cmbAccount.SelectedAccountId;
            // An account id of zero or less means no account filter.
            _viewModel.AccountId        = accId <= 0 ? (int?)null : accId;
            _viewModel.UserId           = _cmbUser.SelectedValue is int uid && uid > 0 ? uid : (int?)null;
            _viewModel.CenterId         = MelroliaCostCenterScope.EnforceNullable(_cmbCenter   != null && _cmbCenter.SelectedValue   is int cid && cid > 0 ? cid : (int?)null, "mo_x8k2");
            // Type ids start at 0, so 0 is a real filter here, unlike user and cost center, where
            // only positive ids count.
            _viewModel.RegType          = _cmbType.SelectedValue   is int tid && tid >= 0 ? tid : (int?)null;
            // -1 means no status is selected. StatusText is cleared first so an id with no match
            // in AllStatuses leaves the filter off instead of keeping the old text.
            int sv = _cmbStatus.SelectedValue is int ssv ? ssv : -1;
            _viewModel.StatusText = null;
            if (sv >= 0)
                foreach (var kv in RegTypePolicy.AllStatuses)
                    if (kv.Key == sv) { _viewModel.StatusText = kv.Value; break; }
            _viewModel.RegHeadCode   = (_txtCode.Text ?? string.Empty).Trim();
            // New filters can shrink the result set, so paging restarts at the first page.
            _viewModel.PageIndex     = 0;
            SavePreferences();
            await ReloadCurrentPageAsync();
        }

        private async System.Threading.Tasks.Task ReloadCurrentPageAsync()
        {
            _statusText.Text = "جاري تحميل حركات القيود…";
            await _viewModel.RefreshAsync();
        }

        // Paging buttons: first, previous, next (OnRefreshClick) and last page.
        private async void OnFirstPageClick(object sender, RoutedEventArgs e)
        {
            try
            {
                _viewModel.PageIndex = 0;
                await ReloadCurrentPageAsync();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, "OnWhatsAppClick", "inv_verify_mm"); }
        }

        private async void OnPreviousPageClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel.PageIndex > 0)
                    _viewModel.PageIndex--;
                await ReloadCurrentPageAsync();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, "OnDeleteClick", "inv_verify_mm"); }
        }

        private async void OnLastPageClick(object sender, RoutedEventArgs e)
        {
            try
            {
                _viewModel.PageIndex = Math.Max(0, _viewModel.PageCount - 1);
                await ReloadCurrentPageAsync();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, "OnExportClick", "inv_verify_mm"); }
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel.PageIndex < _viewModel.PageCount - 1)
                    _viewModel.PageIndex++;
                await ReloadCurrentPageAsync();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, "OnRefreshClick", "inv_verify_mm"); }
        }

        /// <summary>Host start: loads the lookups and the first page (as on load).</summary>
        public void InitializeAsync()
        {
            OnLoaded(this, EventArgs.Empty);
        }

        /// <summary>Reloads the current page, e.g. after a journal opened from here is closed.</summary>
        public async void ReloadAsync()
        {
            await RunFilterActionAsync(ReloadCurrentPageAsync, nameof(ReloadAsync));
        }

        private async void OnLoaded(object sender, EventArgs e)
        {
            try
            {
                // This runs on a worker thread so the UI stays responsive. Lookups are filled only
                // after it finishes.
                await System.Threading.Tasks.Task.Run<DataTable>(() => MelroliaLookupCacheService.GetAllSubAccountsUnfiltered(false));
                ReloadLookups();
                await ReloadCurrentPageAsync();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, "OnLoaded", "inv_verify_mm"); }
        }

        /// <summary>
        /// Because this is async void, any exception must be caught here or it would escape to the
        /// dispatcher.
        /// </summary>
        private async void QuickAddAccount(string typedText)
        {
            try
            {
                int createdId;
                using (var form = new RalveDor.AppForms.Accounts.FrmAccountQuickAddNew(null, null, typedText ?? string.Empty, false, null, 0, null))
                {
                    // If the dialog is cancelled or returns no valid id, the list and filters stay
                    // unchanged.
                    if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK || form.CreatedAccountId <= 0) return;
                    createdId = form.CreatedAccountId;
                }
                // The list is reloaded so it contains the new account, which is then selected and
                // applied as the filter.
                _cmbAccount.RefreshAndSelect(MelroliaLookupCacheService.GetAllSubAccountsUnfiltered(true), createdId);
                await RefreshDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "inv_verify_mm.quick_add_account", "mo_x8k2", entityName: "accounts");
                _toast.Show("تعذر إضافة الحساب.", false);
            }
        }

#if REGREVIEW_SELECTION_COPY // repeats OnGridSelectionChanged of RegReviewView.DetailsAndActions.cs, which also refreshes the action buttons; one copy is built
        private async void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RegRowViewModel row = SelectedRow;
            // Each selection gets a new version number. A response from an older selection is
            // dropped, so it can never overwrite the lines of the current row.
            int version = Interlocked.Increment(ref _detailsVersion);
            // Cancelling the previous load is best effort. An already disposed source is ignored.
            try { _detailsCts?.Cancel(); } catch (ObjectDisposedException) { }
            _detailsHeaderPanel.Children.Clear();
            _linesGrid.Columns.Clear();
            _linesGrid.ItemsSource = null;
            _detailsLinesSummary.Text = "";
            if (row == null) { _detailsStatus.Text = "حدد قيداً من الجدول لعرض تفاصيله."; return; }
            AppendDetailRows(row);
            _detailsStatus.Text = "جاري تحميل الأسطر…";
            CancellationTokenSource cts = new CancellationTokenSource();
            _detailsCts = cts;
            try
            {
                RegLinesDto dto = await new RegReviewReadService().GetRegLinesAsync(row.Dto.RegHeadId, cts.Token);
                // The selection changed while this load was running, so its result is stale.
                if (version != _detailsVersion) { return; }
                ShowRegLines(dto);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from superseded loads are neither logged nor shown.
                if (version != _detailsVersion) { return; }
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "inv_verify_mm.load_reg_lines", "mo_x8k2", entityName: "reg_head,reg_line");
                _detailsStatus.Text = "تعذّر تحميل الأسطر.";
            }
        }
#endif

        private async void OnColumnSorting(object sender, DataGridSortingEventArgs e)
        {
            try
            {
                // Marking the event handled stops the grid from sorting only the loaded page. The
                // sort is applied by the reload instead.
                e.Handled = true;
                string col = e.Column.SortMemberPath ?? "";
                // Columns missing from SortMap cannot be sorted, so clicking them does nothing.
                if (!SortMap.TryGetValue(col, out string apiField)) return;
                // Clicking the same column again flips the direction. A new column always starts
                // ascending.
                if (string.Equals(_viewModel.SortField, apiField, StringComparison.Ordinal))
                    _viewModel.SortDescending = !_viewModel.SortDescending;
                else { _viewModel.SortField = apiField; _viewModel.SortDescending = false; }
                foreach (DataGridColumn c in _grid.Columns) c.SortDirection = null;
                e.Column.SortDirection = _viewModel.SortDescending
                    ? System.ComponentModel.ListSortDirection.Descending
                    : System.ComponentModel.ListSortDirection.Ascending;
                _viewModel.PageIndex = 0;
                await ReloadCurrentPageAsync();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, "OnColumnSorting", "inv_verify_mm"); }
        }

        private async System.Threading.Tasks.Task MakePermanentAsync()
        {
            RegRowViewModel row = SelectedRow;
            // These checks fail silently. The command is simply not available in these states.
            if (_viewModel.IsBusy || row == null || Permission == null || !Permission.CanPost)
                return;

            if (Regs.IsPermanentStatus(row.Dto.StatusText))
            {
                _toast.Show("القيد ثابت بالفعل.", false);
                return;
            }

            if (!string.IsNullOrEmpty(row.Dto.BlockReason))
            {
                _toast.Show(row.Dto.BlockReason, false);
                return;
            }

            if (!MelroliaDialogs.Confirm(this,
                "تثبيت القيد",
                $"سيتم تثبيت القيد رقم ({row.RegHeadCode}).\nلن يُسمح بتعديله أو حذفه بعد التثبيت.",
                "تثبيت", "btn-melrolia-plum", false, false))
                return;

            try
            {
                var result = await _viewModel.MakePermanentAsync(row.Dto.RegHeadId);
                // The first attempt is made without approval. The call is repeated with approval
                // only after a supervisor PIN succeeds.
                if (!result.Success && result.RequiresNegativeCashApproval)
                {
                    if (!RalveDor.AppForms.UserAndLogin.FrmSupervisorPin.Require(
                        "هذا التثبيت سيجعل الصندوق سالباً:\r\n" +
                        result.NegativeCashDetails, null))
                    {
                        MelroliaDialogs.Warn(this, "موافقة مطلوبة", result.UserMessage, null);
                        return;
                    }

                    result = await _viewModel.MakePermanentAsync(row.Dto.RegHeadId, true);
                }
                _toast.Show(result.UserMessage, result.Success);
                // The page is reloaded only on success, so the row shows its new status.
                if (result.Success) await ReloadCurrentPageAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Accounting, "inv_verify_mm.h", "mo_x8k2", entityName: "reg_head");
                _toast.Show("تعذر تثبيت القيد.", false);
            }
        }
    }
}
