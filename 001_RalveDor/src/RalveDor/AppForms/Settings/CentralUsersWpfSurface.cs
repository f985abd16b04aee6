/*
 * A WPF user control, built entirely in code, that lists users from MasterDirectoryService in a
 * filterable grid. It lets an editor create or update a user, tick the registered company
 * databases the user is linked to, push the user into those databases, remove the user, and switch
 * a share-all-databases setting. The constructor only stores the edit flag and styling, so
 * InitializeSurface must be called afterwards to build the controls and then load cost centers
 * before the grid, because the grid's cost-center column reads the name map BindCostCenters fills.
 * Selecting a grid row or an entry in the existing-user combo fills one shared set of edit fields,
 * which OnSave reads back before writing, granting, syncing, auditing and rebinding. The flags
 * _loadingShareAll and _suppressExistingComboChanged mark changes made by code so the matching
 * handlers skip their work, and button handlers run through SafeErr, which logs and shows any
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// Until InitializeSurface runs, Content is empty and every control field is null.
    /// </summary>
    public class CentralUsersWpfSurface : UserControl
    {
        /// <summary>
        /// Fixed at construction. When false, the New, Save, Grant and Revoke buttons and the
        /// share-all box are disabled, and OnSave, OnGrant and OnRevoke still refuse with a warning
        /// if reached.
        /// </summary>
        private readonly bool _canEdit;
        private CheckBox _chkShareAll;
        /// <summary>
        /// ToggleShareAll returns at once while this is true; it is raised around every change of
        /// the share-all box made by code.
        /// </summary>
        private bool _loadingShareAll;
        /// <summary>
        /// Users table from the last BindGrid, with display columns added; its DefaultView feeds
        /// the grid and the search filter. While it is null, ApplyGridFilter does nothing.
        /// </summary>
        private DataTable _dtUsers;
        private TextBlock _statUsers;
        private TextBlock _statAdmins;
        private TextBlock _statDbs;
        private TextBlock _lblGrantsCounter;
        private Border _warningBar;
        private TextBlock _warningText;
        private ComboBox _cboExistingUser;
        private ComboBox _cboDefaultRole;
        private ComboBox _cboDefaultCostCenter;
        /// <summary>
        /// True while code sets the existing-user combo itself, so ApplyExistingUserSelection does
        /// not overwrite the edit fields because of that change.
        /// </summary>
        private bool _suppressExistingComboChanged;
        /// <summary>
        /// Hash taken from a user picked in the existing-user combo and passed to UpsertUser on
        /// save. A grid-row load, New and each save reset it to null, so it is not reused for a
        /// different user.
        /// </summary>
        private string _importedPasswordHash;
        private TextBox _txtSearch;
        private TextBox _txtGrantSearch;
        private TextBox _txtUserName;
        private TextBox _txtFullName;
        private PasswordBox _txtPassword;
        private CheckBox _chkAdmin;
        private CheckBox _chkCanCreate;
        private CheckBox _chkActive;
        private ListBox _lstGrants;
        private DataGrid _grid;
        /// <summary>
        /// Cost center id to display name, rebuilt by BindCostCenters and read by BindGrid for the
        /// grid's cost-center column; ids missing from it show a prefix plus the id.
        /// </summary>
        private Dictionary<int, string> _costCenterNames = new Dictionary<int, string>();

        /// <summary>
        /// Right-to-left flow set here applies to every child control that BuildLayout creates
        /// later.
        /// </summary>
        public CentralUsersWpfSurface(bool canEdit)
        {
            _canEdit = canEdit;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        /// <summary>
        /// The layout is built first so the warning bar exists even when the directory is
        /// unavailable. In that case the warning is shown and the combos and grid stay unbound. Any
        /// exception is logged and not rethrown, so a partly built surface can remain on screen.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                BuildLayout();
                // A lazy setup is tried only when IsAvailable is false; if that fails too, no data
                // is loaded.
                if (!MasterDirectoryService.IsAvailable &&
                    !MasterDirectoryService.TryEnsureMasterLazy())
                {
                    _warningText.Text = UiStrings.hlC();
                    _warningBar.Visibility = Visibility.Visible;
                    return;
                }
                // BindGrid calls this again with true at its start, so the first load reconciles
                // twice.
                MasterDirectoryService.ReconcileRegisteredCompanyUsers(true);
                BindCostCenters();
                BindGrid();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, UiStrings.hlc(), UiStrings.aim(), null,
                    UiStrings.hlD(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Creates every control in code and assigns the control fields that all other methods rely
        /// on. Host rows, from top: header with stat pills, warning bar, action bar, edit card, and
        /// a star-sized row that gives the user grid the remaining height.
        /// </summary>
        private void BuildLayout()
        {
            var host = new Grid { Margin = new Thickness(14, 10, 14, 12) };
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // warning bar / info
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // action bar
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // edit card
            host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // grid
            var header = new Grid { Margin = new Thickness(2, 0, 2, 8) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titlePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titlePanel.Children.Add(new TextBlock
            {
                Text = UiStrings.aiN(),
                FontSize = 17.5,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                TextAlignment = TextAlignment.Left
            });
            titlePanel.Children.Add(new TextBlock
            {
                Text = UiStrings.hld(),
                FontSize = 11.8,
                Foreground = FormKit.MutedBrush(),
                TextAlignment = TextAlignment.Left
            });
            header.Children.Add(titlePanel);

            var stats = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _statUsers = new TextBlock();
            _statAdmins = new TextBlock();
            _statDbs = new TextBlock();
            // The three TextBlocks are handed to the pills here; BindGrid later writes the user,
            // admin and database counts into them.
            var p1 = FormKit.CompactStatPill(
                UiStrings.asW(), _statUsers, Color.FromRgb(37, 99, 235));
            p1.MinWidth = 165;
            var p2 = FormKit.CompactStatPill(
                UiStrings.hlE(), _statAdmins, Color.FromRgb(22, 163, 74));
            p2.MinWidth = 140;
            var p3 = FormKit.CompactStatPill(
                UiStrings.hle(), _statDbs, Color.FromRgb(124, 58, 237));
            p3.MinWidth = 145;
            stats.Children.Add(p1);
            stats.Children.Add(p2);
            stats.Children.Add(p3);
            Grid.SetColumn(stats, 1);
            header.Children.Add(stats);
            Grid.SetRow(header, 0);
            host.Children.Add(header);

            _warningText = new TextBlock
            {
                Foreground = FormKit.DangerBrush(),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = FormKit.UiFont()
            };
            // Stays collapsed unless InitializeSurface finds the directory unreachable.
            _warningBar = FormKit.InfoBar(_warningText);
            _warningBar.BorderBrush = FormKit.DangerBrush();
            _warningBar.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
            _warningBar.Visibility = Visibility.Collapsed;
            _warningBar.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(_warningBar, 1);
            host.Children.Add(_warningBar);
            var actionLine = new Grid();
            actionLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftButtons = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var btnNew = FormKit.ActionButton(UiStrings.hlF(), FormKit.PrimaryBrush(), Brushes.White, 110);
            btnNew.Height = 34;
            btnNew.Click += OnNew;
            leftButtons.Children.Add(btnNew);
            var btnSave = FormKit.ActionButton(UiStrings.hlf(), FormKit.SuccessBrush(), Brushes.White, 235);
            btnSave.Height = 34;
            btnSave.Click += OnSave;
            leftButtons.Children.Add(btnSave);
            var btnGrant = FormKit.OutlineActionButton(
                UiStrings.hlG(), 155, false);
            btnGrant.Height = 34;
            btnGrant.Click += OnGrant;
            leftButtons.Children.Add(btnGrant);
            var btnRevoke = FormKit.OutlineActionButton(UiStrings.Gnf(), 105, true);
            btnRevoke.Height = 34;
            btnRevoke.Click += OnRevoke;
            leftButtons.Children.Add(btnRevoke);
            var btnRefresh = FormKit.OutlineActionButton(
                UiStrings.HX(), 80, false);
            btnRefresh.Height = 34;
            btnRefresh.Click += OnRefresh;
            leftButtons.Children.Add(btnRefresh);

            // Wired to Click rather than Checked or Unchecked, so setting IsChecked from code does
            // not reach ToggleShareAll.
            _chkShareAll = FormKit.Check(UiStrings.hlg());
            _chkShareAll.Margin = new Thickness(10, 4, 4, 4);
            _chkShareAll.VerticalAlignment = VerticalAlignment.Center;
            _chkShareAll.IsEnabled = _canEdit;
            _chkShareAll.Click += OnShareAllChanged;
            leftButtons.Children.Add(_chkShareAll);

            // Refresh, search and the grant selection buttons stay usable in read-only mode.
            if (!_canEdit)
            {
                btnNew.IsEnabled = btnSave.IsEnabled = btnGrant.IsEnabled =
                    btnRevoke.IsEnabled = false;
            }

            actionLine.Children.Add(leftButtons);

            var rightSearch = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            rightSearch.Children.Add(new TextBlock
            {
                Text = UiStrings.DCg(),
                FontSize = 12.0,
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            });
            _txtSearch = new TextBox
            {
                Width = 195,
                Height = 34,
                Padding = new Thickness(8, 5, 8, 5),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                TextAlignment = TextAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            FormKit.SetWatermark(_txtSearch, UiStrings.hlH());
            // Every keystroke reapplies the row filter through SafeErr.
            _txtSearch.TextChanged += OnSearchChanged;
            rightSearch.Children.Add(_txtSearch);

            Grid.SetColumn(rightSearch, 1);
            actionLine.Children.Add(rightSearch);

            var actionCard = FormKit.Card(new Thickness(10, 7, 10, 7), 11, actionLine);
            actionCard.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(actionCard, 2);
            host.Children.Add(actionCard);

            var editGrid = new Grid();
            editGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.85, GridUnitType.Star) });
            editGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            editGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });

            var left = new StackPanel();
            var lblExisting = new Grid { Margin = new Thickness(2, 0, 2, 6) };
            lblExisting.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            lblExisting.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            lblExisting.Children.Add(new TextBlock
            {
                Text = UiStrings.hlh(),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = FormKit.PrimaryBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            // Editable with text search, so a user can be typed or picked. Only a real
            // SelectedItem of the selectable-user type fills the form; typed text that matches
            // nothing changes nothing.
            _cboExistingUser = new ComboBox
            {
                Height = 32,
                IsEditable = true,
                IsTextSearchEnabled = true,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = FormKit.LineBrush(),
                Background = Brushes.White,
                FontFamily = FormKit.UiFont(),
                ToolTip = UiStrings.hlI()
            };
            _cboExistingUser.SelectionChanged += OnExistingUserSelected;
            Grid.SetColumn(_cboExistingUser, 1);
            lblExisting.Children.Add(_cboExistingUser);
            left.Children.Add(lblExisting);

            // Three equal columns hold user name, full name and password.
            var toggles = new UniformGrid { Columns = 3 };
            toggles.Children.Add(Field(UiStrings.hli(), _txtUserName = TextBox()));
            toggles.Children.Add(Field(UiStrings.awO(), _txtFullName = TextBox()));
            _txtPassword = new PasswordBox
            {
                Height = 33,
                Padding = new Thickness(8, 5, 8, 5),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            toggles.Children.Add(Field(UiStrings.hlJ(), _txtPassword));
            left.Children.Add(toggles);

            var defaults = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            defaults.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            defaults.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            defaults.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _cboDefaultRole = NewCombo();
            var roleField = Field(UiStrings.hlj(), _cboDefaultRole);
            defaults.Children.Add(roleField);
            _cboDefaultCostCenter = NewCombo();
            _cboDefaultCostCenter.ToolTip = UiStrings.hlK();
            var ccField = Field(UiStrings.hlk(), _cboDefaultCostCenter);
            Grid.SetColumn(ccField, 2);
            defaults.Children.Add(ccField);
            left.Children.Add(defaults);

            var checks = new WrapPanel { Margin = new Thickness(4, 2, 4, 0) };
            _chkActive = FormKit.Check(UiStrings.LC());
            // Active starts checked, the same default OnNew restores.
            _chkActive.IsChecked = true;
            _chkActive.Margin = new Thickness(0, 4, 16, 2);
            checks.Children.Add(_chkActive);
            _chkAdmin = FormKit.Check(UiStrings.hlL());
            _chkAdmin.Margin = new Thickness(0, 4, 16, 2);
            checks.Children.Add(_chkAdmin);
            _chkCanCreate = FormKit.Check(UiStrings.hll());
            _chkCanCreate.Margin = new Thickness(0, 4, 0, 2);
            checks.Children.Add(_chkCanCreate);
            left.Children.Add(checks);

            Grid.SetColumn(left, 0);
            editGrid.Children.Add(left);

            var right = new Grid();
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var grantHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var grantSelectButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // All and None act only on grant boxes that are visible, so they follow the current
            // grant search.
            var allButton = FormKit.OutlineActionButton(
                UiStrings.cIl(), 52, false);
            allButton.Height = 26; allButton.Padding = new Thickness(6, 0, 6, 0);
            allButton.Margin = new Thickness(0, 0, 4, 0);
            allButton.Click += OnGrantsSelectAll;
            var noneButton = FormKit.OutlineActionButton(
                UiStrings.aI(), 52, false);
            noneButton.Height = 26; noneButton.Padding = new Thickness(6, 0, 6, 0);
            noneButton.Click += OnGrantsSelectNone;
            grantSelectButtons.Children.Add(allButton);
            grantSelectButtons.Children.Add(noneButton);
            DockPanel.SetDock(grantSelectButtons, Dock.Right);
            grantHeader.Children.Add(grantSelectButtons);
            var grantTitle = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            grantTitle.Children.Add(new TextBlock
            {
                Text = UiStrings.hlM(),
                Foreground = FormKit.PrimaryBrush(),
                FontWeight = FontWeights.Bold,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Placeholder text until the first UpdateGrantsCounter replaces it.
            _lblGrantsCounter = new TextBlock
            {
                Text = UiStrings.hlm(),
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            grantTitle.Children.Add(_lblGrantsCounter);
            grantHeader.Children.Add(grantTitle);
            Grid.SetRow(grantHeader, 0);
            right.Children.Add(grantHeader);

            _txtGrantSearch = new TextBox
            {
                Height = 29,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 0, 5),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                TextAlignment = TextAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            FormKit.SetWatermark(_txtGrantSearch, UiStrings.hlN());
            _txtGrantSearch.TextChanged += OnGrantSearchChanged;
            Grid.SetRow(_txtGrantSearch, 1);
            right.Children.Add(_txtGrantSearch);
            // Fixed height of 132. Its items are the CheckBoxes from FillGrantList, one per
            // company, with the database key in Tag and the display name in Content.
            _lstGrants = new ListBox
            {
                Height = 132,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = FormKit.ReadOnlyFieldBrush(),
                FontFamily = FormKit.UiFont()
            };
            Grid.SetRow(_lstGrants, 2);
            right.Children.Add(_lstGrants);
            Grid.SetColumn(right, 2);
            editGrid.Children.Add(right);

            var editCard = FormKit.Card(new Thickness(12, 10, 12, 10), 12, editGrid);
            editCard.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(editCard, 3);
            host.Children.Add(editCard);

            // The hlo, hlP, eIf and hln columns here are the string columns BindGrid adds and
            // fills, so their names must stay in step with BindGrid.
            _grid = FormKit.MakeGrid();
            _grid.SelectionChanged += OnGridSelectionChanged;
            FormKit.AddColumn(_grid, UiStrings.tr(),
                UiStrings.TU(), 150);
            FormKit.AddRoleColumn(_grid, UiStrings.tS(), UiStrings.awO(),
                MelroliaColumnRole.PrimaryText, 190);
            FormKit.AddColumn(_grid, UiStrings.hln(), UiStrings.hlO(), 160);
            FormKit.AddColumn(_grid, UiStrings.hlo(), UiStrings.aMb(), 75);
            FormKit.AddColumn(_grid, UiStrings.hlP(), UiStrings.hlp(), 95);
            FormKit.AddColumn(_grid, UiStrings.eIf(), UiStrings.LC(), 75);
            FormKit.AddColumn(_grid, UiStrings.hlQ(), UiStrings.hlq(), 115, null, true);
            var gridCard = FormKit.Card(new Thickness(6), 12, _grid);
            Grid.SetRow(gridCard, 4);
            host.Children.Add(gridCard);

            Content = host;
        }

        /// <summary>
        /// Returns a new, identically styled box on each call.
        /// </summary>
        private static TextBox TextBox()
        {
            return new TextBox
            {
                Height = 33,
                Padding = new Thickness(8, 5, 8, 5),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                TextAlignment = TextAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        private static ComboBox NewCombo()
        {
            return new ComboBox
            {
                Height = 33,
                Padding = new Thickness(8, 4, 8, 4),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = FormKit.UiFont()
            };
        }

        /// <summary>
        /// Stacks a muted caption above the editor. The editor becomes a child of the new panel, so
        /// it must not already have a parent.
        /// </summary>
        private static FrameworkElement Field(string label, FrameworkElement editor)
        {
            return new StackPanel
            {
                Margin = new Thickness(3, 2, 3, 4),
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        FontSize = 11.3,
                        Foreground = FormKit.MutedBrush(),
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Left,
                        FontFamily = FormKit.UiFont()
                    },
                    editor
                }
            };
        }

        /// <summary>
        /// Runs a UI action. Any exception is logged under the security category with text built
        /// from fixed strings around the after label, then shown in an error box. Effects the
        /// action made before failing are not undone, and the exception does not reach WPF.
        /// </summary>
        private void SafeErr(Action work, string act, string after)
        {
            try { work(); }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, act,
                    UiStrings.aim(), null,
                    UiStrings.GOw() + after + UiStrings.hlR(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex, UiStrings.GOw() + after + UiStrings.hlr(), MelroliaErrorCategory.Security),
                    UiStrings.asW(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills both default combos. The role list gets a placeholder at index 0, which OnSave and
        /// OnGrant treat as no role through SelectedIndex &gt; 0. Cost centers start with an Id 0
        /// placeholder, and rows with id &lt;= 0 are skipped so 0 stays unique to it.
        /// </summary>
        private void BindCostCenters()
        {
            var roles = MasterDirectoryService.GetCurrentDbRoleNames();
            // Insert changes the list the service returned.
            roles.Insert(0, UiStrings.hlS());
            _cboDefaultRole.ItemsSource = roles;
            _cboDefaultRole.SelectedIndex = 0;
            _costCenterNames = new Dictionary<int, string>();
            var items = new List<CostCenterItem>
            {
                new CostCenterItem { Id = 0, Label = UiStrings.hls() }
            };
            // Any query or conversion failure is swallowed, leaving the placeholder plus the rows
            // read before the failure.
            try
            {
                var db = new DatabaseAccess();
                var dt = db.GetData(UiStrings.hlT());
                foreach (DataRow r in dt.Rows)
                {
                    var id = Convert.ToInt32(r[UiStrings.adj()]);
                    if (id <= 0) continue;
                    var code = (Convert.ToString(r[UiStrings.CiD()]) ?? string.Empty).Trim();
                    var name = (Convert.ToString(r[UiStrings.btw()]) ?? string.Empty).Trim();
                    // With code "A1" and name "Sales" the label is "A1", the separator, then
                    // "Sales"; with an empty code it is just "Sales". The map keeps the name and
                    // falls back to the label only when the name is empty.
                    var label = string.IsNullOrWhiteSpace(code) ? name : code + UiStrings.PayTypeSeparator() + name;
                    _costCenterNames[id] = name.Length > 0 ? name : label;
                    items.Add(new CostCenterItem { Id = id, Label = label });
                }
            }
            catch { }
            _cboDefaultCostCenter.ItemsSource = items;
            // SelectedValue here and in SetDefaultCostCenter is compared against item property
            // values through this path.
            _cboDefaultCostCenter.SelectedValuePath = UiStrings.Cww();
            _cboDefaultCostCenter.SelectedValue = 0;
        }

        /// <summary>
        /// Gives null for no selection or the placeholder, so UpsertUser and the audit text get
        /// null rather than 0.
        /// </summary>
        private int? SelectedDefaultCostCenterId()
        {
            if (_cboDefaultCostCenter?.SelectedItem is CostCenterItem selected && selected.Id > 0)
            {
                return selected.Id;
            }
            return null;
        }

        /// <summary>
        /// Selects a cost center by id. An id not in the list gets a new entry labelled with a
        /// prefix plus the id; for example, an absent 42 is added as prefix + "42". Null, zero or a
        /// negative id selects the placeholder.
        /// </summary>
        private void SetDefaultCostCenter(int? costCenterId)
        {
            if (_cboDefaultCostCenter == null) return;
            var target = costCenterId ?? 0;
            if (target > 0 && _cboDefaultCostCenter.ItemsSource is IList<CostCenterItem> items)
            {
                if (!items.Any(i => i.Id == target))
                {
                    // A new list is assigned instead of adding to the old one, because a plain
                    // List raises no change notice and the combo would not show the item. The
                    // added entry lasts until the next BindCostCenters.
                    var merged = new List<CostCenterItem>(items)
                    {
                        new CostCenterItem { Id = target, Label = UiStrings.cIM() + target.ToString(System.Globalization.CultureInfo.InvariantCulture) }
                    };
                    _cboDefaultCostCenter.ItemsSource = merged;
                }
                _cboDefaultCostCenter.SelectedValue = target;
                return;
            }
            _cboDefaultCostCenter.SelectedValue = 0;
        }

        /// <summary>
        /// Runs after the click has already flipped the box, so IsChecked is the wanted new state.
        /// On cancel, or when SetAllDatabasesShared returns an error message, the box is flipped
        /// back under the loading flag. On success a warning-level system record is logged and a
        /// success dialog is shown.
        /// </summary>
        private void ToggleShareAll()
        {
            if (_loadingShareAll || _chkShareAll == null) return;
            var wantShared = _chkShareAll.IsChecked == true;
            var actionLabel = wantShared ? UiStrings.hlU() : UiStrings.hlt();
            if (!MelroliaDialogs.Confirm(this, UiStrings.hlu(), actionLabel,
                    UiStrings.aj(), UiStrings.aI(), true, false))
            {
                _loadingShareAll = true;
                _chkShareAll.IsChecked = !wantShared;
                _loadingShareAll = false;
                return;
            }

            // Null means success; any other value is a message shown to the user.
            var setError = MasterDirectoryService.SetAllDatabasesShared(wantShared);
            if (setError != null)
            {
                _loadingShareAll = true;
                _chkShareAll.IsChecked = !wantShared;
                _loadingShareAll = false;
                MelroliaDialogs.Warn(this, UiStrings.hlu(), setError, null);
                return;
            }
            ClsMain.Instance.LogAction(wantShared ? UiStrings.hlg() : UiStrings.hlV(),
                wantShared ? UiStrings.hlW() : UiStrings.hlv(),
                RalveDor.Classes.SystemRecord.RecordLevel.Warning,
                UiStrings.cGq(),
                UiStrings.BIw(), UiStrings.hlw());
            MelroliaDialogs.Success(this, wantShared ? UiStrings.hlx() : UiStrings.hlX());
        }

        /// <summary>
        /// Reloads what depends on the directory: share-all state, users table, stats,
        /// existing-user picker and grant list. The grant list is rebuilt with nothing checked, and
        /// the edit fields are left as they are.
        /// </summary>
        private void BindGrid()
        {
            MasterDirectoryService.ReconcileRegisteredCompanyUsers(true);
            if (_chkShareAll != null)
            {
                _loadingShareAll = true;
                _chkShareAll.IsChecked = MasterDirectoryService.IsAllDatabasesShared();
                _loadingShareAll = false;
            }
            _dtUsers = MasterDirectoryService.GetUsersTable();
            // The four display columns are added as strings only when missing, so the numeric flag
            // columns they mirror stay untouched.
            foreach (var col in new[] { UiStrings.hlo(), UiStrings.hlP(), UiStrings.eIf(), UiStrings.hln() })
            {
                if (!_dtUsers.Columns.Contains(col))
                    _dtUsers.Columns.Add(col, typeof(string));
            }
            var admins = 0;
            foreach (DataRow r in _dtUsers.Rows)
            {
                // A flag counts as set only when it converts to exactly 1. Admins are counted in
                // the same pass for the stat pill.
                var isAdmin = Convert.ToInt32(r[UiStrings.ts()]) == 1;
                if (isAdmin) admins++;
                r[UiStrings.hlo()] = isAdmin ? UiStrings.aj() : UiStrings.EmptyMarker();
                r[UiStrings.hlP()] = Convert.ToInt32(r[UiStrings.hlY()]) == 1 ? UiStrings.aj() : UiStrings.EmptyMarker();
                // Unlike the other two flags, the false case for active shows its own text instead
                // of the empty marker.
                r[UiStrings.eIf()] = Convert.ToInt32(r[UiStrings.tR()]) == 1 ? UiStrings.aj() : UiStrings.hly();
                // The cost-center column is optional. A missing column or DBNull gives 0, shown as
                // the no-cost-center text. A known id shows its name, and an unknown one shows a
                // prefix plus the id; for example, 7 not in the map shows prefix + "7".
                var ccId = _dtUsers.Columns.Contains(UiStrings.BhT())
                    && r[UiStrings.BhT()] != DBNull.Value
                    ? Convert.ToInt32(r[UiStrings.BhT()]) : 0;
                r[UiStrings.hln()] = ccId <= 0 ? UiStrings.ajz() :
                    (_costCenterNames.TryGetValue(ccId, out var ccName) ? ccName : UiStrings.FfZ()
                     + ccId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Binding to DefaultView lets ApplyGridFilter narrow the rows through RowFilter
            // without rebinding.
            _grid.ItemsSource = _dtUsers.DefaultView;
            _statUsers.Text = _dtUsers.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _statAdmins.Text = admins.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // When nothing is registered but a current database name exists, the fallback entry is
            // counted, so the pill shows 1 rather than 0.
            var registeredDbs = LoadLinkableCompanies();
            _statDbs.Text = registeredDbs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

            LoadExistingUserPicker();

            FillGrantList(registeredDbs, new List<string>());
            ApplyGridFilter();
        }

        /// <summary>
        /// Keys become the grant identifiers stored in each box's Tag, and values become display
        /// text. The fallback uses the running database name as key and the configured company
        /// name, or that name again, as value.
        /// </summary>
        private static List<KeyValuePair<string, string>> LoadLinkableCompanies()
        {
            var list = MasterDirectoryService.GetRegisteredDatabases();
            // Fall back to the running business company when none is registered.
            var currentDb = MasterDirectoryService.CurrentBusinessDatabaseName();
            if (list.Count == 0 && !string.IsNullOrWhiteSpace(currentDb))
                list.Add(new KeyValuePair<string, string>(currentDb, global::App.AppSettings2.Default.ComName ?? currentDb));
            return list;
        }

        /// <summary>
        /// Both SelectedIndex and Text are cleared because the combo is editable. The suppress flag
        /// keeps these changes and the ItemsSource swap from refilling the form, and finally resets
        /// it even if discovery throws.
        /// </summary>
        private void LoadExistingUserPicker()
        {
            if (_cboExistingUser == null) return;
            _suppressExistingComboChanged = true;
            try
            {
                var users = MasterDirectoryService.DiscoverAllSelectableUsers();
                _cboExistingUser.ItemsSource = users;
                _cboExistingUser.SelectedIndex = -1;
                _cboExistingUser.Text = string.Empty;
            }
            finally
            {
                _suppressExistingComboChanged = false;
            }
        }

        /// <summary>
        /// Copies a picked user into the form and locks the user name. The password box is emptied
        /// and the picked user's hash is kept, so saving without typing a password passes that hash
        /// on.
        /// </summary>
        private void ApplyExistingUserSelection()
        {
            if (_suppressExistingComboChanged || _cboExistingUser == null) return;
            if (!(_cboExistingUser.SelectedItem is MasterDirectoryService.CentralSelectableUserItem item))
                return;

            _txtUserName.Text = item.UserName ?? string.Empty;
            _txtUserName.IsReadOnly = true;
            _txtFullName.Text = item.FullName ?? string.Empty;
            _txtPassword.Password = string.Empty;
            _importedPasswordHash = item.PasswordHash;
            _chkAdmin.IsChecked = item.IsAdmin;
            _chkCanCreate.IsChecked = item.CanCreateDatabases;
            _chkActive.IsChecked = item.IsActive;
            SetDefaultCostCenter(item.DefaultCostCenterID);
            if (!string.IsNullOrWhiteSpace(item.RoleNameHint) && _cboDefaultRole != null)
            {
                if (_cboDefaultRole.ItemsSource is System.Collections.IEnumerable rols)
                {
                    int idx = 0; int foundIdx = 0;
                    foreach (var r in rols)
                    {
                        // The role hint is matched case-insensitively after trimming; when nothing
                        // matches, foundIdx stays 0 and the no-role placeholder is selected.
                        if (string.Equals(Convert.ToString(r)?.Trim(), item.RoleNameHint.Trim(), StringComparison.OrdinalIgnoreCase))
                        { foundIdx = idx; break; }
                        idx++;
                    }
                    _cboDefaultRole.SelectedIndex = foundIdx;
                }
            }

            // Grants come from the directory when the user is already in it, otherwise from the
            // databases where the user was found.
            var links = LoadLinkableCompanies();
            var selected = item.IsInDirectory
                ? MasterDirectoryService.GetGrantsFor(item.UserName)
                : new List<string>(item.ExistingCompanyDbs);
            // A directory user with no stored grants still shows the databases where the user was
            // found.
            if (selected.Count == 0 && item.ExistingCompanyDbs.Count > 0)
                selected = new List<string>(item.ExistingCompanyDbs);
            FillGrantList(links, selected);
        }

        /// <summary>
        /// Only visible boxes change. With a grant search of "north", only matching companies are
        /// ticked, while hidden boxes keep their state and are still counted and saved.
        /// </summary>
        private void SelectAllGrants(bool select)
        {
            if (_lstGrants == null) return;
            foreach (var it in _lstGrants.Items)
            {
                if (it is CheckBox c && c.Visibility == Visibility.Visible)
                    c.IsChecked = select;
            }
            UpdateGrantsCounter();
        }

        /// <summary>
        /// Case-insensitive substring match on the display text, and an empty query shows every
        /// box. Collapsed boxes keep their checked state, and SelectedGrants still includes them.
        /// </summary>
        private void ApplyGrantSearch()
        {
            if (_lstGrants == null) return;
            var q = (_txtGrantSearch?.Text ?? string.Empty).Trim();
            foreach (var it in _lstGrants.Items)
            {
                if (!(it is CheckBox c)) continue;
                var txt = Convert.ToString(c.Content) ?? string.Empty;
                c.Visibility = q.Length == 0 ||
                    txt.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Counts across all boxes, hidden ones included. For example, 2 of 5 ticked shows the
        /// prefix, 2, the separator, 5 and the suffix.
        /// </summary>
        private void UpdateGrantsCounter()
        {
            if (_lblGrantsCounter == null || _lstGrants == null) return;
            var total = _lstGrants.Items.Count;
            var sel = 0;
            foreach (var it in _lstGrants.Items)
                if (it is CheckBox c && c.IsChecked == true) sel++;
            _lblGrantsCounter.Text = UiStrings.lf() + sel.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + UiStrings.qK() + total.ToString(System.Globalization.CultureInfo.InvariantCulture) + UiStrings.EU();
        }

        /// <summary>
        /// Rebuilds the boxes from scratch. A box is checked when its key is in selectedCentral,
        /// compared case-insensitively, so "Db1" in the grants ticks key "DB1". A null selection
        /// means none checked.
        /// </summary>
        private void FillGrantList(
            List<KeyValuePair<string, string>> companies,
            List<string> selectedCentral)
        {
            _lstGrants.Items.Clear();
            var selectedSet = new HashSet<string>(
                selectedCentral ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            var unnamed = 0;
            foreach (var c in companies)
            {
                string display;
                if (!string.IsNullOrWhiteSpace(c.Value))
                {
                    display = c.Value.Trim();
                }
                else
                {
                    // Companies with a blank name are numbered in the order met: the first is 1,
                    // the next 2.
                    display = UiStrings.hlZ() + (++unnamed).ToString(System.Globalization.CultureInfo.InvariantCulture) + UiStrings.EU();
                }
                // IsChecked is set before the handlers are attached, so building the list triggers
                // no per-box counter updates; the counter runs once at the end.
                var box = new CheckBox
                {
                    Content = display,
                    Tag = c.Key,
                    IsChecked = selectedSet.Contains(c.Key),
                    FontFamily = FormKit.UiFont(),
                    Margin = new Thickness(4, 2, 4, 2)
                };
                box.Checked += OnGrantItemChanged;
                box.Unchecked += OnGrantItemChanged;
                _lstGrants.Items.Add(box);
            }
            // Reapplying the search keeps the grant filter the user typed across rebuilds.
            ApplyGrantSearch();
            UpdateGrantsCounter();
        }

        /// <summary>
        /// The trimmed search text has its LIKE characters escaped and is then inserted at three
        /// places in a fixed filter expression. Empty text clears the filter, and null Text falls
        /// back to the empty-value string before trimming.
        /// </summary>
        private void ApplyGridFilter()
        {
            if (_dtUsers == null) return;
            var q = FormKit.EscapeLike((_txtSearch.Text ?? UiStrings.EmptyValueText()).Trim());
            FormKit.SafeRowFilter(_dtUsers, q.Length == 0
                ? string.Empty
                : UiStrings.hlz() + q + UiStrings.hMA() + q + UiStrings.hMa() + q + UiStrings.eiB());
        }

        /// <summary>
        /// Fills the form from the selected grid row, clears the password and any imported hash,
        /// and locks the user name. The existing-user combo is then pointed at the same user under
        /// the suppress flag, so the combo does not refill the form. Finally the grants for that
        /// user name are loaded from the directory.
        /// </summary>
        private void LoadSelectedRow()
        {
            var row = _grid.SelectedItem as DataRowView;
            // A cleared selection, as after rebinding or OnNew, leaves the form untouched.
            if (row == null) return;
            string user = null;
            user = FormKit.SafeStr(row, UiStrings.tr(), UiStrings.EmptyValueText());
            _txtUserName.Text = user;
            _txtUserName.IsReadOnly = true;
            _txtFullName.Text = FormKit.SafeStr(row, UiStrings.tS(), UiStrings.EmptyValueText());
            _txtPassword.Password = string.Empty;
            _importedPasswordHash = null;
            _chkAdmin.IsChecked = FormKit.SafeInt(row, UiStrings.ts(), 0) == 1;
            _chkCanCreate.IsChecked =
                FormKit.SafeInt(row, UiStrings.hlY(), 0) == 1;
            _chkActive.IsChecked = FormKit.SafeInt(row, UiStrings.tR(), 0) == 1;
            var ccId = FormKit.SafeInt(row, UiStrings.BhT(), 0);
            SetDefaultCostCenter(ccId > 0 ? ccId : (int?)null);

            // Also point the "existing user" list at the same user.
            if (_cboExistingUser != null &&
                _cboExistingUser.ItemsSource is IList<MasterDirectoryService.CentralSelectableUserItem> items)
            {
                _suppressExistingComboChanged = true;
                try
                {
                    var match = items.FirstOrDefault(i =>
                        string.Equals(i.UserName, user, StringComparison.OrdinalIgnoreCase));
                    // A null match clears the combo selection.
                    _cboExistingUser.SelectedItem = match;
                    // The combo entry's cost center is used only when the row itself has none.
                    if (ccId <= 0 && match != null)
                    {
                        var n = match.DefaultCostCenterID;
                        if (n.HasValue && n.Value > 0) SetDefaultCostCenter(match.DefaultCostCenterID);
                    }
                    if (match != null && !string.IsNullOrWhiteSpace(match.RoleNameHint) && _cboDefaultRole != null)
                    {
                        if (_cboDefaultRole.ItemsSource is System.Collections.IEnumerable rols)
                        {
                            int idx = 0;
                            // Unlike ApplyExistingUserSelection, a hint with no match leaves the
                            // current role selection as it was.
                            foreach (var r in rols)
                            {
                                if (string.Equals(Convert.ToString(r)?.Trim(),
                                        match.RoleNameHint.Trim(),
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    _cboDefaultRole.SelectedIndex = idx;
                                    break;
                                }
                                idx++;
                            }
                        }
                    }
                }
                finally
                {
                    _suppressExistingComboChanged = false;
                }
            }

            // The text box holds the row's user name set above, so grants are looked up for that
            // user.
            FillGrantList(LoadLinkableCompanies(), MasterDirectoryService.GetGrantsFor(_txtUserName.Text));
        }

        /// <summary>
        /// Resets the form for a new user: editable user name, active checked, admin and create
        /// unchecked, placeholder cost center and role, and no grants. Clearing the grid selection
        /// raises SelectionChanged, but LoadSelectedRow returns on a null item.
        /// </summary>
        private void OnNew()
        {
            _txtUserName.Text = _txtFullName.Text = string.Empty;
            _txtUserName.IsReadOnly = false;
            _txtPassword.Password = string.Empty;
            _importedPasswordHash = null;
            _chkAdmin.IsChecked = _chkCanCreate.IsChecked = false;
            _chkActive.IsChecked = true;
            SetDefaultCostCenter(null);
            if (_cboDefaultRole != null && _cboDefaultRole.Items.Count > 0)
                _cboDefaultRole.SelectedIndex = 0;
            if (_cboExistingUser != null)
            {
                _suppressExistingComboChanged = true;
                _cboExistingUser.SelectedIndex = -1;
                _cboExistingUser.Text = string.Empty;
                _suppressExistingComboChanged = false;
            }
            FillGrantList(LoadLinkableCompanies(), new List<string>());
            _grid.SelectedItem = null;
            _txtUserName.Focus();
        }

        /// <summary>
        /// Returns the Tag keys of every checked box, hidden ones included, in list order.
        /// </summary>
        private List<string> SelectedGrants()
        {
            var list = new List<string>();
            foreach (var it in _lstGrants.Items)
            {
                if (it is CheckBox c && c.IsChecked == true)
                    list.Add(Convert.ToString(c.Tag));
            }
            return list;
        }

        /// <summary>
        /// Steps run in order: upsert the user, store the grants, then sync into the granted
        /// databases, so the sync sees the grants just stored. The sync runs only when at least one
        /// grant is ticked or admin is checked, and its returned lines are listed in the result
        /// box.
        /// </summary>
        private void OnSave()
        {
            if (!_canEdit)
            {
                MessageBox.Show(UiStrings.Gw(), UiStrings.GW(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var userName = (_txtUserName.Text ?? UiStrings.EmptyValueText()).Trim();
            var grants = SelectedGrants();
            var selectedCcid = SelectedDefaultCostCenterId();
            // The password may be empty. The imported hash and the selected cost center, null for
            // the placeholder, are passed alongside it.
            MasterDirectoryService.UpsertUser(
                userName, (_txtFullName.Text ?? UiStrings.EmptyValueText()).Trim(),
                _txtPassword.Password,
                _chkAdmin.IsChecked == true,
                _chkCanCreate.IsChecked == true,
                _chkActive.IsChecked == true,
                _importedPasswordHash, selectedCcid, true);
            MasterDirectoryService.SetGrants(userName, grants);
            // Index 0 is the placeholder from BindCostCenters and maps to null. The third sync
            // argument is true only when a real role was chosen.
            var roleName = (_cboDefaultRole.SelectedIndex > 0
                ? Convert.ToString(_cboDefaultRole.SelectedItem) : null);
            var bulk = grants.Count > 0 || _chkAdmin.IsChecked == true
                ? MasterDirectoryService.SyncUserToGrantedDatabases(userName, roleName,
                    !string.IsNullOrWhiteSpace(roleName), true)
                : new List<string>();
            try
            {
                // The audit text always holds the grant count; role, cost center id, admin and
                // create parts are added only when set. A failure here is logged and does not stop
                // the save.
                new RalveDor.Classes.AuditTrailService().Log(
                    UiStrings.blJ(), UiStrings.Bhk(),
                    userName,
                    UiStrings.hMB() + grants.Count + UiStrings.hMb() +
                    (!string.IsNullOrWhiteSpace(roleName) ? UiStrings.hMC() + roleName + UiStrings.KB() : UiStrings.EmptyValueText())
                    + (selectedCcid.HasValue ? UiStrings.hMc() + selectedCcid.Value + UiStrings.KB() : UiStrings.EmptyValueText())
                    + (_chkAdmin.IsChecked == true ? UiStrings.hMD() : UiStrings.EmptyValueText())
                    + (_chkCanCreate.IsChecked == true ? UiStrings.hMd() : UiStrings.EmptyValueText()),
                    global::App.AppSettings2.Default.CurrentUserID);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, UiStrings.hME(), UiStrings.aim(), null,
                    UiStrings.hMe(), null, null, null, MelroliaErrorSeverity.Error);
            }
            // With sync results, the fixed text is followed by a blank line and one result per
            // line; otherwise a single fixed message is shown.
            MessageBox.Show(bulk.Count > 0
                    ? UiStrings.hMf()
                      + Environment.NewLine + Environment.NewLine
                      + string.Join(Environment.NewLine, bulk)
                    : UiStrings.hMF(),
                UiStrings.asW(), MessageBoxButton.OK, MessageBoxImage.Information);
            // The typed password and imported hash are cleared before BindGrid, so a later save
            // does not send them again.
            _txtPassword.Password = string.Empty;
            _importedPasswordHash = null;
            BindGrid();
        }

        /// <summary>
        /// Requires edit rights, a non-empty user name and a confirmation before deleting the
        /// central user. A logging failure is ignored.
        /// </summary>
        private void OnRevoke()
        {
            if (!_canEdit)
            {
                MessageBox.Show(UiStrings.HL(), UiStrings.GW(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var u = (_txtUserName.Text ?? UiStrings.EmptyValueText()).Trim();
            if (u.Length == 0)
            {
                MelroliaDialogs.Warn(this, UiStrings.hMG(), UiStrings.hMg(), null);
                return;
            }
            if (!MelroliaDialogs.Confirm(this, UiStrings.hMH(), UiStrings.hMh() + u + UiStrings.hMI(),
                    UiStrings.hMi(), UiStrings.aI(), false, true))
            {
                return;
            }
            MasterDirectoryService.DeleteCentralUser(u);
            try
            {
                RalveDor.Classes.ClsMain.Instance.LogAction(
                    UiStrings.hMG(), UiStrings.hMJ() + u,
                    RalveDor.Classes.SystemRecord.RecordLevel.Warning,
                    UiStrings.cGR(), UiStrings.Bhk(), u);
            }
            catch { /* audit optional */ }
            // OnNew clears the form and grants before BindGrid reloads the grid without the
            // deleted user.
            OnNew();
            BindGrid();
            MelroliaDialogs.Success(this, UiStrings.hMj() + u + UiStrings.FGK());
        }

        private void OnRefresh()
        {
            BindCostCenters();
            BindGrid();
        }

        /// <summary>
        /// Syncs the user into granted databases with the selected role, without saving the form
        /// first. No grant list is passed, so unsaved ticks in the grant list are not part of this
        /// call.
        /// </summary>
        private void OnGrant()
        {
            if (!_canEdit)
            {
                MessageBox.Show(UiStrings.Gw(), UiStrings.GW(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var u = (_txtUserName.Text ?? UiStrings.EmptyValueText()).Trim();
            if (u.Length == 0)
            {
                MessageBox.Show(UiStrings.hMK(), UiStrings.hMk(),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var roleName = (_cboDefaultRole.SelectedIndex > 0
                ? Convert.ToString(_cboDefaultRole.SelectedItem) : null);
            // The third argument is true only when a real role was chosen, as in OnSave.
            var r = MasterDirectoryService.SyncUserToGrantedDatabases(u, roleName, !string.IsNullOrWhiteSpace(roleName), true);
            try
            {
                new RalveDor.Classes.AuditTrailService().Log(
                    UiStrings.blQ(), UiStrings.Bhk(),
                    u,
                    UiStrings.hML() + string.Join(UiStrings.LB(), r),
                    global::App.AppSettings2.Default.CurrentUserID);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, UiStrings.hMl(), UiStrings.aim(), null,
                    UiStrings.hMM(), null, null, null, MelroliaErrorSeverity.Error);
            }
            // Lists each line returned by the sync under a fixed heading.
            MessageBox.Show(UiStrings.hMm() +
                Environment.NewLine + Environment.NewLine +
                string.Join(Environment.NewLine, r),
                UiStrings.hMN(), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Button, search and selection handlers go through SafeErr with an action label and
        /// follow-up text for the messages.
        /// </summary>
        private void OnNew(object sender, RoutedEventArgs e) { SafeErr(OnNew, UiStrings.hMn(), UiStrings.hMO()); }
        private void OnSave(object sender, RoutedEventArgs e) { SafeErr(OnSave, UiStrings.hMo(), UiStrings.hMP()); }
        private void OnGrant(object sender, RoutedEventArgs e) { SafeErr(OnGrant, UiStrings.hMp(), UiStrings.hMQ()); }
        private void OnRevoke(object sender, RoutedEventArgs e) { SafeErr(OnRevoke, UiStrings.hMq(), UiStrings.hMG()); }
        private void OnRefresh(object sender, RoutedEventArgs e) { SafeErr(OnRefresh, UiStrings.hMR(), UiStrings.hMr()); }
        private void OnShareAllChanged(object sender, RoutedEventArgs e) { SafeErr(ToggleShareAll, UiStrings.hMS(), UiStrings.hlg()); }
        private void OnSearchChanged(object sender, TextChangedEventArgs e) { SafeErr(ApplyGridFilter, UiStrings.hMs(), UiStrings.hMT()); }
        private void OnExistingUserSelected(object sender, SelectionChangedEventArgs e) { SafeErr(ApplyExistingUserSelection, UiStrings.hMt(), UiStrings.hMU()); }
        /// <summary>
        /// The grant-list handlers call directly without SafeErr; they only touch controls inside
        /// this surface.
        /// </summary>
        private void OnGrantsSelectAll(object sender, RoutedEventArgs e) { SelectAllGrants(true); }
        private void OnGrantsSelectNone(object sender, RoutedEventArgs e) { SelectAllGrants(false); }
        private void OnGrantSearchChanged(object sender, TextChangedEventArgs e) { ApplyGrantSearch(); }
        /// <summary>
        /// Also fires when BindGrid rebinds or OnNew clears the selection; LoadSelectedRow ignores
        /// a null item.
        /// </summary>
        private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e) { SafeErr(LoadSelectedRow, UiStrings.hMu(), UiStrings.hMV()); }
        private void OnGrantItemChanged(object sender, RoutedEventArgs e) { UpdateGrantsCounter(); }

        /// <summary>
        /// Item for the cost-center combo. ToString returns the label so the combo shows it without
        /// a template, and a null label shows as empty.
        /// </summary>
        private sealed class CostCenterItem
        {
            public int Id { get; set; }
            public string Label { get; set; }

            public override string ToString()
            {
                return Label ?? string.Empty;
            }
        }
    }
}
