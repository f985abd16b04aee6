/*
 * Builds a right-to-left WPF screen for keeping vehicle log entries: a filterable read-only grid
 * of logs, an entry form beside it, and a strip of totals above both. All data reads and writes go
 * through one VehicleLogService instance. The constructor only builds controls, so the host must
 * call InitializeSurface to fill the lookup combos, load every log into _dtLogs and clear the
 * form. Filters rebuild the RowFilter of _dtLogs.DefaultView on the client. Picking a grid row
 * reloads that log by id into the form. Save and delete reload the whole table, and _editingLogId
 * decides whether saving adds or edits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Workshop;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Items
{
    /// <summary>سجلات المركبات — MVP WPF Native (RTL).</summary>
    public sealed class VehicleLogsWpfSurface : UserControl
    {
        /// <summary>
        /// Passed to SaveVehicleLog as the acting user; not used anywhere else on this surface.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Permission flags are checked when a button is clicked, not used to disable buttons:
        /// _canAdd and _canEdit in DoSave by mode, _canDelete in DoDelete.
        /// </summary>
        private readonly bool _canAdd;
        private readonly bool _canEdit;
        private readonly bool _canDelete;

        /// <summary>
        /// Each surface owns its own service instance; every lookup, list, load, save and delete
        /// call goes through it.
        /// </summary>
        private readonly VehicleLogService _service      = new VehicleLogService();
        /// <summary>
        /// The toast's Root is docked at the bottom in BuildShell; every error, validation message
        /// and success result on this surface is shown through it instead of being thrown.
        /// </summary>
        private readonly FormKit.Toast     _toast        = new FormKit.Toast();

        /// <summary>
        /// Every log returned by the last successful LoadAll, unfiltered. The grid binds to its
        /// DefaultView. It stays null until the first load succeeds, and ApplyFilters and
        /// UpdateStats do nothing while it is null.
        /// </summary>
        private DataTable _dtLogs;

        /// <summary>
        /// Filter controls and the four stat value blocks are created in BuildGridCard and
        /// BuildStatsStrip; they are null before BuildShell runs.
        /// </summary>
        private DataGrid _grid;
        private TextBox  _txtSearch;
        private ComboBox _cmbFilterType;
        private ComboBox _cmbFilterVehicle;
        private TextBlock _statTotalLogs;
        private TextBlock _statFuelCost;
        private TextBlock _statMaintCost;
        private TextBlock _statFuelLiters;

        // نموذج
        private TextBlock _lblVehicleHeader;
        /// <summary>
        /// Bound to the vehicle lookup table in LoadCombos; its selection change runs
        /// OnVehicleChanged, which may prefill the odometer and accounts.
        /// </summary>
        private ComboBox  _cmbVehicle;
        private ComboBox  _cmbLogType;
        private DatePicker _dpLogDate;
        private TextBox   _txtOdometer;
        private TextBox   _txtQtyLiters;
        private TextBox   _txtTotalCost;
        private TextBlock _lblOdometerHint;
        private ComboBox  _cmbExpenseAccount;
        private ComboBox  _cmbCostCenter;
        private MelroliaAccountLookup _lkPaidAccount;
        private TextBlock  _lblPosting;
        private TextBox    _txtNotes;
        private Button     _btnNew;
        private Button     _btnSave;
        private Button     _btnDelete;
        /// <summary>
        /// 0 means the form is adding a new log; a positive value is the id being edited. Only
        /// SelectLogById sets it and only ResetForm clears it, and DoSave and DoDelete branch on
        /// it.
        /// </summary>
        private long              _editingLogId;
        /// <summary>
        /// Raised only by ResetForm while it clears the grid selection, so OnGridSelectionChanged
        /// does not load a log back into the form it has just cleared.
        /// </summary>
        private bool              _suppressGridEvents;

        /// <summary>
        /// Raised by the header's close button; this control never closes or removes itself, so the
        /// host must handle this event.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// canDelete defaults to false, so a caller that passes only three flags gets a surface on
        /// which DoDelete always refuses with a permission message.
        /// </summary>
        public VehicleLogsWpfSurface(int userId, bool canAdd, bool canEdit, bool canDelete = false)
        {
            _userId    = userId;
            _canAdd    = canAdd;
            _canEdit   = canEdit;
            _canDelete = canDelete;

            // Set on the control itself so every child built in BuildShell inherits right-to-left
            // layout and the shared font and background.
            FlowDirection   = FlowDirection.RightToLeft;
            FontFamily      = FormKit.UiFont();
            Background      = FormKit.SoftBackgroundBrush();
            BuildShell();
        }

        /// <summary>
        /// Order matters. LoadCombos must run first so the vehicle filter has its all row selected
        /// before ApplyFilters reads it. LoadAll then fills the grid and stats. ResetForm runs last
        /// and sets the default paid-from account. LoadCombos and LoadAll report their own
        /// failures, so this catch mostly covers ResetForm.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                LoadCombos();
                LoadAll();
                ResetForm();
            }
            catch (Exception ex)
            {
                _toast.Show(global::ProjectReports.ErrorReporter.ReportError(ex, global::Localization2.UiStrings.Gde(), global::Localization2.UiStrings.GAS()), false);
            }
        }

        /// <summary>
        /// A DockPanel places children in the order they are added, and the last child fills what
        /// is left. The header and stats are docked to the top and the toast to the bottom, and the
        /// body grid is added last so it takes the remaining space.
        /// </summary>
        private void BuildShell()
        {
            DockPanel outer = new DockPanel { Margin = new Thickness(14) };
            Content = outer;

            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(header, Dock.Top);

            StackPanel headerStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            headerStack.Children.Add(new TextBlock
            {
                Text = global::Localization2.UiStrings.GdF() ?? "سجلات المركبات",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            headerStack.Children.Add(new TextBlock
            {
                Text = global::Localization2.UiStrings.Gdf() ?? "وقود • صيانة • فحوصات • حادثات",
                FontSize = 12,
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(12, 4, 0, 0)
            });
            // The title block and the close button sit at opposite ends of the header, with the
            // close button added after the titles.
            DockPanel.SetDock(headerStack, Dock.Right);
            header.Children.Add(headerStack);

            Button btnClose = FormKit.GhostButton(global::Localization2.UiStrings.il());
            // Checks for subscribers first, because raising an event with no handlers would
            // dereference null.
            btnClose.Click += delegate { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            DockPanel.SetDock(btnClose, Dock.Left);
            header.Children.Add(btnClose);

            outer.Children.Add(header);

            Border stats = BuildStatsStrip();
            DockPanel.SetDock(stats, Dock.Top);
            outer.Children.Add(stats);

            DockPanel.SetDock(_toast.Root, Dock.Bottom);
            outer.Children.Add(_toast.Root);

            // Three columns: the log grid gets 1.25 star, a fixed 14-pixel gap, and the form gets
            // 1.15 star. At a body width of 1200, the 1186 star pixels split into about 618 for
            // the grid and 568 for the form.
            Grid body = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });

            Border gridCard = BuildGridCard();
            Grid.SetColumn(gridCard, 0);
            body.Children.Add(gridCard);

            Border formCard = BuildFormCard();
            Grid.SetColumn(formCard, 2);
            body.Children.Add(formCard);

            outer.Children.Add(body);
        }

        /// <summary>
        /// Four equal star columns hold the counters. AddStat returns each value TextBlock, so the
        /// caption stays fixed and only the value is rewritten later by UpdateStats.
        /// </summary>
        private Border BuildStatsStrip()
        {
            Border card = new Border
            {
                Background      = FormKit.SurfaceBrush(),
                BorderBrush     = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(12, 8, 12, 8),
                Margin          = new Thickness(0, 0, 0, 6)
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The first three values start from RP() and the liters value starts from GdI();
            // UpdateStats replaces all four after each load.
            _statTotalLogs   = AddStat(g, 0, global::Localization2.UiStrings.GdG(), global::Localization2.UiStrings.RP(), FormKit.PrimaryBrush());
            _statFuelCost    = AddStat(g, 1, global::Localization2.UiStrings.Gdg(), global::Localization2.UiStrings.RP(), new SolidColorBrush(Color.FromRgb(217, 119, 6)));
            _statMaintCost   = AddStat(g, 2, global::Localization2.UiStrings.GdH(), global::Localization2.UiStrings.RP(), new SolidColorBrush(Color.FromRgb(14, 116, 144)));
            _statFuelLiters  = AddStat(g, 3, global::Localization2.UiStrings.Gdh(), global::Localization2.UiStrings.GdI(), new SolidColorBrush(Color.FromRgb(16, 149, 106)));

            card.Child = g;
            return card;
        }

        /// <summary>
        /// Stacks a small muted caption above a larger bold value, places the pair in column col of
        /// g, and returns only the value block so the caller can update it.
        /// </summary>
        private static TextBlock AddStat(Grid g, int col, string label, string value, Brush valueFg)
        {
            StackPanel sp = new StackPanel { Margin = new Thickness(8, 2, 8, 2) };
            sp.Children.Add(new TextBlock
            {
                Text       = label,
                FontSize   = 11,
                Foreground = FormKit.MutedBrush(),
                FontWeight = FontWeights.Medium
            });
            TextBlock tb = new TextBlock
            {
                Text       = value,
                FontSize   = 16,
                FontWeight = FontWeights.Bold,
                Foreground = valueFg,
                Margin     = new Thickness(0, 2, 0, 0)
            };
            sp.Children.Add(tb);
            Grid.SetColumn(sp, col);
            g.Children.Add(sp);
            return tb;
        }

        /// <summary>
        /// Filters are docked to the top and the grid, added last, fills the rest of the card. Each
        /// of the three filter controls reruns ApplyFilters whenever it changes.
        /// </summary>
        private Border BuildGridCard()
        {
            Border card = new Border
            {
                Background      = FormKit.SurfaceBrush(),
                BorderBrush     = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(12)
            };
            DockPanel dp = new DockPanel();
            card.Child = dp;

            DockPanel filters = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(filters, Dock.Top);

            _txtSearch = new TextBox
            {
                Height = 32,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(0, 0, 8, 0)
            };
            FormKit.SetWatermark(_txtSearch, global::Localization2.UiStrings.Gdi());
            // Filters on every keystroke; the view is refiltered in memory with no service call.
            _txtSearch.TextChanged += delegate { ApplyFilters(); };
            filters.Children.Add(_txtSearch);

            StackPanel comboRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            DockPanel.SetDock(comboRow, Dock.Right);

            _cmbFilterType = new ComboBox { Width = 110, Height = 32, Margin = new Thickness(0, 0, 6, 0) };
            // The first item's tag comes from EmptyValueText(). ApplyFilters adds a type clause
            // only when the selected tag is non-empty.
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.fgU(), Tag = global::Localization2.UiStrings.EmptyValueText() });
            // These tags come from the same calls as the tags of _cmbLogType's items, so a filter
            // value matches the code that DoSave stores.
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.GdJ() ?? "وقود", Tag = global::Localization2.UiStrings.Gdj() });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.GdK() ?? "صيانة", Tag = global::Localization2.UiStrings.ajq() });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.Gdk() ?? "حادثة", Tag = global::Localization2.UiStrings.GdL() });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.Gdl() ?? "تأمين", Tag = global::Localization2.UiStrings.GdM() });
            _cmbFilterType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.Gdm() ?? "فحص", Tag = global::Localization2.UiStrings.GdN() });
            // The index is set before the handler is attached, so building the control does not
            // trigger a filter pass.
            _cmbFilterType.SelectedIndex = 0;
            _cmbFilterType.SelectionChanged += delegate { ApplyFilters(); };
            comboRow.Children.Add(_cmbFilterType);

            _cmbFilterVehicle = new ComboBox
            {
                Width = 130,
                Height = 32
            };
            // Items are added later in LoadCombos. Setting its SelectedIndex there raises this
            // handler while _dtLogs is still null, so that first call returns at once.
            _cmbFilterVehicle.SelectionChanged += delegate { ApplyFilters(); };
            comboRow.Children.Add(_cmbFilterVehicle);

            filters.Children.Add(comboRow);
            dp.Children.Add(filters);

            // Columns are declared by hand and bound to column names taken from UiStrings. The
            // grid is read-only with single selection, so a click selects exactly one log and the
            // form loads it.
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
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header  = global::Localization2.UiStrings.wf() ?? "التاريخ",
                Binding = new System.Windows.Data.Binding(global::Localization2.UiStrings.Gdn())
                {
                    StringFormat = global::Localization2.UiStrings.dcv() ?? "yyyy/MM/dd"
                },
                Width = new DataGridLength(85)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header  = global::Localization2.UiStrings.GdO() ?? "المركبة",
                Binding = new System.Windows.Data.Binding(global::Localization2.UiStrings.EFO()),
                Width   = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 110
            });
            // Binds the stored type code and shows it through WorkshopCodeNames.Converter instead
            // of the raw value.
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header  = global::Localization2.UiStrings.bLN() ?? "النوع",
                Binding = new System.Windows.Data.Binding(global::Localization2.UiStrings.Gdo())
                {
                    Converter = WorkshopCodeNames.Converter
                },
                Width = new DataGridLength(80)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header  = global::Localization2.UiStrings.GdP() ?? "العداد",
                Binding = new System.Windows.Data.Binding(global::Localization2.UiStrings.fyV())
                {
                    StringFormat = global::Localization2.UiStrings.Gdp() ?? "N0"
                },
                Width = new DataGridLength(80)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header  = global::Localization2.UiStrings.GdQ() ?? "اللترات",
                Binding = new System.Windows.Data.Binding(global::Localization2.UiStrings.Gdq())
                {
                    StringFormat = global::Localization2.UiStrings.Gcs() ?? "N2"
                },
                Width = new DataGridLength(65)
            });
            // The cost format is built by wrapping MelroliaMoneyPrint.BaseColumnFormat between
            // cJM() and cJl() to make one StringFormat pattern.
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header  = global::Localization2.UiStrings.DDD() ?? "التكلفة",
                Binding = new System.Windows.Data.Binding(global::Localization2.UiStrings.ma())
                {
                    StringFormat = global::Localization2.UiStrings.cJM() + MelroliaMoneyPrint.BaseColumnFormat + global::Localization2.UiStrings.cJl()
                },
                Width = new DataGridLength(90)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header  = global::Localization2.UiStrings.Bgn() ?? "العملة",
                Binding = new System.Windows.Data.Binding(global::Localization2.UiStrings.cWx()),
                Width   = new DataGridLength(90)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header  = global::Localization2.UiStrings.chQ() ?? "الحبر",
                Binding = new System.Windows.Data.Binding(global::Localization2.UiStrings.Gbp()),
                Width   = new DataGridLength(55)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header  = global::Localization2.UiStrings.we() ?? "بواسطة",
                Binding = new System.Windows.Data.Binding(global::Localization2.UiStrings.WY()),
                Width   = new DataGridLength(95)
            });
            // Selecting a row loads that log into the form; see OnGridSelectionChanged for how
            // ResetForm avoids this.
            _grid.SelectionChanged += OnGridSelectionChanged;

            dp.Children.Add(_grid);
            return card;
        }

        /// <summary>
        /// The button bar is docked to the bottom and the header to the top before the ScrollViewer
        /// is added, so the scroll area fills the middle and the buttons stay visible however long
        /// the form is.
        /// </summary>
        private Border BuildFormCard()
        {
            Border card = new Border
            {
                Background      = FormKit.SurfaceBrush(),
                BorderBrush     = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(14)
            };

            DockPanel dp = new DockPanel();
            card.Child = dp;

            // Buttons
            Border btnBar = new Border
            {
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 10, 0, 0),
                Margin = new Thickness(0, 10, 0, 0)
            };
            DockPanel.SetDock(btnBar, Dock.Bottom);
            DockPanel br = new DockPanel();
            btnBar.Child = br;

            StackPanel leftBtns = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            _btnNew = FormKit.GhostButton(global::Localization2.UiStrings.GdR());
            _btnNew.Margin = new Thickness(0, 0, 8, 0);
            // Returns the form to add mode without reloading data.
            _btnNew.Click += delegate { ResetForm(); };
            leftBtns.Children.Add(_btnNew);

            _btnSave = FormKit.PrimaryButton(global::Localization2.UiStrings.Gdr());
            _btnSave.Margin = new Thickness(0, 0, 8, 0);
            // Validation, permission checks and the service call all happen in DoSave.
            _btnSave.Click += delegate { DoSave(); };
            leftBtns.Children.Add(_btnSave);
            br.Children.Add(leftBtns);

            _btnDelete = FormKit.GhostButton(global::Localization2.UiStrings.HY());
            _btnDelete.Foreground = FormKit.DangerBrush();
            _btnDelete.Click += delegate { DoDelete(); };
            DockPanel.SetDock(_btnDelete, Dock.Left);
            br.Children.Add(_btnDelete);

            dp.Children.Add(btnBar);

            // Header
            DockPanel formHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(formHeader, Dock.Top);
            // Shows GdS() in add mode. SelectLogById replaces it with the log's vehicle name, and
            // ResetForm restores it.
            _lblVehicleHeader = new TextBlock
            {
                Text = global::Localization2.UiStrings.GdS(),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush()
            };
            DockPanel.SetDock(_lblVehicleHeader, Dock.Top);
            formHeader.Children.Add(_lblVehicleHeader);

            // Filled by ResetForm for new entries and by SelectLogById with who recorded the log;
            // wraps because the text can be longer than the card.
            _lblPosting = new TextBlock
            {
                FontSize = 11,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            formHeader.Children.Add(_lblPosting);
            dp.Children.Add(formHeader);

            // Scroll
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            StackPanel form = new StackPanel();
            scroll.Content = form;
            dp.Children.Add(scroll);

            // السيارة + النوع
            Grid row1 = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel p1 = new StackPanel();
            p1.Children.Add(FieldLabel(global::Localization2.UiStrings.Gds() ?? "المركبة *"));
            _cmbVehicle = new ComboBox { Height = 32 };
            // Picking a vehicle shows its current odometer as a hint and may prefill the odometer,
            // expense account and cost center.
            _cmbVehicle.SelectionChanged += OnVehicleChanged;
            p1.Children.Add(_cmbVehicle);
            Grid.SetColumn(p1, 0);
            row1.Children.Add(p1);

            StackPanel p2 = new StackPanel();
            p2.Children.Add(FieldLabel(global::Localization2.UiStrings.GdT() ?? "النوع"));
            _cmbLogType = new ComboBox { Height = 32 };
            // The first item is selected by default and ResetForm selects index 0 again. DoSave
            // falls back to the same Gdj() tag if nothing is selected.
            _cmbLogType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.Gdt() ?? "وقود", Tag = global::Localization2.UiStrings.Gdj(), IsSelected = true });
            _cmbLogType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.GdU() ?? "صيانة", Tag = global::Localization2.UiStrings.ajq() });
            _cmbLogType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.Gdk() ?? "حادثة", Tag = global::Localization2.UiStrings.GdL() });
            _cmbLogType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.Gdu() ?? "تأمين/ترخيص", Tag = global::Localization2.UiStrings.GdM() });
            _cmbLogType.Items.Add(new ComboBoxItem { Content = global::Localization2.UiStrings.Gdm() ?? "فحص دوري", Tag = global::Localization2.UiStrings.GdN() });
            p2.Children.Add(_cmbLogType);
            Grid.SetColumn(p2, 2);
            row1.Children.Add(p2);
            form.Children.Add(row1);

            // التاريخ + العداد
            Grid row2 = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel d1 = new StackPanel();
            d1.Children.Add(FieldLabel(global::Localization2.UiStrings.FFl() ?? "التاريخ"));
            _dpLogDate = new DatePicker { Height = 32, SelectedDate = DateTime.Today };
            d1.Children.Add(_dpLogDate);
            Grid.SetColumn(d1, 0);
            row2.Children.Add(d1);

            StackPanel d2 = new StackPanel();
            d2.Children.Add(FieldLabel(global::Localization2.UiStrings.GdV() ?? "قراءة العداد"));
            // Starts with RP() and ResetForm restores it. DoSave treats blank text as no reading,
            // which is saved as 0.
            _txtOdometer = new TextBox
            {
                Height = 32,
                Text = global::Localization2.UiStrings.RP(),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                FontWeight = FontWeights.Bold
            };
            MelroliaWpfMathInputBehavior.Attach(_txtOdometer, false, 2, false, true, null, null);
            d2.Children.Add(_txtOdometer);
            // Shows the current reading taken from the selected vehicle's lookup row; cleared when
            // no vehicle is selected.
            _lblOdometerHint = new TextBlock
            {
                FontSize = 10,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 2, 0, 0)
            };
            d2.Children.Add(_lblOdometerHint);
            Grid.SetColumn(d2, 2);
            row2.Children.Add(d2);
            form.Children.Add(row2);

            // اللترات + التكلفة
            Grid row3 = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel f1 = new StackPanel();
            f1.Children.Add(FieldLabel(global::Localization2.UiStrings.Gdv() ?? "اللترات (وقود)"));
            _txtQtyLiters = new TextBox
            {
                Height = 32,
                Text = global::Localization2.UiStrings.RP(),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0)
            };
            MelroliaWpfMathInputBehavior.Attach(_txtQtyLiters, false, 3, false, true, null, null);
            f1.Children.Add(_txtQtyLiters);
            Grid.SetColumn(f1, 0);
            row3.Children.Add(f1);

            StackPanel f2 = new StackPanel();
            f2.Children.Add(FieldLabel(global::Localization2.UiStrings.GdW() ?? "التكلفة"));
            _txtTotalCost = new TextBox
            {
                Height = 32,
                Text = global::Localization2.UiStrings.RP(),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                FontWeight = FontWeights.Bold
            };
            // The cost box is the only numeric field DoSave requires; liters and odometer may be
            // left blank.
            MelroliaWpfMathInputBehavior.Attach(_txtTotalCost, false, 6, false, true, null, null);
            f2.Children.Add(_txtTotalCost);
            Grid.SetColumn(f2, 2);
            row3.Children.Add(f2);
            form.Children.Add(row3);

            // الحسابات
            StackPanel f3 = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            f3.Children.Add(FieldLabel(global::Localization2.UiStrings.Gdw() ?? "حساب المصروفات"));
            // May be left unselected, which DoSave sends as null. OnVehicleChanged can preselect
            // the vehicle's default account.
            _cmbExpenseAccount = new ComboBox { Height = 32 };
            f3.Children.Add(_cmbExpenseAccount);
            form.Children.Add(f3);

            StackPanel f4 = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            f4.Children.Add(FieldLabel(global::Localization2.UiStrings.GdX() ?? "الدفع من"));
            // ResetForm preselects the account from AppSettings2.Default.AccCashBoxID. DoSave
            // passes the selected id only when it is positive, and otherwise null.
            _lkPaidAccount = new MelroliaAccountLookup(false, null);
            f4.Children.Add(_lkPaidAccount);
            form.Children.Add(f4);

            StackPanel f5 = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            f5.Children.Add(FieldLabel(global::Localization2.UiStrings.Gdx() ?? "مركز التكلفة"));
            _cmbCostCenter = new ComboBox { Height = 32 };
            f5.Children.Add(_cmbCostCenter);
            form.Children.Add(f5);

            StackPanel f6 = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            f6.Children.Add(FieldLabel(global::Localization2.UiStrings.GdY() ?? "ملاحظات"));
            // Multi-line notes; DoSave trims the text before saving.
            _txtNotes = new TextBox
            {
                Height = 60,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            f6.Children.Add(_txtNotes);
            form.Children.Add(f6);

            return card;
        }

        /// <summary>
        /// Builds the small muted caption placed above each form field.
        /// </summary>
        private static TextBlock FieldLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 0, 0, 3)
            };
        }

        /// <summary>
        /// The vehicle editor and the vehicle filter share one lookup table, showing aF() and
        /// keeping cFv() as the value. Expense accounts keep ey() and cost centers keep adj(). An
        /// exception from any call skips every lookup after it, which then stay empty.
        /// </summary>
        private void LoadCombos()
        {
            try
            {
                DataTable dt = _service.GetVehiclesForLookup();
                _cmbVehicle.ItemsSource = dt.DefaultView;
                _cmbVehicle.DisplayMemberPath = global::Localization2.UiStrings.aF();
                _cmbVehicle.SelectedValuePath = global::Localization2.UiStrings.cFv();

                // The filter works on a copy, so the extra all row never appears in the editor's
                // vehicle list.
                DataTable filter = dt.Copy();
                DataRow all = filter.NewRow();
                // The all row carries vehicle id 0. ApplyFilters adds a vehicle clause only for
                // ids above 0, so this row means no vehicle filter.
                all[global::Localization2.UiStrings.cFv()] = 0;
                all[global::Localization2.UiStrings.aF()] = global::Localization2.UiStrings.Gdy() ?? "الكل";
                // Inserted at position 0 so that setting SelectedIndex to 0 just below selects it.
                filter.Rows.InsertAt(all, 0);
                _cmbFilterVehicle.ItemsSource = filter.DefaultView;
                _cmbFilterVehicle.DisplayMemberPath = global::Localization2.UiStrings.aF();
                _cmbFilterVehicle.SelectedValuePath = global::Localization2.UiStrings.cFv();
                _cmbFilterVehicle.SelectedIndex = 0;

                DataTable expense = _service.GetExpenseAccounts();
                _cmbExpenseAccount.ItemsSource = expense.DefaultView;
                _cmbExpenseAccount.DisplayMemberPath = global::Localization2.UiStrings.aF();
                _cmbExpenseAccount.SelectedValuePath = global::Localization2.UiStrings.ey();

                _lkPaidAccount.SetSource(_service.GetPaidFromAccounts());

                DataTable cc = _service.GetCostCenters();
                _cmbCostCenter.ItemsSource = cc.DefaultView;
                _cmbCostCenter.DisplayMemberPath = global::Localization2.UiStrings.aF();
                _cmbCostCenter.SelectedValuePath = global::Localization2.UiStrings.adj();
            }
            catch (Exception ex)
            {
                _toast.Show(global::ProjectReports.ErrorReporter.ReportError(ex, global::Localization2.UiStrings.Gde(), global::Localization2.UiStrings.Gam()), false);
            }
        }

        /// <summary>
        /// Asks the service for every log, passing null for all four criteria, because filtering is
        /// done on the client in ApplyFilters. The grid is rebound first, then the stat totals are
        /// recomputed.
        /// </summary>
        private void LoadAll()
        {
            try
            {
                _dtLogs = _service.GetVehicleLogs(null, null, null, null);
                ApplyFilters();
                UpdateStats();
            }
            catch (Exception ex)
            {
                _toast.Show(global::ProjectReports.ErrorReporter.ReportError(ex, global::Localization2.UiStrings.Gde(), global::Localization2.UiStrings.GdZ()), false);
            }
        }

        /// <summary>
        /// Builds the DataView RowFilter from up to three clauses joined with axl(): the vehicle id
        /// when above 0, the type tag when non-empty, and the search text. The search text is
        /// escaped with FormKit.EscapeLike and inserted four times into one clause. For example,
        /// vehicle 7 with a type tag and an empty search gives two joined parts, while all blank
        /// filters give an empty filter that shows every row.
        /// </summary>
        private void ApplyFilters()
        {
            if (_dtLogs == null)
            {
                return;
            }

            string kw = FormKit.EscapeLike((_txtSearch.Text ?? string.Empty).Trim());
            string type = (_cmbFilterType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
            // A null value, before the combo is filled, counts the same as the all row's 0.
            int vehId = _cmbFilterVehicle.SelectedValue != null
                ? Convert.ToInt32(_cmbFilterVehicle.SelectedValue)
                : 0;

            List<string> parts = new List<string>();
            if (vehId > 0)
            {
                parts.Add(string.Format(global::Localization2.UiStrings.Gdz() ?? "iiVehicleID = {0}", vehId));
            }
            if (!string.IsNullOrEmpty(type))
            {
                parts.Add(global::Localization2.UiStrings.GEA() + type + global::Localization2.UiStrings.lp());
            }
            if (!string.IsNullOrEmpty(kw))
            {
                parts.Add(
                    global::Localization2.UiStrings.GEa() + kw + global::Localization2.UiStrings.GEB() + kw +
                    global::Localization2.UiStrings.fyw() + kw + global::Localization2.UiStrings.GEb() + kw +
                    global::Localization2.UiStrings.eiB());
            }

            // If filtering drops the selected row, the grid's selection change finds no row and
            // the form keeps whatever it was showing.
            _dtLogs.DefaultView.RowFilter = parts.Count > 0
                ? string.Join(global::Localization2.UiStrings.axl(), parts)
                : string.Empty;

            // Reassigns the same view each time, so the grid is bound even on the first load.
            _grid.ItemsSource = _dtLogs.DefaultView;
        }

        /// <summary>
        /// Totals cover every loaded row, because the loop reads _dtLogs.Rows and not the filtered
        /// DefaultView, so the filters never change the stats. Null cost or quantity counts as 0.
        /// Rows whose type equals Gdj() add to fuel cost and liters, and all other types add to the
        /// maintenance tile. For example, (Gdj, 50, 20), (ajq, 120, null) and (GdL, 30, null) give
        /// a total of 3, fuel 50, liters 20 and maintenance 150.
        /// </summary>
        private void UpdateStats()
        {
            if (_dtLogs == null)
            {
                return;
            }

            int total = _dtLogs.Rows.Count;
            decimal fuelCost = 0m;
            decimal maintCost = 0m;
            decimal fuelLiters = 0m;
            foreach (DataRow r in _dtLogs.Rows)
            {
                string lt = Convert.ToString(r[global::Localization2.UiStrings.Gdo()]);
                decimal tc = r[global::Localization2.UiStrings.ma()] != DBNull.Value ? Convert.ToDecimal(r[global::Localization2.UiStrings.ma()]) : 0m;
                decimal qty = r[global::Localization2.UiStrings.Gdq()] != DBNull.Value ? Convert.ToDecimal(r[global::Localization2.UiStrings.Gdq()]) : 0m;
                if (lt == global::Localization2.UiStrings.Gdj())
                {
                    fuelCost += tc;
                    fuelLiters += qty;
                }
                else
                {
                    maintCost += tc;
                }
            }

            _statTotalLogs.Text   = total.ToString();
            _statFuelCost.Text    = FormatBaseCost(fuelCost);
            _statMaintCost.Text   = FormatBaseCost(maintCost);
            _statFuelLiters.Text  = string.Format(global::Localization2.UiStrings.EFS() ?? "{0:N2}", fuelLiters);
        }

        /// <summary>
        /// Formats the amount with MelroliaMoneyPrint.FormatBase, then appends FieldSeparator() and
        /// the default currency name resolved with a null argument.
        /// </summary>
        private static string FormatBaseCost(decimal value)
        {
            return MelroliaMoneyPrint.FormatBase(value) + global::Localization2.UiStrings.FieldSeparator() + global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
        }

        /// <summary>
        /// Returns the form to add mode. _editingLogId is cleared first, so any handler raised by
        /// the resets below sees add mode. Clearing _cmbVehicle raises OnVehicleChanged with no
        /// row, which only clears the hint. The filters and loaded data are left as they are.
        /// </summary>
        private void ResetForm()
        {
            _editingLogId = 0;
            _lblVehicleHeader.Text = global::Localization2.UiStrings.GdS();
            _cmbVehicle.SelectedIndex = -1;
            _cmbLogType.SelectedIndex = 0;
            _dpLogDate.SelectedDate = DateTime.Today;
            _txtOdometer.Text = global::Localization2.UiStrings.RP();
            _lblOdometerHint.Text = string.Empty;
            _txtQtyLiters.Text = global::Localization2.UiStrings.RP();
            _txtTotalCost.Text = global::Localization2.UiStrings.RP();
            _cmbExpenseAccount.SelectedIndex = -1;
            _cmbCostCenter.SelectedIndex = -1;
            _txtNotes.Text = string.Empty;
            // A new entry starts with the paid-from account taken from the application settings.
            _lkPaidAccount.SetSelectedById(global::App.AppSettings2.Default.AccCashBoxID);
            _lblPosting.Text = global::Localization2.UiStrings.GEC();

            // The flag stops OnGridSelectionChanged from loading a log while the selection is
            // cleared; it is set back right after, so later clicks behave normally.
            _suppressGridEvents = true;
            _grid.SelectedItem = null;
            _suppressGridEvents = false;
        }

        /// <summary>
        /// Reads the current odometer from the fyV() column of the selected lookup row and shows it
        /// as a hint. It copies that reading into the odometer box only in add mode, so an edited
        /// log keeps its stored reading. A vehicle's default expense account and cost center are
        /// applied only when not null; otherwise the earlier selection stays.
        /// </summary>
        private void OnVehicleChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            DataRowView row = _cmbVehicle.SelectedItem as DataRowView;
            if (row == null)
            {
                _lblOdometerHint.Text = string.Empty;
                return;
            }

            decimal current = row[global::Localization2.UiStrings.fyV()] != DBNull.Value ? Convert.ToDecimal(row[global::Localization2.UiStrings.fyV()]) : 0m;
            _lblOdometerHint.Text = string.Format(
                global::Localization2.UiStrings.GEc() ?? "عداد حالي: {0:N0}",
                current);

            if (_editingLogId == 0)
            {
                // Written with the invariant culture, so the decimal separator does not depend on
                // the user's regional settings.
                _txtOdometer.Text = current.ToString(global::Localization2.UiStrings.adw(), System.Globalization.CultureInfo.InvariantCulture);
            }

            if (row[global::Localization2.UiStrings.fyy()] != DBNull.Value)
            {
                _cmbExpenseAccount.SelectedValue = Convert.ToInt32(row[global::Localization2.UiStrings.fyy()]);
            }
            if (row[global::Localization2.UiStrings.adK()] != DBNull.Value)
            {
                _cmbCostCenter.SelectedValue = Convert.ToInt32(row[global::Localization2.UiStrings.adK()]);
            }
        }

        /// <summary>
        /// Loads the log again from the service instead of reading the grid row, so the form gets
        /// columns the grid may not have. If the service returns no row, the form and _editingLogId
        /// are left unchanged.
        /// </summary>
        private void SelectLogById(long logId)
        {
            try
            {
                DataRow row = _service.GetVehicleLogById(logId);
                if (row == null)
                {
                    return;
                }

                // Set before the vehicle is selected below, so OnVehicleChanged sees edit mode and
                // does not overwrite the odometer with the vehicle's current reading.
                _editingLogId = logId;
                _lblVehicleHeader.Text = string.Format(
                    global::Localization2.UiStrings.GED() ?? "سجل — {0}",
                    row[global::Localization2.UiStrings.EFO()]);

                // This raises OnVehicleChanged, which may apply the vehicle's default accounts.
                // The explicit assignments further down then replace them with the log's own
                // values.
                _cmbVehicle.SelectedValue = Convert.ToInt32(row[global::Localization2.UiStrings.cFv()]);
                string lt = Convert.ToString(row[global::Localization2.UiStrings.Gdo()]);
                SelectListItemByTag(_cmbLogType, lt);

                if (row[global::Localization2.UiStrings.Gdn()] != DBNull.Value)
                {
                    _dpLogDate.SelectedDate = Convert.ToDateTime(row[global::Localization2.UiStrings.Gdn()]);
                }

                // Odometer, liters and cost are written with the adw() format and the invariant
                // culture, matching the format OnVehicleChanged uses for the odometer.
                _txtOdometer.Text = Convert.ToDecimal(row[global::Localization2.UiStrings.fyV()])
                    .ToString(global::Localization2.UiStrings.adw(), System.Globalization.CultureInfo.InvariantCulture);
                _txtQtyLiters.Text = Convert.ToDecimal(row[global::Localization2.UiStrings.Gdq()])
                    .ToString(global::Localization2.UiStrings.adw(), System.Globalization.CultureInfo.InvariantCulture);
                _txtTotalCost.Text = Convert.ToDecimal(row[global::Localization2.UiStrings.ma()])
                    .ToString(global::Localization2.UiStrings.adw(), System.Globalization.CultureInfo.InvariantCulture);

                // Unlike OnVehicleChanged, a null value here clears the selection, so a log saved
                // without an expense account does not show the vehicle's default.
                if (row[global::Localization2.UiStrings.fyy()] != DBNull.Value)
                {
                    _cmbExpenseAccount.SelectedValue = Convert.ToInt32(row[global::Localization2.UiStrings.fyy()]);
                }
                else
                {
                    _cmbExpenseAccount.SelectedIndex = -1;
                }

                if (row[global::Localization2.UiStrings.adK()] != DBNull.Value)
                {
                    _cmbCostCenter.SelectedValue = Convert.ToInt32(row[global::Localization2.UiStrings.adK()]);
                }
                else
                {
                    _cmbCostCenter.SelectedIndex = -1;
                }

                _txtNotes.Text = Convert.ToString(row[global::Localization2.UiStrings.HA()]);
                // A null paid-from account is passed as 0 to the lookup.
                _lkPaidAccount.SetSelectedById(
                    row[global::Localization2.UiStrings.GEd()] != DBNull.Value
                        ? Convert.ToInt32(row[global::Localization2.UiStrings.GEd()])
                        : 0);

                string user = Convert.ToString(row[global::Localization2.UiStrings.WY()]);
                // The posting text depends on whether the aEb() column holds a value; only that
                // branch includes the recording user's name.
                _lblPosting.Text = row[global::Localization2.UiStrings.aEb()] != DBNull.Value
                    ? (global::Localization2.UiStrings.GEe() ?? "مسجّل خزينة — ") + user + global::Localization2.UiStrings.GEF()
                    : (global::Localization2.UiStrings.GEE() ?? "بواسطة ");
            }
            catch (Exception ex)
            {
                _toast.Show(global::ProjectReports.ErrorReporter.ReportError(ex, global::Localization2.UiStrings.Gde(), global::Localization2.UiStrings.GEf()), false);
            }
        }

        /// <summary>
        /// Selects the first item whose tag, as a string, equals tag. With no match the previous
        /// selection is kept. The loop casts every item to ComboBoxItem, which holds for
        /// _cmbLogType.
        /// </summary>
        private static void SelectListItemByTag(ComboBox combo, string tag)
        {
            foreach (ComboBoxItem item in combo.Items)
            {
                if (Equals(item.Tag?.ToString(), tag))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and each failure shows one toast and stops: the add or edit
        /// permission by mode, a selected vehicle, then the odometer, liters and cost. On success
        /// the table is reloaded and the saved log is loaded back, so a new record leaves the form
        /// in edit mode for its new id.
        /// </summary>
        private void DoSave()
        {
            if (!_canAdd && _editingLogId == 0)
            {
                _toast.Show(global::Localization2.UiStrings.GEG() ?? "لا توجد صلاحية إضافة.", false);
                return;
            }
            if (!_canEdit && _editingLogId > 0)
            {
                _toast.Show(global::Localization2.UiStrings.GEg() ?? "لا توجد صلاحية تعديل.", false);
                return;
            }
            if (_cmbVehicle.SelectedValue == null)
            {
                _toast.Show(global::Localization2.UiStrings.GEH() ?? "اختر المركبة.", false);
                return;
            }

            // A blank odometer or liters box is accepted as null and sent as 0m. Text that is
            // present must parse as a non-negative decimal.
            decimal? odo;
            if (!TryReadOptional(_txtOdometer, global::Localization2.UiStrings.fyD(), out odo))
            {
                return;
            }
            decimal? qty;
            if (!TryReadOptional(_txtQtyLiters, global::Localization2.UiStrings.GEh(), out qty))
            {
                return;
            }
            decimal cost;
            string costErr;
            // Cost is required and must lie from 0 up to decimal.MaxValue; a blank cost box fails
            // here, unlike the optional fields.
            if (!FormKit.TryReadDecimalField(
                    _txtTotalCost, global::Localization2.UiStrings.GEI() ?? "التكلفة",
                    out cost, out costErr, 0m, decimal.MaxValue, false, false, false, null))
            {
                _toast.Show(costErr, false);
                return;
            }

            int vehicleId = Convert.ToInt32(_cmbVehicle.SelectedValue);
            // Falls back to the Gdj() tag if no log type is selected.
            string logType = (_cmbLogType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? global::Localization2.UiStrings.Gdj();
            // Falls back to today if the date picker was cleared.
            DateTime logDate = _dpLogDate.SelectedDate ?? DateTime.Today;
            int? expenseAccountId = null;
            if (_cmbExpenseAccount.SelectedValue != null)
            {
                expenseAccountId = Convert.ToInt32(_cmbExpenseAccount.SelectedValue);
            }
            int? costCenterId = null;
            if (_cmbCostCenter.SelectedValue != null)
            {
                costCenterId = Convert.ToInt32(_cmbCostCenter.SelectedValue);
            }

            VehicleLogService.SaveResult res = _service.SaveVehicleLog(
                _editingLogId,
                vehicleId,
                logType,
                logDate,
                odo ?? 0m,
                qty ?? 0m,
                cost,
                expenseAccountId,
                costCenterId,
                _txtNotes.Text.Trim(),
                _userId,
                _lkPaidAccount.SelectedAccountId > 0 ? _lkPaidAccount.SelectedAccountId : (int?)null);

            if (res.Success)
            {
                _toast.Show(res.Message, true);
                LoadAll();
                // res.LogId is used so that a newly added log, which had _editingLogId 0, is
                // loaded back with its assigned id.
                SelectLogById(res.LogId);
            }
            else
            {
                _toast.Show(res.Message, false);
            }
        }

        /// <summary>
        /// Does nothing unless a log is loaded for editing. Then it checks _canDelete, asks for
        /// confirmation, and on success reloads the table and resets the form; on failure the
        /// service message is appended to the failure prefix.
        /// </summary>
        private void DoDelete()
        {
            if (_editingLogId <= 0)
            {
                return;
            }
            if (!RequirePermission(_canDelete, global::Localization2.UiStrings.GEi() ?? "الحذف"))
            {
                return;
            }
            if (!MelroliaDialogs.Confirm(
                    Window.GetWindow(this),
                    global::Localization2.UiStrings.EEf() ?? "حذف السجل؟",
                    global::Localization2.UiStrings.GEJ() ?? "حذف سجل",
                    global::Localization2.UiStrings.aj(),
                    global::Localization2.UiStrings.aK(),
                    false,
                    true))
            {
                return;
            }

            string msg;
            if (_service.DeleteVehicleLog(_editingLogId, out msg))
            {
                _toast.Show(global::Localization2.UiStrings.GEj() ?? "تم الحذف.", true);
                LoadAll();
                ResetForm();
            }
            else
            {
                _toast.Show((global::Localization2.UiStrings.Gdc() ?? "تعذّر: ") + msg, false);
            }
        }

        /// <summary>
        /// Returns allowed unchanged. When it is false, it shows a toast built from the
        /// no-permission prefix, the action label and the closing text.
        /// </summary>
        private bool RequirePermission(bool allowed, string actionLabel)
        {
            if (allowed)
            {
                return true;
            }
            _toast.Show((global::Localization2.UiStrings.fZH() ?? "لا توجد صلاحية ") + actionLabel + (global::Localization2.UiStrings.El() ?? "."), false);
            return false;
        }

        /// <summary>
        /// Reads an optional non-negative decimal. Empty or whitespace text returns true with a
        /// null value. Otherwise it parses with the same range as the cost field. On a parse error
        /// it shows the error and returns false, so DoSave stops. For example, "  " gives true and
        /// null, and DoSave then saves 0.
        /// </summary>
        private bool TryReadOptional(TextBox tb, string field, out decimal? value)
        {
            value = null;
            if ((tb?.Text ?? string.Empty).Trim().Length == 0)
            {
                return true;
            }
            decimal parsed;
            string err;
            if (!FormKit.TryReadDecimalField(tb, field, out parsed, out err, 0m, decimal.MaxValue, false, false, false, null))
            {
                _toast.Show(err, false);
                return false;
            }
            value = parsed;
            return true;
        }

        /// <summary>
        /// Does nothing while ResetForm is clearing the selection, or when the selection becomes
        /// empty. Otherwise it reads the log id from the cFw() column, not the vehicle column
        /// cFv(), and loads that log.
        /// </summary>
        private void OnGridSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressGridEvents)
            {
                return;
            }
            DataRowView row = _grid.SelectedItem as DataRowView;
            if (row != null)
            {
                SelectLogById(Convert.ToInt64(row[global::Localization2.UiStrings.cFw()]));
            }
        }
    }
}
