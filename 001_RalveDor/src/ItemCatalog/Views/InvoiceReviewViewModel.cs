/*
 * Holds the filter, sort and paging state for an invoice review screen, sends them as one query to
 * the read service, and rebuilds the observable row list from the returned page. Each search bumps
 * a shared version counter and cancels the previous token source, so only the latest request may
 * change rows, totals, errors or the busy flag. Callers set the filters and PageIndex first, then
 * call LoadPageAsync and react to ResultsChanged. Deletion and the settlement precheck are passed
 * straight to the command service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using RalveDor;
using RalveDor.Models;
using RalveDor.Permission;

namespace ItemCatalog.Views
{
    /// <summary>
    /// ViewModel لشاشة مراجعة الفواتير. يربط الفلاتر بخدمتَي القراءة والأوامر،
    /// ويحوّل صفوف <see cref="InvoiceReviewRowDto"/> إلى صفوف واجهة <see cref="InvoiceReviewRow"/>
    /// مع تمرير الفرز والترقيم إلى الخادم.
    /// </summary>
    internal sealed class InvoiceReviewViewModel : INotifyPropertyChanged
    {
        private readonly InvoiceReviewReadService _read;
        private readonly IInvoiceReviewCommandService _commands;

        private bool _isBusy;
        /// <summary>
        /// Incremented once per search. A result, an error or the busy reset is applied only while
        /// the captured version still equals this value.
        /// </summary>
        private int _requestVersion;
        /// <summary>
        /// Token source of the most recent search. Starting a new search cancels it.
        /// </summary>
        private CancellationTokenSource _cts;

        // الفلاتر الحالية.
        public DateTime? DateFrom;
        public DateTime? DateTo;
        public int? AccountId;
        public int? CashBoxId;
        public int? UserId;
        public int? InvoiceType;
        public int? PayType;
        public int? PaidStatus;
        public int? CenterId;
        public string InvoiceCode = Localization2.UiStrings.EmptyValueText();
        public string ReceiptNo = Localization2.UiStrings.EmptyValueText();
        public string CustomerName = Localization2.UiStrings.EmptyValueText();

        // الترتيب والترقيم الحالي.
        public string SortField = "date";
        public bool SortDescending = true;
        /// <summary>
        /// Zero-based page index. After each successful load it is replaced by the page index the
        /// server returned.
        /// </summary>
        public int PageIndex;
        public const int PageSize = 200;

        /// <summary>الصفوف المعروضة في الصفحة الحالية.</summary>
        public readonly ObservableCollection<InvoiceReviewRow> Rows = new ObservableCollection<InvoiceReviewRow>();

        /// <summary>إجماليات النتيجة الحالية.</summary>
        public InvoiceReviewTotalsDto Totals { get; private set; } = new InvoiceReviewTotalsDto();

        /// <summary>معرّفات الفواتير المسددة؛ تُعلَّم صفوفها عند إعادة بناء الصفحة.</summary>
        public readonly HashSet<int> TasdedIds = new HashSet<int>();

        public readonly Dictionary<int, InvoiceReviewRowDto> CheckedRows = new Dictionary<int, InvoiceReviewRowDto>();

        public InvoiceReviewViewModel(InvoiceReviewReadService read, IInvoiceReviewCommandService commands)
        {
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        }

        /// <summary>عدد الفواتير الكلي في النتيجة الحالية.</summary>
        public int TotalCount { get; private set; }

        /// <summary>عدد الصفحات، صفحة واحدة على الأقل.</summary>
        public int PageCount
        {
            // Ceiling division: a TotalCount of 401 gives (401 + 199) / 200 = 3 pages, and 0 gives
            // 0, which Math.Max raises to 1.
            get { return Math.Max(1, (TotalCount + PageSize - 1) / PageSize); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public string LastError { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action ResultsChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>يبني صلاحيات الحقول من سجل الصلاحية.</summary>
        public InvoiceReviewFieldAccess BuildFieldAccess(PermissionRecord permissionRecord)
        {
            // A null permission record yields CanViewCost = false.
            return new InvoiceReviewFieldAccess { CanViewCost = permissionRecord != null && permissionRecord.CanViewCost };
        }

        /// <summary>
        /// تنفيذ طلب البحث الكامل: يلغي الطلب السابق، ويطبّق نتائج الطلب الحالي فقط، ويتخطى
        /// النتائج غير الحديثة.
        /// </summary>
        public async Task LoadPageAsync(PermissionRecord permissionRecord)
        {
            // The version is captured before cancelling the previous search, so this call owns the
            // newest number.
            int version = Interlocked.Increment(ref _requestVersion);
            // The previous source may already be disposed, so that exception is swallowed and the
            // search goes ahead.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            CancellationTokenSource cts = new CancellationTokenSource();
            _cts = cts;

            IsBusy = true;
            LastError = null;
            try
            {
                PagedResult<InvoiceReviewRowDto> page = await _read.SearchAsync(new InvoiceReviewQuery
                {
                    DateFrom = DateFrom,
                    DateTo = DateTo,
                    AccountId = AccountId,
                    CashBoxId = CashBoxId,
                    UserId = UserId,
                    InvoiceType = InvoiceType,
                    PayType = PayType,
                    PaidStatus = PaidStatus,
                    CenterId = CenterId,
                    InvoiceCode = InvoiceCode,
                    ReceiptNo = ReceiptNo,
                    CustomerName = CustomerName,
                    SortField = SortField,
                    SortDescending = SortDescending,
                    PageIndex = PageIndex,
                    PageSize = PageSize
                }, BuildFieldAccess(permissionRecord), cts.Token);

                // A newer search started during the await. This result is dropped without touching
                // TotalCount, Totals, PageIndex or Rows.
                if (version != _requestVersion) return;

                TotalCount = page.TotalCount;
                // Totals come from the read service's LastTotals after the search, not from the
                // page. A null falls back to an empty DTO.
                Totals = _read.LastTotals ?? new InvoiceReviewTotalsDto();
                PageIndex = page.PageIndex;

                // إعادة بناء صفوف الصفحة.
                Rows.Clear();
                // The row numbers continue across pages. For example, PageIndex 2 with PageSize
                // 200 gives offset 400, so the first row is numbered 401.
                int offset = page.PageIndex * page.PageSize;
                for (int i = 0; i < page.Items.Count; i++)
                {
                    InvoiceReviewRow row = new InvoiceReviewRow(page.Items[i], offset + i + 1);
                    // Rows are only ever marked true here. Ids in TasdedIds carry the mark over to
                    // every rebuilt page that contains them.
                    if (TasdedIds.Contains(row.Dto.InvoiceId)) row.IsTasded = true;
                    Rows.Add(row);
                }
                ResultsChanged?.Invoke();
            }
            catch (OperationCanceledException)
            {
                // أُلغي البحث بطلب أحدث فلا رسالة.
            }
            catch (Exception ex)
            {
                // A failure from a superseded search is neither logged nor shown.
                if (version != _requestVersion) return;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "Invoice review search",
                    "InvoiceReviewDialog", null, "Invoice review search failed", null, null, null,
                    MelroliaErrorSeverity.Error);
                // ResultsChanged is raised after setting LastError so the view can show the
                // message in place of results.
                LastError = "تعذّر تحميل الفواتير.";
                ResultsChanged?.Invoke();
            }
            finally
            {
                // Only the newest request clears the flag, so an older search that finishes late
                // does not hide the busy state of a newer one.
                if (version == _requestVersion) IsBusy = false;
            }
        }

        /// <summary>يطلب حذف الفواتير من خدمة الأوامر.</summary>
        public Task<DeleteInvoicesResultDto> DeleteInvoicesAsync(IReadOnlyList<InvoiceDeleteTargetDto> targets)
        {
            // CancellationToken.None is passed, so this call is not tied to the search token
            // source.
            return _commands.DeleteAsync(targets, CancellationToken.None);
        }

        /// <summary>يمرر معرّفات الفواتير المختارة إلى خدمة الأوامر للتحقق المسبق من التسديد.</summary>
        public Task<SettlementPrecheckDto> PrecheckSettlementAsync(IReadOnlyList<int> invoiceIds)
        {
            // CancellationToken.None is passed here too, so cancelling a search does not cancel
            // the precheck.
            return _commands.PrecheckSettlementAsync(invoiceIds, CancellationToken.None);
        }
    }
}
