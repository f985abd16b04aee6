/*
 * Provides a type-ahead account selector: a text box that filters a caller-supplied option list
 * into a popup ListBox and commits one option as the selection. SetOptions stores the options and
 * a preferred code prefix, and SetSelectedById or Clear set the selection and the box text without
 * raising SelectionChanged. Typing clears the selection and refilters the list. Arrow keys open
 * the popup and move the highlight, while Return or a click commits the highlighted row and raises
 * SelectionChanged. The popup closes on commit, on Escape, or once keyboard focus has left the
 * box, and the _suppress flag keeps text set by code from being treated as typing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Derives from Grid only to host the text box; the popup is not a grid child and is positioned
    /// under the box through PlacementTarget.
    /// </summary>
    public sealed class MelroliaAccountPicker : Grid
    {
        private readonly TextBox _box;
        private readonly Popup _popup;
        private readonly ListBox _list;

        public event Action SelectionChanged;

        /// <summary>
        /// Filtering always starts from this full list, and a committed selection is always one of
        /// its elements.
        /// </summary>
        private List<AccountPickerOption> _all = new List<AccountPickerOption>();
        /// <summary>
        /// RefreshList reads this trimmed prefix, so SetOptions needs to run before the popup first
        /// opens.
        /// </summary>
        private string _preferPrefix;
        /// <summary>
        /// Null means nothing is committed, and SelectedId then reads 0.
        /// </summary>
        private AccountPickerOption _selected;
        /// <summary>
        /// Set only around UpdateBoxText, so the TextChanged that follows is not taken as user
        /// typing.
        /// </summary>
        private bool _suppress;

        public MelroliaAccountPicker()
        {
            _box = new TextBox
            {
                Height = 38,
                Padding = new Thickness(10, 7, 10, 7),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                TextAlignment = TextAlignment.Left,
                ToolTip = Localization2.UiStrings.Erf()
            };
            Children.Add(_box);

            // The list and its items are not focusable, so keyboard focus stays in the text box
            // while the user arrows through rows.
            _list = new ListBox
            {
                MaxHeight = 250,
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Focusable = false
            };
            _list.ItemTemplate = BuildItemTemplate();
            _list.ItemContainerStyle = new Style(typeof(ListBoxItem)) { Setters = { new Setter(FocusableProperty, false) } };

            var holder = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(4),
                Child = _list,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.15, Color = Color.FromRgb(15, 23, 42) }
            };

            // With StaysOpen true the popup does not close on outside clicks; it closes only
            // through Escape, a commit or the focus-loss check.
            _popup = new Popup
            {
                PlacementTarget = _box,
                Placement = PlacementMode.Bottom,
                StaysOpen = true,
                Focusable = false,
                AllowsTransparency = true,
                Child = holder
            };

            _box.TextChanged += OnBoxTextChanged;
            _box.GotKeyboardFocus += OnBoxGotFocus;
            _box.PreviewKeyDown += OnBoxKeyDown;
            _box.LostKeyboardFocus += OnBoxLostFocus;
            _list.PreviewMouseLeftButtonUp += OnListClick;
        }

        /// <summary>
        /// Builds each row as a horizontal pair: a bold, left-to-right code column at least 78
        /// wide, then the name, bound to the paths from awS() and gN().
        /// </summary>
        private static DataTemplate BuildItemTemplate()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(MarginProperty, new Thickness(4, 3, 4, 3));

            var code = new FrameworkElementFactory(typeof(TextBlock));
            code.SetBinding(TextBlock.TextProperty, new Binding(Localization2.UiStrings.awS()));
            code.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            code.SetValue(TextBlock.ForegroundProperty, FormKit.PrimaryBrush());
            code.SetValue(MinWidthProperty, 78.0);
            code.SetValue(FlowDirectionProperty, FlowDirection.LeftToRight);
            code.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
            panel.AppendChild(code);

            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding(Localization2.UiStrings.gN()));
            name.SetValue(TextBlock.ForegroundProperty, FormKit.TextBrush());
            name.SetValue(MarginProperty, new Thickness(10, 0, 0, 0));
            panel.AppendChild(name);

            return new DataTemplate { VisualTree = panel };
        }

        /// <summary>
        /// A null list becomes empty. The current selection is kept and is not checked against the
        /// new options.
        /// </summary>
        public void SetOptions(List<AccountPickerOption> options, string preferPrefix = null)
        {
            _all = options ?? new List<AccountPickerOption>();
            _preferPrefix = (preferPrefix ?? Localization2.UiStrings.EmptyValueText()).Trim();
        }

        /// <summary>
        /// An id not in the list leaves nothing selected, so the box shows the empty-value text;
        /// SelectionChanged is not raised.
        /// </summary>
        public void SetSelectedById(int accountId)
        {
            _selected = _all.FirstOrDefault(o => o.Id == accountId);
            UpdateBoxText();
        }

        public int SelectedId => _selected?.Id ?? 0;

        public string SelectedCode => _selected?.Code ?? Localization2.UiStrings.EmptyValueText();

        public void Clear()
        {
            _selected = null;
            UpdateBoxText();
        }

        /// <summary>
        /// Setting Text fires OnBoxTextChanged at once, which would clear the selection just shown,
        /// so _suppress brackets the assignment.
        /// </summary>
        private void UpdateBoxText()
        {
            _suppress = true;
            _box.Text = _selected == null ? Localization2.UiStrings.EmptyValueText() : _selected.Code + Localization2.UiStrings.PayTypeSeparator() + _selected.Name;
            _suppress = false;
        }

        /// <summary>
        /// With blank filter text, rows are limited to codes starting with the preferred prefix
        /// when one is set, and otherwise all options are shown. With text, a row matches when its
        /// code starts with it (case-sensitive) or its name contains it (case-insensitive). For
        /// example, filter "12" keeps codes 120 and 1215 and any name containing 12, but not code
        /// 312. Results are ordered by code, capped at 120 rows, and the first row is highlighted.
        /// </summary>
        private void RefreshList(string filter)
        {
            var query = (filter ?? Localization2.UiStrings.EmptyValueText()).Trim();
            IEnumerable<AccountPickerOption> data = _all;
            if (query.Length == 0)
            {
                if (_preferPrefix.Length > 0) data = _all.Where(o => (o.Code ?? Localization2.UiStrings.EmptyValueText()).StartsWith(_preferPrefix, StringComparison.Ordinal));
            }
            else
            {
                data = _all.Where(o => (o.Code ?? Localization2.UiStrings.EmptyValueText()).StartsWith(query, StringComparison.Ordinal) || (o.Name ?? Localization2.UiStrings.EmptyValueText()).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            _list.ItemsSource = data.OrderBy(o => o.Code, StringComparer.Ordinal).Take(120).ToList();
            if (_list.Items.Count > 0)
                _list.SelectedIndex = 0;
        }

        /// <summary>
        /// Up and Down open the popup if needed and then move the highlight by one, clamped to the
        /// list ends (Up on row 0 stays on row 0). They are always handled, so the text box never
        /// sees them. Return is consumed only while the popup is open and otherwise passes on.
        /// Escape closes the popup and rewrites the box from the current selection, dropping any
        /// typed filter text.
        /// </summary>
        private void OnBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                if (!_popup.IsOpen)
                {
                    RefreshList(_box.Text);
                    _popup.IsOpen = true;
                    // The popup follows the box width but never gets narrower than 260.
                    _popup.Width = Math.Max(260, _box.ActualWidth);
                }

                if (_list.Items.Count > 0)
                {
                    int index = _list.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                    if (index < 0) index = 0;
                    if (index > _list.Items.Count - 1) index = _list.Items.Count - 1;
                    _list.SelectedIndex = index;
                    _list.ScrollIntoView(_list.SelectedItem);
                }

                e.Handled = true;
                return;
            }

            if (e.Key == Key.Return)
            {
                if (_popup.IsOpen)
                {
                    CommitHighlightedSelection();
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.Escape)
            {
                _popup.IsOpen = false;
                UpdateBoxText();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Commits the highlighted row, or the first row when none is highlighted; with an empty
        /// list nothing changes. Focus returns to the box with the caret at the end, and
        /// SelectionChanged is raised only from here.
        /// </summary>
        private void CommitHighlightedSelection()
        {
            var item = _list.SelectedItem as AccountPickerOption;
            if (item == null && _list.Items.Count > 0)
                item = _list.Items[0] as AccountPickerOption;
            if (item == null) return;

            _selected = item;
            _popup.IsOpen = false;
            UpdateBoxText();
            _box.CaretIndex = _box.Text.Length;
            _box.Focus();
            SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Any user edit invalidates the committed choice, so SelectedId reads 0 until a row is
        /// committed again.
        /// </summary>
        private void OnBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppress) return;
            _selected = null;
            RefreshList(_box.Text);
            _popup.IsOpen = true;
            _popup.Width = Math.Max(260, _box.ActualWidth);
        }

        private void OnBoxGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selecting all text on focus lets the next keystroke replace the shown code and name
            // with a fresh filter.
            _box.SelectAll();
        }

        private void OnBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Closing is deferred at Input priority so the check sees where focus ended up; if
            // focus is back in the box, the popup stays open.
            Dispatcher.BeginInvoke(new Action(ClosePopupAfterFocusMove), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void ClosePopupAfterFocusMove()
        {
            if (_box == null || _popup == null)
                return;
            if (_box.IsKeyboardFocusWithin)
                return;
            _popup.IsOpen = false;
            // Without a committed selection, leftover filter text is replaced so the box does not
            // keep showing an uncommitted filter.
            if (_selected == null)
                UpdateBoxText();
        }

        private void OnListClick(object sender, MouseButtonEventArgs e)
        {
            // Maps the clicked visual to its row. A click on empty list space commits the current
            // highlight; a click on the scrollbar does not.
            if (Reports.ReportShell.FindAncestor<ScrollBar>(e.OriginalSource as DependencyObject) != null)
                return;
            // A null container, such as a click on empty list space, leaves the existing highlight
            // to be committed.
            var item = ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null)
                _list.SelectedItem = item.DataContext;
            CommitHighlightedSelection();
        }
    }
}
