/*
 * Two view models back a paged review grid. RegReviewViewModel holds filter, sort and paging
 * fields. RefreshAsync copies those fields into a RegReviewQuery, sends it to the read service and
 * wraps each returned item in a RegRowViewModel that carries a row number counted across all
 * pages. Callers set the fields, await RefreshAsync and then read Rows, TotalCount, Totals and
 * LastError when ResultsChanged fires. Delete, line loading and make-permanent requests go
 * straight to the services with no cancellation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace ItemCatalog.Views
{
    /// <summary>
    /// Presentation wrapper for one result row; its data properties read through to the DTO given
    /// at construction.
    /// </summary>
    internal sealed class RegRowViewModel : INotifyPropertyChanged
    {
        private readonly RegReviewRowDto _dto;
        private bool _isTasded;

        public RegRowViewModel(RegReviewRowDto dto, int rowNumber)
        {
            _dto = dto;
            // RowNumber is the one-based position over the whole result set, supplied by
            // RefreshAsync, not the index within Rows.
            RowNumber = rowNumber;
        }

        public RegReviewRowDto Dto => _dto;

        public int RowNumber { get; }

        public string RegHeadCode => _dto.RegHeadCode;
        public string CreatedDateText => MelroliaFormats.FormatDate(_dto.CreatedDate, Localization2.UiStrings.EmptyValueText());
        public string RegTypeName => _dto.RegTypeName;
        public string StatusText => _dto.StatusText;
        public string UserName => _dto.UserName;
        /// <summary>
        /// Null, empty or whitespace-only approver names show the shared empty marker instead.
        /// </summary>
        public string ApproverName => string.IsNullOrWhiteSpace(_dto.ApproverName) ? Localization2.UiStrings.EmptyMarker() : _dto.ApproverName;
        public string Notes => _dto.Notes;
        public decimal TotalDebit => _dto.TotalDebit;
        public decimal TotalCredit => _dto.TotalCredit;
        public decimal TotalDebitFC => _dto.TotalDebitFC;
        public decimal TotalCreditFC => _dto.TotalCreditFC;
        public string CurrencyCode => _dto.CurrencyCode;
        /// <summary>
        /// Closed rows show a fixed label; open rows show the shared empty-value text.
        /// </summary>
        public string ClosedText => _dto.IsClosed ? "┘Е╪║┘Д┘В" : Localization2.UiStrings.EmptyValueText();
        public bool IsUnbalanced => _dto.IsUnbalanced;

        /// <summary>
        /// Collects up to three parts: the creation date and time if present, a debit-versus-credit
        /// message with both totals in N2 format if unbalanced, and the block reason if non-empty.
        /// It returns null when no part applies. Example: an unbalanced row with debit 100 and
        /// credit 90, no date and no reason yields one part showing 100.00 and 90.00 in
        /// current-culture N2 form.
        /// </summary>
        public string RowToolTip
        {
            get
            {
                var parts = new List<string>();
                if (_dto.CreatedDate.HasValue)
                    parts.Add("╪е┘Ж╪┤╪з╪б: " + MelroliaFormats.FormatDateTime(_dto.CreatedDate.Value));
                if (_dto.IsUnbalanced)
                    parts.Add("╪─┘К┘Ж " + _dto.TotalDebit.ToString("N2") + " тЙа ╪п╪з╪ж┘Ж " + _dto.TotalCredit.ToString("N2"));
                if (!string.IsNullOrEmpty(_dto.BlockReason))
                    parts.Add(_dto.BlockReason);
                return parts.Count > 0 ? string.Join(" тАв ", parts) : null;
            }
        }

        public bool IsTasded
        {
            get => _isTasded;
            set
            {
                // Setting the current value again raises no PropertyChanged event.
                if (_isTasded == value) return;
                _isTasded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTasded)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    internal sealed class RegReviewViewModel : INotifyPropertyChanged
    {
        private readonly RegReviewReadService _read;
        private readonly IRegReviewCommandService _commands;
        private bool _isBusy;
        /// <summary>
        /// Bumped on every RefreshAsync call; a call whose captured version no longer matches this
        /// value has been superseded.
        /// </summary>
        private int _requestVersion;
        /// <summary>
        /// Source for the most recent search; each refresh cancels the previous one before
        /// replacing it.
        /// </summary>
        private CancellationTokenSource _cts;

        public RegReviewViewModel(RegReviewReadService read, IRegReviewCommandService commands)
        {
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        }

        // ---- ┘Е╪╣╪з┘К┘К╪▒ ╪з┘Д┘Б┘Д╪к╪▒╪й ----
        public DateTime? DateFrom;
        public DateTime? DateTo;
        public int? AccountId;
        public int? UserId;
        public int? CenterId;
        public int? RegType;
        public string StatusText;
        public string RegHeadCode = Localization2.UiStrings.EmptyValueText();

        public string SortField = "RegHeadCode";
        public bool SortDescending = true;
        public int PageIndex;
        /// <summary>
        /// Sent with every query and used as the divisor in PageCount.
        /// </summary>
        public const int PageSize = 200;

        public int TotalCount { get; private set; }
        public RegReviewTotalsDto Totals { get; private set; } = new RegReviewTotalsDto();
        public readonly ObservableCollection<RegRowViewModel> Rows = new ObservableCollection<RegRowViewModel>();

        /// <summary>
        /// Ceiling division with a floor of one page: 0 rows gives 1, 200 gives 1, 201 gives 2.
        /// </summary>
        public int PageCount => Math.Max(1, (TotalCount + PageSize - 1) / PageSize);

        public bool IsBusy
        {
            get => _isBusy;
            private set { _isBusy = value; OnChanged(nameof(IsBusy)); }
        }

        public string LastError { get; private set; }

        /// <summary>
        /// Ids whose rows get IsTasded set when RefreshAsync rebuilds Rows, so the flag carries
        /// over between pages and refreshes.
        /// </summary>
        public readonly HashSet<int> TasdedIds = new HashSet<int>();

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised after a current refresh succeeds or fails, once Rows or LastError is updated; not
        /// raised on cancellation or for superseded calls.
        /// </summary>
        public event Action ResultsChanged;

        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public readonly Dictionary<int, RegReviewRowDto> CheckedRows = new Dictionary<int, RegReviewRowDto>();

        public async System.Threading.Tasks.Task RefreshAsync()
        {
            // The atomic increment gives each call its own version for the staleness checks below.
            int version = Interlocked.Increment(ref _requestVersion);
            // ObjectDisposedException is ignored so that cancelling an older source never stops
            // the new search.
            try { _cts?.Cancel(); } catch (ObjectDisposedException)      { }
            var cts = new CancellationTokenSource();
            _cts = cts;

            IsBusy = true;
            LastError = null;

            try
            {
                var query = new RegReviewQuery
                {
                    DateFrom = DateFrom, DateTo = DateTo,
                    AccountId = AccountId, UserId = UserId, CenterId = CenterId, RegType = RegType,
                    StatusText = StatusText, RegHeadCode = RegHeadCode,
                    SortField = SortField, SortDescending = SortDescending,
                    PageIndex = PageIndex, PageSize = PageSize,
                };

                var result = await _read.SearchAsync(query, cts.Token);
                // A newer refresh began during the await, so this result is dropped and no state
                // changes.
                if (version != _requestVersion) return;

                TotalCount = result.TotalCount;
                // Totals are read from the service after the search, falling back to an empty DTO.
                Totals = _read.LastTotals ?? new RegReviewTotalsDto();
                // Adopts the page index reported by the service, which also drives the row
                // numbering below.
                PageIndex = result.PageIndex;

                Rows.Clear();
                // Example: page index 2 with page size 200 makes the first row number 401.
                int start = result.PageIndex * result.PageSize;
                for (int i = 0; i < result.Items.Count; i++)
                {
                    var vm = new RegRowViewModel(result.Items[i], start + i + 1);
                    if (TasdedIds.Contains(vm.Dto.RegHeadId)) vm.IsTasded = true;
                    Rows.Add(vm);
                }
                ResultsChanged?.Invoke();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from superseded calls are neither logged nor shown.
                if (version != _requestVersion) return;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "RegReviewViewModel", "RefreshAsync");
                LastError = "╪к╪╣╪░┘С╪▒ ╪к┘Ж┘Б┘К╪░ ╪з┘Д╪и╪н╪л.";
                ResultsChanged?.Invoke();
            }
            finally
            {
                // Only the latest call clears IsBusy, so an older call finishing late cannot hide
                // a newer search that is still running.
                if (version == _requestVersion) IsBusy = false;
            }
        }

        /// <summary>
        /// Passes CancellationToken.None, so callers cannot cancel the delete.
        /// </summary>
        public System.Threading.Tasks.Task<DeleteRegsResultDto> DeleteRegsAsync(IReadOnlyList<RegDeleteTargetDto> targets) =>
            _commands.DeleteAsync(targets, CancellationToken.None);

        /// <summary>The lines of one voucher, for the details card.</summary>
        public System.Threading.Tasks.Task<RegLinesDto> LoadLinesAsync(int regHeadId) =>
            _read.GetRegLinesAsync(regHeadId, CancellationToken.None);

        public System.Threading.Tasks.Task<MakePermanentResultDto> MakePermanentAsync(int regHeadId) =>
            _commands.MakePermanentAsync(regHeadId, CancellationToken.None);

        /// <summary>
        /// Same as the overload above, but forwards includeInactive to the command service.
        /// </summary>
        public System.Threading.Tasks.Task<MakePermanentResultDto> MakePermanentAsync(int regHeadId, bool includeInactive) =>
            _commands.MakePermanentAsync(regHeadId, includeInactive, CancellationToken.None);
    }
}
