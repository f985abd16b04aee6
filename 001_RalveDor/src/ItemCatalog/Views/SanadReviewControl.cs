/*
 * Shows a filterable, pageable, server-sorted list of sanads in a right-to-left WPF UserControl,
 * with open, print, share, export, delete and a panel for a sanad's lines. Filter controls feed
 * ApplyFiltersAsync, which copies them into SanadReviewViewModel and calls SearchAsync. The view
 * model's ResultsChanged event then drives OnVmResultsChanged, which redraws the tiles, pager,
 * footer and button states. _suppressFilterEvents lets code change controls without starting a
 * search, and the view model's TasdedIds and CheckedRows keep ticked sanads across pages. The
 * constructor builds the UI; a host may call ConfigureForSettlement, then InitializeAsync loads
 * the lookups and runs the first search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using W = RalveDor.AppForms.WpfNative.FormKit;

namespace ItemCatalog.Views
{
    /// <summary>
    /// Sanad-review UserControl.
    /// </summary>
    internal sealed class SanadReviewControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the filter state, the current page of rows, the totals and the ticked-row sets.
        /// Every search and delete goes through it, and its ResultsChanged event is what updates
        /// the summary, pager and footer after each search.
        /// </summary>
        private readonly SanadReviewViewModel _vm;
        /// <summary>
        /// May be null. UpdateCommandStates then keeps New, Open, Print, print-checked and WhatsApp
        /// disabled, and the matching handlers return early.
        /// </summary>
        private readonly ISanadReviewNavigationService _navigation;
        private readonly DatabaseAccess _db = new DatabaseAccess();
        private readonly W.Toast _toast = new W.Toast();
        /// <summary>
        /// Filled lazily by the PR property and replaced by ReloadPermissions. Caching it avoids
        /// repeating the permission lookup on every UpdateCommandStates call.
        /// </summary>
        private PermissionRecord _pr;
        /// <summary>
        /// User-facing names of the lookup lists that failed during LoadFilterRefs.
        /// RememberLookupFailure keeps them free of duplicates, and they are cleared after being
        /// reported.
        /// </summary>
        private readonly List<string> _lookupLoadFailures = new List<string>();
        /// <summary>
        /// Technical lines parallel to _lookupLoadFailures (display name, source label, exception
        /// type and message). They go into the error log and into the details of the error dialog.
        /// </summary>
        private readonly List<string> _lookupLoadTechnical = new List<string>();

        /// <summary>
        /// Maps a grid column's SortMemberPath to the sort field handed to the view model. It also
        /// decides which columns are sortable in BuildGridColumns. Ordinal comparison makes the
        /// keys case-sensitive, and the date column sorts by ShDateKey.
        /// </summary>
        private static readonly Dictionary<string, string> SortMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ShCode"] = "ShCode",
            ["ShDate"] = "ShDateKey",
            ["TotalAmount"] = "TotalAmount"
        };

        /// <summary>
        /// The order and count (12) must match the list built by BuildExportRow, column for column.
        /// </summary>
        private static readonly string[] ExportHeaders = { "#", "کد سند", "شماره کاغذ", "تاریخ", "نوع سند", "پیوند تسویه", "صندوق", "کاربر", "توضیحات", "مبلغ (ریال)", "مبلغ ارز", "ارز" };
        /// <summary>
        /// A subset of ExportHeaders passed to ExportWriter.Create with every export: the
        /// row-number column and the two amount columns, which BuildExportRow fills with numbers.
        /// </summary>
        private static readonly string[] ExportNumericHeaders = { "#", "مبلغ (ریال)", "مبلغ ارز" };

        private DatePicker _dpFrom, _dpTo;
        private MelroliaAccountLookup _cmbAccount;
        private ComboBox _cmbCashBox, _cmbUser, _cmbType, _cmbCenter;
        private TextBox _txtCode;
        /// <summary>
        /// Restarted on every keystroke in the code box, so the search runs 300 ms after the last
        /// change; Enter skips the wait.
        /// </summary>
        private DispatcherTimer _textDebounce;

        private DataGrid _grid;
        private Border _emptyState;
        private TextBlock _statCount, _statReceipt, _statPayment;
        private TextBlock _statusText, _pageInfo, _footerText;
        private TextBlock _errorText, _externalNoticeText;
        private Border _errorBar, _externalNoticeBar;
        private Button _btnFirst, _btnPrev, _btnNext, _btnLast;
        private Button _btnNew, _btnOpen, _btnDelete, _btnRefresh, _btnDetails;
        private Button _btnPrint, _btnPrintChecked, _btnExport, _btnWhatsApp;
        /// <summary>
        /// Set while code itself changes filter controls (loading lookups, swapping dates,
        /// settlement setup). ApplyFiltersAsync returns at once while it is true, so those changes
        /// start no search.
        /// </summary>
        private bool _suppressFilterEvents;
        private string _externalTitleSuffix;

        private Border _detailsCard;
        private TextBlock _detailsStatus, _detailsLinesSummary;
        private StackPanel _detailsHeaderPanel;
        private DataGrid _linesGrid;
        /// <summary>
        /// Whether the details card is open; selection changes reload the lines only while it is
        /// true.
        /// </summary>
        private bool _detailsVisible;
        /// <summary>
        /// Incremented by each details load. A load whose captured number no longer matches after
        /// its await drops its result, so only the latest selection fills the panel.
        /// </summary>
        private int _detailsVersion;
        /// <summary>
        /// Token source of the most recent details load; it is cancelled when a newer load starts.
        /// </summary>
        private CancellationTokenSource _detailsCts;

        public event EventHandler CloseRequested;

        public SanadReviewControl(ISanadReviewNavigationService navigation)
        {
            _navigation = navigation;
            // The view model gets its own read and command services. Export and the details panel
            // create further SanadReviewReadService instances instead of going through it.
            _vm = new SanadReviewViewModel(
                new SanadReviewReadService(),
                new SanadReviewCommandService());
            // Both handlers are attached before BuildUi, which already writes DateFrom and DateTo
            // to the view model. OnVmPropertyChanged reacts only to IsBusy, so notifications from
            // those writes change nothing.
            _vm.ResultsChanged += OnVmResultsChanged;
            // Busy changes refresh the command buttons.
            _vm.PropertyChanged += OnVmPropertyChanged;
            // Set before BuildUi so every child inherits right-to-left layout. As a result,
            // horizontal stack panels place their first child on the right.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = W.UiFont();
            BuildUi();
        }

        /// <summary>
        /// Loads the permission record for the logged-in user on first use and caches it in _pr.
        /// Every command check below goes through this property.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(LoginValues.UserId));

        /// <summary>
        /// True when PermissionUI.HasDirectOrSupervisor accepts the record for the CanNavigate and
        /// RequireSupervisorNavigate selectors. It gates both the Open button and OpenSelected.
        /// </summary>
        private bool CanNavigateSanad => PermissionUI.HasDirectOrSupervisor(
            PR,
            p => p.CanNavigate,
            p => p.RequireSupervisorNavigate);

        // ===================================================== EXTERNAL HOST CONTEXT

        /// <summary>
        /// Narrows the grid to sanads linked to <paramref name="settlementInvoiceId"/>.
        /// <c>null</c>/<c>0</c> resets the constraint and hides the notice bar.
        /// <paramref name="externalTitleSuffix"/> is shown in the notice bar when given.
        /// </summary>
        public void ConfigureForSettlement(int? settlementInvoiceId, string entrySource = null, string externalTitleSuffix = null)
        {
            // The id and entry source are only stored on the view model here and no search starts.
            // The constraint takes effect on the next SearchAsync, for example the one in
            // InitializeAsync or RefreshAsync.
            _vm.SettlementInvoiceId = settlementInvoiceId;
            // A blank or whitespace entry source becomes null; any other value is stored without
            // surrounding spaces.
            _vm.EntrySource = string.IsNullOrWhiteSpace(entrySource) ? null : entrySource.Trim();
            _externalTitleSuffix = externalTitleSuffix;
            // Only a positive id clears the date range, so linked sanads are listed whatever their
            // date. For null or zero the pickers and view-model dates are not touched here.
            if (settlementInvoiceId.HasValue && settlementInvoiceId.Value > 0)
            {
                // The pickers are cleared under suppression so their SelectedDateChanged handlers
                // return early instead of searching with a half-updated filter. The finally block
                // restores normal handling even if a setter throws.
                _suppressFilterEvents = true;
                try
                {
                    if (_dpFrom != null) _dpFrom.SelectedDate = null;
                    if (_dpTo != null) _dpTo.SelectedDate = null;
                }
                finally
                {
                    _suppressFilterEvents = false;
                }

                // The view-model dates are cleared separately because the suppressed handlers did
                // not copy the empty pickers into it. PageIndex goes back to the first page for
                // the new result set.
                _vm.DateFrom = null;
                _vm.DateTo = null;
                _vm.PageIndex = 0;
            }
            // The fallback notice text is used when no suffix is given. Visibility follows the
            // same positive-id test as above.
            if (_externalNoticeBar != null)
            {
                bool show = settlementInvoiceId.HasValue && settlementInvoiceId.Value > 0;
                _externalNoticeText.Text = string.IsNullOrWhiteSpace(externalTitleSuffix)
                    ? "نمایش سند‌های مرتبط با رکورد منتخب."
                    : externalTitleSuffix;
                _externalNoticeBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // ===================================================== UI BUILD

        private void BuildUi()
        {
            // DockPanel layout. Children docked Top stack downward in the order added: search
            // strip, filter row, notice bar, error bar, toast. Children docked Bottom stack
            // upward, and the last child, the centre grid, fills what is left.
            var root = new DockPanel { Margin = new Thickness(14), Background = W.SoftBackgroundBrush() };
            Content = root;

            // ---------- TOP: search panel
            var searchOuter = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(searchOuter, Dock.Top);
            root.Children.Add(searchOuter);

            var searchPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(searchPanel, Dock.Right);
            FrameworkElement dfFld = W.DateField("از تاریخ:", out _dpFrom);
            dfFld.Width = 135; dfFld.Margin = new Thickness(0, 0, 10, 0);
            searchPanel.Children.Add(dfFld);

            FrameworkElement dtFld = W.DateField("تا تاریخ:", out _dpTo);
            dtFld.Width = 135; dtFld.Margin = new Thickness(0, 0, 10, 0);
            searchPanel.Children.Add(dtFld);

            // Set the default fiscal range before wiring the pickers so the VM
            // defaults match what the date fields show.
            MelroliaReportDateGuard.FiscalDateRange fiscalRange = MelroliaReportDateGuard.GetDefaultRange(0, null);
            // Both pickers are limited to the default fiscal range returned for these arguments,
            // so the calendar cannot be browsed outside it.
            foreach (DatePicker picker in new[] { _dpFrom, _dpTo })
            {
                picker.DisplayDateStart = fiscalRange.FiscalStart;
                picker.DisplayDateEnd = fiscalRange.FiscalEnd;
            }

            // The defaults go into both the pickers and the view model, so the first search in
            // InitializeAsync uses the same range the user sees.
            _dpFrom.SelectedDate = fiscalRange.DefaultFrom;
            _dpTo.SelectedDate = fiscalRange.DefaultTo;
            _vm.DateFrom = fiscalRange.DefaultFrom;
            _vm.DateTo = fiscalRange.DefaultTo;
            // The handlers are attached only after the defaults are set, so filling the pickers
            // above starts no search.
            _dpFrom.SelectedDateChanged += OnFromDateChanged;
            _dpTo.SelectedDateChanged += OnToDateChanged;

            _btnRefresh = new Button
            {
                Content = "تازه‌سازی",
                Width = 95,
                Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2)
            };
            W.ApplyButtonStyle(_btnRefresh,
                new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                Brushes.White, 8);
            _btnRefresh.Click += OnRefreshClicked;
            searchPanel.Children.Add(_btnRefresh);

            searchOuter.Children.Add(searchPanel);

            // ---------- Compact summary (RTL: right → left).
            var statsPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(statsPanel, Dock.Left);

            _statCount = new TextBlock { Text = "—" };
            _statReceipt = new TextBlock { Text = "—" };
            _statPayment = new TextBlock { Text = "—" };
            // Tiles are added as payment, receipt, then count. OnVmResultsChanged fills their
            // value blocks; they show a dash until the first successful search and again after a
            // failed one.
            statsPanel.Children.Add(MakeStatTile("پرداخت ثبت شده (تومان)", _statPayment, "پ",
                Color.FromRgb(254, 242, 242), Color.FromRgb(220, 38, 38)));
            statsPanel.Children.Add(MakeStatTile("دریافت ثبت شده (تومان)", _statReceipt, "د",
                Color.FromRgb(236, 253, 245), Color.FromRgb(5, 150, 105)));
            statsPanel.Children.Add(MakeStatTile("تعداد مطابق با فیلتر", _statCount, "#",
                Color.FromRgb(239, 246, 255), Color.FromRgb(37, 99, 235)));

            searchOuter.Children.Add(statsPanel);

            // ---------- BOTTOM: action buttons, paging
            FrameworkElement actionsPanel = BuildActionsPanel();
            // Actions are added before paging, so the actions row sits at the very bottom with the
            // pager directly above it.
            DockPanel.SetDock(actionsPanel, Dock.Bottom);
            root.Children.Add(actionsPanel);

            FrameworkElement paging = BuildPagingPanel();
            DockPanel.SetDock(paging, Dock.Bottom);
            root.Children.Add(paging);

            FrameworkElement filterRow = BuildFilterRow();
            DockPanel.SetDock(filterRow, Dock.Top);
            root.Children.Add(filterRow);

            _externalNoticeText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175)),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            _externalNoticeBar = new Border
            {
                Background = W.SoftInfoBrush(),
                BorderBrush = W.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed,
                Child = _externalNoticeText
            };
            DockPanel.SetDock(_externalNoticeBar, Dock.Top);
            root.Children.Add(_externalNoticeBar);

            _errorText = new TextBlock
            {
                Foreground = W.DangerBrush(),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Button btnDismiss = W.OutlineActionButton("متوجه شدم", 110, false);
            // This button reruns the search. A successful rerun collapses the error bar in
            // OnVmResultsChanged; a failing one replaces the error text.
            btnDismiss.Click += OnErrorRetryClicked;
            var errorContent = new DockPanel();
            DockPanel.SetDock(btnDismiss, Dock.Left);
            errorContent.Children.Add(btnDismiss);
            errorContent.Children.Add(_errorText);

            // Shown by OnVmResultsChanged whenever the view model reports LastError, and collapsed
            // again after the next search without an error.
            _errorBar = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)),
                BorderBrush = W.DangerBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed,
                Child = errorContent
            };
            DockPanel.SetDock(_errorBar, Dock.Top);
            root.Children.Add(_errorBar);

            DockPanel.SetDock(_toast.Root, Dock.Top);
            root.Children.Add(_toast.Root);

            // ---------- CENTER: grid
            var center = new Grid();
            // Column 0 is a star column, so the result grid takes the remaining width. Column 1 is
            // Auto, so the details card takes no space while collapsed.
            center.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            center.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _grid = W.MakeGrid();
            // Read-only because the tick column writes into the row models through its own
            // template. Extended selection lets several rows be targeted by delete, print and
            // share when nothing is ticked.
            _grid.IsReadOnly = true;
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            BuildGridColumns();
            BuildGridRowStyle();
            // Double-click opens the selected sanad, and selection changes refresh the buttons and
            // the details panel. Sorting is intercepted so the order comes from the search, not
            // from the rows already loaded.
            _grid.MouseDoubleClick += OnGridMouseDoubleClick;
            _grid.SelectionChanged += OnGridSelectionChanged;
            _grid.Sorting += OnGridSorting;

            // The empty-state card shares a cell with the grid; OnVmResultsChanged shows exactly
            // one of the two, depending on TotalCount.
            var gridWrapper = new Grid();
            gridWrapper.Children.Add(_grid);

            _emptyState = W.EmptyState(
                "رکوردی برای نمایش یافت نشد",
                "فیلترها را کمتر سخت‌گیرانه تنظیم کنید",
                "بازه تاریخ، حساب، صندوق، کاربر، مرکز یا نوع سند را بررسی کنید.",
                null);
            _emptyState.Visibility = Visibility.Collapsed;
            gridWrapper.Children.Add(_emptyState);

            center.Children.Add(W.Card(new Thickness(6), 12, gridWrapper));

            // Placed in column 1 beside the grid. It starts collapsed and is toggled by the
            // Details button.
            _detailsCard = BuildDetailsPanel();
            Grid.SetColumn(_detailsCard, 1);
            center.Children.Add(_detailsCard);

            root.Children.Add(center);
        }

        private void BuildGridRowStyle()
        {
            var rowStyle = new Style(typeof(DataGridRow));
            // Each row's tooltip is bound to the row's ShRef, so the reference shows on hover
            // without a column of its own.
            rowStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(SanadReviewRowViewModel.ShRef))));
            _grid.RowStyle = rowStyle;
        }

        // ----- Stat tile: label + value + colored disc.
        private static Border MakeStatTile(string label, TextBlock valueBox, string iconText, Color bg, Color accent)
        {
            // Builds one summary tile: a coloured disc docked to one side and the label stacked
            // above valueBox. valueBox is passed in and styled here, so the caller keeps the
            // reference and can update the number later.
            var wrap = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 150
            };
            var dp = new DockPanel();

            var disc = new Border
            {
                Width = 36, Height = 36,
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(bg),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            var icon = new TextBlock
            {
                Text = iconText,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            disc.Child = icon;
            DockPanel.SetDock(disc, Dock.Left);
            dp.Children.Add(disc);

            var lbl = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 0, 0, 2)
            };
            valueBox.FontSize = 16.5; valueBox.FontWeight = FontWeights.Bold;
            valueBox.Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(lbl);
            stack.Children.Add(valueBox);
            dp.Children.Add(stack);

            wrap.Child = dp;
            return wrap;
        }

        /// <summary>
        /// Builds the wrapping row of lookup combos, the account lookup and the code box, and wires
        /// each to ApplyFiltersAsync directly or through the debounce timer. The out parameters
        /// assign the combo and text box fields, so this must run before LoadFilterRefs fills them.
        /// </summary>
        private FrameworkElement BuildFilterRow()
        {
            var grid = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };

            // Cash box
            grid.Children.Add(SetFieldWidth(W.ComboField("صندوق", out _cmbCashBox), 170));

            // Account (code + name).
            _cmbAccount = new MelroliaAccountLookup(false, "حساب:");
            StackPanel accountField = W.FieldBase("حساب:");
            accountField.Children.Add(_cmbAccount);
            grid.Children.Add(SetFieldWidth(accountField, 190));

            grid.Children.Add(SetFieldWidth(W.ComboField("نوع سند", out _cmbType), 115));
            grid.Children.Add(SetFieldWidth(W.ComboField("کاربر", out _cmbUser), 145));
            grid.Children.Add(SetFieldWidth(W.ComboField("مرجع ارتباط:", out _cmbCenter), 150));

            grid.Children.Add(SetFieldWidth(W.Field("کد سند", out _txtCode), 130));

            // All four combos use the language-dependent display column and the id column as
            // SelectedValue. ApplyFiltersAsync reads those values as ints.
            foreach (var combo in new[] { _cmbCashBox, _cmbUser, _cmbType, _cmbCenter })
            {
                combo.DisplayMemberPath = ClsMain.Language;
                combo.SelectedValuePath = ClsMain.Const_Text_Field_ID;
                combo.SelectionChanged += OnFilterComboChanged;
            }
            _cmbAccount.SelectionChanged += OnAccountChanged;
            _cmbAccount.QuickAddRequested += OnAccountQuickAddRequested;

            _textDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _textDebounce.Tick += OnTextDebounceTick;
            _txtCode.TextChanged += OnCodeTextChanged;
            // PreviewKeyDown sees Enter before the text box handles it, so the search can start at
            // once.
            _txtCode.PreviewKeyDown += OnCodeKeyDown;

            return grid;
        }

        /// <summary>
        /// Adds the row number, the tick column and the data columns. It then allows sorting only
        /// on columns whose SortMemberPath is a key of SortMap, and binds the grid to the view
        /// model's rows.
        /// </summary>
        private void BuildGridColumns()
        {
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.RowNumber), "#", MelroliaColumnRole.Number, 40, null, false);

            // Tasded checkbox column
            var tasdedCol = MakeTasdedColumn();
            _grid.Columns.Add(tasdedCol);

            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.ShCode), "کد سند", MelroliaColumnRole.Code, 0, null, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.ShNoPaper), "شماره کاغذ", MelroliaColumnRole.Code, 0, null, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.ShDate), "تاریخ", MelroliaColumnRole.Date, 0, null, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.ShTypeName), "نوع سند", MelroliaColumnRole.Status, 0, null, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.InvoiceNumber2), "فاکتور", MelroliaColumnRole.Status, 0, null, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.CashBoxName), "صندوق", MelroliaColumnRole.ShortText, 150, null, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.TotalAmount), "مبلغ (ریال)", MelroliaColumnRole.Amount, 0, MelroliaFormats.Number, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.TotalAmountFC), "مبلغ ارز", MelroliaColumnRole.Amount, 0, MelroliaFormats.Number, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.CurrencyCode), "ارز", MelroliaColumnRole.Status, 0, null, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.UserName), "کاربر", MelroliaColumnRole.ShortText, 100, null, false);
            W.AddRoleColumn(_grid, nameof(SanadReviewRowViewModel.Notes), "توضیحات", MelroliaColumnRole.Description, 0, null, false);

            // Only columns in the server-side sort map are sortable.
            foreach (DataGridColumn col in _grid.Columns)
            {
                // A column with no SortMemberPath, such as the tick column, or with a path outside
                // SortMap cannot be sorted. OnGridSorting checks against the same map.
                col.CanUserSort = col.SortMemberPath != null && SortMap.ContainsKey(col.SortMemberPath);
            }

            // Bound once here; ItemsSource of the main grid is not reassigned anywhere else in
            // this control.
            _grid.ItemsSource = _vm.Rows;
        }

        /// <summary>
        /// Builds the tick column: a centred check box per row, bound two-way to IsTasded with
        /// immediate update. OnRowChecked turns that property change into an addition to, or
        /// removal from, the view model's checked sets.
        /// </summary>
        private DataGridTemplateColumn MakeTasdedColumn()
        {
            var fe = new FrameworkElementFactory(typeof(CheckBox));
            fe.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(SanadReviewRowViewModel.IsTasded)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            fe.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            fe.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fe.SetValue(FrameworkElement.ToolTipProperty, "انتخاب برای حذف/چاپ");
            // The Click handler also writes the box state onto the row directly, so the row value
            // is set as soon as the box is clicked.
            fe.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) =>
            {
                if (s is CheckBox cb && cb.DataContext is SanadReviewRowViewModel row)
                {
                    row.IsTasded = cb.IsChecked == true;
                }
            }));

            return new DataGridTemplateColumn
            {
                Header = "انتخاب",
                Width = new DataGridLength(65),
                CellTemplate = new DataTemplate { VisualTree = fe },
                HeaderStyle = W.HeaderTextStyle(),
                CanUserSort = false
            };
        }

        // ===================================================== PAGING PANEL

        private FrameworkElement BuildPagingPanel()
        {
            // The footer text docks right and the pager docks left. The status text, added last,
            // fills the middle.
            var dock = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };

            _footerText = new TextBlock { Foreground = W.MutedBrush(), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(_footerText, Dock.Right);
            dock.Children.Add(_footerText);

            // ---------- Pager
            var pager = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            DockPanel.SetDock(pager, Dock.Left);

            _btnFirst = MakePagingButton("«", "نخستین صفحه");
            _btnPrev = MakePagingButton("‹", "صفحه قبلی");
            _btnNext = MakePagingButton("›", "صفحه بعدی");
            _btnLast = MakePagingButton("»", "آخرین صفحه");
            // Each pager button computes a target index and lets GoToPageAsync clamp it. Last
            // passes int.MaxValue, which the clamp turns into the final page.
            _btnFirst.Click += async (s, e) => await GoToPageAsync(0);
            _btnPrev.Click += async (s, e) => await GoToPageAsync(_vm.PageIndex - 1);
            _btnNext.Click += async (s, e) => await GoToPageAsync(_vm.PageIndex + 1);
            _btnLast.Click += async (s, e) => await GoToPageAsync(int.MaxValue);

            _pageInfo = new TextBlock
            {
                Foreground = W.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            pager.Children.Add(_btnFirst);
            pager.Children.Add(_btnPrev);
            pager.Children.Add(_pageInfo);
            pager.Children.Add(_btnNext);
            pager.Children.Add(_btnLast);
            dock.Children.Add(pager);

            _statusText = new TextBlock { Foreground = W.MutedBrush(), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            dock.Children.Add(_statusText);
            return dock;
        }

        private static Button MakePagingButton(string content, string tip)
        {
            var btn = W.OutlineActionButton(content, 42, false);
            btn.ToolTip = tip;
            btn.Margin = new Thickness(2, 0, 2, 0);
            return btn;
        }

        /// <summary>
        /// Internal and static so other views can reuse it. It gives the element a fixed width and
        /// the standard 10-unit trailing margin, then returns the same element.
        /// </summary>
        internal static FrameworkElement SetFieldWidth(FrameworkElement fe, double width)
        {
            fe.Width = width;
            fe.Margin = new Thickness(0, 0, 10, 0);
            return fe;
        }

        // ===================================================== ACTIONS PANEL

        private FrameworkElement BuildActionsPanel()
        {
            // Left column = delete + close. Middle = primary New. Right column = row actions + export.
            var cols = new Grid { Margin = new Thickness(0, 6, 0, 12) };
            // Three columns: Auto for delete and close, a star column that centres the New button,
            // and Auto for the row actions and export.
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Delete targets the ticked set when it is not empty, otherwise the selected rows; see
            // DeleteCheckedAsync.
            _btnDelete = W.OutlineActionButton("حذف انتخاب‌شده", 80, true); _btnDelete.Height = 36;
            _btnDelete.Click += async (s, e) => await DeleteCheckedAsync();
            var btnClose = W.OutlineActionButton("بستن", 80, false); btnClose.Height = 36;
            btnClose.Click += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);

            leftActions.Children.Add(_btnDelete);
            leftActions.Children.Add(MakeGap(8));
            leftActions.Children.Add(btnClose);
            Grid.SetColumn(leftActions, 0);
            cols.Children.Add(leftActions);

            // New sanad — primary action
            _btnNew = new Button
            {
                Content = "+ سند جدید",
                Width = 130,
                Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            W.ApplyButtonStyle(_btnNew,
                new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                Brushes.White, 8);
            _btnNew.Click += (s, e) => OnNewClicked();
            Grid.SetColumn(_btnNew, 1);
            cols.Children.Add(_btnNew);

            // Right actions grouped by role (open → print → share → details → export).
            var rightActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            _btnOpen = W.OutlineActionButton("باز کردن", 100, false); _btnOpen.Height = 36; _btnOpen.ToolTip = "رکورد منتخب";
            _btnOpen.Click += (s, e) => OpenSelected();

            _btnPrint = W.OutlineActionButton("چاپ", 85, false); _btnPrint.Height = 36; _btnPrint.ToolTip = "چاپ فرم سند منتخب";
            _btnPrint.Click += (s, e) => PrintSelected();

            _btnPrintChecked = W.OutlineActionButton("چاپ سند‌ها", 105, false); _btnPrintChecked.Height = 36;
            _btnPrintChecked.ToolTip = "فرم سند‌های انتخاب‌شده را به ترتیب چاپ می‌کند";
            _btnPrintChecked.Click += (s, e) => PrintChecked();

            _btnWhatsApp = W.OutlineActionButton("واتس‌اپ", 85, false); _btnWhatsApp.Height = 36;
            _btnWhatsApp.ToolTip = "ارسال سند‌های انتخاب‌شده با یادداشت مشترک";
            _btnWhatsApp.Click += (s, e) => ShareChecked();

            _btnDetails = W.OutlineActionButton("جزئیات", 85, false);
            _btnDetails.Height = 36;
            _btnDetails.ToolTip = "نمایش جزئیات سند انتخاب‌شده";
            _btnDetails.Click += (s, e) => ToggleLinesPanel();

            _btnExport = W.OutlineActionButton("خروجی Excel", 85, false); _btnExport.Height = 36;

            // Each menu item passes a preselected range to RunExportAsync, where the choice dialog
            // can still change it.
            var exportMenu = new ContextMenu { FlowDirection = FlowDirection.RightToLeft };
            var menuExportPage = new MenuItem { Header = "خروجی از صفحه جاری" };
            menuExportPage.Click += async (s, e) => await RunExportAsync(MelroliaExportRange.CurrentPage);
            var menuExportAll = new MenuItem { Header = "خروجی از همه جستجو" };
            menuExportAll.Click += async (s, e) => await RunExportAsync(MelroliaExportRange.AllMatches);
            var menuExportChecked = new MenuItem { Header = "خروجی از سند‌های انتخاب‌شده" };
            menuExportChecked.Click += async (s, e) => await RunExportAsync(MelroliaExportRange.Checked);
            exportMenu.Items.Add(menuExportPage);
            exportMenu.Items.Add(menuExportAll);
            exportMenu.Items.Add(menuExportChecked);
            // A left click on the export button opens the same context menu under the button,
            // without needing a right click.
            _btnExport.ContextMenu = exportMenu; _btnExport.Click += (s, e) => { exportMenu.PlacementTarget = _btnExport; exportMenu.IsOpen = true; };

            rightActions.Children.Add(_btnOpen);
            rightActions.Children.Add(MakeGap(6));
            rightActions.Children.Add(_btnPrint);
            rightActions.Children.Add(MakeGap(6));
            rightActions.Children.Add(_btnPrintChecked);
            rightActions.Children.Add(MakeGap(6));
            rightActions.Children.Add(_btnWhatsApp);
            rightActions.Children.Add(MakeGap(6));
            rightActions.Children.Add(_btnDetails);
            rightActions.Children.Add(MakeGap(6));
            rightActions.Children.Add(_btnExport);
            Grid.SetColumn(rightActions, 2);
            cols.Children.Add(rightActions);

            return cols;
        }

        private static FrameworkElement MakeGap(double width) => new Border { Width = width };

        // ===================================================== STATE HELPERS

        public void ReloadPermissions()
        {
            // Reloads the permission record for the logged-in user and re-evaluates every button,
            // for use after the user's rights change.
            _pr = PermissionService.For(LoginValues.UserId);
            UpdateCommandStates();
        }

        /// <summary>
        /// async void so a host can call it without awaiting. Lookups are filled before the search,
        /// so the cost-center value set in LoadFilterRefs is part of the first query. Exceptions
        /// are only logged; no dialog is shown from here.
        /// </summary>
        public async void InitializeAsync()
        {
            try
            {
                LoadFilterRefs();
                await SearchAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "WPF_SANAD_REVIEW_INIT", LoginValues.UserId, null, "بارگذاری اولیه فهرست سند ناموفق بود.", null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Fills the cash-box, account, user, cost-center and type filters. Each lookup loads
        /// inside its own try, so one failure leaves the others working. Failures are gathered by
        /// RememberLookupFailure and reported once, after suppression ends, as one logged error and
        /// one dialog.
        /// </summary>
        private void LoadFilterRefs()
        {
            _lookupLoadFailures.Clear();
            _lookupLoadTechnical.Clear();
            // Suppression covers every ItemsSource and SelectedValue change below. Without it each
            // assignment would run ApplyFiltersAsync and a search.
            _suppressFilterEvents = true;
            try
            {
                // Cash box
                var cev = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = 0, Name = "همه" } };
                // The cash-box list starts with an "all" entry of id 0, which ApplyFiltersAsync
                // turns into no cash-box filter. If loading fails, only that entry remains.
                try
                {
                    Account accCash = new Account();
                    accCash.Data_Get_LkpAcc_CashBox(false);
                    foreach (DataRow r in accCash.Dt_Get_LkpCashBox.Rows)
                        cev.Add(new ItemEditorLookupItem { Id = W.SafeInt(r, ClsMain.Const_Text_Field_ID, 0), Name = W.SafeStr(r, ClsMain.Const_Text_Field_Title, string.Empty) });
                }
                catch (Exception ex) { RememberLookupFailure(ex, "Cash box lookup"); }
                _cmbCashBox.ItemsSource = cev; _cmbCashBox.SelectedValue = 0; MakeComboTypeAhead(_cmbCashBox);

                // Account (codes + names); empty selection = no account filter.
                try
                {
                    // If loading throws, the lookup keeps whatever source it had. Clear runs
                    // either way, and no selected account means no account filter.
                    Account accAccount = new Account();
                    accAccount.Data_Get_LkpAcc_All_Sub(default(DateTime?), false, false);
                    _cmbAccount.SetSource(accAccount.Dt_Get_LkpAcc);
                }
                catch (Exception ex) { RememberLookupFailure(ex, "Account lookup"); }
                _cmbAccount.Clear();

                // User
                var uev = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = 0, Name = "همه" } };
                // User and cost-center lists come from direct queries for active records ordered
                // by name. FetchGenericRows returns what it could read, so on failure only the
                // id-0 entry may remain.
                uev.AddRange(FetchGenericRows(
                    "SELECT user_id AS id, user_fullname AS nm FROM melrolia_user WHERE user_status = 1 ORDER BY user_fullname;",
                    "User lookup"));
                _cmbUser.ItemsSource = uev; _cmbUser.SelectedValue = 0; MakeComboTypeAhead(_cmbUser);

                // Cost center
                var cev2 = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = 0, Name = "همه" } };
                cev2.AddRange(FetchGenericRows(
                    "SELECT costcenters_id AS id, costcenters_title AS nm FROM melrolia_costcenters WHERE costcenters_status = 1 ORDER BY costcenters_title;",
                    "Cost-center lookup"));
                _cmbCenter.ItemsSource = cev2;
                // When ApplyToWpfCombo returns true, the default id-0 selection and the type-ahead
                // wiring are skipped. Otherwise the combo starts at the id-0 entry.
                if (!MelroliaCostCenterScope.ApplyToWpfCombo<ItemEditorLookupItem>(_cmbCenter, item => item.Id, LoginValues.UserId))
                {
                    _cmbCenter.SelectedValue = 0;
                    MakeComboTypeAhead(_cmbCenter);
                }

                // The view-model center filter is set now because, under suppression, no change
                // event will copy it. 0 or a non-int value becomes null before EnforceNullable
                // receives it with the user id.
                int centerId = _cmbCenter.SelectedValue is int ce ? ce : 0;
                _vm.CenterId = MelroliaCostCenterScope.EnforceNullable(centerId > 0 ? (int?)centerId : null, LoginValues.UserId);

                // Sanad type
                var typeEv = new List<ItemEditorLookupItem>
                {
                    new ItemEditorLookupItem { Id = -1, Name = "همه" }
                };
                // Type entries come from SanadTypePolicy.AllTypes, after an "all" entry of id -1.
                // The type combo is not made type-ahead.
                foreach (var kv in SanadTypePolicy.AllTypes)
                    typeEv.Add(new ItemEditorLookupItem { Id = kv.Key, Name = kv.Value });
                // Selecting -1 means no type filter; ApplyFiltersAsync passes on only ids greater
                // than 0.
                _cmbType.ItemsSource = typeEv; _cmbType.SelectedValue = -1;
            }
            finally { _suppressFilterEvents = false; }

            // Reported after the finally block, so one dialog lists every failed list instead of
            // one dialog per failure.
            if (_lookupLoadFailures.Count > 0)
            {
                // The log receives the technical details. The returned error code, when not blank,
                // is added to the dialog text so the user can quote it.
                string errorCode = MelroliaErrorHandling.LogError(
                    "Sanad review lookup loading failed. " + string.Join("، ", _lookupLoadTechnical),
                    MelroliaErrorCategory.Accounting,
                    "WPF_SANAD_REVIEW_LOOKUPS",
                    LoginValues.UserId,
                    null,
                    "فهرست‌های جستجوی سند کامل در دسترس نیستند: " + string.Join("، ", _lookupLoadFailures) + ".");
                MelroliaDialogs.Error(this, "سند",
                    "فهرست‌های جستجوی سند کامل بارگذاری نشدند: " + string.Join("، ", _lookupLoadFailures) + "."
                        + (string.IsNullOrWhiteSpace(errorCode) ? string.Empty : Environment.NewLine + "کد خطا: " + errorCode),
                    "احتمال نمایش فیلترهای ناقص وجود دارد.",
                    string.Join(Environment.NewLine, _lookupLoadTechnical));
                _lookupLoadFailures.Clear();
                _lookupLoadTechnical.Clear();
            }
        }

        /// <summary>
        /// Runs a lookup query through _db and turns each row into an id-and-name item, reading the
        /// columns named by ClsMain.Const_Text_Field_ID and ClsMain.Language. Any exception goes to
        /// RememberLookupFailure under failureLabel, and the items read so far are returned instead
        /// of the exception being thrown.
        /// </summary>
        private List<ItemEditorLookupItem> FetchGenericRows(string sql, string failureLabel)
        {
            var list = new List<ItemEditorLookupItem>();
            try
            {
                DataTable dt = new DataTable();
                _db.GetData(sql, null, dt);
                foreach (DataRow r in dt.Rows)
                    list.Add(new ItemEditorLookupItem { Id = W.SafeInt(r, ClsMain.Const_Text_Field_ID, 0), Name = W.SafeStr(r, ClsMain.Language, string.Empty) });
            }
            catch (Exception ex) { RememberLookupFailure(ex, failureLabel); }
            return list;
        }

        /// <summary>
        /// Maps the technical label to a user-facing list name, using a generic name for unknown
        /// labels. Each name is recorded at most once, so a repeated failure keeps only its first
        /// technical line.
        /// </summary>
        private void RememberLookupFailure(Exception ex, string failureLabel)
        {
            string displayLabel = failureLabel == "Cash box lookup" ? "لیست صندوق‌ها"
                : failureLabel == "Account lookup" ? "لیست حساب‌ها"
                : failureLabel == "User lookup" ? "لیست کاربران"
                : failureLabel == "Cost-center lookup" ? "لیست مراکز هزینه"
                : "فهرست‌های جستجو";
            if (!_lookupLoadFailures.Contains(displayLabel))
            {
                _lookupLoadFailures.Add(displayLabel);
                // A null exception still records the entry, just without type and message.
                _lookupLoadTechnical.Add(displayLabel + ": " + failureLabel + " - " + (ex == null ? string.Empty : ex.GetType().Name + ": " + ex.Message));
            }
        }

        /// <summary>
        /// Opens the modal quick-add account dialog seeded with the typed text. On OK with a
        /// positive new id, it reloads the account table, selects the new account and reapplies the
        /// filters. Being async void, it logs errors and shows them in a dialog itself.
        /// </summary>
        private async void OnAccountQuickAddRequested(string typedText)
        {
            try
            {
                int accountId;
                // The dialog is disposed by the using block before the lookup is refreshed; only
                // the new id is kept.
                using (var form = new FrmAccountQuickAddNew(null, null, typedText ?? string.Empty, false, null, 0, null))
                {
                    // Cancel, or OK without a created account (id 0 or less), returns without
                    // touching the filter.
                    if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK || form.CreatedAccountId <= 0)
                        return;
                    accountId = form.CreatedAccountId;
                }

                // The account table is fetched again so the new account is in the source before
                // RefreshAndSelect picks it.
                Account acc = new Account();
                acc.Data_Get_LkpAcc_All_Sub(default(DateTime?), false, false);
                _cmbAccount.RefreshAndSelect(acc.Dt_Get_LkpAcc, accountId);
                // An explicit ApplyFiltersAsync follows the programmatic selection so the search
                // uses the new account.
                await ApplyFiltersAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "WPF_SANAD_REVIEW_QUICK_ADD_ACCOUNT", LoginValues.UserId, null, "افزودن سریع حساب ناموفق بود.", null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "سند", "افزودن سریع حساب با خطا مواجه شد.", "لطفاً دوباره تلاش کنید.", ex);
            }
        }

        /// <summary>Turns a lookup combo into an editable, filter-as-you-type combo.</summary>
        private static void MakeComboTypeAhead(ComboBox combo)
        {
            if (combo == null) return;
            // A combo carrying the Tag marker, or one already editable, is left untouched. Wiring
            // the same combo twice would stack duplicate TextChanged and DropDownClosed handlers.
            if (Equals(combo.Tag, "TypeAhead") || combo.IsEditable) return;

            combo.Tag = "TypeAhead";
            combo.IsEditable = true;
            // WPF's built-in text search is turned off so it does not pick items while the user
            // types; the filter below does the matching. StaysOpenOnEdit keeps the list open
            // during typing.
            combo.IsTextSearchEnabled = false;
            combo.StaysOpenOnEdit = true;
            // Shared by the two handlers of this combo. It is set while DropDownClosed writes the
            // selected name back, so the TextChanged handler ignores that write.
            bool isUpdatingText = false;

            // TextChanged bubbles up from the editable combo's inner text box, so the handler is
            // added on the combo for TextBoxBase.TextChangedEvent.
            combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) =>
            {
                if (isUpdatingText) return;
                // Only text typed into a focused combo filters; text set while the combo lacks
                // keyboard focus is ignored.
                if (!combo.IsKeyboardFocusWithin) return;
                // Text equal to the selected item's name comes from a selection, not from typing,
                // so the list is not filtered by it.
                if (combo.SelectedItem is ItemEditorLookupItem selected && string.Equals(selected.Name, combo.Text, StringComparison.Ordinal))
                    return;

                string term = (combo.Text ?? string.Empty).Trim();
                // The filter is set on the default collection view of ItemsSource, the view the
                // combo displays. An empty trimmed term removes the filter.
                ICollectionView view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (view == null) return;
                // Matching is a case-insensitive substring test on Name; for example, typing "ab"
                // keeps both "Cab" and "ABC".
                view.Filter = term.Length == 0
                    ? null
                    : new Predicate<object>(o => o is ItemEditorLookupItem item && item.Name != null && item.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);

                if (!combo.IsDropDownOpen)
                {
                    // Opening is deferred at Background priority so it happens after the current
                    // text change finishes. Focus and state are checked again then, and an
                    // InvalidOperationException from opening at that moment is ignored.
                    combo.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (combo.IsKeyboardFocusWithin && !combo.IsDropDownOpen && !isUpdatingText)
                        {
                            try { combo.IsDropDownOpen = true; }
                            catch (InvalidOperationException) { }
                        }
                    }), DispatcherPriority.Background);
                }
            }));

            // When the list closes, the filter is removed so all items show next time, and the
            // text is reset to the selected item's name under isUpdatingText.
            combo.DropDownClosed += (s, e) =>
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (view != null) view.Filter = null;
                if (combo.SelectedItem is ItemEditorLookupItem selected)
                {
                    isUpdatingText = true;
                    try { combo.Text = selected.Name; }
                    finally { isUpdatingText = false; }
                }
            };
        }

        /// <summary>
        /// Copies every filter control into the view model, resets to the first page and searches;
        /// it returns at once while _suppressFilterEvents is set. If From is later than To by date,
        /// the pickers are swapped under suppression so the swap starts no second search, and a
        /// toast tells the user.
        /// </summary>
        private async Task ApplyFiltersAsync()
        {
            if (_suppressFilterEvents) return;

            // Enforce fromDate <= toDate.
            if (_dpFrom.SelectedDate.HasValue && _dpTo.SelectedDate.HasValue
                && _dpFrom.SelectedDate.Value.Date > _dpTo.SelectedDate.Value.Date)
            {
                DateTime? swap = _dpFrom.SelectedDate;
                try
                {
                    _suppressFilterEvents = true;
                    _dpFrom.SelectedDate = _dpTo.SelectedDate;
                    _dpTo.SelectedDate = swap;
                }
                finally { _suppressFilterEvents = false; }
                _toast.Show("تاریخ «از» از «تا» بزرگ‌تر بود؛ جملگی جابجا شدند.", false);
            }

            // Dates are read after any swap, so when both are set the view model receives From no
            // later than To.
            _vm.DateFrom = _dpFrom.SelectedDate;
            _vm.DateTo = _dpTo.SelectedDate;
            // Each id filter treats 0, or a value that is not an int, as no filter; the "all"
            // entries use id 0 for cash box, user and center.
            int raw = _cmbCashBox.SelectedValue is int i ? i : 0;
            _vm.CashBoxId = raw > 0 ? (int?)raw : null;
            int act = _cmbAccount.SelectedAccountId;
            _vm.AccountId = act > 0 ? (int?)act : null;
            int uid  = _cmbUser.SelectedValue is int u ? u : 0;
            _vm.UserId = uid > 0 ? (int?)uid : null;
            int ceid = _cmbCenter.SelectedValue is int ce ? ce : 0;
            // The center id passes through EnforceNullable with the user id before it reaches the
            // view model.
            _vm.CenterId = MelroliaCostCenterScope.EnforceNullable(ceid > 0 ? (int?)ceid : null, LoginValues.UserId);
            // The type combo uses -1 for "all", and only ids above 0 become a filter: -1 gives
            // null, 2 gives 2.
            int tidx = _cmbType.SelectedValue is int tt ? tt : -1;
            _vm.ShType   = tidx > 0  ? (int?)tidx  : null;
            // The code filter is trimmed; an empty box gives an empty string, not null.
            _vm.ShCode   = (_txtCode.Text ?? string.Empty).Trim();
            // Any filter change returns to the first page, since the old page index may not exist
            // in the new result.
            _vm.PageIndex = 0;
            await SearchAsync();
        }

        /// <summary>
        /// Replaces the DataGrid's own sort with a sort done by the search. Clicking the current
        /// sort column flips the direction, and a new column starts ascending. Header arrows are
        /// reset by hand because the default sort is cancelled, then the first page is reloaded.
        /// Errors go to MelroliaUiGuard since this is async void.
        /// </summary>
        private async void OnGridSorting(object sender, DataGridSortingEventArgs e)
        {
            try
            {
                // Marked handled first so the DataGrid never sorts just the rows of the current
                // page.
                e.Handled = true;
                string path = e.Column.SortMemberPath ?? string.Empty;
                // Columns outside SortMap are ignored, leaving the current sort and arrows
                // unchanged.
                if (!SortMap.TryGetValue(path, out string field)) return;

                // Example: sorted by ShCode ascending, clicking that column again gives
                // descending; clicking the date column next gives ShDateKey ascending.
                if (string.Equals(_vm.SortField, field, StringComparison.Ordinal))
                    _vm.SortDescending = !_vm.SortDescending;
                else { _vm.SortField = field; _vm.SortDescending = false; }

                // Update header indicator
                foreach (DataGridColumn col in _grid.Columns)
                    col.SortDirection = null;
                e.Column.SortDirection = _vm.SortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending;

                _vm.PageIndex = 0;
                await SearchAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "جابجایی ستون مرتب‌سازی فهرست سند", "WPF_SANAD_REVIEW_SORT", null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Clamps the requested index to the range 0 to PageCount-1, then searches. With PageCount
        /// 5 the last page is 4, so int.MaxValue becomes 4 and -1 becomes 0; with PageCount 0 every
        /// request becomes 0.
        /// </summary>
        private async Task GoToPageAsync(int pageIndex)
        {
            int lastPage = Math.Max(0, _vm.PageCount - 1);
            _vm.PageIndex = Math.Max(0, Math.Min(pageIndex, lastPage));
            await SearchAsync();
        }

        /// <summary>
        /// Shows the searching status and awaits the view model's refresh. Results and errors come
        /// back through ResultsChanged into OnVmResultsChanged, which replaces this status text.
        /// </summary>
        private async Task SearchAsync()
        {
            _statusText.Text = "در حال جستجو...";
            await _vm.RefreshAsync();
        }

        /// <summary>
        /// Redraws everything that depends on the last search. On error it shows the error bar and
        /// resets the tiles to dashes, leaving grid, pager and buttons as they were. Otherwise it
        /// hides the bar, fills the tiles, page info, grid or empty state and pager buttons, hooks
        /// row ticks, then updates the footer and commands.
        /// </summary>
        private void OnVmResultsChanged()
        {
            if (!string.IsNullOrEmpty(_vm.LastError))
            {
                _errorText.Text = _vm.LastError;
                _errorBar.Visibility = Visibility.Visible;
                _statusText.Text = string.Empty;
                _statCount.Text = "—"; _statReceipt.Text = "—"; _statPayment.Text = "—";
                return;
            }
            _errorBar.Visibility = Visibility.Collapsed;
            // Tiles use the view model's Totals, while the footer sums only the rows of the
            // current page; N0 adds group separators.
            _statCount.Text    = _vm.Totals.MatchingCount.ToString("N0");
            _statReceipt.Text  = _vm.Totals.ReceiptSum.ToString("N0");
            _statPayment.Text  = _vm.Totals.PaymentSum.ToString("N0");

            // The page index is 0-based internally and shown 1-based: index 0 of 3 pages shows
            // page 1 of 3.
            _pageInfo.Text   = "صفحه " + (_vm.PageIndex + 1).ToString("N0") + " از " + _vm.PageCount.ToString("N0");
            _statusText.Text = _vm.TotalCount == 0 ? "هیچ سندی یافت نشد" : string.Empty;

            // With no matching rows, the grid is collapsed and the empty-state card in the same
            // cell is shown.
            bool hasRows = _vm.TotalCount > 0;
            _grid.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            if (_emptyState != null) _emptyState.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;

            // With PageCount 1, or 0 for an empty result, both tests are true and all four pager
            // buttons are disabled. On the last of several pages only First and Previous stay
            // enabled.
            bool atFirst = _vm.PageIndex <= 0;
            bool atLast  = _vm.PageIndex >= _vm.PageCount - 1;
            _btnFirst.IsEnabled = !atFirst;
            _btnPrev.IsEnabled  = !atFirst;
            _btnNext.IsEnabled  = !atLast;
            _btnLast.IsEnabled  = !atLast;

            // Wire each row's IsTasded changes → keep VM.CheckedRows in sync.
            foreach (SanadReviewRowViewModel row in _vm.Rows)
            {
                // Removing before adding means a row object that survives into a new result is
                // hooked once, not once per search.
                row.PropertyChanged -= OnRowChecked; // avoid double-subscription if grid repaged
                row.PropertyChanged += OnRowChecked;
            }

            RefreshFooter();
            UpdateCommandStates();
        }

        /// <summary>
        /// Keeps the view model's TasdedIds and CheckedRows in step with a row's IsTasded, keyed by
        /// ShId. Because these sets live in the view model, ticks from earlier pages still count
        /// for delete, print, share and export after paging.
        /// </summary>
        private void OnRowChecked(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SanadReviewRowViewModel.IsTasded)) return;
            if (!(sender is SanadReviewRowViewModel row)) return;

            // The checked set survives paging: it holds every ticked sanad's header DTO.
            if (row.IsTasded)
            {
                // The indexer overwrites an existing entry, so ticking the same sanad again keeps
                // a single entry.
                _vm.TasdedIds.Add(row.Dto.ShId);
                _vm.CheckedRows[row.Dto.ShId] = row.Dto;
            }
            else
            {
                _vm.TasdedIds.Remove(row.Dto.ShId);
                _vm.CheckedRows.Remove(row.Dto.ShId);
            }
            // The footer count and the button states depend on the checked set, so both are
            // refreshed on each tick.
            RefreshFooter();
            UpdateCommandStates();
        }

        /// <summary>
        /// Builds the footer from the current page only: the row count, the totals of type 2 and
        /// type 1 rows, and, when any are ticked, the number of ticked sanads across all pages. A
        /// row with no type counts as 0 and falls in neither sum. Example: rows of type 1, 2, 2
        /// with amounts 100, 200, 300 give 500 for type two and 100 for type one.
        /// </summary>
        private void RefreshFooter()
        {
            // Page totals per sanad type (types 2 and 1).
            decimal typeTwoSum = _vm.Rows.Where(r => r.ShType.GetValueOrDefault() == 2).Sum(r => r.TotalAmount);
            decimal typeOneSum = _vm.Rows.Where(r => r.ShType.GetValueOrDefault() == 1).Sum(r => r.TotalAmount);

            string text = "نمایش " + _vm.Rows.Count.ToString("N0") + " سند در این صفحه؛ جمع نوع دوم: " + typeTwoSum.ToString("N0") + "؛ جمع نوع اول: " + typeOneSum.ToString("N0");
            if (_vm.TasdedIds.Count > 0)
            {
                text += "؛ سند‌های انتخاب‌شده: " + _vm.TasdedIds.Count.ToString("N0") + " مورد";
            }
            _footerText.Text = text;
        }

        private SanadReviewRowViewModel SelectedRow => _grid.SelectedItem as SanadReviewRowViewModel;
        /// <summary>
        /// All selected rows as a new list; used when no row is ticked.
        /// </summary>
        private List<SanadReviewRowViewModel> SelectedRows => _grid.SelectedItems
            .OfType<SanadReviewRowViewModel>().ToList();

        /// <summary>
        /// Enables each button from busy state, whether a navigation service exists, whether a row
        /// is selected or ticked, and the matching permission. It runs after results, ticks,
        /// selection changes, busy changes and permission reloads.
        /// </summary>
        private void UpdateCommandStates()
        {
            bool busy = _vm.IsBusy;
            bool rowSelected = SelectedRow != null;
            bool hasNavigation = _navigation != null;

            _btnNew      .IsEnabled = !busy && hasNavigation && PR != null && PR.CanAdd;
            _btnOpen     .IsEnabled = !busy && hasNavigation && rowSelected && PR != null && CanNavigateSanad;
            // Delete needs no navigation service, but it needs a selected or ticked row and
            // CanDelete.
            _btnDelete   .IsEnabled = !busy && (rowSelected || _vm.CheckedRows.Count > 0) && PR != null && PR.CanDelete;
            _btnRefresh.IsEnabled = !busy;
            if (_btnDetails != null) _btnDetails.IsEnabled = !busy && PR != null && PR.CanView;
            if (_btnPrint != null) _btnPrint.IsEnabled = !busy && hasNavigation && rowSelected && PR != null && PR.CanPrint;
            // Printing several and sharing accept either ticked rows or a selection, matching how
            // PrintChecked and ShareChecked choose their targets.
            if (_btnPrintChecked != null) _btnPrintChecked.IsEnabled = !busy && hasNavigation && (_vm.CheckedRows.Count > 0 || rowSelected) && PR != null && PR.CanPrint;
            if (_btnExport  != null) _btnExport.IsEnabled = !busy && PR != null && PR.CanView;
            if (_btnWhatsApp != null) _btnWhatsApp.IsEnabled = !busy && hasNavigation && (_vm.CheckedRows.Count > 0 || rowSelected) && PR != null && PR.CanPrint;
        }

        /// <summary>
        /// Sends the ticked sanads, or the selected rows when none are ticked, to the navigation
        /// service with the account chosen in the filter. Sharing needs print permission and a
        /// positive account id; each missing precondition ends with a toast and no share.
        /// </summary>
        private void ShareChecked()
        {
            if (_vm.IsBusy || _navigation == null || PR == null) return;
            if (!PR.CanPrint)
            {
                _toast.Show("حق چاپ سند در حساب جاری فعال نیست.", false);
                return;
            }
            var checkedDtos = _vm.CheckedRows.Count > 0
                ? _vm.CheckedRows.Values.ToList()
                : SelectedRows.Select(r => r.Dto).ToList();
            if (checkedDtos.Count == 0)
            {
                _toast.Show("چند سند را برای چاپ علامت بزنید یا یک ردیف را انتخاب کنید.", false);
                return;
            }
            // The account comes from the view model's last applied filter, not directly from the
            // lookup control.
            int accountId = _vm.AccountId.GetValueOrDefault();
            if (accountId <= 0)
            {
                _toast.Show("یک حساب را در فیلتر جستجو انتخاب کنید.", false);
                return;
            }
            _navigation.ShareSanads(checkedDtos, accountId);
        }

        private void OnNewClicked()
        {
            if (_vm.IsBusy || _navigation == null || PR == null || !PR.CanAdd)
                return;
            _navigation.OpenNewSanad();
        }

        /// <summary>
        /// Opens the grid's SelectedItem; with several rows selected, only that one row is opened.
        /// Double-click and the details panel's Open button use this same path and its checks.
        /// </summary>
        private void OpenSelected()
        {
            var row = SelectedRow;
            if (_vm.IsBusy || _navigation == null || row == null || PR == null || !CanNavigateSanad)
                return;
            _navigation.OpenSanad(row.Dto);
        }

        private void PrintSelected()
        {
            var row = SelectedRow;
            if (_vm.IsBusy || _navigation == null || row == null || PR == null)
                return;

            if (!PR.CanPrint)
            {
                _toast.Show("حق چاپ سند در حساب جاری فعال نیست.", false);
                return;
            }

            _navigation.PrintSanad(row.Dto);
        }

        /// <summary>
        /// Prints the ticked sanads, or the selected rows when nothing is ticked, in a single
        /// PrintSanads call to the navigation service. A missing print permission is explained with
        /// a toast.
        /// </summary>
        private void PrintChecked()
        {
            if (_vm.IsBusy || _navigation == null || PR == null)
                return;

            if (!PR.CanPrint)
            {
                _toast.Show("حق چاپ سند در حساب جاری فعال نیست.", false);
                return;
            }

            // Ticks take priority: with any ticked row the grid selection is ignored, and sanads
            // ticked on other pages are included.
            var rows = _vm.CheckedRows.Count > 0
                ? _vm.CheckedRows.Values.ToList()
                : SelectedRows.Select(r => r.Dto).ToList();

            if (rows.Count == 0)
            {
                _toast.Show("چند سند را برای چاپ علامت بزنید یا یک ردیف را انتخاب کنید.", false);
                return;
            }

            _navigation.PrintSanads(rows);
        }

        // ---------------------------------------------------------------------
        // Export
        // ---------------------------------------------------------------------

        private static List<string> BuildExportRow(SanadReviewRowDto dto, int exportRowNumber)
        {
            // Produces the 12 cells in header order. Amounts are formatted with
            // MelroliaFormats.Number and InvariantCulture, so the export does not follow the
            // current culture's separators. The settlement cell holds a fixed marker when
            // HasSettlementLinks is true and is empty otherwise; the caller supplies the row
            // number.
            CultureInfo ic = CultureInfo.InvariantCulture;
            return new List<string>
            {
                exportRowNumber.ToString(),
                dto.ShCode,
                dto.ShNoPaper,
                MelroliaFormats.FormatDateTime(dto.ShDate, string.Empty),
                dto.ShTypeName,
                dto.HasSettlementLinks ? "دارد" : string.Empty,
                dto.CashBoxName,
                dto.UserName,
                dto.Notes,
                dto.TotalAmount.ToString(MelroliaFormats.Number, ic),
                dto.TotalAmountFC.ToString(MelroliaFormats.Number, ic),
                dto.CurrencyCode
            };
        }

        /// <summary>
        /// Entry point for the three export menu items. A checked export with nothing ticked stops
        /// before the dialog. Otherwise the choice dialog offers ranges based on the ticked count,
        /// preselects the menu's range and returns range and format, which select the checked
        /// export or the page/full-search export.
        /// </summary>
        private async Task RunExportAsync(MelroliaExportRange range)
        {
            if (_vm.IsBusy || PR == null || !PR.CanView) return;
            if (range == MelroliaExportRange.Checked && _vm.TasdedIds.Count == 0)
            {
                _toast.Show("ابتدا چند سند را علامت بزنید.", false);
                return;
            }

            // The WinForms owner is found once and used for both the choice dialog and the save
            // dialog.
            System.Windows.Forms.IWin32Window owner = ExportDialogs.GetOwnerWindow(this);
            MelroliaPrintChoiceResult choice = ExportDialogs.AskExportChoice(
                owner,
                "محدوده خروجی اکسل سند",
                "سند",
                ExportDialogs.GetExportRanges(_vm.TasdedIds.Count),
                range,
                MelroliaExportRange.CurrentPage);
            if (choice.IsCancelled) return;

            if (choice.Range == MelroliaExportRange.Checked)
                await ExportCheckedAsync(owner, choice.Format);
            else
                await ExportSearchAsync(choice.Range == MelroliaExportRange.AllMatches, owner, choice.Format);
        }

        /// <summary>
        /// Writes the header row, then either the current page or every row of the filtered search,
        /// to a file the user picks. The suggested name carries a timestamp, and a null path means
        /// the save dialog was cancelled. Failures are logged and reported by toast; the status
        /// text is cleared on both paths.
        /// </summary>
        private async Task ExportSearchAsync(
            bool allResults,
            System.Windows.Forms.IWin32Window owner,
            MelroliaExportFormat format)
        {
            if (_vm.IsBusy || PR == null || !PR.CanView) return;

            string scope = allResults ? "همه نتایج جستجو" : "صفحه جاری";
            string exportPath = ExportDialogs.ShowSaveFileDialog(
                owner,
                format,
                "خروجی اکسل سند",
                "سند " + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                "فایل خروجی " + scope + " را انتخاب کنید");
            if (exportPath == null) return;

            try
            {
                _statusText.Text = "در حال تولید خروجی...";
                int exportCount = 0;
                using (ExportWriter writer = ExportWriter.Create(
                    exportPath,
                    format,
                    CsvCell,
                    "سند",
                    ExportNumericHeaders))
                {
                    await writer.WriteRowAsync(ExportHeaders, true);

                    if (!allResults)
                    {
                        // The current page keeps each row's own RowNumber, as shown in the grid.
                        foreach (SanadReviewRowViewModel row in _vm.Rows)
                        {
                            await writer.WriteRowAsync(BuildExportRow(row.Dto, row.RowNumber), true);
                            exportCount++;
                        }
                    }
                    else
                    {
                        // Stream the full filtered set from the backend in slices of 500.
                        var rs = new SanadReviewReadService();
                        // The full export reads through a separate read service in slices of 500,
                        // without cancellation, numbering rows from 1 via exportCount. With 1,200
                        // matches it reads pages 0, 1 and 2, and the third holds 200 items, under
                        // 500, so the loop ends. With 1,000 matches it stops after page 1 because
                        // 2 × 500 reaches the total, so no empty third request is made.
                        int scanPage = 0;
                        while (true)
                        {
                            var paged = await rs.SearchAsync(_vm.BuildQuery(scanPage, 500), CancellationToken.None);
                            foreach (var dto in paged.Items)
                            {
                                exportCount++;
                                await writer.WriteRowAsync(BuildExportRow(dto, exportCount), true);
                            }
                            // Progress shows rows written so far against the total reported with
                            // each slice.
                            _statusText.Text = "در حال تولید خروجی... " + exportCount.ToString("N0") + " از " + paged.TotalCount.ToString("N0");
                            if (paged.Items.Count < 500 || (scanPage + 1) * 500 >= paged.TotalCount) break;
                            scanPage++;
                        }
                    }

                    await writer.FlushAsync();
                }

                _statusText.Text = string.Empty;
                _toast.Show("خروجی " + exportCount.ToString("N0") + " سند از " + scope + " ذخیره شد: " + Path.GetFileName(exportPath), true);
            }
            catch (Exception ex)
            {
                _statusText.Text = string.Empty;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "WPF_SANAD_REVIEW_EXPORT_SEARCH", LoginValues.UserId, null, "خروجی فایل جستجوی سند ناموفق بود.", null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show("خروجی سند با خطا به پایان رسید.", false);
            }
        }

        /// <summary>
        /// Exports every ticked sanad, including ones ticked on other pages, by querying them by
        /// ShId in one page whose size equals the ticked count (at least 1), in the current sort
        /// order. Rows are numbered from 1 in the order returned.
        /// </summary>
        private async Task ExportCheckedAsync(
            System.Windows.Forms.IWin32Window owner,
            MelroliaExportFormat format)
        {
            if (_vm.IsBusy || PR == null || !PR.CanView) return;
            // The check is repeated here so this method does not depend on the caller's earlier
            // test.
            if (_vm.TasdedIds.Count == 0)
            {
                _toast.Show("ابتدا چند سند را علامت بزنید.", false);
                return;
            }

            string exportPath = ExportDialogs.ShowSaveFileDialog(
                owner,
                format,
                "خروجی اکسل سند",
                "سند انتخاب‌شده " + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                "فایل خروجی " + _vm.TasdedIds.Count.ToString("N0") + " سند انتخاب‌شده را انتخاب کنید");
            if (exportPath == null) return;

            try
            {
                _statusText.Text = "در حال تولید خروجی...";
                int exportCount = 0;
                using (ExportWriter writer = ExportWriter.Create(
                    exportPath,
                    format,
                    CsvCell,
                    "سند",
                    ExportNumericHeaders))
                {
                    await writer.WriteRowAsync(ExportHeaders, true);

                    // Re-query by the persistent ShId set so rows from other pages are included.
                    var rs = new SanadReviewReadService();
                    // Only the ticked ids, the sort and the paging are set on this query; the
                    // other current filter values are not passed along.
                    var paged = await rs.SearchAsync(new SanadReviewQuery
                    {
                        ShIds = _vm.TasdedIds.ToList(),
                        SortField = _vm.SortField,
                        SortDescending = _vm.SortDescending,
                        PageIndex = 0,
                        PageSize = Math.Max(1, _vm.TasdedIds.Count)
                    }, CancellationToken.None);

                    foreach (var dto in paged.Items)
                    {
                        exportCount++;
                        await writer.WriteRowAsync(BuildExportRow(dto, exportCount), true);
                    }

                    await writer.FlushAsync();
                }

                _statusText.Text = string.Empty;
                _toast.Show("خروجی " + exportCount.ToString("N0") + " سند انتخاب‌شده ذخیره شد: " + Path.GetFileName(exportPath), true);
            }
            catch (Exception ex)
            {
                _statusText.Text = string.Empty;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "WPF_SANAD_REVIEW_EXPORT_CHECKED", LoginValues.UserId, null, "خروجی فایل سند‌های انتخاب‌شده ناموفق بود.", null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show("خروجی سند با خطا به پایان رسید.", false);
            }
        }

        /// <summary>
        /// Quotes a CSV cell that contains a comma, double quote, CR or LF, doubling any inner
        /// quotes; null becomes empty. For example a"b,c becomes "a""b,c", while plain text is
        /// returned unchanged.
        /// </summary>
        private static string CsvCell(string value)
        {
            string s = value ?? string.Empty;
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// Public async void refresh for the host. It reruns the search with the current view-model
        /// filters, logging any exception and showing a toast.
        /// </summary>
        public async void RefreshAsync()
        {
            try
            {
                await SearchAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "WPF_SANAD_REVIEW_REFRESH", LoginValues.UserId, null, "تازه‌سازی فهرست سند ناموفق بود.", null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show("تازه‌سازی فهرست سند با خطا به پایان رسید.", false);
            }
        }

        // ===================================================== SANAD LINES PANEL

        private Border BuildDetailsPanel()
        {
            // Builds the fixed-width side card. It holds a header with title and close, a strip
            // with open, print and copy-code, a status line, the header fields filled by
            // AddHeaderBubble, a line summary, and the read-only lines grid that fills the rest.
            var panel = new DockPanel { Width = 420 };

            // Header strip: title + close.
            var headerDock = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(headerDock, Dock.Top);
            headerDock.Children.Add(new TextBlock { Text = "جزئیات سند", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = W.TextBrush(), VerticalAlignment = VerticalAlignment.Center });
            var btnDetailsClose = W.OutlineActionButton("بستن", 34, false);
            btnDetailsClose.ToolTip = "بستن پنل جزئیات";
            btnDetailsClose.Click += OnDetailsCloseClicked;
            DockPanel.SetDock(btnDetailsClose, Dock.Left);
            headerDock.Children.Add(btnDetailsClose);
            panel.Children.Add(headerDock);

            // Command strip: open, print, copy code.
            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var btnDetailsOpen = W.OutlineActionButton("باز کردن", 90, false);
            btnDetailsOpen.Click += OnDetailsOpenClicked;
            var btnDetailsPrint = W.OutlineActionButton("چاپ", 80, false);
            btnDetailsPrint.Click += OnDetailsPrintClicked;
            var btnDetailsCopyCode = W.OutlineActionButton("کپی کد سند", 90, false);
            btnDetailsCopyCode.Click += OnCopyCodeClicked;
            foreach (Button actionButton in new[] { btnDetailsOpen, btnDetailsPrint, btnDetailsCopyCode })
            {
                actionButton.Margin = new Thickness(0, 0, 6, 6);
                actions.Children.Add(actionButton);
            }
            DockPanel.SetDock(actions, Dock.Top);
            panel.Children.Add(actions);

            _detailsStatus = new TextBlock { Foreground = W.MutedBrush(), Margin = new Thickness(2, 0, 2, 6), TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(_detailsStatus, Dock.Top);
            panel.Children.Add(_detailsStatus);

            // Header (filled by AddHeaderBubble)
            _detailsHeaderPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(_detailsHeaderPanel, Dock.Top);
            panel.Children.Add(_detailsHeaderPanel);

            _detailsLinesSummary = new TextBlock { Foreground = W.MutedBrush(), FontSize = 12, Margin = new Thickness(2, 0, 2, 4) };
            DockPanel.SetDock(_detailsLinesSummary, Dock.Top);
            panel.Children.Add(_detailsLinesSummary);

            _linesGrid = W.MakeGrid();
            _linesGrid.IsReadOnly = true;
            _linesGrid.RowHeight = 30;
            _linesGrid.FontSize = 11.8;
            panel.Children.Add(_linesGrid);

            // Returned collapsed; ToggleLinesPanel, also used by the close button, is the only
            // place that changes its visibility.
            var card = W.Card(new Thickness(12), 12, panel);
            card.Margin = new Thickness(12, 0, 0, 0);
            card.Visibility = Visibility.Collapsed;
            return card;
        }

        /// <summary>
        /// Flips the details card and loads the current selection's lines only when opening.
        /// </summary>
        private void ToggleLinesPanel()
        {
            _detailsVisible = !_detailsVisible;
            _detailsCard.Visibility = _detailsVisible ? Visibility.Visible : Visibility.Collapsed;
            if (_detailsVisible)
                LoadLinesForSelectedAsync();
        }

        /// <summary>
        /// Copies a non-blank value to the clipboard and confirms with a toast naming the label; a
        /// blank value only triggers a toast. Clipboard.SetText can throw when another process
        /// holds the clipboard, so any exception becomes a warning toast.
        /// </summary>
        private void CopyGridValue(string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                _toast.Show("«" + label + "» برای این سند خالی است.", false);
                return;
            }
            try
            {
                Clipboard.SetText(value);
                _toast.Show("کپی شد — " + label + ": " + value, true);
            }
            catch (Exception)
            {
                _toast.Show("در این لحظه امکان دسترسی به کلیپ‌بورد وجود ندارد.", false);
            }
        }

        /// <summary>
        /// Loads the lines of the selected sanad into the details panel. Each call takes a new
        /// version number, cancels the previous request and clears the panel synchronously. After
        /// the await, an outdated result is dropped, so rapid selection changes show only the last
        /// sanad. Being async void, it logs errors and shows them in the status line.
        /// </summary>
        private async void LoadLinesForSelectedAsync()
        {
            var sel = SelectedRow;
            // The increment happens before any await, so the newest call holds the highest number.
            int myVersion = Interlocked.Increment(ref _detailsVersion);

            // The previous source may already be disposed; that exception is ignored because the
            // version check also discards stale results.
            try { _detailsCts?.Cancel(); } catch (ObjectDisposedException) { }
            _detailsHeaderPanel.Children.Clear();
            _linesGrid.Columns.Clear();
            _linesGrid.ItemsSource = null;
            _detailsLinesSummary.Text = string.Empty;

            // With no selection the panel stays empty and shows a prompt; nothing is requested.
            if (sel == null)
            {
                _detailsStatus.Text = "یک سند را از جستجوی بالا برای مشاهده جزئیات انتخاب کنید.";
                return;
            }
            // The header comes from the row already in memory, so it appears before the lines
            // request returns.
            AddHeaderBubble(sel);
            _detailsStatus.Text = "در حال بارگذاری...";

            var cts = new CancellationTokenSource();
            _detailsCts = cts;

            try
            {
                var lines = await new SanadReviewReadService().GetSanadLinesAsync(sel.Dto.ShId, cts.Token);
                // A newer load started during the await; its result wins and this one is dropped.
                if (myVersion != _detailsVersion) return;

                ApplyLinesPayload(lines);
            }
            catch (OperationCanceledException) { /* a newer selection won — stay silent */ }
            catch (Exception ex)
            {
                // Errors from an outdated load are ignored for the same reason.
                if (myVersion != _detailsVersion) return;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "WPF_SANAD_REVIEW_LINES", LoginValues.UserId, null, "بارگذاری بندهای سند ناموفق بود.", null, null, null, MelroliaErrorSeverity.Error);
                _detailsStatus.Text = "بارگذاری بندهای سند با خطا به پایان رسید.";
            }
        }

        // Read-only header above the sanad's debit/credit lines.
        private void AddHeaderBubble(SanadReviewRowViewModel row)
        {
            // Adds one label-value row per header field through AddBubble, which skips blank
            // values, so empty fields take no space. The settlement marker appears only when
            // HasSettlementLinks is true. The foreign amount appears only when it is non-zero and
            // a currency code exists; 50 with a code shows as 50 followed by the code.
            AddBubble("کد سند", row.ShCode);
            AddBubble("شماره کاغذ", row.ShNoPaper);
            AddBubble("تاریخ", row.Dto.ShDate.HasValue ? row.Dto.ShDate.Value.ToString("yyyy/MM/dd") : string.Empty);
            AddBubble("نوع سند", row.ShTypeName);
            if (row.Dto.HasSettlementLinks)
                AddBubble("فاکتور", "دارد (برای جزئیات، سند را باز کنید)");
            AddBubble("صندوق", row.CashBoxName);
            AddBubble("کاربر", row.UserName);
            AddBubble("مبلغ (ریال)", row.TotalAmount.ToString("N0"));
            if (row.TotalAmountFC != 0 && !string.IsNullOrWhiteSpace(row.CurrencyCode))
                AddBubble("مبلغ ارز", row.TotalAmountFC.ToString("N0") + " " + row.CurrencyCode);
            AddBubble("توضیحات", row.Notes);
        }

        /// <summary>
        /// Shows a not-found message for a null payload or one with Found false. Otherwise it
        /// rebuilds the four line columns, turns sorting off and shows the lines with the count and
        /// amount total taken from the DTO.
        /// </summary>
        private void ApplyLinesPayload(SanadLinesDto lines)
        {
            if (lines == null || !lines.Found)
            {
                _detailsStatus.Text = "سند مورد نظر در پایگاه داده یافت نشد.";
                return;
            }
            _detailsStatus.Text = string.Empty;

            _linesGrid.Columns.Clear();
            W.AddRoleColumn(_linesGrid, nameof(SanadLineRowViewModel.AccountName), "حساب", MelroliaColumnRole.PrimaryText, 120, null, false);
            W.AddRoleColumn(_linesGrid, nameof(SanadLineRowViewModel.ShdebtN), "بدهکار (ریال)", MelroliaColumnRole.Number, 0, MelroliaFormats.Number, false);
            W.AddRoleColumn(_linesGrid, nameof(SanadLineRowViewModel.ShcrdtN), "بستانکار (ریال)", MelroliaColumnRole.Number, 0, MelroliaFormats.Number, false);
            W.AddRoleColumn(_linesGrid, nameof(SanadLineRowViewModel.Description), "شرح", MelroliaColumnRole.Description, 90, null, false);
            foreach (DataGridColumn c in _linesGrid.Columns) c.CanUserSort = false;
            _linesGrid.ItemsSource = lines.Lines;
            _detailsLinesSummary.Text = "بندهای سند: " + lines.LinesCount.ToString("N0") + "؛ جمع مبلغ: " + lines.AmountTotal.ToString("N0");
        }

        /// <summary>
        /// Deletes the ticked sanads, or the selected rows when none are ticked, after a
        /// confirmation naming up to five codes, the scope and the number with settlement links.
        /// Buttons are disabled while busy. Succeeded ids leave both checked sets, failed ones stay
        /// ticked, the list reloads, and finally always clears the busy flag.
        /// </summary>
        private async Task DeleteCheckedAsync()
        {
            if (_vm.IsBusy || PR == null || !PR.CanDelete) return;

            var targets = _vm.CheckedRows.Count > 0
                ? _vm.CheckedRows.Values.ToList()
                : SelectedRows.Select(r => r.Dto).ToList();
            if (targets.Count == 0) return;

            // Seven targets list the first five codes followed by an ellipsis; five or fewer list
            // all of them.
            string codes = string.Join("، ", targets.Take(5).Select(d => d.ShCode));
            if (targets.Count > 5)
                codes += "، ...";
            // The scope note appears only for ticked targets, which may come from several pages.
            string scopeText = _vm.CheckedRows.Count > 0 ? " (از همه صفحه‌ها)" : string.Empty;
            int linkedCount = targets.Count(d => d.HasSettlementLinks);
            string message = "آیا از حذف " + targets.Count.ToString() + " سند" + scopeText + ": " + codes + " اطمینان دارید؟";
            if (linkedCount > 0)
                message += " تعداد " + linkedCount.ToString() + " سند دارای پیوند تسویه است.";
            message += " این عملیات قابل بازگشت نیست.";

            if (!MelroliaDialogs.Confirm(this, "حذف سند", message, "حذف " + targets.Count.ToString() + " سند", "انصراف", false, true))
                return;

            try
            {
                _vm.SetBusy(true);
                UpdateCommandStates();

                List<SanadDeleteTargetDto> deleteTargets = targets.Select(d => new SanadDeleteTargetDto
                {
                    ShId = d.ShId,
                    ShRef = d.ShRef,
                    ShCode = d.ShCode,
                    HasSettlementLinks = d.HasSettlementLinks
                }).ToList();

                DeleteSanadsResultDto result = await _vm.DeleteSanadsAsync(deleteTargets);
                // Full success means at least one deletion succeeded and no item failed; the toast
                // shows the service's message with that success flag.
                bool fullySucceeded = result.AnySucceeded && (result.FailedItems == null || result.FailedItems.Count == 0);
                _toast.Show(result.UserMessage, fullySucceeded);

                if (result.SucceededIds != null && result.SucceededIds.Count > 0)
                {
                    foreach (int id in result.SucceededIds)
                    {
                        _vm.TasdedIds.Remove(id);
                        _vm.CheckedRows.Remove(id);
                    }
                }

                // The reload drops the deleted sanads from the list and recomputes totals and
                // paging.
                await SearchAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "WPF_SANAD_REVIEW_DELETE", LoginValues.UserId, null, "حذف سند‌ها ناموفق بود.", null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show("حذف سند‌ها با خطا به پایان رسید.", false);
            }
            finally
            {
                _vm.SetBusy(false);
                UpdateCommandStates();
            }
        }

        // ---------------------------------------------------------------------
        // Event handlers
        // ---------------------------------------------------------------------

        private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsBusy matters here; it disables or re-enables the commands when the view model
            // starts or ends work.
            if (e.PropertyName == nameof(SanadReviewViewModel.IsBusy))
                UpdateCommandStates();
        }

        /// <summary>
        /// Both pickers route to ApplyFiltersAsync, which returns at once during programmatic
        /// changes.
        /// </summary>
        private async void OnFromDateChanged(object sender, SelectionChangedEventArgs e) => await ApplyFiltersAsync();

        private async void OnToDateChanged(object sender, SelectionChangedEventArgs e) => await ApplyFiltersAsync();

        /// <summary>
        /// Refresh and the error-bar button search with the filters already in the view model,
        /// without rereading the controls.
        /// </summary>
        private async void OnRefreshClicked(object sender, RoutedEventArgs e) => await SearchAsync();

        private async void OnErrorRetryClicked(object sender, RoutedEventArgs e) => await SearchAsync();

        /// <summary>
        /// Double-click goes through OpenSelected, so the same permission and navigation checks
        /// apply.
        /// </summary>
        private void OnGridMouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

        /// <summary>
        /// Selection affects several button states. While the details card is open, each change
        /// starts a new lines load that supersedes any load still running.
        /// </summary>
        private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCommandStates();
            if (_detailsVisible)
                LoadLinesForSelectedAsync();
        }

        private async void OnFilterComboChanged(object sender, SelectionChangedEventArgs e) => await ApplyFiltersAsync();

        private async void OnAccountChanged() => await ApplyFiltersAsync();

        /// <summary>
        /// Stopped before searching so the timer fires once per pause in typing, not repeatedly.
        /// </summary>
        private async void OnTextDebounceTick(object sender, EventArgs e)
        {
            _textDebounce.Stop();
            await ApplyFiltersAsync();
        }

        /// <summary>
        /// Restarting on each change pushes the search back: three keys 100 ms apart search 300 ms
        /// after the third.
        /// </summary>
        private void OnCodeTextChanged(object sender, TextChangedEventArgs e)
        {
            _textDebounce.Stop();
            _textDebounce.Start();
        }

        /// <summary>
        /// Enter cancels the pending debounce and searches immediately; other keys pass through
        /// untouched.
        /// </summary>
        private async void OnCodeKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            _textDebounce.Stop();
            await ApplyFiltersAsync();
            e.Handled = true;
        }

        private void OnDetailsCloseClicked(object sender, RoutedEventArgs e) => ToggleLinesPanel();

        private void OnDetailsOpenClicked(object sender, RoutedEventArgs e) => OpenSelected();

        private void OnDetailsPrintClicked(object sender, RoutedEventArgs e) => PrintSelected();

        /// <summary>
        /// Copies the selected row's code; with no selection the null value leads to the
        /// blank-value toast.
        /// </summary>
        private void OnCopyCodeClicked(object sender, RoutedEventArgs e)
            => CopyGridValue(SelectedRow != null ? SelectedRow.ShCode : null, "کد سند");

        /// <summary>
        /// Adds a label-and-value row to the header panel, skipping blank or whitespace values so
        /// optional fields leave no empty row. The label's fixed width of 105 lines the values up,
        /// and values wrap.
        /// </summary>
        private void AddBubble(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            row.Children.Add(new TextBlock { Text = label, Foreground = W.MutedBrush(), Width = 105, FontSize = 12 });
            row.Children.Add(new TextBlock { Text = value, Foreground = W.TextBrush(), FontSize = 12, TextWrapping = TextWrapping.Wrap });
            _detailsHeaderPanel.Children.Add(row);
        }
    }
}
