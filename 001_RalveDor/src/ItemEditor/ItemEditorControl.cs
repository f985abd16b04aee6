/*
 * Builds, in code, a right-to-left WPF control for editing items: a fixed-width item list card
 * with a debounced search box and a paged, read-only grid sits beside a wider editor area. The
 * constructor runs in a fixed order: it creates the query service, fills the allowed item types,
 * builds the layout, then attaches the dirty tracker to the finished controls and resets it. Item
 * types are kept in sync with business-type visibility flags by AddComposition. List paging keeps
 * a clamped page index that GoToPage sets before refreshing the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;
using RalveDor.Classes;

namespace ItemEditor
{
    /// <summary>Extracted native WPF ItemEditor child control.</summary>
    internal sealed partial class ItemEditorControl : UserControl
    {
        /// <summary>
        /// Created in the constructor around the same _db instance that this control holds, so both
        /// use one DatabaseAccess.
        /// </summary>
        private readonly ItemEditorQueryService _query;
        private PermissionRecord permissionRecord;

        /// <summary>
        /// Resolved lazily on first access and cached through ??=, so later reads reuse the stored
        /// record; only a null result would cause PermissionService.For to be called again.
        /// </summary>
        private PermissionRecord CurrentPermission => permissionRecord ??= PermissionService.For(Localization2.UiStrings.aGN());

        private ItemEditorAggregate _aggregate;
        private bool _suppressDirty;
        private TextBox _searchBox;
        private DataGrid _itemsGrid;
        private TextBlock _statusText;
        /// <summary>
        /// Page size shared with GoToPage: with 250 items the last page index is (250 - 1) / 100 =
        /// 2, giving pages 0, 1 and 2.
        /// </summary>
        private const int ItemsPageSize = 100;
        /// <summary>
        /// Custom .NET numeric format with up to seven optional decimals, so trailing zeros are
        /// dropped: 2.5000 formats as "2.5" and 3 as "3".
        /// </summary>
        private const string SmartQtyFormat = "0.#######";
        /// <summary>
        /// Zero-based index of the current list page; GoToPage keeps it between 0 and the last
        /// page.
        /// </summary>
        private int _itemsPageIndex;
        private int _itemsTotalCount;
        private int _itemsQueryGeneration;
        /// <summary>
        /// Created in BuildItemListCard with a 350 ms interval; its Tick is handled by
        /// OnSearchDebounceTick.
        /// </summary>
        private DispatcherTimer _searchDebounce;
        private TextBlock _pageInfoText;
        private Button _btnPageFirst;
        private Button _btnPagePrev;
        private Button _btnPageNext;
        private Button _btnPageLast;
        private TextBox _txtName;
        private TextBox _txtLatin;
        private TextBox _txtCode;
        private CheckBox _chkUseLatin;
        private CheckBox _chkActive;
        private CheckBox _chkShowInPos;
        private CheckBox _chkVatExempt;
        private CheckBox _chkPackagingMaterial;
        private TextBox _txtVatRate;
        private ComboBox _cmbCategory;
        private ComboBox _cmbType;
        private Border _identityExtraPanel;
        private TextBlock _identityExtraToggleText;
        private bool _identityExtraExpanded;
        private bool _catQuickAddBusy;
        private TabControl _editorTabs;
        private TabItem _tabUnitsStores;
        private TabItem _tabBundles;
        private TabItem _tabRecipes;
        private TabItem _tabAdvanced;
        private TextBlock _tabBundlesHeaderTxt;
        private TextBlock _tabRecipesHeaderTxt;
        private DataGrid _unitsGrid;
        private DataGridTextColumn _colPurPrice;
        private DataGridTextColumn _colUnitFactor;
        private Button _btnPercent;
        private TextBlock _txtPercentHint;
        private decimal _percentSale1;
        private decimal _percentSale2;
        private decimal _percentSale3;
        private decimal _percentSale4;
        private bool _isUnitAutoCalc;
        private DataGrid _storesGrid;
        private Border _storesCard;
        private Border _accountsCard;
        private Action<bool> _setAccountsExpanded;
        private Action<string> _setAccountsSubtitle;
        private Border _pharmacyCard;
        private Border _compositionsCard;
        private Border _scaleCard;
        private TextBlock _storesHiddenHint;
        private ComboBox _cmbRevenueAcc;
        private ComboBox _cmbExpenseAcc;
        private ComboBox _cmbCostCenter;
        private ComboBox _cmbRawMatInvAcc;
        private TextBlock _rawMatInvHint;
        private CheckBox _chkAccActive;
        private CheckBox _chkDirectExpense;
        private TextBox _txtAccNotes;
        private ListCollectionView _bundlesView;
        private ListCollectionView _recipesView;
        private DataGrid _bundlesGrid;
        private DataGrid _bundleLinesGrid;
        private Border _bundleCostSummaryCard;
        private TextBlock _bundleCostSummaryText;
        private DataGrid _compositionsGrid;
        private DataGrid _compositionLinesGrid;
        private Border _recipeCostSummaryCard;
        private TextBlock _recipeCostSummaryText;
        private Button _btnSyncRecipeCostNow;
        private DataGrid _scaleGrid;
        private TextBlock _scaleUnavailableHint;
        private CheckBox _phEnabled;
        private CheckBox _phPrescription;
        private CheckBox _phControlled;
        private CheckBox _phCold;
        private TextBox _phScientific;
        private TextBox _phIngredient;
        private TextBox _phConcentration;
        private TextBox _phAlternatives;
        private TextBox _phDosage;
        private TextBox _phManufacturer;
        private TextBox _phCompany;
        private TextBox _phForm;
        private TextBox _phCategory;
        private TextBox _phStorage;
        private TextBox _phNotes;
        private TextBox _phAlertDays;
        private Image _imagePreview;
        private TextBlock _imageHint;
        private Border _issuesBar;
        private TextBlock _issuesText;
        private Button _btnSave;
        private Button _btnNew;
        private TextBlock _editorTitle;
        private FrameworkElement _posCheckSpacer;
        private FrameworkElement _packagingCheckHost;
        private FrameworkElement _rawMatInvFieldHost;
        private System.Windows.Controls.Border _rawMatInvHintHost;
        private bool _schemaProbeFailureLogged;
        private Exception _lookupLoadFirstException;
        private Border _measureCard;
        private CheckBox _msEnabled;
        private CheckBox _msOverride;
        private CheckBox _msSellLoose;
        private ComboBox _msInventoryBase;
        private ComboBox _msKind;
        private ComboBox _msPreset;
        private ComboBox _msCartonUnit;
        private ComboBox _msPalletUnit;
        private TextBox _msLength;
        private TextBox _msWidth;
        private TextBox _msThickness;
        private TextBox _msPerPiece;
        private TextBox _msPiecesPerCarton;
        private TextBox _msCartonsPerPallet;
        private TextBox _msPrice1;
        private TextBox _msPrice2;
        private TextBox _msPrice3;
        private TextBox _msPrice4;
        private TextBox _msCost;
        private FrameworkElement _msWidthField;
        private FrameworkElement _msCostField;
        private StackPanel _msBody;
        private TextBlock _msSummary;
        private Button _msApply;
        private Button _msFixBase;
        private Button _msConfirmPacks;
        private MeasureItemInfo _msSaved;
        private bool _msCanConfirmPacks;
        private bool _msBinding;

        /// <summary>
        /// True as soon as any one of the four sale percentages is non-zero; for example, only
        /// _percentSale3 = 10 is enough to make it true.
        /// </summary>
        private bool HasPercentPricing =>
            _percentSale1 != 0m || _percentSale2 != 0m || _percentSale3 != 0m || _percentSale4 != 0m;

        private readonly DatabaseAccess _db = new DatabaseAccess();
        private bool _isNewItem = true;
        private int _tempIdCounter = -1;
        private List<ItemEditorLookupItem> _categories = new List<ItemEditorLookupItem>();
        private List<ItemEditorLookupItem> _units = new List<ItemEditorLookupItem>();
        private List<ItemEditorLookupItem> _stores = new List<ItemEditorLookupItem>();
        private readonly List<ItemEditorLookupItem> _itemTypes = new List<ItemEditorLookupItem>();
        private readonly ObservableCollection<ItemEditorLookupItem> _unitRowsLookup =
            new ObservableCollection<ItemEditorLookupItem>();
        private DataTable _itemsTable = new DataTable();
        private ObservableCollection<ItemEditorUnitRow> _unitRows = new ObservableCollection<ItemEditorUnitRow>();
        private readonly List<ItemEditorUnitRow> _deletedUnitRows = new List<ItemEditorUnitRow>();
        private ObservableCollection<ItemEditorStoreRow> _storeRows = new ObservableCollection<ItemEditorStoreRow>();
        private readonly List<ItemEditorStoreRow> _deletedStoreRows = new List<ItemEditorStoreRow>();
        private List<ItemEditorLookupItem> _revenueAccounts = new List<ItemEditorLookupItem>();
        private List<ItemEditorLookupItem> _expenseAccounts = new List<ItemEditorLookupItem>();
        private List<ItemEditorLookupItem> _costCenters = new List<ItemEditorLookupItem>();
        private List<ItemEditorLookupItem> _inventoryAccounts = new List<ItemEditorLookupItem>();
        private readonly ObservableCollection<ItemEditorCompositionVm> _compositionVms =
            new ObservableCollection<ItemEditorCompositionVm>();
        /// <summary>
        /// Two fixed composition modes with ids 1 and 2, named from localized UI strings.
        /// </summary>
        private readonly List<ItemEditorLookupItem> _compositionModes = new List<ItemEditorLookupItem>
        {
            new ItemEditorLookupItem { Id = 1, Name = Localization2.UiStrings.HPf() },
            new ItemEditorLookupItem { Id = 2, Name = Localization2.UiStrings.HPd() }
        };
        private readonly ObservableCollection<ItemEditorScaleRow> _scaleRows = new ObservableCollection<ItemEditorScaleRow>();
        private List<ItemEditorLookupItem> _scaleProfiles = new List<ItemEditorLookupItem>();
        /// <summary>
        /// Uses ordinal, case-sensitive comparison, so keys that differ only in letter case count
        /// as different.
        /// </summary>
        private readonly HashSet<string> _originalScaleKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        public MelroliaDirtyTracker Tracker => _tracker;
        /// <summary>
        /// Exposed through the public Tracker property so callers can read the same instance this
        /// control attaches to itself.
        /// </summary>
        private readonly MelroliaDirtyTracker _tracker = new MelroliaDirtyTracker(Localization2.UiStrings.aDq());
        private readonly ObservableCollection<ItemEditorLookupItem> _warrantyPolicyChoices =
            new ObservableCollection<ItemEditorLookupItem>();
        private readonly Dictionary<int, int> _pendingUnitWarrantyPolicies = new Dictionary<int, int>();
        private readonly List<string> _lookupLoadFailures = new List<string>();
        private string _msLegacyNotice = string.Empty;

        public event EventHandler CloseRequested;

        /// <summary>
        /// The order matters: the tracker can only attach to and track grids after BuildLayout has
        /// created them, and Reset comes last so that nothing done during construction counts as an
        /// edit.
        /// </summary>
        public ItemEditorControl()
        {
            _query = new ItemEditorQueryService(_db);
            // Right-to-left flow mirrors the layout, so column 0 of the root grid, which holds the
            // item list, shows on the right.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();

            // Runs before BuildLayout, so _itemTypes already holds the allowed item types when the
            // layout is built; passing null forces no extra type into the list.
            AddComposition((int?)null);
            BuildLayout();
            FormKit.EnableEnterMovesNext(this);
            _tracker.Attach(this);
            // Text typed into the search box is a list filter, not an item edit, so it is kept out
            // of dirty tracking.
            if (_searchBox != null) MelroliaDirtyTracker.SetIgnore(_searchBox, true);
            // The units and stores grids are tracked without a null check, while the bundle,
            // composition and scale grids below are tracked only if the layout created them.
            _tracker.TrackGrid(_unitsGrid);
            _tracker.TrackGrid(_storesGrid);
            if (_bundlesGrid != null) _tracker.TrackGrid(_bundlesGrid);
            if (_bundleLinesGrid != null) _tracker.TrackGrid(_bundleLinesGrid);
            if (_compositionsGrid != null) _tracker.TrackGrid(_compositionsGrid);
            if (_compositionLinesGrid != null) _tracker.TrackGrid(_compositionLinesGrid);
            if (_scaleGrid != null) _tracker.TrackGrid(_scaleGrid);
            // Clears any dirty state raised while the layout was being built and the tracker
            // attached, so the form starts out clean.
            _tracker.Reset();
        }

        /// <summary>
        /// Calls Save first and then reports whether the tracker still counts the form as dirty;
        /// the result is true only when no tracked change is left after that call.
        /// </summary>
        public bool HasNoUnsavedChanges()
        {
            Save();
            return !_tracker.IsDirty;
        }

        /// <summary>
        /// Close gate: clean → true; dirty → the tracker's confirm dialog (ConfirmDiscard).
        /// </summary>
        private bool CanDiscardChanges() => !_tracker.IsDirty || _tracker.ConfirmDiscard(this);

        // ═══════════════════════════════════════════════════════════════
        // التحضير والتهيئة
        // ═══════════════════════════════════════════════════════════════

        private void AddComposition(int? forceShowSelected = null)
        {
            // The three visibility flags decide which optional item types are offered below.
            bool showRecipes = MelroliaBusinessTypeService.IsRecipesOrManufacturingVisible();
            bool showBatches = MelroliaBusinessTypeService.IsExpiryBatchesVisible();
            bool showScale = MelroliaBusinessTypeService.IsBarcodeScalesVisible();

            var allowed = new List<int>();
            // Item type ids 0 through 5 are checked in ascending order, so allowed stays sorted.
            foreach (var id in new[] { 0, 1, 2, 3, 4, 5 })
            {
                // Types 0 and 1 are always included; types 2 and 3 need recipes, type 4 needs
                // batches and type 5 needs scales, and a forced id is kept even when its feature
                // is hidden. Example: recipes hidden, batches shown, scales hidden and
                // forceShowSelected = 3 gives allowed = 0, 1, 3, 4.
                bool include = (forceShowSelected.HasValue && forceShowSelected.Value == id)
                               || id == 0 || id == 1
                               || ((id == 2 || id == 3) && showRecipes)
                               || (id == 4 && showBatches)
                               || (id == 5 && showScale);
                if (include) allowed.Add(id);
            }

            // Walks backwards so that RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = _itemTypes.Count - 1; i >= 0; i--)
                if (!allowed.Contains(_itemTypes[i].Id)) _itemTypes.RemoveAt(i);

            // Inserts each missing allowed id at its position in allowed, clamped to the current
            // count. Example: existing [0, 1, 4] with allowed [0, 1, 2, 3, 4] inserts 2 at index 2
            // and then 3 at index 3, giving [0, 1, 2, 3, 4]. Entries already present keep their
            // objects and names.
            for (int i = 0; i < allowed.Count; i++)
            {
                // Copied into a local so the lambda captures the value for this pass of the loop.
                int capturedId = allowed[i];
                if (_itemTypes.FirstOrDefault(t => t.Id == capturedId) == null)
                    _itemTypes.Insert(Math.Min(i, _itemTypes.Count),
                        new ItemEditorLookupItem { Id = capturedId, Name = ItemTypePolicy.GetDisplayName(capturedId) });
            }
        }

        /// <summary>
        /// Two columns: a fixed 330-unit column for the item list and a star column that gives the
        /// editor all remaining width.
        /// </summary>
        private void BuildLayout()
        {
            var root = new Grid
            {
                Margin = new Thickness(14),
                Background = FormKit.SoftBackgroundBrush()
            };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Content = root;
            // The list card is added without Grid.SetColumn, so it stays in column 0.
            root.Children.Add(BuildItemListCard());
            var editor = BuildEditorLayout();
            Grid.SetColumn(editor, 1);
            root.Children.Add(editor);
        }

        // ═══════════════════════════════════════════════════════════════
        // واجهة البحث والقائمة اليمنى
        // ═══════════════════════════════════════════════════════════════

        private System.Windows.UIElement BuildItemListCard()
        {
            // Docks the title, search field and status text at the top and the pager at the
            // bottom; the items grid is added last, so it fills the remaining space.
            var card = FormKit.Card(new Thickness(10), 12);
            var panel = new DockPanel();
            card.Child = panel;

            var title = FormKit.SectionTitle(Localization2.UiStrings.aKG());
            DockPanel.SetDock(title, Dock.Top);
            panel.Children.Add(title);

            // Field hands back the created text box through the out argument, which is how
            // _searchBox gets assigned before its event is wired below.
            var searchField = FormKit.Field(Localization2.UiStrings.Iyl(), out _searchBox);
            searchField.Margin = new Thickness(0, 6, 0, 6);
            DockPanel.SetDock(searchField, Dock.Top);
            panel.Children.Add(searchField);
            _searchDebounce = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };
            _searchDebounce.Tick += OnSearchDebounceTick;
            // Text changes go to OnSearchTextChanged, and the timer created just above is already
            // in place when they do.
            _searchBox.TextChanged += OnSearchTextChanged;

            _statusText = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(2, 0, 2, 6)
            };
            DockPanel.SetDock(_statusText, Dock.Top);
            panel.Children.Add(_statusText);

            // Docked to the bottom and added before the items grid, so the grid, as the last child
            // of the panel, takes the space left between the top controls and the pager.
            var pagerBar = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(pagerBar, Dock.Bottom);
            _btnPageFirst = CreatePageButton(Localization2.UiStrings.IyM(), Localization2.UiStrings.Iym());
            _btnPagePrev = CreatePageButton(Localization2.UiStrings.Gkp(), Localization2.UiStrings.IyN());
            _btnPageNext = CreatePageButton(Localization2.UiStrings.Gko(), Localization2.UiStrings.Iyn());
            _btnPageLast = CreatePageButton(Localization2.UiStrings.IyO(), Localization2.UiStrings.Iyo());
            _btnPageFirst.Click += OnFirstPageClick;
            _btnPagePrev.Click += OnPreviousPageClick;
            _btnPageNext.Click += OnNextPageClick;
            _btnPageLast.Click += OnLastPageClick;
            _pageInfoText = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            };
            // The first and previous buttons go into the panel docked right, and the next and last
            // buttons into the panel docked left.
            var nextPrevPanel = new StackPanel { Orientation = Orientation.Horizontal };
            nextPrevPanel.Children.Add(_btnPageFirst);
            nextPrevPanel.Children.Add(_btnPagePrev);

            var firstLastPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            firstLastPanel.Children.Add(_btnPageNext);
            firstLastPanel.Children.Add(_btnPageLast);

            DockPanel.SetDock(nextPrevPanel, Dock.Right);
            DockPanel.SetDock(firstLastPanel, Dock.Left);
            pagerBar.Children.Add(nextPrevPanel);
            pagerBar.Children.Add(firstLastPanel);
            // Added last with no dock, so the page info text fills the middle of the pager bar
            // between the two button groups.
            pagerBar.Children.Add(_pageInfoText);
            panel.Children.Add(pagerBar);

            _itemsGrid = FormKit.MakeGrid();
            // The list is read-only; rows are opened by double-click and not edited in place.
            _itemsGrid.IsReadOnly = true;
            FormKit.AddRoleColumn(_itemsGrid, Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.aDq(),
                MelroliaColumnRole.PrimaryText, 160);
            // Double-clicking a row in the item list is routed to OnItemsGridDoubleClick.
            _itemsGrid.MouseDoubleClick += OnItemsGridDoubleClick;
            panel.Children.Add(_itemsGrid);

            return card;
        }

        /// <summary>
        /// Builds a 42-unit outline button that shows a glyph and carries a tooltip, with small
        /// side margins so the pager buttons sit close together.
        /// </summary>
        private static Button CreatePageButton(string glyph, string tip)
        {
            var b = FormKit.OutlineActionButton(glyph, 42, false);
            b.ToolTip = tip;
            b.Margin = new Thickness(2, 0, 2, 0);
            return b;
        }

        /// <summary>
        /// Clamps the requested page into 0..lastPage and then reloads the list. With 250 items,
        /// page 5 becomes 2 and page -1 becomes 0. With 0 items, (0 - 1) / 100 truncates to 0 in C#
        /// integer division, so lastPage is 0 and the index stays 0.
        /// </summary>
        private void GoToPage(int page)
        {
            int lastPage = Math.Max(0, (_itemsTotalCount - 1) / ItemsPageSize);
            _itemsPageIndex = Math.Max(0, Math.Min(page, lastPage));
            RefreshItemsList();
        }
    }
}
