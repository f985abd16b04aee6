/*
 * Holds the filter, sort and paging state for the review screen, turns it into a query, and loads
 * one page of rows plus totals from the read service into an observable collection. RefreshAsync
 * is the only load path: it bumps a version counter and cancels the previous token before
 * awaiting, so only the newest call may change rows, totals, error text or the busy flag. Rows
 * whose id is in TasdedIds are marked again on every load. Deletion goes straight to the command
 * service, and listeners use ResultsChanged to redraw after a load succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using RalveDor;
using RalveDor.Models;
using Localization2;
using Messages;

namespace ItemCatalog.Views
{
    /// <summary>
    /// ViewModel سندبینی: فیلترها + صفحهٔ جاری + مجموعهٔ نمایش + تسدید.
    /// هر بار جستجو ⇒ درخواست تازه با CancellationToken؛ نتایج فقط در صورت آخر بودن
    /// درخواست (RequestVersion) روی UI اعمال می‌شوند. تسدید روی هر نتایج اعمال می‌شود.
    /// </summary>
    internal sealed class SanadReviewViewModel : INotifyPropertyChanged
    {
        private readonly SanadReviewReadService _read;
        private readonly ISanadReviewCommandService _commands;

        /// <summary>
        /// These filter inputs are plain fields, so changing them raises no PropertyChanged and has
        /// no effect until the next BuildQuery or RefreshAsync.
        /// </summary>
        public DateTime? DateFrom; public DateTime? DateTo;
        public int? AccountId, CashBoxId, UserId, CenterId, ShType;
        public string ShCode = UiStrings.EmptyValueText();
        public int? SettlementInvoiceId;
        public string EntrySource;
        public string SortField = UiStrings.DefaultSortField();
        public bool SortDescending = true;
        /// <summary>
        /// The caller sets the requested page here, but RefreshAsync then overwrites it with the
        /// page index the service returns.
        /// </summary>
        public int PageIndex;
        public const int PageSize = 200;

        public readonly ObservableCollection<SanadReviewRowViewModel> Rows = new ObservableCollection<SanadReviewRowViewModel>();
        public SanadReviewTotalsDto Totals { get; private set; } = new SanadReviewTotalsDto();

        /// <summary>شمارهٔ سندهای تسدید شده (بین صفحات پایدار می‌ماند).</summary>
        public readonly HashSet<int> TasdedIds = new HashSet<int>();
        public readonly Dictionary<int, SanadReviewRowDto> CheckedRows = new Dictionary<int, SanadReviewRowDto>();

        private bool _isBusy;
        private int _requestVersion;
        private CancellationTokenSource _cts;

        public SanadReviewViewModel(SanadReviewReadService read, ISanadReviewCommandService commands)
        {
            _read = read ?? throw new ArgumentNullException(UiStrings.ReadServiceParamName());
            _commands = commands ?? throw new ArgumentNullException(UiStrings.CommandServiceParamName());
        }

        public int TotalCount { get; private set; }
        /// <summary>
        /// Ceiling division with a floor of one: a TotalCount of 401 gives (401 + 199) / 200 = 3
        /// pages, and 0 gives 0, which Max raises to 1.
        /// </summary>
        public int PageCount => Math.Max(1, (TotalCount + PageSize - 1) / PageSize);
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                _isBusy = value;
                Raise(UiStrings.IsBusyPropertyName());
            }
        }

        internal void SetBusy(bool busy) { IsBusy = busy; }

        public string LastError { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action ResultsChanged;

        private void Raise(string n) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }

        public SanadReviewQuery BuildQuery(int pageIndex, int pageSize) => new SanadReviewQuery
        {
            DateFrom = DateFrom, DateTo = DateTo, AccountId = AccountId, CashBoxId = CashBoxId,
            UserId = UserId, CenterId = CenterId, ShType = ShType, ShCode = ShCode,
            SettlementInvoiceId = SettlementInvoiceId, EntrySource = EntrySource,
            SortField = SortField, SortDescending = SortDescending, PageIndex = pageIndex, PageSize = pageSize
        };

        /// <summary>جستجوی ناهمگام با لغو قبلی و حفاظ ریسپانتِ نتایج متأخر.</summary>
        public async Task RefreshAsync()
        {
            // The captured version is compared with the field after the await, so any later call
            // makes this one stale.
            int version = Interlocked.Increment(ref _requestVersion);
            // An ObjectDisposedException from the earlier source is swallowed so a new search can
            // always start.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            var cts = new CancellationTokenSource();
            _cts = cts;
            IsBusy = true;
            LastError = null;
            try
            {
                var page = await _read.SearchAsync(BuildQuery(PageIndex, PageSize), cts.Token);
                if (version != _requestVersion) return; // نتایج تازه‌تری رسیده

                TotalCount = page.TotalCount;
                // If the service has no totals, an empty totals object is used so Totals is never
                // null after a load.
                Totals = _read.LastTotals ?? new SanadReviewTotalsDto();
                PageIndex = page.PageIndex;
                Rows.Clear();
                // Row numbers run across pages: with page index 2 and size 200 the first row is
                // numbered 401.
                int start = page.PageIndex * page.PageSize;
                for (int i = 0; i < page.Items.Count; i++)
                {
                    var vm = new SanadReviewRowViewModel(page.Items[i], start + i + 1);
                    if (TasdedIds.Contains(vm.Dto.ShId)) vm.IsTasded = true; // پایداری تسدید
                    Rows.Add(vm);
                }
                ResultsChanged?.Invoke();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A stale failure is neither logged nor shown, so it cannot overwrite the state of
                // a newer search.
                if (version != _requestVersion) return;
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, MessageTexts.SanadReviewSearchSource(), UiStrings.SanadReviewSearchOperation(), null, MessageTexts.SanadReviewSearchDetails(), null, null, null, DaqiqErrorSeverity.Error);
                LastError = MessageTexts.SanadReviewSearchFailed();
                ResultsChanged?.Invoke();
            }
            finally
            {
                // Only the newest request clears the busy flag, so an older call that ends late
                // cannot hide the newer one's busy state.
                if (version == _requestVersion) IsBusy = false;
            }
        }

        /// <summary>حذف سندهای مشخص با دستور مشترک.</summary>
        public Task<DeleteSanadsResultDto> DeleteSanadsAsync(IReadOnlyList<SanadDeleteTargetDto> targets)
            => _commands.DeleteAsync(targets, CancellationToken.None);
    }
}
