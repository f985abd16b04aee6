/*
 * Provides a right-to-left WPF screen for managing POS terminal records: a searchable grid of
 * terminals above an editor that creates new records, edits existing ones or deletes them through
 * PosTerminalService. The host constructs it with add, edit and delete permissions and then calls
 * InitializeSurface, which builds the controls, loads the cash-box and cost-center lookups, fills
 * the grid and starts dirty tracking. Selecting a grid row copies that terminal into the editor;
 * the new-record command clears the editor and switches to new mode, where the machine name and
 * Windows user become editable. The shared state is _isNewMode and _editingPosId, and
 * RefreshButtons reads both to decide what the Save and Delete buttons allow. After any create,
 * edit, delete or machine registration, the grid is reloaded and both the host callback and
 * AppEvents are notified.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Invoice
{
    public class PosTerminalsWpfSurface : UserControl
    {
        /// <summary>
        /// Permission flags fixed at construction. Toolbar buttons use them to set their enabled
        /// state, and each action method checks them again because keyboard shortcuts reach the
        /// same actions.
        /// </summary>
        private readonly bool _canEdit;
        private readonly bool _canAdd;
        private readonly bool _canDelete;
        /// <summary>
        /// Never null: the constructor puts a no-op delegate here when none is given, so callers
        /// invoke it without a null check.
        /// </summary>
        private readonly Action _onCriticalChanged;
        /// <summary>
        /// Printer names read once by LoadPrinters. FillPrinterItems uses them to build the combo
        /// list, and ConfirmPrinterSelection uses them to decide whether a typed name needs a
        /// warning.
        /// </summary>
        private readonly List<string> _installedPrinters = new List<string>();
        /// <summary>
        /// The tracker is built with the question text it shows when unsaved changes are pending.
        /// SaveTerminal resets it only after a save completes.
        /// </summary>
        private readonly MelroliaDirtyTracker _tracker = new MelroliaDirtyTracker(UiStrings.UnsavedWpfScreenChangesQuestion());

        /// <summary>
        /// True while the editor holds an unsaved new record. It switches Save between create and
        /// update and makes the machine-name and Windows-user boxes editable.
        /// </summary>
        private bool _isNewMode;

        private TextBox _txtMachineName, _txtWindowsUser;
        private Button _btnNew, _btnDelete, _btnSave, _btnRegisterThis;

        /// <summary>
        /// _dtCashAccounts must be filled by LoadCashAccounts before RefreshTerminals runs, because
        /// RefreshTerminals decides each terminal's link status from its rows.
        /// </summary>
        private DataTable _dtTerminals, _dtCashAccounts, _dtCostCenters;
        private Border _warningBar;
        private TextBlock _warningText;
        private TextBox _txtSearch;
        private DataGrid _grid;
        private TextBlock _editorTitle;
        private TextBox _txtDisplayName, _txtNotes;
        private ComboBox _cboCashBox, _cboCostCenter, _cboPrinter, _cboPaperMode;
        private System.Windows.Controls.Primitives.ToggleButton _chkActive;
        /// <summary>
        /// Id of the terminal shown in the editor. Zero means no existing record is loaded, which
        /// disables Delete and blocks an edit-mode save.
        /// </summary>
        private int _editingPosId;

        /// <summary>
        /// Exposed so the host can check for unsaved edits before closing or switching screens.
        /// </summary>
        public MelroliaDirtyTracker Tracker
        {
            get { return _tracker; }
        }

        // سلوك قديم للتوافقية.
        public PosTerminalsWpfSurface(bool canEdit, Action onCriticalChanged = null)
            : this(canEdit, canEdit, false, onCriticalChanged) { }

        /// <summary>
        /// Only stores settings and visual defaults. No controls exist until InitializeSurface is
        /// called.
        /// </summary>
        public PosTerminalsWpfSurface(bool canEdit, bool canAdd, bool canDelete, Action onCriticalChanged = null)
        {
            _canEdit = canEdit;
            _canAdd = canAdd;
            _canDelete = canDelete;
            _onCriticalChanged = onCriticalChanged ?? delegate { };

            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        /// <summary>
        /// The order matters: controls must exist before lookups load, and cash accounts must load
        /// before terminals. The search box and grid are marked as ignored before Attach, so typing
        /// a search or changing the selection never counts as an unsaved change. Reset then takes
        /// the freshly loaded state as the clean baseline. A failure is only logged, so the surface
        /// can remain partly built.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                BuildSurface();
                LoadCashAccounts();
                RefreshTerminals();
                RefreshButtons();
                MelroliaDirtyTracker.SetIgnore(_txtSearch, true);
                MelroliaDirtyTracker.SetIgnore(_grid, true);
                _tracker.Attach(this);
                _tracker.Reset();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, UiStrings.ScreenName(), UiStrings.LoadMethod(), null,
                    UiStrings.UiBuildError(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Lays out four rows: the note and warning bar, the toolbar, the editor card, and the grid
        /// card. The star-sized last row gives the grid the remaining height.
        /// </summary>
        private void BuildSurface()
        {
            var root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var top = new StackPanel();
            top.Children.Add(new TextBlock
            {
                Text = UiStrings.ServiceMachineRegistrationNote(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 0, 0, 8),
                FontFamily = FormKit.UiFont()
            });

            _warningText = new TextBlock
            {
                Foreground = FormKit.DangerBrush(),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = FormKit.UiFont()
            };
            // The warning bar starts collapsed. RefreshTerminals shows it only when at least one
            // active terminal has no valid cash box.
            _warningBar = FormKit.InfoBar(_warningText);
            _warningBar.BorderBrush = FormKit.DangerBrush();
            _warningBar.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2));
            _warningBar.Visibility = Visibility.Collapsed;
            _warningBar.Margin = new Thickness(0, 0, 0, 8);
            top.Children.Add(_warningBar);
            Grid.SetRow(top, 0);
            root.Children.Add(top);

            var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            _txtSearch = new TextBox { Width = 260, Height = 34, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 8, 0) };
            toolbar.Children.Add(_txtSearch);

            var btnSearch = FormKit.ActionButton(UiStrings.Search(), FormKit.PrimaryBrush(), Brushes.White, 120);
            btnSearch.Click += delegate { SafeUiInvoke(RefreshTerminals, UiStrings.SearchMethod()); };
            toolbar.Children.Add(btnSearch);

            _btnNew = FormKit.ActionButton(UiStrings.AddNewPosButton(), FormKit.SuccessBrush(), Brushes.White, 150);
            _btnNew.Margin = new Thickness(8, 0, 0, 0);
            _btnNew.IsEnabled = _canAdd;
            _btnNew.Click += delegate { SafeUiInvoke(StartNewMode, UiStrings.NewClickMethod()); };
            toolbar.Children.Add(_btnNew);

            _btnRegisterThis = FormKit.SecondaryButton(UiStrings.RegisterCurrentMachine(), 140);
            _btnRegisterThis.Margin = new Thickness(8, 0, 0, 0);
            _btnRegisterThis.IsEnabled = _canAdd;
            // The tooltip embeds this computer's name and Windows user, read once when the surface
            // is built.
            _btnRegisterThis.ToolTip = UiStrings.CurrentMachineInfo() + GetMachineName() +
                UiStrings.CurrentWindowsUserInfo() + GetWindowsUser() +
                UiStrings.RegisterCurrentMachineTooltipSuffix();
            _btnRegisterThis.Click += delegate { SafeUiInvoke(RegisterThisMachine, UiStrings.RegisterMethod()); };
            toolbar.Children.Add(_btnRegisterThis);

            _btnDelete = FormKit.ActionButton(UiStrings.Delete(), FormKit.DangerBrush(), Brushes.White, 90);
            _btnDelete.Margin = new Thickness(8, 0, 0, 0);
            // Delete starts disabled whatever the permission. RefreshButtons enables it only once
            // an existing record is loaded.
            _btnDelete.IsEnabled = false;
            _btnDelete.Click += delegate { SafeUiInvoke(DeleteCurrentTerminal, UiStrings.DeleteMethod()); };
            toolbar.Children.Add(_btnDelete);

            Grid.SetRow(toolbar, 1);
            root.Children.Add(toolbar);

            var editorPanel = new StackPanel();
            _editorTitle = FormKit.SectionTitle(UiStrings.NewPosRecord());
            editorPanel.Children.Add(_editorTitle);

            var editorGrid = new Grid();
            // Three equal columns. Fields are placed by row and column index through AddField, and
            // a third row is added further down for the machine fields and the Save panel.
            for (int i = 0; i < 3; i++) editorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            editorGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            editorGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            AddField(editorGrid, 0, 0, FormKit.Field(UiStrings.ReadablePosName(), out _txtDisplayName));
            AddField(editorGrid, 0, 1, FormKit.ComboField(UiStrings.LinkedCashBox(), out _cboCashBox));
            AddField(editorGrid, 0, 2, FormKit.ComboField(UiStrings.PosCostCenter(), out _cboCostCenter));
            AddField(editorGrid, 1, 0, FormKit.EditableTextComboField(UiStrings.ThermalPrinterName(), out _cboPrinter));
            AddField(editorGrid, 1, 1, FormKit.ComboField(UiStrings.PrintPaperMode(), out _cboPaperMode));
            AddField(editorGrid, 1, 2, FormKit.Field(UiStrings.Notes(), out _txtNotes));

            _cboPaperMode.DisplayMemberPath = UiStrings.DisplayNameCol();
            _cboPaperMode.SelectedValuePath = UiStrings.Code();
            // Each pair's key is the stored paper-mode code and its value is the caption. The
            // first entry's key equals the value selected by default here and in StartNewMode, so
            // a new record starts on that entry.
            _cboPaperMode.ItemsSource = new[]
            {
                new KeyValuePair<string, string>(UiStrings.EmptyValueText(), UiStrings.PaperModeWarmPan48()),
                new KeyValuePair<string, string>(UiStrings.PaperModeExact80Code(), UiStrings.PaperModeExact80()),
                new KeyValuePair<string, string>(UiStrings.PaperModeCompact76Code(), UiStrings.PaperModeCompact76()),
                new KeyValuePair<string, string>(UiStrings.PaperModeWarmSoftCode(), UiStrings.PaperModeWarmSoft()),
                new KeyValuePair<string, string>(UiStrings.PaperModeWarmHighCode(), UiStrings.PaperModeWarmHigh())
            };
            _cboPaperMode.SelectedValue = UiStrings.EmptyValueText();

            editorGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddField(editorGrid, 2, 0, FormKit.Field(UiStrings.StoredMachineName(), out _txtMachineName));
            AddField(editorGrid, 2, 1, FormKit.Field(UiStrings.WindowsUserOptional(), out _txtWindowsUser));

            var activePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            // The active switch can be toggled when either editing or adding is permitted, since
            // it belongs to both the new-record and edit flows.
            _chkActive = global::ItemEditor.ControlFactory.CreateToggleSwitch(true, null, _canEdit || _canAdd, UiStrings.ActivePosTerminalTooltip());
            activePanel.Children.Add(new TextBlock
            {
                Text = UiStrings.ActivePos(),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 6, 8)
            });
            _chkActive.Margin = new Thickness(0, 0, 8, 8);
            activePanel.Children.Add(_chkActive);

            _btnSave = FormKit.ActionButton(UiStrings.SavePosData(), FormKit.SuccessBrush(), Brushes.White, 165);
            _btnSave.Margin = new Thickness(12, 0, 4, 8);
            // SaveTerminal resets the tracker once a save goes through.
            _btnSave.Click += delegate { SafeUiInvoke(SaveTerminal, UiStrings.SaveMethod()); };
            activePanel.Children.Add(_btnSave);
            AddField(editorGrid, 2, 2, activePanel);

            // Called only after _cboPrinter exists, because FillPrinterItems does nothing while
            // the combo is null.
            LoadPrinters();
            _cboCashBox.DisplayMemberPath = UiStrings.NameCol();
            _cboCashBox.SelectedValuePath = UiStrings.RowId();
            _cboCostCenter.DisplayMemberPath = UiStrings.CCTitle();
            _cboCostCenter.SelectedValuePath = UiStrings.CCId();

            var editorCard = FormKit.Card(new Thickness(12), 12, editorGrid);
            editorCard.Margin = new Thickness(0, 0, 0, 10);
            editorPanel.Children.Add(editorCard);

            Grid.SetRow(editorPanel, 2);
            root.Children.Add(editorPanel);

            _grid = FormKit.MakeGrid();
            // Any selection change reloads the editor. A null selection returns early in
            // LoadSelectedTerminal, so clearing the selection in StartNewMode does not overwrite
            // the cleared fields.
            _grid.SelectionChanged += delegate { SafeUiInvoke(LoadSelectedTerminal, UiStrings.SelectRecordMethod()); };
            FormKit.AddColumn(_grid, UiStrings.PosId(), UiStrings.PosId(), 60, null, true, false, false);
            FormKit.AddRoleColumn(_grid, UiStrings.PosDisplayName(), UiStrings.ReadablePosName(), MelroliaColumnRole.PrimaryText, 150, null, false);
            FormKit.AddColumn(_grid, UiStrings.PcCode(), UiStrings.PcCodeHeader(), 140, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.WindowsUser(), UiStrings.WindowsUserOptional(), 120, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.MachineDetails(), UiStrings.MachineDetailsHeader(), 180, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.BoxLink(), UiStrings.BoxLinkHeader(), 105, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.Printer(), UiStrings.PosPrinterName(), 130, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.PaperMode(), UiStrings.PrintPaperModeCol(), 105, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.Status(), UiStrings.StatusHeader(), 60, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.DetailsCol(), UiStrings.DetailsHeader(), 130, UiStrings.DetailsFormat(), false, false, true);

            var listCard = FormKit.Card(new Thickness(6), 12, _grid);
            Grid.SetRow(listCard, 3);
            root.Children.Add(listCard);

            // PreviewKeyDown runs before the focused child control sees the key. F2 starts a new
            // record, F3, F6 or Ctrl+S save, and F5 reloads. Setting Handled stops the key from
            // reaching the text boxes and grid.
            PreviewKeyDown += delegate(object _, KeyEventArgs e)
            {
                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                if (e.Key == Key.F2)
                {
                    e.Handled = true;
                    SafeUiInvoke(StartNewMode, UiStrings.NewMethod());
                }
                else if (e.Key == Key.F3 || e.Key == Key.F6 || (ctrl && e.Key == Key.S))
                {
                    e.Handled = true;
                    SafeUiInvoke(SaveTerminal, UiStrings.SaveShortcutMethod());
                }
                else if (e.Key == Key.F5)
                {
                    e.Handled = true;
                    SafeUiInvoke(RefreshTerminals, UiStrings.RefreshMethod());
                }
            };

            Content = root;
        }

        /// <summary>
        /// Overwrites any margin the field already had, so every editor cell gets the same
        /// horizontal spacing.
        /// </summary>
        private static void AddField(Grid g, int row, int col, FrameworkElement el)
        {
            el.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        /// <summary>
        /// Wraps every button, shortcut and selection handler, so an exception is logged and shown
        /// in a message box instead of escaping the WPF event handler. The action stops at the
        /// point of failure, so any steps after the throwing call do not run.
        /// </summary>
        private void SafeUiInvoke(Action act, string method)
        {
            try { act(); }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                    method, UiStrings.LoadMethod(), null,
                    UiStrings.ActionErrorTitle() + method, null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    MelroliaErrorHandling.ToUserFriendlyMessage(ex, UiStrings.ActionErrorMessage(),
                        MelroliaErrorCategory.Business),
                    UiStrings.AppTitle(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Both lookup queries share one DatabaseAccess instance. The cash-account query is built
        /// by wrapping the optional chart visibility clause between a fixed prefix and suffix.
        /// </summary>
        private void LoadCashAccounts()
        {
            string chartVisClause = GetChartVisibilityClause();
            _dtCashAccounts = new DataTable();
            using (var db = new DatabaseAccess())
            {
                db.GetData(UiStrings.CashAccountDropdownPrefix() + chartVisClause + UiStrings.CashAccountDropdownSuffix(),
                    null, _dtCashAccounts);
                _dtCostCenters = new DataTable();
                db.GetData(UiStrings.CostCentersDropdownQuery(), null, _dtCostCenters);
            }
            // Puts a selectable placeholder row at the top of the cost-center list with id 0. Both
            // SaveTerminal and LoadSelectedTerminal can therefore use 0 as a real combo value for
            // a terminal with no cost center.
            DataRow none = _dtCostCenters.NewRow();
            none[UiStrings.CCId()] = 0;
            none[UiStrings.CCTitle()] = UiStrings.PlainCostCenterOption();
            _dtCostCenters.Rows.InsertAt(none, 0);
            _cboCashBox.ItemsSource = _dtCashAccounts.DefaultView;
            _cboCostCenter.ItemsSource = _dtCostCenters.DefaultView;
        }

        /// <summary>
        /// Returns the filter wrapped in its opening prefix and a closing parenthesis with a
        /// newline, or the empty marker when the service gives nothing. Any exception from the
        /// chart service also yields the empty marker, so the cash-box query runs without the
        /// visibility clause rather than failing.
        /// </summary>
        private static string GetChartVisibilityClause()
        {
            try
            {
                string clause = RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.SqlVisibilityClause(
                    UiStrings.CashChartFamily());
                return string.IsNullOrWhiteSpace(clause) || clause == UiStrings.Empty()
                    ? UiStrings.Empty()
                    : UiStrings.WhereStatementPrefix() + clause + UiStrings.ParenCloseNewline();
            }
            catch (Exception)
            {
                return UiStrings.Empty();
            }
        }

        /// <summary>
        /// Runs the search with the trimmed search text and the flag set to true. It then adds the
        /// status, box-link and paper-mode display columns only when the result lacks them, and
        /// fills them row by row.
        /// </summary>
        private void RefreshTerminals()
        {
            _dtTerminals = PosTerminalService.SearchTerminals((_txtSearch.Text ?? UiStrings.EmptyValueText()).Trim(), true);
            foreach (string extra in new[] { UiStrings.Status(), UiStrings.BoxLink(), UiStrings.PaperMode() })
            {
                if (!_dtTerminals.Columns.Contains(extra)) _dtTerminals.Columns.Add(extra, typeof(string));
            }
            // خريطة CashAccount Id → اسم للعرض.
            var boxNameMap = new Dictionary<int, string>();
            // Only cash accounts in the dropdown list loaded by LoadCashAccounts count as valid. A
            // box that exists but was filtered out of that list is therefore shown as unlinked. A
            // repeated id overwrites the earlier entry instead of throwing.
            foreach (DataRow a in _dtCashAccounts.Rows)
                boxNameMap[Convert.ToInt32(a[UiStrings.RowId()])] = Convert.ToString(a[UiStrings.CashAccountNameCol()]);

            int noBoxWarnings = 0;
            // تحذير: POS الفعال بدون صندوق أو برقم صندوق غير موجود في CashAccount.
            foreach (DataRow r in _dtTerminals.Rows)
            {
                // The paper-mode description needs one GetTerminalPaperMode call per terminal, so
                // the cost of a refresh grows with the number of rows.
                int posId = r[UiStrings.PosId()] == DBNull.Value ? 0 : Convert.ToInt32(r[UiStrings.PosId()]);
                bool isActive = Convert.ToInt32(r[UiStrings.Active()]) == 1;
                r[UiStrings.Status()] = isActive ? UiStrings.ActiveStatus() : UiStrings.InactiveStatus();
                r[UiStrings.PaperMode()] = PosTerminalService.DescribeTerminalPaperMode(
                    PosTerminalService.GetTerminalPaperMode(posId));

                int boxId = r[UiStrings.CashAccountId()] == DBNull.Value
                    ? 0 : Convert.ToInt32(r[UiStrings.CashAccountId()]);
                // Example: an active terminal with CashAccountId 7, where 7 is missing from the
                // map, is marked unlinked and adds 1 to the warning count. An inactive terminal
                // with no box is marked unlinked but adds nothing.
                bool boxActive = boxId > 0 && boxNameMap.ContainsKey(boxId);
                r[UiStrings.BoxLink()] = boxActive ? UiStrings.Linked() : UiStrings.Unlinked();
                if (isActive && !boxActive) noBoxWarnings++;
            }

            _grid.ItemsSource = _dtTerminals.DefaultView;

            if (noBoxWarnings > 0)
            {
                // The count is placed between the two warning text parts.
                _warningText.Text = UiStrings.PosWarningPart1() + noBoxWarnings.ToString() +
                    UiStrings.PosWarningPart2();
                _warningBar.Visibility = Visibility.Visible;
            }
            else
            {
                _warningBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies the selected row into the editor. Cost center and paper mode are not read from
        /// the row; they are fetched from the service by id, so they reflect stored values.
        /// </summary>
        private void LoadSelectedTerminal()
        {
            DataRowView drv = _grid.SelectedItem as DataRowView;
            if (drv == null) return;
            _editingPosId = FormKit.SafeInt(drv, UiStrings.PosId());
            string display = FormKit.SafeStr(drv, UiStrings.PosDisplayName(), UiStrings.EmptyValueText());
            // The title falls back to the machine code when the display name is blank.
            if (string.IsNullOrWhiteSpace(display)) display = FormKit.SafeStr(drv, UiStrings.PcCode(), UiStrings.EmptyValueText());
            _editorTitle.Text = UiStrings.EditingPos() + display;
            _txtDisplayName.Text = FormKit.SafeStr(drv, UiStrings.PosDisplayName(), UiStrings.EmptyValueText());
            SetPrinterName(FormKit.SafeStr(drv, UiStrings.Printer(), UiStrings.EmptyValueText()));
            _txtNotes.Text = FormKit.SafeStr(drv, UiStrings.NotesColumn(), UiStrings.EmptyValueText());
            _chkActive.IsChecked = FormKit.SafeInt(drv, UiStrings.Active()) == 1;
            int boxId = FormKit.SafeInt(drv, UiStrings.CashAccountId());
            // A missing box id (0) clears the combo instead of selecting a value that has no item.
            _cboCashBox.SelectedValue = boxId > 0 ? (object)boxId : null;
            int ccId = PosTerminalService.GetTerminalCostCenter(_editingPosId);
            _cboCostCenter.SelectedValue = ccId;
            if (_cboPaperMode != null)
                _cboPaperMode.SelectedValue = PosTerminalService.GetTerminalPaperMode(_editingPosId);
            // Leaving new mode here means picking a row while adding a record drops the unsaved
            // new record. RefreshButtons then makes the machine fields read-only again.
            _isNewMode = false;
            _txtMachineName.Text = FormKit.SafeStr(drv, UiStrings.PcCode(), UiStrings.EmptyValueText());
            _txtWindowsUser.Text = FormKit.SafeStr(drv, UiStrings.WindowsUser(), UiStrings.EmptyValueText());
            RefreshButtons();
        }

        /// <summary>
        /// Any failure reading the environment yields an empty string, so the tooltip can still be
        /// built.
        /// </summary>
        private static string GetMachineName()
        {
            try { return Environment.MachineName ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        private static string GetWindowsUser()
        {
            try { return Environment.UserName ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Save follows the permission for the current mode: add in new mode, edit otherwise.
        /// Delete also needs a loaded record with a positive id and must not be in new mode. The
        /// machine name and Windows user can be typed only for a new record, and the background
        /// colour shows whether they are editable.
        /// </summary>
        private void RefreshButtons()
        {
            bool editAllowed = _isNewMode ? _canAdd : _canEdit;
            _txtMachineName.IsReadOnly = !_isNewMode;
            _txtWindowsUser.IsReadOnly = !_isNewMode;
            _txtMachineName.Background = _isNewMode ? Brushes.White : FormKit.SoftBackgroundBrush();
            _txtWindowsUser.Background = _isNewMode ? Brushes.White : FormKit.SoftBackgroundBrush();
            _btnSave.Content = _isNewMode ? UiStrings.SaveNewPosButton() : UiStrings.SaveChanges();
            _btnSave.IsEnabled = editAllowed;
            _btnDelete.IsEnabled = _canDelete && !_isNewMode && _editingPosId > 0;
        }

        /// <summary>
        /// The permission check is needed because the F2 shortcut reaches this method even when the
        /// New button is disabled.
        /// </summary>
        private void StartNewMode()
        {
            if (!_canAdd)
            {
                MessageBox.Show(UiStrings.CannotAddPos(), UiStrings.Permissions(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _isNewMode = true;
            _editingPosId = 0;
            // Clearing the selection first raises SelectionChanged. LoadSelectedTerminal returns
            // early on null, and the fields are then reset below.
            _grid.SelectedItem = null;
            _editorTitle.Text = UiStrings.AddingNewPosRecord();
            _txtDisplayName.Text = string.Empty;
            _txtNotes.Text = string.Empty;
            _txtMachineName.Text = string.Empty;
            _txtWindowsUser.Text = string.Empty;
            SetPrinterName(string.Empty);
            _chkActive.IsChecked = true;
            _cboCashBox.SelectedValue = null;
            _cboCostCenter.SelectedValue = null;
            if (_cboPaperMode != null)
                _cboPaperMode.SelectedValue = UiStrings.EmptyValueText();
            RefreshButtons();
            _txtMachineName.Focus();
        }

        /// <summary>
        /// Passes the current application user id to the service and treats a positive returned id
        /// as success. The grid reload and both notifications run whatever the outcome, before the
        /// result message is shown.
        /// </summary>
        private void RegisterThisMachine()
        {
            if (!_canAdd)
            {
                MessageBox.Show(UiStrings.CannotAddPos(), UiStrings.Permissions(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            int posId = PosTerminalService.RegisterCurrentMachine(global::App.AppSettings2.Default.CurrentUserID);
            RefreshTerminals();
            _onCriticalChanged();
            AppEvents.RaiseOperationalStateChanged();
            MessageBox.Show(posId > 0
                ? UiStrings.RegisterThisMachineSuccess1() + posId.ToString() + UiStrings.RegisterThisMachineSuccess2()
                : UiStrings.RegisterThisMachineFailed(),
                UiStrings.AppTitle(), MessageBoxButton.OK, posId > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Checks permission and a loaded record first. The confirmation names the record by
        /// display name, or by machine name when the display name is blank. Anything but Yes
        /// cancels the delete.
        /// </summary>
        private void DeleteCurrentTerminal()
        {
            if (!_canDelete)
            {
                MessageBox.Show(UiStrings.CannotDeletePermission(), UiStrings.Permissions(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_editingPosId <= 0)
            {
                MessageBox.Show(UiStrings.SelectRecordFirst(), UiStrings.AppTitle(),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string label = (_txtDisplayName.Text ?? string.Empty).Trim();
            if (label.Length == 0)
                label = (_txtMachineName.Text ?? string.Empty).Trim();
            var ret = MessageBox.Show(
                UiStrings.ConfirmDeletePosPrefix() + label + UiStrings.ConfirmDeletePosSuffix(),
                UiStrings.DeleteConfirmationTitle(),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ret != MessageBoxResult.Yes) return;

            PosTerminalService.DeleteTerminal(_editingPosId);
            // Zeroing the id before RefreshButtons disables Delete, so the removed record cannot
            // be deleted twice.
            _editingPosId = 0;
            _isNewMode = false;
            RefreshButtons();
            RefreshTerminals();
            _onCriticalChanged();
            AppEvents.RaiseOperationalStateChanged();
            MessageBox.Show(UiStrings.PosDeleted(), UiStrings.AppTitle(),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Blank names are skipped. If enumerating installed printers throws, the list is left
        /// empty and the combo offers only the blank entry.
        /// </summary>
        private void LoadPrinters()
        {
            _installedPrinters.Clear();
            try
            {
                foreach (string oPrinter in PrinterSettings.InstalledPrinters)
                {
                    if (!string.IsNullOrWhiteSpace(oPrinter))
                        _installedPrinters.Add(oPrinter);
                }
            }
            catch (Win32Exception) { _installedPrinters.Clear(); }
            catch (InvalidOperationException) { _installedPrinters.Clear(); }
            catch (Exception) { _installedPrinters.Clear(); }
            FillPrinterItems(null);
        }

        /// <summary>
        /// Builds the list as a blank entry, then installed printers, then the saved name if no
        /// installed printer matches it ignoring case. Example: installed {A, B} and saved C gives
        /// ["", A, B, C]; a saved a matches A, so nothing is appended.
        /// </summary>
        private void FillPrinterItems(string savedName)
        {
            if (_cboPrinter == null) return;

            var items = new List<string> { string.Empty };
            items.AddRange(_installedPrinters);
            if (!string.IsNullOrWhiteSpace(savedName) &&
                !_installedPrinters.Exists(delegate(string p) { return string.Equals(p, savedName, StringComparison.OrdinalIgnoreCase); }))
                items.Add(savedName);

            _cboPrinter.ItemsSource = items;
        }

        /// <summary>
        /// The list is rebuilt before the text is set, so a stored printer that is no longer
        /// installed still appears in the editable combo.
        /// </summary>
        private void SetPrinterName(string savedName)
        {
            FillPrinterItems(savedName);
            _cboPrinter.Text = savedName ?? string.Empty;
        }

        /// <summary>
        /// Returns true with no prompt for a blank name or a name that matches an installed printer
        /// ignoring case. Otherwise it asks the user, with No as the default, and only an explicit
        /// Yes lets the save continue.
        /// </summary>
        private bool ConfirmPrinterSelection(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return true;
            if (_installedPrinters.Exists(delegate(string p) { return string.Equals(p, printerName, StringComparison.OrdinalIgnoreCase); }))
                return true;

            return MessageBox.Show(
                UiStrings.PrinterUnavailablePart1() + printerName + UiStrings.PrinterUnavailablePart2() +
                    Environment.NewLine + UiStrings.PrinterUnavailablePart3() +
                    Environment.NewLine + UiStrings.PrinterUnavailablePart4() +
                    Environment.NewLine + Environment.NewLine + UiStrings.PrinterUnavailablePart5(),
                UiStrings.WarningTitle(), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) ==
                MessageBoxResult.Yes;
        }

        /// <summary>
        /// Validation runs in a fixed order: mode permission, a loaded record when editing, a cash
        /// box, printer confirmation, then, for a new record only, a machine code. Any early return
        /// leaves the tracker dirty.
        /// </summary>
        private void SaveTerminal()
        {
            if (_isNewMode && !_canAdd)
            {
                MessageBox.Show(UiStrings.CannotAddPos(), UiStrings.Permissions(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!_isNewMode && !_canEdit)
            {
                MessageBox.Show(UiStrings.PermissionToEditPosDisplay(), UiStrings.Permissions(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!_isNewMode && _editingPosId <= 0)
            {
                MessageBox.Show(UiStrings.SelectRecordToEdit(), UiStrings.AppTitle(),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A terminal cannot be saved without a cash box. A null or non-positive selection
            // stops the save before anything is written.
            int cashAccountId = _cboCashBox.SelectedValue == null
                ? 0 : Convert.ToInt32(_cboCashBox.SelectedValue);
            if (cashAccountId <= 0)
            {
                MessageBox.Show(UiStrings.MustLinkPosToCashBox(), UiStrings.AppTitle(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string printerName = (_cboPrinter.Text ?? UiStrings.EmptyValueText()).Trim();
            if (!ConfirmPrinterSelection(printerName)) return;

            if (_isNewMode)
            {
                string pcCode = (_txtMachineName.Text ?? string.Empty).Trim();
                if (pcCode.Length == 0)
                {
                    MessageBox.Show(UiStrings.PcCodeRequired(), UiStrings.AppTitle(),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    _txtMachineName.Focus();
                    return;
                }
                // The create call takes the machine code and Windows user. In edit mode these
                // fields are read-only and UpdateTerminal does not receive them.
                int newId = PosTerminalService.CreateTerminal(
                    pcCode,
                    (_txtWindowsUser.Text ?? string.Empty).Trim(),
                    (_txtDisplayName.Text ?? UiStrings.EmptyValueText()).Trim(),
                    cashAccountId, printerName, _chkActive.IsChecked.GetValueOrDefault(),
                    (_txtNotes.Text ?? UiStrings.EmptyValueText()).Trim());
                // Cost center and paper mode are written in separate calls, and only when the
                // create returned a positive id. A null cost-center selection is saved as 0,
                // matching the placeholder row.
                if (newId > 0)
                {
                    int ccSaveId = _cboCostCenter.SelectedValue == null ? 0 : Convert.ToInt32(_cboCostCenter.SelectedValue);
                    PosTerminalService.UpdateTerminalCostCenter(newId, ccSaveId);
                    string pm = _cboPaperMode != null && _cboPaperMode.SelectedValue != null
                        ? Convert.ToString(_cboPaperMode.SelectedValue) : UiStrings.EmptyValueText();
                    PosTerminalService.UpdateTerminalPaperMode(newId, pm);
                }
                _isNewMode = false;
                _editingPosId = newId;
                RefreshButtons();
                RefreshTerminals();
                _onCriticalChanged();
                AppEvents.RaiseOperationalStateChanged();
                // The new id is placed between the two message parts.
                MessageBox.Show(UiStrings.NewPosSaved1() + newId.ToString() + UiStrings.NewPosSaved2(),
                    UiStrings.AppTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
                // Resetting after the reload and message makes the saved values the new clean
                // baseline for the tracker.
                _tracker.Reset();
                return;
            }

            // Edit mode updates the main record, then cost center and paper mode, each through its
            // own call, and reuses the same null-to-0 and null-to-empty-marker rules as the create
            // path.
            PosTerminalService.UpdateTerminal(
                _editingPosId,
                (_txtDisplayName.Text ?? UiStrings.EmptyValueText()).Trim(),
                cashAccountId,
                printerName,
                _chkActive.IsChecked.GetValueOrDefault(),
                (_txtNotes.Text ?? UiStrings.EmptyValueText()).Trim());

            int ccEditSave = _cboCostCenter.SelectedValue == null ? 0 : Convert.ToInt32(_cboCostCenter.SelectedValue);
            PosTerminalService.UpdateTerminalCostCenter(_editingPosId, ccEditSave);
            string pmEdit = _cboPaperMode != null && _cboPaperMode.SelectedValue != null
                ? Convert.ToString(_cboPaperMode.SelectedValue) : UiStrings.EmptyValueText();
            PosTerminalService.UpdateTerminalPaperMode(_editingPosId, pmEdit);
            RefreshTerminals();
            _onCriticalChanged();
            AppEvents.RaiseOperationalStateChanged();
            MessageBox.Show(UiStrings.PosRecordEditedLocal(), UiStrings.AppTitle(),
                MessageBoxButton.OK, MessageBoxImage.Information);
            _tracker.Reset();
        }
    }
}
