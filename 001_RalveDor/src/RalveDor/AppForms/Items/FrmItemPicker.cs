/*
 * Hosts a WPF item-picking surface inside a borderless WinForms form. The form searches items
 * through caller-supplied count and page delegates, pages or fully loads the results, and returns
 * the chosen rows as PickedItem objects. Typing restarts a 250 ms debounce, and each search runs
 * off the UI thread under its own cancellation token and generation number, so only the newest
 * search may write to the surface. When the server finds nothing, a token query or a local scan of
 * the whole item table takes over, and a miss in the modal picker can open the quick-add flow. A
 * static first-page cache shared by all instances paints an empty query at once. The same form
 * also runs as a non-activating live companion that a host drives through UpdateExternalSearch,
 * MoveExternalHighlight and ConfirmExternal.
 */
using AiTopicModels;
using App.Transfers.Views;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using Localization2;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Threading;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Keyboard-first item picker. Type to filter, move with arrows, press Enter to confirm.
    /// </summary>
    /// <remarks>
    /// Thin WPF host. All UI lives in <see cref="ItemPickerControl"/>. The form itself keeps the
    /// constructor contract other screens call, keyboard wiring, form lifetime and the search calls.
    /// </remarks>
    public class FrmItemPicker : XtraForm
    {
        #region Dependencies, state

        /// <summary>
        /// Returns the match count for (query, store). FetchFirstPage takes it while the first page
        /// is being fetched, and TryGetDeepSource calls it with an empty query to size the whole
        /// catalogue.
        /// </summary>
        private readonly Func<string, int, int> _dbCountSearch;
        /// <summary>
        /// Returns one page for (query, store, pageNumber, pageSize), with page numbers starting at
        /// 1. Every first-page, continuation, full and deep-source load goes through this delegate.
        /// </summary>
        private readonly Func<string, int, int, int, DataTable> _dbSearchPage;
        /// <summary>
        /// Replaced by a delegate returning 0 when the caller passes null, so it is never null
        /// after construction.
        /// </summary>
        private readonly Func<int> _getOpType;
        /// <summary>
        /// Store passed to every query. ApplyStockAndCost takes a value of zero or less as a signal
        /// to read the store from each row instead.
        /// </summary>
        private int _storeId;
        /// <summary>
        /// Rows per page. The constructor replaces a zero or negative argument with 50, so paging
        /// arithmetic never divides or multiplies by zero.
        /// </summary>
        private int _pageSize = 50;

        /// <summary>Debounces typing so each keystroke does not hit the database.</summary>
        private readonly System.Windows.Forms.Timer _debounce = new System.Windows.Forms.Timer { Interval = 250 };

        private bool _closingByCode; // set while we close programmatically; keeps the deactivate rule off our own paths

        /// <summary>
        /// Together with the setter below, this backs the all-units option. InitializeAsync tells
        /// the surface whether the option can be changed from whether the setter is null, and reads
        /// the initial state through ReadShowAllUnits.
        /// </summary>
        private readonly Func<bool> _getShowAllUnits;
        private readonly Action<bool> _setShowAllUnits;
        /// <summary>
        /// When supplied, this decides cost visibility in place of the permission checks in
        /// IsCostVisible. A delegate that throws hides cost.
        /// </summary>
        private readonly Func<bool> _canViewCost;
        /// <summary>
        /// Optional token search used by DeepSearch. When it is null, DeepSearch matches locally
        /// over the item table that TryGetDeepSource downloads.
        /// </summary>
        private readonly Func<string, int, int, DataTable> _dbSearchTokens;
        /// <summary>
        /// ResolvePriceTier turns a value outside 0 to 4, a thrown exception or a null delegate
        /// into tier 1.
        /// </summary>
        private readonly Func<int> _getPriceTier;
        /// <summary>
        /// Supplies the price column caption. ApplyPriceCaption applies it before every first-page
        /// search and only logs a failure.
        /// </summary>
        private readonly Func<string> _priceCaption;

        /// <summary>
        /// Largest _total for which EnsureAllLoadedAsync still pulls the remaining rows in one
        /// query. Above it, the call reports false and the list stays paged.
        /// </summary>
        private const int FullLoadCap = 2000;

        /// <summary>
        /// Cancellation source of the newest search. Each ReRunSearchAsync replaces and cancels it,
        /// and Form_FormClosed cancels it and sets it to null. Page loads reuse its token, so
        /// starting a new search also cancels any continuation load in progress.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Raised by every search start and by Form_FormClosed. An await that resumes and finds a
        /// different value discards its result instead of painting it. This is the only guard
        /// against an old result overwriting a newer one.
        /// </summary>
        private int _searchGeneration;
        /// <summary>
        /// Query text of the search now awaiting the database, or null. OnConfirmRequested compares
        /// against it so that Enter does not restart a search already fetching the same text.
        /// </summary>
        private string _inFlightQuery;
        /// <summary>
        /// Trimmed query that the surface currently reflects, including the one-character and
        /// failed states. HasPendingSearch compares the current text against it.
        /// </summary>
        private string _shownQuery;
        /// <summary>
        /// Match count of the shown query. FetchFirstPage raises it to the raw row count when the
        /// count delegate reports fewer rows than the first page returned.
        /// </summary>
        private int _total;
        /// <summary>
        /// Rows the server returned so far, counted before DropHiddenRows removes component rows.
        /// EnsureAllLoadedAsync skips exactly this many rows of a full query, so it must stay in
        /// raw units rather than in shown rows.
        /// </summary>
        private int _rawLoaded;
        /// <summary>
        /// False from the start of each search until ApplyResult shows its rows. Paging and the
        /// empty-result checks use it to ignore a list left over from an earlier query.
        /// </summary>
        private bool _resultsLive;
        /// <summary>
        /// True while a page load or full load is running. A second LoadNextPageAsync call returns
        /// at once, and EnsureAllLoadedAsync waits for it to clear.
        /// </summary>
        private bool _loadingMore;
        /// <summary>
        /// Set when a page load fails. Load-more requests are then ignored until
        /// OnRetryMoreRequested or a new search clears it.
        /// </summary>
        private bool _loadFailed;
        /// <summary>
        /// Text used for continuation pages. It holds the normalized text when FetchFirstPage only
        /// found matches after normalizing, so later pages follow the rows already shown.
        /// </summary>
        private string _fetchQuery = string.Empty;
        /// <summary>
        /// Next page number to fetch. ApplyResult sets it to 2 because the first page arrives with
        /// the search itself.
        /// </summary>
        private int _nextPage = 1;
        /// <summary>
        /// Starts true so nothing tries to page before the first search result arrives.
        /// </summary>
        private bool _allLoaded = true;

        /// <summary>
        /// Window class style bit that asks Windows to draw a drop shadow. CreateParams ORs it into
        /// the class style.
        /// </summary>
        private const int CS_DROPSHADOW = 0x20000;
        private const int DesignMinWidth = 980;
        private const int DesignMinHeight = 560;
        private const int DesignMaxWidth = 1320;
        private const int DesignMaxHeight = 820;

        /// <summary>
        /// Both the host and the surface are set to null when the form closes. _surface is also
        /// null when the WPF control could not be built, which is why most entry points test it
        /// first.
        /// </summary>
        private ElementHost _host;
        private ItemPickerControl _surface;
        /// <summary>
        /// Exception from BuildHost, kept until InitializeAsync can report it on a visible form.
        /// </summary>
        private Exception _hostFailure;
        /// <summary>
        /// Set when Enter arrives while a search is still debouncing or running. The search that
        /// finishes for the same text then tries the exact-match commit, the single-row pick or
        /// quick-add.
        /// </summary>
        private bool _enterPending;

        /// <summary>
        /// Scanner-burst thresholds for IsFastTypingQualified. A burst qualifies with at least 6
        /// added characters at most 35 ms apart on average. A gap of more than 60 ms between text
        /// changes starts a new burst.
        /// </summary>
        private const int ScanMinChars = 6;
        private const int ScanMaxMsPerChar = 35;
        private const int BurstGapMs = 60;
        /// <summary>
        /// Text length at the point the current burst began. IsFastTypingQualified counts only the
        /// characters added after it.
        /// </summary>
        private int _burstFromLength;
        private int _burstStartTick;
        private int _burstLastTick;
        /// <summary>
        /// Last text seen by TrackTypingBurst. IsFastTypingQualified rejects any text that differs
        /// from it, so text that arrived without a tracked change never counts as a scan.
        /// </summary>
        private string _lastTypedText = string.Empty;

        /// <summary>
        /// Message filter that is installed while the picker is shown. OfferQuickAdd removes it
        /// during its dialogs, because clicks on those dialogs land outside the picker's bounds.
        /// </summary>
        private PickerOutsideClickFilter _outsideClickFilter;
        private bool _outsideFilterRegistered;

        private bool _isDarkMode = true;

        public bool IsDarkMode
        {
            get { return _isDarkMode; }
            set { _isDarkMode = value; }
        }

        /// <summary>Raised with the chosen items right before the picker closes.</summary>
        public event Action<List<PickedItem>> ItemsConfirmed;

        /// <summary>
        /// Read by PickItems after ShowDialog. ConfirmSelection replaces it, never with null.
        /// </summary>
        public List<PickedItem> SelectedItems { get; private set; } = new List<PickedItem>();

        /// <summary>
        /// Only the count and page delegates are required. Each optional delegate is checked for
        /// null where it is used, and _getOpType gets a default.
        /// </summary>
        public FrmItemPicker(
            Func<string, int, int> dbCountSearch,
            Func<string, int, int, int, DataTable> dbSearchPage,
            Func<int> getOpType,
            int initialStoreId = 0,
            int pageSize = 50,
            Func<bool> getShowAllUnits = null,
            Action<bool> setShowAllUnits = null,
            Func<bool> canViewCost = null,
            Func<string, int, int, DataTable> dbSearchTokens = null,
            Func<int> getPriceTier = null,
            Func<string> priceCaption = null)
        {
            _dbCountSearch = dbCountSearch ?? throw new ArgumentNullException(nameof(dbCountSearch));
            _dbSearchPage = dbSearchPage ?? throw new ArgumentNullException(nameof(dbSearchPage));
            _getOpType = getOpType ?? (() => 0);
            _storeId = initialStoreId;
            _pageSize = pageSize <= 0 ? 50 : pageSize;
            _getShowAllUnits = getShowAllUnits;
            _setShowAllUnits = setShowAllUnits;
            _canViewCost = canViewCost;
            _dbSearchTokens = dbSearchTokens;
            _getPriceTier = getPriceTier;
            _priceCaption = priceCaption;

            // The order matters. ApplyInitialSize runs before BuildHost, so FitToRows still sees a
            // null surface and uses its fallback chrome and row estimates of 262 and 40. BuildHost
            // runs before WireEvents, so OnHostFormClosed is subscribed to FormClosed before
            // Form_FormClosed and runs first.
            InitializeComponent();
            ApplyInitialSize();
            BuildHost();
            WireEvents();
            // The first search starts once the form is shown and has a handle.
            Shown += OnShown;
        }

        /// <summary>
        /// Runs the same search a finished debounce would run, for callers outside the form.
        /// </summary>
        public Task SearchAsync_Exposed()
        {
            return ReRunSearchAsync(true);
        }

        public void RefreshTheme()
        {
        }

        private void WireEvents()
        {
            // Every tick stops the timer and then searches, so the timer acts as a one-shot delay
            // that OnSearchTextChanged rearms.
            _debounce.Tick += _debounce_Tick;
            FormClosed += Form_FormClosed;
        }

        /// <summary>
        /// Losing activation closes the picker. ConfirmSelection and ClosePickerNow set
        /// _closingByCode around their own Close, so the deactivation raised during that close does
        /// not queue a second close.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            if (!_closingByCode && Visible && !IsDisposed)
            {
                ClosePicker();
            }
        }

        /// <summary>
        /// Turns a single limited search delegate into the count and page pair the form needs. Both
        /// lambdas read through one SearchResultCache, so the count and the first pages share a
        /// single fetch.
        /// </summary>
        public static List<PickedItem> PickItems(
            Form owner,
            Func<string, int, int, DataTable> searchFunc,
            Func<int> getInvoiceTypeFunc,
            int storeId,
            Point? startLocation = null,
            string initialSearch = null,
            int pageSize = 50,
            Func<bool> getShowAllUnits = null,
            Action<bool> setShowAllUnits = null,
            Func<bool> canViewCost = null,
            Func<string, int, int, DataTable> dbSearchTokens = null,
            Func<int> getPriceTier = null,
            Func<string> priceCaption = null)
        {
            if (searchFunc == null) throw new ArgumentNullException(nameof(searchFunc));
            SearchResultCache source = new SearchResultCache(searchFunc, getShowAllUnits);
            // The count is the number of rows returned under a 5000-row limit, so it never exceeds
            // 5000. A null table counts as 0.
            return PickItems(
                owner,
                (searchText, storeId2) => source.Search(searchText ?? string.Empty, storeId2, 5000)?.Rows.Count ?? 0,
                (searchText, storeId2, pageNumber, pageSize2) =>
                {
                    // Asks for at least 5000 rows, so the cached result from the count call,
                    // fetched with limit 5000, also serves the pages. For page 3 of size 50, want
                    // stays 5000, start is 100 and end is 150, so rows 100 to 149 are copied.
                    int want = Math.Max(5000, pageNumber * pageSize2);
                    DataTable all = source.Search(searchText ?? string.Empty, storeId2, want) ?? new DataTable();
                    // Clone copies only the schema, so the page starts empty and receives the
                    // imported rows. A page past the end gives a start at or beyond the row count
                    // and an empty page.
                    DataTable page = all.Clone();
                    int start = Math.Max(0, (pageNumber - 1) * pageSize2);
                    int end = Math.Min(start + pageSize2, all.Rows.Count);
                    for (int i = start; i < end; i++)
                    {
                        page.ImportRow(all.Rows[i]);
                    }
                    return page;
                },
                getInvoiceTypeFunc,
                storeId,
                startLocation,
                initialSearch,
                pageSize,
                getShowAllUnits,
                setShowAllUnits,
                canViewCost,
                dbSearchTokens,
                getPriceTier,
                priceCaption);
        }

        /// <summary>
        /// Opens the picker modally and returns the picked items on OK, or null for any other
        /// result. The using block disposes the form before the list is used by the caller.
        /// </summary>
        public static List<PickedItem> PickItems(
            Form owner,
            Func<string, int, int> countFunc,
            Func<string, int, int, int, DataTable> pageFunc,
            Func<int> getInvoiceTypeFunc,
            int storeId,
            Point? startLocation = null,
            string initialSearch = null,
            int pageSize = 50,
            Func<bool> getShowAllUnits = null,
            Action<bool> setShowAllUnits = null,
            Func<bool> canViewCost = null,
            Func<string, int, int, DataTable> dbSearchTokens = null,
            Func<int> getPriceTier = null,
            Func<string> priceCaption = null)
        {
            using (FrmItemPicker dlg = new FrmItemPicker(countFunc, pageFunc, getInvoiceTypeFunc, storeId, pageSize, getShowAllUnits, setShowAllUnits, canViewCost, dbSearchTokens, getPriceTier, priceCaption))
            {
                // The seeded text is already in the box when Shown fires, so the first search
                // filters on it instead of running the empty query.
                if (!string.IsNullOrWhiteSpace(initialSearch))
                {
                    dlg.SetExternalSearchText(initialSearch);
                }

                // The host decides where the picker goes; unanchored, the form is opened centred on its parent.
                if (startLocation.HasValue)
                {
                    // A null or disposed owner gives an empty rectangle. PlaceBelowAnchor then
                    // fits to the full working-area width, because a width of 0 is not above 320.
                    Rectangle ownerBounds = owner != null && !owner.IsDisposed ? owner.Bounds : Rectangle.Empty;
                    dlg.PlaceBelowAnchor(startLocation.Value, ownerBounds);
                }
                else
                {
                    dlg.StartPosition = FormStartPosition.CenterParent;
                }

                // Only OK yields a list. ConfirmSelection sets OK only when at least one item was
                // picked, so the caller never receives an empty list from here.
                return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.SelectedItems : null;
            }
        }

        #endregion

        #region Public result contract

        /// <summary>Result contract the calling code relies on; do not rename these members.</summary>
        public class PickedItem
        {
            public int StoreID { get; set; }
            public int ItemUnitID { get; set; }
            public int ItemID { get; set; }
            public int CompositionID { get; set; }
            public int CompositionType { get; set; }
            public int PickerSelectionMode { get; set; }
            public decimal CurrQty { get; set; }
            public decimal Cost { get; set; }
            public decimal PurPrice { get; set; }
            public decimal SalePrice1 { get; set; }
            public decimal SalePrice2 { get; set; }
            public decimal SalePrice3 { get; set; }
            public decimal SalePrice4 { get; set; }

            /// <summary>
            /// The string members start from the same placeholder that ReadText returns for an
            /// absent cell, so a PickedItem built by hand matches one read from a row.
            /// </summary>
            public string Barcode { get; set; } = UiStrings.EmptyValueText();
            public string ItemCode { get; set; } = UiStrings.EmptyValueText();
            public string ItemName { get; set; } = UiStrings.EmptyValueText();
            public string UnitName { get; set; } = UiStrings.EmptyValueText();
            public string CategoryName { get; set; } = UiStrings.EmptyValueText();
            public string DisplayName { get; set; } = UiStrings.EmptyValueText();
            public string VariantKind { get; set; } = UiStrings.EmptyValueText();
            public string MeasureBalanceText { get; set; } = UiStrings.EmptyValueText();
        }

        /// <summary>Item search delegates aligned with the order screens.</summary>
        public delegate int SearchItemsCountDelegate(string searchText, int storeId);
        public delegate DataTable SearchItemsDelegate(string searchText, int storeId, int limit);
        public delegate DataTable SearchItemsPageDelegate(string searchText, int storeId, int pageNumber, int pageSize);

        #endregion

        #region Row reading

        /// <summary>
        /// Returns null for a missing row, table or column, for a deleted or detached row and for
        /// DBNull. Every Read helper can therefore treat all of these as one absent value. Reading
        /// a deleted row's current version would otherwise throw.
        /// </summary>
        private static object ReadCell(DataRow row, string column)
        {
            if (row == null || row.Table == null || string.IsNullOrEmpty(column)) return null;
            if (!row.Table.Columns.Contains(column)) return null;
            if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) return null;
            object value = row[column];
            return value != DBNull.Value ? value : null;
        }

        /// <summary>
        /// Converts through decimal, clamps to the int range and truncates toward zero. For
        /// example, 7.9 gives 7, -7.9 gives -7 and 3,000,000,000 gives int.MaxValue.
        /// </summary>
        private static int ReadInt(DataRow row, string column)
        {
            decimal value = MelroliaDecimalPrecision.ToDecimalOrZero(ReadCell(row, column));
            if (value > int.MaxValue) return int.MaxValue;
            if (value < int.MinValue) return int.MinValue;
            return (int)decimal.Truncate(value);
        }

        private static decimal ReadDecimal(DataRow row, string column)
        {
            return MelroliaDecimalPrecision.ToDecimalOrZero(ReadCell(row, column));
        }

        /// <summary>
        /// An absent cell, or a conversion that yields null, returns the empty-value placeholder
        /// rather than null.
        /// </summary>
        private static string ReadText(DataRow row, string column)
        {
            object value = ReadCell(row, column);
            if (value == null) return UiStrings.EmptyValueText();
            return Convert.ToString(value) ?? UiStrings.EmptyValueText();
        }

        /// <summary>Drops component rows (composition or selection mode 2); they are never picked directly.</summary>
        private static DataTable DropHiddenRows(DataTable table)
        {
            // Null becomes a new empty table, so ToRows and EnsureDisplayColumns always receive a
            // table.
            if (table == null) return new DataTable();

            bool hasComposition = table.Columns.Contains(UiStrings.CompositionTypeField());
            bool hasSelection = table.Columns.Contains(UiStrings.SelectionModeField());
            // When neither column exists, the input table itself is returned rather than a copy.
            // EnsureDisplayColumns then adds its columns to the caller's table.
            if (!hasComposition && !hasSelection) return table;

            DataTable result = table.Clone();
            foreach (DataRow r in table.Rows)
            {
                // Deleted and detached rows are skipped, since ImportRow of such rows has nothing
                // usable to carry.
                if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) continue;
                int composition = hasComposition ? ReadInt(r, UiStrings.CompositionTypeField()) : 0;
                int selection = hasSelection ? ReadInt(r, UiStrings.SelectionModeField()) : 0;
                // A row survives only when both values differ from 2. A missing column reads as 0
                // and so never hides a row.
                if (composition != 2 && selection != 2)
                {
                    result.ImportRow(r);
                }
            }
            return result;
        }

        /// <summary>
        /// Adds the display-name and variant columns when they are absent, then fills each blank
        /// cell. It works in place on the table it is given.
        /// </summary>
        private static void EnsureDisplayColumns(DataTable table)
        {
            if (table == null) return;

            if (!table.Columns.Contains(UiStrings.DisplayNameField()))
            {
                table.Columns.Add(UiStrings.DisplayNameField(), typeof(string));
            }
            if (!table.Columns.Contains(UiStrings.VariantKindField()))
            {
                table.Columns.Add(UiStrings.VariantKindField(), typeof(string));
            }

            foreach (DataRow r in table.Rows)
            {
                // Only blank cells are filled, so a display name the query already supplied is
                // kept. The fallback joins the ItemCodeField and ItemNameField values with
                // PayTypeSeparator, or uses the first alone when the second is blank.
                if (string.IsNullOrWhiteSpace(ReadText(r, UiStrings.DisplayNameField())))
                {
                    string name = ReadText(r, UiStrings.ItemCodeField());
                    string unit = ReadText(r, UiStrings.ItemNameField());
                    r[UiStrings.DisplayNameField()] = string.IsNullOrWhiteSpace(unit) ? name : name + UiStrings.PayTypeSeparator() + unit;
                }
                if (string.IsNullOrWhiteSpace(ReadText(r, UiStrings.VariantKindField())))
                {
                    r[UiStrings.VariantKindField()] = DescribeVariant(r);
                }
            }
        }

        /// <summary>
        /// The checks run in order, so composition type wins over item kind: composition 1 with
        /// kind 3 gives the composite text. Kind 1 gives the variant text only when HasVariants is
        /// set. HasVariants counts as set when it reads as a non-zero number or its text equals
        /// TrueText, ignoring case.
        /// </summary>
        private static string DescribeVariant(DataRow row)
        {
            int composition = ReadInt(row, UiStrings.CompositionTypeField());
            int kind = ReadInt(row, UiStrings.ItemKindField());
            bool hasVariants = ReadInt(row, UiStrings.HasVariantsField()) != 0
                || ReadText(row, UiStrings.HasVariantsField()).Equals(UiStrings.TrueText(), StringComparison.OrdinalIgnoreCase);

            if (composition == 1) return UiStrings.CompositeVariantText();
            if (composition == 2) return UiStrings.ComponentVariantText();
            if (kind == 1 && hasVariants) return UiStrings.VariantOptionText();
            if (kind == 1) return UiStrings.ItemKindOneText();
            if (kind == 3) return UiStrings.ItemKindThreeText();
            if (kind == 4) return UiStrings.ItemKindFourText();
            if (kind == 5) return UiStrings.ItemKindFiveText();
            return UiStrings.DefaultVariantText();
        }

        /// <summary>
        /// Builds the key from store, unit, composition and selection mode. ApplyResult passes the
        /// highlighted row's key back to the surface so the same row can be highlighted again after
        /// a refresh.
        /// </summary>
        private static string BuildRowKey(DataRow row)
        {
            return string.Format(
                UiStrings.RowKeyFormat(),
                ReadInt(row, UiStrings.StoreIdField()),
                ReadInt(row, UiStrings.UnitIdField()),
                ReadInt(row, UiStrings.CompositionIdField()),
                ReadInt(row, UiStrings.SelectionModeField()));
        }

        private static PickedItem ToPickedItem(DataRow row)
        {
            decimal cost = ReadDecimal(row, UiStrings.CostField());
            decimal purPrice = ReadDecimal(row, UiStrings.PurPriceField());
            // Cost and purchase price stand in for each other when one is zero and the other
            // positive. Cost 0 with purchase 12.5 gives both 12.5. Both zero stay zero, and
            // negative values are not copied across.
            if (purPrice == decimal.Zero && cost > decimal.Zero) purPrice = cost;
            if (cost == decimal.Zero && purPrice > decimal.Zero) cost = purPrice;

            // Falls back to the ItemCodeField value when the display name is blank.
            string name = string.IsNullOrWhiteSpace(ReadText(row, UiStrings.DisplayNameField()))
                ? ReadText(row, UiStrings.ItemCodeField())
                : ReadText(row, UiStrings.DisplayNameField());

            string variant = ReadText(row, UiStrings.VariantKindField());
            // When VariantKind is blank, the selection mode picks the text: 2 gives component, 1
            // gives composite, anything else the default.
            if (string.IsNullOrWhiteSpace(variant))
            {
                switch (ReadInt(row, UiStrings.SelectionModeField()))
                {
                    case 2:
                        variant = UiStrings.ComponentVariantText();
                        break;
                    case 1:
                        variant = UiStrings.CompositeVariantText();
                        break;
                    default:
                        variant = UiStrings.DefaultVariantText();
                        break;
                }
            }

            return new PickedItem
            {
                StoreID = ReadInt(row, UiStrings.StoreIdField()),
                ItemUnitID = ReadInt(row, UiStrings.UnitIdField()),
                ItemID = ReadInt(row, UiStrings.ItemIdField()),
                Barcode = ReadText(row, UiStrings.BarcodeField()),
                ItemCode = ReadText(row, UiStrings.CodeField()),
                ItemName = name,
                DisplayName = name,
                UnitName = ReadText(row, UiStrings.ItemNameField()),
                CategoryName = ReadText(row, UiStrings.CategoryNameField()),
                CompositionID = ReadInt(row, UiStrings.CompositionIdField()),
                CompositionType = ReadInt(row, UiStrings.CompositionTypeField()),
                PickerSelectionMode = ReadInt(row, UiStrings.SelectionModeField()),
                VariantKind = variant,
                CurrQty = ReadDecimal(row, UiStrings.CurrQtyField()),
                Cost = cost,
                PurPrice = purPrice,
                SalePrice1 = ReadDecimal(row, UiStrings.SalePrice1Field()),
                SalePrice2 = ReadDecimal(row, UiStrings.SalePrice2Field()),
                SalePrice3 = ReadDecimal(row, UiStrings.SalePrice3Field()),
                SalePrice4 = ReadDecimal(row, UiStrings.SalePrice4Field()),
                MeasureBalanceText = ReadText(row, UiStrings.MeasureBalanceField())
            };
        }

        /// <summary>
        /// Filters, completes the display columns and then builds one view model per row with the
        /// resolved price tier. The cost argument is read raw from the table, before ToPickedItem's
        /// cost and purchase substitution.
        /// </summary>
        private static List<ItemRowViewModel> ToRows(DataTable table, int tier)
        {
            List<ItemRowViewModel> rows = new List<ItemRowViewModel>();
            DataTable visible = DropHiddenRows(table);
            EnsureDisplayColumns(visible);
            foreach (DataRow r in visible.Rows)
            {
                if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) continue;
                rows.Add(new ItemRowViewModel(
                    BuildRowKey(r),
                    ToPickedItem(r),
                    ReadDecimal(r, UiStrings.CostField()),
                    ReadText(r, UiStrings.StoreNameField()),
                    tier));
            }
            return rows;
        }

        /// <summary>
        /// Valid tiers are 0 to 4. For example, 7 and -1 both become 1, as does any exception,
        /// which is logged as a warning.
        /// </summary>
        private int ResolvePriceTier()
        {
            if (_getPriceTier == null) return 1;
            try
            {
                int tier = _getPriceTier();
                return tier < 0 || tier > 4 ? 1 : tier;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Inventory, UiStrings.PriceTierContextText(), "FrmItemPicker",
                    null, UiStrings.PriceTierRecoveryText(), null, null, null, MelroliaErrorSeverity.Warning);
                return 1;
            }
        }

        /// <summary>
        /// Does nothing when there is no surface or no caption delegate. A failing delegate is
        /// logged and the old caption stays.
        /// </summary>
        private void ApplyPriceCaption()
        {
            if (_surface == null || _priceCaption == null) return;
            try
            {
                _surface.SetColumnCaption(_priceCaption());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Ui, UiStrings.PriceCaptionContextText(), "FrmItemPicker",
                    null, UiStrings.PriceCaptionRecoveryText(), null, null, null, MelroliaErrorSeverity.Warning);
            }
        }

        #endregion

        #region Confirm and close

        /// <summary>
        /// Stores the list, raises ItemsConfirmed inside a try, and then closes. A failure in the
        /// host's handler is logged and shown, but the picker still closes.
        /// </summary>
        private void ConfirmSelection(List<PickedItem> items)
        {
            SelectedItems = items ?? new List<PickedItem>();

            // The host commits the chosen items itself. Contained here so a host failure cannot
            // pull the picker down with it.
            try
            {
                ItemsConfirmed?.Invoke(SelectedItems);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Inventory, "اختيار المنتقي", "FrmItemPicker",
                    null, "نقل الأصناف المختارة إلى المستند", null, null, null, MelroliaErrorSeverity.Error);

                MelroliaDialogs.ErrorFromException(
                    this,
                    "تعذر نقل الأصناف الآن",
                    "تعذر نقل الأصناف المختارة إلى المستند. افتح منتقي الأصناف مجدداً. وإن تكرر الخلل فأرسل الخطأ من شاشة الأخطاء بالضغط على Ctrl+F12 وابحث عن الأخطاء الخطيرة، ثم راجع مسؤول النظام",
                    "تنبيه",
                    ex);
            }

            // Set before Close so the deactivation raised while the form closes does not queue
            // ClosePicker. The finally block clears it even when Close throws.
            _closingByCode = true;
            try
            {
                if (Modal)
                {
                    // In a modal form, an empty list cancels, so PickItems returns null rather
                    // than an empty list.
                    DialogResult = SelectedItems.Count > 0 ? DialogResult.OK : DialogResult.Cancel;
                }
                Close();
            }
            finally
            {
                _closingByCode = false;
            }
        }

        /// <summary>
        /// Hands the work to the next idle pass instead of Close doing it inline: disposing the
        /// window from inside the keyboard dispatch that triggered it takes WPF's dispatcher down
        /// with it. A second request while the first is already queued changes nothing.
        /// </summary>
        private void ClosePicker()
        {
            // A request arriving after disposal is ignored, since BeginInvoke on a disposed form
            // would throw.
            if (IsDisposed || Disposing)
            {
                return;
            }

            // Called from another thread, the request is first marshalled to the UI thread, where
            // this method runs again and posts ClosePickerNow.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ClosePicker));
                return;
            }
            BeginInvoke(new Action(ClosePickerNow));
        }

        private void ClosePickerNow()
        {
            // Checks disposal again because the form may have closed between the post and this
            // pass, for instance through an earlier queued request.
            if (IsDisposed || Disposing)
            {
                return;
            }
            // Same guard as in ConfirmSelection: the deactivation raised by Close must not queue
            // yet another close.
            _closingByCode = true;
            try
            {
                if (Modal)
                {
                    DialogResult = DialogResult.Cancel;
                }
                Close();
            }
            catch
            {
                // Disposed between the check and the call; nothing to undo.
            }
            finally
            {
                _closingByCode = false;
            }
        }

        #endregion

        #region Search dispatch

        /// <summary>
        /// Trimmed text of the search box, or empty when there is no surface.
        /// </summary>
        private string CurrentQuery()
        {
            return (_surface?.SearchText ?? string.Empty).Trim();
        }

        private bool HasPendingSearch()
        {
            // True while the debounce is armed or while the box differs from the shown query. With
            // "ab" shown and "abc" typed, a search is still pending even after the timer stops.
            return _debounce.Enabled || !string.Equals(CurrentQuery(), _shownQuery, StringComparison.Ordinal);
        }

        /// <summary>
        /// Stops the timer first so it cannot tick again while the search awaits the database.
        /// </summary>
        private async void _debounce_Tick(object sender, EventArgs e)
        {
            _debounce.Stop();
            await ReRunSearchAsync(true);
        }

        /// <summary>
        /// Starts a new search for the current text. Cancels whatever is still running, then drops
        /// the result if a newer search has started by the time this one finishes — this is what
        /// keeps typing responsive and stops an older result from repainting over a newer one.
        /// </summary>
        private async Task ReRunSearchAsync(bool keepSelection)
        {
            // Returns without touching state when there is no surface or the form is going away.
            if (_surface == null || IsDisposed || Disposing) return;

            // Stops the debounce so that a search started directly, by Enter or by the host, is
            // not followed by a duplicate tick for the same text.
            _debounce.Stop();

            // Each search gets its own cancellation, so a window that closed mid-search cannot
            // be written to and cannot strand work running against a disposed control.
            CancellationTokenSource previous = _cts;
            // The new source replaces the old one before the old one is cancelled. Anything that
            // reads _cts next therefore already gets the live token.
            _cts = new CancellationTokenSource();
            if (previous != null)
            {
                try { previous.Cancel(); }
                catch (ObjectDisposedException) { }
                previous.Dispose();
            }
            CancellationToken token = _cts.Token;

            // Each search takes the next generation number. Every await below compares against it
            // before writing anything.
            int generation = ++_searchGeneration;
            // A new search invalidates the paging state of the old one. _resultsLive stays false
            // until ApplyResult shows this search's rows.
            _loadingMore = false;
            _loadFailed = false;
            _resultsLive = false;

            // The untrimmed text goes to the scan test, which compares it with _lastTypedText. The
            // trimmed text is the query.
            string text = _surface.SearchText;
            string searchText = text.Trim();

            bool exactCommit = IsFastTypingQualified(text);

            // A single character is never sent to the database. The box is cleared and an
            // informational state is shown. Because _shownQuery then equals the text,
            // HasPendingSearch is false, and Enter finds no row and does nothing. This path
            // returns before the try, so it clears the busy state itself.
            if (searchText.Length == 1)
            {
                _inFlightQuery = null;
                _shownQuery = searchText;
                _total = 0;
                _allLoaded = true;
                _enterPending = false;
                _surface.SetBusy(false);
                _surface.ShowNotice(null, false);
                _surface.ClearRows();
                _surface.ShowState(MessageKind.Info,
                    "حرفٌ واحدٌ لا يكفي — أضف حرفاً آخر لبدء البحث",
                    "البحث يبدأ من حرفين فأكثر، فهذا يُوفّر أداءً كبيراً وخصوصاً لقواعد البيانات المتعددة.",
                    null,
                    null);
                return;
            }

            // Recorded before the await so that Enter arriving meanwhile can see that this exact
            // text is already being fetched.
            _inFlightQuery = searchText;
            _surface.SetBusy(true);

            // The empty query paints the cached first page at once, when one matches the store,
            // database, all-units setting and age. The real query runs behind it.
            if (searchText.Length == 0)
            {
                ShowCachedFirstPage();
            }

            try
            {
                // Values are captured on the UI thread before Task.Run, so the background fetch
                // never reads form or surface state.
                int store = _storeId;
                int chunk = _pageSize;
                bool units = _surface.AllUnitsChecked;
                int tier = ResolvePriceTier();

                ApplyPriceCaption();
                // Passing the token to Task.Run also keeps the delegate from starting if the
                // search was superseded before it was scheduled.
                SearchPageResult result = await Task.Run(() => FetchFirstPage(searchText, store, chunk, units, tier, token), token);
                // Drops the result when a newer search started, or when the form closed, while
                // this one was awaiting.
                if (generation != _searchGeneration || IsDisposed || Disposing || _surface == null)
                {
                    return;
                }

                ApplyResult(searchText, result);

                // Only the empty query's regular first page is cached, since that is what
                // ShowCachedFirstPage paints for an empty box. An empty query never reaches the
                // deep search, because deep search needs at least two characters.
                if (searchText.Length == 0 && !result.Deep)
                {
                    StoreFirstPage(result.Page, result.Total, units);
                }

                // Enter that had to wait for the lookup fires here. When nothing matched after
                // all, the add-new path is offered instead.
                bool wasEnterPending = _enterPending;
                _enterPending = false;
                // Acts only when the box still holds the searched text, on a pending Enter or a
                // scanner burst. A single-row result picks that row in the companion on a pending
                // Enter. A modal picker that found nothing offers quick-add instead.
                if ((wasEnterPending | exactCommit)
                    && string.Equals(searchText, CurrentQuery(), StringComparison.Ordinal))
                {
                    bool committed = TryCommitExactMatch(searchText);
                    if (!committed && wasEnterPending && _liveCompanion
                        && result.Rows.Count == 1 && _surface.CheckedCount == 0)
                    {
                        PickCheckedOrHighlighted();
                    }
                    else if (!committed && !_liveCompanion
                        && result.Rows.Count == 0 && _total == 0
                        && !string.IsNullOrWhiteSpace(searchText))
                    {
                        OfferQuickAdd(searchText);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A newer search superseded this one. Nothing to show.
            }
            catch (ObjectDisposedException)
            {
                // The form closed while the search was running.
            }
            catch (Exception ex)
            {
                // Failures of a superseded or closed search are dropped silently. Only the current
                // search reports an error.
                if (IsDisposed || Disposing || token.IsCancellationRequested
                    || generation != _searchGeneration || _surface == null)
                {
                    return;
                }

                // A failed search is not an empty one — the user has to be able to tell that the
                // database could not be reached from "this item does not exist".
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Inventory, "بحث منتقي الأصناف", "FrmItemPicker",
                    null, "إعادة البحث المجرّب", null, null, null, MelroliaErrorSeverity.Error);

                // A pending Enter is dropped so it cannot fire against the error state.
                _enterPending = false;

                // Failed, not empty: these must not look alike.
                _shownQuery = searchText;
                // Zero total and loaded-all stop any paging against the failed query, and the
                // retry action runs the same search again.
                _total = 0;
                _allLoaded = true;
                _surface.ShowNotice(null, false);
                _surface.ClearRows();
                _surface.ShowState(MessageKind.Error,
                    "تعذّر البحث الآن",
                    "حدث خلل أثناء البحث عن الأصناف، والنتائج الظاهرة قد لا تكون كاملة. أعد المحاولة، وإن تكرر الخلل فارجع إلى مسؤول النظام.",
                    UiStrings.RetryText(),
                    () => ReRunSearchAsync(true));
            }
            finally
            {
                // Only clears the marker this search still owns; a search that superseded it owns the next one.
                if (generation == _searchGeneration)
                {
                    // Only the search that still owns the current generation clears the in-flight
                    // marker and the busy indicator, so a newer running search keeps both.
                    _inFlightQuery = null;
                    _surface?.SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Folds a finished search into the window. A row the user already holds (and any
        /// selection that stood on it) carries over inside the surface.
        /// </summary>
        private void ApplyResult(string query, SearchPageResult result)
        {
            // Keep the row the user was looking at across a same-query refresh.
            string highlightHint = string.Equals(_shownQuery, query, StringComparison.Ordinal)
                ? _surface.HighlightedRow?.Key
                : null;

            // Continuation state moves together with the rows it belongs to.
            _fetchQuery = result.Query ?? query;
            // Continuation state is replaced together with the rows: the next page is 2, the raw
            // count restarts from the first page, and completeness comes from FetchFirstPage.
            _total = result.Total;
            _nextPage = 2;
            _rawLoaded = result.RawCount;
            _allLoaded = result.AllLoaded;
            _resultsLive = true;
            _shownQuery = query;

            // The business-type check selects between the two status texts, hint texts and
            // subtitles. With results, the invoice variant names the first row's store only when
            // that store name is not blank.
            bool invoiceItemPicker = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            string status = query.Length == 0
                ? (invoiceItemPicker ? "كل الفواتير — بدون بحث" : "كل المستودعات — بدون بحث")
                : "نتائج البحث عن: " + query + UiStrings.QuerySuffixText();
            string hint = query.Length == 0
                ? (invoiceItemPicker ? "اختر صنفاً أو متغيراً صالحاً للفاتورة" : "ابحث باسم الصنف أو الباركود")
                : "ابدأ بكتابة اسم الصنف أو رقم الصنف، ثم اضغط Enter";

            // The highlight hint is passed only for a refresh of the same query, so the surface
            // can keep the row the user was looking at.
            _surface.SetRows(result.Rows, result.Total, result.AllLoaded, status, hint, highlightHint);

            if (result.Rows.Count > 0)
            {
                if (invoiceItemPicker && !string.IsNullOrWhiteSpace(result.Rows[0].StoreName))
                {
                    _surface.SetSubtitle("المخزن: " + result.Rows[0].StoreName.Trim() + " — كل الفواتير");
                }
                else if (!invoiceItemPicker)
                {
                    _surface.SetSubtitle("كل المستودعات — بدون تصفية حسب المخزن");
                }
            }

            // The deep-search notice takes priority over the normalized notice. Otherwise any
            // earlier notice is cleared.
            if (result.Deep)
            {
                _surface.ShowNotice("بحث شامل: ظهرت أصناف تطابق الحرف أو الرقم المكتوب"
                    + (result.DeepCapped ? " (أول " + ItemPickerControl.FormatCount(result.Rows.Count)
                        + " فقط — ضِق كلمة البحث لرؤية الباقي)" : "."), true);
                return;
            }

            if (result.Normalized)
            {
                _surface.ShowNotice("لا توجد نتائج لفئة " + query + "، لذلك عرضنا العناصر في فئة أقرب إلى " + result.Query + ".", true);
                return;
            }

            _surface.ShowNotice(null, false);
        }

        /// <summary>
        /// First page plus the match count, off the UI thread. The page query runs while the
        /// count is taken; when the count only matches after digit/letter normalization the
        /// page is fetched again for the normalized text.
        /// </summary>
        private SearchPageResult FetchFirstPage(string q, int store, int chunk, bool units, int tier, CancellationToken ct)
        {
            // Checked first so a search cancelled while queued does not reach the database at all.
            ct.ThrowIfCancellationRequested();
            // The first-page query starts on the thread pool at once while this thread takes the
            // count, so the two round trips overlap.
            Task<DataTable> pageTask = Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                return _dbSearchPage(q, store, 1, chunk);
            }, ct);

            try
            {
                // Runs on the calling pool thread while pageTask runs in parallel.
                int total = _dbCountSearch(q, store);
                ct.ThrowIfCancellationRequested();
                string shownQuery = q;
                bool normalized = false;
                // Normalization is tried only when a query of two or more characters counted zero.
                // It is adopted only when the normalized text is not blank, differs from the
                // original and counts above zero.
                if (total == 0 && q.Length >= 2)
                {
                    string normalizedDigits = AccountLookupUiHelper.NormalizeArabic(MelroliaFormats.NormalizeDigits(q));
                    if (!string.IsNullOrWhiteSpace(normalizedDigits)
                        && !string.Equals(normalizedDigits, q, StringComparison.Ordinal))
                    {
                        int retryTotal = _dbCountSearch(normalizedDigits, store);
                        ct.ThrowIfCancellationRequested();
                        if (retryTotal > 0)
                        {
                            shownQuery = normalizedDigits;
                            total = retryTotal;
                            normalized = true;
                        }
                    }
                }

                DataTable data;
                if (normalized)
                {
                    // The parallel page fetched the original text and is abandoned. ObserveFault
                    // keeps any failure it may have from being reported as an unobserved task
                    // exception.
                    ObserveFault(pageTask);
                    data = _dbSearchPage(shownQuery, store, 1, chunk);
                }
                else
                {
                    // GetResult waits for the parallel page and rethrows its original exception
                    // rather than an AggregateException.
                    data = pageTask.GetAwaiter().GetResult();
                }
                ct.ThrowIfCancellationRequested();

                int raw = data?.Rows.Count ?? 0;
                // A count smaller than the rows returned is raised to match: a count of 30 with 50
                // rows gives a total of 50.
                if (total < raw)
                {
                    total = raw;
                }

                // The server search found nothing: fall back to the token search over every code.
                if (total == 0 && q.Length >= 2)
                {
                    SearchPageResult deep = DeepSearch(q, store, units, tier, ct);
                    if (deep != null)
                    {
                        return deep;
                    }
                }

                // The raw count is measured before stock text and costs are applied, and before
                // ToRows drops component rows.
                data = ApplyStockAndCost(data, store);
                ct.ThrowIfCancellationRequested();

                // Everything counts as loaded when the page came back short or the total fits in
                // one page. With a chunk of 50: 30 raw rows gives true, 50 rows with total 50
                // gives true, and 50 rows with total 51 gives false.
                return new SearchPageResult
                {
                    Rows = ToRows(data, tier),
                    Page = data,
                    Total = total,
                    RawCount = raw,
                    Query = shownQuery,
                    Normalized = normalized,
                    AllLoaded = raw < chunk || total <= chunk
                };
            }
            catch
            {
                // On any failure, including cancellation, the parallel page task is observed
                // before the exception is rethrown to ReRunSearchAsync.
                ObserveFault(pageTask);
                throw;
            }
        }

        /// <summary>One further page of the current search.</summary>
        private SearchPageResult FetchPage(string q, int store, int page, int size, int tier, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Cancellation is checked around each database call and after costing, so a superseded
            // load stops at the next boundary.
            DataTable data = _dbSearchPage(q, store, page, size);
            ct.ThrowIfCancellationRequested();

            // RawCount is measured before ApplyStockAndCost and before ToRows drops component
            // rows, so LoadNextPageAsync judges the end of the results on what the server
            // returned.
            int raw = data?.Rows.Count ?? 0;
            data = ApplyStockAndCost(data, store);
            ct.ThrowIfCancellationRequested();

            return new SearchPageResult
            {
                Rows = ToRows(data, tier),
                RawCount = raw
            };
        }

        /// <summary>Everything after <paramref name="skip"/>, from one query made at the total.</summary>
        private SearchPageResult FetchRemaining(string q, int store, int skip, int total, int tier, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Fetches one page starting at 1, sized to the whole total, and keeps only what lies
            // past skip. With skip 100 and total 130, one query of 130 rows is made and rows 100
            // to 129 are imported. The skip + 1 floor keeps the size positive.
            DataTable all = _dbSearchPage(q, store, 1, Math.Max(total, skip + 1)) ?? new DataTable();
            ct.ThrowIfCancellationRequested();

            DataTable page = all.Clone();
            // The rows before skip were already shown by earlier pages, so they are left out.
            for (int i = skip; i < all.Rows.Count; i++)
            {
                page.ImportRow(all.Rows[i]);
            }

            page = ApplyStockAndCost(page, store);
            ct.ThrowIfCancellationRequested();

            return new SearchPageResult
            {
                Rows = ToRows(page, tier),
                RawCount = page.Rows.Count
            };
        }

        /// <summary>Observes a fault on an abandoned task so it is not reported as unobserved.</summary>
        private static void ObserveFault(Task task)
        {
            // Reading Exception in a continuation that runs only on fault marks the fault as
            // observed. A null task is ignored.
            task?.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        #endregion

        #region Paging

        private async void OnLoadMoreRequested()
        {
            // After a failure, only the explicit retry may load again. This keeps scrolling from
            // hammering a failing database.
            if (_loadFailed) return;
            await LoadNextPageAsync();
        }

        /// <summary>Retries the failed page.</summary>
        private async void OnRetryMoreRequested()
        {
            // Clears the failure flag first, since LoadNextPageAsync refuses to run while it is
            // set.
            _loadFailed = false;
            await LoadNextPageAsync();
        }

        /// <summary>
        /// Pulls the next page. Stops for good once a raw page comes back short, so it never
        /// re-fetches an empty page.
        /// </summary>
        private async Task<bool> LoadNextPageAsync()
        {
            // Refuses while there is no surface, no live result, nothing left, a load already
            // running, a recorded failure or no token. It returns true only when a live result is
            // already complete.
            if (_surface == null || !_resultsLive || _allLoaded || _loadingMore || _loadFailed || _cts == null)
            {
                return _allLoaded && _resultsLive;
            }

            // Capture everything this chunk depends on before leaving the UI thread.
            int awaiting = _searchGeneration;
            // Everything this chunk depends on is captured before leaving the UI thread. A new
            // search may change these fields while the fetch runs.
            CancellationToken ct = _cts.Token;
            string q = _fetchQuery;
            int page = _nextPage;
            int chunk = _pageSize;
            int store = _storeId;
            int total = _total;
            int tier = ResolvePriceTier();

            // Marked before the await so a second scroll request returns at once instead of
            // fetching the same page twice.
            _loadingMore = true;
            _surface.SetLoadingMore(true);

            try
            {
                SearchPageResult next = await Task.Run(() => FetchPage(q, store, page, chunk, tier, ct), ct);

                // A result for an older generation, or for a closed form, is discarded.
                if (awaiting != _searchGeneration || IsDisposed || Disposing || _surface == null)
                {
                    return false;
                }

                // Worked example with chunk 50 and total 120: page 2 returns 50 raw rows and 2 ×
                // 50 = 100 is below 120, so paging continues. Page 3 returns 20 rows, fewer than
                // 50, so everything is loaded. The long cast keeps page × chunk from overflowing.
                _nextPage = page + 1;
                // Raw rows are added so that EnsureAllLoadedAsync later skips exactly what the
                // server already returned.
                _rawLoaded += next.RawCount;

                // Judged on the raw page, never the converted one.
                _allLoaded = next.RawCount < chunk || (long)page * chunk >= total;
                _surface.AppendRows(next.Rows, total, _allLoaded);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Errors other than cancellation or disposal are handed to HandleLoadMoreFailure,
                // which returns false.
                return HandleLoadMoreFailure(ex, awaiting, "بحث منتقي الأصناف — المزيد");
            }
            finally
            {
                // Only a load still owned by the current generation clears the flag and the
                // indicator. A newer search has already reset _loadingMore itself.
                if (awaiting == _searchGeneration)
                {
                    _loadingMore = false;
                    _surface?.SetLoadingMore(false);
                }
            }
        }

        /// <summary>
        /// Loads every remaining row of the current search, up to <see cref="FullLoadCap"/>,
        /// waiting out any page load already running.
        /// </summary>
        private async Task<bool> EnsureAllLoadedAsync()
        {
            // Returns true at once when the live result is already complete, and false when there
            // is no live result.
            if (_surface == null || !_resultsLive)
            {
                return false;
            }
            if (_allLoaded)
            {
                return true;
            }
            // Totals above FullLoadCap are not pulled in one query: with a total of 2500, the call
            // returns false and the list stays paged.
            if (_total > FullLoadCap || _cts == null)
            {
                return false;
            }

            int awaiting = _searchGeneration;
            // Polls every 40 ms until a running page load ends, and gives up if a new search or a
            // close changed the generation meanwhile.
            while (_loadingMore)
            {
                await Task.Delay(40);
                if (awaiting != _searchGeneration || _surface == null)
                {
                    return false;
                }
            }

            // The page load that was awaited may have reached the end, in which case there is
            // nothing left to fetch.
            if (_allLoaded)
            {
                return true;
            }

            CancellationToken ct = _cts.Token;
            string q = _fetchQuery;
            int store = _storeId;
            // Captured after the wait so the skip includes the rows of the page load that just
            // finished.
            int skip = _rawLoaded;
            int total = _total;
            int tier = ResolvePriceTier();

            _loadingMore = true;
            _surface.SetLoadingMore(true);

            try
            {
                SearchPageResult rest = await Task.Run(() => FetchRemaining(q, store, skip, total, tier, ct), ct);

                if (awaiting != _searchGeneration || IsDisposed || Disposing || _surface == null)
                {
                    return false;
                }

                // Completion is set unconditionally, since FetchRemaining asked for the whole
                // total in one query.
                _rawLoaded += rest.RawCount;
                _allLoaded = true;
                _surface.AppendRows(rest.Rows, total, true);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (Exception ex)
            {
                return HandleLoadMoreFailure(ex, awaiting, UiStrings.LoadAllContextText());
            }
            finally
            {
                if (awaiting == _searchGeneration)
                {
                    _loadingMore = false;
                    _surface?.SetLoadingMore(false);
                }
            }
        }

        /// <summary>
        /// Ignores failures of superseded loads and of a closing form. Otherwise it logs the error,
        /// blocks further loads until retry, shows the surface's error row and returns false.
        /// </summary>
        private bool HandleLoadMoreFailure(Exception ex, int generation, string where)
        {
            if (generation != _searchGeneration || IsDisposed || Disposing || _surface == null)
            {
                return false;
            }

            MelroliaErrorHandling.TryLogException(
                ex, MelroliaErrorCategory.Inventory, where, "FrmItemPicker",
                null, "أعد المحاولة من منتقي الأصناف", null, null, null, MelroliaErrorSeverity.Error);
            _loadFailed = true;
            _surface.ShowMoreError();
            return false;
        }

        #endregion

        #region Window shell

        /// <summary>Keeps the Windows drop shadow on the borderless window.</summary>
        protected override CreateParams CreateParams
        {
            get
            {
                // Keeps the base parameters and only adds the shadow bit to the class style.
                CreateParams p = base.CreateParams;
                p.ClassStyle |= CS_DROPSHADOW;
                return p;
            }
        }

        /// <summary>Opens with the window already at its estimated fit, so the first rows never wait on the window growing.</summary>
        private void ApplyInitialSize()
        {
            try
            {
                // Sizes for the screen under the cursor, allowing 72% of its working-area height
                // for the fit. On a working area 1040 high, that gives 748 available, and the
                // result is kept 16 px short of the working area in each dimension.
                Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
                Size fit = FitToRows((int)(work.Height * 0.72), work.Width);
                ClientSize = new Size(
                    Math.Min(fit.Width, work.Width - 16),
                    Math.Min(fit.Height, work.Height - 16));
            }
            catch (ArgumentException)
            {
                // No usable screen to measure against; leave the designer size.
            }
        }

        /// <summary>
        /// The minimum is tested first, so when min exceeds max the result is min.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        #endregion

        #region WPF host

        private void BuildHost()
        {
            try
            {
                // Every surface handler subscribed here is unsubscribed in OnHostFormClosed. Both
                // lists must be changed together.
                _surface = new ItemPickerControl();
                _surface.SearchTextChanged += OnSearchTextChanged;
                _surface.ConfirmRequested += OnConfirmRequested;
                _surface.RowActivated += OnRowActivated;
                _surface.CancelRequested += ClosePicker;
                _surface.DragRequested += OnDragRequested;
                _surface.ShowAllUnitsToggled += OnShowAllUnitsToggled;
                _surface.LoadMoreRequested += OnLoadMoreRequested;
                _surface.RetryMoreRequested += OnRetryMoreRequested;
                _surface.UnexpectedFailure += OnUnexpectedFailure;
                // Assigned as a delegate rather than subscribed as an event, and set to null again
                // on close.
                _surface.EnsureAllLoaded = EnsureAllLoadedAsync;
                _surface.ResizeStarted += BeginResize;
                _surface.ResizeMoved += TrackResize;
                _surface.ResizeCompleted += EndResize;
                _surface.ColumnVisibilityChanged += SaveColumnVisibility;

                // The host fills the form, so the WPF surface draws all chrome of the borderless
                // window, including its resize grips.
                _host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);

                // Subscribed here rather than in WireEvents so that it runs before
                // Form_FormClosed.
                FormClosed += OnHostFormClosed;
            }
            catch (Exception ex)
            {
                // The form stays open but cannot search; the failure is reported once it is shown.
                _hostFailure = ex;
                // A partly built control is dropped so every later entry point takes the path for
                // a missing surface.
                _surface = null;
            }
        }

        private void RegisterOutsideClickFilter()
        {
            // The flag prevents OfferQuickAdd's re-registration after its dialogs from installing
            // a second filter.
            if (_outsideFilterRegistered) return;
            _outsideClickFilter = new PickerOutsideClickFilter(this);
            Application.AddMessageFilter(_outsideClickFilter);
            _outsideFilterRegistered = true;
        }

        private void UnregisterOutsideClickFilter()
        {
            if (!_outsideFilterRegistered || _outsideClickFilter == null) return;
            try
            {
                // The removal is wrapped in a try, and the flag and reference are cleared in
                // either case.
                Application.RemoveMessageFilter(_outsideClickFilter);
            }
            catch
            {
                // Filter already gone with the message loop.
            }
            _outsideFilterRegistered = false;
            _outsideClickFilter = null;
        }

        private void OnHostFormClosed(object sender, FormClosedEventArgs e)
        {
            // Removes the outside-click filter first, since it holds a reference to this form.
            UnregisterOutsideClickFilter();

            if (_surface != null)
            {
                // Detaches every handler subscribed in BuildHost, so a late WPF event cannot call
                // back into a closed form.
                _surface.SearchTextChanged -= OnSearchTextChanged;
                _surface.ConfirmRequested -= OnConfirmRequested;
                _surface.RowActivated -= OnRowActivated;
                _surface.CancelRequested -= ClosePicker;
                _surface.DragRequested -= OnDragRequested;
                _surface.ShowAllUnitsToggled -= OnShowAllUnitsToggled;
                _surface.LoadMoreRequested -= OnLoadMoreRequested;
                _surface.RetryMoreRequested -= OnRetryMoreRequested;
                _surface.UnexpectedFailure -= OnUnexpectedFailure;
                _surface.EnsureAllLoaded = null;
                _surface.ResizeStarted -= BeginResize;
                _surface.ResizeMoved -= TrackResize;
                _surface.ResizeCompleted -= EndResize;
                _surface.ColumnVisibilityChanged -= SaveColumnVisibility;
            }

            if (_host != null)
            {
                // The child is detached before the host is disposed. _surface is then set to null,
                // which every pending await checks.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }

            _surface = null;
        }

        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Takes the source and sets the field to null first, so paging code that checks _cts
            // sees there is nothing to load.
            CancellationTokenSource search = _cts;
            _cts = null;

            // A search still awaiting the database must not write to the window after it is gone.
            _searchGeneration++;
            if (search != null)
            {
                try { search.Cancel(); }
                catch (ObjectDisposedException) { }
                search.Dispose();
            }

            // Stopped and disposed so a pending tick cannot start a search on the closed form.
            _debounce.Stop();
            _debounce.Dispose();
        }

        private async void OnShown(object sender, EventArgs e)
        {
            // The async void handler only awaits InitializeAsync, which catches its own failures.
            await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // Without a surface, the build failure, or a placeholder exception, is logged and
            // shown, and the picker closes through the posted path.
            if (_surface == null)
            {
                MelroliaErrorHandling.TryLogException(
                    _hostFailure ?? new InvalidOperationException(UiStrings.HostMissingText()),
                    MelroliaErrorCategory.Ui, UiStrings.HostFailureContextText(), "FrmItemPicker",
                    null, UiStrings.HostFailureRecoveryText(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "تعذر نقل الأصناف الآن", UiStrings.HostFailureMessageText(), UiStrings.ErrorTitleText(), _hostFailure);
                ClosePicker();
                return;
            }

            try
            {
                // The outside-click filter is registered only after the form is shown, so clicks
                // during construction cannot trigger a close.
                RegisterOutsideClickFilter();
                // The cost column, the hidden columns and the all-units option are applied before
                // the first search fills the grid.
                _surface.EnsureColumns(IsCostVisible());
                _surface.SetVisibleColumns(ItemPickerUserPrefs.HiddenColumns());
                _surface.SetAllUnitsOption(_setShowAllUnits != null, ReadShowAllUnits());

                // The companion leaves focus where it is. The modal picker selects the host and
                // queues focus to the search box at Input priority, after the dispatcher's
                // higher-priority layout and render work.
                if (!_liveCompanion)
                {
                    if (_host != null && !_host.IsDisposed)
                    {
                        _host.Select();
                    }
                    // Captured before the dispatch so the queued call knows whether seeded text
                    // was present when the form opened.
                    bool hasInitial = _surface.SearchText.Length > 0;
                    _surface.Dispatcher.BeginInvoke(new Action(() => _surface?.FocusSearch(hasInitial)), DispatcherPriority.Input);
                }

                // Runs the first search for the seeded or empty text. With empty text, the cached
                // first page paints first.
                await ReRunSearchAsync(true);
            }
            catch (Exception ex)
            {
                // Failures raised after the form closed are not reported.
                if (IsDisposed || Disposing || _surface == null)
                {
                    return;
                }
                OnUnexpectedFailure(ex, UiStrings.InitializeFailureContextText());
            }
        }

        private bool ReadShowAllUnits()
        {
            // Without a getter, the option starts unchecked. A throwing getter is logged and also
            // gives false.
            if (_getShowAllUnits == null) return false;
            try
            {
                return _getShowAllUnits();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Inventory, UiStrings.ShowAllUnitsReadContextText(), "FrmItemPicker",
                    null, UiStrings.ShowAllUnitsReadRecoveryText(), null, null, null, MelroliaErrorSeverity.Warning);
                return false;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is consumed here and closes through the posted path in ClosePicker, not
            // inline.
            if (keyData == Keys.Escape && !IsDisposed && !Disposing)
            {
                ClosePicker();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void OnDragRequested()
        {
            UiKit.DragFormByCaption(this);
        }

        /// <summary>Faults the hand-painted surface reports.</summary>
        private void OnUnexpectedFailure(Exception ex, string where)
        {
            MelroliaErrorHandling.TryLogException(
                ex, MelroliaErrorCategory.Ui,
                string.IsNullOrWhiteSpace(where) ? "الشاشة المرسومة يدويًا" : where,
                "FrmItemPicker", null, "فتح الشاشة مجددًا", null, null, null, MelroliaErrorSeverity.Error);
            _surface?.ShowNotice("تعذر عرض هذه الشاشة — أعد فتحها أو تواصل مع مسؤول النظال ثم أرسل الخطأ من شاشة الأخطاء بالضغط على Ctrl+F12 وابحث عن الأخطاء الخطيرة", true);
        }

        #endregion

        #region Typing and confirm

        private void SetSearchText(string text)
        {
            // Does nothing without a surface. Null becomes empty text.
            if (_surface == null) return;
            _surface.SetSearchText(text ?? string.Empty);
            // Recording the set text as last typed makes the next keystroke count as a
            // continuation from it rather than as a replacement.
            _lastTypedText = _surface.SearchText;
        }

        private void OnSearchTextChanged(string text)
        {
            // Burst tracking runs on every change, before the debounce restarts, so the scan test
            // sees each step of a scanner's input.
            TrackTypingBurst(text ?? string.Empty);
            // Stop followed by Start restarts the 250 ms interval, so the search runs 250 ms after
            // the last change.
            _debounce.Stop();
            _debounce.Start();
        }

        /// <summary>
        /// Remembers where the current typing burst started, so the scan test covers the whole
        /// typed run rather than one event's delta.
        /// </summary>
        private void TrackTypingBurst(string text)
        {
            // Worked example: with "ab" last seen, "abc" arriving within 60 ms continues the
            // burst. After a longer pause, a new burst starts with _burstFromLength set to 2.
            // Replaced or shortened text restarts the burst from length 0.
            int now = Environment.TickCount;
            bool continued = text.Length > _lastTypedText.Length
                && text.StartsWith(_lastTypedText, StringComparison.Ordinal);
            if (!continued || now - _burstLastTick > BurstGapMs)
            {
                _burstFromLength = continued ? _lastTypedText.Length : 0;
                _burstStartTick = now;
            }
            _burstLastTick = now;
            _lastTypedText = text;
        }

        /// <summary>
        /// True when the typed run looks like a scanner burst: enough characters, no spaces, and
        /// the average gap inside the burst under the per-character ceiling.
        /// </summary>
        private bool IsFastTypingQualified(string text)
        {
            // Worked example: eight characters added over 200 ms qualify, since 200 ≤ (8 − 1) × 35
            // = 245. The same eight over 400 ms do not, and neither does any text containing a
            // space.
            if (!string.Equals(text, _lastTypedText, StringComparison.Ordinal)) return false;
            int added = text.Trim().Length - _burstFromLength;
            if (added < ScanMinChars || text.IndexOf(' ') >= 0) return false;
            return _burstLastTick - _burstStartTick <= (added - 1) * ScanMaxMsPerChar;
        }

        private void OnConfirmRequested()
        {
            if (_surface == null) return;

            // With a search pending, Enter is remembered and the finishing search acts on it, so a
            // fast Enter after typing does not pick a stale row.
            if (HasPendingSearch())
            {
                _enterPending = true;
                // A search starts only when the debounce is armed or no search is already fetching
                // this exact text. Otherwise the running search takes up _enterPending when it
                // finishes.
                if (_debounce.Enabled || !string.Equals(CurrentQuery(), _inFlightQuery, StringComparison.Ordinal))
                {
                    _ = ReRunSearchAsync(true);
                }
                return;
            }

            PickCheckedOrHighlighted();
        }

        private void PickCheckedOrHighlighted()
        {
            // Checked rows win. The highlighted row is used only when nothing is checked.
            List<PickedItem> picked = _surface.GetPickedItems();
            if (picked.Count > 0)
            {
                ConfirmSelection(picked);
                return;
            }

            ItemRowViewModel row = _surface.HighlightedRow;
            if (row == null)
            {
                // With no row at all, a modal picker whose finished search found nothing offers
                // quick-add for the current text.
                if (!_liveCompanion && _resultsLive && _total == 0 && !string.IsNullOrWhiteSpace(CurrentQuery()))
                {
                    OfferQuickAdd(CurrentQuery());
                }
                return;
            }

            ConfirmSelection(new List<PickedItem> { row.Item });
        }

        private static bool IsBarcodeShape(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Length and character rules apply to the text after MelroliaFormats.NormalizeDigits
            // and trimming.
            string t = MelroliaFormats.NormalizeDigits(text).Trim();
            // Digits are normalized and the text trimmed before the length and character rules
            // apply. The result must be 4 to 24 characters long.
            if (t.Length < 4 || t.Length > 24)
            {
                return false;
            }

            int digits = 0;
            foreach (char c in t)
            {
                // Any inner whitespace marks the text as a search phrase rather than a code.
                if (char.IsWhiteSpace(c))
                {
                    // A typed search sentence belongs in search.
                    return false;
                }

                if (c >= '0' && c <= '9')
                {
                    digits++;
                    continue;
                }

                // Latin letters, hyphen, underscore and dot are allowed but not counted. Any other
                // character rejects the text.
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-' || c == '_' || c == '.')
                {
                    continue;
                }

                return false;
            }

            // Examples: "ab-1234" has 7 characters and 4 digits, so it is barcode-shaped. "12ab"
            // has only 2 digits, so it is not.
            return digits >= 4;
        }

        private bool OfferQuickAdd(string text)
        {
            // Quick-add never runs in the companion, on a closing form or for blank text.
            if (_liveCompanion || IsDisposed || Disposing || string.IsNullOrWhiteSpace(text)) return false;

            string q = text.Trim();
            bool barcode = IsBarcodeShape(q);

            // Permission goes first: a read-only operator gets the plain explanation rather
            // than being asked whether an item may be created they could not create.
            PermissionRecord perm = PermissionService.For("D-Items");
            if (perm == null || !perm.CanAdd)
            {
                // The filter is removed while the warning shows, because clicks on the dialog fall
                // outside the picker's bounds and would otherwise close it.
                UnregisterOutsideClickFilter();

                try
                {
                    MelroliaDialogs.Warn(
                        this,
                        "لا توجد صلاحية إضافة صنف",
                        UiStrings.MissingItemPrefixText() + (barcode ? UiStrings.BarcodeWordText() : UiStrings.ItemWordText())
                        + UiStrings.OpenQuoteText() + q + "» غير موجود، ولا تملك صلاحية إضافة صنف جديد."
                        + Environment.NewLine
                        + "اطلب من مسؤول النظام منح الصلاحية (D-Items إضافة جديد)، أو اطلب من شخص إضافته قبل العودة للمنتقي.",
                        null);
                }
                finally
                {
                    // Re-registers the filter and returns focus to the search box only when the
                    // picker is still open and visible.
                    if (!IsDisposed && Visible)
                    {
                        RegisterOutsideClickFilter();
                        _surface?.FocusSearch(true);
                    }
                }

                return false;
            }

            UnregisterOutsideClickFilter();

            try
            {
                // Declining the offer returns false without opening the quick-add dialog.
                if (!MelroliaDialogs.Confirm(this,
                    barcode ? "باركود غير موجود" : UiStrings.ItemNotFoundTitleText(),
                    (barcode ? "باركود «" : UiStrings.ItemNotFoundPrefixText()) + q + "» غير مسجل — يمكنك إنشاء صنف جديد وربطه بهذا الباركود مباشرة.",
                    "إنشاء صنف جديد", "إغلاق", true, false))
                {
                    return false;
                }

                // A barcode-shaped query is passed in the second argument and any other text in
                // the third, with the remaining one left empty.
                var addDlg = FrmQuickAddItem.OpenQuickAdd(this, barcode ? q : string.Empty, barcode ? string.Empty : q);
                if (addDlg == null || !addDlg.Added)
                {
                    return false;
                }

                // Default unit name, kept when the units cache is missing, lacks the columns, has
                // no matching UnitID or throws.
                string unitName = "قطعة";
                try
                {
                    DataTable units = MelroliaLookupCacheService.GetUnits(false);
                    if (units != null && units.Columns.Contains("UnitID") && units.Columns.Contains("UnitName"))
                    {
                        foreach (DataRow r in units.Rows)
                        {
                            if (r.RowState != DataRowState.Deleted
                                && Convert.ToInt32(r["UnitID"]) == addDlg.UnitID)
                            {
                                unitName = Convert.ToString(r["UnitName"]) ?? "قطعة";
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    // Cache unavailable — keep the default unit name rather than block confirmation.
                }

                // The display name joins the item name and the unit name with " / ", or uses the
                // item name alone when the unit name is blank.
                string display = string.IsNullOrWhiteSpace(unitName) ? addDlg.ItemName : addDlg.ItemName + " / " + unitName;

                // Builds the new item's row without another search. The store falls back to 1 when
                // the picker has no positive store, and the stock starts at zero.
                var newItem = new PickedItem
                {
                    StoreID = _storeId > 0 ? _storeId : 1,
                    ItemID = addDlg.ItemID,
                    ItemUnitID = addDlg.ItemUnitID,
                    Barcode = addDlg.Barcode ?? string.Empty,
                    ItemCode = addDlg.ItemCode ?? string.Empty,
                    ItemName = display,
                    DisplayName = display,
                    UnitName = unitName,
                    VariantKind = "مادة أولية أساسية وحيدة",
                    CurrQty = decimal.Zero,
                    Cost = addDlg.PurPrice,
                    PurPrice = addDlg.PurPrice,
                    SalePrice1 = addDlg.SalePrice1,
                    SalePrice2 = addDlg.SalePrice2,
                    SalePrice3 = addDlg.SalePrice3,
                    SalePrice4 = addDlg.SalePrice4
                };

                // Confirms the new item like any picked row. The confirmation closes the picker,
                // so the finally below skips re-registration.
                ConfirmSelection(new List<PickedItem> { newItem });
                return true;
            }
            finally
            {
                // After an OK close, the filter is not re-registered and the focus is not
                // restored.
                if (!IsDisposed && Visible && DialogResult != DialogResult.OK)
                {
                    RegisterOutsideClickFilter();
                    _surface?.FocusSearch(true);
                }
            }
        }

        /// <summary>
        /// Checks the activated row and confirms every checked row when a multi-selection is in
        /// progress; otherwise confirms the activated row alone.
        /// </summary>
        private void OnRowActivated(ItemRowViewModel row)
        {
            // Ignored without a surface or a row.
            if (_surface == null || row == null) return;

            // With a multi-selection in progress, the activated row joins the checked set and the
            // whole set is confirmed.
            if (_surface.CheckedCount > 0)
            {
                if (!row.IsChecked)
                {
                    _surface.SetRowChecked(row, true);
                }
                ConfirmSelection(_surface.GetPickedItems());
                return;
            }

            ConfirmSelection(new List<PickedItem> { row.Item });
        }

        /// <summary>
        /// Commits the single loaded row whose barcode or code equals the query. Two or more
        /// matching rows leave the choice to the operator.
        /// </summary>
        private bool TryCommitExactMatch(string query)
        {
            // The whole result set must be loaded. While pages are still pending, a second match
            // could be unseen, so no commit happens.
            if (_surface == null || !_allLoaded || string.IsNullOrWhiteSpace(query)) return false;

            ItemRowViewModel match = null;
            foreach (ItemRowViewModel row in _surface.LoadedRows)
            {
                // A row matches when either its barcode or its code equals the query under
                // SearchText's normalized comparison.
                if (!SearchText.EqualsNormalized(row.Barcode, query) && !SearchText.EqualsNormalized(row.Code, query)) continue;
                // A second match aborts at once, leaving the choice to the operator.
                if (match != null) return false;
                match = row;
            }
            if (match == null) return false;

            // With nothing checked, the single match is confirmed directly. Otherwise it joins the
            // multi-selection and the picker stays open.
            if (_surface.CheckedCount == 0)
            {
                ConfirmSelection(new List<PickedItem> { match.Item });
                return true;
            }

            _surface.SetRowChecked(match, true);
            _surface.SelectRow(match, true);
            _surface.ShowNotice("تمت إضافة الصنف المطابق للباركود إلى الاختيار المتعدد: " + match.ReviewText + ". الوضع المقترن بقي مفتوحاً — اضغط Ctrl+Enter لإضافته أو Ctrl+Delete لإلغاء التحديد.", false);
            _surface.FocusSearch(true);
            return true;
        }

        private async void OnShowAllUnitsToggled(bool showAll)
        {
            try
            {
                // The preference is written before the search so that the delegates read the new
                // setting.
                _setShowAllUnits?.Invoke(showAll);
                await ReRunSearchAsync(true);
                _surface?.FocusSearch(false);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Inventory, UiStrings.ShowAllUnitsContextText(), "FrmItemPicker",
                    null, UiStrings.ShowAllUnitsRecoveryText(), null, null, null, MelroliaErrorSeverity.Error);
                if (_surface != null)
                {
                    // On failure, the checkbox is set back to its previous state and a notice is
                    // shown.
                    _surface.SetAllUnitsChecked(!showAll);
                    _surface.ShowNotice(UiStrings.ShowAllUnitsFailedText(), true);
                }
            }
        }

        #endregion

        /// <summary>Row count the default size is fitted to.</summary>
        private const int DefaultVisibleRows = 10;

        private const int MinVisibleRows = 5;

        /// <summary>Resize floor: the fixed chrome plus three rows, so the grip can never hide the results.</summary>
        private const int MinResizeRows = 3;

        private const int DesignMinWidthCompact = 740;
        private const int DesignMaxWidthCompact = 1000;

        private const int DesignMinWidthResize = 520;

        /// <summary>Width as a share of the working area.</summary>
        private const double WidthRatio = 0.56;

        #region Customer size

        /// <summary>Pointer position when the current drag began.</summary>
        private Point _resizeOrigin;

        /// <summary>Window bounds when the current drag began.</summary>
        private Rectangle _resizeStart;

        /// <summary>
        /// True when the corner grip started the drag. Only then does horizontal movement change
        /// the width.
        /// </summary>
        private bool _resizeCorner;
        /// <summary>
        /// Set by BeginResize and cleared by EndResize. TrackResize ignores movement while it is
        /// false.
        /// </summary>
        private bool _resizing;

        #endregion

        #region Live companion

        /// <summary>Whether this instance is the persistent companion rather than a modal picker.</summary>
        private bool _liveCompanion;

        /// <summary>True when the picker runs persistently beside its host instead of modally.</summary>
        public bool LiveCompanion => _liveCompanion;

        /// <summary>The companion must never take focus from the screen the user is working in.</summary>
        protected override bool ShowWithoutActivation => _liveCompanion;

        /// <summary>Marks the picker as the persistent companion and tells its surface how to present.</summary>
        public void ConfigureLive(bool live)
        {
            // Stored first so ShowWithoutActivation and the later checks see the mode. The surface
            // switches to the compact presentation when it exists.
            _liveCompanion = live;
            _surface?.SetCompact(live);
        }

        #endregion

        #region Size and placement

        /// <summary>Default size, or the user's last chosen size.</summary>
        private Size FitToRows(int availableHeight, int availableWidth)
        {
            // The DPI scale converts the unscaled stored sizes and the chrome and row estimates to
            // pixels.
            double scale = MelroliaStartupStage.DpiScale();

            // A remembered size wins: once the user has dragged the grip, their choice is the size.
            if (ItemPickerUserPrefs.TryGetSize(out int savedWidth, out int savedHeight))
            {
                // A saved size is stored in unscaled units and is multiplied by the scale here.
                // For example, 1000 × 600 at scale 1.25 becomes 1250 × 750.
                return new Size((int)Math.Round(savedWidth * scale), (int)Math.Round(savedHeight * scale));
            }

            // Fallback estimates of 262 and 40 are used when no surface exists yet, as during
            // ApplyInitialSize in the constructor.
            double chrome = (_surface != null ? _surface.ChromeHeightEstimate : 262d) * scale;
            double row = (_surface != null ? _surface.RowHeightEstimate : 40d) * scale;
            // Worked example at scale 1 with 748 available: (748 − 262) ÷ 40 gives 12 rows,
            // clamped to between 5 and 10. The height is then 262 + 400 = 662.
            int rows = (int)Math.Floor((availableHeight - chrome) / Math.Max(1d, row));
            int visible = Math.Max(MinVisibleRows, Math.Min(DefaultVisibleRows, rows));

            int height = (int)Math.Round(chrome + (visible * row));

            // Worked example at scale 1 with a width of 1920: 56% gives 1075, clamped into 740 to
            // 1000 to give 1000. That is below 1920 − 24, so the width is 1000.
            int width = Math.Min(
                Clamp((int)(availableWidth * WidthRatio), (int)(740d * scale), (int)(1000d * scale)),
                Math.Max(320, availableWidth - 24));

            return new Size(width, height);
        }

        /// <summary>
        /// Resizes from the left or the bottom-left grip (right-to-left layout). The right edge
        /// stays put while dragging.
        /// </summary>
        private void BeginResize(bool corner)
        {
            // Records the cursor and the bounds at the start of the drag. TrackResize measures
            // every movement against these fixed values.
            _resizeCorner = corner;
            _resizeOrigin = Cursor.Position;
            _resizeStart = Bounds;
            _resizing = true;
        }

        private void TrackResize()
        {
            // Movement without an active drag is ignored.
            if (!_resizing || IsDisposed || Disposing) return;

            Point cursor = Cursor.Position;
            // The height follows vertical movement from either grip. The width changes only on the
            // corner grip, and grows as the cursor moves left.
            int heightDelta = cursor.Y - _resizeOrigin.Y;
            int widthDelta = _resizeCorner ? _resizeOrigin.X - cursor.X : 0;

            // Uses the working area of the screen where the drag started, or the primary screen
            // when that lookup fails.
            Rectangle work;
            try { work = Screen.FromPoint(_resizeStart.Location).WorkingArea; }
            catch (ArgumentException) { work = Screen.PrimaryScreen.WorkingArea; }

            double scale = MelroliaStartupStage.DpiScale();

            // A live result set must never be squeezed below three rows.
            int minWidth = (int)(520d * scale);
            // The minimum height is the chrome plus three rows, and the minimum width is 520, both
            // scaled.
            int minHeight = (int)(((_surface != null ? _surface.ChromeHeightEstimate : 262d)
                                  + (MinResizeRows * (_surface != null ? _surface.RowHeightEstimate : 40d))) * scale);

            // The width is capped at the working-area width and the height at the space below the
            // window's top. Each cap is raised to its minimum when the minimum is larger.
            int width = Clamp(_resizeStart.Width + widthDelta, minWidth, Math.Max(minWidth, work.Width));
            int height = Clamp(_resizeStart.Height + heightDelta, minHeight, Math.Max(minHeight, work.Bottom - _resizeStart.Top));

            // Anchor the right edge so widening extends toward the items, not past the screen.
            int x = Math.Max(work.Left, _resizeStart.Right - width);

            // Worked example: a window at x 500 and 800 wide has its right edge at 1300. Dragging
            // the corner 100 px left gives a width of 900 and x 400, clamped at the working area's
            // left edge.
            Bounds = new Rectangle(x, _resizeStart.Top, width, height);
        }

        private void EndResize()
        {
            if (!_resizing) return;
            _resizing = false;

            if (IsDisposed || Disposing) return;

            if (Size == _resizeStart.Size) return; // a click with no movement is not a resize

            // Stores the size divided by the scale. For example, 1500 × 900 at scale 1.5 is saved
            // as 1000 × 600, and FitToRows multiplies it back.
            double scale = MelroliaStartupStage.DpiScale();
            ItemPickerUserPrefs.SaveSize(
                (int)Math.Round(Width / scale),
                (int)Math.Round(Height / scale));
        }

        private void SaveColumnVisibility(IReadOnlyList<string> hidden)
        {
            // Persists the hidden columns that the surface reports. InitializeAsync reads them
            // back for the next picker.
            ItemPickerUserPrefs.SaveHiddenColumns(hidden);
        }

        /// <summary>
        /// Puts the picker below an existing control where that space allows. Keyboard focus stays
        /// in the host's box while the host pushes the typed text over with <see cref="UpdateExternalSearch"/>.
        /// </summary>
        /// <param name="anchorBottomRight">Bottom-right corner of the host's search box, in screen coordinates.</param>
        /// <param name="ownerBounds">Host window frame, used to match the picker's width to it.</param>
        public void PlaceBelowAnchor(Point anchorBottomRight, Rectangle ownerBounds)
        {
            Rectangle work;
            // Uses the working area of the screen holding the anchor, or the primary screen when
            // that lookup fails.
            try { work = Screen.FromPoint(anchorBottomRight).WorkingArea; }
            catch (ArgumentException) { work = Screen.PrimaryScreen.WorkingArea; }

            // An owner 320 px wide or less is ignored in favour of the full working-area width.
            int availableWidth = ownerBounds.Width > 320
                ? Math.Min(ownerBounds.Width, work.Width)
                : work.Width;

            // The height available is the space from the anchor down to the working area's bottom,
            // less 8 px.
            int availableHeight = work.Bottom - anchorBottomRight.Y - 8;

            Size size = FitToRows(availableHeight, availableWidth);
            // Keeps the size 16 px short of the working area in each dimension, including a saved
            // size that is larger.
            size.Height = Math.Min(size.Height, work.Height - 16);
            size.Width = Math.Min(size.Width, work.Width - 16);

            // Manual is the only placement that holds once the form is shown.
            StartPosition = FormStartPosition.Manual;
            ClientSize = size;

            // Worked example: with the anchor at (1400, 200), a width of 1000 and a working area 0
            // to 1920, x is 400. The right edge then meets the anchor, and the bottom is clamped
            // inside the screen.
            int x = Math.Max(work.Left, Math.Min(anchorBottomRight.X - Width, work.Right - Width));
            int y = Math.Max(work.Top, Math.Min(anchorBottomRight.Y, work.Bottom - Height));
            Location = new Point(x, y);
        }

        /// <summary>Seeds the picker's initial filter text (lookup mode).</summary>
        public void SetExternalSearchText(string text)
        {
            // Goes through SetSearchText so that _lastTypedText matches the seeded text.
            SetSearchText(text);
        }

        #endregion

        #region Live companion drive

        /// <summary>Pushes typed text from the host and searches at once.</summary>
        public void UpdateExternalSearch(string text)
        {
            if (_surface == null || IsDisposed || Disposing) return;

            string value = text ?? string.Empty;
            // Identical text is ignored, so repeated pushes from the host cause no new search.
            if (string.Equals(value, _surface.SearchText, StringComparison.Ordinal)) return;

            _surface.SetSearchText(value);
            // Setting the burst start to the full length makes the added count zero or less, so
            // pushed text never counts as a scanner burst.
            _lastTypedText = value;
            _burstFromLength = value.Length;
            _debounce.Stop();
            // Searches at once without the debounce, since the host already controls when text
            // arrives. The task is not awaited here.
            _ = ReRunSearchAsync(true);
        }

        /// <summary>Keyboard navigation forwarded from the host's own keys (Up/Down/PageUp/PageDown).</summary>
        public void MoveExternalHighlight(int direction, bool page)
        {
            if (_surface == null || IsDisposed || Disposing) return;
            // A page step is the surface's visible row count, at least 1. Only the sign of the
            // direction matters.
            int step = page ? Math.Max(1, _surface.GetPageRowCount()) : 1;
            _surface.MoveSelection(direction < 0 ? -step : step);
        }

        /// <summary>
        /// Enter from the host. Returns false when there is genuinely nothing to confirm (no rows,
        /// no checks), so the host can fall back to its own Enter behaviour.
        /// </summary>
        public bool ConfirmExternal()
        {
            if (_surface == null || IsDisposed || Disposing) return false;
            // With a search pending, Enter is queued on that search and true is returned even
            // though nothing is confirmed yet.
            if (HasPendingSearch())
            {
                OnConfirmRequested();
                return true;
            }
            // Returns false with no checked and no highlighted row, so the host keeps its own
            // Enter behaviour.
            if (_surface.CheckedCount == 0 && _surface.HighlightedRow == null) return false;
            PickCheckedOrHighlighted();
            return true;
        }

        /// <summary>True once a committed query has finished and produced nothing — the "add new item" state.</summary>
        public bool IsEmptyResult
        {
            get
            {
                // Requires a finished live result for the current text with no rows loaded. It is
                // false while a search is pending or has never finished.
                return _surface != null && _resultsLive && !HasPendingSearch() && _surface.LoadedCount == 0;
            }
        }

        #endregion

        #region Designer-era fields

        /// <summary>Required designer field; container for components owned by this form.</summary>
        private IContainer components = null;

        #endregion

        #region Component disposal

        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here. The WPF host, the debounce and the
            // searches are released in the FormClosed handlers.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Appearance.BackColor = System.Drawing.Color.White;
            Appearance.Options.UseBackColor = true;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            ClientSize = new Size(DesignMinWidth, DesignMinHeight);
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.None;
            IconOptions.ShowIcon = false;
            KeyPreview = true;
            Margin = new Padding(3, 2, 3, 2);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmItemPicker";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "بحث عن الأصناف";
            ResumeLayout(false);
        }

        #endregion

        private bool IsCostVisible()
        {
            // Without a delegate, restricted operational roles never see cost. Otherwise the
            // view-cost right on either the inventory or the purchases key is enough.
            if (_canViewCost == null)
            {
                if (MelroliaCompanyFinancialPrivacyService.IsRestrictedOperationalRole())
                {
                    return false;
                }

                return PermissionService.Has("D-Inventory", PermAction.ViewCost) ||
                       PermissionService.Has("D-Purchases", PermAction.ViewCost);
            }
            try
            {
                // A supplied delegate decides alone. If it throws, the error is logged and cost
                // stays hidden.
                return _canViewCost();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Inventory,
                    "فحص صلاحية عرض التكلفة (منتقي الأصناف)", "FrmItemPicker",
                    null, UiStrings.CostCheckRecoveryText(), null, null, null, MelroliaErrorSeverity.Warning);
                return false;
            }
        }

        #region Stock and cost

        /// <summary>
        /// Maximum number of (unit, store) pairs per costing call.
        /// </summary>
        private const int CostBatchPairs = 500;

        /// <summary>Fills the measure text and, when the costing engine is on, the display cost per unit and store.</summary>
        private static DataTable ApplyStockAndCost(DataTable table, int store)
        {
            // A null or empty table is returned unchanged.
            if (table == null || table.Rows.Count == 0) return table;

            // The measure balance text is applied whatever the costing engine's state, as long as
            // the table has rows.
            MeasureStockText.Apply(table, UiStrings.UnitIdField(), UiStrings.CurrQtyField(), UiStrings.MeasureBalanceField());

            // Costs need both the unit and cost columns and an enabled costing engine. Otherwise
            // the table keeps its queried costs.
            if (!table.Columns.Contains(UiStrings.UnitIdField()) || !table.Columns.Contains(UiStrings.CostField())) return table;
            if (!ItemCostingEngine.IsEnabled()) return table;

            // Distinct pairs in row order. The HashSet drops duplicates so each pair is costed
            // once.
            List<(int UnitId, int StoreId)> runQ = new List<(int, int)>();
            HashSet<(int, int)> seenKeys = new HashSet<(int, int)>();

            foreach (DataRow r in table.Rows)
            {
                var unitId = ReadId(r, UiStrings.UnitIdField());
                if (unitId <= 0) continue;

                // A positive picker store overrides the row's store. A store of zero or less in
                // the key becomes 0.
                var storeId = store > 0 ? store : ReadId(r, UiStrings.StoreIdField());
                var unitStoreKey = (unitId, storeId > 0 ? storeId : 0);
                if (seenKeys.Add(unitStoreKey))
                {
                    runQ.Add(unitStoreKey);
                }
            }
            if (runQ.Count == 0) return table;

            var runDic = new Dictionary<(int UnitId, int StoreId), decimal>();
            // Worked example: 1200 distinct pairs make three calls of 500, 500 and 200. A null
            // slice result is skipped, and later slices overwrite earlier values for the same key.
            for (int off = 0; off < runQ.Count; off += CostBatchPairs)
            {
                var slice = runQ.GetRange(off, Math.Min(CostBatchPairs, runQ.Count - off));
                var sliceDic = ItemCostingEngine.GetDisplayCostsBatch(slice);
                if (sliceDic != null)
                {
                    foreach (var kv in sliceDic)
                    {
                        runDic[kv.Key] = kv.Value;
                    }
                }
            }
            // When no slice returned any cost, the table is left as queried.
            if (runDic.Count == 0) return table;

            foreach (DataRow row in table.Rows)
            {
                var unitId = ReadId(row, UiStrings.UnitIdField());
                if (unitId <= 0) continue;

                var storeId = store > 0 ? store : ReadId(row, UiStrings.StoreIdField());
                // Only a positive cost overwrites the row, so a zero or missing display cost keeps
                // the queried value.
                if (runDic.TryGetValue((unitId, storeId > 0 ? storeId : 0), out var cost)
                    && cost > decimal.Zero)
                {
                    row[UiStrings.CostField()] = cost;
                }
            }
            return table;
        }

        private static int ReadId(DataRow row, string column)
        {
            // Returns 0 for a missing column, DBNull or a value that cannot convert. Callers treat
            // 0 as no id and skip the row.
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0;
            try { return Convert.ToInt32(row[column]); }
            catch (FormatException) { return 0; }
            catch (InvalidCastException) { return 0; }
            catch (OverflowException) { return 0; }
        }

        #endregion

        #region Cold-open first page cache

        /// <summary>
        /// The first page of an empty query, kept for a few minutes per store, database and
        /// all-units setting so a cold open paints at once while the real query runs.
        /// </summary>
        private static readonly object FirstPageCacheSync = new object();
        /// <summary>
        /// Static fields shared by every picker instance in the process. They are always read and
        /// written under FirstPageCacheSync.
        /// </summary>
        private static DataTable _cachedFirstPage;
        /// <summary>
        /// int.MinValue marks an empty cache, since it never equals a real store id.
        /// </summary>
        private static int _cachedFirstPageStoreId = int.MinValue;
        private static int _cachedFirstPageTotal;
        private static DateTime _cachedFirstPageAt = DateTime.MinValue;
        private static string _cachedFirstPageDbKey = string.Empty;
        private static bool _cachedFirstPageUnits;

        /// <summary>
        /// Stores a copy of the empty query's first page together with its store, database key,
        /// all-units flag, total and time. A null page, or a failure while copying, clears the
        /// cache instead.
        /// </summary>
        private void StoreFirstPage(DataTable m, int n, bool o)
        {
            if (m == null)
            {
                lock (FirstPageCacheSync)
                {
                    _cachedFirstPage = null;
                    _cachedFirstPageStoreId = int.MinValue;
                    _cachedFirstPageAt = DateTime.MinValue;
                }

                return;
            }

            try
            {
                // The copy is made outside the lock, so the cache never shares rows with the table
                // the surface was built from.
                var col = m.Copy();
                lock (FirstPageCacheSync)
                {
                    _cachedFirstPageStoreId = _storeId;
                    _cachedFirstPageDbKey = MelroliaDatabaseContext.CurrentKey;
                    _cachedFirstPageUnits = o;
                    _cachedFirstPage = col;
                    _cachedFirstPageTotal = n;
                    _cachedFirstPageAt = DateTime.UtcNow;
                }
            }
            catch (Exception)
            {
                lock (FirstPageCacheSync)
                {
                    _cachedFirstPage = null;
                    _cachedFirstPageStoreId = int.MinValue;
                    _cachedFirstPageAt = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Paints the cached first page when it matches the store, database key and all-units flag
        /// and is at most five minutes old. Any failure clears the cache.
        /// </summary>
        private void ShowCachedFirstPage()
        {
            if (_surface == null) return;

            DataTable m;
            int n;
            bool o;
            List<ItemRowViewModel> p;

            try
            {
                o = _surface.AllUnitsChecked;
                lock (FirstPageCacheSync)
                {
                    // Any mismatch or an age over five minutes returns from the method, and the
                    // real query then paints the first result.
                    if (_cachedFirstPage == null || _cachedFirstPageStoreId != _storeId
                        || !string.Equals(
                            _cachedFirstPageDbKey,
                            MelroliaDatabaseContext.CurrentKey,
                            StringComparison.Ordinal)
                        || _cachedFirstPageUnits != o
                        || (DateTime.UtcNow - _cachedFirstPageAt).TotalMinutes > 5)
                    {
                        return;
                    }
                    // The cache is copied under the lock, so ToRows can add its columns without
                    // altering the stored table.
                    m = _cachedFirstPage.Copy();
                    n = _cachedFirstPageTotal;
                }

                p = ToRows(m, ResolvePriceTier());
                // Marks the empty query as shown, so HasPendingSearch reflects only typing done
                // after this paint.
                _shownQuery = string.Empty;
                // Complete when the cached rows reach the stored total. For example, 50 rows of a
                // total of 50 is complete, and 50 of 300 is not.
                _surface.SetRows(p, n, p.Count >= n, "", "", null);
                _surface.ShowNotice("اضغط للتصفية بالاسم أو الباركود أو الكود", false);
            }
            catch (Exception)
            {
                // A failure while painting also discards the cache, so a damaged entry is not
                // tried again.
                lock (FirstPageCacheSync)
                {
                    _cachedFirstPage = null;
                    _cachedFirstPageStoreId = int.MinValue;
                    _cachedFirstPageAt = DateTime.MinValue;
                }
            }
        }

        #endregion

        #region Deep search

        /// <summary>Bounds the table held for one search; larger catalogues skip the local deep search.</summary>
        private const int DeepSearchSourceCap = 20000;

        /// <summary>Product cap for a deep search: enough for any realistic lookup, small enough to page smoothly.</summary>
        private const int DeepSearchMaxHits = 500;

        /// <summary>
        /// How long a downloaded deep-search table is reused before it is fetched again.
        /// </summary>
        private static readonly TimeSpan DeepSourceFreshness = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Per-instance deep-search cache, guarded by _deepGate, because DeepSearch runs on pool
        /// threads.
        /// </summary>
        private DataTable _deepSource;
        private string[] _deepHay;
        private bool _deepUnits;
        /// <summary>
        /// int.MinValue marks an empty cache, since it never equals a real store id.
        /// </summary>
        private int _deepStore = int.MinValue;
        private DateTime _deepAt = DateTime.MinValue;
        private readonly object _deepGate = new object();

        /// <summary>
        /// Used when the server search found nothing: every search term must appear somewhere in
        /// the row's name and codes. Goes through the token query when the host supplies one,
        /// otherwise matches locally over the downloaded item table.
        /// </summary>
        private SearchPageResult DeepSearch(string q, int store, bool units, int tier, CancellationToken ct)
        {
            // No usable terms means no deep search, and the regular empty result stands.
            string[] terms = SearchText.SplitSearchTerms(q);
            if (terms.Length == 0) return null;

            if (_dbSearchTokens != null)
            {
                // Asks for one row more than the cap, so a return of 501 rows shows that there are
                // more than 500 matches.
                DataTable server = _dbSearchTokens(q, store, DeepSearchMaxHits + 1);
                ct.ThrowIfCancellationRequested();
                if (server == null || server.Rows.Count == 0)
                {
                    return null;
                }

                // Keeps the first 500 rows and marks the result as capped, so ApplyResult's notice
                // says that only part is shown.
                bool tooMany = server.Rows.Count > DeepSearchMaxHits;
                if (tooMany)
                {
                    DataTable limited = server.Clone();
                    for (int i = 0; i < DeepSearchMaxHits; i++)
                    {
                        limited.ImportRow(server.Rows[i]);
                    }
                    server = limited;
                }

                server = ApplyStockAndCost(server, store);
                ct.ThrowIfCancellationRequested();

                List<ItemRowViewModel> serverRows = ToRows(server, tier);
                return new SearchPageResult
                {
                    Rows = serverRows,
                    Total = serverRows.Count,
                    RawCount = server.Rows.Count,
                    Query = q,
                    Deep = true,
                    DeepCapped = tooMany,
                    AllLoaded = true
                };
            }

            // Falls back to the local match. It returns null when the catalogue is empty, larger
            // than the cap or could not be fetched.
            if (!TryGetDeepSource(store, units, ct, out DataTable source, out string[] hay))
            {
                return null;
            }

            // The local result starts from the source's schema. Matching rows are imported in
            // catalogue order.
            DataTable table = source.Clone();
            bool capped = false;

            for (int i = 0; i < hay.Length; i++)
            {
                // Checks cancellation once every 512 rows, when the low nine bits of the index are
                // zero.
                if ((i & 511) == 0) ct.ThrowIfCancellationRequested();
                if (!SearchText.ContainsAllTerms(hay[i], terms)) continue;
                // Stops at the 500th match. A further match sets capped, so the notice reports a
                // partial list.
                if (table.Rows.Count >= DeepSearchMaxHits) { capped = true; break; }
                table.ImportRow(source.Rows[i]);
            }

            // No local match returns null, and FetchFirstPage keeps its empty regular result.
            if (table.Rows.Count == 0) return null;

            table = ApplyStockAndCost(table, store);
            ct.ThrowIfCancellationRequested();

            List<ItemRowViewModel> deepRows = ToRows(table, tier);
            return new SearchPageResult
            {
                Rows = deepRows,
                Total = deepRows.Count,
                RawCount = table.Rows.Count,
                Query = q,
                Deep = true,
                DeepCapped = capped,
                AllLoaded = true
            };
        }

        /// <summary>
        /// The item table, downloaded once per store and reused across keystrokes for a minute,
        /// together with each row's normalized match text.
        /// </summary>
        private bool TryGetDeepSource(int store, bool units, CancellationToken ct, out DataTable source, out string[] hay)
        {
            // Reuses a fetch made for the same store and all-units setting within the last 60
            // seconds, including a failed or skipped fetch. Repeated keystrokes therefore do not
            // recount the catalogue.
            lock (_deepGate)
            {
                if (_deepStore == store && _deepUnits == units && DateTime.UtcNow - _deepAt < DeepSourceFreshness)
                {
                    source = _deepSource;
                    hay = _deepHay;
                    return source != null && hay != null;
                }
            }

            // Set to null first, so a catalogue that is too large or empty is cached as having no
            // source.
            source = null;
            hay = null;

            // Counts the whole catalogue with an empty query, then downloads it only if it holds
            // between 1 and 20000 rows.
            int total = _dbCountSearch(string.Empty, store);
            ct.ThrowIfCancellationRequested();
            if (total > 0 && total <= DeepSearchSourceCap)
            {
                source = _dbSearchPage(string.Empty, store, 1, total);
                ct.ThrowIfCancellationRequested();
                if (source != null)
                {
                    // One match string per source row, at the same index. DeepSearch imports
                    // source row i when hay[i] matches.
                    hay = new string[source.Rows.Count];
                    for (int i = 0; i < hay.Length; i++)
                    {
                        DataRow row = source.Rows[i];
                        hay[i] = SearchText.NormalizeSearchText(
                            ReadText(row, UiStrings.DisplayNameField()) + UiStrings.FieldSeparator()
                            + ReadText(row, UiStrings.ItemCodeField()) + UiStrings.FieldSeparator()
                            + ReadText(row, UiStrings.AltCodeField()) + UiStrings.FieldSeparator()
                            + ReadText(row, UiStrings.CodeField()) + UiStrings.FieldSeparator()
                            + ReadText(row, UiStrings.BarcodeField()));
                    }
                }
            }

            // The fetch ran outside the lock. The result and its key are published together, so
            // readers never see a table paired with another store's key.
            lock (_deepGate)
            {
                _deepSource = source;
                _deepHay = hay;
                _deepStore = store;
                _deepUnits = units;
                _deepAt = DateTime.UtcNow;
            }

            return source != null && hay != null;
        }

        #endregion

        #region Nested types

        /// <summary>
        /// Shares one result set between the count query and the page query when the caller
        /// supplies a single limited search.
        /// </summary>
        private sealed class SearchResultCache
        {
            private readonly Func<string, int, int, DataTable> _search;
            private readonly Func<bool> _getShowAllUnits;
            private string _q;
            private int _store;
            private int _limit;
            private bool _units;
            private DataTable _result;
            private DateTime _at;
            private readonly object _gate = new object();

            public SearchResultCache(Func<string, int, int, DataTable> search, Func<bool> getShowAllUnits)
            {
                _search = search;
                _getShowAllUnits = getShowAllUnits;
            }

            /// <summary>
            /// Returns the cached table for the same query, store and all-units setting when it was
            /// fetched with at least the requested limit less than 20 seconds ago. Otherwise it
            /// queries again.
            /// </summary>
            public DataTable Search(string q, int store, int limit)
            {
                bool units = ShowAllUnits();
                lock (_gate)
                {
                    // A cached result fetched with limit 5000 serves a later request for 5000 or
                    // less. A request for more rows than were fetched misses the cache.
                    if (_result != null && string.Equals(_q, q, StringComparison.Ordinal)
                        && _store == store && _units == units && _limit >= limit
                        && DateTime.UtcNow - _at < Freshness)
                    {
                        return _result;
                    }
                    // The query runs inside the lock, so concurrent count and page calls for the
                    // same text wait for one fetch rather than both hitting the source.
                    DataTable result = _search(q, store, limit);
                    _q = q; _store = store; _limit = limit; _units = units; _result = result; _at = DateTime.UtcNow;
                    return result;
                }
            }

            private bool ShowAllUnits()
            {
                if (_getShowAllUnits == null) return false;
                try { return _getShowAllUnits(); }
                catch (Exception) { return !_units; } // differs from the cached key, so the next call re-queries
            }

            /// <summary>
            /// Window within which a repeated request reuses the cached result.
            /// </summary>
            private static readonly TimeSpan Freshness = TimeSpan.FromSeconds(20);
        }

        /// <summary>One finished fetch; built off the UI thread and applied on it.</summary>
        private sealed class SearchPageResult
        {
            /// <summary>
            /// The first page as queried. Only FetchFirstPage sets it, and ReRunSearchAsync stores
            /// it in the static first-page cache.
            /// </summary>
            public DataTable Page;
            public int Total;
            /// <summary>
            /// Rows returned by the server before component rows were dropped. This is the unit
            /// that drives _rawLoaded and end-of-results checks.
            /// </summary>
            public int RawCount;
            /// <summary>
            /// True when the rows belong to the normalized text carried in Query rather than to the
            /// typed text.
            /// </summary>
            public bool Normalized;
            public bool Deep;
            public bool DeepCapped;
            public List<ItemRowViewModel> Rows = new List<ItemRowViewModel>();
            public string Query = string.Empty;
            /// <summary>
            /// Defaults to true, so a result built without paging information never invites a
            /// further page load.
            /// </summary>
            public bool AllLoaded = true;
        }

        /// <summary>Closes the picker on any mouse press outside its bounds.</summary>
        private sealed class PickerOutsideClickFilter : IMessageFilter
        {
            /// <summary>
            /// Window messages for left, right and middle button presses, in both the non-client
            /// and client areas.
            /// </summary>
            private const int WM_NCLBUTTONDOWN = 0xA1;
            private const int WM_NCRBUTTONDOWN = 0xA4;
            private const int WM_NCMBUTTONDOWN = 0xA7;
            private const int WM_LBUTTONDOWN = 0x201;
            private const int WM_RBUTTONDOWN = 0x204;
            private const int WM_MBUTTONDOWN = 0x207;

            private readonly FrmItemPicker _form;

            public PickerOutsideClickFilter(FrmItemPicker form)
            {
                _form = form;
            }

            public bool PreFilterMessage(ref Message m)
            {
                // Passes every message through when the picker is gone or hidden.
                if (_form == null || _form.IsDisposed || !_form.Visible)
                {
                    return false;
                }

                if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_MBUTTONDOWN
                    || m.Msg == WM_NCLBUTTONDOWN || m.Msg == WM_NCRBUTTONDOWN || m.Msg == WM_NCMBUTTONDOWN)
                {
                    // Compares the screen cursor position with the form's screen bounds. A press
                    // on any other window of the application counts as outside.
                    Point cursor = Cursor.Position;
                    if (!_form.Bounds.Contains(cursor))
                    {
                        _form.ClosePicker();
                        // Returning true swallows the press, so the click that closes the picker
                        // does not also reach the control under it.
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion
    }
}
