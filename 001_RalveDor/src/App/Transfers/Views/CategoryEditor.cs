/*
 * A right-to-left WPF control that lists categories in a searchable grid beside an editor panel
 * for a name, a code and a parent. It does no data work itself: buttons, function keys,
 * double-clicks and the per-row edit button raise events, and the host feeds data back through
 * LoadTable, LoadParentOptions and ShowLoadError. The host sets state through SetPermissions and
 * SetBusy, and each of these ends in UpdateControls, which derives enabled and visible flags from
 * the shared busy, load-failed and permission fields. Until SetPermissions is first called, the
 * save, new, delete and reload buttons and all editor fields stay disabled. Search text filters
 * the table's DefaultView, and an overlay over the grid shows empty, no-match or load-error
 * states.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.AppForms.WpfNative;

namespace App.Transfers.Views
{
    internal sealed class CategoryEditor : UserControl
    {
        private const string NoParentText = "— بدون أب —";
        private const string ErrorGlyph = "\uE783";
        private const string InfoGlyph = "\uE946";
        /// <summary>
        /// Static, so every instance shares one font object; it is applied to the overlay glyph.
        /// </summary>
        private static readonly FontFamily IconFont = new FontFamily(Localization2.UiStrings.ely());
        /// <summary>
        /// Built through Solid once per type and shared by all instances; it fills the overlay
        /// circle in the error state.
        /// </summary>
        private static readonly SolidColorBrush SoftDangerBrush = Solid(254, 242, 242);

        private readonly TextBox _search, _name, _code;
        private readonly ComboBox _parent;
        private readonly FrameworkElement _nameField, _codeField, _parentField;
        private readonly DataGrid _grid;
        private readonly DataGridTemplateColumn _editColumn;
        private readonly TextBlock _count, _status, _editorTitle;
        private readonly Border _stateLayer, _stateCircle;
        private readonly TextBlock _stateGlyph, _stateTitle, _stateHint;
        private readonly Button _save, _new, _delete, _reload;
        /// <summary>
        /// Null before any successful load and again after ShowLoadError; ApplyRowFilter treats
        /// null as "nothing to filter".
        /// </summary>
        private DataTable _table;
        /// <summary>
        /// _loadFailed is set by ShowLoadError and cleared by LoadTable, and keeps the error
        /// overlay up while the search box changes. _permissionsKnown stays false until
        /// SetPermissions, and UpdateControls keeps every action disabled while it is false.
        /// </summary>
        private bool _busy, _loadFailed, _permissionsKnown;
        private bool _canSave, _canNew, _canEdit, _canDelete, _fieldsEditable;

        /// <summary>
        /// The control only raises these; handlers decide what saving, deleting or reloading means.
        /// </summary>
        public event Action NewRequested, SaveRequested, DeleteRequested, ReloadRequested, HelpRequested;
        /// <summary>
        /// Carries the row's id, and is raised only for ids greater than zero.
        /// </summary>
        public event Action<int> EditRequested;

        /// <summary>
        /// Builds the whole visual tree in code, then sets initial state through the same public
        /// methods the host uses later.
        /// </summary>
        public CategoryEditor()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily    = FormKit.UiFont();
            FontSize      = 12.5;
            UseLayoutRounding = true; SnapsToDevicePixels = true;
            Background    = FormKit.SoftBackgroundBrush();

            // Two rows and two columns: the header spans both columns, the list fills the star
            // column, and the editor card takes a fixed 350-unit column.
            var root = new Grid { Margin = new Thickness(16, 12, 16, 14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(350) });

            var header = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = Localization2.UiStrings.aeL(), FontSize = 19, FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(), TextAlignment = TextAlignment.Left });
            titles.Children.Add(new TextBlock { Text = Localization2.UiStrings.GMP(), FontSize = 12,
                Foreground = FormKit.MutedBrush(), TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            header.Children.Add(titles);
            var helpButton = FormKit.IconButton(Localization2.UiStrings.Jg(), Localization2.UiStrings.GMp(), 36);
            helpButton.FontWeight = FontWeights.Bold; helpButton.VerticalAlignment = VerticalAlignment.Top;
            helpButton.Click += (_,__) => HelpRequested?.Invoke();
            Grid.SetColumn(helpButton, 1); header.Children.Add(helpButton);
            Grid.SetColumnSpan(header, 2); root.Children.Add(header);

            var listCard = new DockPanel();
            var listBorder = FormKit.Card(new Thickness(12), 14, listCard);
            Grid.SetRow(listBorder, 1); root.Children.Add(listBorder);

            // Docking follows add order: search goes to the left edge, then reload and delete to
            // the right edge, and _count, added last, fills what is left because LastChildFill is
            // true.
            var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = true };
            DockPanel.SetDock(toolbar, Dock.Top); listCard.Children.Add(toolbar);
            _reload = FormKit.SecondaryButton(Localization2.UiStrings.GMQ(), 0);
            _reload.Margin = new Thickness(6, 0, 0, 0);
            _reload.Click += (_,__) => ReloadRequested?.Invoke();
            // Lets the tooltip still show when the button is disabled, so the user can see why it
            // cannot be used.
            ToolTipService.SetShowOnDisabled(_reload, true);
            FormKit.Tooltip(_reload, Localization2.UiStrings.GMq());
            DockPanel.SetDock(_reload, Dock.Right);
            _delete = FormKit.OutlineActionButton(Localization2.UiStrings.fpQ(), 0, false); _delete.Foreground = FormKit.DangerBrush();
            _delete.Margin = new Thickness(6, 0, 0, 0);
            _delete.Click += (_,__) => DeleteRequested?.Invoke();
            ToolTipService.SetShowOnDisabled(_delete, true);
            FormKit.Tooltip(_delete, Localization2.UiStrings.GMR());
            DockPanel.SetDock(_delete, Dock.Right);
            _search = new TextBox { Height = 36, Width = 250,
                Padding = new Thickness(10, 6, 10, 6),
                BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1),
                Background = Brushes.White,
                TextAlignment = TextAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center };
            FormKit.Tooltip(_search, Localization2.UiStrings.GMr());
            // Each keystroke re-runs the filter at once; there is no delay or debounce.
            _search.TextChanged += (_,__) => ApplyRowFilter();
            DockPanel.SetDock(_search, Dock.Left);
            _count = new TextBlock { Foreground = FormKit.MutedBrush(), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(10, 0, 10, 0) };
            toolbar.Children.Add(_search);
            toolbar.Children.Add(_reload);
            toolbar.Children.Add(_delete);
            toolbar.Children.Add(_count);

            _status = new TextBlock { Foreground = FormKit.MutedBrush(), FontSize = 11.8,
                TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 2, 0) };
            // Docked at the bottom and added before gridHost, so the grid host, as the last child
            // of the card's dock panel, fills the remaining space.
            DockPanel.SetDock(_status, Dock.Bottom);
            listCard.Children.Add(_status);

            _grid = FormKit.MakeGrid();
            FormKit.AddColumn(_grid, Localization2.UiStrings.DSf(), Localization2.UiStrings.aA(), 90, numeric: true);
            FormKit.AddRoleColumn(_grid, Localization2.UiStrings.DAt(), Localization2.UiStrings.dtJ(), DaqiqColumnRole.PrimaryText, 180);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GMS(), Localization2.UiStrings.GMs(), 190);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GMT(), Localization2.UiStrings.bLN(), 70);
            // Kept in a field because UpdateControls shows or collapses this column by the edit
            // permission.
            _editColumn = CreateActionColumn();
            _grid.Columns.Add(_editColumn);
            // One handler on the whole grid; OnRowDoubleClick works out which row was hit.
            _grid.MouseDoubleClick += OnRowDoubleClick;
            // FlowDirection is set left-to-right so the icon glyph is not mirrored by the
            // control's right-to-left layout.
            _stateGlyph = new TextBlock
            {
                FontFamily = IconFont, FontSize = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            _stateCircle = new Border
            {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
                HorizontalAlignment = HorizontalAlignment.Center, Child = _stateGlyph
            };
            _stateTitle = new TextBlock { FontSize = 14.5, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 4), TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap };
            _stateHint  = new TextBlock { FontSize = 12.2, Foreground = FormKit.MutedBrush(),
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
            var statePanel = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 420 };
            statePanel.Children.Add(_stateCircle);
            statePanel.Children.Add(_stateTitle); statePanel.Children.Add(_stateHint);
            // Starts collapsed; only SetState makes it visible, and ApplyRowFilter or LoadTable
            // hide it again.
            _stateLayer = new Border { Background = Brushes.White, Padding = new Thickness(20, 24, 20, 24),
                Visibility = Visibility.Collapsed, Child = statePanel };

            // Grid and overlay share one cell; the overlay is added second so it draws on top and
            // covers the grid while visible.
            var gridHost = new Grid();
            gridHost.Children.Add(_grid);
            gridHost.Children.Add(_stateLayer);
            listCard.Children.Add(gridHost);

            var editor = new StackPanel();
            var editorCard = FormKit.Card(new Thickness(16, 14, 16, 12), 14, editor);
            editorCard.Margin = new Thickness(14, 0, 0, 0);
            editorCard.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(editorCard, 1); Grid.SetColumn(editorCard, 1); root.Children.Add(editorCard);

            _editorTitle = new TextBlock { FontSize = 15.5, FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(), TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 10) };
            editor.Children.Add(_editorTitle);
            _nameField = FormKit.MarkRequired(FormKit.Field(Localization2.UiStrings.GMt(), out _name));
            AutomationProperties.SetName(_name, Localization2.UiStrings.GMt());
            editor.Children.Add(_nameField);
            // The code box runs left-to-right so digits keep their order, and is right-aligned
            // inside the right-to-left form.
            _codeField = FormKit.MarkRequired(FormKit.NumberField(Localization2.UiStrings.aA(), out _code));
            _code.FlowDirection = FlowDirection.LeftToRight;
            _code.TextAlignment = TextAlignment.Right;
            AutomationProperties.SetName(_code, Localization2.UiStrings.dti());
            editor.Children.Add(_codeField);
            editor.Children.Add(FormKit.HelperText(Localization2.UiStrings.GMU()));
            _parentField = FormKit.ComboField(Localization2.UiStrings.GMs(), out _parent);
            _parent.IsEditable = false;
            _parent.DisplayMemberPath = Localization2.UiStrings.BXx();
            // An empty value path means nothing reads SelectedValue; ParentId reads SelectedItem
            // directly.
            _parent.SelectedValuePath  = string.Empty;
            // Typing letters into the closed combo box matches on the same path used for display.
            System.Windows.Controls.TextSearch.SetTextPath(_parent, Localization2.UiStrings.BXx());
            AutomationProperties.SetName(_parent, Localization2.UiStrings.GMs());
            editor.Children.Add(_parentField);
            editor.Children.Add(FormKit.HelperText(Localization2.UiStrings.GMu()));
            _save = FormKit.PrimaryButton(Localization2.UiStrings.FIE(), 130);
            _save.Click += (_,__) => SaveRequested?.Invoke();
            ToolTipService.SetShowOnDisabled(_save, true);
            _new = FormKit.SecondaryButton(Localization2.UiStrings.FfN(), 110);
            _new.Click += (_,__) => NewRequested?.Invoke();
            ToolTipService.SetShowOnDisabled(_new, true);
            editor.Children.Add(FormKit.ButtonRow(_save, _new));
            Content = root;

            // Inside the editor, Enter moves focus to the next field.
            FormKit.EnableEnterMovesNext(editor);
            // Preview (tunnelling) handling catches function keys before any child control does,
            // wherever focus sits inside this control.
            PreviewKeyDown += OnShortcutKeyDown;
            // Starts with a parent list holding only the no-parent entry and the title in new
            // mode. UpdateControls then leaves everything disabled because permissions are not yet
            // known.
            LoadParentOptions(null, null, null);
            SetEditorTitle(true, null);
            UpdateControls();
        }

        /// <summary>
        /// Null is read and written as an empty string in both directions.
        /// </summary>
        public string CategoryName { get => _name.Text ?? string.Empty; set => _name.Text = value ?? string.Empty; }
        public string CodeText     { get => _code.Text ?? string.Empty; set => _code.Text = value ?? string.Empty; }
        /// <summary>
        /// The no-parent entry yields null, as does any selection that is not a ParentOption.
        /// </summary>
        public int? ParentId       => _parent.SelectedItem is ParentOption c ? c.Id : null;
        /// <summary>
        /// Null when nothing is selected or the selection is not a DataRowView.
        /// </summary>
        public DataRowView SelectedRow => _grid.SelectedItem as DataRowView;

        /// <summary>
        /// Clears the failure flag before filtering so ApplyRowFilter may hide the overlay. A null
        /// table empties the grid, and ApplyRowFilter then clears the count. Selection runs after
        /// the filter, so a row hidden by the current search text is not selected. A selectedId of
        /// zero or less leaves the selection alone.
        /// </summary>
        public void LoadTable(DataTable table, int selectedId)
        {
            _loadFailed = false;
            _table = table;
            _grid.ItemsSource = table?.DefaultView;
            ApplyRowFilter();
            if (selectedId > 0) SelectById(selectedId);
            UpdateControls();
        }

        /// <summary>
        /// The flag is set before the table is dropped, so later ApplyRowFilter calls from typing
        /// leave this error overlay and count text in place. UpdateControls also keeps delete
        /// disabled while the flag is set.
        /// </summary>
        public void ShowLoadError(string message, string detail)
        {
            _loadFailed = true;
            _table = null;
            _grid.ItemsSource = null;
            _count.Text = Localization2.UiStrings.GMV();
            SetState(true, message, detail);
            UpdateControls();
        }

        /// <summary>
        /// Scans _grid.Items, which holds only rows passing the current filter, comparing the id
        /// column numerically. On the first match it selects the row and scrolls it into view; with
        /// no match, or an id of zero or less, nothing changes.
        /// </summary>
        public void SelectById(int id)
        {
            if (id <= 0) return;
            foreach (object item in _grid.Items)
            {
                DataRowView view = item as DataRowView;
                if (view == null || FormKit.SafeInt(view, Localization2.UiStrings.CPv(), 0) != id) continue;
                _grid.SelectedItem = view;
                _grid.ScrollIntoView(view);
                return;
            }
        }

        /// <summary>
        /// The first entry always has a null Id. Rows that are deleted or detached, that have an id
        /// of zero or less, or whose id equals currentParentId are skipped. Text is the trimmed
        /// display value plus separator plus name, or just the name when the display value trims to
        /// empty. For example, display "12" and name "Fuel" give "12", then the separator, then
        /// "Fuel". Returns false only when a selectedParentId was asked for and not found; the
        /// no-parent entry is then selected.
        /// </summary>
        public bool LoadParentOptions(DataTable table, int? currentParentId, int? selectedParentId)
        {
            var candidates = new List<ParentOption> { new ParentOption { Id = null, Display = Localization2.UiStrings.eXP() } };
            if (table != null) foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;
                int id = FormKit.SafeInt(row, Localization2.UiStrings.CPv(), 0);
                if (id <= 0 || (currentParentId.HasValue && id == currentParentId.Value)) continue;
                string display = FormKit.SafeStr(row, Localization2.UiStrings.DSf(), Localization2.UiStrings.EmptyValueText()).Trim();
                string name = FormKit.SafeStr(row, Localization2.UiStrings.DAt(), Localization2.UiStrings.EmptyValueText()).Trim();
                candidates.Add(new ParentOption { Id = id, Display = display.Length == 0 ? name
                    : display + Localization2.UiStrings.PayTypeSeparator() + name });
            }
            _parent.ItemsSource = candidates;
            // found starts true when no parent was requested, so the default selection counts as
            // success.
            var selected = candidates[0]; bool found = !selectedParentId.HasValue;
            if (selectedParentId.HasValue)
                foreach (var item in candidates) if (item.Id.HasValue && item.Id.Value == selectedParentId.Value)
                    { selected = item; found = true; break; }
            _parent.SelectedItem = selected;
            return found;
        }

        /// <summary>
        /// New mode shows fixed text with no tooltip. Edit mode appends the trimmed name, or a
        /// marker when the name is blank. The tooltip repeats the full text because the title is
        /// trimmed with an ellipsis.
        /// </summary>
        public void SetEditorTitle(bool isNew, string name)
        {
            _editorTitle.Text = isNew ? Localization2.UiStrings.Bgr() : Localization2.UiStrings.EtD() + (string.IsNullOrWhiteSpace(name) ? Localization2.UiStrings.EmptyMarker() : name.Trim());
            _editorTitle.ToolTip = isNew ? null : _editorTitle.Text;
        }

        /// <summary>
        /// These three set the error and move focus to the field. MarkParentError sets the same
        /// error without moving focus.
        /// </summary>
        public void SetNameError(string msg)   { Mark(_nameField, msg); }
        public void SetCodeError(string msg)   { Mark(_codeField, msg); }
        public void ShowParentError(string msg) { Mark(_parentField, msg); }
        public void MarkParentError(string msg) { FormKit.SetFieldError(_parentField, msg); }
        public void ClearFieldErrors()
        {
            FormKit.ClearFieldError(_nameField);
            FormKit.ClearFieldError(_codeField);
            FormKit.ClearFieldError(_parentField);
        }

        /// <summary>
        /// Queued at Input priority so focus happens after work already pending on the dispatcher,
        /// such as fields just enabled by UpdateControls.
        /// </summary>
        public void FocusNameLater()
        {
            Dispatcher.BeginInvoke(new Action(FocusNameNow), DispatcherPriority.Input);
        }

        /// <summary>
        /// Marks permissions as known; save and new also switch their tooltips between an allowed
        /// text and a shared not-allowed text. Edit and delete take effect through UpdateControls.
        /// </summary>
        public void SetPermissions(bool save, bool create, bool edit, bool delete, bool editable)
        {
            _permissionsKnown = true;
            _canSave = save; _canNew = create; _canEdit = edit; _canDelete = delete;
            _fieldsEditable = editable;
            FormKit.Tooltip(_save, save ? Localization2.UiStrings.GMW() : Localization2.UiStrings.GMv());
            FormKit.Tooltip(_new, create ? Localization2.UiStrings.GMw() : Localization2.UiStrings.GMv());
            UpdateControls();
        }

        /// <summary>
        /// While busy, the status line shows the message, or a default when the message is blank,
        /// and the cursor becomes a wait cursor. Clearing busy empties the status and sets the
        /// cursor to null so the inherited cursor returns.
        /// </summary>
        public void SetBusy(bool busy, string message)
        {
            _busy = busy;
            _status.Text = busy ? (string.IsNullOrWhiteSpace(message) ? Localization2.UiStrings.eMA() : message) : string.Empty;
            Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
            UpdateControls();
        }

        /// <summary>
        /// idle requires both not busy and known permissions. Delete also needs no load failure,
        /// and is collapsed entirely without delete permission. The fields ignore busy: with
        /// editable set, the name box stays enabled during a save while the save button is
        /// disabled.
        /// </summary>
        private void UpdateControls()
        {
            bool idle = !_busy && _permissionsKnown;
            _save.IsEnabled = idle && _canSave; _new.IsEnabled = idle && _canNew;
            _delete.IsEnabled = idle && _canDelete && !_loadFailed; _delete.Visibility = _canDelete ? Visibility.Visible : Visibility.Collapsed;
            _reload.IsEnabled = idle; _editColumn.Visibility = _canEdit ? Visibility.Visible : Visibility.Collapsed;
            bool fields = _permissionsKnown && _fieldsEditable;
            _name.IsEnabled = fields; _code.IsEnabled = fields; _parent.IsEnabled = fields;
        }

        /// <summary>
        /// With no table, the count is cleared and the overlay hidden unless a load failed, in
        /// which case the error overlay stays. Otherwise the trimmed search is escaped for LIKE and
        /// inserted at three points of a filter expression; empty search text sets an empty filter,
        /// showing every row.
        /// </summary>
        private void ApplyRowFilter()
        {
            if (_table == null)
            {
                if (!_loadFailed) { _count.Text = string.Empty; _stateLayer.Visibility = Visibility.Collapsed; }
                return;
            }
            string search = FormKit.EscapeLike((_search.Text ?? string.Empty).Trim());
            FormKit.SafeRowFilter(_table, search.Length == 0 ? string.Empty :
                Localization2.UiStrings.GMX() + search + Localization2.UiStrings.GMx() + search + Localization2.UiStrings.GMY() + search + Localization2.UiStrings.eIz());

            // total counts table rows and visible counts the filtered view. With 40 rows and 3
            // matches, the text takes the "visible of total" form with 3 and 40; with an empty
            // search both are 40, so the shorter form is used.
            int total = _table.Rows.Count, visible = _table.DefaultView.Count;
            _count.Text = visible == total ? Localization2.UiStrings.GMy() + total.ToString(Localization2.UiStrings.FX(), CultureInfo.InvariantCulture)
                : Localization2.UiStrings.eXN() + visible.ToString(Localization2.UiStrings.FX(), CultureInfo.InvariantCulture) + Localization2.UiStrings.CYS() + total.ToString(Localization2.UiStrings.FX(), CultureInfo.InvariantCulture);
            // No rows gives the empty state and no matches gives the no-match state; both are
            // non-error overlays.
            if (total == 0) SetState(false, Localization2.UiStrings.GMZ(), Localization2.UiStrings.GMz());
            else if (visible == 0) SetState(false, Localization2.UiStrings.GmA(), Localization2.UiStrings.Gma());
            else _stateLayer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Error mode uses the danger brushes and one glyph; otherwise the info brushes and another
        /// glyph are used. A null title becomes empty, and a blank hint is collapsed. Every call
        /// leaves the overlay visible.
        /// </summary>
        private void SetState(bool error, string title, string hint)
        {
            _stateCircle.Background = error ? SoftDangerBrush : FormKit.SoftInfoBrush();
            _stateGlyph.Foreground  = error ? FormKit.DangerBrush() : FormKit.PrimaryBrush();
            _stateGlyph.Text    = error ? Localization2.UiStrings.elZ() : Localization2.UiStrings.elz();
            _stateTitle.Text = title ?? string.Empty; _stateTitle.Foreground = error ? FormKit.DangerBrush() : FormKit.TextBrush();
            _stateHint.Text = hint ?? string.Empty;
            _stateHint.Visibility = string.IsNullOrWhiteSpace(hint) ? Visibility.Collapsed : Visibility.Visible;
            _stateLayer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The factory yields one button per row cell, and WPF sets each button's DataContext to
        /// that row's DataRowView, which OnEditButtonClick reads. The click handler is attached on
        /// the factory, so every generated button shares it.
        /// </summary>
        private DataGridTemplateColumn CreateActionColumn()
        {
            var template = new FrameworkElementFactory(typeof(Button));
            template.SetValue(ContentControl.ContentProperty, Localization2.UiStrings.aLY());
            template.SetValue(FrameworkElement.HeightProperty, 26.0);
            template.SetValue(FrameworkElement.MinWidthProperty, 58.0);
            template.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            template.SetValue(Control.PaddingProperty, new Thickness(10, 0, 10, 0));
            template.SetValue(Control.BackgroundProperty, Brushes.White);
            template.SetValue(Control.ForegroundProperty, FormKit.PrimaryBrush());
            template.SetValue(Control.BorderBrushProperty, FormKit.LineBrush());
            template.SetValue(Control.BorderThicknessProperty, new Thickness(1));
            template.SetValue(Control.FontWeightProperty, FontWeights.SemiBold);
            template.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            template.SetValue(FrameworkElement.ToolTipProperty, Localization2.UiStrings.GmB());
            template.SetValue(Control.TemplateProperty, FormKit.RoundedButtonTemplate());
            template.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnEditButtonClick));
            return new DataGridTemplateColumn
            {
                Header = Localization2.UiStrings.aLY(), Width = new DataGridLength(76),
                HeaderStyle = FormKit.HeaderTextStyle(),
                CellTemplate = new DataTemplate { VisualTree = template }
            };
        }

        /// <summary>
        /// Selects the clicked row first so the grid reflects which row is being edited. This
        /// handler checks neither busy nor permission; the column itself is collapsed when editing
        /// is not allowed.
        /// </summary>
        private void OnEditButtonClick(object sender, RoutedEventArgs e)
        {
            DataRowView row = (sender as FrameworkElement)?.DataContext as DataRowView;
            if (row == null) return;
            _grid.SelectedItem = row;
            OpenEditor(row);
        }

        /// <summary>
        /// Ignored while busy or without edit permission. OriginalSource is whatever element inside
        /// the cell was hit, so the handler walks up to the DataGridRow. A double-click on a header
        /// or empty space finds no row and does nothing.
        /// </summary>
        private void OnRowDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_canEdit || _busy) return;
            DataGridRow container = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            DataRowView row = container == null ? null : container.Item as DataRowView;
            if (row == null) return;
            OpenEditor(row);
        }

        /// <summary>
        /// A missing or unreadable id gives 0, and no event is raised for it.
        /// </summary>
        private void OpenEditor(DataRowView row)
        {
            int id = FormKit.SafeInt(row, Localization2.UiStrings.CPv(), 0);
            if (id > 0) EditRequested?.Invoke(id);
        }

        private void OnShortcutKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Any held modifier skips all shortcuts, so Shift+F3 or Ctrl+F5 pass through
            // untouched.
            if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
                return;
            switch (e.Key)
            {
                // Save and new raise their events only while their buttons are enabled. Keys not
                // listed here are left unhandled.
                case System.Windows.Input.Key.F3:
                    // The key is marked handled even when save is disabled, so F3 never reaches a
                    // child control.
                    e.Handled = true;
                    if (_save.IsEnabled) SaveRequested?.Invoke();
                    break;
                case System.Windows.Input.Key.F2:
                    e.Handled = true;
                    if (_new.IsEnabled) NewRequested?.Invoke();
                    break;
                case System.Windows.Input.Key.F5:
                    e.Handled = true;
                    // Reload and help fire even while busy; the handlers decide what to do.
                    ReloadRequested?.Invoke();
                    break;
                case System.Windows.Input.Key.F1:
                    e.Handled = true;
                    HelpRequested?.Invoke();
                    break;
            }
        }

        private static void Mark(FrameworkElement field, string message)
        {
            FormKit.SetFieldError(field, message);
            FormKit.FocusField(field);
        }

        /// <summary>
        /// Visual and Visual3D nodes use the visual parent. Other nodes, such as text content
        /// elements a click can originate from, use the logical parent, because
        /// VisualTreeHelper.GetParent throws for non-visual objects. Returns null when the root is
        /// passed without a match.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject element)
            where T : DependencyObject
        {
            DependencyObject current = element;
            while (current != null)
            {
                T match = current as T;
                if (match != null) return match;
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        private void FocusNameNow()
        {
            // Falls back to the grid when the name box is disabled, and gives up if the chosen
            // target is hidden or disabled at the time the queued call runs.
            Control target = _name.IsEnabled ? (Control)_name : _grid;
            if (!target.IsVisible || !target.IsEnabled) return;
            target.Focus();
            // Sets both logical focus and keyboard focus on the target.
            System.Windows.Input.Keyboard.Focus(target);
        }
        /// <summary>
        /// Freezing makes the shared static brush immutable, so it can be reused by every instance
        /// and across threads.
        /// </summary>
        /// <summary>One entry of the parent list: the parent id (null for no parent) and its shown text.</summary>
        private sealed class ParentOption
        {
            public int? Id { get; set; }
            public string Display { get; set; }
            /// <summary>
            /// Returns Display, or an empty string when Display is null, so any text rendering of
            /// an entry never shows null.
            /// </summary>
            public override string ToString() { return Display ?? string.Empty; }
        }

        /// <summary>
        /// Takes three 0–255 channel bytes and returns one frozen brush; here it is only called to
        /// build SoftDangerBrush.
        /// </summary>
        private static SolidColorBrush Solid(byte r, byte g, byte b)
        { var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
    }
}
