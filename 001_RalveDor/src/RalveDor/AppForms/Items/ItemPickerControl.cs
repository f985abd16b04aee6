/*
 * Builds a right-to-left WPF picker with these parts: a search box with an optional all-units
 * check box, a subtitle, a clickable notice, the result grid bound to an observable row list, and
 * a bottom bar with a load-more button and a status line. User input leaves the control only
 * through events, while the host pushes rows, captions and notices in through the public methods.
 * SetRows replaces rows and AppendRows extends them. A separate set tracks checked rows, and
 * GetPickedItems returns those in grid order or, when none are checked, the highlighted row. One
 * stored action runs when the notice is clicked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Transfers.Views;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// The item picker's surface hosted by FrmItemPicker: a search box, the result rows (with a
    /// check box each for multi-pick), a status line and the notices; searching and loading stay in
    /// the form, which the surface tells through its events.
    /// </summary>
    internal sealed class ItemPickerControl : UserControl
    {
        private readonly TextBox _search = new TextBox { Margin = new Thickness(4), FontSize = 14 };
        private readonly TextBlock _subtitle = new TextBlock { Margin = new Thickness(4, 0, 4, 2) };
        private readonly TextBlock _notice = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(4) };
        private readonly CheckBox _allUnits = new CheckBox { Margin = new Thickness(4), Content = "كل الوحدات", Visibility = Visibility.Collapsed };
        private readonly Button _more = new Button { Margin = new Thickness(4), Content = "المزيد", Visibility = Visibility.Collapsed };
        private readonly DataGrid _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, Margin = new Thickness(4) };
        private readonly ObservableCollection<ItemRowViewModel> _rows = new ObservableCollection<ItemRowViewModel>();
        /// <summary>
        /// Rows checked for multi-pick. SetRows and ClearRows clear it, but AppendRows does not, so
        /// checks survive loading more.
        /// </summary>
        private readonly HashSet<ItemRowViewModel> _checked = new HashSet<ItemRowViewModel>();
        private readonly DataGridTextColumn _priceColumn = new DataGridTextColumn { Header = "السعر", Binding = new System.Windows.Data.Binding(nameof(ItemRowViewModel.PriceText)) };
        private readonly DataGridTextColumn _costColumn = new DataGridTextColumn { Header = "التكلفة", Binding = new System.Windows.Data.Binding(nameof(ItemRowViewModel.CostText)) };
        /// <summary>
        /// What a click on the notice runs. Each ShowState or ShowMoreError call replaces it, and
        /// ShowNotice alone leaves the previous one in place.
        /// </summary>
        private Action _stateAction;
        /// <summary>
        /// True only while SetSearchText writes the box, so changes made by the host do not come
        /// back as SearchTextChanged.
        /// </summary>
        private bool _settingText;

        public event Action<string> SearchTextChanged;
        public event Action ConfirmRequested;
        public event Action<ItemRowViewModel> RowActivated;
        public event Action CancelRequested;
        public event Action DragRequested;
        public event Action<bool> ShowAllUnitsToggled;
        public event Action LoadMoreRequested;
        public event Action RetryMoreRequested;
        public event Action<Exception, string> UnexpectedFailure;
        public event Action<bool> ResizeStarted;
        public event Action ResizeMoved;
        public event Action ResizeCompleted;
        public event Action<IReadOnlyList<string>> ColumnVisibilityChanged;

        public Func<Task<bool>> EnsureAllLoaded { get; set; }

        public ItemPickerControl()
        {
            FlowDirection = FlowDirection.RightToLeft;
            _grid.ItemsSource = _rows;
            _search.TextChanged += (s, e) => { if (!_settingText) SearchTextChanged?.Invoke(_search.Text); };
            _search.PreviewKeyDown += OnSearchKeyDown;
            // A double-click raises RowActivated with whatever row is currently selected.
            _grid.MouseDoubleClick += (s, e) => { if (HighlightedRow != null) RowActivated?.Invoke(HighlightedRow); };
            _allUnits.Click += (s, e) => ShowAllUnitsToggled?.Invoke(_allUnits.IsChecked == true);
            _more.Click += (s, e) => LoadMoreRequested?.Invoke();
            _notice.MouseLeftButtonUp += (s, e) => _stateAction?.Invoke();
            var top = new DockPanel();
            DockPanel.SetDock(_allUnits, Dock.Left);
            top.Children.Add(_allUnits);
            top.Children.Add(_search);
            var bottom = new DockPanel();
            DockPanel.SetDock(_more, Dock.Left);
            bottom.Children.Add(_more);
            bottom.Children.Add(_status);
            var root = new DockPanel();
            foreach (UIElement e in new UIElement[] { top, _subtitle, _notice })
            {
                DockPanel.SetDock(e, Dock.Top);
                root.Children.Add(e);
            }
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            root.Children.Add(_grid);
            Content = root;
            // Only presses whose original source is the control itself, not one of its child
            // elements, start a drag.
            MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == this) DragRequested?.Invoke(); };
        }

        public string SearchText => _search.Text ?? string.Empty;
        public bool AllUnitsChecked => _allUnits.IsChecked == true;
        public int CheckedCount => _checked.Count;
        public int LoadedCount => _rows.Count;
        /// <summary>
        /// Returns a copy, so the host can enumerate it while rows are being added or cleared.
        /// </summary>
        public IEnumerable<ItemRowViewModel> LoadedRows => _rows.ToList();
        public ItemRowViewModel HighlightedRow => _grid.SelectedItem as ItemRowViewModel;
        public double ChromeHeightEstimate => 262d;
        public double RowHeightEstimate => 40d;

        public static string FormatCount(int count) => count.ToString("N0", CultureInfo.CurrentCulture);

        public void EnsureColumns(bool showCost)
        {
            // Columns are built once; a later call with a different showCost neither adds nor
            // removes the cost column.
            if (_grid.Columns.Count > 0) return;
            var pick = new DataGridTemplateColumn { Header = "✓" };
            _grid.Columns.Add(pick);
            _grid.Columns.Add(new DataGridTextColumn { Header = "الصنف", Binding = new System.Windows.Data.Binding(nameof(ItemRowViewModel.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "الرقم", Binding = new System.Windows.Data.Binding(nameof(ItemRowViewModel.Code)) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "الباركود", Binding = new System.Windows.Data.Binding(nameof(ItemRowViewModel.Barcode)) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "الوحدة", Binding = new System.Windows.Data.Binding(nameof(ItemRowViewModel.Unit)) });
            _grid.Columns.Add(_priceColumn);
            if (showCost) _grid.Columns.Add(_costColumn);
            _grid.Columns.Add(new DataGridTextColumn { Header = "الرصيد", Binding = new System.Windows.Data.Binding(nameof(ItemRowViewModel.BalanceText)) });
        }

        public void SetVisibleColumns(IReadOnlyList<string> hidden)
        {
            // Matching is by header text, so after SetColumnCaption the hidden list must name the
            // new price caption. A null list shows every column.
            foreach (DataGridColumn c in _grid.Columns)
                c.Visibility = hidden != null && hidden.Contains(Convert.ToString(c.Header)) ? Visibility.Collapsed : Visibility.Visible;
        }

        public void SetColumnCaption(string priceCaption) => _priceColumn.Header = priceCaption;

        public void SetAllUnitsOption(bool visible, bool isChecked)
        {
            _allUnits.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            _allUnits.IsChecked = isChecked;
        }

        public void SetAllUnitsChecked(bool isChecked) => _allUnits.IsChecked = isChecked;

        public void SetRows(List<ItemRowViewModel> rows, int total, bool allLoaded, string status, string hint, string highlightKey)
        {
            _rows.Clear();
            _checked.Clear();
            AppendRows(rows, total, allLoaded);
            // This overwrites the count text that AppendRows just wrote, using status, or hint
            // when status is null or empty.
            _status.Text = string.IsNullOrEmpty(status) ? hint : status;
            // The row whose Key equals highlightKey is selected, else the first row; with no rows
            // nothing is selected. Selection here does not scroll.
            ItemRowViewModel highlight = _rows.FirstOrDefault(r => highlightKey != null && r.Key == highlightKey) ?? _rows.FirstOrDefault();
            if (highlight != null) SelectRow(highlight, false);
        }

        public void AppendRows(List<ItemRowViewModel> rows, int total, bool allLoaded)
        {
            foreach (ItemRowViewModel r in rows ?? new List<ItemRowViewModel>()) _rows.Add(r);
            _more.Visibility = allLoaded ? Visibility.Collapsed : Visibility.Visible;
            // Shows loaded against total, for example 50 / 1,240 in a culture that groups digits
            // with commas.
            _status.Text = FormatCount(_rows.Count) + " / " + FormatCount(total);
        }

        public void ClearRows()
        {
            _rows.Clear();
            _checked.Clear();
        }

        public void SetRowChecked(ItemRowViewModel row, bool isChecked)
        {
            if (row == null) return;
            if (isChecked) _checked.Add(row); else _checked.Remove(row);
        }

        public void SelectRow(ItemRowViewModel row, bool scroll)
        {
            _grid.SelectedItem = row;
            if (scroll && row != null) _grid.ScrollIntoView(row);
        }

        public void MoveSelection(int step)
        {
            if (_rows.Count == 0) return;
            // Clamps into 0..Count-1. With 5 rows and nothing selected (index -1), Down gives 0
            // and Up gives -2, which is clamped to 0; at index 4, Down stays at 4.
            int index = Math.Max(0, Math.Min(_rows.Count - 1, _grid.SelectedIndex + step));
            SelectRow(_rows[index], true);
        }

        /// <summary>
        /// Counts visible rows at the estimated 40 pixels each: a grid 400 high gives 10, and
        /// before layout, when the height is 0, it returns 1.
        /// </summary>
        public int GetPageRowCount() => Math.Max(1, (int)(_grid.ActualHeight / RowHeightEstimate));

        public List<FrmItemPicker.PickedItem> GetPickedItems()
        {
            // Checked rows are returned in grid order rather than checking order, and only those
            // still in the list. With none checked it returns the highlighted row, or an empty
            // list when no row is selected.
            IEnumerable<ItemRowViewModel> picked = _checked.Count > 0 ? _rows.Where(_checked.Contains) : new[] { HighlightedRow }.Where(r => r != null);
            return picked.Select(r => r.Item).ToList();
        }

        public void ShowState(MessageKind kind, string title, string text, string actionText, Action action)
        {
            _stateAction = action;
            // Title, text and action text are joined on separate lines; a null actionText adds no
            // line.
            ShowNotice(title + Environment.NewLine + text + (actionText == null ? "" : Environment.NewLine + actionText), true);
        }

        public void ShowNotice(string text, bool visible)
        {
            _notice.Text = text ?? string.Empty;
            // An empty or null text hides the notice even when visible is true.
            _notice.Visibility = visible && !string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowMoreError()
        {
            _stateAction = () => RetryMoreRequested?.Invoke();
            ShowNotice(Localization2.UiStrings.RetryText(), true);
        }

        public void SetSubtitle(string text) => _subtitle.Text = text ?? string.Empty;
        public void SetBusy(bool busy) => Cursor = busy ? Cursors.Wait : null;
        public void SetLoadingMore(bool loading) => _more.IsEnabled = !loading;
        public void SetCompact(bool compact) => _subtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;

        public void SetSearchText(string text)
        {
            _settingText = true;
            // The caret moves to the end so further typing appends. The finally block resets the
            // flag even if setting the text throws.
            try { _search.Text = text ?? string.Empty; _search.CaretIndex = _search.Text.Length; }
            finally { _settingText = false; }
        }

        public void FocusSearch(bool selectAll)
        {
            _search.Focus();
            if (selectAll) _search.SelectAll();
        }

        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.Down: MoveSelection(1); e.Handled = true; break;
                    case Key.Up: MoveSelection(-1); e.Handled = true; break;
                    // Ctrl+Space toggles the highlighted row's check. Plain Space does not match,
                    // so it reaches the box as typed text.
                    case Key.Space when Keyboard.Modifiers == ModifierKeys.Control && HighlightedRow != null:
                        SetRowChecked(HighlightedRow, !_checked.Contains(HighlightedRow)); e.Handled = true; break;
                    // Handled keys are marked so the text box does not also act on them, for
                    // example Up and Down moving the caret.
                    case Key.Enter: ConfirmRequested?.Invoke(); e.Handled = true; break;
                    case Key.Escape: CancelRequested?.Invoke(); e.Handled = true; break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the host's handlers or from selection go to UnexpectedFailure
                // with this method's name instead of escaping the key event. With no subscriber
                // they are dropped.
                UnexpectedFailure?.Invoke(ex, nameof(OnSearchKeyDown));
            }
        }
    }
}
