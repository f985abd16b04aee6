/*
 * Provides a right-to-left WPF panel for listing, filtering, editing and moving concrete orders
 * through their statuses, with every read and write going through one ConcreteOrderService
 * instance. The constructor only builds the controls, and a caller must then call
 * InitializeSurface, which fills the lookup combos, loads the order table and clears the form.
 * Picking a grid row loads that order into the form by id. Saving or changing a status reloads
 * both the list and the form from the service. The list is filtered locally on a cached DataTable,
 * while the include-closed box fetches the table again. The shared state is that cached table plus
 * the editing fields, where an id of zero means a new, unsaved order.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ProjectReports;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Workshop;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// The permission flags are fixed at construction. They decide which buttons are enabled, and
    /// each action checks them again through RequireAccess before it calls the service.
    /// </summary>
    public sealed class ConcreteOrdersWpfSurface : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One service instance serves the lookups, the order list, single-order reads, saves and
        /// status changes.
        /// </summary>
        private readonly ConcreteOrderService _service = new ConcreteOrderService();
        private readonly int _userId;
        private readonly bool _canAdd;
        private readonly bool _canEdit;
        private readonly bool _canApprove;

        /// <summary>
        /// Holds the cached result of GetOrders and stays null until the first successful LoadData,
        /// which is why ApplyFilter and UpdateStats return early on null. The grid is bound to its
        /// DefaultView, so changing RowFilter updates the list without a new query.
        /// </summary>
        private DataTable _dtOrders;

        private DataGrid      _grid;
        private TextBox       _txtSearch;
        private ComboBox      _cmbFilterStatus;
        private CheckBox      _chkIncludeClosed;

        private TextBlock _statTotalOrders;
        private TextBlock _statRequestedM3;
        private TextBlock _statDeliveredM3;
        private TextBlock _statRemainingM3;

        private TextBlock   _lblOrderCode;
        private TextBlock   _lblStatusBadge;
        private DatePicker  _dtOrderDate;
        private ComboBox    _cmbCustomer;
        private ComboBox    _cmbProject;
        private ComboBox    _cmbMixDesign;
        private ComboBox    _cmbPumpVehicle;
        private TextBox     _txtSiteLocation;
        private TextBox     _txtContactPerson;
        private TextBox     _txtContactPhone;
        private TextBox     _txtRequestedQty;
        private TextBox     _txtSlump;
        private TextBox     _txtPricePerM3;
        /// <summary>
        /// A read-only box that shows quantity times price. BtnSave never reads it and sends the
        /// quantity and price instead.
        /// </summary>
        private TextBox     _lblTotalAmount;
        private TextBox     _txtNotes;
        private CheckBox    _chkPumpRequired;
        private ProgressBar _pbProgress;
        private TextBlock   _lblProgressPct;
        private TextBlock   _lblSummaryDelivered;
        private TextBlock   _lblSummaryRemaining;

        private Button _btnNew;
        private Button _btnSave;
        private Button _btnApprove;
        private Button _btnComplete;

        /// <summary>
        /// Zero means the form holds a new order. A positive value is the id last loaded by
        /// LoadFormByOrderId, and it decides between the edit and add permission on save and
        /// whether a draft status is sent.
        /// </summary>
        private long  _editingOrderId = 0;
        /// <summary>
        /// These keep the mix and version of the loaded order, so a save that keeps the same mix
        /// reuses the stored version rather than the mix's current one.
        /// </summary>
        private int   _editingMixId = 0;
        private int?  _editingVersionId;
        /// <summary>
        /// Set only while the grid's selection handler is loading an order, so a selection change
        /// raised during that load does not start a second load.
        /// </summary>
        private bool  _suppressGridEvents;
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        /// <summary>
        /// Raised by the close button. The surface does nothing else on close, so the host decides
        /// how to remove it.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Only builds the controls and makes no service call. InitializeSurface must run
        /// afterwards, or the combos and grid stay empty and the buttons keep WPF's default enabled
        /// state.
        /// </summary>
        public ConcreteOrdersWpfSurface(int userId, bool canAdd, bool canEdit, bool canApprove = false)
        {
            _userId = userId;
            _canAdd = canAdd;
            _canEdit = canEdit;
            _canApprove = canApprove;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            BuildSurface();
        }

        public void InitializeSurface()
        {
            // The order matters: the combos need their ItemsSource before an order can be selected
            // in them, and ResetForm runs last to set the button states from the permission flags.
            // LoadComboData and LoadData catch their own errors, so this catch mainly covers
            // ResetForm.
            try { LoadComboData(); LoadData(); ResetForm(); }
            catch (Exception ex) { _toast.Show(ErrorReporter.ReportError(ex, "طلبيات الخرسانة", "تعذر تحميل أوامر الطلب."), false); }
        }

        private void BuildSurface()
        {
            // The header, toast and action bar are docked before the body, so the body, added
            // last, fills the space that remains as the DockPanel's last child.
            var root = new System.Windows.Controls.DockPanel { Margin = new Thickness(14) };
            Content = root;

            var header = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);

            var title = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            title.Children.Add(new TextBlock { Text = "أوامر الطلب", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = FormKit.PrimaryBrush(), VerticalAlignment = VerticalAlignment.Center });
            title.Children.Add(new TextBlock { Text = "   هندسة وتجهيز الطلبيات الخرسانية", FontSize = 13, Foreground = FormKit.MutedBrush(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            System.Windows.Controls.DockPanel.SetDock(title, System.Windows.Controls.Dock.Left);
            header.Children.Add(title);

            var cards = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            cards.Children.Add(MakeStat("عدد الطلبيات",   out _statTotalOrders,  "#0F766E"));
            cards.Children.Add(MakeStat("إجمالي المطلوب", out _statRequestedM3, "#2D6CDF"));
            cards.Children.Add(MakeStat("إجمالي المنجز",  out _statDeliveredM3, "#2F9E44"));
            cards.Children.Add(MakeStat("المتبقي الكلي",  out _statRemainingM3, "#D97706"));
            header.Children.Add(cards);

            root.Children.Add(header);
            // The toast sits directly under the header so that messages appear above both the list
            // and the form.
            System.Windows.Controls.DockPanel.SetDock(_toast.Root, System.Windows.Controls.Dock.Top);
            root.Children.Add(_toast.Root);

            var actions = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);

            var leftActions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            _btnNew = FormKit.SecondaryButton("جديد"); _btnNew.Margin = new Thickness(0, 0, 8, 0); _btnNew.Click += BtnNew_Click;
            leftActions.Children.Add(_btnNew);
            _btnSave = FormKit.PrimaryButton("حفظ"); _btnSave.Margin = new Thickness(0, 0, 8, 0); _btnSave.Click += BtnSave_Click;
            leftActions.Children.Add(_btnSave);
            _btnApprove = FormKit.PrimaryButton("موافقة"); _btnApprove.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2F9E44")); _btnApprove.Margin = new Thickness(0, 0, 8, 0); _btnApprove.Click += BtnApprove_Click;
            leftActions.Children.Add(_btnApprove);
            _btnComplete = FormKit.SecondaryButton("إنجاز"); _btnComplete.Margin = new Thickness(0, 0, 8, 0); _btnComplete.Click += BtnComplete_Click;
            leftActions.Children.Add(_btnComplete);
            actions.Children.Add(leftActions);

            var btnClose = FormKit.SecondaryButton("إغلاق");
            System.Windows.Controls.DockPanel.SetDock(btnClose, System.Windows.Controls.Dock.Right);
            // The close button is docked right and the other action buttons fill the rest of the
            // bar.
            btnClose.Click += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);
            actions.Children.Add(btnClose);
            root.Children.Add(actions);

            var body = new System.Windows.Controls.Grid();
            // The list column is fixed at 450 units, a 10-unit column is left empty as a gap, and
            // the form takes the remaining width.
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(450) });
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(10) });
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var listPanel = BuildListPanel();
            System.Windows.Controls.Grid.SetColumn(listPanel, 0);
            body.Children.Add(listPanel);

            var formPanel = BuildFormPanel();
            System.Windows.Controls.Grid.SetColumn(formPanel, 2);
            body.Children.Add(formPanel);

            root.Children.Add(body);
        }

        /// <summary>
        /// Returns a card and hands back its value TextBlock through the out parameter, which is
        /// how the four stat fields get assigned. UpdateStats writes into those fields later.
        /// </summary>
        private System.Windows.Controls.Border MakeStat(string label, out TextBlock value, string color)
        {
            var card = new System.Windows.Controls.Border
            {
                Background      = System.Windows.Media.Brushes.White,
                BorderBrush      = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(10, 6, 12, 6),
                Margin          = new Thickness(6, 0, 0, 0),
            };
            var sp = new System.Windows.Controls.StackPanel();
            sp.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = FormKit.MutedBrush() });
            value = new TextBlock { Text = "٠.٠٠", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)) };
            sp.Children.Add(value);
            card.Child = sp;
            return card;
        }

        private System.Windows.Controls.Border BuildListPanel()
        {
            var border = new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.White, BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10) };
            var dock = new System.Windows.Controls.DockPanel();

            var searchPanel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            System.Windows.Controls.DockPanel.SetDock(searchPanel, System.Windows.Controls.Dock.Top);

            var searchBox = new System.Windows.Controls.DockPanel();
            _txtSearch = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), BorderBrush = FormKit.LineBrush() };
            // Each keystroke filters the cached table again locally, with no service call.
            _txtSearch.TextChanged += (s, e) => ApplyFilter();
            searchBox.Children.Add(_txtSearch);
            searchPanel.Children.Add(searchBox);

            var filterRow = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            _cmbFilterStatus = new ComboBox { Height = 28, Width = 150 };
            _cmbFilterStatus.Items.Add("كل الحالات");
            _cmbFilterStatus.Items.Add("مسودة");
            _cmbFilterStatus.Items.Add("معتمد");
            _cmbFilterStatus.Items.Add("مكتمل");
            _cmbFilterStatus.Items.Add("ملغي");
            // Index 0 is selected before the SelectionChanged handler is attached, so building the
            // combo does not run a filter. ApplyFilter maps indices 1 to 4 to the codes draft,
            // approved, completed and canceled, and index 0 adds no status condition.
            _cmbFilterStatus.SelectedIndex = 0;
            _cmbFilterStatus.SelectionChanged += (s, e) => ApplyFilter();
            System.Windows.Controls.DockPanel.SetDock(_cmbFilterStatus, System.Windows.Controls.Dock.Left);
            filterRow.Children.Add(_cmbFilterStatus);
            _chkIncludeClosed = new CheckBox { Content = "إظهار المغلقة", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            // Unlike the other filters, toggling this box fetches the list again from the service,
            // passing the checked state to GetOrders, and then reapplies the current filter.
            _chkIncludeClosed.Checked += (s, e) => LoadData();
            _chkIncludeClosed.Unchecked += (s, e) => LoadData();
            filterRow.Children.Add(_chkIncludeClosed);
            searchPanel.Children.Add(filterRow);
            dock.Children.Add(searchPanel);

            // The grid is read-only with single selection, and its columns are bound by name to
            // the columns of the table that GetOrders returns.
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                RowHeaderWidth = 0,
            };
            // Each Binding path is a column name from the orders table. A column that is missing
            // leaves its cells blank.
            _grid.Columns.Add(new DataGridTextColumn { Header = "كود",     Binding = new System.Windows.Data.Binding("order_code"), Width = new DataGridLength(80) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "العميل",  Binding = new System.Windows.Data.Binding("cus_name"),   Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "التاريخ", Binding = new System.Windows.Data.Binding("order_date"),  Width = new DataGridLength(110) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "مطلوب",  Binding = new System.Windows.Data.Binding("requested_qty_m3"){ StringFormat = "{0:N2}" }, Width = new DataGridLength(75) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "منجز",   Binding = new System.Windows.Data.Binding("delivered_qty_m3"){ StringFormat = "{0:N2}" },  Width = new DataGridLength(75) });
            // The stored status code is shown through WorkshopCodeNames.Converter instead of raw.
            _grid.Columns.Add(new DataGridTextColumn { Header = "الحالة", Binding = new System.Windows.Data.Binding("order_status")    { Converter = WorkshopCodeNames.Converter }, Width = new DataGridLength(85) });
            _grid.SelectionChanged += (s, e) =>
            {
                // Skips a cleared selection and any selection change raised while a load started
                // here is still running.
                if (!_suppressGridEvents && _grid.SelectedItem != null)
                {
                    var row = _grid.SelectedItem as DataRowView;
                    if (row != null)
                    {
                        _suppressGridEvents = true;
                        // The flag is reset in finally, so a load that throws does not leave the
                        // grid ignoring later selections.
                        try { LoadFormByOrderId(Convert.ToInt64(row["order_id"])); }
                        finally { _suppressGridEvents = false; }
                    }
                }
            };
            dock.Children.Add(_grid);

            border.Child = dock;
            return border;
        }

        private System.Windows.Controls.Border BuildFormPanel()
        {
            var border = new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.White, BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14) };
            var dock = new System.Windows.Controls.DockPanel();

            var headPanel = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            System.Windows.Controls.DockPanel.SetDock(headPanel, System.Windows.Controls.Dock.Top);
            var orderCodePanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            orderCodePanel.Children.Add(new TextBlock { Text = "رقم الطلب: ", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = FormKit.TextBrush() });
            _lblOrderCode = new TextBlock { Text = "—", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = FormKit.PrimaryBrush() };
            orderCodePanel.Children.Add(_lblOrderCode);
            headPanel.Children.Add(orderCodePanel);
            // The badge starts as the draft label, which matches what ResetForm shows for a new
            // order.
            _lblStatusBadge = new TextBlock { Text = "مسودة", FontWeight = FontWeights.Bold, FontSize = 13, Foreground = System.Windows.Media.Brushes.White, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D6CDF")), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            System.Windows.Controls.DockPanel.SetDock(_lblStatusBadge, System.Windows.Controls.Dock.Right);
            headPanel.Children.Add(_lblStatusBadge);
            dock.Children.Add(headPanel);

            var tabs = FormKit.CompactTabs();
            tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "بيانات الطلب", Content = BuildBasicsTab() });
            tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "الخلطة والنقل", Content = BuildMixTab() });
            tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "التقدم والإنجاز", Content = BuildProgressTab() });
            dock.Children.Add(tabs);

            border.Child = dock;
            return border;
        }

        private System.Windows.UIElement BuildBasicsTab()
        {
            var scroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int row = 0;
            _dtOrderDate = new DatePicker { Height = 32, SelectedDate = DateTime.Today };
            AddRow(grid, ref row, "التاريخ:", _dtOrderDate);
            _cmbCustomer = new ComboBox { Height = 32 };
            AddRow(grid, ref row, "العميل:", _cmbCustomer);
            // The project row is collapsed, not removed, when the projects sector group is not
            // visible. The combo still exists, ResetForm and LoadFormByOrderId still set it, and
            // BtnSave still sends its value when one is selected.
            bool showProject = MelroliaBusinessTypeService.IsSectorGroupVisible("projects_group");
            _cmbProject = new ComboBox { Height = 32 };
            AddRow(grid, ref row, "المشروع:", _cmbProject, visible: showProject);
            _txtSiteLocation = new TextBox { Height = 45, TextWrapping = TextWrapping.Wrap };
            AddRow(grid, ref row, "موقع الصب:", _txtSiteLocation);
            _txtContactPerson = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
            AddRow(grid, ref row, "مسؤول الاستلام:", _txtContactPerson);
            _txtContactPhone = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
            AddRow(grid, ref row, "هاتف التواصل:", _txtContactPhone);
            _txtNotes = new TextBox { Height = 60, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
            AddRow(grid, ref row, "ملاحظات:", _txtNotes);

            scroll.Content = grid;
            return scroll;
        }

        private System.Windows.UIElement BuildMixTab()
        {
            var scroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int row = 0;
            _cmbMixDesign = new ComboBox { Height = 32 };  AddRow(grid, ref row, "تصميم الخلطة:", _cmbMixDesign);
            _txtRequestedQty = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Text = "٠.٠٠" };
            // Editing the quantity or the price recomputes the displayed total at once.
            _txtRequestedQty.TextChanged += (s, e) => UpdateTotalFromPricing();
            AddRow(grid, ref row, "الكمية المطلوبة (م٣):", _txtRequestedQty);
            _txtSlump = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Text = "٠.٠٠" };
            AddRow(grid, ref row, "الهبوط (سم):", _txtSlump);
            _txtPricePerM3 = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Text = "٠.٠٠" };
            _txtPricePerM3.TextChanged += (s, e) => UpdateTotalFromPricing();
            AddRow(grid, ref row, "سعر الم٣:", _txtPricePerM3);
            _lblTotalAmount = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Text = "٠.٠٠", IsReadOnly = true, Background = FormKit.SoftBackgroundBrush(), FontWeight = FontWeights.Bold, Foreground = FormKit.PrimaryBrush() };
            AddRow(grid, ref row, "الإجمالي:", _lblTotalAmount);
            _chkPumpRequired = new CheckBox { Content = "مطلوب خدمة المضخة", IsChecked = false, Margin = new Thickness(0, 6, 0, 6) };
            // Checking the box enables the vehicle combo, and unchecking it also clears the
            // selection. The lambdas read _cmbPumpVehicle when they fire, so creating the combo a
            // few lines later works because the box is not toggled during construction.
            _chkPumpRequired.Checked += (s, e) => _cmbPumpVehicle.IsEnabled = true;
            _chkPumpRequired.Unchecked += (s, e) => { _cmbPumpVehicle.IsEnabled = false; _cmbPumpVehicle.SelectedIndex = -1; };
            AddRow(grid, ref row, "خدمة النقل:", _chkPumpRequired);
            _cmbPumpVehicle = new ComboBox { Height = 32, IsEnabled = false };  AddRow(grid, ref row, "مضخة خرسانية:", _cmbPumpVehicle);

            scroll.Content = grid;
            return scroll;
        }

        private System.Windows.UIElement BuildProgressTab()
        {
            var dock = new System.Windows.Controls.DockPanel { Margin = new Thickness(14) };
            var summary = new System.Windows.Controls.Border
            {
                Background = FormKit.SoftBackgroundBrush(), BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 16),
            };
            System.Windows.Controls.DockPanel.SetDock(summary, System.Windows.Controls.Dock.Top);
            var sumPanel = new System.Windows.Controls.StackPanel();

            var pctRow = new System.Windows.Controls.DockPanel();
            pctRow.Children.Add(new TextBlock { Text = "نسبة الإنجاز:", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = FormKit.TextBrush() });
            _lblProgressPct = new TextBlock { Text = "0%", FontWeight = FontWeights.Bold, FontSize = 16, Foreground = FormKit.PrimaryBrush(), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            System.Windows.Controls.DockPanel.SetDock(_lblProgressPct, System.Windows.Controls.Dock.Right);
            pctRow.Children.Add(_lblProgressPct);
            sumPanel.Children.Add(pctRow);

            // The bar's range is 0 to 100, and LoadFormByOrderId clamps the percentage to that
            // range.
            _pbProgress = new ProgressBar { Height = 18, Margin = new Thickness(0, 8, 0, 14), Minimum = 0, Maximum = 100, Value = 0,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2F9E44")) };
            sumPanel.Children.Add(_pbProgress);

            var numbers = new System.Windows.Controls.Grid();
            numbers.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            numbers.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var delWrap = new System.Windows.Controls.StackPanel();
            delWrap.Children.Add(new TextBlock { Text = "المنجز (م٣)", Foreground = FormKit.MutedBrush(), FontSize = 12 });
            _lblSummaryDelivered = new TextBlock { Text = "٠.٠٠", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2F9E44")) };
            delWrap.Children.Add(_lblSummaryDelivered);
            System.Windows.Controls.Grid.SetColumn(delWrap, 0);
            numbers.Children.Add(delWrap);

            var remWrap = new System.Windows.Controls.StackPanel();
            remWrap.Children.Add(new TextBlock { Text = "المتبقي (م٣)", Foreground = FormKit.MutedBrush(), FontSize = 12 });
            _lblSummaryRemaining = new TextBlock { Text = "٠.٠٠", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706")) };
            remWrap.Children.Add(_lblSummaryRemaining);
            System.Windows.Controls.Grid.SetColumn(remWrap, 1);
            numbers.Children.Add(remWrap);

            sumPanel.Children.Add(numbers);
            summary.Child = sumPanel;
            dock.Children.Add(summary);
            return dock;
        }

        /// <summary>
        /// Adds one Auto-height row with the label in column 0 and the control in column 1, then
        /// advances the caller's counter through ref, so calls must share one counter in order.
        /// With visible false, both the label and the control are collapsed and the Auto row takes
        /// no height.
        /// </summary>
        private void AddRow(System.Windows.Controls.Grid grid, ref int row, string label, System.Windows.UIElement ctrl, bool visible = true)
        {
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock
            {
                Text = label, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.TextBrush(), Margin = new Thickness(0, 6, 10, 6),
                Visibility = visible ? Visibility.Visible : Visibility.Collapsed,
            };
            Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0); grid.Children.Add(lbl);
            ctrl.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetRow(ctrl, row); Grid.SetColumn(ctrl, 1); grid.Children.Add(ctrl);
            row++;
        }

        /// <summary>
        /// All four combos display cat_name and select by an id column. LoadFormByOrderId selects
        /// by assigning Int32 values to SelectedValue, so a selection depends on these id columns
        /// comparing equal to those values. A failure here leaves the later combos without items
        /// but does not stop InitializeSurface from loading orders.
        /// </summary>
        private void LoadComboData()
        {
            try
            {
                _cmbCustomer.ItemsSource = _service.GetCustomers().DefaultView;
                _cmbCustomer.DisplayMemberPath = "cat_name";
                _cmbCustomer.SelectedValuePath = "cus_id";
                var projects = _service.GetProjects();
                _cmbProject.ItemsSource = projects.DefaultView;
                _cmbProject.DisplayMemberPath = "cat_name";
                _cmbProject.SelectedValuePath = "projectTypes_id";
                _cmbMixDesign.ItemsSource = _service.GetMixDesigns().DefaultView;
                _cmbMixDesign.DisplayMemberPath = "cat_name";
                _cmbMixDesign.SelectedValuePath = "mix_id";
                _cmbPumpVehicle.ItemsSource = _service.GetPumpVehicles().DefaultView;
                _cmbPumpVehicle.DisplayMemberPath = "cat_name";
                _cmbPumpVehicle.SelectedValuePath = "equID";
            }
            catch (Exception ex) { _toast.Show(ErrorReporter.ReportError(ex, "طلبيات الخرسانة", "تعذر تحميل القوائم المرجعية."), false); }
        }

        /// <summary>
        /// Fetches the list again, then filters it and recomputes the header totals from the new
        /// table. The form is not touched, so callers that changed an order reload the form
        /// themselves, as UpdateStatus and BtnSave do.
        /// </summary>
        private void LoadData()
        {
            try
            {
                _dtOrders = _service.GetOrders(_chkIncludeClosed.IsChecked ?? false);
                ApplyFilter();
                UpdateStats();
            }
            catch (Exception ex) { _toast.Show(ErrorReporter.ReportError(ex, "طلبيات الخرسانة", "تعذر تحميل أوامر الطلب."), false); }
        }

        private void ApplyFilter()
        {
            if (_dtOrders == null) return;
            // The search text is trimmed and passed through FormKit.EscapeLike before it is placed
            // inside LIKE '%...%' patterns of a DataView RowFilter expression.
            string search = FormKit.EscapeLike((_txtSearch.Text ?? string.Empty).Trim());
            var filters = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(search))
                filters.Add("(order_code LIKE '%" + search + "%' OR cus_name LIKE '%" + search + "%' OR project_name LIKE '%" + search + "%' OR customer_ref LIKE '%" + search + "%')");
            if (_cmbFilterStatus.SelectedIndex == 1) filters.Add("order_status = 'draft'");
            else if (_cmbFilterStatus.SelectedIndex == 2) filters.Add("order_status = 'approved'");
            else if (_cmbFilterStatus.SelectedIndex == 3) filters.Add("order_status = 'completed'");
            else if (_cmbFilterStatus.SelectedIndex == 4) filters.Add("order_status = 'canceled'");
            // Conditions are joined with AND, so the search and the status filter both apply. With
            // neither, the empty string clears the filter. Example: a search for a code with the
            // approved filter gives the search clause AND order_status = 'approved'.
            _dtOrders.DefaultView.RowFilter = string.Join(" AND ", filters);
            // ItemsSource is assigned again on every call, which keeps the grid on the current
            // table after LoadData has replaced it.
            _grid.ItemsSource = _dtOrders.DefaultView;
        }

        /// <summary>
        /// The totals walk all rows of the cached table rather than the filtered view, so the
        /// search and status filters do not change the header cards, and canceled and completed
        /// rows are skipped. Example: open orders of 10 and 5 m3 with 4 and 0 delivered give 2
        /// orders, 15.00 requested, 4.00 delivered and 11.00 remaining. Here the remainder is not
        /// clamped at zero, unlike the per-order figure.
        /// </summary>
        private void UpdateStats()
        {
            if (_dtOrders == null) return;
            int totalOrders = 0;
            decimal totalReq = 0, totalDel = 0;
            foreach (DataRow r in _dtOrders.Rows)
            {
                string status = Convert.ToString(r["order_status"]);
                if (status == "canceled" || status == "completed") continue;
                totalOrders++;
                totalReq += Convert.ToDecimal(r["requested_qty_m3"]);
                totalDel += Convert.ToDecimal(r["delivered_qty_m3"]);
            }
            _statTotalOrders.Text  = totalOrders.ToString();
            _statRequestedM3.Text = totalReq.ToString("N2");
            _statDeliveredM3.Text = totalDel.ToString("N2");
            _statRemainingM3.Text = (totalReq - totalDel).ToString("N2");
        }

        /// <summary>
        /// Does nothing while the form holds an unsaved order. Approval needs the approve flag and
        /// any other status needs the edit flag, and this check holds whatever the button state. On
        /// success the list and the form are reloaded so the badge and buttons follow the new
        /// status. On failure the service's error text is shown, or a default message when that
        /// text is null.
        /// </summary>
        private void UpdateStatus(string newStatus, string msg)
        {
            if (_editingOrderId <= 0) return;
            if (newStatus == "approved"
                ? !RequireAccess(_canApprove, "اعتماد طلبيات الأوامر")
                : !RequireAccess(_canEdit, "تحديث حالة الطلب")) return;
            if (_service.UpdateStatus(_editingOrderId, newStatus, out string err))
            {
                _toast.Show(msg, true);
                LoadData();
                LoadFormByOrderId(_editingOrderId);
            }
            else
                _toast.Show(err ?? "تعذر تحديث حالة الطلب", false);
        }

        /// <summary>
        /// Returns the flag unchanged and, when it is false, shows a no-permission toast that names
        /// the action.
        /// </summary>
        private bool RequireAccess(bool allowed, string action)
        {
            if (allowed) return true;
            _toast.Show("لا تملك صلاحية " + action + ".", false);
            return false;
        }

        /// <summary>
        /// Empty or whitespace text counts as a valid absent value and returns true with null. Text
        /// that fails to parse with the invariant culture and NumberStyles.Any shows a toast with
        /// the label, focuses the box and returns false, which the caller uses to abort the save.
        /// </summary>
        private bool TryParseOptionalDecimal(TextBox box, string label, out decimal? value)
        {
            value = null;
            string text = (box?.Text ?? string.Empty).Trim();
            if (text.Length == 0) return true;
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal parsed))
            {
                _toast.Show("قيمة " + label + " غير صالحة", false);
                box.Focus();
                return false;
            }
            value = parsed;
            return true;
        }

        /// <summary>
        /// Puts the form back into new-order mode. The id is zero and the remembered mix and
        /// version are cleared, so the next save adds a record and takes the mix's current version.
        /// Approve and Complete are disabled because nothing has been saved yet, and New and Save
        /// follow the add flag.
        /// </summary>
        private void ResetForm()
        {
            _editingOrderId    = 0;
            _editingMixId      = 0;
            _editingVersionId  = null;
            _lblOrderCode.Text    = "—";
            _lblStatusBadge.Text  = "مسودة";
            _lblStatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D6CDF"));
            _dtOrderDate.SelectedDate  = DateTime.Today;
            _cmbCustomer.SelectedIndex = -1;
            _cmbProject.SelectedIndex  = -1;
            _txtSiteLocation.Text      = string.Empty;
            _cmbMixDesign.SelectedIndex= -1;
            _txtRequestedQty.Text      = "٠.٠٠";
            _txtSlump.Text             = string.Empty;
            _txtPricePerM3.Text        = "0.00";
            _lblTotalAmount.Text       = "٠.٠٠";
            _chkPumpRequired.IsChecked = false;
            _cmbPumpVehicle.SelectedIndex = -1;
            _cmbPumpVehicle.IsEnabled  = false;
            _txtContactPerson.Text     = string.Empty;
            _txtContactPhone.Text      = string.Empty;
            _txtNotes.Text             = string.Empty;
            _pbProgress.Value          = 0;
            _lblProgressPct.Text       = "0%";
            _lblSummaryDelivered.Text  = "٠.٠٠";
            _lblSummaryRemaining.Text  = "٠.٠٠";
            _btnApprove.IsEnabled      = false;
            _btnComplete.IsEnabled     = false;
            _btnNew.IsEnabled          = _canAdd;
            _btnSave.IsEnabled         = _canAdd;
        }

        /// <summary>
        /// Reads one order from the service and fills every field, the progress tab and the button
        /// states. If the service returns null, the previous form contents and editing id are kept.
        /// </summary>
        private void LoadFormByOrderId(long orderId)
        {
            var row = _service.GetOrderById(orderId);
            if (row == null) return;
            _editingOrderId = orderId;
            _editingMixId = Convert.ToInt32(row["mix_id"]);
            // A null version stays null, which lets BtnSave fall back to the selected mix's
            // current version.
            _editingVersionId = row["version_id"] != DBNull.Value ? Convert.ToInt32(row["version_id"]) : (int?)null;
            _lblOrderCode.Text = Convert.ToString(row["order_code"]);
            string status = Convert.ToString(row["order_status"]);
            SetStatusBadge(status);
            _dtOrderDate.SelectedDate   = Convert.ToDateTime(row["order_date"]);
            _cmbCustomer.SelectedValue  = Convert.ToInt32(row["cus_id"]);
            // The project is optional, and a stored null clears the combo so that a selection from
            // the previous order does not carry over.
            if (row["project_id"] != DBNull.Value) _cmbProject.SelectedValue = Convert.ToInt32(row["project_id"]);
            else _cmbProject.SelectedIndex = -1;
            _txtSiteLocation.Text         = Convert.ToString(row["site_location"]);
            _cmbMixDesign.SelectedValue   = Convert.ToInt32(row["mix_id"]);
            decimal reqQty = Convert.ToDecimal(row["requested_qty_m3"]), dlvQty = Convert.ToDecimal(row["delivered_qty_m3"]);
            // Amounts are written with invariant N2, which includes a comma group separator.
            // BtnSave parses with NumberStyles.Any and the invariant culture, which accepts that
            // separator, so 1250 shown as 1,250.00 reads back as 1250.
            _txtRequestedQty.Text         = reqQty.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            if (row["slump_cm"] != DBNull.Value) _txtSlump.Text = Convert.ToDecimal(row["slump_cm"]).ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            else _txtSlump.Text = string.Empty;
            decimal price = Convert.ToDecimal(row["price_per_m3"]);
            _txtPricePerM3.Text           = price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            // This is the same product that UpdateTotalFromPricing computes from the two boxes,
            // written from the stored values.
            _lblTotalAmount.Text          = (reqQty * price).ToString("N2");
            // pump_required is read as an integer flag where 1 means required. A vehicle is
            // selected only when the flag is set and an id is stored.
            bool pumpReq                  = Convert.ToInt32(row["pump_required"]) == 1;
            _chkPumpRequired.IsChecked    = pumpReq;
            _cmbPumpVehicle.IsEnabled     = pumpReq;
            if (pumpReq && row["pump_vehicle_id"] != DBNull.Value) _cmbPumpVehicle.SelectedValue = Convert.ToInt32(row["pump_vehicle_id"]);
            else _cmbPumpVehicle.SelectedIndex = -1;
            _txtContactPerson.Text        = Convert.ToString(row["contact_person"]);
            _txtContactPhone.Text         = Convert.ToString(row["contact_phone"]);
            _txtNotes.Text                = Convert.ToString(row["notes"]);
            // The remainder is clamped at zero and the percentage at 100, and a zero requested
            // quantity shows 0%. Example: 8 requested and 2 delivered give 25.0% and 6.00
            // remaining, while 8 requested and 10 delivered give 100.0% and 0.00.
            decimal remaining             = Math.Max(0, reqQty - dlvQty);
            double pct                    = reqQty > 0 ? Math.Min(100, (double)(dlvQty / reqQty * 100)) : 0;
            _pbProgress.Value             = pct;
            _lblProgressPct.Text          = string.Format("{0:0.0}%", pct);
            _lblSummaryDelivered.Text     = string.Format("{0:N2}", dlvQty);
            _lblSummaryRemaining.Text     = string.Format("{0:N2}", remaining);
            // Approve is enabled only from draft with the approve flag, and Complete only from
            // approved or in_progress with the edit flag. Save follows the edit flag because a
            // loaded order can only be updated.
            _btnApprove.IsEnabled         = status == "draft" && _canApprove;
            _btnComplete.IsEnabled        = (status == "approved" || status == "in_progress") && _canEdit;
            _btnNew.IsEnabled             = _canAdd;
            _btnSave.IsEnabled            = _canEdit;
        }

        /// <summary>
        /// Maps each known status code to a label and a background brush. Any other code is shown
        /// raw on the muted brush.
        /// </summary>
        private void SetStatusBadge(string status)
        {
            switch (status)
            { case "draft": _lblStatusBadge.Text = "مسودة"; _lblStatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D6CDF")); break;
              case "approved": _lblStatusBadge.Text = "معتمد"; _lblStatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F766E")); break;
              case "in_progress": _lblStatusBadge.Text = "جاري التنفيذ"; _lblStatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706")); break;
              case "completed": _lblStatusBadge.Text = "مكتمل"; _lblStatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2F9E44")); break;
              case "canceled": _lblStatusBadge.Text = "ملغي"; _lblStatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706")); break;
              default: _lblStatusBadge.Text = status; _lblStatusBadge.Background = FormKit.MutedBrush(); break; }
        }

        /// <summary>
        /// A box that fails to parse counts as zero, because TryParse writes 0 to its out value on
        /// failure, so the total then shows 0.00 rather than an error. The null checks cover calls
        /// made while the mix tab is still being built.
        /// </summary>
        private void UpdateTotalFromPricing()
        {
            decimal qty = 0, price = 0;
            decimal.TryParse(_txtRequestedQty?.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out qty);
            decimal.TryParse(_txtPricePerM3?.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out price);
            if (_lblTotalAmount != null) _lblTotalAmount.Text = (qty * price).ToString("N2");
        }

        /// <summary>
        /// Only clears the form. The list selection and the cached table stay as they are.
        /// </summary>
        private void BtnNew_Click(object sender, RoutedEventArgs e) => ResetForm();

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The permission checked depends on whether the form holds a saved order: edit for an
            // update, add for a new order.
            if (!RequireAccess(_editingOrderId > 0 ? _canEdit : _canAdd, _editingOrderId > 0 ? "تعديل الطلبات" : "إضافة الطلبات")) return;
            // Checks stop at the first problem, in this order: date, customer, site location, mix,
            // quantity, slump, price. Each one shows a toast, and most move focus to the failing
            // field.
            if (!_dtOrderDate.SelectedDate.HasValue)             { _toast.Show("التاريخ مطلوب", false); return; }
            if (_cmbCustomer.SelectedValue == null)              { _toast.Show("اختر العميل", false); _cmbCustomer.Focus(); return; }
            int customerId    = Convert.ToInt32(_cmbCustomer.SelectedValue);
            // The project is optional and goes as null when nothing is selected, including when
            // its row is hidden.
            int? projectId    = _cmbProject.SelectedValue != null ? (int?)Convert.ToInt32(_cmbProject.SelectedValue) : null;
            string siteLoc    = _txtSiteLocation.Text.Trim();
            if (string.IsNullOrWhiteSpace(siteLoc)) { _toast.Show("موقع الصب مطلوب", false); _txtSiteLocation.Focus(); return; }
            if (_cmbMixDesign.SelectedValue == null)              { _toast.Show("اختر تصميم الخلطة", false); _cmbMixDesign.Focus(); return; }
            int mixId         = Convert.ToInt32(_cmbMixDesign.SelectedValue);
            // The stored version is reused only when editing the same mix that was loaded.
            // Example: an order loaded with mix 5 and version 12 saves version 12 while mix 5
            // stays selected. Switching to mix 7, whose current_version_id is 20, saves version
            // 20. Without a positive current version, null is sent.
            int? versionId    = (_editingOrderId > 0 && mixId == _editingMixId && _editingVersionId.HasValue) ? _editingVersionId : null;
            if (!versionId.HasValue)
            {
                DataRowView mixRow = _cmbMixDesign.SelectedItem as DataRowView;
                if (mixRow != null && mixRow.Row.Table.Columns.Contains("current_version_id")
                    && mixRow["current_version_id"] != DBNull.Value
                    && Convert.ToInt32(mixRow["current_version_id"]) > 0)
                    versionId = Convert.ToInt32(mixRow["current_version_id"]);
            }
            decimal reqQty    = 0;
            // The quantity is required and must be positive. Empty or non-numeric text fails the
            // parse and gets the same message as zero.
            if (!decimal.TryParse(_txtRequestedQty.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out reqQty) || reqQty <= 0)
            { _toast.Show("الكمية المطلوبة يجب أن تكون أكبر من صفر", false); _txtRequestedQty.Focus(); return; }
            if (!TryParseOptionalDecimal(_txtSlump, "الهبوط", out decimal? slump)) return;
            if (!TryParseOptionalDecimal(_txtPricePerM3, "سعر الم٣", out decimal? priceValue)) return;
            // An empty price box becomes 0, while an empty slump stays null.
            decimal price     = priceValue.GetValueOrDefault();
            bool pumpReq      = _chkPumpRequired.IsChecked ?? false;
            // A vehicle id is sent only when pump service is checked and a vehicle is selected.
            int? pumpVeh      = pumpReq && _cmbPumpVehicle.SelectedValue != null ? (int?)Convert.ToInt32(_cmbPumpVehicle.SelectedValue) : null;
            string contact    = _txtContactPerson.Text.Trim();
            string phone      = _txtContactPhone.Text.Trim();
            string notes      = _txtNotes.Text.Trim();
            // The status argument is null for an update and draft for a new order, and the editing
            // id of 0 tells the service to add a record.
            ConcreteOrderService.SaveResult result = _service.SaveOrder(_editingOrderId, _dtOrderDate.SelectedDate.Value, customerId, projectId, siteLoc, mixId, versionId, reqQty, slump, pumpReq, pumpVeh, contact, phone, price, _editingOrderId > 0 ? null : "draft", notes, _userId);
            // On success the list is refreshed first and the form is then reloaded from the id the
            // service returns. A newly added order therefore switches the form into edit mode and
            // shows its code.
            if (result.Success) { _toast.Show(result.Message, true); long savedId = result.OrderId; LoadData(); LoadFormByOrderId(savedId); } else _toast.Show(result.Message, false);
        }

        /// <summary>
        /// Both buttons go through UpdateStatus, which applies its own permission check and reloads
        /// the list and form on success.
        /// </summary>
        private void BtnApprove_Click(object s, RoutedEventArgs e)  => UpdateStatus("approved", "تم اعتماد الطلب");
        private void BtnComplete_Click(object s, RoutedEventArgs e) => UpdateStatus("completed", "تم إنجاز الطلب");
    }
}
