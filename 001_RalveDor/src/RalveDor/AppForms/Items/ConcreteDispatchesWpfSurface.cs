/*
 * Records ready-mix concrete truck dispatches in a two-pane WPF control: a filterable list of
 * dispatches with daily summary figures on one side, and an editor for a single dispatch on the
 * other. The constructor only builds controls, so the host must call InitializeSurface to load the
 * dropdown lists and the dispatch table and reset the form. Picking a grid row re-reads that
 * dispatch from ConcreteDispatchService into the editor and sets _editingDispatchId; 0 means an
 * unsaved new dispatch. Save, delivery confirmation, posting and unposting each call a service,
 * then reload the list and re-read the current dispatch so the form and the posting-dependent
 * button states stay current.
 */
using RalveDor.AppClasses.Workshop;
using RalveDor.AppForms.WpfNative;
using ProjectReports;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static RalveDor.AppForms.WpfNative.FormKit;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// ConcreteDispatches — WPF surface.
    ///
    /// Records and manages ready-mix concrete batch dispatches. Accounting posting is
    /// delegated to ConcreteDispatchService and ConcreteDeliveryPostingService.
    /// </summary>
    public sealed class ConcreteDispatchesWpfSurface : UserControl
    {
        readonly int _userId;
        /// <summary>
        /// Permission flags are fixed at construction. Print, post and unpost default to false when
        /// the caller omits them. Each action checks its flag again when it runs, so these flags
        /// don't rely on button state alone.
        /// </summary>
        readonly bool _canAdd, _canEdit, _canPrint, _canPost, _canUnpost;
        /// <summary>
        /// One dispatch service and one posting service belong to each surface. Every load, save
        /// and delivery call goes through _service; posting, unposting and pending queries go
        /// through _posting.
        /// </summary>
        readonly ConcreteDispatchService _service = new ConcreteDispatchService();
        readonly ConcreteDeliveryPostingService _posting = new ConcreteDeliveryPostingService();
        readonly Toast _toast = new Toast();

        /// <summary>
        /// Holds the last set of rows returned by GetDispatches. The grid shows this table's
        /// DefaultView, so search and status filtering only narrow what is visible. RefreshSummary
        /// reads Rows directly, so its figures ignore that filter.
        /// </summary>
        DataTable _dtDispatches;
        DataGrid _grid;
        TextBox _txtSearch;
        ComboBox _cmbFilterStatus;
        CheckBox _chkTodayOnly;
        TextBlock _statTotalDispatches, _statDispatchedM3, _statOnRoute, _statDeliveredM3;

        TextBlock _lblDispatchCode, _lblStatusBadge;
        TextBox _txtTicketNumber;
        DatePicker _dpDispatchDate;
        TextBox _txtDispatchTime;
        ComboBox _cmbOrder, _cmbMixer, _cmbDriver;
        TextBox _txtLoadedQty, _txtNotes;
        TextBlock _lblOrderSummary, _lblMixerCapacity;
        TextBox _txtArrivalTime, _txtPouringStart, _txtPouringEnd, _txtSlump, _txtWaterAdded;
        ComboBox _cmbDeliveryStatus;
        TextBox _txtReturnQty, _txtReturnReason;
        Button _btnNew, _btnSaveDispatch, _btnConfirmDelivery, _btnPrintTicket;
        Button _btnPostPending, _btnPostTicket, _btnUnpostTicket;
        TextBlock _lblPosting;

        /// <summary>
        /// 0 means the form holds a new, unsaved dispatch, and a positive value is the id of the
        /// loaded record. SaveDispatch uses it to choose between the add and edit permission
        /// checks. OnOrderChanged uses it to decide whether to suggest a load quantity.
        /// </summary>
        long _editingDispatchId;
        /// <summary>
        /// Set only while NewDispatch clears the grid selection, so the grid's SelectionChanged
        /// handler doesn't load a record in the middle of the reset.
        /// </summary>
        bool _suppressGridEvents;

        /// <summary>
        /// Raised by the back button. The control never closes or removes itself; that is left to
        /// the host.
        /// </summary>
        public event EventHandler CloseRequested;

        public ConcreteDispatchesWpfSurface(int userId, bool canAdd, bool canEdit,
                                            bool canPrint = false, bool canPost = false, bool canUnpost = false)
        {
            _userId   = userId;
            _canAdd   = canAdd;
            _canEdit  = canEdit;
            _canPrint = canPrint;
            _canPost  = canPost;
            _canUnpost = canUnpost;
            // The whole control mirrors for right-to-left text, so Dock.Left and Dock.Right in the
            // builders below appear on the opposite sides on screen.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = UiFont();
            Background = SoftBackgroundBrush();
            // All controls are created here, so every field is non-null before InitializeSurface
            // or any event handler runs. No data is loaded yet.
            BuildUi();
        }

        /// <summary>
        /// Must run after construction. The lookups load first so the order, mixer and driver
        /// combos have items before any record is selected into them. NewDispatch runs last to put
        /// the editor into a clean new-dispatch state and clear any grid selection.
        /// </summary>
        public void InitializeSurface()
        {
            LoadLookups();
            LoadDispatches();
            NewDispatch();
        }

        void BuildUi()
        {
            var root = new DockPanel { Margin = new Thickness(14) };
            Content = root;

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(header, Dock.Top);
            var titleBlock = new StackPanel { Orientation = Orientation.Horizontal };
            titleBlock.Children.Add(new TextBlock
            {
                Text = "حركة الشحن — الخرسانة الجاهزة",
                FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = TextBrush(), VerticalAlignment = VerticalAlignment.Center
            });
            titleBlock.Children.Add(new TextBlock
            {
                Text = "تسجيل وإدارة حركة شاحنات الخرسانة اليومية ",
                FontSize = 12, Foreground = MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 4, 0, 0)
            });
            DockPanel.SetDock(titleBlock, Dock.Right);
            header.Children.Add(titleBlock);

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // Enabled only with the post permission. PostPending checks the same flag again when
            // clicked.
            _btnPostPending = PrimaryButton("ترحيل الكل", 0);
            _btnPostPending.Margin = new Thickness(0, 0, 8, 0);
            _btnPostPending.ToolTip = "ترحيل جميع الحركات للعميل التي لم يتم ترحيلها بعد (UNPOSTED / PARTIAL)";
            _btnPostPending.IsEnabled = _canPost;
            _btnPostPending.Click += (_, __) => PostPending();
            btnPanel.Children.Add(_btnPostPending);
            // Not disabled by permission; OpenTicket checks _canPrint and the need for a saved
            // dispatch when clicked.
            _btnPrintTicket = GhostButton("طباعة وصل التسليم", 0);
            _btnPrintTicket.Margin = new Thickness(0, 0, 8, 0);
            _btnPrintTicket.Click += (_, __) => OpenTicket();
            btnPanel.Children.Add(_btnPrintTicket);
            var closeBtn = GhostButton("عودة", 0);
            closeBtn.Click += (_, __) => CloseRequested?.Invoke(this, EventArgs.Empty);
            btnPanel.Children.Add(closeBtn);
            DockPanel.SetDock(btnPanel, Dock.Left);
            header.Children.Add(btnPanel);

            root.Children.Add(header);

            var sum = BuildSummaryBar();
            DockPanel.SetDock(sum, Dock.Top);
            root.Children.Add(sum);

            // The toast and header are docked before the main grid is added. The DockPanel's last
            // child fills the remaining space, so main must stay the final child.
            DockPanel.SetDock(_toast.Root, Dock.Bottom);
            root.Children.Add(_toast.Root);

            // Two star-sized cards split the width about 1.15 to 1.35 (list to editor), with a
            // fixed 14-pixel gutter column between them.
            var main = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });

            var leftCard = BuildLeftCard();
            Grid.SetColumn(leftCard, 0);
            main.Children.Add(leftCard);

            var rightCard = BuildRightCard();
            Grid.SetColumn(rightCard, 2);
            main.Children.Add(rightCard);

            root.Children.Add(main);
        }

        /// <summary>
        /// Four equal columns, each holding a label and a value. The value TextBlocks are kept in
        /// the _stat fields, and RefreshSummary rewrites them after every load.
        /// </summary>
        Border BuildSummaryBar()
        {
            var border = new Border
            {
                Background = SurfaceBrush(),
                BorderBrush = LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6)
            };
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The colours set here match the badge colours in SetBadgeColor: amber for in transit,
            // green for delivered, teal for the total volume that SetBadgeColor also uses for
            // returned.
            _statTotalDispatches = SummaryCell(row, 0, "إجمالي الحركات اليوم", "0", PrimaryBrush());
            _statDispatchedM3 = SummaryCell(row, 1, "إجمالي مكعب الخرسانة", "0 م³", new SolidColorBrush(Color.FromRgb(14, 116, 144)));
            _statOnRoute = SummaryCell(row, 2, "شاحنات في الطريق", "0", new SolidColorBrush(Color.FromRgb(217, 119, 6)));
            _statDeliveredM3 = SummaryCell(row, 3, "تم التسليم فعلياً", "0 م³", new SolidColorBrush(Color.FromRgb(16, 149, 106)));
            border.Child = row;
            return border;
        }

        /// <summary>
        /// Adds a label over a bold value in column col of g and returns only the value block,
        /// because that is the one part the caller updates later.
        /// </summary>
        static TextBlock SummaryCell(Grid g, int col, string label, string value, Brush valueBrush)
        {
            var sp = new StackPanel { Margin = new Thickness(8, 2, 8, 2) };
            sp.Children.Add(new TextBlock
            {
                Text = label, FontSize = 11,
                Foreground = MutedBrush(),
                FontWeight = FontWeights.Medium
            });
            var val = new TextBlock
            {
                Text = value, FontSize = 16, FontWeight = FontWeights.Bold,
                Foreground = valueBrush,
                Margin = new Thickness(0, 2, 0, 0)
            };
            sp.Children.Add(val);
            Grid.SetColumn(sp, col);
            g.Children.Add(sp);
            return val;
        }

        /// <summary>
        /// Builds the list side: a search box, a status filter, a today-only checkbox, and the
        /// dispatch grid.
        /// </summary>
        Border BuildLeftCard()
        {
            var card = new Border
            {
                Background = SurfaceBrush(),
                BorderBrush = LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12)
            };
            var dock = new DockPanel();
            card.Child = dock;

            var searchBar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(searchBar, Dock.Top);
            _txtSearch = new TextBox
            {
                Height = 32, VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 8, 0)
            };
            SetWatermark(_txtSearch, "بحث برقم الوصل، السائق، رقم السيارة، العميل...");
            // Each keystroke only re-filters the loaded table in memory. No service call is made.
            _txtSearch.TextChanged += (_, __) => ApplyDispatchFilter();
            searchBar.Children.Add(_txtSearch);
            var statusPanel = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(statusPanel, Dock.Right);
            _cmbFilterStatus = new ComboBox { Width = 110, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
            // An empty Tag means no status clause in ApplyDispatchFilter. The default selection is
            // IN_TRANSIT, so the list first opens showing only trucks still on the road.
            _cmbFilterStatus.Items.Add(new ComboBoxItem { Content = "الكل", Tag = "" });
            _cmbFilterStatus.Items.Add(new ComboBoxItem { Content = "في الطريق", Tag = "IN_TRANSIT", IsSelected = true });
            _cmbFilterStatus.Items.Add(new ComboBoxItem { Content = "مُسلمة", Tag = "DELIVERED" });
            _cmbFilterStatus.Items.Add(new ComboBoxItem { Content = "مرتجع", Tag = "RETURNED" });
            _cmbFilterStatus.Items.Add(new ComboBoxItem { Content = "ملغاة", Tag = "CANCELLED" });
            _cmbFilterStatus.Items.Add(new ComboBoxItem { Content = "مرفوضة", Tag = "REJECTED" });
            _cmbFilterStatus.SelectionChanged += (_, __) => ApplyDispatchFilter();
            statusPanel.Children.Add(_cmbFilterStatus);
            _chkTodayOnly = new CheckBox { Content = "اليوم فقط", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
            // Unlike search and status, the today-only choice changes the query's date range, so
            // toggling it reloads from the service. RefreshSummary runs again as part of that
            // reload.
            _chkTodayOnly.Checked += (_, __) => LoadDispatches();
            _chkTodayOnly.Unchecked += (_, __) => LoadDispatches();
            statusPanel.Children.Add(_chkTodayOnly);
            searchBar.Children.Add(statusPanel);
            dock.Children.Add(searchBar);

            // Columns are declared by hand and bound by name to DataTable columns returned by
            // GetDispatches. If those names are renamed in the service, the cells go blank without
            // an error.
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                RowHeight = 36
            };
            _grid.Columns.Add(new DataGridTextColumn { Header = "كود الحركة", Binding = new System.Windows.Data.Binding("DispatchCode"), Width = new DataGridLength(85) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "رقم الوصل", Binding = new System.Windows.Data.Binding("TicketNumber"), Width = new DataGridLength(95) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "التاريخ", Binding = new System.Windows.Data.Binding("DispatchDateText"), Width = new DataGridLength(85) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "العميل", Binding = new System.Windows.Data.Binding("PartyName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 110 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "المشروع / الموقع", Binding = new System.Windows.Data.Binding("ProjectName"), Width = new DataGridLength(95) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "السائق", Binding = new System.Windows.Data.Binding("DriverNameText"), Width = new DataGridLength(90) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "المكعب (م³)", Binding = new System.Windows.Data.Binding("LoadedQty") { StringFormat = "N1" }, Width = new DataGridLength(75) });
            // The raw status code is shown through WorkshopCodeNames.Converter. The IsPosted and
            // GLNo columns show their raw values.
            _grid.Columns.Add(new DataGridTextColumn { Header = "الحالة", Binding = new System.Windows.Data.Binding("DispatchStatus") { Converter = WorkshopCodeNames.Converter }, Width = new DataGridLength(80) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "مرحلة", Binding = new System.Windows.Data.Binding("IsPosted"), Width = new DataGridLength(60) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "رقم القيد", Binding = new System.Windows.Data.Binding("GLNo"), Width = new DataGridLength(95) });
            // The handler doesn't use the grid row's values. It re-reads the dispatch by id so the
            // editor gets every field. A null selection, for example after a filter hides the
            // selected row, leaves the editor unchanged.
            _grid.SelectionChanged += (_, __) =>
            {
                if (_suppressGridEvents) return;
                var row = _grid.SelectedItem as DataRowView;
                if (row != null) LoadDispatch(Convert.ToInt64(row["DispatchId"]));
            };
            dock.Children.Add(_grid);

            return card;
        }

        /// <summary>
        /// Builds the editor side. The action bar is docked to the bottom and the title bar to the
        /// top. The scrolling form is added last so it fills the space between them.
        /// </summary>
        Border BuildRightCard()
        {
            var card = new Border
            {
                Background = SurfaceBrush(),
                BorderBrush = LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14)
            };
            var outerDock = new DockPanel();
            card.Child = outerDock;

            // Action bar pinned at bottom
            var actionBar = new Border
            {
                BorderBrush = LineBrush(),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 10, 0, 0),
                Margin = new Thickness(0, 10, 0, 0)
            };
            DockPanel.SetDock(actionBar, Dock.Bottom);
            var actionDock = new DockPanel();
            actionBar.Child = actionDock;
            var actionBtns = new StackPanel { Orientation = Orientation.Horizontal };
            _btnNew = GhostButton("جديد", 0);
            _btnNew.Margin = new Thickness(0, 0, 8, 0);
            _btnNew.Click += (_, __) => NewDispatch();
            actionBtns.Children.Add(_btnNew);
            _btnSaveDispatch = PrimaryButton("حفظ الحركة", 0);
            _btnSaveDispatch.Margin = new Thickness(0, 0, 8, 0);
            _btnSaveDispatch.Click += (_, __) => SaveDispatch();
            actionBtns.Children.Add(_btnSaveDispatch);
            // The per-dispatch post and unpost buttons start enabled. ApplyPostingState, first
            // called through NewDispatch, sets their real state from permissions and the loaded
            // record.
            _btnPostTicket = GhostButton("ترحيل المحاسبي", 0);
            _btnPostTicket.Margin = new Thickness(0, 0, 8, 0);
            _btnPostTicket.Click += (_, __) => PostTicket();
            actionBtns.Children.Add(_btnPostTicket);
            _btnUnpostTicket = GhostButton("عكس الترحيل", 0);
            _btnUnpostTicket.Foreground = DangerBrush();
            _btnUnpostTicket.Margin = new Thickness(0, 0, 8, 0);
            _btnUnpostTicket.Click += (_, __) => UnpostTicket();
            actionBtns.Children.Add(_btnUnpostTicket);
            actionDock.Children.Add(actionBtns);
            // Styled inline in the same green used for delivered status, rather than through
            // FormKit's button helpers.
            _btnConfirmDelivery = new Button
            {
                Content = "تأكيد التسليم",
                Background = new SolidColorBrush(Color.FromRgb(16, 149, 106)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(14, 6, 14, 6),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            DockPanel.SetDock(_btnConfirmDelivery, Dock.Left);
            _btnConfirmDelivery.Click += (_, __) => ConfirmDelivery();
            actionDock.Children.Add(_btnConfirmDelivery);
            outerDock.Children.Add(actionBar);

            // Dispatch title + status pinned at top of right card
            var dspInfoBar = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(dspInfoBar, Dock.Top);
            var dspInfoLeft = new StackPanel { Orientation = Orientation.Horizontal };
            // Shows the placeholder for a new dispatch. LoadDispatch replaces it with the record's
            // DispatchCode, and NewDispatch restores it.
            _lblDispatchCode = new TextBlock
            {
                Text = "حركة جديدة",
                FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = PrimaryBrush(),
                VerticalAlignment = VerticalAlignment.Center
            };
            dspInfoLeft.Children.Add(_lblDispatchCode);
            // Starts in the neutral slate colour that SetBadgeColor uses for unknown statuses and
            // NewDispatch uses for new dispatches.
            _lblStatusBadge = new TextBlock
            {
                Text = "مجدولة",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            dspInfoLeft.Children.Add(_lblStatusBadge);
            DockPanel.SetDock(dspInfoLeft, Dock.Right);
            dspInfoBar.Children.Add(dspInfoLeft);
            // Empty until ApplyPostingState writes the posting status of the loaded record.
            _lblPosting = new TextBlock
            {
                FontSize = 11,
                Foreground = MutedBrush(),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            dspInfoBar.Children.Add(_lblPosting);
            outerDock.Children.Add(dspInfoBar);

            // Scrollable middle section
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var content = new StackPanel();
            scroll.Content = content;
            outerDock.Children.Add(scroll);

            // Section 1: Basic Info
            var sec1 = MakeSection("البيانات الأساسية");
            var secInner = new StackPanel();
            sec1.Child = secInner;
            var row1 = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var colOrder = new StackPanel();
            colOrder.Children.Add(FormLabel("أمر العمل"));
            _cmbOrder = new ComboBox { Height = 32 };
            // Changing the order may overwrite the quantity box, but only for a new dispatch (see
            // OnOrderChanged).
            _cmbOrder.SelectionChanged += (_, __) => OnOrderChanged();
            colOrder.Children.Add(_cmbOrder);
            _lblOrderSummary = new TextBlock { FontSize = 11, Foreground = PrimaryBrush(), Margin = new Thickness(0, 3, 0, 0) };
            colOrder.Children.Add(_lblOrderSummary);
            Grid.SetColumn(colOrder, 0);
            row1.Children.Add(colOrder);
            var colTic = new StackPanel();
            colTic.Children.Add(FormLabel("رقم الوصل"));
            _txtTicketNumber = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            SetWatermark(_txtTicketNumber, "رقم الوصل");
            colTic.Children.Add(_txtTicketNumber);
            Grid.SetColumn(colTic, 2);
            row1.Children.Add(colTic);
            secInner.Children.Add(row1);
            var row2 = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var colMixer = new StackPanel();
            colMixer.Children.Add(FormLabel("الشاحنة"));
            _cmbMixer = new ComboBox { Height = 32 };
            // Changing the mixer may fill in the driver if none is chosen yet (see
            // OnMixerChanged).
            _cmbMixer.SelectionChanged += (_, __) => OnMixerChanged();
            colMixer.Children.Add(_cmbMixer);
            _lblMixerCapacity = new TextBlock { FontSize = 11, Foreground = MutedBrush(), Margin = new Thickness(0, 3, 0, 0) };
            colMixer.Children.Add(_lblMixerCapacity);
            Grid.SetColumn(colMixer, 0);
            row2.Children.Add(colMixer);
            var colDrv = new StackPanel();
            colDrv.Children.Add(FormLabel("السائق"));
            _cmbDriver = new ComboBox { Height = 32 };
            colDrv.Children.Add(_cmbDriver);
            Grid.SetColumn(colDrv, 2);
            row2.Children.Add(colDrv);
            secInner.Children.Add(row2);
            var row3 = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });
            var colQty = new StackPanel();
            colQty.Children.Add(FormLabel("كمية الخرسانة (م³)"));
            // The 8.0 default matches the reset value in NewDispatch and the upper cap in
            // OnOrderChanged's suggestion.
            _txtLoadedQty = new TextBox { Height = 32, Text = "8.0", VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), FontWeight = FontWeights.Bold };
            colQty.Children.Add(_txtLoadedQty);
            Grid.SetColumn(colQty, 0);
            row3.Children.Add(colQty);
            var colDate = new StackPanel();
            colDate.Children.Add(FormLabel("تاريخ الحركة"));
            _dpDispatchDate = new DatePicker { Height = 32, SelectedDate = DateTime.Today };
            colDate.Children.Add(_dpDispatchDate);
            Grid.SetColumn(colDate, 2);
            row3.Children.Add(colDate);
            var colTime = new StackPanel();
            colTime.Children.Add(FormLabel("وقت التحميل"));
            // This time is captured when the control is built. NewDispatch stamps the current time
            // again each time the form is reset.
            _txtDispatchTime = new TextBox { Height = 32, Text = DateTime.Now.ToString("HH:mm"), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            colTime.Children.Add(_txtDispatchTime);
            Grid.SetColumn(colTime, 4);
            row3.Children.Add(colTime);
            secInner.Children.Add(row3);
            content.Children.Add(sec1);

            // Section 2: Delivery Info
            var sec2 = MakeSection("بيانات التسليم الفعلي والجودة");
            var sec2Inner = new StackPanel();
            sec2.Child = sec2Inner;
            var row4 = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var colArrival = new StackPanel();
            colArrival.Children.Add(FormLabel("وقت الوصول"));
            // The arrival and pouring times only carry example watermarks. ConfirmDelivery parses
            // them as times of day, and a blank or unparsable entry becomes null.
            _txtArrivalTime = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            SetWatermark(_txtArrivalTime, "09:05");
            colArrival.Children.Add(_txtArrivalTime);
            Grid.SetColumn(colArrival, 0);
            row4.Children.Add(colArrival);
            var colStart = new StackPanel();
            colStart.Children.Add(FormLabel("بداية الصب"));
            _txtPouringStart = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            SetWatermark(_txtPouringStart, "09:15");
            colStart.Children.Add(_txtPouringStart);
            Grid.SetColumn(colStart, 2);
            row4.Children.Add(colStart);
            var colEnd = new StackPanel();
            colEnd.Children.Add(FormLabel("نهاية الصب"));
            _txtPouringEnd = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            SetWatermark(_txtPouringEnd, "09:25");
            colEnd.Children.Add(_txtPouringEnd);
            Grid.SetColumn(colEnd, 4);
            row4.Children.Add(colEnd);
            sec2Inner.Children.Add(row4);
            var row5 = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            row5.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row5.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row5.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row5.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row5.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            var colSlump = new StackPanel();
            colSlump.Children.Add(FormLabel("قيمة السلامب (سم)"));
            _txtSlump = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            SetWatermark(_txtSlump, "15");
            colSlump.Children.Add(_txtSlump);
            Grid.SetColumn(colSlump, 0);
            row5.Children.Add(colSlump);
            var colWater = new StackPanel();
            colWater.Children.Add(FormLabel("الماء المضاف (لتر)"));
            // Water added and returned quantity start at "0". Slump starts blank, so by default it
            // reaches ConfirmDelivery as null rather than zero.
            _txtWaterAdded = new TextBox { Height = 32, Text = "0", VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            colWater.Children.Add(_txtWaterAdded);
            Grid.SetColumn(colWater, 2);
            row5.Children.Add(colWater);
            var colStatus = new StackPanel();
            colStatus.Children.Add(FormLabel("حالة التسليم"));
            // The item order matters: NewDispatch selects index 1, which is DELIVERED, as the
            // default outcome.
            _cmbDeliveryStatus = new ComboBox { Height = 32 };
            _cmbDeliveryStatus.Items.Add(new ComboBoxItem { Content = "في الطريق", Tag = "IN_TRANSIT" });
            _cmbDeliveryStatus.Items.Add(new ComboBoxItem { Content = "مُسلمة", Tag = "DELIVERED", IsSelected = true });
            _cmbDeliveryStatus.Items.Add(new ComboBoxItem { Content = "مرتجع", Tag = "RETURNED" });
            _cmbDeliveryStatus.Items.Add(new ComboBoxItem { Content = "مرفوضة", Tag = "REJECTED" });
            _cmbDeliveryStatus.Items.Add(new ComboBoxItem { Content = "ملغاة", Tag = "CANCELLED" });
            colStatus.Children.Add(_cmbDeliveryStatus);
            Grid.SetColumn(colStatus, 4);
            row5.Children.Add(colStatus);
            sec2Inner.Children.Add(row5);
            var row6 = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            row6.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row6.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row6.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            var colRet = new StackPanel();
            colRet.Children.Add(FormLabel("كمية المرتجع (م³)"));
            _txtReturnQty = new TextBox { Height = 32, Text = "0", VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            colRet.Children.Add(_txtReturnQty);
            Grid.SetColumn(colRet, 0);
            row6.Children.Add(colRet);
            var colRetReason = new StackPanel();
            colRetReason.Children.Add(FormLabel("سبب الإرجاع"));
            _txtReturnReason = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            SetWatermark(_txtReturnReason, "سبب الإرجاع إن وُجد...");
            colRetReason.Children.Add(_txtReturnReason);
            Grid.SetColumn(colRetReason, 2);
            row6.Children.Add(colRetReason);
            sec2Inner.Children.Add(row6);
            content.Children.Add(sec2);

            // Section 3: Notes
            var sec3 = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            sec3.Children.Add(FormLabel("ملاحظات"));
            _txtNotes = new TextBox
            {
                Height = 50,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            sec3.Children.Add(_txtNotes);
            content.Children.Add(sec3);

            return card;
        }

        /// <summary>
        /// Builds a thin-bordered, rounded panel with a faint tinted background (alpha 20 of 255).
        /// Its child is a dock with the bold title docked at the top.
        /// </summary>
        static Border MakeSection(string title)
        {
            var border = new Border
            {
                BorderBrush = LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10),
                Background = new SolidColorBrush(Color.FromArgb(20, 240, 244, 248))
            };
            var lbl = new TextBlock
            {
                Text = title,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = PrimaryBrush(),
                Margin = new Thickness(0, 0, 0, 8)
            };
            var dock = new DockPanel();
            DockPanel.SetDock(lbl, Dock.Top);
            dock.Children.Add(lbl);
            border.Child = dock;
            return border;
        }

        /// <summary>
        /// Small muted caption placed above each input in the editor rows.
        /// </summary>
        static TextBlock FormLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = MutedBrush(),
                Margin = new Thickness(0, 0, 0, 3)
            };
        }

        /// <summary>
        /// Binds each combo to a DataTable view, showing DisplayText and using the id column
        /// (OrderId, RigId, DriverId) as SelectedValue. LoadDispatch and SaveDispatch read and
        /// write these ids. If any query fails, the error goes to the toast, and combos bound
        /// before the failure keep their new lists.
        /// </summary>
        void LoadLookups()
        {
            try
            {
                DataTable orders = _service.GetActiveOrdersForDispatch();
                _cmbOrder.ItemsSource = orders.DefaultView;
                _cmbOrder.DisplayMemberPath = "DisplayText";
                _cmbOrder.SelectedValuePath = "OrderId";

                DataTable mixers = _service.GetAvailableMixers();
                _cmbMixer.ItemsSource = mixers.DefaultView;
                _cmbMixer.DisplayMemberPath = "DisplayText";
                _cmbMixer.SelectedValuePath = "RigId";

                DataTable drivers = _service.GetDrivers();
                _cmbDriver.ItemsSource = drivers.DefaultView;
                _cmbDriver.DisplayMemberPath = "DisplayText";
                _cmbDriver.SelectedValuePath = "DriverId";
            }
            catch (Exception ex)
            {
                _toast.Show(ErrorReporter.ReportError(ex, "حركة الشحن", "تحميل القوائم"), false);
            }
        }

        /// <summary>
        /// With today-only checked, both bounds are today's date. Otherwise both are null and the
        /// service picks the range. The filter and summary are then recomputed from the new table.
        /// </summary>
        void LoadDispatches()
        {
            try
            {
                DateTime? from = _chkTodayOnly.IsChecked == true ? DateTime.Today : (DateTime?)null;
                DateTime? to = _chkTodayOnly.IsChecked == true ? DateTime.Today : (DateTime?)null;
                _dtDispatches = _service.GetDispatches(null, true, from, to);
                ApplyDispatchFilter();
                RefreshSummary();
            }
            catch (Exception ex)
            {
                _toast.Show(ErrorReporter.ReportError(ex, "حركة الشحن", "تحميل حركات الشحن"), false);
            }
        }

        /// <summary>
        /// Rebuilds the view filter from the status combo and the search text, joined with AND.
        /// Example: status IN_TRANSIT and search "12" give "DispatchStatus = 'IN_TRANSIT' AND
        /// (TicketNumber LIKE '%12%' OR ...)". With neither set, the filter is empty and every
        /// loaded row shows. This returns early if the search box fires before the first load.
        /// </summary>
        void ApplyDispatchFilter()
        {
            if (_dtDispatches == null) return;
            // The text goes through FormKit's EscapeLike before it is placed inside the LIKE
            // patterns.
            string search = EscapeLike((_txtSearch.Text ?? string.Empty).Trim());
            string statusFilter = (_cmbFilterStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
            var clauses = new List<string>();
            if (!string.IsNullOrEmpty(statusFilter))
                clauses.Add("DispatchStatus = '" + statusFilter + "'");
            if (!string.IsNullOrEmpty(search))
            {
                // Search covers ticket, customer, driver, both plate columns and site name.
                // Several of these columns aren't grid columns (the grid shows DriverNameText and
                // ProjectName), so they must exist in the loaded table for the filter to evaluate.
                clauses.Add(
                    "(TicketNumber LIKE '%" + search + "%' OR " +
                    "PartyName LIKE '%" + search + "%' OR " +
                    "WorkshopDriverName LIKE '%" + search + "%' OR " +
                    "RigPlateNumber LIKE '%" + search + "%' OR " +
                    "WorkshopRigPlateNumber LIKE '%" + search + "%' OR " +
                    "ProjectSiteName LIKE '%" + search + "%')");
            }
            _dtDispatches.DefaultView.RowFilter = clauses.Count > 0 ? string.Join(" AND ", clauses) : string.Empty;
            // The ItemsSource is set again after every filter change so the grid shows the
            // filtered view even on the first load.
            _grid.ItemsSource = _dtDispatches.DefaultView;
        }

        /// <summary>
        /// Counts over every loaded row, not the filtered view, so the cards follow only the
        /// today-only range. Total volume adds LoadedQty for all statuses. On-route counts
        /// IN_TRANSIT rows.
        /// </summary>
        void RefreshSummary()
        {
            if (_dtDispatches == null) return;
            int total = _dtDispatches.Rows.Count;
            decimal totalVol = 0;
            int onRoute = 0;
            decimal deliveredVol = 0;
            foreach (DataRow row in _dtDispatches.Rows)
            {
                decimal qty = row["LoadedQty"] != DBNull.Value ? Convert.ToDecimal(row["LoadedQty"]) : 0;
                decimal retQty = row["ReturnedQty"] != DBNull.Value ? Convert.ToDecimal(row["ReturnedQty"]) : 0;
                string status = Convert.ToString(row["DispatchStatus"]);
                totalVol += qty;
                if (status == "IN_TRANSIT") onRoute++;
                else if (status == "DELIVERED" || status == "RETURNED")
                    deliveredVol += Math.Max(0, qty - retQty);
            }
            _statTotalDispatches.Text = total.ToString();
            // N1 uses the current culture, while the edit boxes use invariant formatting.
            _statDispatchedM3.Text = string.Format("{0:N1} م³", totalVol);
            _statOnRoute.Text = onRoute.ToString();
            _statDeliveredM3.Text = string.Format("{0:N1} م³", deliveredVol);
        }

        /// <summary>
        /// Resets the editor to a new dispatch. The id is set to 0 first, so the order and mixer
        /// handlers that fire when their combos clear to -1 act as for a new record.
        /// </summary>
        void NewDispatch()
        {
            _editingDispatchId = 0;
            _lblDispatchCode.Text = "حركة جديدة";
            _lblStatusBadge.Text = "مجدولة";
            _lblStatusBadge.Background = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            _txtTicketNumber.Text = string.Empty;
            _dpDispatchDate.SelectedDate = DateTime.Today;
            _txtDispatchTime.Text = DateTime.Now.ToString("HH:mm");
            _cmbOrder.SelectedIndex = -1;
            _cmbMixer.SelectedIndex = -1;
            _cmbDriver.SelectedIndex = -1;
            _txtLoadedQty.Text = "8.0";
            _lblOrderSummary.Text = string.Empty;
            _lblMixerCapacity.Text = string.Empty;
            _txtArrivalTime.Text = string.Empty;
            _txtPouringStart.Text = string.Empty;
            _txtPouringEnd.Text = string.Empty;
            _txtSlump.Text = string.Empty;
            _txtWaterAdded.Text = "0";
            // Index 1 is DELIVERED, because of the order in which BuildRightCard adds the items.
            _cmbDeliveryStatus.SelectedIndex = 1;
            _txtReturnQty.Text = "0";
            _txtReturnReason.Text = string.Empty;
            _txtNotes.Text = string.Empty;
            // The flag brackets only the selection clear. The grid handler skips while it is set
            // and so doesn't load the previously selected row back into the cleared form.
            _suppressGridEvents = true;
            _grid.SelectedItem = null;
            _suppressGridEvents = false;
            // Passing null clears the posting label, disables post and unpost, and re-enables save
            // and delivery confirmation.
            ApplyPostingState(null);
        }

        /// <summary>
        /// Shows the order's contracted quantity and unit under the combo. The unit is placed
        /// before the quantity in the format string.
        /// </summary>
        void OnOrderChanged()
        {
            var row = _cmbOrder.SelectedItem as DataRowView;
            if (row != null)
            {
                decimal orderedQty = row["OrderedQty"] != DBNull.Value ? Convert.ToDecimal(row["OrderedQty"]) : 0;
                string qtyUnit = Convert.ToString(row["QtyUnit"]);
                _lblOrderSummary.Text = string.Format("الكمية المتعاقد عليها: {0} {1}", qtyUnit, orderedQty);
                if (_editingDispatchId == 0)
                {
                    // For a new dispatch, suggests the order quantity clamped to between 1 and 8
                    // cubic metres. An order of 20 gives 8.0, 5.5 gives 5.5, and 0 or a missing
                    // value gives 1.0. Existing dispatches keep their stored quantity.
                    decimal allocQty = Math.Min(8.0m, Math.Max(1.0m, orderedQty));
                    // Invariant "F1" writes a dot decimal, which SaveDispatch's invariant parse
                    // reads back.
                    _txtLoadedQty.Text = allocQty.ToString("F1", CultureInfo.InvariantCulture);
                }
            }
            else
            {
                _lblOrderSummary.Text = string.Empty;
            }
        }

        /// <summary>
        /// Shows the mixer's CapacityTons value under the combo, or clears it when nothing is
        /// selected.
        /// </summary>
        void OnMixerChanged()
        {
            var row = _cmbMixer.SelectedItem as DataRowView;
            if (row != null)
            {
                decimal capacity = row["CapacityTons"] != DBNull.Value ? Convert.ToDecimal(row["CapacityTons"]) : 0;
                _lblMixerCapacity.Text = string.Format("السعة: {0} م³", capacity);
                // The mixer's primary driver is filled in only when no driver is selected, so a
                // driver the user has already picked is never replaced.
                if (row["PrimaryDriverId"] != DBNull.Value && _cmbDriver.SelectedIndex == -1)
                    _cmbDriver.SelectedValue = Convert.ToInt32(row["PrimaryDriverId"]);
            }
            else
            {
                _lblMixerCapacity.Text = string.Empty;
            }
        }

        /// <summary>
        /// Re-reads one dispatch and fills every editor field from it. If the service returns no
        /// row, the method returns and the form and _editingDispatchId stay as they were. On an
        /// exception, the toast reports it, and fields set before the failure keep their new
        /// values.
        /// </summary>
        void LoadDispatch(long dispatchId)
        {
            try
            {
                DataRow row = _service.GetDispatchById(dispatchId);
                if (row == null) return;
                // Set before the combos are changed, so OnOrderChanged sees an existing record and
                // doesn't replace the stored quantity with a suggestion.
                _editingDispatchId = dispatchId;
                _lblDispatchCode.Text = Convert.ToString(row["DispatchCode"]);
                string dspStatus = Convert.ToString(row["DispatchStatus"]);
                _lblStatusBadge.Text = WorkshopCodeNames.Arabic(dspStatus);
                SetBadgeColor(dspStatus);
                _txtTicketNumber.Text = Convert.ToString(row["TicketNumber"]);
                if (row["DispatchDate"] != DBNull.Value)
                {
                    // The stored DispatchDate holds both date and time. It is split into the date
                    // picker and the HH:mm time box, and SaveDispatch joins them again.
                    DateTime dt = Convert.ToDateTime(row["DispatchDate"]);
                    _dpDispatchDate.SelectedDate = dt.Date;
                    _txtDispatchTime.Text = dt.ToString("HH:mm");
                }
                _cmbOrder.SelectedValue = Convert.ToInt64(row["OrderId"]);
                _cmbMixer.SelectedValue = Convert.ToInt32(row["RigId"]);
                // If the record has no driver, the driver combo is reset explicitly. Otherwise a
                // primary driver filled in by OnMixerChanged just above would stay selected.
                if (row["DriverId"] != DBNull.Value)
                    _cmbDriver.SelectedValue = Convert.ToInt32(row["DriverId"]);
                else
                    _cmbDriver.SelectedIndex = -1;
                _txtLoadedQty.Text = Convert.ToDecimal(row["LoadedQty"]).ToString("F1", CultureInfo.InvariantCulture);
                _txtArrivalTime.Text = row["ArrivalTime"] != DBNull.Value ? Convert.ToDateTime(row["ArrivalTime"]).ToString("HH:mm") : string.Empty;
                _txtPouringStart.Text = row["PouringStartTime"] != DBNull.Value ? Convert.ToDateTime(row["PouringStartTime"]).ToString("HH:mm") : string.Empty;
                _txtPouringEnd.Text = row["PouringEndTime"] != DBNull.Value ? Convert.ToDateTime(row["PouringEndTime"]).ToString("HH:mm") : string.Empty;
                // Decimals are written in invariant F1 so TryDec, which also parses invariant,
                // reads them back unchanged. A null slump stays blank, while null water and return
                // show "0".
                _txtSlump.Text = row["SlumpValueCm"] != DBNull.Value ? Convert.ToDecimal(row["SlumpValueCm"]).ToString("F1", CultureInfo.InvariantCulture) : string.Empty;
                _txtWaterAdded.Text = row["WaterAddedL"] != DBNull.Value ? Convert.ToDecimal(row["WaterAddedL"]).ToString("F1", CultureInfo.InvariantCulture) : "0";
                // The delivery combo is set from the dispatch status. If the status matches none
                // of its tags, the combo keeps its previous selection.
                SetComboByTag(_cmbDeliveryStatus, dspStatus);
                _txtReturnQty.Text = row["ReturnedQty"] != DBNull.Value ? Convert.ToDecimal(row["ReturnedQty"]).ToString("F1", CultureInfo.InvariantCulture) : "0";
                _txtReturnReason.Text = Convert.ToString(row["ReturnReason"]);
                _txtNotes.Text = Convert.ToString(row["Notes"]);
                ApplyPostingState(row);
            }
            catch (Exception ex)
            {
                _toast.Show(ErrorReporter.ReportError(ex, "حركة الشحن", "تحميل بيانات الحركة"), false);
            }
        }

        /// <summary>
        /// Maps a status code to the badge colour: amber in transit, green delivered, teal
        /// returned, red rejected or cancelled, slate for anything else.
        /// </summary>
        void SetBadgeColor(string status)
        {
            switch (status)
            {
                case "IN_TRANSIT": _lblStatusBadge.Background = new SolidColorBrush(Color.FromRgb(217, 119, 6));  break;
                case "DELIVERED":  _lblStatusBadge.Background = new SolidColorBrush(Color.FromRgb(16, 149, 106)); break;
                case "RETURNED":   _lblStatusBadge.Background = new SolidColorBrush(Color.FromRgb(14, 116, 144)); break;
                case "REJECTED":
                case "CANCELLED":  _lblStatusBadge.Background = DangerBrush(); break;
                default:           _lblStatusBadge.Background = new SolidColorBrush(Color.FromRgb(100, 116, 139)); break;
            }
        }

        /// <summary>
        /// Selects the first item whose Tag text equals tag exactly. If nothing matches, the
        /// current selection is left as is.
        /// </summary>
        static void SetComboByTag(ComboBox cb, string tag)
        {
            foreach (ComboBoxItem item in cb.Items)
            {
                if (string.Equals(item.Tag?.ToString(), tag))
                {
                    cb.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Saves only the basic fields: order, mixer, driver, quantity, date and time, ticket and
        /// notes. Arrival, pouring, quality and return fields are saved only by ConfirmDelivery.
        /// </summary>
        void SaveDispatch()
        {
            // New dispatches need add permission and loaded ones need edit permission, chosen by
            // whether _editingDispatchId is 0.
            if (!_canAdd && _editingDispatchId == 0)
            {
                _toast.Show("لا تملك صلاحية الإضافة.", false);
                return;
            }
            if (!_canEdit && _editingDispatchId > 0)
            {
                _toast.Show("لا تملك صلاحية التعديل.", false);
                return;
            }
            if (_cmbOrder.SelectedValue == null)
            {
                _toast.Show("يرجى اختيار أمر العمل.", false);
                return;
            }
            if (_cmbMixer.SelectedValue == null)
            {
                _toast.Show("يرجى اختيار الشاحنة.", false);
                return;
            }
            decimal qtyVal;
            // The quantity must parse with the invariant culture (dot decimal) and be greater than
            // zero. Blank, "0" and negative values are refused.
            if (!decimal.TryParse(_txtLoadedQty.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out qtyVal) || qtyVal <= 0)
            {
                _toast.Show("كمية الخرسانة غير صالحة.", false);
                return;
            }

            long orderId = Convert.ToInt64(_cmbOrder.SelectedValue);
            int rigId = Convert.ToInt32(_cmbMixer.SelectedValue);
            // The driver is optional and goes to the service as null when no driver is selected.
            int? driverId = _cmbDriver.SelectedValue != null ? Convert.ToInt32(_cmbDriver.SelectedValue) : (int?)null;
            DateTime dispatchDate = _dpDispatchDate.SelectedDate ?? DateTime.Today;
            TimeSpan tsTime;
            // A valid time is added to the picked date's midnight. For example, "07:30" on the
            // picked day gives that day at 07:30. An unparsable time keeps the date without a time
            // of day.
            if (TimeSpan.TryParse(_txtDispatchTime.Text.Trim(), out tsTime))
                dispatchDate = dispatchDate.Date.Add(tsTime);

            ConcreteDispatchService.SaveResult result = _service.SaveDispatch(
                _editingDispatchId, orderId, rigId, driverId, qtyVal, dispatchDate,
                _txtTicketNumber.Text.Trim(), _txtNotes.Text.Trim(), _userId);

            if (result.Success)
            {
                _toast.Show(result.Message, true);
                LoadDispatches();
                // Loading the returned id moves a newly inserted dispatch into edit mode, so a
                // second save updates that dispatch instead of adding another.
                LoadDispatch(result.DispatchId);
            }
            else
            {
                _toast.Show(result.Message, false);
            }
        }

        /// <summary>
        /// Sends the delivery outcome for a dispatch that is already saved. A new dispatch must be
        /// saved first, and the user needs edit permission.
        /// </summary>
        void ConfirmDelivery()
        {
            if (_editingDispatchId <= 0)
            {
                _toast.Show("يجب حفظ الحركة أولاً.", false);
                return;
            }
            if (!GuardChange(_canEdit, "تأكيد التسليم")) return;

            DateTime? arrival = null, pourStart = null, pourEnd = null;
            // Times of day are placed on the date in the picker. For example, arrival "09:05"
            // becomes that date at 09:05. A time that doesn't parse becomes null silently, without
            // a message.
            DateTime baseDate = _dpDispatchDate.SelectedDate ?? DateTime.Today;
            TimeSpan ts;
            if (TimeSpan.TryParse(_txtArrivalTime.Text.Trim(), out ts))   arrival = baseDate.Add(ts);
            if (TimeSpan.TryParse(_txtPouringStart.Text.Trim(), out ts))  pourStart = baseDate.Add(ts);
            if (TimeSpan.TryParse(_txtPouringEnd.Text.Trim(), out ts))    pourEnd = baseDate.Add(ts);

            decimal? slump, water, retQty;
            // Blank boxes are accepted as null, but text that isn't a number stops the
            // confirmation with a message. Water and returned quantity then fall back to 0, while
            // slump stays null.
            if (!TryDec(_txtSlump, "قيمة السلامب", out slump)) return;
            if (!TryDec(_txtWaterAdded, "الماء المضاف", out water)) return;
            if (!TryDec(_txtReturnQty, "كمية المرتجع", out retQty)) return;
            decimal waterVal = water ?? 0;
            // The selected delivery status tag becomes the dispatch's new status. DELIVERED is
            // used if nothing is selected.
            string statusTag = (_cmbDeliveryStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "DELIVERED";
            decimal retVal = retQty ?? 0;

            ConcreteDispatchService.SaveResult result = _service.ConfirmDelivery(
                _editingDispatchId, arrival, pourStart, pourEnd, slump, waterVal,
                statusTag, retVal, _txtReturnReason.Text.Trim(), _userId);

            if (result.Success)
            {
                _toast.Show(result.Message, true);
                LoadDispatches();
                LoadDispatch(_editingDispatchId);
            }
            else
            {
                _toast.Show(result.Message, false);
            }
        }

        /// <summary>
        /// Reapplies the focused row's posting fields and the permission-gated button states.
        /// </summary>
        void ApplyPostingState(DataRow row)
        {
            // A row counts as posted only if it has an IsPosted column with a non-null value equal
            // to 1. A missing column or a null value means not posted.
            bool isPosted = row != null && row.Table.Columns.Contains("IsPosted")
                            && row["IsPosted"] != DBNull.Value && Convert.ToInt32(row["IsPosted"]) == 1;
            string dispatchStatus = row == null ? string.Empty : Convert.ToString(row["DispatchStatus"]);
            // Whether a dispatch may be posted depends on its status appearing in the posting
            // service's SettledStatuses list.
            bool settled = Array.IndexOf(ConcreteDeliveryPostingService.SettledStatuses, dispatchStatus) >= 0;

            if (row == null)
            {
                _lblPosting.Text = string.Empty;
            }
            else if (isPosted)
            {
                string gl = Convert.ToString(row["GLNo"]);
                string at = Convert.ToString(row["PostedAt"]);
                // For a posted dispatch, shows the journal entry id, then the GL number and
                // posting time when those aren't blank.
                _lblPosting.Text = "مُرحّل — قيد رقم " + Convert.ToString(row["JournalEntryId"])
                    + (string.IsNullOrWhiteSpace(gl) ? string.Empty : ("، رقم القيد المحاسبي: " + gl))
                    + (string.IsNullOrWhiteSpace(at) ? string.Empty : (" — وقت الترحيل " + at));
            }
            else
            {
                _lblPosting.Text = settled
                    ? "غير مُرحّل — حركة مسلّمة، جاهزة للترحيل المحاسبي"
                    : "غير مُرحّل بعد (يتم الترحيل عند تأكيد التسليم)";
            }
            _lblPosting.Foreground = isPosted
                ? new SolidColorBrush(Color.FromRgb(16, 149, 106)) : MutedBrush();

            // Post needs permission, a loaded dispatch, a settled status and no existing posting.
            // Unpost needs permission and an existing posting. Once a dispatch is posted, save and
            // confirm stay disabled until it is unposted.
            _btnPostTicket.IsEnabled = _canPost && row != null && !isPosted && settled;
            _btnUnpostTicket.IsEnabled = _canUnpost && isPosted;
            _btnSaveDispatch.IsEnabled = !isPosted;
            _btnConfirmDelivery.IsEnabled = !isPosted;
        }

        /// <summary>
        /// Posts the current saved dispatch after a permission check and user confirmation. The
        /// list and record reload whether or not the post succeeded, so the form shows the
        /// service's final state.
        /// </summary>
        void PostTicket()
        {
            if (_editingDispatchId <= 0)
            {
                _toast.Show("يجب حفظ الحركة أولاً.", false);
                return;
            }
            if (!GuardChange(_canPost, "الترحيل")) return;

            var confirmWin = Window.GetWindow(this);
            if (!MelroliaDialogs.Confirm(confirmWin, "ترحيل الحركة",
                "سيتم إنشاء قيد محاسبي (فاتورة مبيعات الخرسانة + سداد نقدي) للحركة الحالية."
                + Environment.NewLine + "متابعة؟",
                "نعم", "لا", false, false)) return;

            ConcreteDeliveryPostingService.PostResult result =
                _posting.PostDispatch(_editingDispatchId, _userId, false);
            // The toast is styled as success or failure from result.Success, and any warnings are
            // appended to the message.
            _toast.Show(OperationMessage(result.Message, result.Warnings), result.Success);
            LoadDispatches();
            LoadDispatch(_editingDispatchId);
        }

        /// <summary>
        /// Bulk-posts settled, unposted dispatches. With today-only checked, the range starts today
        /// with no end date. Otherwise both bounds are null. The pending query is used only to show
        /// a count and to confirm.
        /// </summary>
        void PostPending()
        {
            if (!GuardChange(_canPost, "الترحيل")) return;

            DateTime? dateFrom = _chkTodayOnly.IsChecked == true ? DateTime.Today : (DateTime?)null;
            DataTable pending;
            try
            {
                pending = _posting.GetPendingDeliveries(dateFrom, null);
            }
            catch (Exception ex)
            {
                // A failed pending query goes through the accounting error reporter and stops
                // before any posting.
                _toast.Show(ErrorReporter.ReportAccountingError(ex, "ترحيل الخرسانة", "ترحيل الكل"), false);
                return;
            }
            if (pending.Rows.Count == 0)
            {
                // An empty pending list is reported as information, with a success-styled toast,
                // not as an error.
                _toast.Show("لا توجد حركات مسلّمة بانتظار الترحيل"
                    + (dateFrom.HasValue ? " لليوم" : string.Empty) + ".", true);
                return;
            }

            var confirmWin = Window.GetWindow(this);
            if (!MelroliaDialogs.Confirm(confirmWin, "ترحيل الكل",
                "سيتم ترحيل " + pending.Rows.Count + " حركة"
                + (dateFrom.HasValue ? " لليوم." : ".") + " متابعة؟",
                "نعم", "لا", false, false)) return;

            // The batch is a separate service call, so the dispatches actually posted can differ
            // from the count shown if data changed in between.
            ConcreteDeliveryPostingService.BatchResult result =
                _posting.PostPendingDeliveries(dateFrom, null, _userId);
            // Any failed item shows the batch message in a warning dialog, which is harder to miss
            // than a toast. A fully successful batch only shows a toast.
            if (result.Failed > 0)
                MelroliaDialogs.Warn(Window.GetWindow(this), "ترحيل الكل", result.Message, null);
            else
                _toast.Show(result.Message, true);
            LoadDispatches();
            // The open dispatch is reloaded only if one is loaded, so its posting label and
            // buttons reflect the batch.
            if (_editingDispatchId > 0) LoadDispatch(_editingDispatchId);
        }

        /// <summary>
        /// Reverses the current dispatch's posting, with a required reason. With no loaded dispatch
        /// it returns without a message.
        /// </summary>
        void UnpostTicket()
        {
            if (_editingDispatchId <= 0) return;
            if (!GuardChange(_canUnpost, "عكس الترحيل")) return;

            string reason = MelroliaDialogs.Ask(Window.GetWindow(this), "عكس ترحيل الحركة",
                "سيتم إلغاء القيد المحاسبي لهذه الحركة." + Environment.NewLine + "ما سبب العكس؟",
                null, "موافق");
            if (reason == null) return;                 // cancelled
            // A null answer means the dialog was dismissed. A zero-length answer is refused with a
            // toast.
            if (reason.Length == 0)
            {
                _toast.Show("يجب إدخال سبب العكس.", false);
                return;
            }

            ConcreteDeliveryPostingService.PostResult result =
                _posting.UnpostDispatch(_editingDispatchId, reason, _userId);
            _toast.Show(OperationMessage(result.Message, result.Warnings), result.Success);
            LoadDispatches();
            LoadDispatch(_editingDispatchId);
        }

        /// <summary>
        /// Appends at most the first three warnings, each on its own line. For example, five
        /// warnings add only the first three. With null or no warnings, the message is returned
        /// unchanged.
        /// </summary>
        static string OperationMessage(string message, List<string> warnings)
        {
            if (warnings == null || warnings.Count == 0) return message;
            return message + Environment.NewLine + string.Join(Environment.NewLine, warnings.Take(3));
        }

        /// <summary>
        /// Opens the printable ticket as a modal dialog owned by the host window. It needs a saved
        /// dispatch and print permission.
        /// </summary>
        void OpenTicket()
        {
            if (_editingDispatchId <= 0)
            {
                _toast.Show("يجب حفظ الحركة أولاً.", false);
                return;
            }
            if (!GuardChange(_canPrint, "طباعة الوصل")) return;

            var w = new Workshop.ConcreteDeliveryTicketDialog(_editingDispatchId);
            w.Owner = Window.GetWindow(this);
            w.ShowDialog();
        }
        /// <summary>
        /// Shared permission gate: returns true when allowed, otherwise shows a toast naming the
        /// action and returns false.
        /// </summary>
        bool GuardChange(bool allowed, string action)
        {
            if (allowed) return true;
            _toast.Show("ليس لديك صلاحية " + action + ".", false);
            return false;
        }

        /// <summary>
        /// Parses an optional decimal box with the invariant culture. Blank text returns true with
        /// a null result. Invalid text shows a toast, focuses the box and returns false so the
        /// caller stops. Valid text returns true with the value.
        /// </summary>
        bool TryDec(TextBox tb, string fieldName, out decimal? result)
        {
            result = null;
            string text = (tb?.Text ?? string.Empty).Trim();
            if (text.Length == 0) return true;
            decimal v;
            if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
            {
                _toast.Show("الحقل " + fieldName + " — ليس رقماً صحيحاً.", false);
                tb.Focus();
                return false;
            }
            result = v;
            return true;
        }
    }
}
