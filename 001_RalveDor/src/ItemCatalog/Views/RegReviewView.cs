/*
 * Builds, entirely in code, a right-to-left WPF review screen for register entries: a date range
 * with refresh button, four summary cards, a wrapping filter bar, a read-only sortable grid, an
 * error bar with retry, a toast strip and a side details panel. The constructor creates the view
 * model and subscribes to it before BuildLayout runs, and BuildLayout wires every control's events
 * to handlers that feed filter values into that view model. The grid is bound to the view model's
 * Rows collection. The summary cards are refreshed whenever the view model raises ResultsChanged.
 * Permission data is fetched lazily on first use and cached for the life of the view.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Permission;

namespace ItemCatalog.Views
{
    /// <summary>
    /// Register review view: stat cards, filter bar, sortable columns, details panel and toast feedback.
    /// </summary>
    internal sealed partial class RegReviewView : UserControl
    {
        private readonly IRegReviewNavigationService _navigation;
        private PermissionRecord _permission;
        /// <summary>
        /// Lazy cache: PermissionService.For runs on the first read only, and later reads return
        /// the stored record unless the field is reset to null.
        /// </summary>
        private PermissionRecord Permission => _permission ?? (_permission = PermissionService.For(Localization2.UiStrings.PermissionKey()));
        private PermissionRecord PR => Permission;

        /// <summary>
        /// The two static selectors below are passed as delegates so HasDirectOrSupervisor can read
        /// the direct flag and the supervisor flag from whichever record it inspects.
        /// </summary>
        private bool CanOpenForEdit => PermissionUI.HasDirectOrSupervisor(Permission, CanEdit, RequiresSupervisorEdit);
        /// <summary>
        /// Same pattern as CanOpenForEdit, using the navigate flags instead of the edit flags.
        /// </summary>
        private bool CanNavigateReg => PermissionUI.HasDirectOrSupervisor(Permission, CanNavigate, RequiresSupervisorNavigate);
        private static bool CanEdit(PermissionRecord p) => p.CanEdit;
        private static bool RequiresSupervisorEdit(PermissionRecord p) => p.RequireSupervisorEdit;
        private static bool CanNavigate(PermissionRecord p) => p.CanNavigate;
        private static bool RequiresSupervisorNavigate(PermissionRecord p) => p.RequireSupervisorNavigate;

        private readonly RegReviewViewModel _viewModel;
        private readonly DatabaseAccess database = new DatabaseAccess();
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        private const string FilterPrefPrefix = "regreview.filters";

        // filter controls
        private DatePicker _dpFrom, toDatePicker;
        private MelroliaAccountLookup _cmbAccount;
        private ComboBox _cmbUser, _cmbCenter, _cmbType, _cmbStatus;
        private TextBox _txtCode;
        private DispatcherTimer _textDebounce;

        // grid + cards
        private DataGrid _grid;
        private Border _emptyState;
        private TextBlock _statCount, _statDebit, _statCredit, _statUnbalanced;
        private TextBlock _statusText, _pageInfo, _footerText, _errorText;
        private Border _errorBar;
        private Button _btnFirst, _btnPrev, _btnNext, _btnLast;
        private Button _btnNew, _btnOpen, _btnMakePermanent, _btnDelete, _btnRefresh,
            _btnWhatsApp, _btnDetails, _btnPrint, _btnAttachments, _btnExport;

        /// <summary>
        /// Flag consulted by the filter handlers, which are not in this section; nothing shown here
        /// sets it.
        /// </summary>
        private bool _suppressFilterEvents;

        // details drawer (preview panel beside grid)
        private Border _detailsCard;
        private StackPanel _detailsHeaderPanel;
        private DataGrid _linesGrid;
        private TextBlock _detailsStatus, _detailsLinesSummary;
        private CancellationTokenSource _detailsCts;
        private int _detailsVersion;
        private bool _detailsVisible;

        /// <summary>
        /// Subscriptions are made before BuildLayout, so any view model events raised during
        /// layout, such as the DateFrom and DateTo assignments, already reach the handlers. This
        /// matters because RefreshStatistics writes to stat TextBlocks that BuildLayout has not yet
        /// created.
        /// </summary>
        public RegReviewView(IRegReviewNavigationService navigation)
        {
            _navigation = navigation;
            _viewModel = new RegReviewViewModel(new RegReviewReadService(), new RegReviewCommandService());
            _viewModel.ResultsChanged += RefreshStatistics;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // RightToLeft mirrors every child panel, so Dock.Left and Dock.Right and horizontal
            // StackPanel order are reversed on screen.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            BuildLayout();
            HookPreviewKeys();
        }

        public event EventHandler CloseRequested;

        private void HookPreviewKeys()
        {
            // PreviewKeyDown tunnels from the root down, so this handler sees keys before the grid
            // and text boxes inside the view do.
            PreviewKeyDown += OnViewPreviewKeyDown;
        }

        private void BuildLayout()
        {
            // DockPanel docks children in the order they are added, and its last child
            // (centerArea) fills the remaining space, so the Add order below determines the
            // layout.
            var root = new DockPanel { Margin = new Thickness(14), Background = FormKit.SoftBackgroundBrush() };
            Content = root;

            // Header: date filters + stat cards
            var filterPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(filterPanel, Dock.Top);
            root.Children.Add(filterPanel);

            var leftFilters = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(leftFilters, Dock.Right);
            var dateField1 = FormKit.DateField("من", out _dpFrom);
            dateField1.Width = 135; dateField1.Margin = new Thickness(0, 0, 10, 0);
            leftFilters.Children.Add(dateField1);
            var dateField2 = FormKit.DateField("إلى", out toDatePicker);
            dateField2.Width = 135; dateField2.Margin = new Thickness(0, 0, 10, 0);
            leftFilters.Children.Add(dateField2);
            // The fiscal bounds from the default range limit both calendars' visible range, and
            // the default from and to dates seed the pickers.
            var defaultRange = MelroliaReportDateGuard.GetDefaultRange(0, null);
            foreach (var dp in new[] { _dpFrom, toDatePicker })
            {
                dp.DisplayDateStart = defaultRange.FiscalStart;
                dp.DisplayDateEnd = defaultRange.FiscalEnd;
            }
            _dpFrom.SelectedDate = defaultRange.DefaultFrom;
            toDatePicker.SelectedDate = defaultRange.DefaultTo;
            // The pickers are filled and the view model dates are set directly before the
            // SelectedDateChanged handlers are attached, so the initial values do not trigger the
            // change handlers.
            _viewModel.DateFrom = defaultRange.DefaultFrom; _viewModel.DateTo = defaultRange.DefaultTo;
            _dpFrom.SelectedDateChanged += OnFromDateChanged;
            toDatePicker.SelectedDateChanged += OnToDateChanged;

            // The button is given an explicit blue background here, and ApplyButtonStyle then
            // supplies a normal brush, a darker hover brush, a white foreground and a corner
            // radius of 8.
            _btnRefresh = new Button { Content = "تحديث", Width = 95, Height = 36, Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2) };
            FormKit.ApplyButtonStyle(_btnRefresh, new SolidColorBrush(Color.FromRgb(37, 99, 235)), new SolidColorBrush(Color.FromRgb(29, 78, 216)), Brushes.White, 8);
            _btnRefresh.Click += OnRefreshButtonClick;
            leftFilters.Children.Add(_btnRefresh);
            filterPanel.Children.Add(leftFilters);

            var statsCards = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(statsCards, Dock.Left);
            // Each value TextBlock starts with a dash placeholder and is kept as a field so the
            // statistics refresh can update its text later; CreateStatCard only styles it and
            // places it.
            _statCount = new TextBlock { Text = "—" }; _statDebit = new TextBlock { Text = "—" }; _statCredit = new TextBlock { Text = "—" }; _statUnbalanced = new TextBlock { Text = "—" };
            statsCards.Children.Add(CreateStatCard("غير المتوازن", _statUnbalanced, "قيود قابلة للمراجعة", Color.FromRgb(254, 242, 242), Color.FromRgb(220, 38, 38)));
            statsCards.Children.Add(CreateStatCard("الدائن", _statCredit, "دائن داخل الفترة", Color.FromRgb(236, 253, 245), Color.FromRgb(5, 150, 105)));
            statsCards.Children.Add(CreateStatCard("المدين", _statDebit, "مدين داخل الفترة", Color.FromRgb(238, 242, 255), Color.FromRgb(79, 70, 229)));
            statsCards.Children.Add(CreateStatCard("النتائج", _statCount, "عدد القيود المعروضة", Color.FromRgb(239, 246, 255), Color.FromRgb(37, 99, 235)));
            filterPanel.Children.Add(statsCards);

            // Bottom bars first so the DataGrid claims all remaining vertical space.
            var footer = BuildActionBar();
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var commandStrip = BuildFooter();
            DockPanel.SetDock(commandStrip, Dock.Bottom);
            root.Children.Add(commandStrip);

            var filterBar = BuildFilterBar();
            // Docked Top after filterPanel, so it appears beneath the date and stat row; the error
            // bar and toast added later stack below it in turn.
            DockPanel.SetDock(filterBar, Dock.Top);
            root.Children.Add(filterBar);

            _errorText = new TextBlock { Foreground = FormKit.DangerBrush(), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            var retryButton = FormKit.OutlineActionButton("إعادة المحاولة", 110);
            retryButton.Click += OnRetryClick;
            var errorInner = new DockPanel();
            DockPanel.SetDock(retryButton, Dock.Left);
            errorInner.Children.Add(retryButton);
            errorInner.Children.Add(_errorText);
            // Starts collapsed and takes no space until an error is shown.
            _errorBar = new Border { Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)), BorderBrush = FormKit.DangerBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed, Child = errorInner };
            DockPanel.SetDock(_errorBar, Dock.Top);
            root.Children.Add(_errorBar);
            // Toast sits just below the error bar, above the grid.
            DockPanel.SetDock(_toast.Root, Dock.Top);
            root.Children.Add(_toast.Root);

            // Center area: grid + optional right-side details drawer
            var centerArea = new Grid();
            // Star column for the grid and Auto column for the details card: the card takes only
            // its own width, and collapsing it gives the grid the full width.
            centerArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            centerArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _grid = FormKit.MakeGrid();
            _grid.IsReadOnly = true;
            // Extended selection allows several rows to be selected with Ctrl or Shift.
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            ConfigureColumns();
            ApplyRowStyle();
            _grid.MouseDoubleClick += OnRowDoubleClick;
            _grid.SelectionChanged += OnGridSelectionChanged;
            _grid.Sorting += OnColumnSorting;

            var gridContainer = new Grid();
            gridContainer.Children.Add(_grid);
            // Placed in the same Grid cell as the DataGrid, so when it is made visible it overlays
            // the grid; it starts collapsed.
            _emptyState = FormKit.EmptyState("لا توجد قيود مطابقة", "غيّر الفترة أو المرشحات، ثم اضغط تطبيق.", Localization2.UiStrings.EmptyStateHint(), null);
            _emptyState.Visibility = Visibility.Collapsed;
            gridContainer.Children.Add(_emptyState);

            centerArea.Children.Add(FormKit.Card(new Thickness(6), 12, gridContainer));

            _detailsCard = BuildDetailsPanel();
            Grid.SetColumn(_detailsCard, 1);
            centerArea.Children.Add(_detailsCard);

            root.Children.Add(centerArea);
        }

        private void ApplyRowStyle()
        {
            var rowStyle = new Style(typeof(DataGridRow));
            // The tooltip and alert binding paths come from Localization2, so each row's bound
            // item must expose those properties for the tooltip and highlight to work.
            rowStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(Localization2.UiStrings.RowToolTipPath())));
            // The trigger fires only when the bound value equals true; false or null leaves the
            // default row look.
            var alertTrigger = new DataTrigger { Binding = new Binding(Localization2.UiStrings.RowAlertPath()), Value = true };
            // Alert rows get a light red background with bold white text so they stand out from
            // normal rows.
            alertTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(240, 128, 128))));
            alertTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            alertTrigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            rowStyle.Triggers.Add(alertTrigger);
            _grid.RowStyle = rowStyle;
        }

        /// <summary>
        /// The value TextBlock is passed in and styled in place, so the caller keeps the reference
        /// it updates. Note that the footer string is shown inside the round badge on the left, not
        /// as a line under the value.
        /// </summary>
        private static Border CreateStatCard(string title, TextBlock value, string footer, Color cardBackground, Color accent)
        {
            var card = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(8, 0, 0, 0), MinWidth = 150 };
            var rowPanel = new DockPanel();
            // Fixed 36x36 with corner radius 18 (half the size), which makes the badge a circle.
            var iconBadge = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(cardBackground), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            var iconGlyph = new TextBlock { Text = footer, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(accent), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            iconBadge.Child = iconGlyph;
            DockPanel.SetDock(iconBadge, Dock.Left);
            rowPanel.Children.Add(iconBadge);
            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var label = new TextBlock { Text = title, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 0, 0, 2) };
            value.FontSize = 16.5;
            value.FontWeight = FontWeights.Bold;
            value.Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            textStack.Children.Add(label);
            textStack.Children.Add(value);
            rowPanel.Children.Add(textStack);
            card.Child = rowPanel;
            return card;
        }

        private FrameworkElement BuildFilterBar()
        {
            // WrapPanel: filters reflow to extra rows on narrower windows.
            var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Uses its own SelectionChanged path (ApplyFilterAsync) instead of OnFilterChanged,
            // which is shared by the four combo boxes.
            _cmbAccount = new MelroliaAccountLookup(false, Localization2.UiStrings.AccountLookupKey());
            var accountField = FormKit.FieldBase("الحساب");
            accountField.Children.Add(_cmbAccount);
            filters.Children.Add(SetControlWidth(accountField, 190));
            filters.Children.Add(SetControlWidth(FormKit.ComboField("نوع العملية", out _cmbType), 160));
            filters.Children.Add(SetControlWidth(FormKit.ComboField("حالة الترحيل", out _cmbStatus), 120));
            filters.Children.Add(SetControlWidth(FormKit.ComboField("المستخدم", out _cmbUser), 150));
            filters.Children.Add(SetControlWidth(FormKit.ComboField("مركز الكلفة", out _cmbCenter), 145));
            filters.Children.Add(SetControlWidth(FormKit.Field("الكود / الرقم", out _txtCode), 130));
            // All four combos use DisplayMemberPath "Name" and SelectedValuePath "Id", so any
            // items source assigned to them must expose properties with those names.
            foreach (var cmb in new[] { _cmbUser, _cmbCenter, _cmbType, _cmbStatus })
            {
                cmb.DisplayMemberPath = "Name"; cmb.SelectedValuePath = "Id";
                cmb.SelectionChanged += OnFilterChanged;
            }
            _cmbAccount.SelectionChanged += ApplyFilterAsync;
            _cmbAccount.QuickAddRequested += QuickAddAccount;
            // Debounce timer for the code box: 300 ms interval. The tick handler stops the timer
            // before calling OnFilterChanged, so each start of the timer produces at most one
            // filter run.
            _textDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _textDebounce.Tick += (s, e) => { _textDebounce.Stop(); OnFilterChanged(s, e); };
            _txtCode.TextChanged += OnSearchTextChanged;
            // Keys typed in the code box are also handled here, in addition to the view-wide
            // preview handler, which receives them first because preview events tunnel from the
            // root.
            _txtCode.PreviewKeyDown += OnSearchKeyDown;

            // Quick-date chips.

            var quickDates = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 10) };
            quickDates.Children.Add(new TextBlock { Text = "نطاقات سريعة:", Foreground = FormKit.MutedBrush(), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            quickDates.Children.Add(CreatePresetButton("اليوم", "تغيير فترة العرض ثم تطبيق تلقائي", DatePreset.Today));
            quickDates.Children.Add(CreatePresetButton("هذا الشهر", "تغيير فترة العرض ثم تطبيق تلقائي", DatePreset.ThisMonth));
            quickDates.Children.Add(CreatePresetButton("هذه السنة", "تغيير فترة العرض ثم تطبيق تلقائي", DatePreset.ThisYear));
            filters.Children.Add(quickDates);

            var clear = FormKit.OutlineActionButton("مسح الفلاتر", 110);
            // Height 38 with bottom alignment and a bottom margin of 10 lines the button up with
            // the bottoms of the labelled fields in the wrap row.
            clear.Height = 38; clear.VerticalAlignment = VerticalAlignment.Bottom; clear.Margin = new Thickness(10, 0, 0, 10);
            clear.ToolTip = "مسح الفلاتر ثم تطبيق تلقائي";
            clear.Click += OnClearFiltersClick;

            filters.Children.Add(clear);
            return filters;
        }

        /// <summary>
        /// Each chip captures its own preset value in the click lambda, so the three buttons share
        /// one handler shape but load different ranges.
        /// </summary>
        private Button CreatePresetButton(string title, string toolTip, DatePreset preset)
        {
            // A width of 0 is passed here, and MinWidth 72 then sets the smallest size; longer
            // titles widen the button.
            var btn = FormKit.OutlineActionButton(title, 0);
            btn.Height = 30; btn.MinWidth = 72; btn.Margin = new Thickness(0, 0, 6, 0);
            btn.ToolTip = toolTip;
            // The lambda is async void, so the click returns to the dispatcher at the first await
            // inside LoadPresetAsync.
            btn.Click += async (s, e) => await LoadPresetAsync(preset);
            return btn;
        }

        private void ConfigureColumns()
        {
            FormKit.AddRoleColumn(_grid, "#", Localization2.UiStrings.NoHeader(), MelroliaColumnRole.Number, 40);
            // The selection column goes second, right after the row-number column, so the two
            // columns in front of it keep fixed positions.
            _grid.Columns.Add(CreateSelectionColumn());
            FormKit.AddRoleColumn(_grid, "الرقم", Loc.Code, MelroliaColumnRole.Code);
            FormKit.AddRoleColumn(_grid, "التاريخ", Loc.Date, MelroliaColumnRole.Date);
            FormKit.AddRoleColumn(_grid, "النوع", Loc.Type, MelroliaColumnRole.ShortText, 130);
            FormKit.AddRoleColumn(_grid, "الحالة", Loc.Status, MelroliaColumnRole.Status);
            FormKit.AddRoleColumn(_grid, "المستخدم", Loc.User, MelroliaColumnRole.ShortText, 100);
            FormKit.AddRoleColumn(_grid, "مركز الكلفة", "مركز الكلفة", MelroliaColumnRole.ShortText, 100);
            FormKit.AddRoleColumn(_grid, "البيان", Loc.Explanation, MelroliaColumnRole.Description);
            // The four amount columns share Loc.Digits as their format string, so they all show
            // the same numeric precision.
            FormKit.AddRoleColumn(_grid, "المبلغ", Loc.Amounth, MelroliaColumnRole.Amount, formatString: Loc.Digits);
            FormKit.AddRoleColumn(_grid, "مدين", Loc.Debit, MelroliaColumnRole.Amount, formatString: Loc.Digits);
            FormKit.AddRoleColumn(_grid, "دائن", "دائن", MelroliaColumnRole.Amount, formatString: Loc.Digits);
            FormKit.AddRoleColumn(_grid, "الرصيد", "الرصيد", MelroliaColumnRole.Amount, formatString: Loc.Digits);
            FormKit.AddRoleColumn(_grid, "مرحل", "مرحل", MelroliaColumnRole.Status);
            FormKit.AddRoleColumn(_grid, "غير متوازن", "غير متوازن", MelroliaColumnRole.Status);
            // Runs after all columns are added. Sorting is turned off for any column whose
            // SortMemberPath is null or missing from SortMap, so OnColumnSorting only receives
            // columns that SortMap can translate.
            foreach (DataGridColumn column in _grid.Columns)
                column.CanUserSort = column.SortMemberPath != null && SortMap.ContainsKey(column.SortMemberPath);
            // Bound last, once the columns, sort flags and row style are all in place.
            _grid.ItemsSource = _viewModel.Rows;
        }
    }
}
