/*
 * Shows a borderless, rounded DevExpress form that hosts a WPF layout through an ElementHost, used
 * to list, create and edit profile records stored in MySQL, each with a mode plus rate,
 * fixed-amount and bracket settings. When the form is first shown, LoadProfiles fills the grid
 * from a query and adds display-only text columns, and ResetEditor then puts the editor into
 * new-record state. Double-clicking a row or pressing the edit button copies that row into the
 * editor and stores its id in _editingId. Save validates the input, checks for a name conflict,
 * writes an update or an insert inside one transaction, then reloads and resets. ToggleActive
 * flips the active flag of the selected row, and load, save and toggle failures are logged and
 * shown in the inline toast instead of a modal dialog.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using App;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using Button = System.Windows.Controls.Button;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// The WinForms shell only sets up the window, its rounded clip and native dragging, and all
    /// visible content is the WPF tree built by BuildXaml.
    /// </summary>
    public class InstallmentInterestProfilesDialog : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Owns the WPF tree for the form's lifetime; FormClosed detaches its child, disposes it
        /// and sets it to null, so no code may use it after close.
        /// </summary>
        private System.Windows.Forms.Integration.ElementHost _host;
        private System.Windows.Controls.DataGrid _grid;
        private System.Windows.Controls.TextBox _txtName;
        private System.Windows.Controls.TextBox _txtRate;
        private System.Windows.Controls.TextBox _txtFixed;
        private System.Windows.Controls.TextBox _txtBracketSize;
        private System.Windows.Controls.TextBox _txtBracketFee;
        private System.Windows.Controls.TextBox _txtNotes;
        /// <summary>
        /// Items are added in ModeNames order, so SelectedIndex is also an index into ModeCodes.
        /// </summary>
        private System.Windows.Controls.ComboBox _cboMode;
        private System.Windows.Controls.ComboBox _cboBracketRule;
        private System.Windows.Controls.ComboBox _cboBaseScope;
        private System.Windows.Controls.CheckBox _chkActive;
        private System.Windows.Controls.CheckBox _chkDefault;
        // پێشاندانی مەرجداری خانەکان بەپێی مۆدەڵەکە — هەر مۆدەلێک تەنیا ئەو خانانەی لەگەڕن نیشان دەدات.
        private System.Windows.FrameworkElement _rateField;
        private System.Windows.FrameworkElement _fixedField;
        private System.Windows.FrameworkElement _bracketSizeField;
        private System.Windows.FrameworkElement _bracketFeeField;
        private System.Windows.FrameworkElement _ruleField;
        /// <summary>
        /// Shows the new-record label after ResetEditor, or a prefix plus the row's name after
        /// EditSelected, so the user can tell whether Save will update or insert.
        /// </summary>
        private System.Windows.Controls.TextBlock _lblEditing;
        /// <summary>
        /// Replaced on every LoadProfiles call, so the extra display columns are added to a fresh
        /// table each time, and its DefaultView is the grid's ItemsSource.
        /// </summary>
        private DataTable _profiles;
        /// <summary>
        /// Zero means the editor holds a new record and Save inserts; a positive value is the id of
        /// the row being edited and Save updates it; Save also passes it to the name-conflict query
        /// and the log entry.
        /// </summary>
        private int _editingId;

        /// <summary>
        /// The toast's Root is placed in row 1 of the layout, between the top bar and the editor.
        /// </summary>
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        /// <summary>
        /// ModeNames and ModeCodes are parallel arrays of four entries each: the display name at
        /// index i belongs to the stored code at index i, and every lookup in this class depends on
        /// that pairing.
        /// </summary>
        private static readonly string[] ModeNames = { Localization2.UiStrings.heM(), Localization2.UiStrings.iqb(), Localization2.UiStrings.iqC(), Localization2.UiStrings.iqc() };
        private static readonly string[] ModeCodes = { Localization2.UiStrings.BLw(), Localization2.UiStrings.aXg(), Localization2.UiStrings.Byj(), Localization2.UiStrings.ByK() };

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat a press as being on a title
        /// bar, which lets a borderless form be moved.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int uMsg, int wParam, int lParam);

        /// <summary>
        /// Builds the window and the WPF content right away, but waits for Shown before loading
        /// data, so the grid and the editor controls already exist when LoadProfiles and
        /// ResetEditor use them.
        /// </summary>
        public InstallmentInterestProfilesDialog()
        {
            Text = Localization2.UiStrings.ipu();
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Lets the form's KeyDown handler see Escape before the focused child control, so
            // Escape closes the dialog from anywhere.
            KeyPreview = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            ClientSize = new System.Drawing.Size(900, 640);
            // The clip region is computed from the current client rectangle, so it is applied once
            // at construction and again on every resize to keep the rounded corners matched to the
            // new size.
            ApplyCanvasClip();
            Resize += (s, e) => ApplyCanvasClip();

            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = BuildXaml()
            };
            Controls.Add(_host);

            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Detaching the child before disposing the host releases the WPF tree, and setting the
            // field to null makes a second close event skip the cleanup.
            FormClosed += (s, e) =>
            {
                if (_host != null)
                {
                    _host.Child = null;
                    _host.Dispose();
                    _host = null;
                }
            };
            // Loading here rather than in the constructor means a failing query only shows the
            // toast on an already visible form; ResetEditor runs afterwards so the editor starts
            // in new-record state.
            Shown += (s, e) =>
            {
                LoadProfiles();
                ResetEditor();
            };
        }

        /// <summary>
        /// Clips the form to a rounded rectangle made from four corner arcs joined into one closed
        /// figure, which gives the borderless window its rounded look.
        /// </summary>
        private void ApplyCanvasClip()
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                Rectangle bounds = ClientRectangle;
                // A zero-width or zero-height client area would produce a degenerate path, so the
                // current region is kept unchanged in that case.
                if (bounds.Width <= 0 || bounds.Height <= 0) return;
                // The value is the side of each arc's bounding square, so the corner radius is
                // half of it: at the default 900 by 640 client size, the top-right arc's box
                // starts at x 860 and the corners curve over 20 pixels.
                int radius = 40;
                path.AddArc(bounds.X, bounds.Y, radius, radius, 180f, 90f);
                path.AddArc(bounds.Right - radius, bounds.Y, radius, radius, 270f, 90f);
                path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0f, 90f);
                path.AddArc(bounds.X, bounds.Bottom - radius, radius, radius, 90f, 90f);
                path.CloseFigure();
                Region = new System.Drawing.Region(path);
            }
        }

        /// <summary>
        /// Starts a native window move from a WPF mouse press, and does nothing once the form is
        /// disposed or has no handle, because Handle would otherwise be created or fail.
        /// </summary>
        private void BeginNativeDrag()
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try
            {
                // The WPF element holds mouse capture after the press, so capture is released
                // first or Windows would not start the move loop.
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
            catch (ObjectDisposedException)
            {
                // پەرەی داخراو بەبێ پاشکۆی واندووز — هیچ کارێک.
            }
        }

        /// <summary>
        /// Builds the 52-pixel header: a close button in an auto-width column and a title filling
        /// the remaining star column, wrapped in a border that draws a bottom divider line.
        /// </summary>
        private System.Windows.UIElement BuildTopBar()
        {
            Grid grid = new Grid
            {
                Background = System.Windows.Media.Brushes.White,
                Height = 52,
                Cursor = System.Windows.Input.Cursors.SizeAll,
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Button close = new Button
            {
                Content = Localization2.UiStrings.Eiv(),
                Width = 34,
                Height = 30,
                Margin = new Thickness(10, 0, 0, 0),
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = FormKit.MutedBrush(),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Localization2.UiStrings.il(),
            };
            close.Click += (s, e) => Close();
            Grid.SetColumn(close, 0);
            grid.Children.Add(close);

            TextBlock title = new TextBlock
            {
                Text = Localization2.UiStrings.ipu(),
                FontFamily = FormKit.UiFont(),
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 16, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);

            // Any left press on the header bar starts a window drag; the close button handles its
            // own press as a WPF button, so a click on it closes the form instead of dragging.
            grid.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) BeginNativeDrag();
            };

            return new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid,
            };
        }

        /// <summary>
        /// Lays out four rows: the top bar in row 0, the toast in row 1, the editor in row 2, and
        /// the grid in row 3, which takes the remaining height.
        /// </summary>
        private UIElement BuildXaml()
        {
            Grid root = new Grid
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                Background = FormKit.SoftBackgroundBrush(),
            };
            TextElement.SetFontFamily(root, FormKit.UiFont());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            UIElement topBar = BuildTopBar();
            Grid.SetRow(topBar, 0);
            root.Children.Add(topBar);

            Grid.SetRow(_toast.Root, 1);
            root.Children.Add(_toast.Root);

            // The grid gets ten columns; how each column is bound, sized and formatted is decided
            // inside FormKit from the arguments given.
            _grid = FormKit.MakeGrid();
            _grid.Margin = new Thickness(14, 4, 14, 12);
            _grid.FontFamily = FormKit.UiFont();
            FormKit.AddRoleColumn(_grid, Localization2.UiStrings.ipV(), Localization2.UiStrings.gw(), MelroliaColumnRole.PrimaryText, 170, null, false);
            FormKit.AddColumn(_grid, Localization2.UiStrings.ipv(), Localization2.UiStrings.bLN(), 120, null, false, false, false);
            FormKit.AddColumn(_grid, Localization2.UiStrings.ipW(), Localization2.UiStrings.ETm(), 80, Localization2.UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_grid, Localization2.UiStrings.ipw(), Localization2.UiStrings.abT(), 100, Localization2.UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_grid, Localization2.UiStrings.ipX(), Localization2.UiStrings.ipx(), 105, Localization2.UiStrings.FX(), true, false, false);
            FormKit.AddColumn(_grid, Localization2.UiStrings.ipY(), Localization2.UiStrings.ipy(), 105, Localization2.UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_grid, Localization2.UiStrings.ipZ(), Localization2.UiStrings.ipz(), 120, null, false, false, false);
            FormKit.AddColumn(_grid, Localization2.UiStrings.iQA(), Localization2.UiStrings.ewn(), 100, null, false, false, false);
            FormKit.AddColumn(_grid, Localization2.UiStrings.iQa(), Localization2.UiStrings.cQP(), 60, null, false, false, false);
            FormKit.AddColumn(_grid, Localization2.UiStrings.iQB(), Localization2.UiStrings.bwg(), 70, null, false, false, true);
            // A double-click anywhere on the grid loads the selected row; EditSelected shows a
            // toast when no row is selected.
            _grid.MouseDoubleClick += (s, e) => EditSelected();
            Grid.SetRow(_grid, 3);
            root.Children.Add(_grid);

            // Built after the grid, but placed in row 2 so it appears above the list.
            StackPanel editor = new StackPanel { Margin = new Thickness(14, 10, 14, 4) };
            _lblEditing = new TextBlock
            {
                FontFamily = FormKit.UiFont(),
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                Margin = new Thickness(0, 2, 0, 4),
            };
            editor.Children.Add(_lblEditing);

            WrapPanel row1 = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            FrameworkElement nameField = FormKit.Field(Localization2.UiStrings.eMw(), out _txtName);
            nameField.Width = 190;
            nameField.Margin = new Thickness(0, 0, 10, 6);
            row1.Children.Add(nameField);
            FrameworkElement modeField = FormKit.ComboField(Localization2.UiStrings.iQb(), out _cboMode);
            modeField.Width = 150;
            modeField.Margin = new Thickness(0, 0, 10, 6);
            foreach (string n in ModeNames) _cboMode.Items.Add(n);
            // The selection is set before SelectionChanged is subscribed, because _rateField and
            // the other mode fields do not exist yet at this point and the handler would
            // dereference them.
            _cboMode.SelectedIndex = 0;
            _cboMode.SelectionChanged += (s, e) => UpdateModeFieldVisibility();
            row1.Children.Add(modeField);
            _rateField = FormKit.NumberField(Localization2.UiStrings.iQC(), out _txtRate);
            _rateField.Width = 140;
            _rateField.Margin = new Thickness(0, 0, 10, 6);
            row1.Children.Add(_rateField);
            _fixedField = FormKit.NumberField(Localization2.UiStrings.iQc(), out _txtFixed);
            _fixedField.Width = 140;
            _fixedField.Margin = new Thickness(0, 0, 10, 6);
            row1.Children.Add(_fixedField);
            _bracketSizeField = FormKit.NumberField(Localization2.UiStrings.iQD(), out _txtBracketSize);
            _bracketSizeField.Width = 150;
            _bracketSizeField.Margin = new Thickness(0, 0, 10, 6);
            row1.Children.Add(_bracketSizeField);
            _bracketFeeField = FormKit.NumberField(Localization2.UiStrings.ipy(), out _txtBracketFee);
            _bracketFeeField.Width = 130;
            _bracketFeeField.Margin = new Thickness(0, 0, 10, 6);
            row1.Children.Add(_bracketFeeField);
            editor.Children.Add(row1);

            WrapPanel row2 = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Two items: index 1 matches the stored code that EditSelected compares against and
            // Save writes, and index 0 covers every other value.
            _ruleField = FormKit.ComboField(Localization2.UiStrings.ipz(), out _cboBracketRule);
            _ruleField.Width = 190;
            _ruleField.Margin = new Thickness(0, 0, 10, 6);
            _cboBracketRule.Items.Add(Localization2.UiStrings.iQd());
            _cboBracketRule.Items.Add(Localization2.UiStrings.iQE());
            _cboBracketRule.SelectedIndex = 0;
            row2.Children.Add(_ruleField);
            // Also two items: index 1 matches the scope code that Save writes and EditSelected
            // reads back, and index 0 stands for the other code.
            FrameworkElement scopeField = FormKit.ComboField(Localization2.UiStrings.iQe(), out _cboBaseScope);
            scopeField.Width = 170;
            scopeField.Margin = new Thickness(0, 0, 10, 6);
            _cboBaseScope.Items.Add(Localization2.UiStrings.iQF());
            _cboBaseScope.Items.Add(Localization2.UiStrings.iQf());
            _cboBaseScope.SelectedIndex = 0;
            row2.Children.Add(scopeField);
            FrameworkElement notesField = FormKit.Field(Localization2.UiStrings.Ha(), out _txtNotes);
            notesField.Width = 230;
            notesField.Margin = new Thickness(0, 0, 10, 6);
            row2.Children.Add(notesField);
            _chkActive = FormKit.Check(Localization2.UiStrings.cQP());
            _chkActive.Margin = new Thickness(0, 22, 10, 0);
            // New records start active; ResetEditor sets this again each time the editor is
            // cleared.
            _chkActive.IsChecked = true;
            row2.Children.Add(_chkActive);
            _chkDefault = FormKit.Check(Localization2.UiStrings.iQG());
            _chkDefault.Margin = new Thickness(0, 22, 0, 0);
            row2.Children.Add(_chkDefault);
            editor.Children.Add(row2);

            editor.Children.Add(new TextBlock
            {
                Text = Localization2.UiStrings.iQg(),
                FontSize = 11.5,
                Foreground = FormKit.MutedBrush(),
                FontFamily = FormKit.UiFont(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 8),
            });

            // Save, new, edit, toggle and close each call one method; the new button only clears
            // the editor and writes nothing.
            WrapPanel buttons = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            Button save = FormKit.ActionButton(Localization2.UiStrings.iQH(), FormKit.SuccessBrush(), System.Windows.Media.Brushes.White, 130);
            save.Click += (s, e) => Save();
            buttons.Children.Add(save);
            Button @new = FormKit.OutlineActionButton(Localization2.UiStrings.iQh(), 110, false);
            @new.Margin = new Thickness(8, 0, 0, 0);
            @new.Click += (s, e) => ResetEditor();
            buttons.Children.Add(@new);
            Button edit = FormKit.OutlineActionButton(Localization2.UiStrings.iQI(), 120, false);
            edit.Margin = new Thickness(8, 0, 0, 0);
            edit.Click += (s, e) => EditSelected();
            buttons.Children.Add(edit);
            Button toggle = FormKit.OutlineActionButton(Localization2.UiStrings.iQi(), 150, true);
            toggle.Margin = new Thickness(8, 0, 0, 0);
            toggle.Click += (s, e) => ToggleActive();
            buttons.Children.Add(toggle);
            Button closeExternal = FormKit.OutlineActionButton(Localization2.UiStrings.il(), 100, false);
            closeExternal.Margin = new Thickness(8, 0, 0, 0);
            closeExternal.Click += (s, e) => Close();
            buttons.Children.Add(closeExternal);
            editor.Children.Add(buttons);

            Grid.SetRow(editor, 2);
            root.Children.Add(editor);

            // Sets the first visibility state for the selected mode, since no SelectionChanged
            // event fired while the combo was being filled.
            UpdateModeFieldVisibility();
            return root;
        }

        /// <summary>
        /// Shows only the inputs for the selected mode: the rate input for the code at ModeCodes
        /// index 1, the fixed input for index 2, and the bracket size, fee and rule inputs for
        /// index 3, while the code at index 0 shows none of them. For example, choosing the fourth
        /// item hides rate and fixed and shows the three bracket fields.
        /// </summary>
        private void UpdateModeFieldVisibility()
        {
            string modeCode = SelectedModeCode();
            _rateField.Visibility = modeCode == Localization2.UiStrings.aXg() ? Visibility.Visible : Visibility.Collapsed;
            _fixedField.Visibility = modeCode == Localization2.UiStrings.Byj() ? Visibility.Visible : Visibility.Collapsed;
            bool bracket = modeCode == Localization2.UiStrings.ByK();
            _bracketSizeField.Visibility = bracket ? Visibility.Visible : Visibility.Collapsed;
            _bracketFeeField.Visibility = bracket ? Visibility.Visible : Visibility.Collapsed;
            _ruleField.Visibility = bracket ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// With no selection (SelectedIndex -1) or an index beyond the array, this falls back to
        /// the same code as ModeCodes index 0, so callers always get a known code.
        /// </summary>
        private string SelectedModeCode()
        {
            int idx = _cboMode.SelectedIndex;
            if (idx < 0 || idx >= ModeCodes.Length) return Localization2.UiStrings.BLw();
            return ModeCodes[idx];
        }

        /// <summary>
        /// Queries all profiles, adds five string columns holding display text computed per row,
        /// and binds the table's view to the grid; the raw columns stay on the row for EditSelected
        /// and ToggleActive to read.
        /// </summary>
        private void LoadProfiles()
        {
            // بەبێ پۆپئەپی هەڵەی مۆدال لە بارکردن: لە ھەڵەدا پەیامی شکستی تۆست نیشان دەدرێت.
            try
            {
                DatabaseAccess db = new DatabaseAccess();
                _profiles = db.GetData(Localization2.UiStrings.iQJ(), null);
                // These columns exist only on the client table and are never written back; they
                // hold the mode name, bracket rule label, scope label and the active and default
                // markers.
                _profiles.Columns.Add(Localization2.UiStrings.iQj(), typeof(string));
                _profiles.Columns.Add(Localization2.UiStrings.iQK(), typeof(string));
                _profiles.Columns.Add(Localization2.UiStrings.iQk(), typeof(string));
                _profiles.Columns.Add(Localization2.UiStrings.eIf(), typeof(string));
                _profiles.Columns.Add(Localization2.UiStrings.iQL(), typeof(string));
                foreach (DataRow r in _profiles.Rows)
                {
                    string mode = Convert.ToString(r[Localization2.UiStrings.Byf()]);
                    int idx = Array.IndexOf(ModeCodes, mode);
                    // A stored mode code missing from ModeCodes is shown as its raw code instead
                    // of failing.
                    r[Localization2.UiStrings.iQj()] = idx >= 0 ? ModeNames[idx] : mode;
                    // The rule label is filled only for rows with the mode at ModeCodes index 3
                    // and is left empty for every other mode, since the rule has no effect
                    // elsewhere.
                    r[Localization2.UiStrings.iQK()] = mode == Localization2.UiStrings.ByK()
                        ? (string.Equals(Convert.ToString(r[Localization2.UiStrings.ByI()]), Localization2.UiStrings.Byk(), StringComparison.OrdinalIgnoreCase)
                            ? Localization2.UiStrings.iQE()
                            : Localization2.UiStrings.iQd())
                        : string.Empty;
                    r[Localization2.UiStrings.iQk()] = string.Equals(Convert.ToString(r[Localization2.UiStrings.Byi()]), Localization2.UiStrings.iOX(), StringComparison.OrdinalIgnoreCase)
                        ? Localization2.UiStrings.iQl()
                        : Localization2.UiStrings.iQF();
                    // Convert.ToBoolean accepts the 0 and 1 values the writes store; if a value
                    // cannot be converted, the exception lands in the catch below and no rows are
                    // bound.
                    r[Localization2.UiStrings.eIf()] = Convert.ToBoolean(r[Localization2.UiStrings.tR()]) ? Localization2.UiStrings.DWT() : Localization2.UiStrings.EmptyMarker();
                    r[Localization2.UiStrings.iQL()] = Convert.ToBoolean(r[Localization2.UiStrings.ByJ()]) ? Localization2.UiStrings.DWT() : Localization2.UiStrings.EmptyValueText();
                }
                _grid.ItemsSource = _profiles.DefaultView;
            }
            catch (Exception ex)
            {
                // The error is logged first, then shown as a non-blocking toast, so the dialog
                // stays open with whatever the grid showed before.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Localization2.UiStrings.iQM(), Localization2.UiStrings.aiI(), null, Localization2.UiStrings.iQm(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(Localization2.UiStrings.iQN() + MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex, Localization2.UiStrings.iQn(), MelroliaErrorCategory.Business), false);
            }
        }

        /// <summary>
        /// Returns the editor to new-record state; Save also calls it after a successful write so
        /// the next Save inserts instead of updating the same row again.
        /// </summary>
        private void ResetEditor()
        {
            _editingId = 0;
            _lblEditing.Text = Localization2.UiStrings.iQh();
            _txtName.Text = string.Empty;
            // New records default to the mode at index 1, not the index 0 fallback, so the rate
            // input is visible at start.
            _cboMode.SelectedIndex = 1;
            _txtRate.Text = string.Empty;
            _txtFixed.Text = string.Empty;
            _txtBracketSize.Text = string.Empty;
            _txtBracketFee.Text = string.Empty;
            _cboBracketRule.SelectedIndex = 0;
            _cboBaseScope.SelectedIndex = 0;
            _txtNotes.Text = string.Empty;
            _chkActive.IsChecked = true;
            _chkDefault.IsChecked = false;
            // Called directly because if the mode was already at index 1, setting it again raises
            // no SelectionChanged event and the field visibility would not be refreshed.
            UpdateModeFieldVisibility();
        }

        /// <summary>
        /// Copies every raw column of the selected row into the editor and stores its id, so the
        /// next Save updates that row; with no selection it only shows a toast.
        /// </summary>
        private void EditSelected()
        {
            DataRowView rv = _grid.SelectedItem as DataRowView;
            if (rv == null)
            {
                _toast.Show(Localization2.UiStrings.iQO(), false);
                return;
            }
            // The id is read from the row and not from the grid's display columns, so it is
            // correct whichever columns are visible.
            _editingId = Convert.ToInt32(rv.Row[Localization2.UiStrings.Bye()]);
            _lblEditing.Text = Localization2.UiStrings.EtD() + Convert.ToString(rv.Row[Localization2.UiStrings.ByF()]);
            _txtName.Text = Convert.ToString(rv.Row[Localization2.UiStrings.ByF()]);
            int modeIdx = Array.IndexOf(ModeCodes, Convert.ToString(rv.Row[Localization2.UiStrings.Byf()]));
            // An unknown stored code selects index 0 instead of leaving the combo without a
            // selection.
            _cboMode.SelectedIndex = modeIdx >= 0 ? modeIdx : 0;
            // All four numbers are loaded whatever the mode, so switching modes in the editor
            // shows earlier values in the inputs that were hidden.
            _txtRate.Text = Convert.ToDecimal(rv.Row[Localization2.UiStrings.ByG()]).ToString(Localization2.UiStrings.XS());
            _txtFixed.Text = Convert.ToDecimal(rv.Row[Localization2.UiStrings.Byg()]).ToString(Localization2.UiStrings.XS());
            _txtBracketSize.Text = Convert.ToDecimal(rv.Row[Localization2.UiStrings.ByH()]).ToString(Localization2.UiStrings.XS());
            _txtBracketFee.Text = Convert.ToDecimal(rv.Row[Localization2.UiStrings.Byh()]).ToString(Localization2.UiStrings.XS());
            // Same case-insensitive comparison as LoadProfiles, so the combo and the grid label
            // agree for each row.
            _cboBracketRule.SelectedIndex = string.Equals(Convert.ToString(rv.Row[Localization2.UiStrings.ByI()]), Localization2.UiStrings.Byk(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _cboBaseScope.SelectedIndex = string.Equals(Convert.ToString(rv.Row[Localization2.UiStrings.Byi()]), Localization2.UiStrings.iOX(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _txtNotes.Text = Convert.ToString(rv.Row[Localization2.UiStrings.HA()]);
            _chkActive.IsChecked = Convert.ToBoolean(rv.Row[Localization2.UiStrings.tR()]);
            _chkDefault.IsChecked = Convert.ToBoolean(rv.Row[Localization2.UiStrings.ByJ()]);
            UpdateModeFieldVisibility();
        }

        /// <summary>
        /// Runs validation, the conflict check, the transactional write, logging and the reload in
        /// that order, and returns after the first failed check with a toast and no write.
        /// </summary>
        private void Save()
        {
            try
            {
                string name = (_txtName.Text ?? string.Empty).Trim();
                if (name.Length == 0) { _toast.Show(Localization2.UiStrings.iQo(), false); return; }
                string mode = SelectedModeCode();
                // Empty or unparsable input becomes 0, and the mode checks below then reject a 0
                // only for the mode that uses that field.
                decimal rate = FormKit.ParseUserDecimal(_txtRate.Text, 0);
                decimal fixedAmount = FormKit.ParseUserDecimal(_txtFixed.Text, 0);
                decimal bracketSize = FormKit.ParseUserDecimal(_txtBracketSize.Text, 0);
                decimal bracketFee = FormKit.ParseUserDecimal(_txtBracketFee.Text, 0);
                // Each mode requires its own values to be positive: for example, the index 3 mode
                // with a size of 500 and a fee of 0 is rejected, while a rate of 0 is accepted
                // there because it is ignored.
                if (mode == Localization2.UiStrings.aXg() && rate <= 0) { _toast.Show(Localization2.UiStrings.iQP(), false); return; }
                if (mode == Localization2.UiStrings.Byj() && fixedAmount <= 0) { _toast.Show(Localization2.UiStrings.iQp(), false); return; }
                if (mode == Localization2.UiStrings.ByK() && (bracketSize <= 0 || bracketFee <= 0)) { _toast.Show(Localization2.UiStrings.iQQ(), false); return; }
                // Maps the combo index back to the stored codes that EditSelected and LoadProfiles
                // compare against, so a saved row loads back into the same selection.
                string bracketRule = _cboBracketRule.SelectedIndex == 1 ? Localization2.UiStrings.Byk() : Localization2.UiStrings.ByC();
                string baseScope = _cboBaseScope.SelectedIndex == 1 ? Localization2.UiStrings.iOX() : Localization2.UiStrings.uy();
                bool isActive = _chkActive.IsChecked == true;
                bool isDefault = _chkDefault.IsChecked == true;
                string notes = (_txtNotes.Text ?? string.Empty).Trim();
                // Read here but sent only with the insert; a value of zero or less is stored as
                // NULL.
                int userId = AppSettings2.Default.CurrentUserID;
                string sql = Localization2.UiStrings.iQq();
                DatabaseAccess db = new DatabaseAccess();
                // The query receives the trimmed name and the current editing id; any non-null,
                // non-DBNull result counts as a conflict and stops the save before the transaction
                // starts.
                object existing = db.ExecuteScalar(sql, new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.baC(), name),
                    new MySqlParameter(Localization2.UiStrings.ByE(), _editingId)
                });
                if (existing != null && existing != DBNull.Value)
                {
                    _toast.Show(Localization2.UiStrings.iQR(), false);
                    return;
                }

                // The default-flag statement and the update or insert run in one transaction, so
                // if the main write fails the default statement is not kept on its own.
                db.InTransaction(() =>
                {
                    // Runs before the main write and only when the default box is checked, with
                    // the editing id as its only parameter, which is 0 for a new record.
                    if (isDefault)
                    {
                        db.ExecuteNonQuery(Messages.MessageTexts.aKY(), new MySqlParameter[]
                        {
                            new MySqlParameter(Localization2.UiStrings.ByE(), _editingId)
                        });
                    }
                    // A positive id updates that row; the update sends every field, including
                    // those hidden for the chosen mode, so their parsed values overwrite the
                    // stored ones.
                    if (_editingId > 0)
                    {
                        db.ExecuteNonQuery(Messages.MessageTexts.aKy(), new MySqlParameter[]
                        {
                            new MySqlParameter(Localization2.UiStrings.baC(), name),
                            new MySqlParameter(Localization2.UiStrings.JSW(), mode),
                            new MySqlParameter(Localization2.UiStrings.bYE(), rate),
                            new MySqlParameter(Messages.MessageTexts.aKZ(), fixedAmount),
                            new MySqlParameter(Messages.MessageTexts.aKz(), bracketSize),
                            new MySqlParameter(Messages.MessageTexts.akA(), bracketFee),
                            new MySqlParameter(Messages.MessageTexts.aka(), bracketRule),
                            new MySqlParameter(Localization2.UiStrings.iRt(), baseScope),
                            new MySqlParameter(Localization2.UiStrings.bYH(), isActive ? 1 : 0),
                            new MySqlParameter(Messages.MessageTexts.akB(), isDefault ? 1 : 0),
                            new MySqlParameter(Localization2.UiStrings.BZf(), notes.Length > 0 ? notes : (object)DBNull.Value),
                            new MySqlParameter(Localization2.UiStrings.ByE(), _editingId)
                        });
                    }
                    else
                    {
                        // The insert sends the same field set as the update plus the creating
                        // user, and an empty notes string is stored as NULL in both cases.
                        db.ExecuteNonQuery(Messages.MessageTexts.akb(), new MySqlParameter[]
                        {
                            new MySqlParameter(Localization2.UiStrings.baC(), name),
                            new MySqlParameter(Localization2.UiStrings.JSW(), mode),
                            new MySqlParameter(Localization2.UiStrings.bYE(), rate),
                            new MySqlParameter(Messages.MessageTexts.aKZ(), fixedAmount),
                            new MySqlParameter(Messages.MessageTexts.aKz(), bracketSize),
                            new MySqlParameter(Messages.MessageTexts.akA(), bracketFee),
                            new MySqlParameter(Messages.MessageTexts.aka(), bracketRule),
                            new MySqlParameter(Localization2.UiStrings.iRt(), baseScope),
                            new MySqlParameter(Localization2.UiStrings.bYH(), isActive ? 1 : 0),
                            new MySqlParameter(Messages.MessageTexts.akB(), isDefault ? 1 : 0),
                            new MySqlParameter(Localization2.UiStrings.BZf(), notes.Length > 0 ? notes : (object)DBNull.Value),
                            new MySqlParameter(Localization2.UiStrings.bLT(), userId > 0 ? userId : (object)DBNull.Value)
                        });
                    }
                });
                // Reads _editingId to choose between update and create wording and the record key,
                // so it must run before ResetEditor sets the id back to 0.
                ClsMain.Instance.LogAction(_editingId > 0 ? Localization2.UiStrings.cHD() : Localization2.UiStrings.cHC(),
                    Localization2.UiStrings.iQr() + name + Localization2.UiStrings.ErB() + mode + Localization2.UiStrings.iQS() + rate.ToString()
                    + Localization2.UiStrings.iQs() + fixedAmount.ToString() + Localization2.UiStrings.iQT()
                    + bracketSize.ToString() + Localization2.UiStrings.Lu() + bracketFee.ToString()
                    + Localization2.UiStrings.Er() + bracketRule + Localization2.UiStrings.iQt() + baseScope
                    + Localization2.UiStrings.iQU() + isActive.ToString() + Localization2.UiStrings.iQu() + isDefault.ToString(),
                    SystemRecord.RecordLevel.Low,
                    _editingId > 0 ? Localization2.UiStrings.cHc() : Localization2.UiStrings.cHb(),
                    Localization2.UiStrings.cHY(), _editingId > 0 ? _editingId.ToString() : name);
                _toast.Show(Localization2.UiStrings.iQV() + name + Localization2.UiStrings.Th(), true);
                // Reloads after logging so the grid shows the written row with freshly computed
                // display columns, then clears the editor.
                LoadProfiles();
                ResetEditor();
            }
            catch (Exception ex)
            {
                // Any failure, whether from parsing, the conflict query, the transaction or
                // logging, is logged and shown as a toast, and the editor keeps its contents so
                // the user can retry.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Localization2.UiStrings.iQv(), Localization2.UiStrings.aiI(), null, Localization2.UiStrings.iQW(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex, Localization2.UiStrings.iQw(), MelroliaErrorCategory.Business), false);
            }
        }

        /// <summary>
        /// Flips the active flag of the selected row with one statement outside any transaction,
        /// logs it and reloads the grid; the editor contents are left unchanged.
        /// </summary>
        private void ToggleActive()
        {
            DataRowView rv = _grid.SelectedItem as DataRowView;
            if (rv == null) { _toast.Show(Localization2.UiStrings.iQO(), false); return; }
            try
            {
                int id = Convert.ToInt32(rv.Row[Localization2.UiStrings.Bye()]);
                // The current state comes from the last loaded table, so the new value is the
                // inverse of what the grid showed, not of a fresh database read.
                bool currentActive = Convert.ToBoolean(rv.Row[Localization2.UiStrings.tR()]);
                string name = Convert.ToString(rv.Row[Localization2.UiStrings.ByF()]);
                string sql = Localization2.UiStrings.iQX();
                // Writes 0 when the row was shown as active and 1 when it was not, keyed only by
                // the row id.
                new DatabaseAccess().ExecuteNonQuery(sql, new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.bYH(), currentActive ? 0 : 1),
                    new MySqlParameter(Localization2.UiStrings.ByE(), id)
                });
                ClsMain.Instance.LogAction(currentActive ? Localization2.UiStrings.cHF() : Localization2.UiStrings.cHE(),
                    Localization2.UiStrings.iQr() + name + Localization2.UiStrings.iQx() + id.ToString(),
                    SystemRecord.RecordLevel.Low,
                    currentActive ? Localization2.UiStrings.cHe() : Localization2.UiStrings.cHd(),
                    Localization2.UiStrings.cHY(), id.ToString());
                _toast.Show((currentActive ? Localization2.UiStrings.iQy() : Localization2.UiStrings.iQY()) + Localization2.UiStrings.iQZ() + name
                    + Localization2.UiStrings.iQz(), true);
                // Reloading refreshes the active marker, so a second toggle on the same row reads
                // the updated value.
                LoadProfiles();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Localization2.UiStrings.iqA(), Localization2.UiStrings.aiI(), null, Localization2.UiStrings.iqa(), null, null, null, MelroliaErrorSeverity.Error);
                // Unlike Save, the toast shows a fixed message and not a message built from the
                // exception.
                _toast.Show(Localization2.UiStrings.iqB(), false);
            }
        }

    }
}
