/*
 * Loads one page of the item catalog from a read service and turns each result into a row view
 * model in Rows, using the public filter, sort and paging fields as the query. LoadRowsAsync may
 * be called again before an earlier call finishes. Each call takes a new version number and
 * cancels the earlier token, and only the latest call may publish rows or errors or clear IsBusy.
 * CheckedUnitToItemId is kept across loads, so a row whose unit id is already in it comes back
 * selected. Deletes go straight to the command service and leave Rows unchanged until the next
 * load.
 */
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace ItemCatalog.Views
{
    internal sealed class ItemCatalogViewModel : INotifyPropertyChanged
    {
        private readonly IItemCatalogReadService _read;
        private readonly IItemCatalogCommandService _commands;

        private bool _isBusy;
        /// <summary>
        /// Incremented on every load; a load whose captured value no longer matches has been
        /// superseded and must not change any state.
        /// </summary>
        private int _requestVersion;
        /// <summary>
        /// Token source of the most recent load, cancelled when a newer load starts.
        /// </summary>
        private CancellationTokenSource _cts;

        public ItemCatalogViewModel(IItemCatalogReadService read, IItemCatalogCommandService commands)
        {
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        }

        public int StoreId;
        public int? CategoryId;
        public int? ItemType;
        public bool? IsActive;
        public bool? HasStock;
        public ItemCatalogStockFilter StockFilter = ItemCatalogStockFilter.All;
        public string SearchText = string.Empty;
        public string SortField = "Id";
        public bool SortDescending = true;
        public int PageIndex;
        public int PageSize = 9;
        public int TotalCount { get; private set; }
        /// <summary>
        /// Ceiling division with a floor of one. For example, 20 items at size 9 give (20 + 8) / 9
        /// = 3 pages, zero items still give 1 page, and a PageSize of zero or less is treated as 1.
        /// </summary>
        public int PageCount { get { return Math.Max(1, (TotalCount + Math.Max(1, PageSize) - 1) / Math.Max(1, PageSize)); } }

        /// <summary>
        /// Maps checked item unit ids to their item ids; this class only reads it, and only to
        /// restore row selection after a load.
        /// </summary>
        public readonly Dictionary<int, int> CheckedUnitToItemId = new Dictionary<int, int>();
        public readonly ObservableCollection<ItemCatalogRowVm> Rows = new ObservableCollection<ItemCatalogRowVm>();

        public bool IsBusy
        {
            get { return _isBusy; }
            private set { _isBusy = value; Raise(nameof(IsBusy)); }
        }

        public string LastError { get; private set; }
        public CatalogTotalsDto Totals { get; private set; } = new CatalogTotalsDto();
        public event PropertyChangedEventHandler PropertyChanged;
        public event Action ResultsChanged;

        private void Raise(string p)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }

        /// <summary>
        /// Both flags come from the permission's cost flag and are false when no permission record
        /// is given.
        /// </summary>
        public ItemCatalogFieldAccess BuildFieldAccess(PermissionRecord p)
        {
            return new ItemCatalogFieldAccess
            {
                CanViewCost = p != null && p.CanViewCost,
                CanViewOperationalAccounts = p != null && p.CanViewCost
            };
        }

        public async Task LoadRowsAsync(PermissionRecord p)
        {
            int version = Interlocked.Increment(ref _requestVersion);
            // The earlier source may already be disposed, so that exception is ignored; cancelling
            // it lets the older search stop early.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            var cts = new CancellationTokenSource();
            _cts = cts;
            IsBusy = true;
            LastError = null;
            try
            {
                var query = new ItemCatalogQuery
                {
                    StoreId = StoreId,
                    CategoryId = CategoryId,
                    ItemType = ItemType,
                    IsActive = IsActive,
                    HasStock = HasStock,
                    StockFilter = StockFilter,
                    SearchText = SearchText,
                    SortField = SortField,
                    SortDescending = SortDescending,
                    PageIndex = PageIndex,
                    PageSize = PageSize
                };
                var page = await _read.SearchAsync(query, BuildFieldAccess(p), cts.Token);
                // A newer load started during the await, so this result is stale and is dropped
                // without touching Rows or the totals.
                if (version != _requestVersion) return;
                TotalCount = page.TotalCount;
                Totals = page.Totals ?? new CatalogTotalsDto();
                // Adopts the page index the service returned rather than the one requested, so
                // later paging starts from the page actually shown.
                PageIndex = page.PageIndex;
                Rows.Clear();
                // Row numbers run across pages: page index 2 with size 9 gives an offset of 18, so
                // the first row is numbered 19.
                int offset = page.PageIndex * page.PageSize;
                for (int i = 0; i < page.Items.Count; i++)
                {
                    var d = page.Items[i];
                    // Selection is matched by unit id, so a row checked on another page or before
                    // a reload shows as checked again.
                    bool sel = CheckedUnitToItemId.ContainsKey(d.ItemUnitId);
                    var vm = new ItemCatalogRowVm(d, offset + i + 1, sel);
                    Rows.Add(vm);
                }
                ResultsChanged?.Invoke();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from superseded loads are discarded; only the current load logs the
                // error, sets LastError and notifies listeners.
                if (version != _requestVersion) return;
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Inventory, RalveDor.Localization.MelroliaLocalizationCatalog.T("تعذر تحميل الكتالوج", "Could not load catalog"), nameof(LoadRowsAsync), null, RalveDor.Localization.MelroliaLocalizationCatalog.T("حدث خطأ أثناء تحميل الأصناف.", "An error occurred while loading items."), null, null, null, DaqiqErrorSeverity.Error);
                LastError = RalveDor.Localization.MelroliaLocalizationCatalog.T("تعذر تحميل الكتالوج.", "Could not load catalog.");
                ResultsChanged?.Invoke();
            }
            finally { if (version == _requestVersion) IsBusy = false; }
        }

        /// <summary>
        /// Runs without a cancellation token and does not refresh Rows; callers reload to show the
        /// change.
        /// </summary>
        public Task<DeleteItemResultDto> DeleteItem(int itemId) { return _commands.DeleteAsync(itemId, CancellationToken.None); }
        public Task<BulkDeleteItemsResultDto> DeleteItems(IReadOnlyList<int> ids) { return _commands.DeleteManyAsync(ids, CancellationToken.None); }
    }
}
