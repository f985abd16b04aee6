/*
 * Builds a right-to-left item lookup panel in code. Three filter boxes drive a database search,
 * and its matches fill a side list. The matched item ids then load an item summary, a variants
 * grid and, when inventory and warehouses are enabled, a per-warehouse stock table. A search by
 * name alone goes through LoadMatchesByNameAsync, while any barcode or code goes through
 * LoadMatchesByCodeAsync; both feed the distinct positive IVariant values into
 * LoadItemPanelsAsync. Queries run inside Task.Run, and their results are bound to controls after
 * each await. The match, variant and warehouse tables are kept in fields, so selecting a variant
 * or toggling the zero-stock check refilters warehouse rows in memory without a new query. The
 * constructor only sets styling, so InitializeSurface must run before the control is used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Hosts listen to CloseRequested and fire it through RequestClose; nothing in this control
    /// raises it on its own.
    /// </summary>
    public class ItemsSearchWpfSurface : UserControl
    {
        /// <summary>
        /// Every loader calls GetData on this instance from a Task.Run worker thread.
        /// </summary>
        private readonly DatabaseAccess xClsDb = new DatabaseAccess();
        /// <summary>
        /// Rows bound to the variants grid; they are filled by LoadStores, not by LoadVariants.
        /// </summary>
        private DataTable dtVariants;
        /// <summary>
        /// Unfiltered warehouse rows for every loaded id. It is null after Clear or when warehouse
        /// features are hidden, and ApplyStoreFilter then empties the stores grid.
        /// </summary>
        private DataTable dtStoresAll;
        /// <summary>
        /// Result of the last match query; its DefaultView backs the matches grid.
        /// </summary>
        private DataTable dtMatches;
        /// <summary>
        /// Replaced at the start of each search after the previous one is cancelled. Its token only
        /// reaches the match-loading step, not LoadItemPanelsAsync.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Used both as the screen key for the permission lookup and as the source name in every
        /// error log entry.
        /// </summary>
        private const string ThisForm = "FrmItemSearch";
        public event Action CloseRequested;
        private TextBox _txtBarcode;
        private TextBox _txtItemCode;
        private TextBox _txtItemName;
        private Button _btnSearch;
        private Button _btnClear;
        private CheckBox _chkHideZero;
        private TextBlock _lblStatus;
        private TextBlock _lblName;
        private TextBlock _lblCategory;
        private TextBlock _lblCode;
        private TextBlock _statMatches;
        private TextBlock _statVariants;
        private DataGrid _gridVariants;
        private DataGrid _gridMatches;
        private DataGrid _gridStores;
        private Border _emptyStateVariants;
        private Border _matchesCard;
        private Border _storesCard;
        /// <summary>
        /// Side column width, row heights and card visibility are driven at runtime by
        /// SetMatchesPaneVisible.
        /// </summary>
        private ColumnDefinition _sideColumn;
        private RowDefinition _matchesRow;
        private RowDefinition _storesRow;
        /// <summary>
        /// Set before the try block, so a failed first initialization is not retried by a later
        /// call.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Read once during initialization. It decides whether the cost column exists in the
        /// variants grid and whether LoadStores selects cost.
        /// </summary>
        private bool _canViewCost;

        public ItemsSearchWpfSurface()
        {
            // Everything in the tree inherits right-to-left; the barcode and code boxes override
            // it in NewLtrTextBox.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        public void InitializeSurface()
        {
            if (_initialized) return;
            _initialized = true;

            try
            {
                bool hasPriceViewPermission;
                // Must run before BuildUi, because BuildUi adds the cost column only when
                // _canViewCost is already true.
                MelroliaReportCostGuard.ReadScreenPermission(ThisForm, ThisForm, out _canViewCost, out hasPriceViewPermission);
                BuildUi();
                // Clear touches the controls created by BuildUi, so it has to come second.
                Clear();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    lang.MelroliaUiLang.UxErr,
                    ThisForm,
                    null,
                    lang.MelroliaUiLang.UxInvRefreshFail,
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // The failure is logged first and then shown to the user; the control may be only
                // partly built at this point.
                ClsMain.Instance.ShowErrorAlert(lang.MelroliaUiLang.UxInvRefreshFail);
            }
        }

        private void BuildUi()
        {
            // Four rows: stat cards, filter card, item summary, and a star row that takes the
            // remaining height for the grids.
            var root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var statsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };
            _statMatches = new TextBlock { Text = lang.MelroliaUiLang.ReportDash };
            _statVariants = new TextBlock { Text = lang.MelroliaUiLang.ReportDash };
            statsRow.Children.Add(FormKit.StatCard(lang.MelroliaUiLang.UxInvDetailMatches, _statMatches, lang.MelroliaUiLang.UxInvDetailMatchesHint, FormKit.SoftInfoBrush()));
            statsRow.Children.Add(FormKit.StatCard(lang.MelroliaUiLang.UxInvDetailVariants, _statVariants, lang.MelroliaUiLang.UxInvDetailVariantsHint, FormKit.SoftInfoBrush()));
            Grid.SetRow(statsRow, 0);
            root.Children.Add(statsRow);

            var filtersPanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            TextElement.SetFontFamily(filtersPanel, FormKit.UiFont());
            _txtBarcode = NewLtrTextBox(lang.MelroliaUiLang.UxInvBarcode, 190, isLtr: true, placeholder: lang.MelroliaUiLang.UxInvCodePlaceholder);
            _txtItemCode = NewLtrTextBox(lang.MelroliaUiLang.UxInvItemCode, 150, isLtr: true, placeholder: lang.MelroliaUiLang.UxInvCodePlaceholder);
            _txtItemName = NewLtrTextBox(lang.MelroliaUiLang.UxInvItemName, 260, isLtr: false, placeholder: lang.MelroliaUiLang.UxInvNamePlaceholder);

            filtersPanel.Children.Add(WithLabel(lang.MelroliaUiLang.UxInvBarcode, _txtBarcode));
            filtersPanel.Children.Add(WithLabel(lang.MelroliaUiLang.UxInvItemCode, _txtItemCode));
            filtersPanel.Children.Add(WithLabel(lang.MelroliaUiLang.UxInvItemName, _txtItemName));

            _btnSearch = FormKit.GradientPrimaryButton(lang.MelroliaUiLang.UxInvSearch, 110);
            _btnSearch.Height = 38;
            _btnSearch.VerticalAlignment = VerticalAlignment.Bottom;
            _btnSearch.Margin = new Thickness(4, 0, 4, 2);
            _btnSearch.Click += BtnSearch_Click;
            filtersPanel.Children.Add(_btnSearch);

            _btnClear = FormKit.OutlineActionButton(lang.MelroliaUiLang.UxInvClear, 100);
            _btnClear.VerticalAlignment = VerticalAlignment.Bottom;
            _btnClear.Margin = new Thickness(4, 0, 4, 2);
            _btnClear.Click += BtnClear_Click;
            filtersPanel.Children.Add(_btnClear);

            // Read once for layout here; Clear, SetMatchesPaneVisible and LoadItemPanelsAsync
            // query the same service again at their own time.
            bool showWarehouseFeatures = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();

            _chkHideZero = FormKit.Check(lang.MelroliaUiLang.UxInvHideZeroStock);
            _chkHideZero.VerticalAlignment = VerticalAlignment.Bottom;
            _chkHideZero.Margin = new Thickness(12, 0, 4, 10);
            _chkHideZero.Visibility = showWarehouseFeatures ? Visibility.Visible : Visibility.Collapsed;
            _chkHideZero.Checked += HideZero_Toggled;
            _chkHideZero.Unchecked += HideZero_Toggled;
            filtersPanel.Children.Add(_chkHideZero);

            _lblStatus = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(12, 0, 4, 12),
                TextWrapping = TextWrapping.Wrap
            };
            filtersPanel.Children.Add(_lblStatus);

            var filters = FormKit.Card(new Thickness(12, 8, 12, 0), 14, filtersPanel);
            filters.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(filters, 1);
            root.Children.Add(filters);

            var summaryPanel = new WrapPanel();
            TextElement.SetFontFamily(summaryPanel, FormKit.UiFont());
            _lblName = LabelValue();
            _lblCategory = LabelValue();
            _lblCode = LabelValue();
            summaryPanel.Children.Add(LabelWithValue(lang.MelroliaUiLang.UxInvItemName, _lblName));
            summaryPanel.Children.Add(LabelWithValue(lang.MelroliaUiLang.UxInvCategory, _lblCategory));
            summaryPanel.Children.Add(LabelWithValue(lang.MelroliaUiLang.UxInvCode, _lblCode));

            var summaryCard = new Border
            {
                Background = FormKit.SoftInfoBrush(),
                BorderBrush = FormKit.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 10),
                Child = summaryPanel
            };
            Grid.SetRow(summaryCard, 2);
            root.Children.Add(summaryCard);

            var main = new Grid();
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A width of 0 hides the whole side panel, which holds both the matches card and the
            // stores card.
            _sideColumn = new ColumnDefinition { Width = showWarehouseFeatures ? new GridLength(320) : new GridLength(0) };
            main.ColumnDefinitions.Add(_sideColumn);
            Grid.SetRow(main, 3);
            root.Children.Add(main);

            _gridVariants = FormKit.MakeGrid();
            // The variants grid gets a stock column only with warehouse features, and a cost
            // column only when both the permission and warehouse features allow it.
            FormKit.AddRoleColumn(_gridVariants, lang.MelroliaUiLang.UxInvCode, "ICode", MelroliaColumnRole.PrimaryText, 200);
            FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvVariantName, lang.MelroliaUiLang.UxInvItemCode, 110, format: null, isNumeric: false, isDateTime: false);
            FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvBarcode, lang.MelroliaUiLang.UxInvBarcode, 150, null, isNumeric: true, isDateTime: false);
            FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvColor, lang.MelroliaUiLang.UxInvOptionColor, 85, null, isNumeric: false, isDateTime: false);
            FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvSize, lang.MelroliaUiLang.UxInvOptionSize, 85, null, isNumeric: false, isDateTime: false);
            FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvModel, lang.MelroliaUiLang.UxInvOptionModel, 85, null, isNumeric: false, isDateTime: false);
            if (showWarehouseFeatures)
            {
                FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvOnHand, lang.MelroliaUiLang.UxInvStockCol, 100, lang.MelroliaUiLang.MoneyFormat, isNumeric: true);
            }
            FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvSaleP, "ISalePrice", 90, lang.MelroliaUiLang.MoneyFormat, isNumeric: true);
            FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvSale2, "ISalePrice2", 90, lang.MelroliaUiLang.MoneyFormat, isNumeric: true);
            FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvSale3, "ISalePrice3", 90, lang.MelroliaUiLang.MoneyFormat, isNumeric: true);
            FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvSale4, "ISalePrice4", 90, lang.MelroliaUiLang.MoneyFormat, isNumeric: true);
            if (_canViewCost && showWarehouseFeatures)
            {
                FormKit.AddColumn(_gridVariants, lang.MelroliaUiLang.UxInvCost, "ICostPrice", 90, lang.MelroliaUiLang.MoneyFormat, isNumeric: true);
            }
            // Changing the selected variant refilters the warehouse rows through ApplyStoreFilter.
            _gridVariants.SelectionChanged += GridVariants_SelectionChanged;

            var variantsHost = new Grid();
            variantsHost.Children.Add(_gridVariants);
            // The empty-state overlay shares the grid cell with the variants grid; Clear and
            // LoadItemPanelsAsync show exactly one of the two.
            _emptyStateVariants = FormKit.EmptyState(
                lang.MelroliaUiLang.UxInvEmptyTitle,
                lang.MelroliaUiLang.UxInvEmptyHint,
                lang.MelroliaUiLang.UxInvNoMatches);
            variantsHost.Children.Add(_emptyStateVariants);

            var variantsCard = FormKit.Card(new Thickness(6), 14, variantsHost);
            Grid.SetColumn(variantsCard, 0);
            main.Children.Add(variantsCard);

            var sidePanel = new Grid { Margin = new Thickness(10, 0, 0, 0) };
            _matchesRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
            // Without warehouse features the stores row gets zero height, so the matches card can
            // take the whole side panel.
            _storesRow = new RowDefinition { Height = showWarehouseFeatures ? new GridLength(1, GridUnitType.Star) : new GridLength(0) };
            sidePanel.RowDefinitions.Add(_matchesRow);
            sidePanel.RowDefinitions.Add(_storesRow);
            Grid.SetColumn(sidePanel, 1);
            main.Children.Add(sidePanel);

            var matchesBox = new DockPanel();
            var matchesTitle = FormKit.SectionTitle(lang.MelroliaUiLang.UxInvDetailMatches);
            matchesTitle.Margin = new Thickness(6, 0, 6, 6);
            DockPanel.SetDock(matchesTitle, Dock.Top);
            matchesBox.Children.Add(matchesTitle);

            _gridMatches = FormKit.MakeGrid();
            FormKit.AddRoleColumn(_gridMatches, lang.MelroliaUiLang.UxInvCode, lang.MelroliaUiLang.UxInvItemName, MelroliaColumnRole.PrimaryText, 140);
            FormKit.AddColumn(_gridMatches, lang.MelroliaUiLang.UxInvVariantName, "INick_Name", 90, format: null, isNumeric: false, isDateTime: false);
            // A double-click reloads the panels for only the selected match.
            _gridMatches.MouseDoubleClick += GridMatches_DoubleClick;
            matchesBox.Children.Add(_gridMatches);

            _matchesCard = FormKit.Card(new Thickness(6), 14, matchesBox);
            // The bottom gap only matters when the stores card sits below the matches card.
            _matchesCard.Margin = showWarehouseFeatures ? new Thickness(0, 0, 0, 10) : new Thickness(0);
            Grid.SetRow(_matchesCard, 0);
            sidePanel.Children.Add(_matchesCard);

            var storesBox = new DockPanel();
            var storesTitle = FormKit.SectionTitle(lang.MelroliaUiLang.UxInvWarehouseSplit);
            storesTitle.Margin = new Thickness(6, 0, 6, 6);
            DockPanel.SetDock(storesTitle, Dock.Top);
            storesBox.Children.Add(storesTitle);

            _gridStores = FormKit.MakeGrid();
            FormKit.AddColumn(_gridStores, lang.MelroliaUiLang.UxInvShowrOrWhr, "ShowrOrWhr", 140, null, false, false, true);
            FormKit.AddColumn(_gridStores, lang.MelroliaUiLang.UxInvStockCol, "Amount", 90, lang.MelroliaUiLang.MoneyFormat, isNumeric: true);
            storesBox.Children.Add(_gridStores);

            _storesCard = FormKit.Card(new Thickness(6), 14, storesBox);
            _storesCard.Visibility = showWarehouseFeatures ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetRow(_storesCard, 1);
            sidePanel.Children.Add(_storesCard);

            Content = root;
        }

        /// <summary>
        /// When isLtr is true, the flow direction is switched to left-to-right so barcodes and
        /// codes read naturally inside the right-to-left control. The name box keeps the inherited
        /// direction. Every box starts a search on Enter through TxtFilter_KeyDown.
        /// </summary>
        private TextBox NewLtrTextBox(string toolTip, double width, bool isLtr, string placeholder = "بحث الأصناف")
        {
            var box = new TextBox
            {
                Width = width,
                Height = 38,
                Padding = new Thickness(10, 7, 10, 7),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                ToolTip = toolTip
            };
            if (isLtr)
            {
                box.TextAlignment = TextAlignment.Left;
                box.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            }
            else
            {
                box.TextAlignment = TextAlignment.Left;
            }
            // Enter in any of the three boxes runs the same full search.
            box.KeyDown += TxtFilter_KeyDown;
            SetPlaceholder(box, placeholder);
            return box;
        }

        /// <summary>
        /// Emulates a watermark. While the box is empty, its background is swapped for a
        /// VisualBrush that renders the hint; once text exists, the background captured at call
        /// time is put back.
        /// </summary>
        private static void SetPlaceholder(TextBox box, string hint)
        {
            // Captured before the first refresh, so clearing the hint restores the white brush set
            // in NewLtrTextBox.
            var original = box.Background;

            void Refresh()
            {
                if (string.IsNullOrEmpty(box.Text))
                {
                    // FlowDirection is an inherited property, so before the box joins the tree
                    // this reads the default. The Loaded refresh re-evaluates it once the
                    // direction is inherited.
                    bool isArabic = box.FlowDirection == FlowDirection.RightToLeft;
                    var visualBrush = new VisualBrush(new TextBlock
                    {
                        Text = hint,
                        Foreground = FormKit.MutedBrush(),
                        FontFamily = FormKit.UiFont(),
                        FontSize = box.FontSize > 0 ? box.FontSize : 13,
                        Background = Brushes.White,
                        Padding = new Thickness(10, 7, 10, 7),
                        FlowDirection = System.Windows.FlowDirection.RightToLeft
                    })
                    {
                        Stretch = Stretch.None,
                        AlignmentX = AlignmentX.Right,
                        AlignmentY = AlignmentY.Center,
                        TileMode = TileMode.None
                    };
                    if (isArabic)
                    {
                        // Flips the hint brush horizontally about its centre whenever the box is
                        // right-to-left.
                        visualBrush.RelativeTransform = new ScaleTransform { ScaleX = -1, CenterX = 0.5 };
                    }
                    box.Background = visualBrush;
                }
                else
                {
                    box.Background = original;
                }
            }

            // Re-evaluated on every edit, so the hint disappears with the first character and
            // returns when the text is emptied, including by Clear.
            box.TextChanged += (_, __) => Refresh();
            box.Loaded += (_, __) => Refresh();
            // Runs immediately so the hint is visible even before the box is loaded.
            Refresh();
        }

        private FrameworkElement WithLabel(string label, TextBox input)
        {
            return new StackPanel
            {
                Margin = new Thickness(0, 0, 8, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        Foreground = FormKit.TextBrush(),
                        FontSize = 12.2,
                        Margin = new Thickness(0, 0, 0, 5),
                        TextAlignment = TextAlignment.Left
                    },
                    input
                }
            };
        }

        /// <summary>
        /// Each summary value starts at the shared empty marker, which Clear and
        /// LoadItemPanelsAsync also use for "no value".
        /// </summary>
        private static TextBlock LabelValue()
        {
            return new TextBlock
            {
                Text = Localization2.UiStrings.EmptyMarker(),
                Foreground = FormKit.TextBrush(),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private FrameworkElement LabelWithValue(string label, TextBlock value)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 24, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        Foreground = FormKit.MutedBrush(),
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    value
                }
            };
        }

        /// <summary>
        /// Returns the screen to its initial state. It empties the inputs and summary, drops all
        /// three tables so later filtering finds nothing, and hides the variants grid behind its
        /// empty state. It runs once after BuildUi and again from the Clear button.
        /// </summary>
        private void Clear()
        {
            _txtBarcode.Text = string.Empty;
            _txtItemCode.Text = string.Empty;
            _txtItemName.Text = string.Empty;

            _lblName.Text = Localization2.UiStrings.EmptyMarker();
            _lblCategory.Text = Localization2.UiStrings.EmptyMarker();
            _lblCode.Text = Localization2.UiStrings.EmptyMarker();

            // Shown in the muted colour because useMutedColor overrides success.
            SetStatus("جاهز للبحث عن الأصناف.", true, true);

            dtVariants = null;
            dtStoresAll = null;
            dtMatches = null;
            _gridVariants.ItemsSource = null;
            _gridVariants.Visibility = Visibility.Collapsed;
            // Null check kept because the overlay is created late in BuildUi.
            if (_emptyStateVariants != null) _emptyStateVariants.Visibility = Visibility.Visible;
            _gridMatches.ItemsSource = null;
            _gridStores.ItemsSource = null;
            _statMatches.Text = lang.MelroliaUiLang.ReportDash;
            _statVariants.Text = lang.MelroliaUiLang.ReportDash;
            // With warehouse features the matches pane is shown again; without them both the
            // matches card and the side column collapse.
            SetMatchesPaneVisible(RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible());
            _txtBarcode.Focus();
        }

        /// <summary>
        /// Colour precedence: muted wins over everything, otherwise success picks green or red. For
        /// example (msg, false, true) is muted, and (msg, false) is the danger colour.
        /// </summary>
        private void SetStatus(string message, bool success = true, bool useMutedColor = false)
        {
            _lblStatus.Text = message;
            _lblStatus.Foreground = useMutedColor
                ? FormKit.MutedBrush()
                : (success ? FormKit.SuccessBrush() : FormKit.DangerBrush());
        }

        /// <summary>
        /// Only the inputs and buttons are locked; the grids and the zero-stock check stay usable
        /// during a search.
        /// </summary>
        private void SetSearchBusy(bool busy)
        {
            _btnSearch.IsEnabled = !busy;
            _btnClear.IsEnabled = !busy;
            _txtBarcode.IsEnabled = !busy;
            _txtItemCode.IsEnabled = !busy;
            _txtItemName.IsEnabled = !busy;
            Cursor = busy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// The side column keeps its 320 width whenever warehouse features are on, even with
        /// matches hidden, so the stores card keeps its space. Without them the column follows
        /// isVisible: true gives 320, false gives 0.
        /// </summary>
        private void SetMatchesPaneVisible(bool isVisible)
        {
            bool showWarehouseFeatures = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            _matchesCard.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            _matchesRow.Height = isVisible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            if (_sideColumn != null)
            {
                _sideColumn.Width = (showWarehouseFeatures || isVisible) ? new GridLength(320) : new GridLength(0);
            }
        }

        /// <summary>
        /// Outer guard for anything escaping the core method. It catches failures outside the
        /// core's own try, such as reading the inputs, and unlocks the inputs itself.
        /// </summary>
        private async Task PerformSearchAsync()
        {
            try
            {
                await PerformSearchCoreAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, lang.MelroliaUiLang.UxInvSearchFail, ThisForm, null, lang.MelroliaUiLang.ErrInvSearch, null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(lang.MelroliaUiLang.UxError, success: false);
                SetSearchBusy(false);
            }
        }

        private async Task PerformSearchCoreAsync()
        {
            // Cancelling the previous source makes a still-pending match query end with
            // OperationCanceledException, which the core swallows without changing the status.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            // A null Text falls back to EmptyValueText before trimming, so whitespace-only input
            // counts as empty.
            string barcode = (_txtBarcode.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
            string itemCode = (_txtItemCode.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
            string itemName = (_txtItemName.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();

            // With all three fields empty, only an error status is set; no query runs and the
            // inputs are never locked.
            if (string.IsNullOrWhiteSpace(barcode) && string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(itemName))
            {
                SetStatus("أدخل الباركود أو رمز الصنف أو الاسم حتى تبدأ البحث.", success: false);
                return;
            }

            SetSearchBusy(true);
            try
            {
                // Name search is used only when the name is the sole filled field. If a barcode or
                // code is present, the name is ignored: for example code "A1" plus any name takes
                // the code path.
                if (!string.IsNullOrWhiteSpace(itemName) && string.IsNullOrWhiteSpace(barcode) && string.IsNullOrWhiteSpace(itemCode))
                {
                    await LoadMatchesByNameAsync(itemName, _cts.Token);
                    // Returning inside the try still runs the finally block, so the inputs are
                    // unlocked.
                    return;
                }

                dtMatches = await LoadMatchesByCodeAsync(barcode, itemCode, _cts.Token);
                // The count is written before the zero check, so a miss shows 0 in the stat card.
                _statMatches.Text = dtMatches.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

                if (dtMatches.Rows.Count == 0)
                {
                    SetMatchesPaneVisible(false);
                    SetStatus("لا توجد أصناف مطابقة. تأكد من الباركود أو الرمز وحاول مرة أخرى.", success: false);
                    return;
                }

                _gridMatches.ItemsSource = dtMatches.DefaultView;
                // The matches list is shown only when there is more than one match; a single match
                // goes straight to the detail panels.
                SetMatchesPaneVisible(dtMatches.Rows.Count > 1);

                // Ids come from each match's IVariant column. Non-positive or unparseable values
                // become 0 or less and are dropped, and duplicates collapse, so rows with 3, 3 and
                // an empty value give [3].
                var idSet = dtMatches.AsEnumerable()
                    .Select(r => ReadItemId(r))
                    .Where(v => v > 0)
                    .Distinct()
                    .ToArray();

                await LoadItemPanelsAsync(idSet);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, lang.MelroliaUiLang.UxInvSearchRunFail, ThisForm, null, lang.MelroliaUiLang.ErrInvBalanceFetch, null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(lang.MelroliaUiLang.UxError, success: false);
            }
            finally
            {
                SetSearchBusy(false);
            }
        }

        /// <summary>
        /// Both parameters are always sent, empty or not, and the stored text vDetMatch decides how
        /// they match. The token is checked when the worker starts; GetData itself receives no
        /// token.
        /// </summary>
        private Task<DataTable> LoadMatchesByCodeAsync(string barcode, string itemCode, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                var dt = new DataTable();
                var p = new[]
                {
                    new MySqlParameter("pBarcode", MySqlDbType.VarChar) { Value = barcode ?? Localization2.UiStrings.EmptyValueText() },
                    new MySqlParameter("pItemCode", MySqlDbType.VarChar) { Value = itemCode ?? Localization2.UiStrings.EmptyValueText() }
                };
                xClsDb.GetData(FuImdDetails.vDetMatch, p, dt);
                return dt;
            }, ct);
        }

        /// <summary>
        /// Runs the name search and then handles the result itself, including the final status,
        /// because PerformSearchCoreAsync returns right after it.
        /// </summary>
        private async Task LoadMatchesByNameAsync(string name, CancellationToken ct)
        {
            // Copied to a local so the worker thread uses the value captured on the calling
            // thread.
            bool canViewCost = _canViewCost;
            dtMatches = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                // Detects a numeric name after removing every occurrence of the CsvRowLim2 text,
                // parsing with invariant culture. For example "12.3456" parses, while "shirt" does
                // not.
                bool isNumericName = decimal.TryParse(
                    (name ?? Localization2.UiStrings.EmptyValueText()).Replace(lang.MelroliaUiLang.CsvRowLim2, Localization2.UiStrings.EmptyValueText()),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out decimal numericValue);

                var dt = new DataTable();
                var p = new[]
                {
                    new MySqlParameter(lang.MelroliaUiLang.ParamNameLike, MySqlDbType.VarChar) { Value = lang.MelroliaUiLang.LikeWildcard + name + lang.MelroliaUiLang.LikeWildcard },
                    new MySqlParameter(FuImdDetails.ParamIsNumeric, MySqlDbType.Int32) { Value = isNumericName ? 1 : 0 },
                    new MySqlParameter(FuImdDetails.ParamNumericValue, MySqlDbType.Decimal) { Value = isNumericName ? Math.Round(numericValue, 3) : 0m },
                    new MySqlParameter(FuImdDetails.ParamCanViewCost, MySqlDbType.Int32) { Value = canViewCost ? 1 : 0 }
                };
                xClsDb.GetData(FuImdDetails.vDetMatchByName, p, dt);
                return dt;
            }, ct);

            // After the await this runs back on the calling context, so updating controls here is
            // valid.
            _statMatches.Text = dtMatches.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (dtMatches.Rows.Count == 0)
            {
                SetMatchesPaneVisible(false);
                SetStatus("لا توجد أصناف مطابقة. جرب تعديل نص الاسم.", success: false);
                return;
            }

            _gridMatches.ItemsSource = dtMatches.DefaultView;
            SetMatchesPaneVisible(dtMatches.Rows.Count > 1);

            var idSet = dtMatches.AsEnumerable()
                .Select(r => ReadItemId(r))
                .Where(v => v > 0)
                .Distinct()
                .ToArray();
            await LoadItemPanelsAsync(idSet);
            // Set after LoadItemPanelsAsync, so it replaces the status that method wrote.
            SetStatus(
                dtMatches.Rows.Count > 1
                    ? "تم العثور على عدة أصناف، وتم التحميل بالنتائج (قد تحتاج لاختيار من الجدول العلوي لتفاصيل دقيقة)."
                    : "تم العثور على صنف واحد وتحميل تفاصيله.",
                success: true);
        }

        /// <summary>
        /// Loads the detail panels for a set of item ids through three sequential worker queries:
        /// summary, variants grid, then warehouse rows. An empty or null set only sets a status and
        /// leaves earlier results on screen.
        /// </summary>
        private async Task LoadItemPanelsAsync(int[] itemIds)
        {
            if (itemIds == null || itemIds.Length == 0)
            {
                SetStatus(lang.MelroliaUiLang.PanelEnterIids, success: false);
                return;
            }

            // Locks the inputs again even when called from a search that already did. This
            // method's finally unlocks them, and the caller's finally unlocks them once more.
            SetSearchBusy(true);
            try
            {
                var itemTable = await Task.Run(() => LoadVariants(itemIds));
                // The summary labels are filled only when the summary query returns exactly one
                // row; otherwise the name label shows the row count and the other two show the
                // empty marker.
                if (itemTable.Rows.Count == 1)
                {
                    var row = itemTable.Rows[0];
                    _lblCode.Text = FormKit.SafeStr(row, "ICode", Localization2.UiStrings.EmptyMarker());
                    _lblName.Text = FormKit.SafeStr(row, Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.EmptyMarker());
                    _lblCategory.Text = FormKit.SafeStr(row, "ICatgName", Localization2.UiStrings.EmptyMarker());
                }
                else
                {
                    _lblCode.Text = Localization2.UiStrings.EmptyMarker();
                    _lblName.Text = $"عدد النتائج: {itemTable.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                    _lblCategory.Text = Localization2.UiStrings.EmptyMarker();
                }

                // The variants grid is fed by LoadStores, not by the summary table loaded above.
                dtVariants = await Task.Run(() => LoadStores(itemIds));

                _gridVariants.ItemsSource = dtVariants.DefaultView;
                // This null check is redundant after the assignment above, but harmless.
                bool hasVariants = dtVariants != null && dtVariants.Rows.Count > 0;
                _gridVariants.Visibility = hasVariants ? Visibility.Visible : Visibility.Collapsed;
                if (_emptyStateVariants != null)
                {
                    _emptyStateVariants.Visibility = hasVariants ? Visibility.Collapsed : Visibility.Visible;
                }
                _statVariants.Text = dtVariants.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Warehouse rows load only when the feature is visible; null makes
                // ApplyStoreFilter empty the stores grid.
                dtStoresAll = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible()
                    ? await Task.Run(() => LoadWarehouseSharing(itemIds))
                    : null;
                // Selecting the first row may raise SelectionChanged. The explicit
                // ApplyStoreFilter call after it refreshes the stores grid in every case,
                // including when there are no variants.
                if (dtVariants.Rows.Count > 0) _gridVariants.SelectedIndex = 0;
                ApplyStoreFilter();

                // Reports the number of ids loaded, not the number of variant rows.
                SetStatus($"تم تحميل {itemIds.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)} صنف ونتائج الرصيد.", success: true);
            }
            finally
            {
                SetSearchBusy(false);
            }
        }

        /// <summary>
        /// Turns each id into its own Int32 parameter, so only parameter names are joined into the
        /// SQL. For ids {5, 9} and prefix "pVm", FuImdDetails.InParamFormat is applied to ("pVm",
        /// 0) and ("pVm", 1), and the two names are joined with the CsvRowLim2 text. An empty array
        /// yields empty SQL, which LoadItemPanelsAsync never lets through.
        /// </summary>
        private (string Sql, MySqlParameter[] Params) BuildInClauseWithParams(string paramPrefix, int[] itemIds)
        {
            var parameters = itemIds
                .Select((id, index) => new MySqlParameter(string.Format(FuImdDetails.InParamFormat, paramPrefix, index), MySqlDbType.Int32) { Value = id })
                .ToArray();
            return (string.Join(lang.MelroliaUiLang.CsvRowLim2, parameters.Select(p => p.ParameterName)), parameters);
        }

        /// <summary>
        /// Summary query: the placeholder list is spliced between VariantsQHead and VariantsQTail.
        /// </summary>
        private DataTable LoadVariants(int[] itemIds)
        {
            var inClause = BuildInClauseWithParams("pVm", itemIds);
            var sql = FuImdDetails.VariantsQHead + inClause.Sql + FuImdDetails.VariantsQTail;

            var dt = new DataTable();
            xClsDb.GetData(sql, inClause.Params, dt);
            return dt;
        }

        /// <summary>
        /// Variant-grid query. The cost fragment is spliced between the select head and the FROM
        /// part only when _canViewCost is true; otherwise the ReportDash text takes that position.
        /// </summary>
        private DataTable LoadStores(int[] itemIds)
        {
            string costSelect = _canViewCost
                ? FuImdDetails.WvCostPriceOn
                : lang.MelroliaUiLang.ReportDash;

            var inClause = BuildInClauseWithParams("pVm", itemIds);
            var sql =
                FuImdDetails.WvSelHead +
                costSelect +
                FuImdDetails.WvFrom +
                inClause.Sql +
                FuImdDetails.WvTail;

            var dt = new DataTable();
            xClsDb.GetData(sql, inClause.Params, dt);
            return dt;
        }

        /// <summary>
        /// Loads per-warehouse stock for every id at once; filtering to one variant happens later
        /// in memory in ApplyStoreFilter.
        /// </summary>
        private DataTable LoadWarehouseSharing(int[] itemIds)
        {
            var inClause = BuildInClauseWithParams("pVm", itemIds);
            var sql =
                FuImdDetails.ShClausesHead +
                inClause.Sql + FuImdDetails.ShClausesTail;

            var dt = new DataTable();
            xClsDb.GetData(sql, inClause.Params, dt);
            return dt;
        }

        /// <summary>
        /// Shows only the warehouse rows of the selected variant. Each condition is added only when
        /// its column exists. For example variant 42, item 7 and the check ticked give "IVariant =
        /// 42 AND IHID = 7 AND Amount &lt;&gt; 0". With no conditions the filter is empty and every
        /// row shows.
        /// </summary>
        private void ApplyStoreFilter()
        {
            if (dtStoresAll == null)
            {
                _gridStores.ItemsSource = null;
                return;
            }

            if (!(_gridVariants.SelectedItem is DataRowView selectedVariant))
            {
                _gridStores.ItemsSource = null;
                return;
            }

            // Missing or unreadable values become 0, which matches no real id.
            int selectedVariantId = FormKit.SafeInt(selectedVariant, "IVariant", 0);
            int selectedItemId = FormKit.SafeInt(selectedVariant, Localization2.UiStrings.UnitIdField(), 0);

            var view = new DataView(dtStoresAll);
            var parts = new List<string>();

            if (dtStoresAll.Columns.Contains("IVariant"))
                parts.Add($"IVariant = {selectedVariantId.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            if (dtStoresAll.Columns.Contains(Localization2.UiStrings.UnitIdField()))
                parts.Add($"IHID = {selectedItemId.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

            // The zero-stock clause depends on the check state at the moment of filtering;
            // toggling the check re-runs this method.
            if (_chkHideZero.IsChecked == true && dtStoresAll.Columns.Contains(Localization2.UiStrings.QuantityAltField()))
                parts.Add("Amount <> 0");

            view.RowFilter = string.Join(" AND ", parts);
            _gridStores.ItemsSource = view;
        }

        /// <summary>
        /// Parses through ToString with the current culture. "12" gives 12, while "12.5", null and
        /// DBNull all give 0.
        /// </summary>
        private int SafeInt(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            if (!int.TryParse(value.ToString(), out int result)) return 0;
            return result;
        }

        /// <summary>
        /// Indexing by column name throws if IVariant is missing; in a search, that exception is
        /// caught by PerformSearchCoreAsync.
        /// </summary>
        private int ReadItemId(DataRow row) => SafeInt(row["IVariant"]);

        /// <summary>
        /// Runs a synchronous handler so its exceptions are logged with the given context and shown
        /// as an error status, instead of leaving the event handler.
        /// </summary>
        private void SafeRun(Action action, string context)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, context, ThisForm, null, lang.MelroliaUiLang.UxOpFail, null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(lang.MelroliaUiLang.UxError, success: false);
            }
        }

        /// <summary>
        /// Fires CloseRequested only if a host is subscribed.
        /// </summary>
        public void RequestClose() => CloseRequested?.Invoke();

        /// <summary>
        /// An async void handler is safe here because PerformSearchAsync catches everything itself.
        /// </summary>
        private async void BtnSearch_Click(object sender, RoutedEventArgs e) =>
            await PerformSearchAsync();

        private void BtnClear_Click(object sender, RoutedEventArgs e) => SafeRun(Clear, lang.MelroliaUiLang.UxInvClear);

        private void HideZero_Toggled(object sender, RoutedEventArgs e) => SafeRun(ApplyStoreFilter, lang.MelroliaUiLang.UxInvShowrOrWhr);

        private void GridVariants_SelectionChanged(object sender, SelectionChangedEventArgs e) => SafeRun(ApplyStoreFilter, lang.MelroliaUiLang.UxInvVariantName);

        private async void GridMatches_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            await OpenSelectedMatchAsync();
        }

        /// <summary>
        /// Opens one match. The matches pane is hidden before loading, and dtMatches keeps its rows
        /// until Clear or the next search shows the pane again. A missing selection or an id of 0
        /// or less does nothing.
        /// </summary>
        private async Task OpenSelectedMatchAsync()
        {
            try
            {
                if (!(_gridMatches.SelectedItem is DataRowView rowView))
                {
                    return;
                }

                int iid = SafeInt(rowView["IVariant"]);
                if (iid <= 0)
                {
                    return;
                }

                SetMatchesPaneVisible(false);
                await LoadItemPanelsAsync(new[] { iid });
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, lang.MelroliaUiLang.UxInvMatchesDbl, ThisForm, null, lang.MelroliaUiLang.UxInvMatchesFail, null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(lang.MelroliaUiLang.UxMsgGeneric, success: false);
            }
        }

        /// <summary>
        /// Enter in any filter box is marked handled and starts the same search as the button;
        /// other keys pass through.
        /// </summary>
        private async void TxtFilter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await PerformSearchAsync();
            }
        }
    }
}
