/*
 * Builds and runs a right-to-left item catalog screen in WPF code, with no XAML. The layout is a
 * toolbar, KPI cards, a filter bar, an error banner, a toast and a footer docked around a main
 * area. That main area holds either a table or a card grid, with a details inspector beside it.
 * Data lives in an ItemCatalogViewModel, whose ResultsChanged and PropertyChanged events drive
 * redraws. The current view mode and the inspector's visibility decide which data view is shown
 * and how many card columns fit. The viewModel must exist before BuildLayout runs, because the
 * final layout step reads its Totals and Rows.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.RepModule;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.MedicalModule;
using RalveDor.Permission;
using RalveDor.Classes;
using RalveDor.ViewModel;
using RalveDor.AppForms.InvModule.ViewModel;

namespace ItemCatalog.Views
{
    internal sealed partial class ItemCatalogView : UserControl
    {
        #region Permission

        private PermissionRecord? _pr;
        /// <summary>
        /// Resolved lazily and cached in _pr by ??= on first read, so PermissionService.For runs
        /// once per view, not on every access, once it returns a non-null record.
        /// </summary>
        private PermissionRecord CurrentPermission => _pr ??= PermissionService.For(nameof(RalveDor.AppForms.Items.FrmItemsWpfHost));

        // Product-level mode gates (not permissions—business-type visibility).

        #endregion

        private readonly IItemCatalogNavigationService _navigation;
        private readonly DatabaseAccess _db = new();
        /// <summary>
        /// Built with fresh read and command service instances, so each view instance owns its own
        /// view model and data services.
        /// </summary>
        private readonly ItemCatalogViewModel viewModel;

        /// <summary>
        /// Starts true, so the first ApplyViewModeStyles pass highlights the cards button and shows
        /// the card grid rather than the table.
        /// </summary>
        private bool _isCardViewMode = true;

        // ── Screen-local UI state ──────────────────────────────────────────────

        // ── Control references ─────────────────────────────────────────────────
        private TextBox? _searchBox;
        private ComboBox? _cmbStore;
        private ComboBox? _cmbCategory;
        private ComboBox? _cmbType;
        private ComboBox? _cmbActive;
        private ComboBox? _cmbStock;
        private ComboBox? _cmbPageSize;
        private System.Windows.Threading.DispatcherTimer? _searchDebounce;
        private System.Windows.Controls.DataGrid? _grid;
        private System.Windows.Controls.CheckBox? _chkHeaderSelectAll;
        private System.Windows.Controls.ScrollViewer? _cardsScroll;
        private System.Windows.Controls.Primitives.UniformGrid? _cardsUniformGrid;
        private System.Windows.Controls.Border? _emptyState;
        private TextBlock? _statMatching;
        private TextBlock? _statActive;
        private TextBlock? _statLowStock;
        private TextBlock? _statOutOrExpiry;
        private TextBlock? _statInvValue;
        private Border? _kpiCardTotal;
        private Border? _kpiCardActive;
        private Border? _kpiCardLowStock;
        private Border? _kpiCardOutOrExpiry;
        private Border? _kpiCardInvValue;
        private TextBlock? _statusText;
        private TextBlock? _pageInfo;
        private TextBlock? _footerText;
        private TextBlock? _errorText;
        private StackPanel? _pageNumbersPanel;
        private Border? _errorBar;
        private Button? _btnFirst, _btnPrev, _btnNext, _btnLast;
        private Button? _btnViewCards, _btnViewTable, _btnNew, _btnQuickAddPopup, _btnBulkQuickImport, _btnEdit, _btnMovement, _btnDelete, _btnSelectAll, _btnRefresh, _btnDetails, _btnExport, _btnPrint;
        private Border? _detailsCard;
        private StackPanel? _detailsPanel;
        private TextBlock? _detailsStatus;
        private Button? _btnInspectorMove;
        private System.Windows.FrameworkElement? _filterStoreHost;
        private System.Windows.FrameworkElement? _filterStockHost;
        private CancellationTokenSource? _inspectorCts;
        private int _inspectorVersion;
        /// <summary>
        /// Besides showing the inspector, this flag changes how much width UpdateCardColumns
        /// reserves beside the cards: 410 when true and 40 when false.
        /// </summary>
        private bool _detailsVisible;
        private bool _suppressFilterEvents;
        private bool _suppressCheckEvents;

        private bool _lookupsFailed;
        private const string LookupFailureMessage = "تعذر تحميل القوائم المرجعية (المخازن/التصنيفات). أعد فتح الشاشة بعد التحقق من الاتصال.";

        public event EventHandler? CloseRequested;

        private readonly FormKit.Toast _toast = new();

        public ItemCatalogView(IItemCatalogNavigationService nav)
        {
            // The steps run in this order for a reason: the view model is created and subscribed
            // first, and BuildLayout runs last. ApplyViewModeStyles, called at the end of
            // BuildLayout, dereferences viewModel.Totals and viewModel.Rows, so building the
            // layout earlier would hit a null viewModel.
            _navigation = nav;
            viewModel = new ItemCatalogViewModel(new ItemCatalogReadService(), new ItemCatalogCommandService());
            viewModel.ResultsChanged += RefreshView;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // Set on the root control so every child built afterwards inherits right-to-left
            // layout, including the DockPanel, the toolbar grid and the context menus.
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            // Wired before BuildLayout, but UpdateCardColumns returns early until
            // _cardsUniformGrid exists, so an early resize does nothing.
            SizeChanged += OnRootSizeChanged;
            BuildLayout();
        }

        private void OnRootSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCardColumns();

        /// <summary>
        /// Picks 1, 2 or 3 card columns from the usable width, which is the control width minus the
        /// space reserved for the inspector. For example, at ActualWidth 1100 with details hidden,
        /// w is 1060 and gives 3 columns; with details shown, w is 690 and gives 2.
        /// </summary>
        private void UpdateCardColumns()
        {
            if (_cardsUniformGrid == null) return;
            // Before the first layout pass ActualWidth is 0, so 1200 is assumed and 3 columns
            // result. A very narrow control can make w negative, which still falls through to 1
            // column.
            double w = ActualWidth > 0 ? ActualWidth - (_detailsVisible ? 410 : 40) : 1200;
            int cols = w >= 1020 ? 3 : w >= 680 ? 2 : 1;
            // Assigns only on change, so repeated SizeChanged events at the same breakpoint do not
            // force the UniformGrid to lay out again.
            if (_cardsUniformGrid.Columns != cols)
                _cardsUniformGrid.Columns = cols;
        }

        private void BuildLayout()
        {
            // A DockPanel stacks docked children in the order they are added. The children docked
            // Top therefore appear top to bottom as toolbar, KPI cards, filter bar, error bar and
            // toast. The last child, mainBody, has no dock and fills the remaining space under the
            // DockPanel's default LastChildFill.
            var root = new DockPanel
            {
                Margin = new Thickness(10, 6, 10, 6),
                Background = FormKit.SoftBackgroundBrush(),
            };
            Content = root;

            // ── Toolbar ───────────────────────────────────────────────────
            var toolbar = BuildToolbar();
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);

            // ── KPI cards ─────────────────────────────────────────────────
            var kpiCards = BuildKpiCards();
            DockPanel.SetDock(kpiCards, Dock.Top);
            root.Children.Add(kpiCards);

            // ── Filter bar ────────────────────────────────────────────────
            var filterBar = BuildFilterBar();
            DockPanel.SetDock(filterBar, Dock.Top);
            root.Children.Add(filterBar);

            // ── Footer (Pagination) ───────────────────────────────────────
            var footer = BuildFooter();
            // The footer is added before the error bar and main body so that it claims its bottom
            // strip before mainBody takes the leftover area.
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            // ── Error banner ──────────────────────────────────────────────
            _errorText = new TextBlock
            {
                Foreground         = FormKit.DangerBrush(),
                TextWrapping       = TextWrapping.Wrap,
                VerticalAlignment  = VerticalAlignment.Center,
            };
            var dismissBtn = FormKit.OutlineActionButton(UiText.Dismiss, 110, danger: false);
            // Dismissing the banner does not just hide it: it reruns InitializeAsync. Clearing the
            // error therefore also reloads the screen.
            dismissBtn.Click += async (_, _) => await InitializeAsync();
            var errorInner = new DockPanel();
            // Because the control flows right-to-left, WPF mirrors this Left dock, so the button
            // sits on the visually opposite side from a left-to-right layout. The message text
            // fills the rest of the row.
            DockPanel.SetDock(dismissBtn, Dock.Left);
            errorInner.Children.Add(dismissBtn);
            errorInner.Children.Add(_errorText);
            // Starts collapsed, so the banner takes no space until some other code makes it
            // visible.
            _errorBar = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(254, 242, 242)),
                BorderBrush     = FormKit.DangerBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(10),
                Margin          = new Thickness(0, 0, 0, 8),
                Visibility      = Visibility.Collapsed,
                Child           = errorInner,
            };
            DockPanel.SetDock(_errorBar, Dock.Top);
            root.Children.Add(_errorBar);

            // Docked after the error bar, so a toast shows directly beneath any visible error
            // banner and above the data area.
            DockPanel.SetDock(_toast.Root, Dock.Top);
            root.Children.Add(_toast.Root);

            // ── Main Content Area ─────────────────────────────────────────
            var mainBody = new Grid();
            // The star column gives the data view all leftover width. The Auto column sizes to the
            // details card, so the inspector's own width decides the split.
            mainBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainBody.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Left: Data View (Grid or Cards)
            var dataContainer = new Grid();
            
            _grid = FormKit.MakeGrid();
            // The grid comes from a shared factory and is then made editable, with row and header
            // heights pinned to 32.
            _grid.IsReadOnly = false;
            _grid.RowHeight = 32;
            _grid.MinRowHeight = 32;
            _grid.ColumnHeaderHeight = 32;
            // Columns are built before the event handlers are attached and before the grid joins
            // the visual tree.
            BuildGridColumns();
            _grid.MouseDoubleClick += OnGridDoubleClick;
            _grid.SelectionChanged += OnGridSelectionChanged;

            // The table, the card scroller and the empty-state panel all share one Grid cell and
            // overlap. Visibility alone decides which one the user sees.
            dataContainer.Children.Add(_grid);

            // Three columns is only the starting value. UpdateCardColumns replaces it on each size
            // change.
            _cardsUniformGrid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 3,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 4),
            };
            // Horizontal scrolling is disabled so the UniformGrid is held to the viewport width
            // and its cells shrink to fit, rather than spreading past the edge.
            _cardsScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _cardsUniformGrid,
                Padding = new Thickness(2),
            };
            dataContainer.Children.Add(_cardsScroll);

            // Empty state
            _emptyState = FormKit.EmptyState(UiText.EmptyItemsIcon, UiText.EmptyItemsTitle, UiText.EmptyItemsBody, null);
            // Hidden at build time. ApplyViewModeStyles does not touch it, so its visibility is
            // controlled separately from the table and card toggles.
            _emptyState.Visibility = Visibility.Collapsed;
            dataContainer.Children.Add(_emptyState);

            var dataBorder = new Border
            {
                Background = Brushes.Transparent,
                Child = dataContainer
            };
            mainBody.Children.Add(dataBorder);

            // Right: Details Inspector
            _detailsCard = BuildDetailsCard();
            // Placed in the Auto column, beside the star-sized data area.
            Grid.SetColumn(_detailsCard, 1);
            mainBody.Children.Add(_detailsCard);

            root.Children.Add(mainBody);

            // Runs only after both view buttons, the grid and the card scroller exist, because its
            // null checks would otherwise skip the styling and visibility setup.
            ApplyViewModeStyles();
        }

        // Narrow ▏ separator between toolbar / filter button groups (ToolStripSeparator equivalent).
        private static FrameworkElement CreateToolbarDivider()
            => new Border
            {
                Width = 1,
                Height = 18,
                Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                Margin = new Thickness(3, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };

        // Uniform height + font across the toolbar/filter button groups.
        private static Button StyleToolbarButton(Button b, Thickness margin)
        {
            // NaN makes the width automatic. This overrides the fixed width the button factory was
            // given (0 in every call here), so each button sizes to its caption plus the 7-pixel
            // side padding.
            b.Width = double.NaN;
            b.MinWidth = 0;
            b.Height = 30;
            b.FontSize = 11.3;
            b.Padding = new Thickness(7, 0, 7, 0);
            b.Margin = margin;
            return b;
        }

        /// <summary>
        /// Compact toolbar in two left-grouped rows (RightToLeft ⇒ row 1 opens at the far right
        /// above the action bar, row 2 beneath it). Right cluster: view
        /// switch / print / export / refresh / help [?]. Left cluster: CRUD + select +
        /// movement. All buttons → canonical helpers; semantic color preserved.
        /// </summary>
        private FrameworkElement BuildToolbar()
        {
            // The result is a rounded white bar split into two WrapPanels. Each panel wraps its
            // buttons onto more lines when the available width runs out.
            var outer = new Border
            {
                Background      = System.Windows.Media.Brushes.White,
                BorderBrush     = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(7, 4, 7, 4),
                Margin          = new Thickness(0, 0, 0, 6),
            };

            var grid = new System.Windows.Controls.Grid();
            // Column 0 takes the leftover width for the CRUD cluster. Column 1 is sized to the
            // view, print, export and help cluster.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            // ── Right cluster (grid column 1 — opens at the far right) ────
            var rightPanel = new WrapPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            _btnViewCards = new Button
            {
                Content = UiText.Glyph267, // \u2261
                Width = 30, Height = 30,
                FontSize = 14, FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = UiText.CardView,
                Margin = new Thickness(0, 0, 3, 0),
            };
            // Both view buttons call ApplyViewModeAsync with the target mode, true for cards and
            // false for table.
            _btnViewCards.Click += async (_, _) => await ApplyViewModeAsync(true);

            _btnViewTable = new Button
            {
                Content = UiText.Glyph291, // ⊞
                Width = 30, Height = 30,
                FontSize = 13, FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = UiText.TableView,
                Margin = new Thickness(0, 0, 1, 0),
            };
            _btnViewTable.Click += async (_, _) => await ApplyViewModeAsync(false);

            // The options live in a ContextMenu, not as separate buttons. A normal click calls
            // TogglePrintMenu, while a right-click opens the same menu through WPF's default
            // context-menu handling.
            _btnPrint = StyleToolbarButton(FormKit.OutlineActionButton(UiText.Print, 0, false), new Thickness(0, 0, 3, 0));
            var printMenu = new ContextMenu { FlowDirection = System.Windows.FlowDirection.RightToLeft };
            var miPrintVisible = new MenuItem { Header = UiText.PrintVisible };
            // The boolean picks the scope: false prints what is visible and true prints all.
            // Checked rows go through their own method.
            miPrintVisible.Click += (_, _) => PrintGrid(false);
            var miPrintAll = new MenuItem { Header = UiText.PrintAll };
            miPrintAll.Click += (_, _) => PrintGrid(true);
            var miPrintChecked = new MenuItem { Header = UiText.PrintChecked };
            miPrintChecked.Click += (_, _) => PrintCheckedItems();
            printMenu.Items.Add(miPrintVisible);
            printMenu.Items.Add(miPrintAll);
            printMenu.Items.Add(miPrintChecked);
            _btnPrint.ContextMenu = printMenu;
            _btnPrint.Click += (_, _) => TogglePrintMenu();

            _btnExport = StyleToolbarButton(FormKit.OutlineActionButton(UiText.StockTakeExport, 0, false), new Thickness(0, 0, 3, 0));
            // The Excel and PDF entries each come in visible, all and checked scopes, split by
            // separators. The last entry runs a range export fixed to
            // MelroliaExportRange.CurrentPage.
            var exportMenu = new ContextMenu { FlowDirection = System.Windows.FlowDirection.RightToLeft };
            var miExportVisible = new MenuItem { Header = UiText.ExportVisible };
            miExportVisible.Click += (_, _) => ExportToExcel(exportAll: false);
            var miExportAll = new MenuItem { Header = UiText.ExportAll };
            miExportAll.Click += (_, _) => ExportToExcel(exportAll: true);
            var miExcelChecked = new MenuItem { Header = UiText.ExportChecked };
            miExcelChecked.Click += (_, _) => ExportCheckedItems();
            var miPdfVisible = new MenuItem { Header = UiText.PdfVisible };
            miPdfVisible.Click += (_, _) => ExportToPdf(exportAll: false);
            var miPdfAll = new MenuItem { Header = UiText.PdfAll };
            miPdfAll.Click += (_, _) => ExportToPdf(exportAll: true);
            var miPdfChecked = new MenuItem { Header = UiText.PdfChecked };
            miPdfChecked.Click += (_, _) => ExportCheckedPdf();
            var miSettings = new MenuItem { Header = UiText.ExportSettings };
            miSettings.Click += async (_, _) => await ExportRangeAsync(MelroliaExportRange.CurrentPage);
            exportMenu.Items.Add(miExportVisible);
            exportMenu.Items.Add(miExportAll);
            exportMenu.Items.Add(miExcelChecked);
            exportMenu.Items.Add(new Separator());
            exportMenu.Items.Add(miPdfVisible);
            exportMenu.Items.Add(miPdfAll);
            exportMenu.Items.Add(miPdfChecked);
            exportMenu.Items.Add(new Separator());
            exportMenu.Items.Add(miSettings);
            _btnExport.ContextMenu = exportMenu;
            _btnExport.Click += (_, _) => ToggleExportMenu();

            _btnRefresh = StyleToolbarButton(FormKit.OutlineActionButton(UiText.Refresh, 0, false), new Thickness(0, 0, 3, 0));
            // Awaited inside an async lambda, so a failure here surfaces through the async void
            // event handler rather than to a caller.
            _btnRefresh.Click += async (_, _) => await ReloadCatalogAsync();

            var btnHelp = StyleToolbarButton(FormKit.OutlineActionButton(UiText.Help, 0, false), new Thickness(0));
            btnHelp.Click += (_, _) => MelroliaScreenGuideWindow.ShowForKey(UiText.GuideTitle, this, UiText.GuideMessage);
            // Built by a separate helper, so its sizing and font are copied by hand below to match
            // StyleToolbarButton's 0 minimum width, 7-pixel padding and 11.3 font size.
            var btnScreenGuide = MelroliaScreenGuideWindow.CreateGuideButton(
                DaqiqScreenGuideCatalog.Resolve(Localization2.UiStrings.aGM()).Title,
                UiText.ScreenGuideButton,
                MelroliaScreenGuideWindow.ShowForItemCatalog,
                30);
            btnScreenGuide.MinWidth = 0;
            btnScreenGuide.Padding = new Thickness(7, 0, 7, 0);
            btnScreenGuide.FontSize = 11.3;
            btnScreenGuide.Margin = new Thickness(0, 0, 3, 0);

            // Add order is the visual order inside the WrapPanel, which under right-to-left flow
            // starts from the right edge.
            rightPanel.Children.Add(_btnViewCards);
            rightPanel.Children.Add(_btnViewTable);
            rightPanel.Children.Add(CreateToolbarDivider());
            rightPanel.Children.Add(_btnPrint);
            rightPanel.Children.Add(_btnExport);
            rightPanel.Children.Add(_btnRefresh);
            rightPanel.Children.Add(btnScreenGuide);
            rightPanel.Children.Add(btnHelp);
            System.Windows.Controls.Grid.SetColumn(rightPanel, 1);
            grid.Children.Add(rightPanel);

            // ── Left cluster ──────────────────────────────────────────────
            var leftPanel = new WrapPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            _btnNew = new Button
            {
                Content = UiText.NewProductShort,
                MinWidth = 0, Height = 30,
                Padding = new Thickness(9, 0, 9, 0),
                FontWeight = FontWeights.Bold, FontSize = 11.5,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = UiText.NewItemTitle,
                Margin = new Thickness(0, 0, 3, 0),
            };
            // The filled blue style with a darker hover marks this as the primary action. The two
            // quick-add buttons below use pale fills with coloured text instead.
            FormKit.ApplyButtonStyle(_btnNew,
                new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                System.Windows.Media.Brushes.White,
                7);
            _btnNew.Click += (_, _) => AddNewItem();

            _btnQuickAddPopup = new Button
            {
                Content = UiText.QuickAddPopupShort,
                MinWidth = 0, Height = 30,
                Padding = new Thickness(8, 0, 8, 0),
                FontWeight = FontWeights.Bold, FontSize = 11.3,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = UiText.QuickAddPopupTitle,
                Margin = new Thickness(0, 0, 3, 0),
            };
            FormKit.ApplyButtonStyle(_btnQuickAddPopup,
                new SolidColorBrush(Color.FromRgb(239, 246, 255)),
                new SolidColorBrush(Color.FromRgb(219, 234, 254)),
                new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                7);
            // Quick add is awaited as an async operation. Bulk import below calls OpenQuickAdd
            // synchronously.
            _btnQuickAddPopup.Click += async (_, _) => await QuickAddItemAsync();

            _btnBulkQuickImport = new Button
            {
                Content = UiText.BulkQuickImportShort,
                MinWidth = 0, Height = 30,
                Padding = new Thickness(8, 0, 8, 0),
                FontWeight = FontWeights.Bold, FontSize = 11.3,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = UiText.BulkQuickImportTitle,
                Margin = new Thickness(0, 0, 1, 0),
            };
            FormKit.ApplyButtonStyle(_btnBulkQuickImport,
                new SolidColorBrush(Color.FromRgb(236, 253, 245)),
                new SolidColorBrush(Color.FromRgb(209, 250, 229)),
                new SolidColorBrush(Color.FromRgb(5, 150, 105)),
                7);
            _btnBulkQuickImport.Click += (_, _) => OpenQuickAdd();

            // HasInventory is read once, while the toolbar is built. The bulk import and movement
            // buttons get their visibility only here, so a later change to that mode does not show
            // or hide them until the layout is rebuilt.
            bool hasInv = HasInventory;
            _btnBulkQuickImport.Visibility = hasInv ? Visibility.Visible : Visibility.Collapsed;

            _btnEdit = StyleToolbarButton(FormKit.OutlineActionButton(UiText.Edit, 0, false), new Thickness(0, 0, 3, 0));
            _btnEdit.Click += (_, _) => EditSelectedItem();

            _btnDetails = StyleToolbarButton(FormKit.OutlineActionButton(UiText.DetailsBtn, 0, false), new Thickness(0, 0, 3, 0));
            _btnDetails.ToolTip = UiText.DetailsTooltip;
            _btnDetails.Click += (_, _) => ToggleDetails();

            _btnMovement = StyleToolbarButton(FormKit.OutlineActionButton(UiText.Movements, 0, false), new Thickness(0, 0, 1, 0));
            _btnMovement.Visibility = hasInv ? Visibility.Visible : Visibility.Collapsed;
            _btnMovement.Click += (_, _) => OpenSelectedMovement();

            _btnDelete = StyleToolbarButton(FormKit.OutlineActionButton(UiText.Delete, 0, danger: true), new Thickness(0, 0, 3, 0));
            _btnDelete.ToolTip = UiText.DeleteTooltip;
            _btnDelete.Click += (_, _) => DeleteSelectedProducts();

            _btnSelectAll = StyleToolbarButton(FormKit.OutlineActionButton(UiText.StockTakeSelectAllRows, 0, false), new Thickness(0));
            _btnSelectAll.ToolTip = UiText.SelectAllTooltip;
            // This toggles everything. If any row is unchecked, it checks all rows; if every row
            // is already checked, it unchecks them all. For example, with 3 rows and 1 unchecked,
            // true is passed. With no rows, Any is false, so false is passed.
            _btnSelectAll.Click += (_, _) => SetAllRowsChecked(viewModel.Rows.Any(r => !r.IsSelected));

            leftPanel.Children.Add(_btnNew);
            leftPanel.Children.Add(_btnQuickAddPopup);
            leftPanel.Children.Add(_btnBulkQuickImport);
            leftPanel.Children.Add(CreateToolbarDivider());
            leftPanel.Children.Add(_btnEdit);
            leftPanel.Children.Add(_btnDetails);
            leftPanel.Children.Add(_btnMovement);
            leftPanel.Children.Add(CreateToolbarDivider());
            leftPanel.Children.Add(_btnDelete);
            // The CRUD cluster goes in star column 0, so it takes the width the right cluster
            // leaves free.
            leftPanel.Children.Add(_btnSelectAll);            System.Windows.Controls.Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);
            outer.Child = grid;

            return outer;
        }

        /// <summary>
        /// Highlights whichever view button matches _isCardViewMode with the blue style and resets
        /// the other to white. It then shows only the matching data view. New brushes are created
        /// on every call.
        /// </summary>
        private void ApplyViewModeStyles()
        {
            var activeBg = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            var activeHover = new SolidColorBrush(Color.FromRgb(29, 78, 216));
            var idleHover = new SolidColorBrush(Color.FromRgb(241, 245, 249));
            var idleFg = new SolidColorBrush(Color.FromRgb(71, 85, 105));

            if (_btnViewCards != null)
            {
                if (_isCardViewMode)
                    FormKit.ApplyButtonStyle(_btnViewCards, activeBg, activeHover, Brushes.White, 8);
                else
                    FormKit.ApplyButtonStyle(_btnViewCards, Brushes.White, idleHover, idleFg, 8);
            }

            if (_btnViewTable != null)
            {
                if (!_isCardViewMode)
                    FormKit.ApplyButtonStyle(_btnViewTable, activeBg, activeHover, Brushes.White, 8);
                else
                    FormKit.ApplyButtonStyle(_btnViewTable, Brushes.White, idleHover, idleFg, 8);
            }

            if (_cardsScroll != null && _grid != null)
            {
                // Rows count as present if the total matching count is positive or the current
                // page holds any rows. Either one alone is enough.
                bool hasRows = viewModel.Totals.MatchingCount > 0 || viewModel.Rows.Count > 0;
                // When rows exist, exactly one of the card scroller and the table is visible. When
                // both counts are zero, both are collapsed, whatever the mode.
                _cardsScroll.Visibility = _isCardViewMode && hasRows ? Visibility.Visible : Visibility.Collapsed;
                _grid.Visibility = !_isCardViewMode && hasRows ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
