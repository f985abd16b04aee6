/*
 * A WPF control for searching and reviewing invoices. The user sets a date range and filter
 * fields, sees totals for every match, pages through the results sorted on the server, checks
 * invoices across pages, and acts on them: open, settle, delete, export, print or share. Every
 * filter control feeds ApplyFiltersAsync, which copies the control values into the view model,
 * goes back to the first page and reloads. The grid, totals and pager are redrawn only from
 * OnResultsChanged, which handles the view model's ResultsChanged event. Checked rows are held by
 * id in the view model's TasdedIds and CheckedRows, so bulk actions can reach invoices that are
 * not on the current page. After construction the host calls SetPendingPaidStatus, if it needs it,
 * and then InitializeAsync, which fills the filter lists and loads the first page; the optional
 * side panel loads invoice lines asynchronously and drops stale responses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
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
using App;
using RalveDor;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using Localization2;
using Messages;
using MySql.Data.MySqlClient;
using AppAccount = RalveDor.Account;

namespace ItemCatalog.Views
{
    /// <summary>
    /// شاشة مركز مراجعة الفواتير: بحث ولوحة تحليلية، صفحات حقيقية، تحديد متعدد.
    /// </summary>
    internal sealed class InvoiceReviewView : UserControl
    {
        #region الحقول
        /// <summary>
        /// Holds every filter, the sort, the page index and count, the current rows, the totals and
        /// the checked ids; every load and every bulk action reads its state from here rather than
        /// from the controls.
        /// </summary>
        private readonly InvoiceReviewViewModel _vm;
        /// <summary>
        /// Can be null. Each action that opens another screen checks it first, and RefreshButtons
        /// disables those buttons when it is missing.
        /// </summary>
        private readonly IInvoiceReviewNavigationService _navigation;
        /// <summary>
        /// Cached permission record, filled lazily through PR and replaced only by
        /// RefreshPermissions.
        /// </summary>
        private PermissionRecord _pr;
        private DatePicker _dpFrom;
        private DatePicker _dpTo;
        private MelroliaAccountLookup _cmbAccount;
        private ComboBox _cmbUser;
        private ComboBox _cmbType;
        private ComboBox _cmbPayType;
        private ComboBox _cmbPaidStatus;
        private ComboBox _cmbCenter;
        private ComboBox _cmbCashBox;
        private TextBox _txtCode;
        private TextBox _txtReceipt;
        private TextBox _txtCustomerName;
        /// <summary>
        /// Restarted on each keystroke in the three text filters. The search runs only once the 300
        /// ms interval passes with no further typing.
        /// </summary>
        private DispatcherTimer _textDebounce;
        private DataGrid _grid;
        private Border _emptyState;
        private TextBlock _statCount;
        private TextBlock _statTotal;
        private TextBlock _statPaid;
        private TextBlock _statRemaining;
        private TextBlock _statusText;
        private TextBlock _pageInfo;
        private TextBlock _footerText;
        private TextBlock _errorText;
        private Border _errorBar;
        private Button _btnFirst;
        private Button _btnPrev;
        private Button _btnNext;
        private Button _btnLast;
        private Button _btnNew;
        private Button _btnOpen;
        private Button _btnSettle;
        private Button _btnDelete;
        private Button _btnRefresh;
        private Button _btnDetails;
        private Button _btnExport;
        private Button _btnPrint;
        private Button _btnWhatsApp;
        private Button _aJournal;
        private Button _aInstallments;
        private Button _aLandedCost;
        /// <summary>
        /// True while ReloadFilterOptions refills the combos. ApplyFiltersAsync returns at once
        /// while it is set, so assigning ItemsSource and SelectedValue does not start one reload
        /// per combo.
        /// </summary>
        private bool _suppressFilterEvents;

        // لوحة التفاصيل
        private Border _detailsCard;
        private StackPanel _detailsHeaderPanel;
        private DataGrid _linesGrid;
        private TextBlock _detailsStatus;
        private TextBlock _detailsLinesSummary;
        /// <summary>
        /// Cancels the previous lines request when another row is selected. It is paired with
        /// _detailsVersion, which also discards results that finish anyway.
        /// </summary>
        private CancellationTokenSource _detailsCts;
        /// <summary>
        /// Incremented on each RefreshDetails call. A lines response is shown only if this still
        /// equals the version taken when that request started.
        /// </summary>
        private int _detailsVersion;
        private bool _detailsVisible;

        /// <summary>
        /// Used only by LoadLookup to run the user and cost-centre list statements.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        /// <summary>
        /// int.MinValue is the marker for "nothing pending". Any other value, including -1 for
        /// "All", is applied once by ReloadFilterOptions and then reset to this marker.
        /// </summary>
        private int _pendingPaidStatus = int.MinValue;
        #endregion

        /// <summary>
        /// Raised by the close button; what closing means is up to the subscriber.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Fetched on first use and then reused; call RefreshPermissions to pick up changed rights.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(UiStrings.InvoiceReviewScreenKey()));

        /// <summary>
        /// Maps a grid column's SortMemberPath to the sort field sent with the query. Only keys in
        /// this map can be sorted. Date and remaining map to separate sort fields; the other
        /// columns use their own path.
        /// </summary>
        private static readonly Dictionary<string, string> SortMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { UiStrings.InvoiceCodePath(), UiStrings.InvoiceCodePath() },
            { UiStrings.InvoiceDatePath(), UiStrings.InvoiceDateSortField() },
            { UiStrings.AccountNamePath(), UiStrings.AccountNamePath() },
            { UiStrings.CashBoxNamePath(), UiStrings.CashBoxNamePath() },
            { UiStrings.TotalAmountPath(), UiStrings.TotalAmountPath() },
            { UiStrings.RemainingAmountPath(), UiStrings.RemainingSortField() }
        };
        /// <summary>
        /// Header texts passed to ExportWriter.Create with every export. They match the row-number,
        /// total, paid and remaining entries of ExportHeaders.
        /// </summary>
        private static readonly string[] ExportNumericHeaders = {
            UiStrings.NoHeader(), UiStrings.ItemCodeHeader(), UiStrings.Paid(), UiStrings.Remaining()
        };

        #region البناء
        /// <summary>
        /// Subscribes to the view model before BuildUi, because BuildFilter writes the default
        /// dates into it and BuildGridColumns binds the grid to its rows. No data is loaded here;
        /// InitializeAsync does that.
        /// </summary>
        public InvoiceReviewView(IInvoiceReviewNavigationService navigation)
        {
            _navigation = navigation;
            _vm = new InvoiceReviewViewModel(new InvoiceReviewReadService(), new InvoiceReviewCommandService());
            _vm.ResultsChanged += OnResultsChanged;
            _vm.PropertyChanged += VmPropertyChanged;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            BuildUi();
        }

        /// <summary>
        /// Children are docked in the order they are added, and the last child, mainArea, fills
        /// what is left. Adding the action bar before the footer places the action bar at the very
        /// bottom, and adding the filter, error bar and toast after the top bar stacks them beneath
        /// it. BuildFilter also needs the date pickers that the top bar creates.
        /// </summary>
        private void BuildUi()
        {
            DockPanel root = new DockPanel { Margin = new Thickness(14), Background = FormKit.SoftBackgroundBrush() };
            Content = root;

            #region شريط الرأس
            DockPanel topBar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(topBar, Dock.Top);
            root.Children.Add(topBar);

            // يمين: فترة + تحديث
            StackPanel right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(right, Dock.Right);
            // DateField hands back the picker through out; BuildFilter later sets its range and
            // default date and hooks its change event.
            FrameworkElement fFrom = FormKit.DateField(UiStrings.SelectDateFrom(), out _dpFrom);
            fFrom.Width = 135; fFrom.Margin = new Thickness(0, 0, 10, 0);
            right.Children.Add(fFrom);
            FrameworkElement fTo = FormKit.DateField(UiStrings.SelectDateTo(), out _dpTo);
            fTo.Width = 135; fTo.Margin = new Thickness(0, 0, 10, 0);
            right.Children.Add(fTo);
            _btnRefresh = new Button
            {
                Content = UiStrings.RefreshBtn(),
                Width = 95,
                Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2)
            };
            FormKit.ApplyButtonStyle(_btnRefresh, new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)), new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8)), Brushes.White, 8);
            _btnRefresh.Click += OnRefreshClicked;
            right.Children.Add(_btnRefresh);
            topBar.Children.Add(right);

            // اليسار: الإحصائيات
            StackPanel leftStats = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(leftStats, Dock.Left);

            // These TextBlocks stay as placeholders until the first successful load.
            // OnResultsChanged then writes the totals into the same instances.
            _statCount = new TextBlock { Text = UiStrings.EmptyMarker() };
            _statTotal = new TextBlock { Text = UiStrings.EmptyMarker() };
            _statPaid = new TextBlock { Text = UiStrings.EmptyMarker() };
            _statRemaining = new TextBlock { Text = UiStrings.EmptyMarker() };

            // Under the right-to-left flow the first child of a horizontal StackPanel is
            // rightmost. Added in this order, the cards read remaining, paid, total, results from
            // the right.
            leftStats.Children.Add(StatCard(UiStrings.Remaining(), _statRemaining, UiStrings.RemainingIcon(), Color.FromRgb(0xFF, 0xF7, 0xED), Color.FromRgb(0xEA, 0x58, 0x0C)));
            leftStats.Children.Add(StatCard(UiStrings.PaidTitle(), _statPaid, UiStrings.PaidIcon(), Color.FromRgb(0xEC, 0xFD, 0xF5), Color.FromRgb(0x05, 0x96, 0x69)));
            leftStats.Children.Add(StatCard(UiStrings.AmountTotal(), _statTotal, UiStrings.TotalIcon(), Color.FromRgb(0xEE, 0xF2, 0xFF), Color.FromRgb(0x4F, 0x46, 0xE5)));
            leftStats.Children.Add(StatCard(UiStrings.Results(), _statCount, UiStrings.ResultsIcon(), Color.FromRgb(0xEF, 0xF6, 0xFF), Color.FromRgb(0x25, 0x63, 0xEB)));
            topBar.Children.Add(leftStats);
            #endregion

            // The action bar is added first so it ends up at the very bottom, with the footer just
            // above it.
            FrameworkElement actionBar = BuildActionBar();
            DockPanel.SetDock(actionBar, Dock.Bottom);
            root.Children.Add(actionBar);
            FrameworkElement footer = BuildFooter();
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            FrameworkElement filterPanel = BuildFilter();
            DockPanel.SetDock(filterPanel, Dock.Top);
            root.Children.Add(filterPanel);

            // The error bar starts collapsed. OnResultsChanged shows it when the view model
            // reports LastError, and Retry reloads with the current filters.
            _errorText = new TextBlock { Foreground = FormKit.DangerBrush(), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Button btnRetry = FormKit.OutlineActionButton(UiStrings.RetryBtn(), 110, false);
            btnRetry.Click += OnRetryClicked;
            DockPanel bar = new DockPanel();
            DockPanel.SetDock(btnRetry, Dock.Left);
            bar.Children.Add(btnRetry);
            bar.Children.Add(_errorText);
            _errorBar = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2)),
                BorderBrush = FormKit.DangerBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed,
                Child = bar
            };
            DockPanel.SetDock(_errorBar, Dock.Top);
            root.Children.Add(_errorBar);
            // The toast's root element is docked under the error bar, so every _toast.Show message
            // appears above the table.
            DockPanel.SetDock(_toast.Root, Dock.Top);
            root.Children.Add(_toast.Root);

            // The grid takes the star column and the details card the auto column. When the card
            // is collapsed, the table gets the full width.
            Grid mainArea = new Grid();
            mainArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _grid = FormKit.MakeGrid();
            _grid.IsReadOnly = true;
            // Extended selection lets delete and share act on several highlighted rows when
            // nothing is checked.
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            BuildGridColumns();
            // A double-click goes through the same permission and busy checks as the Open button.
            _grid.MouseDoubleClick += (s, e) => OpenSelectedForEdit();
            // اختيار الصف يحدّث لوحة التفاصيل.
            _grid.SelectionChanged += (s, e) =>
            {
                RefreshButtons();
                // Lines are fetched only while the panel is open. Opening it later loads them for
                // the selection at that moment.
                if (_detailsVisible) RefreshDetails();
            };
            // Sorting is done by a new query rather than on the rows already loaded; see
            // OnGridSorting.
            _grid.Sorting += OnGridSorting;

            // بطاقة الجدول + حالة فارغة
            Grid tableHost = new Grid();
            tableHost.Children.Add(_grid);
            _emptyState = FormKit.EmptyState(UiStrings.NoInvoicesYetTitle(), UiStrings.NoInvoicesYetMessage(), UiStrings.OpenNewBtn(), null);
            _emptyState.Visibility = Visibility.Collapsed;
            tableHost.Children.Add(_emptyState);
            mainArea.Children.Add(FormKit.Card(new Thickness(6), 12, tableHost));

            // Starts collapsed. ToggleDetailsPanel switches it and loads content when it is shown.
            _detailsCard = BuildDetailsCard();
            Grid.SetColumn(_detailsCard, 1);
            mainArea.Children.Add(_detailsCard);

            root.Children.Add(mainArea);
        }

        /// <summary>
        /// Builds a card with an icon circle and a title above the value. It restyles the caller's
        /// TextBlock instead of making a new one, so later writes to the field show up on the card.
        /// </summary>
        private static Border StatCard(string title, TextBlock valueBlock, string icon, Color iconBackground, Color iconForeground)
        {
            Border card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 150
            };
            DockPanel content = new DockPanel();
            Border iconCircle = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(iconBackground),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            iconCircle.Child = new TextBlock
            {
                Text = icon,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(iconForeground),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(iconCircle, Dock.Left);
            content.Children.Add(iconCircle);
            StackPanel texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock titleBlock = new TextBlock
            {
                Text = title,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
                Margin = new Thickness(0, 0, 0, 2)
            };
            // Styling the passed block here changes the field the caller keeps.
            valueBlock.FontSize = 16.5;
            valueBlock.FontWeight = FontWeights.Bold;
            valueBlock.Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
            texts.Children.Add(titleBlock);
            texts.Children.Add(valueBlock);
            content.Children.Add(texts);
            card.Child = content;
            return card;
        }
        #endregion

        #region لوحة الفلاتر
        /// <summary>
        /// Lays out the filter fields in a wrapping row, gives the date pickers their fiscal
        /// default range, and hooks every control to ApplyFiltersAsync. Handlers are attached only
        /// after the defaults are set, so building the panel starts no load.
        /// </summary>
        private FrameworkElement BuildFilter()
        {
            WrapPanel wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };

            _cmbAccount = new MelroliaAccountLookup(false, UiStrings.AccountLookupKey());
            StackPanel accountField = FormKit.FieldBase(UiStrings.Account());
            accountField.Children.Add(_cmbAccount);
            wrap.Children.Add(Fld(accountField, 180));

            wrap.Children.Add(Fld(FormKit.Field(UiStrings.CustomerName(), out _txtCustomerName), 150));

            // The caption follows the business type; the combo holds cash boxes either way, loaded
            // in ReloadFilterOptions.
            string boxCap = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible()
                ? UiStrings.WarehouseLabel()
                : UiStrings.CashBox();
            wrap.Children.Add(Fld(FormKit.ComboField(boxCap, out _cmbCashBox), 140));
            wrap.Children.Add(Fld(FormKit.ComboField(UiStrings.InvoiceType(), out _cmbType), 120));
            wrap.Children.Add(Fld(FormKit.ComboField(UiStrings.PayType(), out _cmbPayType), 100));
            wrap.Children.Add(Fld(FormKit.ComboField(UiStrings.PaidStatus(), out _cmbPaidStatus), 100));
            wrap.Children.Add(Fld(FormKit.ComboField(UiStrings.UserName(), out _cmbUser), 120));
            wrap.Children.Add(Fld(FormKit.ComboField(UiStrings.CostCenter(), out _cmbCenter), 110));
            wrap.Children.Add(Fld(FormKit.Field(UiStrings.InvoiceCode(), out _txtCode), 95));
            wrap.Children.Add(Fld(FormKit.Field(UiStrings.ReceiptNo(), out _txtReceipt), 95));

            // DisplayDateStart and DisplayDateEnd limit the calendars to the fiscal bounds. The
            // selected dates get the default sub-range.
            MelroliaReportDateGuard.FiscalDateRange defaultInvoicesRange = MelroliaReportDateGuard.GetDefaultRange(0, null);
            foreach (DatePicker dp in new[] { _dpFrom, _dpTo })
            {
                if (dp == null) continue;
                dp.DisplayDateStart = defaultInvoicesRange.FiscalStart;
                dp.DisplayDateEnd = defaultInvoicesRange.FiscalEnd;
            }
            if (_dpFrom != null) _dpFrom.SelectedDate = defaultInvoicesRange.DefaultFrom;
            if (_dpTo != null) _dpTo.SelectedDate = defaultInvoicesRange.DefaultTo;
            // مزامنة _vm.DateFrom/DateTo مع التواريخ الافتراضية.
            _vm.DateFrom = defaultInvoicesRange.DefaultFrom;
            _vm.DateTo = defaultInvoicesRange.DefaultTo;
            // Hooked only after SelectedDate is assigned above, so the defaults do not trigger
            // ApplyFiltersAsync.
            if (_dpFrom != null) _dpFrom.SelectedDateChanged += OnDateFromChanged;
            if (_dpTo != null) _dpTo.SelectedDateChanged += OnDateToChanged;
            // Each combo shows Name and yields the Id as SelectedValue, which ApplyFiltersAsync
            // reads as an int.
            foreach (ComboBox cmb in new[] { _cmbUser, _cmbType, _cmbPayType, _cmbPaidStatus, _cmbCenter, _cmbCashBox })
            {
                cmb.DisplayMemberPath = UiStrings.NameMember();
                cmb.SelectedValuePath = UiStrings.IdMember();
                cmb.SelectionChanged += OnComboChanged;
            }
            _cmbAccount.SelectionChanged += OnAccountChanged;
            _cmbAccount.QuickAddRequested += QuickAddAccount;
            // Example: typing three characters 100 ms apart restarts the timer three times, and a
            // single search runs 300 ms after the last one.
            _textDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _textDebounce.Tick += OnDebounceTick;
            foreach (TextBox txt in new[] { _txtCode, _txtReceipt, _txtCustomerName })
            {
                txt.TextChanged += OnFilterTextChanged;
                txt.PreviewKeyDown += OnFilterKeyDown;
            }

            return wrap;
        }

        /// <summary>
        /// Sets the given width and a 10-unit trailing margin on the element and returns the same
        /// instance, so calls can be nested inside Children.Add.
        /// </summary>
        internal static FrameworkElement Fld(FrameworkElement element, double width)
        {
            element.Width = width;
            element.Margin = new Thickness(0, 0, 10, 0);
            return element;
        }

        /// <summary>
        /// Defines the result columns. Sorting is switched on only for columns whose SortMemberPath
        /// is a SortMap key, and the arrow on the date column shows the view model's starting
        /// direction. The grid is then bound to the view model's row collection.
        /// </summary>
        private void BuildGridColumns()
        {
            FormKit.AddRoleColumn(_grid, UiStrings.RowNumberPath(), UiStrings.NoHeader(), MelroliaColumnRole.Number, 40);
            _grid.Columns.Add(SelectColumn());
            FormKit.AddRoleColumn(_grid, UiStrings.InvoiceCodePath(), UiStrings.InvoiceCode(), MelroliaColumnRole.Code);
            FormKit.AddRoleColumn(_grid, UiStrings.InvoiceDatePath(), UiStrings.InvoiceDate(), MelroliaColumnRole.Date);
            FormKit.AddRoleColumn(_grid, UiStrings.InvoiceTypeNamePath(), UiStrings.InvoiceKind(), MelroliaColumnRole.Status);
            FormKit.AddRoleColumn(_grid, UiStrings.PayTypeNamePath(), UiStrings.PayTypeHeader(), MelroliaColumnRole.Status);
            FormKit.AddRoleColumn(_grid, UiStrings.AccountNamePath(), UiStrings.Account(), MelroliaColumnRole.PrimaryText);
            FormKit.AddRoleColumn(_grid, UiStrings.TotalAmountPath(), UiStrings.ItemCodeHeader(), MelroliaColumnRole.Amount, 0, UiStrings.AmountFormat());
            FormKit.AddRoleColumn(_grid, UiStrings.PaidAmountPath(), UiStrings.Paid(), MelroliaColumnRole.Amount, 0, UiStrings.AmountFormat());
            FormKit.AddRoleColumn(_grid, UiStrings.RemainingAmountPath(), UiStrings.Remaining(), MelroliaColumnRole.Amount, 0, UiStrings.AmountFormat());
            FormKit.AddRoleColumn(_grid, UiStrings.PaidStatusNamePath(), UiStrings.PaidStatus(), MelroliaColumnRole.Status);
            FormKit.AddRoleColumn(_grid, UiStrings.CashBoxNamePath(), UiStrings.CashBoxHeader(), MelroliaColumnRole.ShortText, 110);
            FormKit.AddRoleColumn(_grid, UiStrings.UserNamePath(), UiStrings.UserName(), MelroliaColumnRole.ShortText, 100);
            FormKit.AddRoleColumn(_grid, UiStrings.ReceiptNoPath(), UiStrings.ReceiptNo(), MelroliaColumnRole.Code);
            FormKit.AddRoleColumn(_grid, UiStrings.RegHeadCodePath(), UiStrings.RegHeadCode(), MelroliaColumnRole.Code);
            FormKit.AddRoleColumn(_grid, UiStrings.OriginInvoiceCodePath(), UiStrings.OriginInvoiceCode(), MelroliaColumnRole.Code);
            FormKit.AddRoleColumn(_grid, UiStrings.CurrencyCodePath(), UiStrings.CurrencyCode(), MelroliaColumnRole.Status);
            FormKit.AddRoleColumn(_grid, UiStrings.FiscalClosedPath(), UiStrings.FiscalClosedHeader(), MelroliaColumnRole.Status);
            // Columns without a mapped sort field, including the select column, get CanUserSort
            // false, so OnGridSorting sees only mappable columns.
            foreach (DataGridColumn c in _grid.Columns)
                c.CanUserSort = c.SortMemberPath != null && SortMap.ContainsKey(c.SortMemberPath);
            foreach (DataGridColumn c in _grid.Columns)
            {
                // Only the first column whose path is the date path gets the initial arrow; the
                // loop stops there.
                if (string.Equals(c.SortMemberPath, UiStrings.InvoiceDatePath(), StringComparison.Ordinal))
                {
                    c.SortDirection = _vm.SortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending;
                    break;
                }
            }
            _grid.ItemsSource = _vm.Rows;
        }

        // عمود اختيار موحّد
        private DataGridTemplateColumn SelectColumn()
        {
            FrameworkElementFactory check = new FrameworkElementFactory(typeof(CheckBox));
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(UiStrings.IsTasdedProperty()) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            check.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            check.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            check.SetValue(ToolTipProperty, UiStrings.SelectInvoiceTooltip());
            // حفظ الاختيار فوراً عند النقر.
            check.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) =>
            {
                CheckBox currCheck = s as CheckBox;
                // Ignores clicks whose DataContext is not a result row; an indeterminate state is
                // stored as false.
                if (currCheck?.DataContext is InvoiceReviewRow item)
                    item.IsTasded = currCheck.IsChecked.GetValueOrDefault();
            }));
            // Fixed 65-wide and never sortable, since checking is not a server sort field.
            return new DataGridTemplateColumn
            {
                Header = UiStrings.SelectHeader(),
                Width = new DataGridLength(65),
                CellTemplate = new DataTemplate { VisualTree = check },
                HeaderStyle = FormKit.HeaderTextStyle(),
                CanUserSort = false
            };
        }
        #endregion

        #region شريط الفوتير
        /// <summary>
        /// The page-sum text is docked right and the pager left. The status text is added last, so
        /// it fills and centres in the space between.
        /// </summary>
        private FrameworkElement BuildFooter()
        {
            DockPanel footer = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };

            _footerText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(_footerText, Dock.Right);
            footer.Children.Add(_footerText);

            StackPanel pager = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            DockPanel.SetDock(pager, Dock.Left);
            // OnResultsChanged enables the four pager buttons from the page index and page count
            // after each load.
            _btnFirst = PagerButton(UiStrings.FirstPageBtn(), UiStrings.FirstPageTooltip());
            _btnPrev = PagerButton(UiStrings.PrevPageBtn(), UiStrings.PrevPageTooltip());
            _btnNext = PagerButton(UiStrings.NextPageBtn(), UiStrings.NextPageTooltip());
            _btnLast = PagerButton(UiStrings.LastPageBtn(), UiStrings.LastPageTooltip());
            _btnFirst.Click += OnFirstPageClicked;
            _btnPrev.Click += OnPrevPageClicked;
            _btnNext.Click += OnNextPageClicked;
            _btnLast.Click += OnLastPageClicked;
            _pageInfo = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            pager.Children.Add(_btnFirst);
            pager.Children.Add(_btnPrev);
            pager.Children.Add(_pageInfo);
            pager.Children.Add(_btnNext);
            pager.Children.Add(_btnLast);
            footer.Children.Add(pager);

            _statusText = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            footer.Children.Add(_statusText);
            return footer;
        }

        /// <summary>
        /// Makes a 42-wide outline button with a tooltip and small side margins for the pager.
        /// </summary>
        private static Button PagerButton(string text, string tip)
        {
            Button b = FormKit.OutlineActionButton(text, 42, false);
            b.ToolTip = tip;
            b.Margin = new Thickness(2, 0, 2, 0);
            return b;
        }
        #endregion

        #region شريط الإجراءات
        /// <summary>
        /// Three columns: auto, star, auto. Column 0 is the rightmost under the right-to-left flow
        /// and holds delete and close. The star column centres the New button, and column 2 holds
        /// the row actions. RefreshButtons sets the enabled state of the buttons kept in fields.
        /// </summary>
        private FrameworkElement BuildActionBar()
        {
            Grid actionBar = new Grid { Margin = new Thickness(0, 6, 0, 12) };
            actionBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // يمين: الحذف + الإغلاق.
            StackPanel leftGroup = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _btnDelete = FormKit.OutlineActionButton(UiStrings.DeleteBtn(), 80, true);
            _btnDelete.Height = 36;
            // DeleteSelectedAsync catches and reports its own failures, so awaiting it in an async
            // lambda does not throw into the dispatcher for the delete call itself.
            _btnDelete.Click += async (s, e) => await DeleteSelectedAsync();
            Button btnClose = FormKit.OutlineActionButton(UiStrings.CloseBtn(), 80, false);
            btnClose.Height = 36;
            btnClose.Click += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);
            leftGroup.Children.Add(_btnDelete);
            leftGroup.Children.Add(Gap(8));
            leftGroup.Children.Add(btnClose);
            Grid.SetColumn(leftGroup, 0);
            actionBar.Children.Add(leftGroup);

            // وسط: زر جديد كبير.
            _btnNew = new Button
            {
                Content = UiStrings.NewInvoiceBtn(),
                Width = 130,
                Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            FormKit.ApplyButtonStyle(_btnNew, new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)), new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8)), Brushes.White, 8);
            _btnNew.Click += (s, e) => AddNew();
            Grid.SetColumn(_btnNew, 1);
            actionBar.Children.Add(_btnNew);

            // يسار: فتح + تسديد + طباعة + واتساب + تفاصيل + تصدير + دليل.
            StackPanel rightGroup = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            _btnOpen = FormKit.OutlineActionButton(UiStrings.OpenInvoiceBtn(), 100, false);
            _btnOpen.Height = 36;
            _btnOpen.ToolTip = UiStrings.OpenInvoiceTooltip();
            _btnOpen.Click += (s, e) => OpenSelectedForEdit();
            _btnSettle = FormKit.OutlineActionButton(UiStrings.SettleSelectedBtn(), 105, false);
            _btnSettle.Height = 36;
            _btnSettle.ToolTip = UiStrings.SettleSelectedTooltip();
            _btnSettle.Click += async (s, e) => await SettleSelectedAsync();
            _btnPrint = FormKit.OutlineActionButton(UiStrings.PrintSelectedBtn(), 105, false);
            _btnPrint.Height = 36;
            _btnPrint.ToolTip = UiStrings.PrintSelectedTooltip();
            _btnPrint.Click += (s, e) => PrintSelected();
            _btnWhatsApp = FormKit.OutlineActionButton(UiStrings.WhatsAppBtn(), 85, false);
            _btnWhatsApp.Height = 36;
            _btnWhatsApp.ToolTip = UiStrings.WhatsAppTooltip();
            _btnWhatsApp.Click += (s, e) => ShareViaWhatsApp();
            _btnDetails = FormKit.OutlineActionButton(UiStrings.DetailsBtn(), 85, false);
            _btnDetails.Height = 36;
            _btnDetails.ToolTip = UiStrings.DetailsTooltip();
            _btnDetails.Click += (s, e) => ToggleDetailsPanel();
            _btnExport = FormKit.OutlineActionButton(UiStrings.ExportBtn(), 85, false);
            _btnExport.Height = 36;
            // A click on Export opens this menu instead of exporting. Each item passes its range
            // to ExportAsync, which offers it as the preselected choice in the export dialog.
            ContextMenu exportMenu = new ContextMenu { FlowDirection = FlowDirection.RightToLeft };
            MenuItem miCurrentPage = new MenuItem { Header = UiStrings.ExportCurrentPageMenu() };
            miCurrentPage.Click += async (s, e) => await ExportAsync(MelroliaExportRange.CurrentPage);
            MenuItem miAllMatches = new MenuItem { Header = UiStrings.ExportAllMatchesMenu() };
            miAllMatches.Click += async (s, e) => await ExportAsync(MelroliaExportRange.AllMatches);
            MenuItem miChecked = new MenuItem { Header = UiStrings.ExportCheckedMenu() };
            miChecked.Click += async (s, e) => await ExportAsync(MelroliaExportRange.Checked);
            exportMenu.Items.Add(miCurrentPage);
            exportMenu.Items.Add(miAllMatches);
            exportMenu.Items.Add(miChecked);
            _btnExport.ContextMenu = exportMenu;
            // Setting PlacementTarget makes the menu open at the button, as for a right-click.
            _btnExport.Click += (s, e) => { exportMenu.PlacementTarget = _btnExport; exportMenu.IsOpen = true; };
            // The guide button opens the screen guide for the same screen key used for permissions
            // and error logs.
            Button guide = MelroliaScreenGuideWindow.CreateGuideButton(UiStrings.GuideModuleName(), UiStrings.GuideScreenTitle(), () => MelroliaScreenGuideWindow.ShowForKey(UiStrings.InvoiceReviewScreenKey(), this), 36);
            rightGroup.Children.Add(_btnOpen);
            rightGroup.Children.Add(Gap(6));
            rightGroup.Children.Add(_btnSettle);
            rightGroup.Children.Add(Gap(6));
            rightGroup.Children.Add(_btnPrint);
            rightGroup.Children.Add(Gap(6));
            rightGroup.Children.Add(_btnWhatsApp);
            rightGroup.Children.Add(Gap(6));
            rightGroup.Children.Add(_btnDetails);
            rightGroup.Children.Add(Gap(6));
            rightGroup.Children.Add(_btnExport);
            rightGroup.Children.Add(Gap(6));
            rightGroup.Children.Add(guide);
            Grid.SetColumn(rightGroup, 2);
            actionBar.Children.Add(rightGroup);

            return actionBar;
        }

        private static FrameworkElement Gap(double width) => new Border { Width = width };
        #endregion

        #region الواجهة العامة
        /// <summary>
        /// Re-reads the permission record and re-applies the button states at once. Without this,
        /// PR keeps the record fetched on first use.
        /// </summary>
        public void RefreshPermissions()
        {
            _pr = PermissionService.For(UiStrings.InvoiceReviewScreenKey());
            RefreshButtons();
        }

        /// <summary>
        /// Only stores the value. ReloadFilterOptions applies it, so call this before
        /// InitializeAsync. A negative value selects "All" and clears the paid-status filter.
        /// </summary>
        public void SetPendingPaidStatus(int paidStatus)
        {
            _pendingPaidStatus = paidStatus;
        }

        /// <summary>
        /// async void entry point for the host. It runs the account lookup on a worker thread, and
        /// ReloadFilterOptions then makes the same call with the same argument on the UI thread
        /// while filling the combos. It then loads the first page. Any failure is reported through
        /// MelroliaUiGuard rather than thrown.
        /// </summary>
        public async void InitializeAsync()
        {
            try
            {
                await Task.Run(() => MelroliaLookupCacheService.GetInvoiceAccountsUnfiltered(false));
                ReloadFilterOptions();
                await LoadRowsAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MessageTexts.InitializeErrorTitle(), MessageTexts.ReloadHint(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Reloads with the filters, sort and page index already in the view model; it does not
        /// re-read the controls or go back to page one.
        /// </summary>
        public async void RefreshDataAsync()
        {
            try
            {
                await LoadRowsAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MessageTexts.RefreshErrorTitle(), MessageTexts.ReloadHint(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Empties both checked collections first, then unchecks every visible row. Each uncheck
        /// reaches OnRowPropertyChanged, which removes ids that are already gone. A reload follows
        /// so the page and footer reflect the cleared state.
        /// </summary>
        public async void ClearSelectionAsync()
        {
            try
            {
                _vm.TasdedIds.Clear();
                _vm.CheckedRows.Clear();
                foreach (InvoiceReviewRow row in _vm.Rows)
                    row.IsTasded = false;
                await LoadRowsAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MessageTexts.ClearSelectionErrorTitle(), MessageTexts.ReloadHint(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }
        #endregion

        #region قوائم الفلاتر
        /// <summary>
        /// Fills every filter list and resets the selections with change events suppressed; the
        /// finally clears the flag even if a step throws. Users, cost centres and cash boxes put
        /// "All" at id 0, because their real ids are positive. Type, pay type and paid status put
        /// "All" at -1, because 0 is a real value there. ApplyFiltersAsync relies on this split.
        /// </summary>
        private void ReloadFilterOptions()
        {
            _suppressFilterEvents = true;
            try
            {
                try
                {
                    // A failed account lookup is logged and toasted, and the remaining lists still
                    // load.
                    _cmbAccount.SetSource(MelroliaLookupCacheService.GetInvoiceAccountsUnfiltered(false));
                }
                catch (Exception ex) { ReportLookupError(ex, UiStrings.AccountsLookupContext()); }
                // Clears the account selection, so a reload always starts without an account
                // filter.
                _cmbAccount.Clear();

                List<ItemEditorLookupItem> usersItems = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = 0, Name = UiStrings.AllUsers() } };
                usersItems.AddRange(LoadLookup(UiStrings.UsersLookupSql()));
                _cmbUser.ItemsSource = usersItems; _cmbUser.SelectedValue = 0; EnableComboTextSearch(_cmbUser);
                // The same business-type checks also show or hide the landed-cost and installments
                // buttons in the details panel, so a reload keeps them in step.
                bool invWhVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
                bool instVisible = MelroliaBusinessTypeService.IsInstallmentsVisible();
                if (_aLandedCost != null) _aLandedCost.Visibility = invWhVisible ? Visibility.Visible : Visibility.Collapsed;
                if (_aInstallments != null) _aInstallments.Visibility = instVisible ? Visibility.Visible : Visibility.Collapsed;

                // Types 0 to 3 are always offered. Types 4 and 5 are offered only when inventory
                // and warehouses are visible.
                List<ItemEditorLookupItem> typesItems = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = -1, Name = UiStrings.AllTypes() } };
                foreach (int tp in new[] { 0, 1, 2, 3, 4, 5 })
                    if (invWhVisible || (tp != 4 && tp != 5))
                        typesItems.Add(new ItemEditorLookupItem { Id = tp, Name = InvoiceTypePolicy.GetTypeName(tp) });
                _cmbType.ItemsSource = typesItems; _cmbType.SelectedValue = -1;

                List<ItemEditorLookupItem> payItems = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = -1, Name = UiStrings.All() } };
                // Pay types 0, 1 and 2, with names taken from InvoiceTypePolicy.
                for (int tp = 0; tp <= 2; tp++) payItems.Add(new ItemEditorLookupItem { Id = tp, Name = InvoiceTypePolicy.GetPayTypeName(tp) });
                _cmbPayType.ItemsSource = payItems;
                _cmbPayType.SelectedValue = -1;

                // Listed in display order rather than id order; each entry keeps its own id, 0 to
                // 4, and -1 means "All".
                _cmbPaidStatus.ItemsSource = new List<ItemEditorLookupItem> {
                    new ItemEditorLookupItem { Id = -1, Name = UiStrings.All() },
                    new ItemEditorLookupItem { Id = 3, Name = UiStrings.FullyPaidInvStatus() },
                    new ItemEditorLookupItem { Id = 1, Name = UiStrings.InvStatusPaid() },
                    new ItemEditorLookupItem { Id = 4, Name = UiStrings.InvStatusOverPaid() },
                    new ItemEditorLookupItem { Id = 2, Name = UiStrings.InvStatusPartial() },
                    new ItemEditorLookupItem { Id = 0, Name = UiStrings.InvStatusRemaining() }};
                _cmbPaidStatus.SelectedValue = -1;

                List<ItemEditorLookupItem> centerItems = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = 0, Name = UiStrings.AllCostCenters() } };
                centerItems.AddRange(LoadLookup(UiStrings.CostCentersLookupSql()));
                _cmbCenter.ItemsSource = centerItems;
                // When ApplyToWpfCombo returns false, the combo is set to "All" and typed search
                // is enabled. Otherwise the scope helper has already decided the selection.
                // Because events are suppressed, the resulting centre is written to the view model
                // directly: selected 7 stays 7 after EnforceNullable, and "All" (0) is passed as
                // null.
                if (!MelroliaCostCenterScope.ApplyToWpfCombo<ItemEditorLookupItem>(_cmbCenter, x => x.Id, UiStrings.CostCenterScopeContext())) { _cmbCenter.SelectedValue = 0; EnableComboTextSearch(_cmbCenter); }
                int centerId = _cmbCenter.SelectedValue is int selectedCenter ? selectedCenter : 0;
                _vm.CenterId = MelroliaCostCenterScope.EnforceNullable(centerId > 0 ? centerId : (int?)null, UiStrings.CostCenterScopeContext());

                // Cash boxes come from the account class's lookup table. A missing id defaults to
                // 0, which is the same as "All".
                List<ItemEditorLookupItem> cashItems = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = 0, Name = UiStrings.AllCashBoxes() } };
                try
                {
                    AppAccount acc = new AppAccount();
                    acc.Data_Get_LkpAcc_CashBox(false);
                    foreach (DataRow r in acc.Dt_Get_LkpCashBox.Rows)
                        cashItems.Add(new ItemEditorLookupItem { Id = FormKit.SafeInt(r, UiStrings.AccountIdColumn(), 0), Name = FormKit.SafeStr(r, UiStrings.AccountNamePath(), UiStrings.EmptyValueText()) });
                }
                catch (Exception ex) { ReportLookupError(ex, UiStrings.CashBoxesLookupContext()); }
                _cmbCashBox.ItemsSource = cashItems; _cmbCashBox.SelectedValue = 0; EnableComboTextSearch(_cmbCashBox);

                // Example: SetPendingPaidStatus(2) selects the partial entry and filters on 2,
                // while -1 selects "All" with a null filter. The value is then reset so later
                // reloads do not apply it again.
                if (_pendingPaidStatus != int.MinValue)
                {
                    _cmbPaidStatus.SelectedValue = _pendingPaidStatus;
                    _vm.PaidStatus = _pendingPaidStatus < 0 ? (int?)null : _pendingPaidStatus;
                    _pendingPaidStatus = int.MinValue;
                }
            }
            finally { _suppressFilterEvents = false; }
        }

        /// <summary>
        /// Runs a lookup statement and maps its Id and Name columns. On failure it reports the
        /// error and returns the rows gathered so far, often none, so the caller's "All" entry
        /// still stands alone.
        /// </summary>
        private List<ItemEditorLookupItem> LoadLookup(string statement)
        {
            List<ItemEditorLookupItem> items = new List<ItemEditorLookupItem>();
            try
            {
                DataTable dt = new DataTable();
                _db.GetData(statement, null, dt);
                foreach (DataRow r in dt.Rows)
                    items.Add(new ItemEditorLookupItem { Id = FormKit.SafeInt(r, UiStrings.IdMember(), 0), Name = FormKit.SafeStr(r, UiStrings.NameMember(), UiStrings.EmptyValueText()) });
            }
            catch (Exception ex) { ReportLookupError(ex, UiStrings.LookupListContext()); }
            return items;
        }

        /// <summary>
        /// Logs with the lookup context and shows a short failure toast. Nothing is rethrown, so
        /// filter loading continues.
        /// </summary>
        private void ReportLookupError(Exception ex, string context)
        {
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, UiStrings.LookupErrorPrefix() + context, UiStrings.InvoiceReviewScreenKey(), null, UiStrings.LookupErrorAction(), null, null, null, MelroliaErrorSeverity.Error);
            _toast.Show(UiStrings.LookupFailedToast(), false);
        }

        /// <summary>
        /// Opens the modal quick-add dialog seeded with the typed text. It returns without changes
        /// if the dialog is cancelled or yields no positive id. Otherwise it reloads accounts with
        /// the true argument, selects the new account and applies the filters at once. Errors are
        /// logged and toasted, since this is async void.
        /// </summary>
        private async void QuickAddAccount(string typedText)
        {
            try
            {
                int createdId;
                using (FrmAccountQuickAddNew dlg = new FrmAccountQuickAddNew(null, null, typedText ?? string.Empty, false, null, 0, null))
                {
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || dlg.CreatedAccountId <= 0) return;
                    createdId = dlg.CreatedAccountId;
                }
                _cmbAccount.RefreshAndSelect(MelroliaLookupCacheService.GetInvoiceAccountsUnfiltered(true), createdId);
                await ApplyFiltersAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, MessageTexts.QuickAddErrorTitle(), UiStrings.InvoiceReviewScreenKey(), null, MessageTexts.QuickAddErrorAction(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.QuickAddFailed(), false);
            }
        }

        /// <summary>
        /// Turns a combo into an editable, type-to-filter list. The Tag marker, or a combo that is
        /// already editable, makes repeat calls from later ReloadFilterOptions runs return early,
        /// so handlers are never attached twice. isUpdatingText is captured per combo and blocks
        /// the filter while the code itself writes the text.
        /// </summary>
        private static void EnableComboTextSearch(ComboBox combo)
        {
            if (combo == null) return;
            if (Equals(combo.Tag, UiStrings.TextSearchTag()) || combo.IsEditable) return;
            combo.Tag = UiStrings.TextSearchTag();
            combo.IsEditable = true;
            combo.IsTextSearchEnabled = false;
            combo.StaysOpenOnEdit = true;
            bool isUpdatingText = false;

            // Opens the dropdown only if the combo still has keyboard focus and is not being
            // updated by code. If WPF refuses to open it at that moment, the
            // InvalidOperationException is ignored.
            Action openDropDown = () =>
            {
                if (combo.IsKeyboardFocusWithin && !combo.IsDropDownOpen && !isUpdatingText)
                {
                    try { combo.IsDropDownOpen = true; }
                    catch (InvalidOperationException) { }
                }
            };

            combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) =>
            {
                if (isUpdatingText) return;
                if (!combo.IsKeyboardFocusWithin) return;
                // Text equal to the selected item's name comes from a selection, not from typing,
                // so the list is left unfiltered.
                if (combo.SelectedItem is ItemEditorLookupItem selected && string.Equals(selected.Name, combo.Text, StringComparison.Ordinal)) return;
                string term = (combo.Text ?? string.Empty).Trim();
                // Filters the items' default collection view. An empty term removes the filter;
                // otherwise the match is a case-insensitive substring, so typing "box" keeps items
                // whose Name contains "Box" or "box".
                ICollectionView view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (view == null) return;
                view.Filter = term.Length == 0
                    ? null
                    : new Predicate<object>(o => o is ItemEditorLookupItem item && item.Name != null && item.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
                // Opening is queued at Background priority, so it runs after the current text
                // change has been processed.
                if (!combo.IsDropDownOpen)
                    combo.Dispatcher.BeginInvoke(openDropDown, DispatcherPriority.Background);
            }));

            // When the list closes, the filter is removed so the full list shows next time. The
            // text is then reset to the selected item's name under the guard, so that write does
            // not filter again.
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
        #endregion

        #region البحث والتحميل
        // إعادة تصفية/بحث عند تغيير الفلاتر (مع إعادة الضبط للصفحة الأولى).
        private async Task ApplyFiltersAsync()
        {
            if (_suppressFilterEvents) return;
            _vm.DateFrom = _dpFrom.SelectedDate;
            _vm.DateTo = _dpTo.SelectedDate;
            int accountId = _cmbAccount.SelectedAccountId;
            _vm.AccountId = accountId <= 0 ? (int?)null : accountId;
            int cashBoxId = _cmbCashBox.SelectedValue is int cashBoxValue ? cashBoxValue : 0;
            _vm.CashBoxId = cashBoxId <= 0 ? (int?)null : cashBoxId;
            int userId = _cmbUser.SelectedValue is int userValue ? userValue : 0;
            _vm.UserId = userId <= 0 ? (int?)null : userId;
            int invoiceType = _cmbType.SelectedValue is int typeValue ? typeValue : -1;
            _vm.InvoiceType = invoiceType < 0 ? (int?)null : invoiceType;
            int payType = _cmbPayType.SelectedValue is int payValue ? payValue : -1;
            _vm.PayType = payType < 0 ? (int?)null : payType;
            int paidStatus = _cmbPaidStatus.SelectedValue is int paidValue ? paidValue : -1;
            _vm.PaidStatus = paidStatus < 0 ? (int?)null : paidStatus;
            int centerId = _cmbCenter.SelectedValue is int centerValue ? centerValue : 0;
            _vm.CenterId = MelroliaCostCenterScope.EnforceNullable(centerId <= 0 ? (int?)null : centerId, UiStrings.CostCenterScopeContext());
            _vm.InvoiceCode = (_txtCode.Text ?? UiStrings.EmptyValueText()).Trim();
            _vm.ReceiptNo = (_txtReceipt.Text ?? UiStrings.EmptyValueText()).Trim();
            _vm.CustomerName = (_txtCustomerName.Text ?? UiStrings.EmptyValueText()).Trim();
            _vm.PageIndex = 0;
            await LoadRowsAsync();
        }

        /// <summary>
        /// Handled is set first so the DataGrid does not reorder the loaded page itself; the order
        /// comes from the new query. Clicking the active column flips the direction, and another
        /// column starts descending. Example: two clicks on the total column give descending, then
        /// ascending.
        /// </summary>
        private async void OnGridSorting(object sender, DataGridSortingEventArgs e)
        {
            try
            {
                e.Handled = true;
                string member = e.Column.SortMemberPath ?? UiStrings.EmptyValueText();
                // Unmapped columns are ignored; BuildGridColumns already disables sorting on them.
                if (!SortMap.TryGetValue(member, out string sortField)) return;
                if (string.Equals(_vm.SortField, sortField, StringComparison.Ordinal))
                    _vm.SortDescending = !_vm.SortDescending;
                else
                {
                    _vm.SortField = sortField;
                    _vm.SortDescending = true;
                }
                // All arrows are cleared before the clicked column gets one, so only one column
                // shows a direction. The page is reset because the earlier page index means
                // something else under a new order.
                foreach (DataGridColumn c in _grid.Columns)
                    c.SortDirection = null;
                e.Column.SortDirection = _vm.SortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending;
                _vm.PageIndex = 0;
                await LoadRowsAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MessageTexts.SortErrorTitle(), MessageTexts.ReloadHint(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Clamps the requested index into 0..PageCount-1. With 5 pages, int.MaxValue becomes 4 and
        /// -1 becomes 0; with no pages, the last page is 0.
        /// </summary>
        private async Task GoToPageAsync(int pageIndex)
        {
            int lastPage = Math.Max(0, _vm.PageCount - 1);
            _vm.PageIndex = Math.Max(0, Math.Min(pageIndex, lastPage));
            await LoadRowsAsync();
        }

        /// <summary>
        /// Shows the loading text and hands the permission record to the view model's page load.
        /// The text is replaced in OnResultsChanged.
        /// </summary>
        private async Task LoadRowsAsync()
        {
            _statusText.Text = UiStrings.LoadingText();
            await _vm.LoadPageAsync(PR);
        }

        /// <summary>
        /// On error, shows LastError in the error bar and leaves the stats, grid and pager as they
        /// were. Otherwise it writes the totals over all matches, the one-based page label, the
        /// empty-state switch and the pager states. Example: PageIndex 2 of 5 reads as page 3 of 5.
        /// With 0 pages both first and last are true, so every pager button is disabled.
        /// </summary>
        private void OnResultsChanged()
        {
            if (!string.IsNullOrEmpty(_vm.LastError))
            {
                _errorText.Text = _vm.LastError;
                _errorBar.Visibility = Visibility.Visible;
                _statusText.Text = UiStrings.EmptyValueText();
                return;
            }
            _errorBar.Visibility = Visibility.Collapsed;
            _statCount.Text = _vm.Totals.MatchingCount.ToString(UiStrings.CountFormat());
            _statTotal.Text = _vm.Totals.TotalAmountSum.ToString(UiStrings.AmountFormat());
            _statPaid.Text = _vm.Totals.PaidSum.ToString(UiStrings.AmountFormat());
            _statRemaining.Text = _vm.Totals.RemainingSum.ToString(UiStrings.AmountFormat());
            _pageInfo.Text = UiStrings.PagePrefix() + (_vm.PageIndex + 1).ToString(UiStrings.CountFormat()) + UiStrings.OfSeparator() + _vm.PageCount.ToString(UiStrings.CountFormat());
            _statusText.Text = _vm.TotalCount == 0 ? UiStrings.NoResultsText() : UiStrings.EmptyValueText();
            bool hasRows = _vm.TotalCount > 0;
            _grid.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            if (_emptyState != null)
                _emptyState.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            bool onFirst = _vm.PageIndex <= 0;
            bool onLast = _vm.PageIndex >= _vm.PageCount - 1;
            _btnFirst.IsEnabled = !onFirst;
            _btnPrev.IsEnabled = !onFirst;
            _btnNext.IsEnabled = !onLast;
            _btnLast.IsEnabled = !onLast;
            // Unsubscribing before subscribing keeps a single handler when the same row objects
            // come back in a later result.
            foreach (InvoiceReviewRow row in _vm.Rows)
            {
                row.PropertyChanged -= OnRowPropertyChanged;
                row.PropertyChanged += OnRowPropertyChanged;
            }
            UpdateFooter();
            RefreshButtons();
        }

        /// <summary>
        /// Reacts only to IsTasded. It adds or removes the invoice id in TasdedIds and its DTO in
        /// CheckedRows, keyed by id. Apart from ClearSelectionAsync and a successful delete,
        /// nothing in this control clears them on paging or filtering, so checks carry over to bulk
        /// actions.
        /// </summary>
        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != UiStrings.IsTasdedProperty()) return;
            InvoiceReviewRow row = sender as InvoiceReviewRow;
            if (row == null) return;
            if (row.IsTasded)
            {
                _vm.TasdedIds.Add(row.Dto.InvoiceId);
                _vm.CheckedRows[row.Dto.InvoiceId] = row.Dto;
            }
            else
            {
                _vm.TasdedIds.Remove(row.Dto.InvoiceId);
                _vm.CheckedRows.Remove(row.Dto.InvoiceId);
            }
            UpdateFooter();
            RefreshButtons();
        }

        /// <summary>
        /// Sums only the rows of the current page: three rows of 100, 50 and 25 show a total of
        /// 175. The checked count, which may include other pages, is added only when at least one
        /// invoice is checked.
        /// </summary>
        private void UpdateFooter()
        {
            string text = UiStrings.FooterRowsPrefix() + _vm.Rows.Count.ToString(UiStrings.CountFormat())
                + UiStrings.FooterTotalPart() + _vm.Rows.Sum(r => r.TotalAmount).ToString(UiStrings.AmountFormat())
                + UiStrings.FooterRemainingPart() + _vm.Rows.Sum(r => r.RemainingAmount).ToString(UiStrings.AmountFormat());
            if (_vm.TasdedIds.Count > 0)
                text = text + UiStrings.FooterCheckedPrefix() + _vm.TasdedIds.Count.ToString(UiStrings.CountFormat()) + UiStrings.FooterCheckedSuffix();
            _footerText.Text = text;
        }
        #endregion

        #region لوحة التفاصيل
        /// <summary>
        /// Builds the 420-wide side panel. From the top come the title and close button, the link
        /// buttons, a status line, the header facts, the lines summary, and finally the lines grid,
        /// which fills the rest. The card starts collapsed.
        /// </summary>
        private Border BuildDetailsCard()
        {
            DockPanel stack = new DockPanel { Width = 420 };

            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(header, Dock.Top);
            header.Children.Add(new TextBlock
            {
                Text = UiStrings.InvoiceDetailsTitle(),
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = VerticalAlignment.Center
            });
            Button btnClose = FormKit.OutlineActionButton(UiStrings.CloseGlyph(), 34, false);
            btnClose.ToolTip = UiStrings.CloseDetailsTooltip();
            btnClose.Click += (s, e) => ToggleDetailsPanel();
            DockPanel.SetDock(btnClose, Dock.Left);
            header.Children.Add(btnClose);
            stack.Children.Add(header);

            WrapPanel linksPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            Button btnOpen = FormKit.OutlineActionButton(UiStrings.OpenInvoiceBtn(), 100, false);
            btnOpen.Click += (s, e) => OpenSelectedForEdit();
            Button btnSettlement = FormKit.OutlineActionButton(UiStrings.SettlementLinkBtn(), 110, false);
            btnSettlement.ToolTip = UiStrings.SettlementLinkTooltip();
            btnSettlement.Click += (s, e) => OpenSettlementForSelected();
            Button btnCopyCode = FormKit.OutlineActionButton(UiStrings.CopyCodeBtn(), 90, false);
            btnCopyCode.Click += (s, e) => CopyToClipboard(SelectedRow != null ? SelectedRow.InvoiceCode : null, UiStrings.InvoiceCode());
            _aJournal = FormKit.OutlineActionButton(UiStrings.JournalBtn(), 95, false);
            _aJournal.ToolTip = UiStrings.JournalTooltip();
            _aJournal.Click += (s, e) => OpenJournalForSelected();
            _aInstallments = FormKit.OutlineActionButton(UiStrings.InstallmentsBtn(), 105, false);
            _aInstallments.ToolTip = UiStrings.InstallmentsTooltip();
            // The visibility follows the business type at build time; ReloadFilterOptions
            // re-applies it, and ShowDetailsHeader sets the enabled state per row.
            _aInstallments.Visibility = MelroliaBusinessTypeService.IsInstallmentsVisible() ? Visibility.Visible : Visibility.Collapsed;
            _aInstallments.Click += (s, e) => OpenInstallmentsForSelected();
            _aLandedCost = FormKit.OutlineActionButton(UiStrings.LandedCostBtn(), 105, false);
            _aLandedCost.ToolTip = UiStrings.LandedCostTooltip();
            _aLandedCost.Visibility = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible() ? Visibility.Visible : Visibility.Collapsed;
            _aLandedCost.Click += (s, e) => OpenLandedCostForSelected();
            foreach (Button b in new[]
            {
                btnOpen,
                btnSettlement,
                _aJournal,
                _aInstallments,
                _aLandedCost,
                btnCopyCode
            })
            {
                b.Margin = new Thickness(0, 0, 6, 6);
                linksPanel.Children.Add(b);
            }
            DockPanel.SetDock(linksPanel, Dock.Top);
            stack.Children.Add(linksPanel);

            _detailsStatus = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(2, 0, 2, 6),
                TextWrapping = TextWrapping.Wrap
            };
            DockPanel.SetDock(_detailsStatus, Dock.Top);
            stack.Children.Add(_detailsStatus);

            _detailsHeaderPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(_detailsHeaderPanel, Dock.Top);
            stack.Children.Add(_detailsHeaderPanel);

            _detailsLinesSummary = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 12,
                Margin = new Thickness(2, 0, 2, 4)
            };
            DockPanel.SetDock(_detailsLinesSummary, Dock.Top);
            stack.Children.Add(_detailsLinesSummary);

            _linesGrid = FormKit.MakeGrid();
            _linesGrid.IsReadOnly = true;
            _linesGrid.RowHeight = 30;
            _linesGrid.FontSize = 11.8;
            stack.Children.Add(_linesGrid);

            Border border = FormKit.Card(new Thickness(12), 12, stack);
            border.Margin = new Thickness(12, 0, 0, 0);
            border.Visibility = Visibility.Collapsed;
            return border;
        }

        /// <summary>
        /// Flips visibility. Opening loads details for the current selection; closing stops further
        /// loads, because SelectionChanged checks _detailsVisible.
        /// </summary>
        private void ToggleDetailsPanel()
        {
            _detailsVisible = !_detailsVisible;
            _detailsCard.Visibility = _detailsVisible ? Visibility.Visible : Visibility.Collapsed;
            if (_detailsVisible) RefreshDetails();
        }

        /// <summary>
        /// A blank value gives a "nothing to copy" toast. Clipboard errors, such as another process
        /// holding the clipboard, become a failure toast instead of an exception.
        /// </summary>
        private void CopyToClipboard(string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                _toast.Show(UiStrings.NothingToCopyPrefix() + label + UiStrings.NothingToCopySuffix(), false);
                return;
            }
            try
            {
                Clipboard.SetText(value);
                _toast.Show(UiStrings.CopiedPrefix() + label + UiStrings.ColonSeparator() + value, true);
            }
            catch (Exception)
            {
                _toast.Show(UiStrings.CopyFailed(), false);
            }
        }

        /// <summary>
        /// Takes a new version and cancels the previous request before clearing the panel, so an
        /// older load cannot write into it. The header is filled at once from the row's data, and
        /// the lines are fetched asynchronously. Example: selecting A then B gives versions 1 and
        /// 2; if A's lines return late, 1 differs from 2 and they are dropped. With no selection
        /// only a prompt is shown.
        /// </summary>
        private async void RefreshDetails()
        {
            InvoiceReviewRow row = SelectedRow;
            int version = Interlocked.Increment(ref _detailsVersion);
            // The old source may already be disposed elsewhere; that exception is ignored because
            // there is nothing left to cancel.
            try { _detailsCts?.Cancel(); }
            catch (ObjectDisposedException) { }
            _detailsHeaderPanel.Children.Clear();
            _linesGrid.Columns.Clear();
            _linesGrid.ItemsSource = null;
            _detailsLinesSummary.Text = UiStrings.EmptyValueText();
            if (row == null)
            {
                _detailsStatus.Text = MessageTexts.SelectInvoiceForDetails();
                return;
            }
            ShowDetailsHeader(row);
            _detailsStatus.Text = MessageTexts.LoadingDetails();
            CancellationTokenSource cts = new CancellationTokenSource();
            _detailsCts = cts;
            try
            {
                // The field access built from PR decides which line fields the service returns,
                // including the cost fields checked in ShowDetailsLines.
                InvoiceLinesDto lines = await new InvoiceReviewReadService().GetInvoiceLinesAsync(row.Dto.InvoiceId, _vm.BuildFieldAccess(PR), cts.Token);
                if (version != _detailsVersion) return;
                ShowDetailsLines(lines);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failure from a stale request is neither logged nor shown; only the current
                // selection's failure is, with its invoice id in the log.
                if (version != _detailsVersion) return;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, MessageTexts.DetailsErrorTitle(), UiStrings.InvoiceReviewScreenKey(), null, MessageTexts.DetailsErrorAction(), null, UiStrings.InvoiceIdKey(), row.Dto.InvoiceId.ToString(), MelroliaErrorSeverity.Error);
                _detailsStatus.Text = MessageTexts.DetailsLoadFailed();
            }
        }

        /// <summary>
        /// Lists the row's facts; optional ones are added only when they have a value, and
        /// AddDetailLine skips blanks anyway. It also enables the link buttons for this row:
        /// journal when InvoiceRef is positive, installments when there is at least one
        /// installment, and landed cost only for a purchase with edit rights.
        /// </summary>
        private void ShowDetailsHeader(InvoiceReviewRow row)
        {
            AddDetailLine(UiStrings.InvoiceCode(), row.InvoiceCode);
            AddDetailLine(UiStrings.InvoiceDate(), row.InvoiceDateText);
            AddDetailLine(UiStrings.InvoiceKind(), row.InvoiceTypeName + UiStrings.DashSeparator() + row.PayTypeDisplay);
            AddDetailLine(UiStrings.Account(), row.AccountName);
            AddDetailLine(UiStrings.CashBoxHeader(), row.CashBoxName);
            AddDetailLine(UiStrings.ItemCodeHeader(), row.TotalAmount.ToString(UiStrings.AmountFormat()));
            AddDetailLine(UiStrings.Paid(), row.PaidAmount.ToString(UiStrings.AmountFormat()));
            AddDetailLine(UiStrings.Remaining(), row.RemainingAmount.ToString(UiStrings.AmountFormat()));
            AddDetailLine(UiStrings.PaidStatusLabel(), row.PaidStatusName);
            if (!string.IsNullOrWhiteSpace(row.CurrencyCode))
                AddDetailLine(UiStrings.CurrencyCode(), row.CurrencyCode);
            if (!string.IsNullOrWhiteSpace(row.RegHeadCode))
                AddDetailLine(UiStrings.RegHeadCode(), row.RegHeadCode);
            if (row.InstallmentCount > 0)
                AddDetailLine(UiStrings.InstallmentsLabel(), row.InstallmentCount.ToString(UiStrings.CountFormat()) + UiStrings.InstallmentsSuffix());
            if (_aJournal != null)
                _aJournal.IsEnabled = row.Dto.InvoiceRef > 0L;
            if (_aInstallments != null)
                _aInstallments.IsEnabled = row.InstallmentCount > 0;
            if (_aLandedCost != null)
                _aLandedCost.IsEnabled = row.Dto.InvoiceType == InvoiceTypePolicy.Purchase && PR != null && PR.CanEdit;
            if (!string.IsNullOrWhiteSpace(row.OriginInvoiceCode))
                AddDetailLine(UiStrings.OriginInvoiceCode(), row.OriginInvoiceCode);
            if (row.Dto.IsFiscalYearClosed)
                AddDetailLine(UiStrings.FiscalClosedHeader(), UiStrings.FiscalYearClosedText());
        }

        /// <summary>
        /// Rebuilds the columns for each invoice. The cost column is added only when the service
        /// included cost fields, and sorting is turned off because the lines are shown as returned.
        /// A null result and a not-found result both show the same message.
        /// </summary>
        private void ShowDetailsLines(InvoiceLinesDto lines)
        {
            if (lines == null || !lines.Found)
            {
                _detailsStatus.Text = UiStrings.LinesNotFound();
                return;
            }
            _detailsStatus.Text = UiStrings.EmptyValueText();
            _linesGrid.Columns.Clear();
            FormKit.AddRoleColumn(_linesGrid, UiStrings.ItemCodeField(), UiStrings.DescriptionHeader(), MelroliaColumnRole.PrimaryText, 120);
            FormKit.AddRoleColumn(_linesGrid, UiStrings.ItemNameField(), UiStrings.ItemNameHeader(), MelroliaColumnRole.Status);
            FormKit.AddRoleColumn(_linesGrid, UiStrings.QuantityField(), UiStrings.QuantityHeader(), MelroliaColumnRole.Number, 0, UiStrings.QuantityFormat());
            FormKit.AddRoleColumn(_linesGrid, UiStrings.PriceField(), UiStrings.PriceHeader(), MelroliaColumnRole.Number, 0, UiStrings.AmountFormat());
            FormKit.AddRoleColumn(_linesGrid, UiStrings.TotalField(), UiStrings.ItemCodeHeader(), MelroliaColumnRole.Number, 0, UiStrings.AmountFormat());
            if (lines.CostFieldsIncluded)
                FormKit.AddRoleColumn(_linesGrid, UiStrings.CostField(), UiStrings.CostHeader(), MelroliaColumnRole.Number, 0, UiStrings.AmountFormat());
            foreach (DataGridColumn c in _linesGrid.Columns)
                c.CanUserSort = false;
            _linesGrid.ItemsSource = lines.Lines;
            _detailsLinesSummary.Text = UiStrings.LinesCountPrefix() + lines.LinesCount.ToString(UiStrings.CountFormat()) + UiStrings.LinesTotalPart() + lines.LinesTotal.ToString(UiStrings.AmountFormat());
        }

        /// <summary>
        /// Adds a row with a fixed 105-wide muted label and a wrapping value; blank values are
        /// skipped.
        /// </summary>
        private void AddDetailLine(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            DockPanel line = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            line.Children.Add(new TextBlock { Text = label, Foreground = FormKit.MutedBrush(), Width = 105, FontSize = 12 });
            line.Children.Add(new TextBlock { Text = value, Foreground = FormKit.TextBrush(), FontSize = 12, TextWrapping = TextWrapping.Wrap });
            _detailsHeaderPanel.Children.Add(line);
        }
        #endregion

        #region الانتقال إلى الشاشات المرتبطة
        /// <summary>
        /// Needs navigation and view rights. It passes the invoice's reference and registration
        /// code to the navigation service.
        /// </summary>
        private void OpenJournalForSelected()
        {
            InvoiceReviewRow row = SelectedRow;
            if (_navigation == null || row == null || PR == null || !PR.CanView) return;
            _navigation.OpenInvoiceJournal(row.Dto.InvoiceRef, row.RegHeadCode);
        }

        /// <summary>
        /// Does not use the navigation service; it opens the dialog directly with the current user
        /// id. A non-purchase invoice gets a toast instead, even though ShowDetailsHeader already
        /// disables the button for such rows.
        /// </summary>
        private void OpenLandedCostForSelected()
        {
            InvoiceReviewRow row = SelectedRow;
            if (row == null || PR == null || !PR.CanEdit) return;
            if (row.Dto.InvoiceType != InvoiceTypePolicy.Purchase)
            {
                _toast.Show(UiStrings.LandedCostPurchaseOnly(), false);
                return;
            }
            PurchaseLandedCostDialog.ShowFor(row.Dto.InvoiceId, row.InvoiceCode, AppSettings2.Default.CurrentUserID);
        }

        /// <summary>
        /// Opens the plan by invoice code. If the invoice has no installments, a toast is shown
        /// instead of an empty screen.
        /// </summary>
        private void OpenInstallmentsForSelected()
        {
            InvoiceReviewRow row = SelectedRow;
            if (_navigation == null || row == null || PR == null || !PR.CanView) return;
            if (row.InstallmentCount <= 0)
            {
                _toast.Show(UiStrings.NoInstallmentPlan(), false);
                return;
            }
            _navigation.OpenInstallmentsForInvoice(row.InvoiceCode);
        }

        /// <summary>
        /// Needs navigation and view rights; it opens the settlement vouchers linked to the invoice
        /// id.
        /// </summary>
        private void OpenSettlementForSelected()
        {
            InvoiceReviewRow row = SelectedRow;
            if (_navigation == null || row == null || PR == null || !PR.CanView) return;
            _navigation.OpenSettlementSanadat(row.Dto.InvoiceId);
        }

        /// <summary>
        /// Acts on the focused grid row only, not on checked invoices. It does nothing while a load
        /// is running, without navigation, or without edit rights.
        /// </summary>
        private void OpenSelectedForEdit()
        {
            InvoiceReviewRow row = SelectedRow;
            if (_vm.IsBusy || _navigation == null || row == null || PR == null || !PR.CanEdit) return;
            _navigation.OpenInvoice(row.Dto.InvoiceId);
        }

        /// <summary>
        /// Needs add rights and a navigation service; the new invoice screen is opened by the host.
        /// </summary>
        private void AddNew()
        {
            if (_vm.IsBusy || _navigation == null || PR == null || !PR.CanAdd) return;
            _navigation.OpenNewInvoice();
        }
        #endregion

        #region التصدير والطباعة
        /// <summary>
        /// Entry from the export menu. The clicked range is preselected in the dialog, which the
        /// user can change, and the number of checked invoices decides which ranges are offered.
        /// Choosing Checked with nothing checked is stopped before the dialog opens.
        /// </summary>
        private async Task ExportAsync(MelroliaExportRange clicked)
        {
            if (_vm.IsBusy || PR == null || !PR.CanView) return;
            if (clicked == MelroliaExportRange.Checked && _vm.TasdedIds.Count == 0)
            {
                _toast.Show(MessageTexts.NoCheckedInvoices(), false);
                return;
            }
            System.Windows.Forms.IWin32Window owner = ExportDialogs.GetOwnerWindow(this);
            MelroliaPrintChoiceResult choice = ExportDialogs.AskExportChoice(owner, MessageTexts.ExportChoiceTitle(), UiStrings.ExportReportTitle(), ExportDialogs.GetExportRanges(_vm.TasdedIds.Count), clicked, MelroliaExportRange.CurrentPage);
            if (choice.IsCancelled) return;
            if (choice.Range == MelroliaExportRange.Checked)
                await ExportCheckedReportAsync(owner, choice.Format);
            else
                await ExportReportAsync(choice.Range == MelroliaExportRange.AllMatches, owner, choice.Format);
        }

        /// <summary>
        /// Writes the header and then either the rows already on screen, with their row numbers, or
        /// every match. For every match, it queries again with the view model's filters and sort in
        /// pages of 500, numbering rows continuously. It continues only while a page is full and
        /// more rows remain: 1200 matches give pages of 500, 500 and 200. The '/' in the date is
        /// replaced so it can appear in a file name, and a null path means the save dialog was
        /// cancelled.
        /// </summary>
        private async Task ExportReportAsync(bool allResults, System.Windows.Forms.IWin32Window owner, MelroliaExportFormat format)
        {
            if (_vm.IsBusy || PR == null || !PR.CanView) return;
            string scope = allResults ? MessageTexts.AllResultsScope() : UiStrings.CurrentPageScope();
            string path = ExportDialogs.ShowSaveFileDialog(owner, format, MessageTexts.ExportFileKey(),
                MessageTexts.ReportFilePrefix() + MelroliaFormats.FormatDate(DateTime.Now).Replace('/', '-') + UiStrings.ExportFileSuffix(),
                MessageTexts.ReportTitlePrefix() + scope + UiStrings.ExportTitleSuffix());
            if (path == null) return;
            string[] headers = ExportHeaders();
            try
            {
                _statusText.Text = MessageTexts.ExportingStatus();
                int exported = 0;
                // The writer is disposed when the block ends, including on failure; EscapeCsv is
                // passed for the text format.
                using (ExportWriter writer = ExportWriter.Create(path, format, EscapeCsv, UiStrings.ExportReportTitle(), ExportNumericHeaders))
                {
                    await writer.WriteRowAsync(headers, true);
                    if (!allResults)
                    {
                        foreach (InvoiceReviewRow row in _vm.Rows)
                        {
                            await writer.WriteRowAsync(BuildExportRow(row.Dto, row.RowNumber), true);
                            exported++;
                        }
                    }
                    else
                    {
                        // ترقيم مستمر لكل نتائج البحث عبر الصفحات.
                        InvoiceReviewReadService readService = new InvoiceReviewReadService();
                        int pageIndex = 0;
                        while (true)
                        {
                            PagedResult<InvoiceReviewRowDto> page = await readService.SearchAsync(new InvoiceReviewQuery
                            {
                                DateFrom = _vm.DateFrom,
                                DateTo = _vm.DateTo,
                                AccountId = _vm.AccountId,
                                CashBoxId = _vm.CashBoxId,
                                UserId = _vm.UserId,
                                InvoiceType = _vm.InvoiceType,
                                PayType = _vm.PayType,
                                PaidStatus = _vm.PaidStatus,
                                CenterId = _vm.CenterId,
                                InvoiceCode = _vm.InvoiceCode,
                                ReceiptNo = _vm.ReceiptNo,
                                CustomerName = _vm.CustomerName,
                                SortField = _vm.SortField,
                                SortDescending = _vm.SortDescending,
                                PageIndex = pageIndex,
                                PageSize = 500
                            }, _vm.BuildFieldAccess(PR), CancellationToken.None);
                            foreach (InvoiceReviewRowDto dto in page.Items)
                            {
                                exported++;
                                await writer.WriteRowAsync(BuildExportRow(dto, exported), true);
                            }
                            _statusText.Text = MessageTexts.ExportProgressPrefix() + exported.ToString(UiStrings.CountFormat()) + UiStrings.OfSeparator() + page.TotalCount.ToString(UiStrings.CountFormat());
                            // With 1000 matches, page 1 ends at (1+1)*500 = 1000, which is not
                            // below 1000, so the loop stops without asking for an empty third
                            // page.
                            if (page.Items.Count >= 500 && (pageIndex + 1) * 500 < page.TotalCount)
                            {
                                pageIndex++;
                                continue;
                            }
                            break;
                        }
                    }
                    await writer.FlushAsync();
                }
                _statusText.Text = UiStrings.EmptyValueText();
                _toast.Show(MessageTexts.ExportedPrefix() + exported.ToString(UiStrings.CountFormat()) + MessageTexts.ExportedScopePart() + scope + MessageTexts.ExportedFilePart() + Path.GetFileName(path), true);
            }
            catch (Exception ex)
            {
                _statusText.Text = UiStrings.EmptyValueText();
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, MessageTexts.ExportErrorTitle(), UiStrings.InvoiceReviewScreenKey(), null, MessageTexts.ExportErrorAction(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.ExportFailed(), false);
            }
        }

        /// <summary>
        /// Fetches the checked invoices again with one query by id list. The page size equals the
        /// checked count, with a minimum of 1, so every checked invoice fits on a single page. Rows
        /// are numbered 1..n in the query's sort order, not in the order they were checked.
        /// </summary>
        private async Task ExportCheckedReportAsync(System.Windows.Forms.IWin32Window owner, MelroliaExportFormat format)
        {
            if (_vm.IsBusy || PR == null || !PR.CanView) return;
            if (_vm.TasdedIds.Count == 0)
            {
                _toast.Show(MessageTexts.NoCheckedInvoices(), false);
                return;
            }
            string path = ExportDialogs.ShowSaveFileDialog(owner, format, MessageTexts.ExportFileKey(),
                MessageTexts.CheckedFilePrefix() + MelroliaFormats.FormatDate(DateTime.Now).Replace('/', '-') + UiStrings.ExportFileSuffix(),
                MessageTexts.CheckedTitlePrefix() + _vm.TasdedIds.Count.ToString(UiStrings.CountFormat()) + MessageTexts.CheckedTitleSuffix());
            if (path == null) return;
            string[] headers = ExportHeaders();
            try
            {
                _statusText.Text = MessageTexts.ExportingStatus();
                int exported = 0;
                using (ExportWriter writer = ExportWriter.Create(path, format, EscapeCsv, UiStrings.ExportReportTitle(), ExportNumericHeaders))
                {
                    await writer.WriteRowAsync(headers, true);
                    PagedResult<InvoiceReviewRowDto> page = await new InvoiceReviewReadService().SearchAsync(new InvoiceReviewQuery
                    {
                        InvoiceIds = _vm.TasdedIds.ToList(),
                        SortField = _vm.SortField,
                        SortDescending = _vm.SortDescending,
                        PageIndex = 0,
                        PageSize = Math.Max(1, _vm.TasdedIds.Count)
                    }, _vm.BuildFieldAccess(PR), CancellationToken.None);
                    foreach (InvoiceReviewRowDto dto in page.Items)
                    {
                        exported++;
                        await writer.WriteRowAsync(BuildExportRow(dto, exported), true);
                    }
                    await writer.FlushAsync();
                }
                _statusText.Text = UiStrings.EmptyValueText();
                _toast.Show(MessageTexts.ExportedPrefix() + exported.ToString(UiStrings.CountFormat()) + MessageTexts.ExportedCheckedFilePart() + Path.GetFileName(path), true);
            }
            catch (Exception ex)
            {
                _statusText.Text = UiStrings.EmptyValueText();
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, MessageTexts.ExportCheckedErrorTitle(), UiStrings.InvoiceReviewScreenKey(), null, MessageTexts.ExportCheckedErrorAction(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.ExportFailed(), false);
            }
        }

        /// <summary>
        /// Sixteen headers in the same order as the sixteen values from BuildExportRow; a change to
        /// one needs the same change to the other.
        /// </summary>
        private static string[] ExportHeaders()
        {
            return new[] { UiStrings.NoHeader(), UiStrings.InvoiceCode(), UiStrings.InvoiceDate(), UiStrings.InvoiceKind(), UiStrings.PayTypeHeader(), UiStrings.Account(), UiStrings.ItemCodeHeader(), UiStrings.Paid(), UiStrings.Remaining(), UiStrings.PaidStatus(), UiStrings.CashBoxHeader(), UiStrings.UserName(), UiStrings.ReceiptNo(), UiStrings.RegHeadCode(), UiStrings.CurrencyCode(), UiStrings.FiscalClosedHeader() };
        }

        /// <summary>
        /// Formats one exported record. Amounts use the invariant culture so the decimal separator
        /// does not depend on the user's locale; the date uses the shared formatter with the empty
        /// marker as fallback.
        /// </summary>
        internal static List<string> BuildExportRow(InvoiceReviewRowDto dto, int rowNumber)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            return new List<string>
            {
                rowNumber.ToString(),
                dto.InvoiceCode,
                MelroliaFormats.FormatDate(dto.InvoiceDate, UiStrings.EmptyValueText()),
                dto.InvoiceTypeName,
                dto.PayTypeName,
                dto.AccountName,
                dto.TotalAmount.ToString(UiStrings.ExportNumberFormat(), inv),
                dto.PaidAmount.ToString(UiStrings.ExportNumberFormat(), inv),
                dto.RemainingAmount.ToString(UiStrings.ExportNumberFormat(), inv),
                dto.PaidStatusName,
                dto.CashBoxName,
                dto.UserName,
                dto.ReceiptNo,
                dto.RegHeadCode,
                dto.CurrencyCode,
                dto.IsFiscalYearClosed ? UiStrings.FiscalYearClosedText() : UiStrings.EmptyValueText()
            };
        }

        /// <summary>
        /// Prints the checked invoices if any are checked, including those on other pages;
        /// otherwise every invoice on the current page. The grid highlight is not used. The report
        /// builder runs synchronously, and a returned count of 0 shows a "nothing printed" toast.
        /// </summary>
        private void PrintSelected()
        {
            if (_vm.IsBusy || PR == null || !PR.CanView) return;
            List<int> ids = _vm.TasdedIds.Count > 0 ? _vm.TasdedIds.ToList() : _vm.Rows.Select(r => r.Dto.InvoiceId).ToList();
            if (ids.Count == 0) { _toast.Show(UiStrings.NoInvoicesToPrint(), false); return; }
            try
            {
                _statusText.Text = UiStrings.PrintingStatus();
                int printedCount = InvoiceReportBuilder.BuildInvoiceReport(ids);
                _statusText.Text = UiStrings.EmptyValueText();
                if (printedCount == 0) _toast.Show(UiStrings.NothingPrinted(), false);
            }
            catch (Exception ex)
            {
                _statusText.Text = UiStrings.EmptyValueText();
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, UiStrings.PrintErrorTitle(), UiStrings.InvoiceReviewScreenKey(), null, UiStrings.PrintErrorAction(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(UiStrings.PrintFailed(), false);
            }
        }

        /// <summary>
        /// Returns null as empty. When the value has a comma, double quote or line break, it is
        /// wrapped in UiStrings.Quote() and each Quote() inside is replaced with DoubleQuote();
        /// other values pass through unchanged.
        /// </summary>
        private static string EscapeCsv(string value)
        {
            string s = value ?? string.Empty;
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                s = UiStrings.Quote() + s.Replace(UiStrings.Quote(), UiStrings.DoubleQuote()) + UiStrings.Quote();
            return s;
        }

        /// <summary>
        /// Needs print rights, not only view rights. Checked invoices take priority over the grid
        /// highlight. The share guard must find a single account across the rows before the
        /// distinct positive ids are handed to navigation.
        /// </summary>
        private void ShareViaWhatsApp()
        {
            if (_vm.IsBusy || _navigation == null || PR == null) return;
            if (!PR.CanPrint)
            {
                _toast.Show(UiStrings.NoPrintPermission(), false);
                return;
            }
            List<InvoiceReviewRowDto> rows = _vm.CheckedRows.Count > 0
                ? _vm.CheckedRows.Values.ToList()
                : SelectedRows.Select(r => r.Dto).ToList();
            if (rows.Count == 0)
            {
                _toast.Show(UiStrings.NothingToShare(), false);
                return;
            }
            MelroliaShareAccountGuard.GuardResult guard = MelroliaShareAccountGuard.RequireSingleAccount(rows.Select(r => r.AccountId));
            if (!guard.Allowed)
            {
                _toast.Show(guard.Reason, false);
                return;
            }
            _navigation.ShareInvoices(rows.Select(r => r.InvoiceId).Where(id => id > 0).Distinct().ToList(), guard.AccountId);
        }
        #endregion

        #region التسديد والحذف
        /// <summary>
        /// Settles only checked invoices, not the highlighted row. The view model's precheck
        /// decides whether they can be settled together and returns the account and invoice list
        /// used to open the batch settlement; a refusal shows its own message.
        /// </summary>
        private async Task SettleSelectedAsync()
        {
            if (_vm.IsBusy || _navigation == null || PR == null || !PR.CanEdit) return;
            if (_vm.TasdedIds.Count == 0)
            {
                _toast.Show(MessageTexts.NoInvoicesChecked(), false);
                return;
            }
            try
            {
                SettlementPrecheckDto precheck = await _vm.PrecheckSettlementAsync(_vm.TasdedIds.ToList());
                if (!precheck.Ok) { _toast.Show(precheck.UserMessage, false); return; }
                _navigation.OpenBatchSettlement(precheck.AccountId, precheck.AccountName, precheck.Invoices, null);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, MessageTexts.SettleErrorTitle(), UiStrings.InvoiceReviewScreenKey(), null, MessageTexts.SettleErrorAction(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.SettleFailed(), false);
            }
        }

        // قبل الحذف نعرض أرقام الفواتير للتأكيد/الإلغاء.
        private async Task DeleteSelectedAsync()
        {
            if (_vm.IsBusy || PR == null || !PR.CanDelete) return;
            List<InvoiceReviewRowDto> rows = _vm.CheckedRows.Count > 0
                ? _vm.CheckedRows.Values.ToList()
                : SelectedRows.Select(r => r.Dto).ToList();
            if (rows.Count == 0) return;
            List<string> locked = rows.Where(r => r.IsFiscalYearClosed).Select(r => r.InvoiceCode).ToList();
            if (locked.Count > 0)
            {
                _toast.Show(MessageTexts.DeleteLockedPrefix() + string.Join(UiStrings.ListSeparator(), locked.Take(5)) + UiStrings.LockedSuffix(), false);
                return;
            }
            string preview = string.Join(UiStrings.ListSeparator(), rows.Take(5).Select(r => r.InvoiceCode));
            if (rows.Count > 5) preview += UiStrings.MoreSuffix();
            string scope = _vm.CheckedRows.Count > 0 ? MessageTexts.CheckedScope() : UiStrings.EmptyValueText();
            if (!MelroliaDialogs.Confirm(this, MessageTexts.ConfirmDeleteTitle(),
                    MessageTexts.ConfirmDeletePrefix() + rows.Count + MessageTexts.ConfirmDeleteCountPart() + scope + UiStrings.ColonSeparator() + preview + Environment.NewLine + MessageTexts.ConfirmDeleteQuestion(),
                    MessageTexts.ConfirmDeleteYes(), MessageTexts.ConfirmDeleteNo(), false, true)) return;

            try
            {
                List<InvoiceDeleteTargetDto> targets = rows.Select(row => new InvoiceDeleteTargetDto
                {
                    InvoiceId = row.InvoiceId,
                    InvoiceRef = row.InvoiceRef,
                    InvoiceCode = row.InvoiceCode
                }).ToList();
                DeleteInvoicesResultDto result = await _vm.DeleteInvoicesAsync(targets);
                _toast.Show(result.UserMessage, result.Success);
                if (result.Success)
                    foreach (InvoiceDeleteTargetDto target in targets)
                    {
                        _vm.TasdedIds.Remove(target.InvoiceId);
                        _vm.CheckedRows.Remove(target.InvoiceId);
                    }
                await LoadRowsAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, MessageTexts.DeleteErrorTitle(), UiStrings.InvoiceReviewScreenKey(), null, MessageTexts.DeleteErrorAction(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.DeleteFailed(), false);
            }
        }
        #endregion

        #region الحالة والأزرار
        /// <summary>
        /// The focused item, used for single-invoice actions and the details panel; SelectedRows
        /// returns every highlighted row for delete and share.
        /// </summary>
        private InvoiceReviewRow SelectedRow => _grid.SelectedItem as InvoiceReviewRow;

        private List<InvoiceReviewRow> SelectedRows => _grid.SelectedItems.OfType<InvoiceReviewRow>().ToList();

        /// <summary>
        /// Re-derives each action button from busy state, navigation, selection, checked count and
        /// permissions. Settle needs checked invoices. Delete accepts a highlight or checks. Share
        /// needs print rights. The refresh button depends only on busy state.
        /// </summary>
        private void RefreshButtons()
        {
            bool busy = _vm.IsBusy;
            bool hasSelection = SelectedRow != null;
            bool hasNavigation = _navigation != null;
            _btnNew.IsEnabled = !busy && hasNavigation && PR != null && PR.CanAdd;
            _btnOpen.IsEnabled = !busy && hasNavigation && hasSelection && PR != null && PR.CanEdit;
            _btnSettle.IsEnabled = !busy && hasNavigation && _vm.TasdedIds.Count > 0 && PR != null && PR.CanEdit;
            _btnDelete.IsEnabled = !busy && (hasSelection || _vm.CheckedRows.Count > 0) && PR != null && PR.CanDelete;
            _btnRefresh.IsEnabled = !busy;
            if (_btnDetails != null)
                _btnDetails.IsEnabled = !busy && PR != null && PR.CanView;
            if (_btnExport != null)
                _btnExport.IsEnabled = !busy && PR != null && PR.CanView;
            if (_btnPrint != null)
                _btnPrint.IsEnabled = !busy && PR != null && PR.CanView;
            if (_btnWhatsApp != null)
                _btnWhatsApp.IsEnabled = !busy && hasNavigation && (_vm.CheckedRows.Count > 0 || SelectedRow != null) && PR != null && PR.CanPrint;
        }

        private void VmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the selection-count change affects the buttons; other view-model properties are
            // ignored here.
            if (e.PropertyName == UiStrings.SelectionCountProperty()) RefreshButtons();
        }
        #endregion

        #region معالجات الأحداث
        /// <summary>
        /// Reloads with the filter values already copied into the view model; the controls are not
        /// read again.
        /// </summary>
        private async void OnRefreshClicked(object sender, RoutedEventArgs e)
        {
            await LoadRowsAsync();
        }

        private async void OnRetryClicked(object sender, RoutedEventArgs e)
        {
            await LoadRowsAsync();
        }

        private async void OnDateFromChanged(object sender, SelectionChangedEventArgs e)
        {
            await ApplyFiltersAsync();
        }

        private async void OnDateToChanged(object sender, SelectionChangedEventArgs e)
        {
            await ApplyFiltersAsync();
        }

        private async void OnComboChanged(object sender, SelectionChangedEventArgs e)
        {
            await ApplyFiltersAsync();
        }

        private async void OnAccountChanged()
        {
            await ApplyFiltersAsync();
        }

        private async void OnDebounceTick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per pause in typing instead of every 300
            // ms.
            _textDebounce.Stop();
            await ApplyFiltersAsync();
        }

        private void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            // Stop then Start restarts the full interval on each change.
            _textDebounce.Stop();
            _textDebounce.Start();
        }

        /// <summary>
        /// Enter cancels the pending debounce so the search does not run a second time, and applies
        /// the filters at once. Other keys pass through to the TextBox.
        /// </summary>
        private async void OnFilterKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            _textDebounce.Stop();
            await ApplyFiltersAsync();
            e.Handled = true;
        }

        private async void OnFirstPageClicked(object sender, RoutedEventArgs e)
        {
            await GoToPageAsync(0);
        }

        private async void OnPrevPageClicked(object sender, RoutedEventArgs e)
        {
            await GoToPageAsync(_vm.PageIndex - 1);
        }

        private async void OnNextPageClicked(object sender, RoutedEventArgs e)
        {
            await GoToPageAsync(_vm.PageIndex + 1);
        }

        private async void OnLastPageClicked(object sender, RoutedEventArgs e)
        {
            // int.MaxValue is clamped by GoToPageAsync to the last page, so the page count is not
            // needed here.
            await GoToPageAsync(int.MaxValue);
        }
        #endregion
    }
}
