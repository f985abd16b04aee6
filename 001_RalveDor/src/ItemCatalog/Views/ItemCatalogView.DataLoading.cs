/*
 * Loads and refreshes the item catalog view. Most paths end in ReloadCatalogAsync, which refuses
 * to load when no store is chosen while inventory is present, and otherwise passes the current
 * permission to viewModel.LoadRowsAsync. Paging, view-mode switching, quick-add and filter changes
 * adjust view-model state before calling it. LoadInspector fetches details for the selected row
 * using a version counter and cancellation, so only the newest selection's result is shown. The
 * shared _suppressFilterEvents flag keeps programmatic combo changes in ApplyViewModeAsync from
 * running ApplyFiltersFromUiAsync.
 */
namespace ItemCatalog.Views {
    using RalveDor;
    using RalveDor.AppForms.Common;
    using RalveDor.AppForms.Items;
    using RalveDor.AppForms.WpfNative;
    using RalveDor.AppReports.Common;
    using RalveDor.AppReports.Items;
    using RalveDor.Classes;
    using RalveDor.Classes.Repositories.AppData;
    using RalveDor.Domain.Reports.Contracts;
    using RalveDor.Models;
    using RalveDor.Presentation.Wpf;
    using Messages;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    internal sealed partial class ItemCatalogView : System.Windows.Controls.UserControl {
        private async System.Threading.Tasks.Task ReloadCatalogAsync() {
            // A store id of zero or less while inventory exists means no store is selected, so
            // only a status message is shown and no rows are requested.
            if (viewModel.StoreId <= 0 && HasInventory) { _statusText.Text = Messages.MessageTexts.aLc(); return; }
            _statusText.Text = Localization2.UiStrings.iaa();
            await viewModel.LoadRowsAsync(CurrentPermission);
        }
        private async System.Threading.Tasks.Task LoadPageAsync(int pageIndex) {
            // Clamps the requested page into range: with PageCount 4, a request for 7 becomes 3
            // and -2 becomes 0; PageCount 0 gives a maximum of 0.
            int pages_max = System.Math.Max(0, viewModel.PageCount - 1);
            viewModel.PageIndex = System.Math.Max(0, System.Math.Min(pageIndex, pages_max));
            await ReloadCatalogAsync();
        }
        private async void LoadInspector() {
            ItemCatalogRowVm row = SelectedRow;
            // Each call takes a new version number; a request whose version no longer matches
            // _inspectorVersion after its await discards its result or error.
            int version = System.Threading.Interlocked.Increment(ref _inspectorVersion);
            try {
                // Cancels the previous inspector request; an ObjectDisposedException from that
                // source is tolerated so the new load still proceeds.
                _inspectorCts?.Cancel();
            }
            catch (ObjectDisposedException) {
            }
            _detailsPanel.Children.Clear();
            if (row == null) { _detailsStatus.Text = Messages.MessageTexts.akv(); return; }
            _detailsStatus.Text = Messages.MessageTexts.akW();
            // A fresh token source per request is stored so the next selection can cancel this
            // one.
            CancellationTokenSource cts = new CancellationTokenSource();
            _inspectorCts = cts;
            try {
                ItemInspectorDto inspector = await new ItemCatalogReadService().GetInspectorAsync(row.Dto.ItemId, row.Dto.ItemUnitId, viewModel.StoreId, viewModel.BuildFieldAccess(CurrentPermission), cts.Token);
                // A newer selection may have started while awaiting, so a stale result is dropped
                // instead of overwriting the panel.
                if (version != _inspectorVersion) { return; }
                ShowInspector(inspector);
            }
            catch (OperationCanceledException) {
            }
            catch (Exception ex) {
                // Only the current request logs the failure and updates the status text; a
                // cancelled request ends quietly in the catch above.
                if (version != _inspectorVersion) { return; }
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Messages.MessageTexts.akw(), Localization2.UiStrings.aGM(),
                    null, Messages.MessageTexts.akX(), null, null, null, MelroliaErrorSeverity.Error);
                _detailsStatus.Text = Messages.MessageTexts.akx();
            }
        }
        private async System.Threading.Tasks.Task QuickAddItemAsync() {
            // Skipped while the view model is busy, so no dialog opens over a load in progress.
            if (viewModel.IsBusy) { return; }
            FrmQuickAddItem.QuickItemResult result = FrmQuickAddItem.OpenQuickAdd(System.Windows.Forms.Form.ActiveForm, Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.EmptyValueText());
            // Caches are invalidated and the catalog reloaded only when the dialog reports an item
            // was actually added.
            if (result is not null && result.Added) {
                ItemCatalogReadService.InvalidateStoreKpiCache();
                MelroliaCacheInvalidationService.MarkItemsDirty(Messages.MessageTexts.akY());
                _toast.Show(Messages.MessageTexts.aky() + result.ItemName + Localization2.UiStrings.FGK(), true);
                await ReloadCatalogAsync();
            }
        }
        private async System.Threading.Tasks.Task ApplyViewModeAsync(bool cardMode) {
            if (_isCardViewMode == cardMode) { return; }
            _isCardViewMode = cardMode;
            ApplyViewModeStyles();
            // Card mode shows 9 items per page, list mode 50.
            int preferred = _isCardViewMode ? 9 : 50;
            if (_cmbPageSize != null) {
                // Setting SelectedValue may fire the filter handler; the flag makes it return
                // early, and finally clears it even if the assignment throws.
                _suppressFilterEvents = true;
                try {
                    _cmbPageSize.SelectedValue = preferred; }
                finally {
                    _suppressFilterEvents = false;
                }
            }
            viewModel.PageSize = preferred;
            // Page index resets because the old index may be past the end under the new page size.
            viewModel.PageIndex = 0;
            await ReloadCatalogAsync();
        }
        private async System.Threading.Tasks.Task<List<ItemCatalogRowDto>> GetExportRowsAsync(MelroliaExportRange range) {
            List<ItemCatalogRowDto> rows = [];
            // The current page reuses already loaded rows without querying again.
            if (range == MelroliaExportRange.CurrentPage) {
                foreach (ItemCatalogRowVm row in viewModel.Rows) {
                    rows.Add(row.Dto);
                }
                return rows;
            }
            ItemCatalogReadService reader = new ItemCatalogReadService();
            if (range == MelroliaExportRange.Checked) {
                // Keys are unit ids; non-positive ids are dropped and duplicates removed, and the
                // page size equals the id count so one query returns them all.
                List<int> unit_ids = viewModel.CheckedUnitToItemId.Keys.Where(id => id > 0).Distinct().ToList();
                if (unit_ids.Count == 0) { return rows; }
                PagedResult<ItemCatalogRowDto> selected = await reader.SearchAsync(new ItemCatalogQuery {
                    StoreId = viewModel.StoreId, ItemUnitIds = unit_ids, SortField = viewModel.SortField, SortDescending = viewModel.SortDescending, PageIndex = 0, PageSize = System.Math.Max(1, unit_ids.Count),
                }, viewModel.BuildFieldAccess(CurrentPermission));
                rows.AddRange(selected.Items);
            } else {
                // All matching rows are fetched 500 at a time. With TotalCount 1200, pages 0 and 1
                // are full and page 2 returns 200, ending the loop; with TotalCount 1000, the
                // check after page 1 stops without an empty third request.
                for (int page = 0; ; page++) {
                    PagedResult<ItemCatalogRowDto> result = await reader.SearchAsync(new ItemCatalogQuery {
                        StoreId = viewModel.StoreId, CategoryId = viewModel.CategoryId, ItemType = viewModel.ItemType, IsActive = viewModel.IsActive, HasStock = viewModel.HasStock, StockFilter = viewModel.StockFilter, SearchText = viewModel.SearchText, SortField = viewModel.SortField, SortDescending = viewModel.SortDescending, PageIndex = page, PageSize = 500,
                    }, viewModel.BuildFieldAccess(CurrentPermission));
                    rows.AddRange(result.Items);
                    if (result.Items.Count < 500 || (page + 1) * 500 >= result.TotalCount) { break; }
                }
            }
            return rows;
        }
        /// <summary>
        /// Wrapper for callers that cannot await; exceptions are reported here because an async
        /// void method cannot pass them to its caller.
        /// </summary>
        internal async void ReloadCatalog() {
            try {
                await ReloadCatalogAsync();
            }
            catch (Exception ex) {
                MelroliaUiGuard.Report(ex, Messages.MessageTexts.aLb(), Messages.MessageTexts.aLC(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }
        private async void RefreshFiltersAndCatalog() {
            try {
                PopulateFilters();
                // Filters are repopulated first, then the same no-store check as
                // ReloadCatalogAsync sets the status and skips the reload.
                if (viewModel.StoreId <= 0 && HasInventory) { _statusText.Text = Messages.MessageTexts.aLc(); return; }
                await ReloadCatalogAsync();
            }
            catch (Exception ex) {
                MelroliaUiGuard.Report(ex, Messages.MessageTexts.aJN(), Messages.MessageTexts.aLC(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }
        private async System.Threading.Tasks.Task ApplyFiltersFromUiAsync() {
            if (_suppressFilterEvents) { return; }
            // Combo values map to filters: a non-int store gives 0, a category of 0 or less and a
            // negative type give null, and active is null when negative, true for 1, false
            // otherwise.
            viewModel.StoreId = _cmbStore.SelectedValue is int s ? s : 0;
            viewModel.CategoryId = _cmbCategory.SelectedValue is int c && c > 0 ? c : null;
            viewModel.ItemType = _cmbType.SelectedValue is int t && t >= 0 ? t : null;
            viewModel.IsActive = _cmbActive.SelectedValue is int a && a >= 0 ? a == 1 : null;
            int stock_code = _cmbStock.SelectedValue is int sf ? sf : -1;
            // Stock codes not defined in ItemCatalogStockFilter fall back to -1.
            viewModel.StockFilter = (ItemCatalogStockFilter)(Enum.IsDefined(typeof(ItemCatalogStockFilter), stock_code) ? stock_code : -1);
            viewModel.HasStock = null;
            HighlightKpiCard(viewModel.StockFilter, viewModel.IsActive);
            // Any filter change returns to the first page before reloading.
            viewModel.PageIndex = 0; await ReloadCatalogAsync();
        }

        private struct ColumnVisibility {
            public bool hasInv;
            public bool showCost;
        }
    }
}
