/*
 * Builds the transfer list's footer, loads filter lookups and list rows off the UI thread, and
 * drives the details pane for the selected transfer. Initialize runs once: it sets cost visibility
 * and button states, then starts the lookup load. RefreshAsync and ReloadRowsAsync turn the combo,
 * date and text filters into a TransferFilter and fetch rows through _service on a worker task.
 * They pass the rows to ShowRows, which rebuilds the collection view, restores sorting and
 * selection, and refreshes statistics, buttons and details. Flags such as _suppressFilterEvents,
 * _loading, _working and _shutdown gate handlers, buttons and late results, while _detailsVersion
 * and _detailsCts let only the newest details load write to the pane.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.MelroliaUi;
using RalveDor.Excel;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.PrintDocuments;
using RalveDor.Service.Export;
using static RalveDor.StoreTransfer;
using DevExpress.XtraPrinting;
using Microsoft.Win32;

namespace App.Transfers.Views
{
    internal sealed partial class TransferListView : UserControl
    {
        /// <summary>
        /// Creates the footer strip and keeps _footerText and _busyText in fields, so it must run
        /// before UpdateStatistics, SetLoading or SetWorking write to them. The hint is docked to
        /// the right edge and the count to the left edge. The busy text is added last with no dock,
        /// so it fills the middle space that remains.
        /// </summary>
        private System.Windows.FrameworkElement BuildFooter()
        {
            System.Windows.Controls.DockPanel foot = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(4, 7, 4, 0) };
            System.Windows.Controls.TextBlock hint = new System.Windows.Controls.TextBlock
            {
                Text = LN.Get(LK.LN_STORE_TR_GRID_HINT),
                Foreground = FormKit.MutedBrush(),
                FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.DockPanel.SetDock(hint, System.Windows.Controls.Dock.Right);
            foot.Children.Add(hint);
            // Starts with the zero-count text; UpdateStatistics overwrites it after each load.
            _footerText = new System.Windows.Controls.TextBlock
            {
                Text = LN.Get(LK.LN_STORE_TR_GRID_COUNT_ZERO),
                Foreground = FormKit.TextBrush(),
                FontSize = 12.4,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Left
            };
            System.Windows.Controls.DockPanel.SetDock(_footerText, System.Windows.Controls.Dock.Left);
            foot.Children.Add(_footerText);
            _busyText = new System.Windows.Controls.TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            foot.Children.Add(_busyText);
            return foot;
        }

        /// <summary>
        /// Runs at most once, and any call after shutdown returns at once. Cost visibility and
        /// buttons are set before data arrives. The width update is queued at Loaded priority so it
        /// runs after layout. The lookup load is started without awaiting, so Initialize returns
        /// before the filters are filled.
        /// </summary>
        public void Initialize()
        {
            if (_initialized || _shutdown) return;
            _initialized = true;
            SetCostVisible(CanViewCost());
            UpdateButtons();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(UpdateDetailsWidth));
            _ = LoadDataAsync();
        }

        /// <summary>
        /// Fetches fiscal years, users and stores on a worker task, then applies them after the
        /// await resumes on the caller's context. A failure is logged as a warning with a localized
        /// message, leaves the combos unchanged and is not rethrown. That matters because
        /// Initialize discards the returned task.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDataAsync()
        {
            try
            {
                LookupData meta = await System.Threading.Tasks.Task.Run(delegate { return _service.LoadFilterMeta(); });
                ApplyLookups(meta);
            }
            catch (System.Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.UNKNOWN, "TransferListView.LoadDataAsync",
                    PermissionPage.StoreTransfer, null, "load_filter_meta", null, LN.Get(LK.LN_STORE_TR_LOAD_FILTERS_FAILED), null, MelroliaErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Fills all four filter combos, each headed by an id-0 entry. _suppressFilterEvents stays
        /// set meanwhile, so setting ItemsSource and the selections does not start filter reloads.
        /// The finally block clears the flag even if a step throws.
        /// </summary>
        private void ApplyLookups(LookupData meta)
        {
            _suppressFilterEvents = true;
            try
            {
                _cmbFiscal.ItemsSource = BuildLookupList(LN.Get(LK.LN_STORE_TR_FILTER_ALL), meta.FiscalYears);
                _cmbCreator.ItemsSource = BuildLookupList(LN.Get(LK.LN_STORE_TR_FILTER_ALL), meta.Users);
                _cmbSource.ItemsSource = BuildLookupList(LN.Get(LK.LN_STORE_TR_FILTER_ALL), meta.Stores);
                _cmbDest.ItemsSource = BuildLookupList(LN.Get(LK.LN_STORE_TR_FILTER_ALL), meta.Stores);
                // The fiscal combo preselects the active fiscal year from settings only if that id
                // is among the loaded years; otherwise it selects id 0. Example: active id 7 with
                // loaded years 5 and 6 selects the id-0 entry.
                int active = GetActiveFiscalYearId();
                SelectById(_cmbFiscal,
                    System.Linq.Enumerable.Any(meta.FiscalYears, delegate(StoreListItem o) { return o.Id == active; }) ? active : 0);
                SelectById(_cmbCreator, 0);
                SelectById(_cmbSource, 0);
                SelectById(_cmbDest, 0);
            }
            finally
            {
                _suppressFilterEvents = false;
            }
        }

        /// <summary>
        /// Returns a new list whose first item is the id-0 entry carrying allText, followed by the
        /// given items in order. A null items argument yields just that entry. BuildFilter treats
        /// id 0 as no filter.
        /// </summary>
        private static System.Collections.Generic.List<StoreListItem> BuildLookupList(string allText, System.Collections.Generic.IEnumerable<StoreListItem> items)
        {
            System.Collections.Generic.List<StoreListItem> result = new System.Collections.Generic.List<StoreListItem>();
            result.Add(new StoreListItem { Id = 0, Name = allText });
            result.AddRange(items ?? System.Linq.Enumerable.Empty<StoreListItem>());
            return result;
        }

        /// <summary>
        /// Returns 0 for a null combo, for no selection, or for a selected item that is not a
        /// StoreListItem, so BuildFilter reads each of these as no filter.
        /// </summary>
        private static int GetSelectedId(System.Windows.Controls.ComboBox combo)
        {
            StoreListItem option = combo == null ? null : combo.SelectedItem as StoreListItem;
            return option == null ? 0 : option.Id;
        }

        /// <summary>
        /// Selects the first item whose Id equals id. With no match, or with an ItemsSource that is
        /// not a StoreListItem sequence, it falls back to index 0. That is the id-0 entry when the
        /// list came from BuildLookupList, or -1 when the combo is empty.
        /// </summary>
        private static void SelectById(System.Windows.Controls.ComboBox combo, int id)
        {
            System.Collections.Generic.IEnumerable<StoreListItem> items = combo.ItemsSource as System.Collections.Generic.IEnumerable<StoreListItem>;
            StoreListItem match = items == null ? null
                : System.Linq.Enumerable.FirstOrDefault(items, delegate(StoreListItem o) { return o.Id == id; });
            if (match != null) combo.SelectedItem = match;
            else combo.SelectedIndex = combo.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Reads the active fiscal year id from the application settings on every call.
        /// </summary>
        private static int GetActiveFiscalYearId()
        {
            return global::App.AppSettings2.Default.ActiveFiscalYearID;
        }

        /// <summary>
        /// Reloads rows with the current filters and keeps the selected transfer if it is still
        /// present. Unlike ReloadRowsAsync, it does not check _working first. If the view shut down
        /// while the worker ran, the rows are dropped, and finally still ends the loading state.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshAsync(bool userInitiated)
        {
            SetLoading(true);
            try
            {
                // The filter is built on the UI thread before the worker starts, so the worker
                // reads no controls.
                TransferFilter filter = BuildFilter();
                System.Collections.Generic.List<TransferListRow> rows = await System.Threading.Tasks.Task.Run(delegate { return _service.LoadList(filter); });
                if (_shutdown) return;
                ShowRows(rows, SelectedTransferId);
                _errorBar.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch (System.Exception ex)
            {
                // On failure the grid is emptied rather than left showing old rows. _loadedOnce is
                // set so that UpdateStatistics shows the empty state beside the error bar.
                _rows = new System.Collections.Generic.List<TransferListRow>();
                _grid.ItemsSource = null;
                _loadedOnce = true;
                UpdateStatistics();
                UpdateButtons();
                _errorText.Text = LN.Get(LK.LN_STORE_TR_LOAD_FAILED);
                _errorBar.Visibility = System.Windows.Visibility.Visible;
                LogError(ex, MelroliaErrorCategory.UNKNOWN, "TransferListView.load", "load");
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Ignores date changes made by code under _suppressFilterEvents. Otherwise it pulls the
        /// picked date into the fiscal range and restarts the filter debounce.
        /// </summary>
        private void OnFilterDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents) return;
            ClampDate(sender as System.Windows.Controls.DatePicker);
            RestartFilterDebounce();
        }

        /// <summary>
        /// Limits a picked date to the range in _fiscalRange; with no picker, no range or no date,
        /// nothing changes. A date after FiscalEnd becomes FiscalEnd, and one before FiscalStart
        /// becomes FiscalStart. The write-back is wrapped in _suppressFilterEvents so that the
        /// resulting change does not re-enter OnFilterDateChanged.
        /// </summary>
        private void ClampDate(System.Windows.Controls.DatePicker picker)
        {
            if (picker == null || _fiscalRange == null || !picker.SelectedDate.HasValue) return;
            // Only the date part is compared, so a time component alone never counts as a change.
            System.DateTime raw = picker.SelectedDate.Value.Date;
            System.DateTime clamped = raw;
            if (clamped < _fiscalRange.FiscalStart) clamped = _fiscalRange.FiscalStart;
            if (clamped > _fiscalRange.FiscalEnd) clamped = _fiscalRange.FiscalEnd;
            if (clamped == raw) return;
            _suppressFilterEvents = true;
            try { picker.SelectedDate = clamped; }
            finally { _suppressFilterEvents = false; }
        }

        /// <summary>
        /// Backspace or Delete in a filter combo resets it to its first item, which is the id-0
        /// entry for lists built by BuildLookupList. The key is marked handled even when the combo
        /// is empty.
        /// </summary>
        private void OnComboKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            System.Windows.Controls.ComboBox combo = sender as System.Windows.Controls.ComboBox;
            if (combo == null) return;
            if (e.Key != System.Windows.Input.Key.Back && e.Key != System.Windows.Input.Key.Delete) return;
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            e.Handled = true;
        }

        /// <summary>
        /// Does nothing while events are suppressed, before Initialize, or after shutdown. Stopping
        /// the timer before starting it restarts its wait, so a burst of filter changes leaves one
        /// pending tick.
        /// </summary>
        private void RestartFilterDebounce()
        {
            if (_suppressFilterEvents || !_initialized || _shutdown) return;
            _filterDebounce.Stop();
            _filterDebounce.Start();
        }

        /// <summary>
        /// Skips entirely while an operation holds _working. The selected id is saved in
        /// _pendingKeepId before loading so that ShowRows can reselect that transfer among the new
        /// rows. Errors are handled as in RefreshAsync, logged under the search operation instead.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadRowsAsync(bool userInitiated)
        {
            if (_working) return;
            _pendingKeepId = SelectedTransferId;
            SetLoading(true);
            try
            {
                TransferFilter filter = BuildFilter();
                System.Collections.Generic.List<TransferListRow> rows = await System.Threading.Tasks.Task.Run(delegate { return _service.LoadList(filter); });
                if (_shutdown) return;
                ShowRows(rows, _pendingKeepId);
                _errorBar.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch (System.Exception ex)
            {
                _rows = new System.Collections.Generic.List<TransferListRow>();
                _grid.ItemsSource = null;
                _loadedOnce = true;
                UpdateStatistics();
                UpdateButtons();
                _errorText.Text = LN.Get(LK.LN_STORE_TR_LOAD_FAILED);
                _errorBar.Visibility = System.Windows.Visibility.Visible;
                LogError(ex, MelroliaErrorCategory.UNKNOWN, "TransferListView.search", "search");
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Maps each control to a nullable criterion, where null means no filter: a blank transfer
        /// number after trimming, a negative _typeFilter or _statusFilter, or a combo id of 0 or
        /// below. Example: the source combo on the id-0 entry gives SourceStoreID null, and a store
        /// with id 3 gives 3. Dates pass through as picked, null included.
        /// </summary>
        private TransferFilter BuildFilter()
        {
            int source = GetSelectedId(_cmbSource);
            int dest = GetSelectedId(_cmbDest);
            int creator = GetSelectedId(_cmbCreator);
            int fiscal = GetSelectedId(_cmbFiscal);
            string trimmedNo = (_txtNo.Text ?? string.Empty).Trim();
            return new TransferFilter
            {
                TransferNo = trimmedNo.Length == 0 ? (string)null : trimmedNo,
                TransferType = (_typeFilter < 0) ? (int?)null : _typeFilter,
                SourceStoreID = source <= 0 ? (int?)null : source,
                DestStoreID = dest <= 0 ? (int?)null : dest,
                CreatedBy = creator <= 0 ? (int?)null : creator,
                Status = (_statusFilter < 0) ? (int?)null : _statusFilter,
                DateFrom = _dpFrom.SelectedDate,
                DateTo = _dpTo.SelectedDate,
                FiscalYearID = fiscal <= 0 ? (int?)null : fiscal
            };
        }

        /// <summary>
        /// Replaces the row list and wraps it in a new ListCollectionView filtered by
        /// MatchesQuickSearch. A new view starts with no sort descriptions, so the grid's sorts are
        /// copied first and re-added afterwards. Each column's sort arrow is then set from the
        /// first description matching its SortMemberPath, or cleared. Cost visibility is rechecked
        /// from the current permission on every load.
        /// </summary>
        private void ShowRows(System.Collections.Generic.List<TransferListRow> rows, int keepId)
        {
            _rows = rows ?? new System.Collections.Generic.List<TransferListRow>();
            _loadedOnce = true;
            SetCostVisible(CanViewCost());
            System.Collections.Generic.List<System.ComponentModel.SortDescription> sorts = _grid.Items.SortDescriptions.ToList();
            System.Windows.Data.ListCollectionView view = new System.Windows.Data.ListCollectionView(_rows)
            {
                Filter = MatchesQuickSearch
            };
            _view = view;
            _grid.ItemsSource = view;
            if (sorts.Count > 0)
            {
                foreach (System.ComponentModel.SortDescription sort in sorts) _grid.Items.SortDescriptions.Add(sort);
                foreach (System.Windows.Controls.DataGridColumn col in _grid.Columns)
                {
                    System.Collections.Generic.List<System.ComponentModel.SortDescription> mine = sorts.Where(delegate(System.ComponentModel.SortDescription sort) { return System.StringComparer.Ordinal.Equals(sort.PropertyName, col.SortMemberPath); }).ToList();
                    col.SortDirection = mine.Count > 0 ? mine[0].Direction : (System.Nullable<System.ComponentModel.ListSortDirection>)null;
                }
            }
            // Selection is restored before statistics, buttons and details are refreshed, because
            // the buttons and the details pane read the selected row.
            RestoreSelection(keepId);
            UpdateStatistics();
            UpdateButtons();
            ScheduleDetails(true);
        }

        /// <summary>
        /// Keeps every row when the term is empty. Otherwise a row matches when its SearchText
        /// contains _quickTerm under an ordinal, case-sensitive comparison. A row with null
        /// SearchText never matches a non-empty term.
        /// </summary>
        private bool MatchesQuickSearch(object item)
        {
            if (string.IsNullOrEmpty(_quickTerm)) return true;
            TransferListRow row = item as TransferListRow;
            return row != null && row.SearchText != null && row.SearchText.IndexOf(_quickTerm, System.StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Normalizes the trimmed quick text with TransferReportHelpers.NormalizeArabic and
        /// refilters the existing view without reloading. If the refilter hid the selected row,
        /// RestoreSelection tries that row's id. A hidden row is not in the view, so the selection
        /// lands on the first visible row.
        /// </summary>
        private void ApplyQuickSearch()
        {
            _quickTerm = TransferReportHelpers.NormalizeArabic((_txtQuick.Text ?? string.Empty).Trim());
            if (_view == null) return;
            TransferListRow previouslySelected = SelectedRow;
            _view.Refresh();
            if (SelectedRow == null) RestoreSelection(previouslySelected == null ? 0 : previouslySelected.TransferID);
            UpdateStatistics();
            UpdateButtons();
        }

        /// <summary>
        /// Picks the visible row whose TransferID equals keepId, otherwise the first visible row; a
        /// keepId of 0 or less goes straight to the first. With no view nothing changes, and with
        /// an empty view the selection is cleared. The chosen row is scrolled into view.
        /// </summary>
        private void RestoreSelection(int keepId)
        {
            TransferListRow target = null;
            if (_view != null && keepId > 0) target = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<TransferListRow>(_view), delegate(TransferListRow r) { return r.TransferID == keepId; });
            if (target == null && _view != null) target = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<TransferListRow>(_view));
            if (_view == null) return;
            _grid.SelectedItem = target;
            if (target != null) _grid.ScrollIntoView(target);
        }

        /// <summary>
        /// Returns the rows that pass the quick-search filter, in view order, as a new list; it is
        /// empty when no view exists yet.
        /// </summary>
        private System.Collections.Generic.List<TransferListRow> GetVisibleRows()
        {
            return _view == null ? new System.Collections.Generic.List<TransferListRow>() : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<TransferListRow>(_view));
        }

        /// <summary>
        /// Computes every statistic from the visible rows, so a quick search changes the counts and
        /// the quantity and cost totals. Each stat block is skipped when null. While a quick term
        /// is set, _countText shows the visible count out of all loaded rows. Example: with 120
        /// loaded rows and 8 matching, it shows 8, the of-text, 120, then the suffix.
        /// </summary>
        private void UpdateStatistics()
        {
            System.Collections.Generic.List<TransferListRow> rows = GetVisibleRows();
            int total = rows.Count;
            if (_statCount != null) _statCount.Text = total.ToString(AppFormatting.Int32Format, CultureInfo.InvariantCulture);
            if (_statDrafts != null) _statDrafts.Text = rows.Count(delegate(TransferListRow r) { return r.Status == (int)TransferStatus.Draft; }).ToString(AppFormatting.Int32Format, CultureInfo.InvariantCulture);
            if (_statPosted != null) _statPosted.Text = rows.Count(delegate(TransferListRow r) { return r.Status == (int)TransferStatus.Posted; }).ToString(AppFormatting.Int32Format, CultureInfo.InvariantCulture);
            if (_statQty != null) _statQty.Text = rows.Sum(delegate(TransferListRow r) { return r.TotalQty; }).ToString(AppFormatting.Qty3, CultureInfo.InvariantCulture);
            if (_statCost != null) _statCost.Text = MelroliaMoneyPrint.FormatBase(rows.Sum(delegate(TransferListRow r) { return r.TotalCost; }));
            _footerText.Text = LN.Get(LK.LN_STORE_TR_GRID_COUNT_PREFIX) + total.ToString(AppFormatting.Int32Format, CultureInfo.InvariantCulture);
            _countText.Text = string.IsNullOrEmpty(_quickTerm)
                ? string.Empty
                : (total.ToString(AppFormatting.Int32Format, CultureInfo.InvariantCulture) + LN.Get(LK.LN_STORE_TR_QUICK_OF) + _rows.Count.ToString(AppFormatting.Int32Format, CultureInfo.InvariantCulture) + LN.Get(LK.LN_STORE_TR_QUICK_SUFFIX));
            // The empty state replaces the grid only after a load has finished, so before the
            // first load the grid stays visible with zero rows.
            bool empty = _loadedOnce && total == 0;
            _grid.Visibility = empty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (_emptyState != null) _emptyState.Visibility = empty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Shows or hides the cost column by permission. The stats strip is rebuilt only when cost
        /// visibility differs from _statsShowCost, not on every call.
        /// </summary>
        private void SetCostVisible(bool canCost)
        {
            if (_costColumn != null) _costColumn.Visibility = canCost ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (_statsShowCost != canCost) RenderStats(canCost);
        }

        /// <summary>
        /// The grid's selected item as a row, or null when there is no grid, no selection, or an
        /// item of another type.
        /// </summary>
        private TransferListRow SelectedRow
        {
            get { return _grid == null ? null : _grid.SelectedItem as TransferListRow; }
        }

        private static PermissionRecord GetCurrentPermission()
        {
            return PermissionService.For(PermissionPage.StoreTransfer);
        }

        /// <summary>
        /// Returns false when no permission record exists for the transfer page.
        /// </summary>
        private static bool CanViewCost()
        {
            PermissionRecord perms = GetCurrentPermission();
            return perms != null && perms.CanViewCost;
        }

        /// <summary>
        /// Recomputes the toolbar and details buttons from permissions, the selection, _working and
        /// _loading. It returns early until _btnNew, _btnPrintList and _btnDetailsOpen exist. A
        /// missing permission record turns every permission off. Each tooltip names the first
        /// reason a button is disabled: missing permission, then no selected row.
        /// </summary>
        private void UpdateButtons()
        {
            if (_btnNew == null || _btnPrintList == null || _btnDetailsOpen == null) return;
            PermissionRecord perms = GetCurrentPermission();
            bool canView = perms != null && perms.CanView;
            bool canPrint = perms != null && perms.CanPrint;
            bool canPdf = perms != null && perms.CanExport;
            bool canNew = perms != null && perms.CanAdd;
            bool canDel = perms != null && perms.CanDelete;
            TransferListRow row = SelectedRow;
            bool hasRow = row != null;
            bool notBusy = !_working;
            bool rowsPresent = _view != null && _view.Count > 0;

            SetButtonState(_btnNew, notBusy && canNew, canNew ? LN.Get(LK.LN_STORE_TR_TT_NEW) : LN.Get(LK.LN_STORE_TR_NO_ADD_PERM));
            // The open buttons read as edit only for a draft in an open fiscal year when the user
            // has edit permission; otherwise they read as view. Either way, they are enabled by
            // view permission plus a selection.
            string openHeader = (hasRow && perms != null && perms.CanEdit && row.Status == (int)TransferStatus.Draft && !row.IsFiscalYearClosed)
                ? LN.Get(LK.LN_STORE_TR_BTN_EDIT)
                : LN.Get(LK.LN_STORE_TR_BTN_VIEW);
            string openTip = !canView ? LN.Get(LK.LN_STORE_TR_DENY_VIEW)
                : hasRow ? LN.Get(LK.LN_STORE_TR_TT_OPEN)
                : LN.Get(LK.LN_STORE_TR_SELECT_FIRST);
            _btnOpen.Content = openHeader; _btnDetailsOpen.Content = openHeader;
            SetButtonState(_btnOpen, notBusy && canView && hasRow, openTip);
            SetButtonState(_btnDetailsOpen, notBusy && canView && hasRow, openTip);

            string printTip = !canPrint ? LN.Get(LK.LN_STORE_TR_DENY_PRINT)
                : hasRow ? LN.Get(LK.LN_STORE_TR_TT_PRINT)
                : LN.Get(LK.LN_STORE_TR_SELECT_FIRST);
            SetButtonState(_btnPrint, notBusy && canPrint && hasRow, printTip);
            SetButtonState(_btnDetailsPrint, notBusy && canPrint && hasRow, printTip);
            SetButtonState(_btnPrintSettings, notBusy && canPrint,
                canPrint ? LN.Get(LK.LN_STORE_TR_TT_PRINT_SETTINGS) : LN.Get(LK.LN_STORE_TR_DENY_PRINT));

            string pdfTip = !canPdf ? LN.Get(LK.LN_STORE_TR_DENY_PDF)
                : hasRow ? LN.Get(LK.LN_STORE_TR_TT_PDF)
                : LN.Get(LK.LN_STORE_TR_SELECT_FIRST);
            SetButtonState(_btnPdf, notBusy && canPdf && hasRow, pdfTip);
            SetButtonState(_btnDetailsPdf, notBusy && canPdf && hasRow, pdfTip);

            // The list print, PDF and Excel buttons act on the visible rows, so they also need a
            // finished load and at least one visible row. Excel uses the export permission, as PDF
            // does.
            bool listReady = notBusy && !_loading && rowsPresent;
            SetButtonState(_btnPrintList, listReady && canPrint, !canPrint ? LN.Get(LK.LN_STORE_TR_DENY_PRINT) : LN.Get(LK.LN_STORE_TR_TT_LIST_PRINT));
            SetButtonState(_btnPdfList, listReady && canPdf, !canPdf ? LN.Get(LK.LN_STORE_TR_DENY_PDF) : LN.Get(LK.LN_STORE_TR_TT_LIST_PDF));
            SetButtonState(_btnExcel, listReady && canPdf, !canPdf ? LN.Get(LK.LN_STORE_TR_DENY_PDF) : LN.Get(LK.LN_STORE_TR_TT_LIST_EXCEL));

            // Delete blockers are checked in order: permission, selection, closed fiscal year,
            // then posted status. A draft in an open year yields null, which enables the button
            // with the normal tooltip. Example: a posted row in a closed year reports the
            // closed-year reason.
            string delBlocker = !canDel ? LN.Get(LK.LN_STORE_TR_DENY_DELETE)
                : !hasRow ? LN.Get(LK.LN_STORE_TR_SELECT_FIRST)
                : row.IsFiscalYearClosed ? LN.Get(LK.LN_STORE_TR_DENY_DELETE_CLOSED_YEAR)
                : (row.Status == (int)TransferStatus.Posted ? LN.Get(LK.LN_STORE_TR_DENY_DELETE_POSTED) : (string)null);
            SetButtonState(_btnDelete, notBusy && !_loading && delBlocker == null, delBlocker ?? LN.Get(LK.LN_STORE_TR_TT_DELETE));

            // Search needs view permission and no running operation; reset only needs no running
            // operation.
            _btnSearch.IsEnabled = canView && notBusy;
            _btnReset.IsEnabled = notBusy;
        }

        /// <summary>
        /// Skips null buttons so callers need not check each one.
        /// </summary>
        private static void SetButtonState(System.Windows.Controls.Button button, bool enabled, string tip)
        {
            if (button == null) return;
            button.IsEnabled = enabled;
            button.ToolTip = tip;
        }

        /// <summary>
        /// Tracks list loading separately from _working. The busy text is written only when no
        /// operation is running, so a loading message never replaces an operation's detail.
        /// </summary>
        private void SetLoading(bool loading)
        {
            _loading = loading;
            if (_progress != null) _progress.Visibility = loading ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (_busyText != null && !_working) _busyText.Text = loading ? LN.Get(LK.LN_APP_LOADING) : string.Empty;
            UpdateButtons();
        }

        /// <summary>
        /// Marks an operation as running and sets the wait cursor for the whole application. When
        /// the operation ends, the busy text falls back to the loading message if a load is still
        /// running.
        /// </summary>
        private void SetWorking(bool busy, string detail = null)
        {
            _working = busy;
            System.Windows.Input.Mouse.OverrideCursor = busy ? System.Windows.Input.Cursors.Wait : null;
            if (_busyText != null) _busyText.Text = busy ? (detail ?? LN.Get(LK.LN_APP_PROCESSING)) : (_loading ? LN.Get(LK.LN_APP_LOADING) : string.Empty);
            UpdateButtons();
        }

        private void ShowToast(string text)
        {
            _toast.Show(text, false);
        }

        /// <summary>
        /// Uses the same error bar as load failures; the text stays until HideError runs or a
        /// successful load collapses the bar.
        /// </summary>
        private void ShowError(string text)
        {
            _errorText.Text = text;
            _errorBar.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            _errorBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs one operation at a time: a call made while _working is set returns without running
        /// action. Exceptions from action are logged under the operation name and not rethrown. The
        /// finally block always clears _working and restores the cursor.
        /// </summary>
        private async System.Threading.Tasks.Task RunOperationAsync(System.Func<System.Threading.Tasks.Task> action, string operation)
        {
            if (_working) return;
            SetWorking(true, LN.Get(LK.LN_APP_PROCESSING));
            try { await action(); }
            catch (System.Exception ex) { LogError(ex, MelroliaErrorCategory.UNKNOWN, "TransferListView." + operation, operation); }
            finally { SetWorking(false); }
        }

        /// <summary>
        /// Logs at error severity for the transfer page. The localized failure message is passed
        /// only when details is given; without details, both are null.
        /// </summary>
        private static void LogError(System.Exception ex, MelroliaErrorCategory category, string source, string operation, string details = null)
        {
            MelroliaErrorHandling.TryLogException(ex, category, source,
                PermissionPage.StoreTransfer, null, operation, null, details == null ? null : LN.Get(LK.LN_STORE_TR_OPERATION_FAILED), details, MelroliaErrorSeverity.Error);
        }

        /// <summary>
        /// Walks up from the clicked element to its DataGridRow, using the visual tree for visuals
        /// and the logical tree for other elements. Clicks that pass a column header or scroll bar,
        /// or never reach a row, are ignored, so double-clicking those parts opens nothing.
        /// </summary>
        private void OnGridRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject cursor = e.OriginalSource as DependencyObject;
            while (cursor != null && !(cursor is DataGridRow))
            {
                if (cursor is DataGridColumnHeader || cursor is ScrollBar) return;
                cursor = (cursor is Visual || cursor is Visual3D) ? VisualTreeHelper.GetParent(cursor) : System.Windows.LogicalTreeHelper.GetParent(cursor);
            }
            if (cursor == null) return;
            e.Handled = true;
            EditSelectedTransfer();
        }

        /// <summary>
        /// Enter opens the selected transfer and is marked handled, so the grid does not also move
        /// to the next row.
        /// </summary>
        private void OnGridKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { e.Handled = true; EditSelectedTransfer(); }
        }

        /// <summary>
        /// Shows or hides the details pane together with its splitter and column limits. Before
        /// hiding, the current width is saved in _detailsWidth, so reopening restores it, but never
        /// below 420. Example: a pane dragged to 600 reopens at 600, while a saved 300 reopens at
        /// 420.
        /// </summary>
        private void SetDetailsVisible(bool show)
        {
            if (!show && _detailsVisible && _detailsColumn.ActualWidth > 0) _detailsWidth = _detailsColumn.ActualWidth;
            _detailsVisible = show;
            _detailsCard.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _splitter.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _detailsColumn.MinWidth = show ? 420.0 : 0.0;
            _detailsColumn.MaxWidth = show ? 900.0 : double.PositiveInfinity;
            _detailsColumn.Width = show ? new System.Windows.GridLength(System.Math.Max(420.0, _detailsWidth)) : new System.Windows.GridLength(0.0);
            _btnDetails.Background = show ? FormKit.SoftInfoBrush() : System.Windows.Media.Brushes.White;
            _btnDetails.BorderBrush = show ? FormKit.SoftInfoBorderBrush() : FormKit.LineBrush();
            _btnDetails.Foreground = show ? FormKit.PrimaryBrush() : FormKit.TextBrush();
            if (show) ScheduleDetails(true);
            else
            {
                // Hiding stops the debounce, bumps _detailsVersion and cancels _detailsCts. A load
                // already in flight then fails its checks and discards its result.
                _detailsDebounce.Stop();
                System.Threading.Interlocked.Increment(ref _detailsVersion);
                try { _detailsCts?.Cancel(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Loads details at once when immediate is true; otherwise it restarts the details debounce
        /// timer. Nothing happens while the pane is hidden or after shutdown.
        /// </summary>
        private void ScheduleDetails(bool immediate)
        {
            if (!_detailsVisible || _shutdown) return;
            _detailsDebounce.Stop();
            if (immediate) LoadDetailsAsync();
            else _detailsDebounce.Start();
        }

        /// <summary>
        /// Fills the details pane for the selected row. Each call cancels the previous token,
        /// creates a new one and takes a new version number. When the worker returns, its result is
        /// used only if the token is not cancelled, the version is still the newest and the same
        /// row is still selected, so an older, slower load never overwrites a newer one. Being
        /// async void, it catches its own exceptions.
        /// </summary>
        private async void LoadDetailsAsync()
        {
            TransferListRow row = SelectedRow;
            // With no selection, the header fields are cleared and a prompt is shown instead of
            // loading lines.
            if (row == null) { ShowDetails(null, false); SetDetailsStatus(LN.Get(LK.LN_STORE_TR_SELECT_TO_VIEW_DETAILS)); return; }
            System.Threading.CancellationTokenSource previousCts = _detailsCts;
            try { previousCts?.Cancel(); } catch (ObjectDisposedException) { }
            _detailsCts = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken token = _detailsCts.Token;
            int version = System.Threading.Interlocked.Increment(ref _detailsVersion);
            // The header fields come from the row already in memory, so they show before the lines
            // arrive.
            ShowDetails(row, CanViewCost());
            SetDetailsStatus(LN.Get(LK.LN_STORE_TR_DETAILS_LOADING));
            try
            {
                System.Threading.Thread.Sleep(50);
                if (token.IsCancellationRequested) return;
                DataTable lines = await System.Threading.Tasks.Task.Run(delegate { return _service.LoadLineDetails(row.TransferID); });
                // CompareExchange with equal values serves as an atomic read of _detailsVersion.
                if (token.IsCancellationRequested || version != System.Threading.Interlocked.CompareExchange(ref _detailsVersion, 0, 0) || !ReferenceEquals(SelectedRow, row)) return;
                _detailsGrid.ItemsSource = lines.DefaultView;
                _grid.RowDetailsVisibilityMode = System.Windows.Controls.DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
                System.Windows.Data.CollectionViewSource.GetDefaultView(_grid.ItemsSource).MoveCurrentTo(row);
                // Zero lines shows the no-lines status; otherwise the line count is formatted into
                // the localized count text.
                if (lines.Rows.Count == 0) SetDetailsStatus(LN.Get(LK.LN_STORE_TR_NO_LINES));
                else SetDetailsStatus(string.Format(CultureInfo.InvariantCulture, LN.Get(LK.LN_STORE_TR_DETAILS_LINE_COUNT_FORMAT), lines.Rows.Count.ToString(CultureInfo.InvariantCulture)));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { SetDetailsStatus(LN.Get(LK.LN_STORE_TR_DETAILS_LOAD_FAILED)); LogError(ex, MelroliaErrorCategory.UNKNOWN, "TransferListView.details", "details"); }
        }

        /// <summary>
        /// Null or empty text hides the status line instead of showing it blank.
        /// </summary>
        private void SetDetailsStatus(string text)
        {
            _detailsStatus.Text = text ?? string.Empty;
            _detailsStatus.Visibility = string.IsNullOrEmpty(text) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the header grid from scratch; clearing children and rows first means a null row
        /// leaves it empty. Fields sit in label/value pairs at columns 0-1 and 2-3 across rows 0 to
        /// 4. The last pair shows the cost total with cost permission, and the quantity total
        /// otherwise.
        /// </summary>
        private void ShowDetails(TransferListRow row, bool showCost)
        {
            _detailsInfo.Children.Clear();
            _detailsInfo.RowDefinitions.Clear();
            if (row == null) return;
            AddDetailRow(0, 0, LN.Get(LK.LN_STORE_TR_F_NO), row.TransferNo);
            AddDetailRow(0, 2, LN.Get(LK.LN_APP_DATE), row.TransferDateText);
            AddDetailRow(1, 0, LN.Get(LK.LN_STORE_TR_DET_FC_TYPE), row.TransferTypeName);
            AddDetailRow(1, 2, LN.Get(LK.LN_STORE_TR_DET_FC_STATUS), row.StatusText);
            AddDetailRow(2, 0, LN.Get(LK.LN_STORE_TR_DET_FROM) , row.SourceStoreName);
            AddDetailRow(2, 2, LN.Get(LK.LN_STORE_TR_DET_TO), row.DestStoreName);
            AddDetailRow(3, 0, LN.Get(LK.LN_STORE_TR_DET_CREATOR), row.CreatedByName);
            AddDetailRow(3, 2, LN.Get(LK.LN_APP_DATETIME), row.CreatedAtText);
            AddDetailRow(4, 0, LN.Get(LK.LN_STORE_TR_DET_FISCAL), row.FiscalStatusText);
            if (showCost) AddDetailRow(4, 2, LN.Get(LK.LN_STORE_TR_DET_COST_TOTAL), row.TotalCostText);
            else AddDetailRow(4, 2, LN.Get(LK.LN_STORE_TR_DET_QTY_TOTAL), row.TotalQty.ToString(AppFormatting.Qty3, CultureInfo.InvariantCulture));
            // When not blank, the notes take row 5, with the value spanning columns 1 to 3. The
            // value is wrapped, capped at 40 pixels and trimmed, and its tooltip holds the full
            // text.
            if (!string.IsNullOrWhiteSpace(row.Notes))
            {
                // AddDetailRow has already created rows 0 to 4, so this one Add creates index 5.
                _detailsInfo.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                System.Windows.Controls.TextBlock noteLabel = CreateDetailLabel(LN.Get(LK.LN_STORE_TR_DET_NOTES));
                System.Windows.Controls.Grid.SetRow(noteLabel, 5);
                _detailsInfo.Children.Add(noteLabel);
                System.Windows.Controls.TextBlock noteValue = new System.Windows.Controls.TextBlock { Text = row.Notes, Foreground = FormKit.TextBrush(), FontSize = 12, TextWrapping = System.Windows.TextWrapping.Wrap, MaxHeight = 40, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(0, 2, 0, 2), TextAlignment = System.Windows.TextAlignment.Left, ToolTip = row.Notes };
                System.Windows.Controls.Grid.SetRow(noteValue, 5);
                System.Windows.Controls.Grid.SetColumn(noteValue, 1);
                System.Windows.Controls.Grid.SetColumnSpan(noteValue, 3);
                _detailsInfo.Children.Add(noteValue);
            }
        }

        /// <summary>
        /// Adds row definitions until index row exists, then places the label at col and the value
        /// at col + 1. A blank value shows a localized placeholder. The shown text is also the
        /// tooltip, because the value may be trimmed with an ellipsis.
        /// </summary>
        private void AddDetailRow(int row, int col, string label, string value)
        {
            while (_detailsInfo.RowDefinitions.Count <= row) _detailsInfo.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            System.Windows.Controls.TextBlock keyBlock = CreateDetailLabel(label);
            System.Windows.Controls.Grid.SetRow(keyBlock, row); System.Windows.Controls.Grid.SetColumn(keyBlock, col);
            _detailsInfo.Children.Add(keyBlock);
            string shown = string.IsNullOrWhiteSpace(value) ? LN.Get(LK.LN_STORE_TR_DET_EMPTY_VALUE) : value;
            System.Windows.Controls.TextBlock valueBlock = new System.Windows.Controls.TextBlock { Text = shown, Foreground = FormKit.TextBrush(), FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 2, 14, 2), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, TextAlignment = System.Windows.TextAlignment.Left, ToolTip = shown };
            System.Windows.Controls.Grid.SetRow(valueBlock, row); System.Windows.Controls.Grid.SetColumn(valueBlock, col + 1);
            _detailsInfo.Children.Add(valueBlock);
        }

        /// <summary>
        /// Builds the muted label style shared by the field labels and the notes label.
        /// </summary>
        private static System.Windows.Controls.TextBlock CreateDetailLabel(string text)
        {
            return new System.Windows.Controls.TextBlock { Text = text, Foreground = FormKit.MutedBrush(), FontSize = 12, Margin = new System.Windows.Thickness(0, 2, 8, 2), TextAlignment = System.Windows.TextAlignment.Left };
        }
    }
}
