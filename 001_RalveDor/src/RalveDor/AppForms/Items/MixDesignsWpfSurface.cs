/*
 * Builds a right-to-left WPF screen for maintaining mix designs: a filterable list of mixes on one
 * side and, on the other, tabs for a mix's header fields, its component lines, a batch consumption
 * calculator and its version history. All data goes through MixDesignService except the
 * cost-center list, which is read with a direct query. Picking a mix loads its header and version
 * list, and the first version row then loads its lines and batch preview. Each line add or remove
 * is written to the service at once and reloaded, so _dtLines holds what the service last
 * returned. The host constructs the control, calls InitializeSurface to load data, and listens for
 * CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Workshop;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// A UserControl that builds all of its visual tree in code. The permission flags passed to the
    /// constructor decide which buttons act; every action re-checks them through EnsureAllowed
    /// before calling the service.
    /// </summary>
    public sealed class MixDesignsWpfSurface : UserControl
    {
        /// <summary>
        /// One service instance per surface, used for every mix, version, line and batch-preview
        /// call.
        /// </summary>
        private readonly MixDesignService _service = new MixDesignService();
        /// <summary>
        /// The single feedback channel for the screen: validation messages, permission refusals and
        /// service results are all shown through this toast, with a true flag for success and false
        /// for failure.
        /// </summary>
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        /// <summary>
        /// Passed to every service call that writes data, so the service can record who made the
        /// change.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Checked only by Save when _editingMixId is 0, that is, when a new mix is being created.
        /// </summary>
        private readonly bool _canAdd;
        /// <summary>
        /// Needed for editing an existing mix, adding or removing lines, saving lines, creating a
        /// version copy, and also for approval, since approval runs through
        /// SaveMixLinesServerProcessed, which checks this flag first.
        /// </summary>
        private readonly bool _canEdit;
        /// <summary>
        /// Decides whether the approve button is enabled on a draft version, and is checked again
        /// before any approval is sent to the service.
        /// </summary>
        private readonly bool _canApprove;

        /// <summary>
        /// Full result of the last GetMixDesigns call. The list grid shows it through DefaultView
        /// with a RowFilter, while the header statistics count every row of the table, so they
        /// ignore the search text and status filter.
        /// </summary>
        private DataTable _dtMixes;
        private DataGrid _grid;
        private TextBox _txtSearch;
        private ComboBox _cmbFilterStatus;
        private CheckBox _chkShowInactive;
        /// <summary>
        /// Value labels of the four header statistic cards. CreateStat hands them back through its
        /// out parameter and UpdateStatistics writes the counts.
        /// </summary>
        private TextBlock _statTotal, _statApproved, _statDrafts, _statActive;

        // Details panel
        private TextBlock _lblCode;
        private TextBlock _lblVersionBadge;
        private TextBox _txtName;
        private TextBox _txtStrength, _txtSlump, _txtTargetQty, _txtNotes;
        private ComboBox _cmbFinalProduct, _cmbCostCenter;
        private CheckBox _chkActive;

        // Compositions
        private DataGrid _gridLines;
        /// <summary>
        /// Lines of the currently loaded version as returned by GetVersionLines.
        /// GetCurrentUiLinesDtos rebuilds the full line list from this table whenever lines are
        /// added, removed, saved or approved.
        /// </summary>
        private DataTable _dtLines;
        private ComboBox _cmbAddRawMaterial;
        private TextBox _txtAddQty, _txtAddWastage, _txtAddLineNotes;
        private Button _btnAddLine;
        private Button _btnRemoveLine;

        // Batch Preview
        private TextBox _txtBatchQtyPreview;
        private DataGrid _gridBatchPreview;
        /// <summary>
        /// Result of CalculateBatchConsumption for the current version and the quantity typed in
        /// the preview box; it is replaced on each refresh.
        /// </summary>
        private DataTable _dtBatchPreview;

        // Versions
        private DataGrid _gridVersions;
        private DataTable _dtVersions;

        private Button _btnNew, _btnSave, _btnApproveVersion, _btnNewVersionCopy;

        /// <summary>
        /// Id of the mix shown in the form; 0 means a new, unsaved mix. Save chooses between the
        /// add and edit permission from this value, and line saves send it to the service.
        /// </summary>
        private int _editingMixId;
        /// <summary>
        /// Id of the version whose lines are shown; 0 means none is loaded. The batch preview, line
        /// edits, approval and version copy all stop or warn while it is 0 or less.
        /// </summary>
        private int _currentVersionId;
        /// <summary>
        /// Used only for the version badge text and the approval confirmation prompt.
        /// </summary>
        private int _currentVersionNum = 1;
        /// <summary>
        /// When true, adding or removing lines is refused and the approve button stays disabled;
        /// LoadVersionDetails sets it from the selected version row.
        /// </summary>
        private bool _isCurrentVersionApproved;
        /// <summary>
        /// Re-entry guard for the mix list: while it is true, Grid_SelectionChanged ignores
        /// selection changes. LoadNew and Grid_SelectionChanged set it and clear it in finally
        /// blocks.
        /// </summary>
        private bool _suppressGridEvents;
        /// <summary>
        /// Raised by the close button; the surface does not close itself, so the hosting window
        /// must handle it.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Only stores the permissions, applies the right-to-left layout, font and background, and
        /// builds the controls. No data is loaded until InitializeSurface is called.
        /// </summary>
        public MixDesignsWpfSurface(int userId, bool canAdd, bool canEdit, bool canApprove = false)
        {
            _userId = userId;
            _canAdd = canAdd;
            _canEdit = canEdit;
            _canApprove = canApprove;
            // With right-to-left flow, column 0 of the main grid, which holds the mix list, is
            // drawn on the right and the details panel on the left.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            BuildUi();
        }

        /// <summary>
        /// Order matters: combo sources must be loaded before any mix is put into the form, because
        /// LoadMixIntoForm selects products and cost centers by SelectedValue, which can only match
        /// items already present. RefreshGrid then fills the list and statistics, and LoadNew
        /// leaves the form as a blank new mix.
        /// </summary>
        public void InitializeSurface()
        {
            LoadComboData();
            RefreshGrid();
            LoadNew();
        }

        /// <summary>
        /// Lays out the root DockPanel: header at the top, then the toast, the action bar at the
        /// bottom, and the two-column body added last so that it fills the remaining space.
        /// </summary>
        private void BuildUi()
        {
            var root = new DockPanel { Margin = new Thickness(14) };
            Content = root;

            // ======================================================
            // Header
            // ======================================================
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(header, Dock.Top);

            var titleStack = new StackPanel { Orientation = Orientation.Horizontal };
            titleStack.Children.Add(new TextBlock { Text = "تصميم الخلطات العملية", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = FormKit.PrimaryBrush(), VerticalAlignment = VerticalAlignment.Center });
            titleStack.Children.Add(new TextBlock { Text = "نسب الخلطات النهائية — تحديد التركيب القياسي والمعايرة", FontSize = 13, Foreground = FormKit.MutedBrush(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            DockPanel.SetDock(titleStack, Dock.Left);
            header.Children.Add(titleStack);

            var statsStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            statsStack.Children.Add(CreateStat("الخلطات المسجلة", out _statTotal, "#334155"));
            statsStack.Children.Add(CreateStat("المعتمدة", out _statApproved, "#15803d"));
            statsStack.Children.Add(CreateStat("المسودات", out _statDrafts, "#b45309"));
            statsStack.Children.Add(CreateStat("خلطات جارية", out _statActive, "#2563eb"));
            header.Children.Add(statsStack);
            root.Children.Add(header);

            // ======================================================
            // Toast row (just below header)
            // ======================================================
            DockPanel.SetDock(_toast.Root, Dock.Top);
            root.Children.Add(_toast.Root);

            // ======================================================
            // Action buttons (bottom bar)
            // ======================================================
            var actionsDock = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            // This bottom bar has to be added to the root before the main grid; a DockPanel
            // stretches its last child over the space left, and that child must be the body.
            DockPanel.SetDock(actionsDock, Dock.Bottom);

            var actionsLeft = new StackPanel { Orientation = Orientation.Horizontal };
            _btnNew = FormKit.SecondaryButton("جديد");
            _btnNew.Margin = new Thickness(0, 0, 8, 0);
            // Clears the form for a new mix without calling the service.
            _btnNew.Click += (_, __) => LoadNew();
            actionsLeft.Children.Add(_btnNew);

            _btnSave = FormKit.PrimaryButton("حفظ");
            _btnSave.Margin = new Thickness(0, 0, 8, 0);
            // Saves only the header fields of the mix; lines are saved separately through the
            // composition tab or the approve button.
            _btnSave.Click += (_, __) => Save();
            actionsLeft.Children.Add(_btnSave);

            // Stays disabled until a draft version is loaded; LoadVersionDetails enables it only
            // when the user has approval permission.
            _btnApproveVersion = FormKit.PrimaryButton("اعتماد الكمية والمكونات");
            _btnApproveVersion.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#15803d"));
            _btnApproveVersion.Margin = new Thickness(0, 0, 8, 0);
            _btnApproveVersion.Click += (_, __) => ApproveVersion();
            actionsLeft.Children.Add(_btnApproveVersion);

            // Stays disabled until a mix is loaded; LoadMixIntoForm enables it according to the
            // edit permission.
            _btnNewVersionCopy = FormKit.SecondaryButton("نسخة جديدة للتعديل");
            _btnNewVersionCopy.Margin = new Thickness(0, 0, 8, 0);
            _btnNewVersionCopy.Click += (_, __) => CreateNewVersionCopy();
            actionsLeft.Children.Add(_btnNewVersionCopy);

            actionsDock.Children.Add(actionsLeft);

            var closeBtn = FormKit.SecondaryButton("إغلاق");
            DockPanel.SetDock(closeBtn, Dock.Right);
            // The null-conditional call means clicking close does nothing when no host has
            // subscribed.
            closeBtn.Click += (_, __) => CloseRequested?.Invoke(this, EventArgs.Empty);
            actionsDock.Children.Add(closeBtn);

            root.Children.Add(actionsDock);

            // ======================================================
            // Main body (two columns)
            // ======================================================
            var mainGrid = new Grid();
            // A fixed 420-unit list column, a 10-unit gap column, and a star column giving all
            // remaining width to the details panel.
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var listBorder = CreateListPanel();
            Grid.SetColumn(listBorder, 0);
            mainGrid.Children.Add(listBorder);

            var detailsBorder = CreateDetailsPanel();
            Grid.SetColumn(detailsBorder, 2);
            mainGrid.Children.Add(detailsBorder);

            // Added last, so it takes the space between the header rows and the bottom bar.
            root.Children.Add(mainGrid);
        }

        /// <summary>
        /// Builds one statistic card: a small muted label over a bold value that starts at "0". The
        /// value TextBlock is returned through the out parameter so the caller can keep it in a
        /// field and update it later.
        /// </summary>
        private Border CreateStat(string label, out TextBlock value, string accent)
        {
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 12, 6),
                Margin = new Thickness(6, 0, 0, 0)
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = FormKit.MutedBrush() });
            // The accent is a hex color string parsed by ColorConverter; only the value text uses
            // it, the label stays muted.
            value = new TextBlock { Text = "0", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accent)) };
            sp.Children.Add(value);
            border.Child = sp;
            return border;
        }

        private Border CreateListPanel()
        {
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10)
            };

            var dock = new DockPanel();

            // Filter panel
            var filterPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(filterPanel, Dock.Top);

            var searchDock = new DockPanel();
            _txtSearch = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), BorderBrush = FormKit.LineBrush() };
            // Each keystroke re-applies the row filter on the in-memory table, with no service
            // call. Before InitializeSurface, ApplyFilter returns early because _dtMixes is still
            // null.
            _txtSearch.TextChanged += (_, __) => ApplyFilter();
            searchDock.Children.Add(_txtSearch);
            filterPanel.Children.Add(searchDock);

            var filterDock = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            _cmbFilterStatus = new ComboBox { Height = 28, Width = 150 };
            _cmbFilterStatus.Items.Add("جميع الخلطات");
            _cmbFilterStatus.Items.Add("معتمدة فقط");
            _cmbFilterStatus.Items.Add("مسودات (غير معتمدة)");
            // Index 0 means no status filter, 1 keeps approved mixes and 2 keeps drafts;
            // ApplyFilter reads these positions, so the item order must stay in step with it.
            _cmbFilterStatus.SelectedIndex = 0;
            _cmbFilterStatus.SelectionChanged += (_, __) => ApplyFilter();
            DockPanel.SetDock(_cmbFilterStatus, Dock.Left);
            filterDock.Children.Add(_cmbFilterStatus);

            _chkShowInactive = new CheckBox { Content = "عرض المعطلة", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            // Unlike the search box and the status combo, this checkbox asks the service for a new
            // mix list, because inactive mixes are included or excluded by GetMixDesigns itself
            // and not by the row filter.
            _chkShowInactive.Checked += (_, __) => RefreshGrid();
            _chkShowInactive.Unchecked += (_, __) => RefreshGrid();
            filterDock.Children.Add(_chkShowInactive);

            filterPanel.Children.Add(filterDock);
            dock.Children.Add(filterPanel);

            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                RowHeaderWidth = 0
            };
            // Columns are bound by the column names of the table returned by GetMixDesigns; a
            // renamed column on the service side leaves its grid column empty.
            _grid.Columns.Add(new DataGridTextColumn { Header = "الكود", Binding = new System.Windows.Data.Binding("كود_الخلطة"), Width = new DataGridLength(75) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "اسم الخلطة", Binding = new System.Windows.Data.Binding("اسم_الخلطة"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "المقاومة", Binding = new System.Windows.Data.Binding("المقاومة"), Width = new DataGridLength(65) });
            // The format appends a centimetre unit to the raw slump value when it is displayed.
            _grid.Columns.Add(new DataGridTextColumn { Header = "الهبوط", Binding = new System.Windows.Data.Binding("الهبوط") { StringFormat = "{0} سم" }, Width = new DataGridLength(55) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "الإصدار", Binding = new System.Windows.Data.Binding("رقم_الإصدار"), Width = new DataGridLength(70) });
            // Selecting a row loads that mix into the details panel.
            _grid.SelectionChanged += Grid_SelectionChanged;
            dock.Children.Add(_grid);

            border.Child = dock;
            return border;
        }

        private Border CreateDetailsPanel()
        {
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14)
            };

            var dock = new DockPanel();

            // Header badge
            var hdr = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(hdr, Dock.Top);

            var leftHdr = new StackPanel { Orientation = Orientation.Horizontal };
            leftHdr.Children.Add(new TextBlock { Text = "كود الخلطة: ", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = FormKit.TextBrush() });
            _lblCode = new TextBlock { Text = "جديد", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = FormKit.PrimaryBrush() };
            leftHdr.Children.Add(_lblCode);
            hdr.Children.Add(leftHdr);

            // Starting state of the badge; LoadNew and LoadVersionDetails later rewrite both its
            // text and its background color.
            _lblVersionBadge = new TextBlock { Text = "الإصدار 1 (مسودة)", FontWeight = FontWeights.Bold, FontSize = 13, Foreground = Brushes.White, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b45309")), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(_lblVersionBadge, Dock.Right);
            hdr.Children.Add(_lblVersionBadge);
            dock.Children.Add(hdr);

            // Tabs
            var tabs = FormKit.CompactTabs();
            tabs.Items.Add(new TabItem { Header = "بيانات الخلطة (العامة)", Content = BuildTabGeneralInfo() });
            tabs.Items.Add(new TabItem { Header = "تفاصيل الخلطة (المكونات)", Content = BuildTabComposition() });
            tabs.Items.Add(new TabItem { Header = "حاسبة التشغيلة الإنتاجية", Content = BuildTabBatchPreview() });
            tabs.Items.Add(new TabItem { Header = "سجل إصدارات الخلطة", Content = BuildTabVersions() });
            dock.Children.Add(tabs);

            border.Child = dock;
            return border;
        }

        // --------------------------------------------------------
        // Tab content builders
        // --------------------------------------------------------
        private System.Windows.UIElement BuildTabGeneralInfo()
        {
            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int row = 0;
            _txtName = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
            AddRow(grid, "اسم الخلطة العملية *:", _txtName, ref row);

            _cmbFinalProduct = new ComboBox { Height = 32 };
            AddRow(grid, "المنتج النهائي المخرج *:", _cmbFinalProduct, ref row);

            // Starting default, the same text LoadNew restores. The strength field is saved as
            // free text and is never parsed.
            _txtStrength = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Text = "450 كجم/سم2" };
            AddRow(grid, "المقاومة 28 يوم:", _txtStrength, ref row);

            _txtSlump = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Text = "10 و10 سم" };
            AddRow(grid, "قياس الهبوط (الأقصى):", _txtSlump, ref row);

            // Read-only in the UI; its value comes only from LoadNew's default or from the mix row
            // loaded by LoadMixIntoForm, and Save sends it back.
            _txtTargetQty = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Text = "1.00000", IsReadOnly = true, Background = FormKit.SoftBackgroundBrush() };
            AddRow(grid, "الكمية النظرية القياسية (للمتر):", _txtTargetQty, ref row);

            _cmbCostCenter = new ComboBox { Height = 32 };
            AddRow(grid, "مركز التكلفة الافتراضي:", _cmbCostCenter, ref row);

            _chkActive = new CheckBox { Content = "خلطة قياسية نشطة ومعتمدة للمعمل", IsChecked = true, Margin = new Thickness(0, 6, 0, 6) };
            AddRow(grid, "حالة التفعيل:", _chkActive, ref row);

            _txtNotes = new TextBox { Height = 70, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
            AddRow(grid, "ملاحظات الخلطة / ظروف التنفيذ:", _txtNotes, ref row);

            sv.Content = grid;
            return sv;
        }

        private System.Windows.UIElement BuildTabComposition()
        {
            var dock = new DockPanel { Margin = new Thickness(8) };

            // Add Composition Panel
            var addBorder = new Border { Background = FormKit.SoftBackgroundBrush(), BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(addBorder, Dock.Top);

            var addStack = new StackPanel();
            addStack.Children.Add(new TextBlock { Text = "إضافة مكون خام جديد للخلطة", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6), Foreground = FormKit.PrimaryBrush() });

            var addRow1 = new DockPanel();
            // Filled by LoadComboData; its SelectedValue is the "رقم" column, the value used as
            // ItemUnitId for a new line and for the duplicate check.
            _cmbAddRawMaterial = new ComboBox { Height = 30, Width = 280, Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(_cmbAddRawMaterial, Dock.Left);
            addRow1.Children.Add(_cmbAddRawMaterial);

            var qtyPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0) };
            qtyPanel.Children.Add(new TextBlock { Text = "الكمية المطلوبة:", VerticalAlignment = VerticalAlignment.Center });
            // Raw text; AddMixLineLocal validates it with a lower bound of 0, and the wastage box
            // below with bounds 0 to 100.
            _txtAddQty = new TextBox { Height = 30, Width = 80, VerticalContentAlignment = VerticalAlignment.Center, Text = "0" };
            qtyPanel.Children.Add(new Border { Child = _txtAddQty });
            DockPanel.SetDock(qtyPanel, Dock.Left);
            addRow1.Children.Add(qtyPanel);

            var wasPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0) };
            wasPanel.Children.Add(new TextBlock { Text = "الهدر %:", VerticalAlignment = VerticalAlignment.Center });
            _txtAddWastage = new TextBox { Height = 30, Width = 60, VerticalContentAlignment = VerticalAlignment.Center, Text = "0" };
            wasPanel.Children.Add(new Border { Child = _txtAddWastage });
            DockPanel.SetDock(wasPanel, Dock.Left);
            addRow1.Children.Add(wasPanel);

            _txtAddLineNotes = new TextBox { Height = 30, Margin = new Thickness(0, 0, 8, 0), ToolTip = "ملاحظات إضافية (اختيارية)" };
            addRow1.Children.Add(_txtAddLineNotes);

            _btnAddLine = FormKit.PrimaryButton("إضافة +");
            _btnAddLine.Height = 30;
            _btnAddLine.Margin = new Thickness(8, 0, 0, 0);
            // Adding a line writes to the service at once; it does not stage the line locally.
            _btnAddLine.Click += (_, __) => AddMixLineLocal();
            DockPanel.SetDock(_btnAddLine, Dock.Right);
            addRow1.Children.Add(_btnAddLine);

            addStack.Children.Add(addRow1);
            addBorder.Child = addStack;
            dock.Children.Add(addBorder);

            // Action panel below list (Remove)
            var actionsDock = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(actionsDock, Dock.Bottom);

            _btnRemoveLine = FormKit.SecondaryButton("حذف المكون المحدد");
            // Removing a line also writes the reduced line list to the service at once.
            _btnRemoveLine.Click += (_, __) => RemoveMixLineLocal();
            DockPanel.SetDock(_btnRemoveLine, Dock.Left);
            actionsDock.Children.Add(_btnRemoveLine);

            var btnDirectSave = FormKit.PrimaryButton("حفظ المكونات");
            // Re-sends the lines currently held in _dtLines as a non-approval save, then reloads
            // the version list and the mix list.
            btnDirectSave.Click += (_, __) => SaveMixLinesServerProcessed(false);
            DockPanel.SetDock(btnDirectSave, Dock.Right);
            actionsDock.Children.Add(btnDirectSave);

            dock.Children.Add(actionsDock);

            // Lines Grid
            _gridLines = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                RowHeaderWidth = 0
            };
            _gridLines.Columns.Add(new DataGridTextColumn { Header = "كود الصنف", Binding = new System.Windows.Data.Binding("كود_الصنف"), Width = new DataGridLength(90) });
            _gridLines.Columns.Add(new DataGridTextColumn { Header = "اسم المكون", Binding = new System.Windows.Data.Binding("اسم_الصنف"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _gridLines.Columns.Add(new DataGridTextColumn { Header = "الوحدة", Binding = new System.Windows.Data.Binding("الوحدة"), Width = new DataGridLength(75) });
            // The N5 and N2 formats only change the displayed digits; the stored values are read
            // back unrounded by GetCurrentUiLinesDtos.
            _gridLines.Columns.Add(new DataGridTextColumn { Header = "الكمية (/م³)", Binding = new System.Windows.Data.Binding("الكمية_للمتر3") { StringFormat = "N5" }, Width = new DataGridLength(120) });
            _gridLines.Columns.Add(new DataGridTextColumn { Header = "الهدر", Binding = new System.Windows.Data.Binding("الهدر_نسبة_السماح") { StringFormat = "N2" }, Width = new DataGridLength(75) });
            _gridLines.Columns.Add(new DataGridTextColumn { Header = "الكمية الافتراضية للسح", Binding = new System.Windows.Data.Binding("الكمية_المطلوبة_الافتراضية") { StringFormat = "N5" }, Width = new DataGridLength(140) });
            _gridLines.Columns.Add(new DataGridTextColumn { Header = "ملاحظات", Binding = new System.Windows.Data.Binding("ملاحظات"), Width = new DataGridLength(120) });

            dock.Children.Add(_gridLines);
            return dock;
        }

        private System.Windows.UIElement BuildTabBatchPreview()
        {
            var dock = new DockPanel { Margin = new Thickness(8) };

            var ctrlBorder = new Border { Background = FormKit.SoftBackgroundBrush(), BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(ctrlBorder, Dock.Top);

            var ctrlStack = new StackPanel { Orientation = Orientation.Horizontal };
            ctrlStack.Children.Add(new TextBlock { Text = "حاسبة توزيع المكدس لتشغيلة من متر مكعب:", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Foreground = FormKit.PrimaryBrush() });

            _txtBatchQtyPreview = new TextBox { Height = 30, Width = 90, Text = "1.00", VerticalContentAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold, Margin = new Thickness(6, 0, 10, 0) };
            // Each keystroke triggers a service call for the preview, and the call is skipped
            // while no version is loaded.
            _txtBatchQtyPreview.TextChanged += (_, __) => RefreshBatchPreview();
            ctrlStack.Children.Add(_txtBatchQtyPreview);

            var btn2 = FormKit.SecondaryButton("2 م³");
            btn2.Margin = new Thickness(4, 0, 0, 0);
            // Preset buttons only set the text; the TextChanged handler above does the
            // recalculation.
            btn2.Click += (_, __) => { _txtBatchQtyPreview.Text = "2.00"; };
            ctrlStack.Children.Add(btn2);

            var btn1 = FormKit.SecondaryButton("1 م³");
            btn1.Margin = new Thickness(4, 0, 0, 0);
            btn1.Click += (_, __) => { _txtBatchQtyPreview.Text = "1.00"; };
            ctrlStack.Children.Add(btn1);

            var btn7_5 = FormKit.SecondaryButton("7.5 م³");
            btn7_5.Margin = new Thickness(4, 0, 0, 0);
            btn7_5.Click += (_, __) => { _txtBatchQtyPreview.Text = "7.50"; };
            ctrlStack.Children.Add(btn7_5);

            ctrlBorder.Child = ctrlStack;
            dock.Children.Add(ctrlBorder);

            _gridBatchPreview = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                RowHeaderWidth = 0
            };
            _gridBatchPreview.Columns.Add(new DataGridTextColumn { Header = "المكون الخام", Binding = new System.Windows.Data.Binding("اسم_الصنف"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _gridBatchPreview.Columns.Add(new DataGridTextColumn { Header = "الوحدة", Binding = new System.Windows.Data.Binding("الوحدة"), Width = new DataGridLength(80) });
            _gridBatchPreview.Columns.Add(new DataGridTextColumn { Header = "النسبة للمكعب", Binding = new System.Windows.Data.Binding("النسبة_للمكعب") { StringFormat = "N5" }, Width = new DataGridLength(110) });
            _gridBatchPreview.Columns.Add(new DataGridTextColumn { Header = "الكمية النظرية", Binding = new System.Windows.Data.Binding("الكمية_النظرية") { StringFormat = "N5" }, Width = new DataGridLength(120) });
            _gridBatchPreview.Columns.Add(new DataGridTextColumn { Header = "الهدر", Binding = new System.Windows.Data.Binding("الهدر_نسبة_السماح") { StringFormat = "N2" }, Width = new DataGridLength(75) });
            _gridBatchPreview.Columns.Add(new DataGridTextColumn { Header = "الكمية المطلوبة خصم المخزون", Binding = new System.Windows.Data.Binding("الكمية_المطلوبة") { StringFormat = "N5" }, Width = new DataGridLength(160) });

            dock.Children.Add(_gridBatchPreview);
            return dock;
        }

        private System.Windows.UIElement BuildTabVersions()
        {
            var dock = new DockPanel { Margin = new Thickness(8) };

            var histBorder = new Border { Background = FormKit.SoftBackgroundBrush(), BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(histBorder, Dock.Top);

            // Static explanatory text; nothing in the surface changes it.
            var txtHist = new TextBlock { Text = "سجل إصدارات تركيب الخلطة القياسية. عند التعديل على نسب الخلطة المعتمدة، سيتم الحفاظ على الإصدار السابق محقوناً ومجمداً ويمكن استرداده لمطابقته مع تشغيلات الماضي.", Foreground = FormKit.TextBrush(), TextWrapping = TextWrapping.Wrap };
            histBorder.Child = txtHist;
            dock.Children.Add(histBorder);

            _gridVersions = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                RowHeaderWidth = 0
            };
            _gridVersions.Columns.Add(new DataGridTextColumn { Header = "رقم الإصدار", Binding = new System.Windows.Data.Binding("رقم_الإصدار") { StringFormat = "إصدار {0}" }, Width = new DataGridLength(80) });
            // The status column is shown through WorkshopCodeNames.Converter rather than as its
            // raw value.
            _gridVersions.Columns.Add(new DataGridTextColumn { Header = "حالة الاعتماد", Binding = new System.Windows.Data.Binding("حالة_الاعتماد") { Converter = WorkshopCodeNames.Converter }, Width = new DataGridLength(90) });
            _gridVersions.Columns.Add(new DataGridTextColumn { Header = "تاريخ الاعتماد", Binding = new System.Windows.Data.Binding("تاريخ_الاعتماد"), Width = new DataGridLength(85) });
            _gridVersions.Columns.Add(new DataGridTextColumn { Header = "اسم المعتمد", Binding = new System.Windows.Data.Binding("اسم_المعتمد"), Width = new DataGridLength(120) });
            _gridVersions.Columns.Add(new DataGridTextColumn { Header = "تاريخ الإنشاء", Binding = new System.Windows.Data.Binding("تاريخ_الإنشاء") { StringFormat = "yyyy-MM-dd HH:mm" }, Width = new DataGridLength(130) });
            _gridVersions.Columns.Add(new DataGridTextColumn { Header = "ملاحظات الإصدار", Binding = new System.Windows.Data.Binding("ملاحظات"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

            // Selecting a version row makes it the current version: its lines, badge, button
            // states and batch preview are reloaded.
            _gridVersions.SelectionChanged += (_, __) => GridVersions_SelectionChanged();

            dock.Children.Add(_gridVersions);
            return dock;
        }

        /// <summary>
        /// Appends one auto-height row to a two-column grid, puts the label in column 0 and the
        /// control in column 1, and advances the caller's row counter through the ref parameter, so
        /// consecutive calls stack fields in call order.
        /// </summary>
        private void AddRow(Grid grid, string label, System.Windows.UIElement control, ref int row)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var lbl = new System.Windows.Controls.TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 6, 10, 6)
            };
            System.Windows.Controls.Grid.SetRow(lbl, row);
            System.Windows.Controls.Grid.SetColumn(lbl, 0);
            grid.Children.Add(lbl);

            System.Windows.Controls.Grid.SetRow(control, row);
            System.Windows.Controls.Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            row++;
        }

        // --------------------------------------------------------
        // Data Loading & Logic
        // --------------------------------------------------------
        private void LoadComboData()
        {
            // Load Final Products
            var dtProds = _service.GetAvailableFinalProducts();
            // The combo shows "اسم_الصنف" and uses "رقم" as its value; Save sends that value as
            // the product id and LoadMixIntoForm selects by it.
            _cmbFinalProduct.ItemsSource = dtProds.DefaultView;
            _cmbFinalProduct.DisplayMemberPath = "اسم_الصنف";
            _cmbFinalProduct.SelectedValuePath = "رقم";

            // Load Raw Materials
            var dtMaterials = _service.GetAvailableRawMaterials();
            _cmbAddRawMaterial.ItemsSource = dtMaterials.DefaultView;
            _cmbAddRawMaterial.DisplayMemberPath = "اسم_الصنف";
            _cmbAddRawMaterial.SelectedValuePath = "رقم";

            // Load Cost Centers
            try
            {
                var dt = new DataTable();
                // Cost centers are read with a direct query on "مراكز_التكلفة", filtered to rows
                // where "نشط" is 1 and sorted by name. A mix linked to a center missing from this
                // list cannot be selected, so the combo is left with no selection.
                new DatabaseAccess().GetData("SELECT رقم, اسم_المركز FROM مراكز_التكلفة WHERE نشط=1 ORDER BY اسم_المركز", null, dt);
                _cmbCostCenter.ItemsSource = dt.DefaultView;
                _cmbCostCenter.DisplayMemberPath = "اسم_المركز";
                _cmbCostCenter.SelectedValuePath = "رقم";
            }
            catch (Exception ex)
            {
                // A failure here is logged and reported, and the combo stays empty; the product
                // and material loads above have no such handler, so their exceptions leave this
                // method.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "Mix_CC_Load", "WpfNative.Surface", null, "تحميل مراكز التكلفة لشاشة تصميم الخلطات");
                _toast.Show("تعذر تحميل مراكز التكلفة لربطها.", false);
            }
        }

        /// <summary>
        /// Asks the service for the mix list, including inactive mixes when the checkbox is ticked,
        /// then recomputes statistics from the full table and re-applies the current filter.
        /// </summary>
        private void RefreshGrid()
        {
            _dtMixes = _service.GetMixDesigns(_chkShowInactive.IsChecked == true);
            UpdateStatistics();
            ApplyFilter();
        }

        /// <summary>
        /// Builds a DataView RowFilter from the search text and the status combo and shows the
        /// filtered view in the list grid. Example: searching "A1" with "approved only" selected
        /// gives "(كود_الخلطة LIKE '%A1%' OR اسم_الخلطة LIKE '%A1%' OR المقاومة LIKE '%A1%') AND
        /// معتمدة = 1".
        /// </summary>
        private void ApplyFilter()
        {
            if (_dtMixes == null) return;

            // The trimmed search text goes through FormKit.EscapeLike before it is put inside the
            // LIKE patterns.
            var searchTerm = FormKit.EscapeLike((_txtSearch.Text ?? string.Empty).Trim());
            var filters = new List<string>();
            if (!string.IsNullOrEmpty(searchTerm))
            {
                filters.Add("(كود_الخلطة LIKE '%" + searchTerm + "%' OR اسم_الخلطة LIKE '%" + searchTerm + "%' OR المقاومة LIKE '%" + searchTerm + "%')");
            }

            if (_cmbFilterStatus.SelectedIndex == 1)
            {
                filters.Add("معتمدة = 1");
            }
            else if (_cmbFilterStatus.SelectedIndex == 2)
            {
                filters.Add("معتمدة = 0");
            }

            // With no search text and index 0, the joined string is empty and the view shows every
            // row of _dtMixes.
            _dtMixes.DefaultView.RowFilter = string.Join(" AND ", filters);
            // Reassigned on every call, since RefreshGrid replaces _dtMixes with a new table.
            _grid.ItemsSource = _dtMixes.DefaultView;
        }

        /// <summary>
        /// Counts over all rows of _dtMixes, not the filtered view. Each row is counted as either
        /// approved or draft, so approved plus drafts equals total, while active is counted on its
        /// own. Example: 5 rows, 3 with "معتمدة" = 1 and 4 with "نشطة" = 1 show 5, 3, 2 and 4.
        /// </summary>
        private void UpdateStatistics()
        {
            if (_dtMixes == null) return;
            int total = _dtMixes.Rows.Count;
            int approved = 0;
            int drafts = 0;
            int active = 0;
            foreach (DataRow row in _dtMixes.Rows)
            {
                // Any value other than 1 counts as not approved, and the same applies to the
                // active flag below.
                bool isApproved = Convert.ToInt32(row["معتمدة"]) == 1;
                bool isActive = Convert.ToInt32(row["نشطة"]) == 1;
                if (isApproved) approved++; else drafts++;
                if (isActive) active++;
            }

            _statTotal.Text = total.ToString();
            _statApproved.Text = approved.ToString();
            _statDrafts.Text = drafts.ToString();
            _statActive.Text = active.ToString();
        }

        // --------------------------------------------------------
        // Actions
        // --------------------------------------------------------
        private void LoadNew()
        {
            // Setting the suppress flag keeps the mix list's selection handler from loading a mix
            // while the form is being cleared; the finally block releases it even if a step
            // throws.
            _suppressGridEvents = true;
            try
            {
                // Resetting the ids to 0 is what makes Save create a new mix and makes the line,
                // preview and approval actions refuse to run.
                _editingMixId = 0;
                _currentVersionId = 0;
                _currentVersionNum = 1;
                _isCurrentVersionApproved = false;

                _lblCode.Text = "جديد";
                _lblVersionBadge.Text = "الإصدار 1 (مسودة جديدة)";
                _lblVersionBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b45309"));

                _txtName.Text = string.Empty;
                _cmbFinalProduct.SelectedIndex = -1;
                _txtStrength.Text = "450 كجم/سم2";
                _txtSlump.Text = "10 و10 سم";
                _txtTargetQty.Text = "1.00000";
                _cmbCostCenter.SelectedIndex = -1;
                _chkActive.IsChecked = true;
                _txtNotes.Text = string.Empty;

                // A new mix has no saved version yet, so approval and version copy stay off until
                // LoadMixIntoForm and LoadVersionDetails enable them.
                _btnApproveVersion.IsEnabled = false;
                _btnNewVersionCopy.IsEnabled = false;

                // Empty tables rather than null: GetCurrentUiLinesDtos finds no rows, and the
                // duplicate check in AddMixLineLocal has nothing to compare against.
                _dtLines = new DataTable();
                _gridLines.ItemsSource = null;

                _dtVersions = new DataTable();
                _gridVersions.ItemsSource = null;

                _dtBatchPreview = new DataTable();
                _gridBatchPreview.ItemsSource = null;
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        /// <summary>
        /// Loads the selected mix unless the suppress flag is set or nothing is selected. It sets
        /// the flag itself while loading, so any selection change raised during the load is
        /// ignored.
        /// </summary>
        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressGridEvents || _grid.SelectedItem == null)
                return;

            if (_grid.SelectedItem is DataRowView row)
            {
                _suppressGridEvents = true;
                try
                {
                    // "الرقم" is the mix id column of the list table.
                    LoadMixIntoForm(Convert.ToInt32(row["الرقم"]));
                }
                finally
                {
                    _suppressGridEvents = false;
                }
            }
        }

        /// <summary>
        /// Puts one mix's header fields into the form, then loads its versions. If the service
        /// returns no row, the method returns without changing anything, so the form keeps whatever
        /// it showed before.
        /// </summary>
        private void LoadMixIntoForm(int mixId)
        {
            var row = _service.GetMixDesignById(mixId);
            if (row == null) return;

            // Set before the fields are filled, so a later Save updates this mix rather than
            // creating a new one.
            _editingMixId = mixId;

            _lblCode.Text = Convert.ToString(row["كود_الخلطة"]);
            _txtName.Text = Convert.ToString(row["اسم_الخلطة"]);
            // Selection is by value, which relies on LoadComboData having filled the product combo
            // first.
            _cmbFinalProduct.SelectedValue = Convert.ToInt32(row["المنتج_النهائي"]);
            _txtStrength.Text = Convert.ToString(row["المقاومة"]);
            _txtSlump.Text = Convert.ToString(row["الهبوط"]);
            _txtTargetQty.Text = Convert.ToString(row["الكمية_القياسية_للمتر"]);
            _chkActive.IsChecked = Convert.ToInt32(row["نشطة"]) == 1;
            _txtNotes.Text = Convert.ToString(row["ملاحظات"]);

            // A null cost center in the database clears the combo, and Save then sends null.
            if (row["رقم_مركز_التكلفة"] != DBNull.Value)
                _cmbCostCenter.SelectedValue = Convert.ToInt32(row["رقم_مركز_التكلفة"]);
            else
                _cmbCostCenter.SelectedIndex = -1;

            // Loading the versions also loads the lines and batch preview of the first version
            // row, and sets the approve button and line buttons.
            LoadVersionsForMix(mixId);
            // Enabled for any loaded mix when the user may edit; CreateNewVersionCopy still checks
            // that a version is loaded.
            _btnNewVersionCopy.IsEnabled = _canEdit;
        }

        /// <summary>
        /// Binds the version history grid and makes the first row the service returns the current
        /// version. When the mix has no version rows, LoadVersionDetails is not called and the
        /// current version fields are left as they were.
        /// </summary>
        private void LoadVersionsForMix(int mixId)
        {
            _dtVersions = _service.GetMixVersions(mixId);
            _gridVersions.ItemsSource = _dtVersions.DefaultView;
            if (_dtVersions.Rows.Count > 0)
            {
                // Reads the same four columns as GridVersions_SelectionChanged, so both paths
                // leave the form in the same state for the same version row.
                var row = _dtVersions.Rows[0];
                LoadVersionDetails(
                    Convert.ToInt32(row["الرقم"]),
                    Convert.ToInt32(row["رقم_الإصدار"]),
                    Convert.ToInt32(row["معتمدة"]) == 1,
                    Convert.ToString(row["حالة_الاعتماد"])
                );
            }
        }

        /// <summary>
        /// Only a DataRowView selection loads a version; a cleared selection leaves the current
        /// version unchanged.
        /// </summary>
        private void GridVersions_SelectionChanged()
        {
            if (_gridVersions.SelectedItem is DataRowView row)
            {
                LoadVersionDetails(
                    Convert.ToInt32(row["الرقم"]),
                    Convert.ToInt32(row["رقم_الإصدار"]),
                    Convert.ToInt32(row["معتمدة"]) == 1,
                    Convert.ToString(row["حالة_الاعتماد"])
                );
            }
        }

        /// <summary>
        /// Makes the given version current: stores its id, number and approval state, sets the
        /// badge and button states, then reloads its lines and the batch preview.
        /// </summary>
        private void LoadVersionDetails(int versionId, int versionNum, bool isApproved, string statusText)
        {
            // These fields must be set before LoadLinesForVersion and RefreshBatchPreview below,
            // because both read _currentVersionId.
            _currentVersionId = versionId;
            _currentVersionNum = versionNum;
            _isCurrentVersionApproved = isApproved;

            if (isApproved)
            {
                _lblVersionBadge.Text = $"الإصدار {versionNum} (معتمد ومؤرشف 🔒)";
                _lblVersionBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#15803d"));
                _btnApproveVersion.IsEnabled = false;
                // An approved version is read-only in this screen: add and remove are disabled
                // and, through _isCurrentVersionApproved, also refused if called.
                _btnAddLine.IsEnabled = false;
                _btnRemoveLine.IsEnabled = false;
            }
            else
            {
                _lblVersionBadge.Text = $"الإصدار {versionNum} (مسودة قيد التعديل)";
                _lblVersionBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b45309"));
                // Approval of a draft depends on the approve permission; add and remove are
                // enabled for everyone here and rely on EnsureAllowed to refuse users without edit
                // permission.
                _btnApproveVersion.IsEnabled = _canApprove;
                _btnAddLine.IsEnabled = true;
                _btnRemoveLine.IsEnabled = true;
            }

            // Lines must be loaded before the preview is refreshed, so that any later line action
            // rebuilds its list from this version.
            LoadLinesForVersion(versionId);
            RefreshBatchPreview();
        }

        private void LoadLinesForVersion(int versionId)
        {
            _dtLines = _service.GetVersionLines(versionId);
            _gridLines.ItemsSource = _dtLines.DefaultView;
        }

        /// <summary>
        /// Asks the service for consumption figures for the current version at the typed quantity.
        /// Text that fails to parse, or a value of 0 or less, falls back to 1; for example "abc"
        /// gives 1 and "7.50" gives 7.5.
        /// </summary>
        private void RefreshBatchPreview()
        {
            if (_currentVersionId <= 0) return;

            decimal batchQty = 1.0m;
            // Parsing uses the invariant culture, so the decimal point must be ".". A failed parse
            // sets batchQty to 0, which the next line turns into 1.
            decimal.TryParse(_txtBatchQtyPreview.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out batchQty);
            if (batchQty <= 0) batchQty = 1.0m;

            // The calculation is done by the service; this surface only displays the returned
            // table.
            _dtBatchPreview = _service.CalculateBatchConsumption(_currentVersionId, batchQty);
            _gridBatchPreview.ItemsSource = _dtBatchPreview.DefaultView;
        }

        /// <summary>
        /// Validates and saves the mix header fields. On success it reloads the list and the saved
        /// mix, which also loads its versions, so lines can be added right away.
        /// </summary>
        private void Save()
        {
            // A mix with an id needs edit permission and a new mix needs add permission; the label
            // in the refusal message follows the same choice.
            if (!EnsureAllowed(_editingMixId > 0 ? _canEdit : _canAdd, _editingMixId > 0 ? "تعديل" : "إضافة"))
                return;

            string name = _txtName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                _toast.Show("يرجى إدخال اسم الخلطة.", false);
                _txtName.Focus();
                return;
            }

            // A product must be chosen; focus moves to the combo so the user can pick one.
            if (_cmbFinalProduct.SelectedValue == null)
            {
                _toast.Show("يرجى اختيار المنتج النهائي العملي المخرج للخلطة.", false);
                _cmbFinalProduct.Focus();
                return;
            }

            int prodId = Convert.ToInt32(_cmbFinalProduct.SelectedValue);
            string strength = _txtStrength.Text.Trim();
            decimal slump = 10.0m;
            // Any slump text that does not parse as an invariant-culture number, such as text with
            // a unit or words in it, is saved as 10.
            if (!decimal.TryParse(_txtSlump.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out slump))
                slump = 10.0m;
            decimal targetQty = 1.0m;
            // The target quantity comes from the read-only field as loaded or defaulted by this
            // screen.
            decimal.TryParse(_txtTargetQty.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out targetQty);

            // No selected cost center is sent as null.
            int? ccId = (_cmbCostCenter.SelectedValue == null) ? (int?)null : Convert.ToInt32(_cmbCostCenter.SelectedValue);
            bool isActive = _chkActive.IsChecked == true;
            string notes = _txtNotes.Text.Trim();

            // A zero _editingMixId is passed for a new mix; the result carries the id of the saved
            // mix either way.
            var result = _service.SaveMixDesign(_editingMixId, name, prodId, strength, slump, targetQty, ccId, isActive, notes, _userId);
            if (result.Success)
            {
                _toast.Show(result.Message, true);
                int returnedId = result.MixDesignId;
                RefreshGrid();
                // The returned id is used rather than _editingMixId, because for a new mix only
                // the service result knows the new id.
                LoadMixIntoForm(returnedId);
            }
            else
            {
                _toast.Show(result.Message, false);
            }
        }

        /// <summary>
        /// Adds one raw-material line to the current draft version by sending the full line list,
        /// existing lines plus the new one, to SaveVersionLines as a non-approval save, then
        /// reloads lines and preview from the service.
        /// </summary>
        private void AddMixLineLocal()
        {
            if (!EnsureAllowed(_canEdit, "حفظ مكونات وتركيب الخلطة"))
                return;

            // Checks run in this order: edit permission, approved version, loaded version,
            // selected material, quantity, wastage, then duplicates. The first failure shows its
            // toast and stops.
            if (_isCurrentVersionApproved)
            {
                _toast.Show("لا يمكن إضافة مكونات لإصدار معتمد ومؤرشف. يرجى إنشاء إصدار جديد.", false);
                return;
            }

            // A new mix has no version until it is saved and reloaded, so lines cannot be added
            // before the header is saved.
            if (_currentVersionId <= 0)
            {
                _toast.Show("يرجى حفظ بيانات الخلطة أولاً قبل إضافة المكونات.", false);
                return;
            }

            if (_cmbAddRawMaterial.SelectedValue == null)
            {
                _toast.Show("يرجى اختيار المكون الخام من القائمة.", false);
                return;
            }

            int itemUnitId = Convert.ToInt32(_cmbAddRawMaterial.SelectedValue);
            decimal qty, wasPct;
            string err;
            // Quantity must parse within 0 to decimal.MaxValue and wastage within 0 to 100; on
            // failure the message produced by TryReadDecimalField is shown.
            if (!FormKit.TryReadDecimalField(_txtAddQty, "الكمية", out qty, out err, 0m, decimal.MaxValue, false, true, false, null)) { _toast.Show(err, false); return; }
            if (!FormKit.TryReadDecimalField(_txtAddWastage, "الهدر", out wasPct, out err, 0m, 100m, true, false, false, null)) { _toast.Show(err, false); return; }
            string notes = _txtAddLineNotes.Text.Trim();

            // A material may appear only once per version: a line whose "رقم" equals the selected
            // value blocks the add.
            if (_dtLines != null)
            {
                foreach (DataRow exist in _dtLines.Rows)
                {
                    if (Convert.ToInt32(exist["رقم"]) == itemUnitId)
                    {
                        _toast.Show("هذا المكون موجود في القائمة بالفعل.", false);
                        return;
                    }
                }
            }

            // The list is rebuilt from _dtLines, so it holds exactly the lines last loaded from
            // the service.
            var lines = GetCurrentUiLinesDtos();
            lines.Add(new MixDesignService.MixLineDto { ItemUnitId = itemUnitId, QtyPerM3 = qty, WastagePct = wasPct, Notes = notes });

            // Passed false for approval, so adding a line never approves the version.
            var result = _service.SaveVersionLines(_editingMixId, _currentVersionId, lines, false, null, _userId);
            if (result.Success)
            {
                _toast.Show("تمت إضافة المكون للخلطة بنجاح.", true);
                LoadLinesForVersion(_currentVersionId);
                RefreshBatchPreview();
                // The input fields are cleared only after a successful save; on failure they keep
                // the entered values for correction.
                _cmbAddRawMaterial.SelectedIndex = -1;
                _txtAddQty.Text = "0";
                _txtAddWastage.Text = "0";
                _txtAddLineNotes.Text = string.Empty;
            }
            else
            {
                _toast.Show(result.Message, false);
            }
        }

        /// <summary>
        /// Removes the selected line by sending every other line of the current version to
        /// SaveVersionLines, then reloads lines and preview. Nothing is sent when no line is
        /// selected.
        /// </summary>
        private void RemoveMixLineLocal()
        {
            if (!EnsureAllowed(_canEdit, "حفظ مكونات وتركيب الخلطة"))
                return;

            if (_isCurrentVersionApproved)
            {
                _toast.Show("لا يمكن تعديل مكونات الخلطة لإصدار معتمد ومؤرشف.", false);
                return;
            }

            if (_gridLines.SelectedItem is DataRowView row)
            {
                int toRemoveItemUnitId = Convert.ToInt32(row["رقم"]);
                var lines = GetCurrentUiLinesDtos();
                // Every line with the selected "رقم" is dropped; with the duplicate check on add
                // there is at most one.
                lines.RemoveAll(l => l.ItemUnitId == toRemoveItemUnitId);

                var result = _service.SaveVersionLines(_editingMixId, _currentVersionId, lines, false, null, _userId);
                if (result.Success)
                {
                    _toast.Show("تم حذف المكون من الخلطة.", true);
                    LoadLinesForVersion(_currentVersionId);
                    RefreshBatchPreview();
                }
                else
                {
                    _toast.Show(result.Message, false);
                }
            }
            else
            {
                _toast.Show("يرجى تحديد المكون المراد حذفه من القائمة أولاً.", false);
            }
        }

        /// <summary>
        /// Approves the current draft version after checking that a version is loaded, the user may
        /// approve, the version is still a draft, it has at least one line, and the user confirms
        /// the dialog.
        /// </summary>
        private void ApproveVersion()
        {
            // With no loaded version the button does nothing and shows no message.
            if (_currentVersionId <= 0) return;

            if (!EnsureAllowed(_canApprove, "اعتماد الخلطة")) return;

            if (_isCurrentVersionApproved)
            {
                _toast.Show("هذا الإصدار تم اعتماده مسبقاً.", true);
                return;
            }

            // The line count comes from _dtLines, the lines last loaded for this version.
            if (GetCurrentUiLinesDtos().Count == 0)
            {
                _toast.Show("يجب إضافة مكون واحد على الأقل قبل الاعتماد.", false);
                return;
            }

            // The save proceeds only when the dialog returns true.
            if (DaqiqDialogs.Confirm(Window.GetWindow(this), "اعتماد كمية وتركيب الخلطة",
                $"اعتماد كمية ومكونات الخلطة للإصدار رقم ({_currentVersionNum})؟\n" +
                "سيتم إصدار قالب فني رسمي وطباعته بتركيز كامل لإجراء تطبيق التوزيع على لوحات التحكم وتشغيلات الوزن.", "اعتماد", "تراجع", false, false))
            {
                SaveMixLinesServerProcessed(true);
            }
        }

        /// <summary>
        /// Sends the current version's lines back to the service, as an approval when isApproval is
        /// true, and reloads the version list and mix list on success. Approval needs both the edit
        /// and the approve permission, since both checks below must pass.
        /// </summary>
        private void SaveMixLinesServerProcessed(bool isApproval)
        {
            if (!EnsureAllowed(_canEdit, "حفظ مكونات وتركيب الخلطة"))
                return;

            if (isApproval && !EnsureAllowed(_canApprove, "اعتماد الخلطة"))
                return;

            // Blocks calls from the composition tab's save button when no version is loaded.
            if (_currentVersionId <= 0)
            {
                _toast.Show("حدد إصداراً أولاً.", false);
                return;
            }

            // An empty line list is rejected for plain saves as well as approvals.
            var lines = GetCurrentUiLinesDtos();
            if (lines.Count == 0)
            {
                _toast.Show("يجب إضافة مكون واحد على الأقل.", false);
                return;
            }

            var result = _service.SaveVersionLines(_editingMixId, _currentVersionId, lines, isApproval, null, _userId);
            if (result.Success)
            {
                _toast.Show(result.Message, true);
                // Reloading the versions makes the first returned row current again and refreshes
                // the badge and buttons; RefreshGrid updates the approval counts in the header.
                LoadVersionsForMix(_editingMixId);
                RefreshGrid();
            }
            else
            {
                _toast.Show(result.Message, false);
            }
        }

        /// <summary>
        /// Asks the service to create a new version from the current one, then reloads versions and
        /// the mix list. Which version becomes current afterwards depends on which row the service
        /// returns first.
        /// </summary>
        private void CreateNewVersionCopy()
        {
            if (!EnsureAllowed(_canEdit, "إنشاء نسخة جديدة للتعديل")) return;

            if (_currentVersionId <= 0)
            {
                _toast.Show("يرجى تحديد خلطة وإصدار أولاً.", false);
                return;
            }

            var result = _service.CreateNewVersionFromExisting(_currentVersionId, _userId);
            if (result.Success)
            {
                _toast.Show(result.Message, true);
                LoadVersionsForMix(_editingMixId);
                RefreshGrid();
            }
            else
            {
                _toast.Show(result.Message, false);
            }
        }

        // --------------------------------------------------------
        // Helpers
        // --------------------------------------------------------
        private List<MixDesignService.MixLineDto> GetCurrentUiLinesDtos()
        {
            var list = new List<MixDesignService.MixLineDto>();
            if (_dtLines == null) return list;
            foreach (DataRow row in _dtLines.Rows)
            {
                // Notes become an empty string when the column holds DBNull, because
                // Convert.ToString returns an empty string for DBNull.
                list.Add(new MixDesignService.MixLineDto
                {
                    ItemUnitId = Convert.ToInt32(row["رقم"]),
                    QtyPerM3 = Convert.ToDecimal(row["الكمية_للمتر3"]),
                    WastagePct = Convert.ToDecimal(row["الهدر_نسبة_السماح"]),
                    Notes = Convert.ToString(row["ملاحظات"])
                });
            }
            return list;
        }

        /// <summary>
        /// Returns the given permission flag, and when it is false also shows a refusal toast
        /// naming the action, so callers only need to return when it gives false.
        /// </summary>
        private bool EnsureAllowed(bool allowed, string actionLabel)
        {
            if (allowed)
            {
                return true;
            }

            _toast.Show("ليس لديك صلاحية تنفيذ هذا الإجراء: " + actionLabel + ".", false);
            return false;
        }
    }
}
