/*
 * Shows the fleet asset register: a searchable, filterable read-only grid of assets with summary
 * counters, and an editor card for adding a new asset or changing the selected one. The
 * constructor only builds the control tree, so the host must call InitializeSurface afterwards to
 * fill the lookup combos, load the table and clear the editor. Data goes from VehicleService into
 * _dt, which LoadData annotates with display columns and counts. The grid shows a RowFilter view
 * of _dt, and selecting a row copies it into the editor through BindSelectedToEditor. SaveRow
 * sends the editor's values back to the service and then reloads. The _suppressGridEvents flag is
 * shared by these methods so that programmatic grid changes do not rebind the editor.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.Workshop;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Items vehicles (fleet) screen built with shared WPF surface helpers.
    /// </summary>
    public sealed class VehiclesWpfSurface : UserControl
    {
        /// <summary>
        /// Id of the current user, passed to the service on every save.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Permission flags read by SaveRow: _canAdd applies when no row is being edited, _canEdit
        /// when one is.
        /// </summary>
        private readonly bool _canAdd;
        private readonly bool _canEdit;
        /// <summary>
        /// VehicleService supplies the asset table and performs saves; WorkshopWorkerService
        /// supplies the driver list for the assignment combo.
        /// </summary>
        private readonly VehicleService _service = new VehicleService();
        private readonly WorkshopWorkerService _workerService = new WorkshopWorkerService();
        /// <summary>
        /// Inline message bar docked under the header; every validation, permission, load and save
        /// outcome is reported through it rather than through message boxes.
        /// </summary>
        private readonly global::RalveDor.AppForms.WpfNative.FormKit.Toast _toast =
            new global::RalveDor.AppForms.WpfNative.FormKit.Toast();

        /// <summary>
        /// Raised by the close button; the host decides how to tear the surface down.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Last table returned by the service, extended with the label and formatted columns the
        /// grid binds to. It stays null until the first LoadData, and FilterChanged checks for
        /// that.
        /// </summary>
        private DataTable _dt;
        private DataGrid _grid;
        private TextBox _txtSearch;
        private ComboBox _cmbFilterType;
        private CheckBox _chkShowInactive;
        /// <summary>
        /// Header counters recomputed on each LoadData from every row in _dt, not only the rows the
        /// current filter shows.
        /// </summary>
        private TextBlock _statTotal, _statMixers, _statPumps, _statActive;

        private TextBlock _lblCode;
        private TextBox _txtPlate, _txtName, _txtCapacity, _txtModel, _txtOdometer, _txtNotes;
        private ComboBox _cmbType, _cmbDriver, _cmbStatus, _cmbCostCenter;
        private CheckBox _chkActive;
        private MelroliaAccountLookup _accAsset, _accExpense;
        private Button _btnNew, _btnSave, _btnDriverStatement;

        /// <summary>
        /// Id of the asset loaded into the editor; 0 means the editor describes a new asset, which
        /// selects the add permission and makes a successful save clear the form.
        /// </summary>
        private int _editingVehicleId;
        /// <summary>
        /// Cost center stored on the bound row. It is kept when the combo has no matching entry.
        /// </summary>
        private int _boundCostCenterId;
        /// <summary>
        /// Set while code changes the grid's ItemsSource or selection, so the SelectionChanged
        /// handler skips BindSelectedToEditor during those changes.
        /// </summary>
        private bool _suppressGridEvents;

        /// <summary>
        /// Only builds controls and styling; no data is loaded here, so InitializeSurface must
        /// follow before the screen is usable.
        /// </summary>
        public VehiclesWpfSurface(int userId, bool canAdd, bool canEdit)
        {
            _userId = userId;
            _canAdd = canAdd;
            _canEdit = canEdit;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = global::RalveDor.AppForms.WpfNative.FormKit.UiFont();
            Background = global::RalveDor.AppForms.WpfNative.FormKit.SoftBackgroundBrush();
            BuildUi();
        }

        /// <summary>
        /// Order matters: the combos receive their placeholder rows first, so that ResetForm's
        /// SelectedIndex = 0 picks the "none" entries, and LoadData runs before ResetForm clears
        /// any grid selection.
        /// </summary>
        public void InitializeSurface()
        {
            LoadComboSources();
            LoadData();
            ResetForm();
        }

        /// <summary>
        /// The DockPanel keeps children in the order they are added: header at the top, buttons at
        /// the bottom, then the toast docked top under the header, and the undocked centre grid
        /// last so it takes the remaining space.
        /// </summary>
        private void BuildUi()
        {
            var root = new DockPanel { Margin = new Thickness(14) };
            Content = root;

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text = "أصول وإدارة النقليات",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush()
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "بطاقة متكاملة للأصول (خلاطات، سيارات، معدات) مع المشرف وظرف التكلفة وحسابي الأصل والمصروف",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 12
            });
            header.Children.Add(titleStack);

            var statsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            DockPanel.SetDock(statsPanel, Dock.Left);

            _statTotal = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(), Text = "—" };
            _statMixers = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = global::RalveDor.AppForms.WpfNative.FormKit.PrimaryBrush(), Text = "—" };
            _statPumps = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = global::RalveDor.AppForms.WpfNative.FormKit.SuccessBrush(), Text = "—" };
            _statActive = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(), Text = "—" };

            var s1 = global::RalveDor.AppForms.WpfNative.FormKit.StatCard("إجمالي الأصول", _statTotal,
                "كل الأصول المسجلة في البطاقة",
                global::RalveDor.AppForms.WpfNative.FormKit.SoftInfoBrush());
            var s2 = global::RalveDor.AppForms.WpfNative.FormKit.StatCard("خلاطات", _statMixers,
                "أصول خرسانة",
                global::RalveDor.AppForms.WpfNative.FormKit.SoftInfoBrush());
            var s3 = global::RalveDor.AppForms.WpfNative.FormKit.StatCard("مضخات", _statPumps,
                "أصول ضخ",
                global::RalveDor.AppForms.WpfNative.FormKit.SoftInfoBrush());
            var s4 = global::RalveDor.AppForms.WpfNative.FormKit.StatCard("《نشطة،متاحة》", _statActive,
                "قابلة للإسناد فوراً",
                global::RalveDor.AppForms.WpfNative.FormKit.SoftInfoBrush());

            s1.Margin = new Thickness(8, 0, 0, 0);
            s2.Margin = new Thickness(8, 0, 0, 0);
            s3.Margin = new Thickness(8, 0, 0, 0);
            s4.Margin = new Thickness(8, 0, 0, 0);

            statsPanel.Children.Add(s1);
            statsPanel.Children.Add(s2);
            statsPanel.Children.Add(s3);
            statsPanel.Children.Add(s4);
            header.Children.Add(statsPanel);

            // The buttons bar is added before the centre grid so that it keeps its place at the
            // bottom and is not covered by the filling last child.
            var buttonsPanel = BuildButtonsPanel();
            DockPanel.SetDock(buttonsPanel, Dock.Bottom);
            root.Children.Add(buttonsPanel);

            DockPanel.SetDock(_toast.Root, Dock.Top);
            root.Children.Add(_toast.Root);

            // Column 0 is star-sized for the list, column 1 is sized to the fixed-width editor
            // card.
            var centerGrid = new Grid();
            centerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            centerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.Children.Add(centerGrid);

            centerGrid.Children.Add(BuildGridPanel());
            var formPanel = BuildFormPanel();
            Grid.SetColumn(formPanel, 1);
            centerGrid.Children.Add(formPanel);
        }

        /// <summary>
        /// Builds the filter bar and the grid; the search box and type combo both feed
        /// FilterChanged, while the inactive checkbox and refresh button reload from the service.
        /// </summary>
        private FrameworkElement BuildGridPanel()
        {
            var filters = new DockPanel();
            var searchBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(searchBar, Dock.Top);

            var searchField = global::RalveDor.AppForms.WpfNative.FormKit.Field("بحث", out _txtSearch);
            searchField.Width = 220;
            searchField.Margin = new Thickness(0, 0, 10, 0);
            // Each keystroke re-applies the RowFilter on the already loaded table; no query runs.
            _txtSearch.TextChanged += FilterChanged;
            searchBar.Children.Add(searchField);

            var typeFilterField = global::RalveDor.AppForms.WpfNative.FormKit.ComboField("النوع", out _cmbFilterType);
            typeFilterField.Width = 140;
            typeFilterField.Margin = new Thickness(0, 0, 10, 0);
            // The tag of each entry is what FilterChanged compares against AssetType; the editor's
            // type combo uses the same tags from "Mixer" onward.
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = "الكل", Tag = global::Localization2.UiStrings.EmptyValueText() });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = "خلاطة", Tag = "Mixer" });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = "مضخة", Tag = "Pump" });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = "أصول وإدارة النقليات", Tag = "Vehicle" });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = "معدة", Tag = "Equipment" });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = "شاحنة", Tag = "Truck" });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = "أخرى", Tag = "Other" });
            // The selection is set before the handler is attached, so this first selection does
            // not call FilterChanged.
            _cmbFilterType.SelectedIndex = 0;
            _cmbFilterType.SelectionChanged += FilterChanged;

            searchBar.Children.Add(typeFilterField);

            _chkShowInactive = new CheckBox
            {
                Content = "إظهار غير النشطة",
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 10, 12),
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush()
            };
            // Showing inactive assets changes what the service returns, so a full reload is needed
            // rather than a view filter.
            _chkShowInactive.Checked += (s, e) => LoadData();
            _chkShowInactive.Unchecked += (s, e) => LoadData();
            searchBar.Children.Add(_chkShowInactive);

            var btnRefresh = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("تحديث", 100);
            btnRefresh.Height = 38;
            btnRefresh.VerticalAlignment = VerticalAlignment.Bottom;
            btnRefresh.Margin = new Thickness(0, 0, 0, 10);
            btnRefresh.Click += (s, e) => LoadData();
            searchBar.Children.Add(btnRefresh);

            filters.Children.Add(searchBar);

            // The grid is read-only with single selection; editing happens only in the side card.
            _grid = global::RalveDor.AppForms.WpfNative.FormKit.MakeGrid();
            _grid.IsReadOnly = true;
            _grid.SelectionMode = DataGridSelectionMode.Single;
            // Several bound columns (TypeLabel, CapacityFmt, StatusLabel, OdometerFmt,
            // ActiveLabel) do not come from the service directly but are added and filled by
            // LoadData.
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_grid, "Code", "كود الأصل", 95);
            global::RalveDor.AppForms.WpfNative.FormKit.AddRoleColumn(_grid, "LicensePlate", "رقم اللوحة", global::RalveDor.AppForms.WpfNative.DaqiqColumnRole.PrimaryText, 120);
            global::RalveDor.AppForms.WpfNative.FormKit.AddRoleColumn(_grid, "Name", "الاسم", global::RalveDor.AppForms.WpfNative.DaqiqColumnRole.PrimaryText, 170);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_grid, "TypeLabel", "النوع", 120);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_grid, "CapacityFmt", "السعة (م³)", 90, null, true);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_grid, "CostCenterName", "ظرف التكلفة", 140);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_grid, "StatusLabel", "الحالة", 110);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_grid, "OdometerFmt", "القراءة (كم)", 100, null, true);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_grid, "ActiveLabel", "فعّال", 75);
            // Every user selection change rebinds the editor, unless the change was made in code
            // inside a suppressed block.
            _grid.SelectionChanged += (s, e) =>
            {
                if (_suppressGridEvents)
                {
                    return;
                }
                BindSelectedToEditor();
            };

            filters.Children.Add(global::RalveDor.AppForms.WpfNative.FormKit.Card(new Thickness(6), 12, _grid));
            return filters;
        }

        /// <summary>
        /// Builds the editor card; account lookups, cost center and notes sit inside a collapsed
        /// expander, yet their values are still read on every save.
        /// </summary>
        private FrameworkElement BuildFormPanel()
        {
            var card = new StackPanel { Width = 380 };
            card.Children.Add(new TextBlock
            {
                Text = "بيانات الأصل",
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Replaced by the row's code when a row is bound and restored by ResetForm; a new
            // asset gets its code only when saved.
            _lblCode = new TextBlock
            {
                Text = "سيولد الكود تلقائياً عند الحفظ",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 8)
            };
            card.Children.Add(_lblCode);

            var fieldPlate = global::RalveDor.AppForms.WpfNative.FormKit.Field("رقم اللوحة", out _txtPlate);
            fieldPlate.Margin = new Thickness(0, 0, 0, 8);
            card.Children.Add(fieldPlate);

            var fieldName = global::RalveDor.AppForms.WpfNative.FormKit.Field("اسم الأصل", out _txtName);
            fieldName.Margin = new Thickness(0, 0, 0, 8);
            card.Children.Add(fieldName);

            var fieldType = global::RalveDor.AppForms.WpfNative.FormKit.ComboField("النوع", out _cmbType);
            fieldType.Margin = new Thickness(0, 0, 0, 8);
            _cmbType.Items.Add(new ComboBoxItem { Content = "خلاطة", Tag = "Mixer" });
            _cmbType.Items.Add(new ComboBoxItem { Content = "مضخة", Tag = "Pump" });
            _cmbType.Items.Add(new ComboBoxItem { Content = "أصول وإدارة النقليات", Tag = "Vehicle" });
            _cmbType.Items.Add(new ComboBoxItem { Content = "معدة", Tag = "Equipment" });
            _cmbType.Items.Add(new ComboBoxItem { Content = "شاحنة", Tag = "Truck" });
            _cmbType.Items.Add(new ComboBoxItem { Content = "أخرى", Tag = "Other" });
            // Tags here are the values saved as AssetType, and SelectCombo matches rows back to
            // them without regard to case.
            _cmbType.SelectedIndex = 0;
            card.Children.Add(fieldType);

            var capacity = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            capacity.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            capacity.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            capacity.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var fieldCap = global::RalveDor.AppForms.WpfNative.FormKit.Field("السعة (م³)", out _txtCapacity);
            Grid.SetColumn(fieldCap, 0);
            capacity.Children.Add(fieldCap);
            var fieldModel = global::RalveDor.AppForms.WpfNative.FormKit.Field("موديل/شركة", out _txtModel);
            Grid.SetColumn(fieldModel, 2);
            capacity.Children.Add(fieldModel);
            card.Children.Add(capacity);

            var fieldDriver = global::RalveDor.AppForms.WpfNative.FormKit.ComboField("المشرف المعيّن", out _cmbDriver);
            fieldDriver.Margin = new Thickness(0, 0, 0, 8);
            // Bound to a DataView, so the displayed text comes from the Name column and
            // SelectedValue is the Id column; placeholder Id 0 means no driver.
            _cmbDriver.DisplayMemberPath = "Name";
            _cmbDriver.SelectedValuePath = "Id";
            card.Children.Add(fieldDriver);

            var odoStatus = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            odoStatus.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            odoStatus.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            odoStatus.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var fieldOdo = global::RalveDor.AppForms.WpfNative.FormKit.Field("قراءة العداد (كم)", out _txtOdometer);
            Grid.SetColumn(fieldOdo, 0);
            odoStatus.Children.Add(fieldOdo);
            var fieldStatus = global::RalveDor.AppForms.WpfNative.FormKit.ComboField("الحالة", out _cmbStatus);
            Grid.SetColumn(fieldStatus, 2);
            _cmbStatus.Items.Add(new ComboBoxItem { Content = "متاحة للإسناد", Tag = "Available" });
            _cmbStatus.Items.Add(new ComboBoxItem { Content = "موكلة بمهمة", Tag = "Assigned" });
            _cmbStatus.Items.Add(new ComboBoxItem { Content = "تحت الإصلاح", Tag = "InRepair" });
            _cmbStatus.Items.Add(new ComboBoxItem { Content = "متقاعدة", Tag = "Retired" });
            _cmbStatus.SelectedIndex = 0;
            odoStatus.Children.Add(fieldStatus);
            card.Children.Add(odoStatus);

            // Defaults to checked for new assets; LoadData counts an asset in the available
            // counter only when this flag is stored as 1.
            _chkActive = new CheckBox
            {
                Content = "نشطة",
                IsChecked = true,
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                Margin = new Thickness(0, 0, 0, 8)
            };
            card.Children.Add(_chkActive);

            // Holds the asset account, cost center, expense account and notes, all of which
            // SaveRow reads even while the expander is collapsed.
            var advanced = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            _accAsset = new MelroliaAccountLookup(false, "حساب أصل الآلية/الخلاطة");
            var assetField = global::RalveDor.AppForms.WpfNative.FormKit.FieldBase("حساب الأصل");
            assetField.Children.Add(_accAsset);
            assetField.Margin = new Thickness(0, 0, 0, 8);
            advanced.Children.Add(assetField);

            var costField = global::RalveDor.AppForms.WpfNative.FormKit.ComboField("ظرف التكلفة", out _cmbCostCenter);
            costField.Margin = new Thickness(0, 0, 0, 8);
            _cmbCostCenter.DisplayMemberPath = "Name";
            _cmbCostCenter.SelectedValuePath = "Id";
            advanced.Children.Add(costField);

            _accExpense = new MelroliaAccountLookup(false, "حساب مصروف الآلية");
            var expField = global::RalveDor.AppForms.WpfNative.FormKit.FieldBase("حساب مصروف ترحيل الصحائف");
            expField.Children.Add(_accExpense);
            expField.Margin = new Thickness(0, 0, 0, 8);
            advanced.Children.Add(expField);

            var notesField = global::RalveDor.AppForms.WpfNative.FormKit.Field("ملاحظات", out _txtNotes);
            notesField.Margin = new Thickness(0, 0, 0, 8);
            advanced.Children.Add(notesField);

            var advancedExpander = new Expander
            {
                Header = "خيارات متقدمة",
                IsExpanded = false,
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                Margin = new Thickness(0, 4, 0, 8),
                Content = advanced
            };
            card.Children.Add(advancedExpander);

            // Enabled by BindSelectedToEditor only when the bound row has a driver, and disabled
            // again by ResetForm.
            _btnDriverStatement = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("كشف حساب المشرف", 220);
            _btnDriverStatement.HorizontalAlignment = HorizontalAlignment.Right;
            _btnDriverStatement.Margin = new Thickness(0, 0, 0, 8);
            _btnDriverStatement.Click += (s, e) => OpenDriverStatement();
            card.Children.Add(_btnDriverStatement);

            var container = global::RalveDor.AppForms.WpfNative.FormKit.Card(new Thickness(14), 12, card);
            container.Margin = new Thickness(12, 0, 0, 0);
            container.VerticalAlignment = VerticalAlignment.Top;
            return container;
        }

        /// <summary>
        /// Builds the bottom bar; the button stored as _btnNew only clears the editor through
        /// ResetForm and saves nothing.
        /// </summary>
        private FrameworkElement BuildButtonsPanel()
        {
            var bar = new DockPanel { Margin = new Thickness(0, 6, 0, 12) };

            var rightButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            DockPanel.SetDock(rightButtons, Dock.Right);

            _btnNew = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("إلغاء", 100);
            _btnNew.Click += (s, e) => ResetForm();

            _btnSave = global::RalveDor.AppForms.WpfNative.FormKit.ActionButton(
                "حفظ",
                global::RalveDor.AppForms.WpfNative.FormKit.PrimaryBrush(),
                Brushes.White,
                120);
            _btnSave.Click += (s, e) => SaveRow();

            rightButtons.Children.Add(_btnNew);
            rightButtons.Children.Add(new Border { Width = 8 });
            rightButtons.Children.Add(_btnSave);
            bar.Children.Add(rightButtons);

            var leftButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            DockPanel.SetDock(leftButtons, Dock.Left);

            var btnClose = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("إغلاق", 90);
            btnClose.Click += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);
            leftButtons.Children.Add(btnClose);
            bar.Children.Add(leftButtons);

            // As the last child of a DockPanel this empty Border fills the space between the
            // docked button groups.
            bar.Children.Add(new Border());
            return bar;
        }

        /// <summary>
        /// Loads drivers, cost centers and both account lists. A single try block covers all four,
        /// so one failure skips every source after it and leaves those combos empty.
        /// </summary>
        private void LoadComboSources()
        {
            try
            {
                var drivers = _workerService.GetDrivers();
                // A placeholder row with Id 0 is inserted at index 0 so that "no driver" can be
                // chosen; SaveRow turns any id of 0 into null before saving.
                var firstDriver = drivers.NewRow();
                firstDriver["Id"] = 0;
                firstDriver["Name"] = "— بدون سائق/تشغيل حالياً —";
                drivers.Rows.InsertAt(firstDriver, 0);
                _cmbDriver.ItemsSource = drivers.DefaultView;
                _cmbDriver.SelectedIndex = 0;

                var db = new DatabaseAccess();
                var centers = new DataTable();
                // Only active, non-deleted centers are listed, ordered by Code, or by Name when
                // Code is empty or null. A row whose center is missing from this list keeps its id
                // through _boundCostCenterId.
                db.GetData(
                    "SELECT CostCenterId AS Id, `Name` FROM sikka_analytical_account " +
                    "WHERE IsDeleted = 0 AND IsActive = 1 ORDER BY COALESCE(NULLIF(Code, ''), `Name`)",
                    null,
                    centers);
                var firstCenter = centers.NewRow();
                firstCenter["Id"] = 0;
                firstCenter["Name"] = "— بدون ظرف تكلفة —";
                centers.Rows.InsertAt(firstCenter, 0);
                _cmbCostCenter.ItemsSource = centers.DefaultView;
                _cmbCostCenter.SelectedIndex = 0;

                // The same service supplies both lookups, filtered by the category strings passed
                // in: asset or liability accounts for the asset account, own expense accounts for
                // the expense account.
                var project = new ProjectOperationsService();
                var assetOrLiabilityAccounts = project.LoadExpenseAccounts("AssetOrLiability");
                _accAsset.SetSource(assetOrLiabilityAccounts);

                var expenses = project.LoadExpenseAccounts("ExpenseOwn");
                _accExpense.SetSource(expenses);
            }
            catch (Exception ex)
            {
                // The failure is logged as a database error and shown in the toast; nothing is
                // rethrown, so the surface stays open with partial lookups.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "تحميل القوائم المرجعية",
                    "VehiclesWpfSurface.LoadComboSources", null, "تعذر تحميل القوائم المرجعية لشاشة الأصول",
                    null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show("فشل تحميل القوائم المرجعية", false);
            }
        }

        /// <summary>
        /// Reloads the table from the service, adds the display columns if the returned table lacks
        /// them, fills those columns row by row, updates the counters, then reapplies the current
        /// filter.
        /// </summary>
        private void LoadData()
        {
            // IsChecked is nullable, so only an explicit true asks the service to include inactive
            // assets.
            _dt = _service.GetVehicles(_chkShowInactive.IsChecked == true);

            // Each display column is added only when absent, so a table that already carries one
            // of these columns keeps its schema and the loop below simply overwrites the values.
            if (!_dt.Columns.Contains("TypeLabel"))
            {
                _dt.Columns.Add("TypeLabel", typeof(string));
            }
            if (!_dt.Columns.Contains("StatusLabel"))
            {
                _dt.Columns.Add("StatusLabel", typeof(string));
            }
            if (!_dt.Columns.Contains("ActiveLabel"))
            {
                _dt.Columns.Add("ActiveLabel", typeof(string));
            }
            if (!_dt.Columns.Contains("CapacityFmt"))
            {
                _dt.Columns.Add("CapacityFmt", typeof(string));
            }
            if (!_dt.Columns.Contains("OdometerFmt"))
            {
                _dt.Columns.Add("OdometerFmt", typeof(string));
            }

            // Counters start at zero for each reload; with no rows every counter shows 0.
            var total = 0;
            var mixerCount = 0;
            var pumpCount = 0;
            var activeCount = 0;

            // AssetType and StatusCode are compared without regard to case, so "mixer" counts as a
            // mixer exactly as "Mixer" does.
            foreach (DataRow row in _dt.Rows)
            {
                total++;
                var typeRaw = Convert.ToString(row["AssetType"]);
                if (string.Equals(typeRaw, "Mixer", StringComparison.OrdinalIgnoreCase))
                {
                    mixerCount++;
                }
                if (string.Equals(typeRaw, "Pump", StringComparison.OrdinalIgnoreCase))
                {
                    pumpCount++;
                }

                // A null IsActive is treated as inactive. An asset counts as available only when
                // it is active and its status is Available; for example, IsActive 1 with status
                // "InRepair" is left out.
                var activeFlag = row["IsActive"] != DBNull.Value && Convert.ToInt32(row["IsActive"]) == 1;
                var statusRaw = Convert.ToString(row["StatusCode"]);
                if (activeFlag && string.Equals(statusRaw, "Available", StringComparison.OrdinalIgnoreCase))
                {
                    activeCount++;
                }

                // Convert.ToString turns DBNull into an empty string, so a null type or status
                // reaches the translators as "" and is shown as an empty label, not "—".
                row["TypeLabel"] = TranslateType(typeRaw);
                row["StatusLabel"] = TranslateStatus(statusRaw);
                row["ActiveLabel"] = activeFlag ? "نشطة" : "غير نشطة";

                // Zero, negative and null capacities all show "—". A value of 12.5 is shown as
                // "12.50" using N2 in the current culture, with group separators for large values.
                var capacity = row["CapacityM3"] == DBNull.Value ? 0m : Convert.ToDecimal(row["CapacityM3"], CultureInfo.InvariantCulture);
                row["CapacityFmt"] = capacity > 0m ? capacity.ToString("N2") : "—";
                // The odometer uses F1 without grouping, so 15320 becomes "15320.0"; the editor
                // later shows the same value with N2.
                var odo = row["OdometerKm"] == DBNull.Value ? 0m : Convert.ToDecimal(row["OdometerKm"], CultureInfo.InvariantCulture);
                row["OdometerFmt"] = odo > 0m ? odo.ToString("F1") : "—";
            }

            _statTotal.Text = total.ToString();
            _statMixers.Text = mixerCount.ToString();
            _statPumps.Text = pumpCount.ToString();
            _statActive.Text = activeCount.ToString();

            // Replacing ItemsSource can raise SelectionChanged, and the flag stops that from
            // rebinding the editor. The finally block clears the flag even if filtering throws.
            _suppressGridEvents = true;
            try
            {
                _grid.ItemsSource = _dt.DefaultView;
                FilterChanged(null, null);
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        /// <summary>
        /// Builds a DataView RowFilter from the search text and the type tag. It runs on every
        /// search keystroke, every type change and at the end of each LoadData.
        /// </summary>
        private void FilterChanged(object sender, EventArgs e)
        {
            // Filter events can fire before the first load has filled _dt; there is nothing to
            // filter then.
            if (_dt == null)
            {
                return;
            }

            // The trimmed search text goes through EscapeLike before being placed inside the LIKE
            // patterns below.
            var search = global::RalveDor.AppForms.WpfNative.FormKit.EscapeLike(
                (_txtSearch?.Text ?? string.Empty).Trim());
            var typeTag = (_cmbFilterType?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;

            // "1=1" is a neutral start so that each condition can be appended with AND. For
            // example, search "12" with type Mixer gives "1=1 AND (Code LIKE '%12%' OR [Name] LIKE
            // '%12%' OR LicensePlate LIKE '%12%' OR DriverName LIKE '%12%') AND AssetType =
            // 'Mixer'".
            var filter = "1=1";
            if (!string.IsNullOrEmpty(search))
            {
                filter += $" AND (Code LIKE '%{search}%' OR [Name] LIKE '%{search}%' OR LicensePlate LIKE '%{search}%' OR DriverName LIKE '%{search}%')";
            }
            if (!string.IsNullOrEmpty(typeTag))
            {
                filter += $" AND AssetType = '{typeTag}'";
            }
            // Setting the filter on DefaultView changes the rows the grid shows, because the grid
            // is bound to that same view.
            _dt.DefaultView.RowFilter = filter;
        }

        /// <summary>
        /// Puts the editor into new-asset mode: id 0, empty fields, first entry of each combo,
        /// active checked, no accounts, driver statement disabled, and no grid selection.
        /// </summary>
        private void ResetForm()
        {
            _editingVehicleId = 0;
            _lblCode.Text = "سيولد الكود تلقائياً عند الحفظ";
            _txtPlate.Text = string.Empty;
            _txtName.Text = string.Empty;
            _cmbType.SelectedIndex = 0;
            _txtCapacity.Text = string.Empty;
            _txtModel.Text = string.Empty;
            _cmbDriver.SelectedIndex = 0;
            _txtOdometer.Text = string.Empty;
            _cmbStatus.SelectedIndex = 0;
            _chkActive.IsChecked = true;
            // Id 0 is used here, and in BindSelectedToEditor, as the no-account selection; SaveRow
            // sends ids of 0 or below as null.
            _accAsset.SetSelectedById(0);
            _cmbCostCenter.SelectedIndex = 0;
            _boundCostCenterId = 0;
            _accExpense.SetSelectedById(0);
            _txtNotes.Text = string.Empty;
            _btnDriverStatement.IsEnabled = false;
            // Clearing the selection in code must not call BindSelectedToEditor, so it runs with
            // the flag set and the flag is cleared in finally.
            _suppressGridEvents = true;
            try
            {
                _grid.SelectedItem = null;
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        /// <summary>
        /// Copies the selected grid row into the editor and records its Id, which switches SaveRow
        /// to edit mode and the edit permission.
        /// </summary>
        private void BindSelectedToEditor()
        {
            // A null selection or any item that is not a DataRowView leaves the editor untouched.
            if (!(_grid.SelectedItem is DataRowView rowView))
            {
                return;
            }

            var row = rowView.Row;
            _editingVehicleId = Convert.ToInt32(row["Id"]);

            _lblCode.Text = "كود الأصل: " + Convert.ToString(row["Code"]);
            _txtPlate.Text = Convert.ToString(row["LicensePlate"]);
            _txtName.Text = Convert.ToString(row["Name"]);
            // SelectCombo changes nothing when the value is empty or has no matching tag, so an
            // unknown type or status keeps whatever the combo showed before.
            SelectCombo(_cmbType, Convert.ToString(row["AssetType"]));
            _txtCapacity.Text = row["CapacityM3"] == DBNull.Value ? string.Empty : Convert.ToDecimal(row["CapacityM3"]).ToString("N2");
            _txtModel.Text = Convert.ToString(row["Make"]);
            // A null driver maps to 0, the placeholder. The statement button is enabled only for a
            // positive driver id from the stored row.
            var driverId = row["AssignedDriverWorkerId"] == DBNull.Value ? 0 : Convert.ToInt32(row["AssignedDriverWorkerId"]);
            _cmbDriver.SelectedValue = driverId;
            _btnDriverStatement.IsEnabled = driverId > 0;
            _txtOdometer.Text = row["OdometerKm"] == DBNull.Value ? string.Empty : Convert.ToDecimal(row["OdometerKm"]).ToString("N2");
            SelectCombo(_cmbStatus, Convert.ToString(row["StatusCode"]));
            _chkActive.IsChecked = row["IsActive"] != DBNull.Value && Convert.ToInt32(row["IsActive"]) == 1;
            _accAsset.SetSelectedById(row["AccountId"] == DBNull.Value ? 0 : Convert.ToInt32(row["AccountId"]));
            // The stored id is kept separately because the combo only lists active centers; if the
            // id is not listed, SaveRow can still fall back to it instead of clearing the row's
            // cost center.
            _boundCostCenterId = row["CostCenterId"] == DBNull.Value ? 0 : Convert.ToInt32(row["CostCenterId"]);
            _cmbCostCenter.SelectedValue = _boundCostCenterId;
            _accExpense.SetSelectedById(row["ExpenseAccountId"] == DBNull.Value ? 0 : Convert.ToInt32(row["ExpenseAccountId"]));
            _txtNotes.Text = Convert.ToString(row["Notes"]);
        }

        /// <summary>
        /// Checks permission, requires a name and then a plate, collects the editor values, sends
        /// them to the service and reports the result in the toast.
        /// </summary>
        private void SaveRow()
        {
            // The flag and label depend on whether a row is bound: a positive _editingVehicleId
            // needs _canEdit, while 0 needs _canAdd.
            if (!RequirePermission(_editingVehicleId > 0 ? _canEdit : _canAdd,
                    _editingVehicleId > 0 ? "تعديل الأصل" : "إضافة الأصل"))
            {
                return;
            }

            var plate = _txtPlate.Text.Trim();
            var name = _txtName.Text.Trim();

            // The name is checked first, so with both fields empty only the name message appears
            // and focus moves to the name box.
            if (string.IsNullOrEmpty(name))
            {
                _toast.Show("أدخل اسم الأصل.", false);
                _txtName.Focus();
                return;
            }
            if (string.IsNullOrEmpty(plate))
            {
                _toast.Show("أدخل رقم اللوحة.", false);
                _txtPlate.Focus();
                return;
            }

            // Without a selected item the type falls back to "Mixer" and the status to
            // "Available".
            var type = (_cmbType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Mixer";
            var status = (_cmbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Available";
            // Capacity and odometer go through ParseUserDecimal with 0 as the default value.
            var capacity = global::RalveDor.AppForms.WpfNative.FormKit.ParseUserDecimal(_txtCapacity.Text, 0m);
            var odo = global::RalveDor.AppForms.WpfNative.FormKit.ParseUserDecimal(_txtOdometer.Text, 0m);
            var make = _txtModel.Text.Trim();
            var notes = _txtNotes.Text.Trim();
            var active = _chkActive.IsChecked == true;
            // A null driver selection becomes 0, which is saved as no driver; unlike the cost
            // center, the driver has no stored-row fallback.
            var driverId = _cmbDriver.SelectedValue != null ? Convert.ToInt32(_cmbDriver.SelectedValue) : 0;
            var accountId = _accAsset.SelectedAccountId;
            // When the combo has no selected value, for example because the row's center is not
            // listed, the id recorded by BindSelectedToEditor is used, so an unlisted center is
            // kept.
            var costCenterId = _cmbCostCenter.SelectedValue != null ? Convert.ToInt32(_cmbCostCenter.SelectedValue) : _boundCostCenterId;
            var expenseAccountId = _accExpense.SelectedAccountId;

            // An id of 0 tells the service to insert, and a positive id to update that asset.
            // Every optional id of 0 or less is sent as null.
            var result = _service.SaveVehicle(_editingVehicleId, plate, name, type, capacity, make,
                driverId > 0 ? driverId : (int?)null,
                null,
                accountId > 0 ? accountId : (int?)null,
                expenseAccountId > 0 ? expenseAccountId : (int?)null,
                costCenterId > 0 ? costCenterId : (int?)null,
                odo, status, active, notes, _userId);

            // After success the table is reloaded. A new asset also resets the editor; after an
            // edit the fields and _editingVehicleId stay as they are, so the same asset can be
            // saved again.
            if (result.Success)
            {
                _toast.Show(result.Message, true);
                LoadData();
                if (_editingVehicleId == 0)
                {
                    ResetForm();
                }
            }
            else
            {
                _toast.Show(result.Message, false);
            }
        }

        /// <summary>
        /// Opens the driver statement for the driver currently chosen in the combo, which may be a
        /// choice that has not been saved yet.
        /// </summary>
        private void OpenDriverStatement()
        {
            // A null selection or the placeholder gives 0; the toast message is shown and no
            // dialog opens.
            var driverId = _cmbDriver.SelectedValue != null ? Convert.ToInt32(_cmbDriver.SelectedValue) : 0;
            if (driverId <= 0)
            {
                _toast.Show("الآليه مرتبطة بحساب مشرف. اضغط الحفظ بعد تعيين مشرف و accountant/حساب الأصل ثم حاول مرة أخرى.", false);
                return;
            }

            // The dialog is modal and owned by the window that hosts this control, so it stays
            // above that window until closed.
            var dialog = new WorkerAccountStatementDialog(driverId, null, 0)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag matches the given value, ignoring case. A null
        /// combo, an empty value or no match leaves the current selection as it is.
        /// </summary>
        private static void SelectCombo(ComboBox combo, string tag)
        {
            if (combo == null || string.IsNullOrEmpty(tag))
            {
                return;
            }
            foreach (var entry in combo.Items)
            {
                if (entry is ComboBoxItem comboItem &&
                    string.Equals(Convert.ToString(comboItem.Tag), tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = comboItem;
                    return;
                }
            }
        }

        /// <summary>
        /// Maps stored type codes to display labels, ignoring case; for example "TRUCK" maps to the
        /// truck label.
        /// </summary>
        private static string TranslateType(string raw)
        {
            switch (raw?.ToLowerInvariant())
            {
                case "mixer":
                    return "خلاطة";
                case "pump":
                    return "مضخة";
                case "vehicle":
                    return "أصول وإدارة النقليات";
                case "equipment":
                    return "معدة";
                case "truck":
                    return "شاحنة";
                case "other":
                    return "أخرى";
                // Unknown codes are shown as stored, and only a null code becomes "—".
                default:
                    return raw ?? "—";
            }
        }

        /// <summary>
        /// Maps stored status codes to display labels, ignoring case; the assigned label here is
        /// shorter than the one in the editor's status combo, and unknown codes pass through
        /// unchanged.
        /// </summary>
        private static string TranslateStatus(string raw)
        {
            switch (raw?.ToLowerInvariant())
            {
                case "available":
                    return "متاحة للإسناد";
                case "assigned":
                    return "موكلة";
                case "inrepair":
                    return "تحت الإصلاح";
                case "retired":
                    return "متقاعدة";
                default:
                    return raw ?? "—";
            }
        }

        /// <summary>
        /// Returns the flag unchanged; when it is false, the toast names the refused action before
        /// the caller returns.
        /// </summary>
        private bool RequirePermission(bool allowed, string actionLabel)
        {
            if (allowed)
            {
                return true;
            }
            _toast.Show("ليست لديك صلاحية: " + actionLabel + ".", false);
            return false;
        }
    }
}
