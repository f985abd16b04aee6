/*
 * Builds a search box with a dropdown button that filters an account list by code or name and
 * shows the matches in a popup list. The user commits a match with Enter or a double-click. Typing
 * clears SelectedAccount and refilters the list. A commit goes through SetSelected, which writes
 * the display text under a guard flag and then raises SelectionCommitted. SetSource replaces the
 * rows and refilters them with the current text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>Search-as-you-type account picker for statement dialogs.</summary>
    public sealed class AccountStatementAccountPicker : Grid
    {
        private readonly TextBox _search;
        private readonly ListBox _results;
        private readonly Popup _popup;
        /// <summary>
        /// While true, Search_TextChanged ignores text changes, so SetSelected's own text write
        /// does not reset SelectedAccount to null or reopen the popup.
        /// </summary>
        private bool _settingText;
        private IReadOnlyList<AccountStatementAccountDto> _source = new List<AccountStatementAccountDto>();

        /// <summary>
        /// Becomes null as soon as the user edits the text; only SetSelected assigns it.
        /// </summary>
        public AccountStatementAccountDto SelectedAccount { get; private set; }
        public event EventHandler SelectionCommitted;

        public AccountStatementAccountPicker()
        {
            FlowDirection = FlowDirection.LeftToRight;
            var shell = new Grid { Background = Brushes.White };
            // Column 0 (36 units) holds the dropdown button and column 1 gives the rest of the
            // width to the search box.
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _search = new TextBox
            {
                Height = 38,
                Padding = new Thickness(10, 7, 10, 7),
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                TextAlignment = TextAlignment.Left,
                FlowDirection = FlowDirection.RightToLeft,
                ToolTip = "ابحث بالاسم أو الكود ثم اختر من النتائج"
            };
            _search.TextChanged += Search_TextChanged;
            _search.PreviewKeyDown += Search_PreviewKeyDown;
            Grid.SetColumn(_search, 1);
            shell.Children.Add(_search);
            // Not focusable, so clicking it does not take keyboard focus away from the search box.
            var dropdown = new Button
            {
                Content = "⌄",
                Width = 34,
                Height = 34,
                Margin = new Thickness(1),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = FormKit.TextBrush(),
                FontSize = 18,
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false,
                ToolTip = "عرض كل الحسابات الصالحة"
            };
            Grid.SetColumn(dropdown, 0);
            shell.Children.Add(dropdown);

            Children.Add(new Border
            {
                Height = 38,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = shell
            });

            // DisplayMemberPath shows each row's Display text, which is the same text SetSelected
            // puts into the search box.
            _results = new ListBox { MinWidth = 440, MaxHeight = 300, Background = Brushes.White, BorderThickness = new Thickness(0), DisplayMemberPath = "Display", FontFamily = FormKit.UiFont(), FlowDirection = FlowDirection.RightToLeft };
            _results.MouseDoubleClick += Results_MouseDoubleClick;
            _popup = new Popup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = new Border { Background = Brushes.White, BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(3), Child = _results }
            };
            dropdown.Click += Dropdown_Click;
        }

        public void SetSource(IReadOnlyList<AccountStatementAccountDto> source)
        {
            // A null source is treated as an empty list, and the current text is reapplied so the
            // results match the new rows right away.
            _source = source ?? new List<AccountStatementAccountDto>();
            Filter(_search.Text);
        }

        public void SetSelected(AccountStatementAccountDto account)
        {
            SelectedAccount = account;
            _settingText = true;
            _search.Text = account?.Display ?? string.Empty;
            _search.CaretIndex = _search.Text.Length;
            _settingText = false;
            _popup.IsOpen = false;
        }

        public void FocusSearch()
        {
            _search.Focus();
            _search.CaretIndex = _search.Text.Length;
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_settingText)
                return;
            SelectedAccount = null;
            Filter(_search.Text);
            // The popup opens only when there are matches and the box has keyboard focus, so text
            // changes made while the box is unfocused do not pop it open.
            _popup.IsOpen = _results.Items.Count > 0 && _search.IsKeyboardFocused;
        }

        private void Filter(string text)
        {
            // Whitespace-only text counts as empty, so the whole source is listed, up to the cap.
            var term = (text ?? string.Empty).Trim();
            IEnumerable<AccountStatementAccountDto> rows = _source;
            if (term.Length > 0)
                rows = rows.Where(x => Contains(x.Code, term) || Contains(x.Name, term));
            // The result is capped at 80 rows in source order; for example, 200 matches show only
            // the first 80.
            _results.ItemsSource = rows.Take(80).ToList();
            if (_results.Items.Count > 0)
                _results.SelectedIndex = 0;
        }

        private void Dropdown_Click(object sender, RoutedEventArgs e)
        {
            Filter(string.Empty);
            // The popup is at least 440 units wide, or as wide as the picker if that is wider.
            _popup.Width = Math.Max(440, ActualWidth);
            _popup.IsOpen = _results.Items.Count > 0;
            _search.Focus();
            _search.CaretIndex = _search.Text.Length;
        }

        private void Search_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // The popup opens even when the list is empty.
                _popup.IsOpen = true;
                if (_results.Items.Count > 0)
                {
                    var delta = e.Key == Key.Down ? 1 : -1;
                    // The new index is clamped to the list bounds: Up at row 0 stays at row 0,
                    // Down on the last row stays put, and Up from no selection (-1) gives -2,
                    // which is clamped to 0.
                    _results.SelectedIndex = Math.Max(0, Math.Min(_results.Items.Count - 1, _results.SelectedIndex + delta));
                    _results.ScrollIntoView(_results.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                CommitSelection();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _popup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void CommitSelection()
        {
            // With no selected row, Enter and double-click do nothing and the popup keeps its
            // state.
            if (!(_results.SelectedItem is AccountStatementAccountDto account))
                return;
            SetSelected(account);
            SelectionCommitted?.Invoke(this, EventArgs.Empty);
        }

        private static bool Contains(string value, string term)
        {
            // Uses a case-insensitive substring match under the current culture; null or blank
            // codes and names never match.
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void Results_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Commits the list's current selection rather than reading the clicked element.
            CommitSelection();
        }
    }
}
