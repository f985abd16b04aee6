/*
 * Provides a search box with a dropdown list for choosing one lookup entry from a list the caller
 * supplies. Typing clears the current choice, filters the list by code, name or display text, and
 * opens the popup. Arrow keys move the highlight, and Enter or a double-click commits the
 * highlighted entry and raises SelectionCommitted. SetSelected writes the box text under a guard
 * flag, so that programmatic text never counts as user typing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Sanadat;

public sealed class MultiVoucherAccountPicker : Grid
{
    private readonly TextBox _search;
    private readonly Popup _popup;
    private readonly ListBox _results;
    private IReadOnlyList<MultiVoucherLookupDto> _source = new List<MultiVoucherLookupDto>();
    /// <summary>
    /// While this is true, Search_TextChanged returns at once. Setting the text from code therefore
    /// neither clears SelectedAccount nor re-filters nor reopens the popup.
    /// </summary>
    private bool _settingText;

    /// <summary>
    /// Any user edit resets this to null, so it stays null until a commit or a SetSelected call.
    /// </summary>
    public MultiVoucherLookupDto? SelectedAccount { get; private set; }
    public event EventHandler? SelectionCommitted;

    public MultiVoucherAccountPicker()
    {
        // The grid lays out left to right, which keeps the button in column 0 on the left, while
        // the text box itself is set to right-to-left.
        FlowDirection = FlowDirection.LeftToRight;
        Grid entry = new() { Background = Brushes.White };
        entry.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(36) });
        entry.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
        _search = new TextBox
        {
            Height = 38,
            Padding = new Thickness(10, 7, 10, 7),
            BorderThickness = new Thickness(0),
            Background = Brushes.White,
            TextAlignment = TextAlignment.Left,
            FlowDirection = FlowDirection.RightToLeft,
            ToolTip = global::Localization2.UiStrings.Erf()
        };
        _search.TextChanged += Search_TextChanged;
        _search.PreviewKeyDown += Search_PreviewKeyDown;
        Grid.SetColumn(_search, 1);
        entry.Children.Add(_search);

        // Because the button is not focusable, clicking it leaves keyboard focus in the search
        // box.
        Button btn = new() { Content = global::Localization2.UiStrings.ErG(), Width = 34, Height = 34, Margin = new Thickness(1), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(), FontSize = 18, Cursor = Cursors.Hand, Focusable = false, ToolTip = global::Localization2.UiStrings.Erg() };
        Grid.SetColumn(btn, 0);
        entry.Children.Add(btn);

        Children.Add(new Border { Height = 38, Background = Brushes.White, BorderBrush = global::RalveDor.AppForms.WpfNative.FormKit.LineBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = entry });
        _results = new ListBox
        {
            MinWidth = 420,
            MaxHeight = 280,
            Background = Brushes.White,
            BorderThickness = new Thickness(0),
            DisplayMemberPath = global::Localization2.UiStrings.BXx(),
            FontFamily = global::RalveDor.AppForms.WpfNative.FormKit.UiFont(),
            FlowDirection = FlowDirection.RightToLeft
        };
        _results.MouseDoubleClick += Results_MouseDoubleClick;
        Border popupBorder = new()
        {
            Background = Brushes.White,
            BorderBrush = global::RalveDor.AppForms.WpfNative.FormKit.LineBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(3),
            Child = _results
        };
        // With StaysOpen false, the popup closes on a click outside it. It opens directly below
        // the whole picker.
        _popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = popupBorder };
        btn.Click += Toggle_Click;
    }

    public void SetSource(IReadOnlyList<MultiVoucherLookupDto> source)
    {
        // A null source becomes an empty list. The current text is re-applied so the results match
        // the new data.
        _source = source ?? new List<MultiVoucherLookupDto>();
        Filter(_search.Text);
    }

    public void SetSelected(MultiVoucherLookupDto? account)
    {
        SelectedAccount = account;
        _settingText = true;
        _search.Text = account?.Display ?? string.Empty;
        // This moves the caret to the end of the new text, for example to position 7 for a
        // seven-character display.
        _search.CaretIndex = _search.Text.Length;
        _settingText = false;
        _popup.IsOpen = false;
    }

    public void ClearAndFocus()
    {
        SetSelected(null);
        _search.Focus();
    }

    public void FocusSearch()
    {
        _search.Focus();
        _search.CaretIndex = _search.Text.Length;
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_settingText) return;
        SelectedAccount = null;
        Filter(_search.Text);
        // The popup opens only when there are results and the box has keyboard focus.
        _popup.IsOpen = _results.Items.Count > 0 && _search.IsKeyboardFocused;
    }

    private void Filter(string term)
    {
        // The term is trimmed, so " 12 " becomes "12" and matches code "1120" or any name
        // containing "12". An empty term keeps the whole source, and at most 80 rows are shown.
        var q = (term ?? string.Empty).Trim();
        IEnumerable<MultiVoucherLookupDto> query = _source;
        if (q.Length > 0)
            query = query.Where(x =>
                Contains(x.Code, q) ||
                Contains(x.Name, q) ||
                Contains(x.Display, q));
        _results.ItemsSource = query.Take(80).ToList();
        // The first row is preselected so that Enter commits the top match.
        if (_results.Items.Count > 0) _results.SelectedIndex = 0;
    }

    private void Toggle()
    {
        Filter(string.Empty);
        // The popup is at least 420 wide. A 300-wide picker gets 420, and a 600-wide picker gets
        // 600.
        _popup.Width = Math.Max(420, ActualWidth);
        _popup.IsOpen = _results.Items.Count > 0;
        _search.Focus();
        _search.CaretIndex = _search.Text.Length;
    }

    private void Search_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            // Down opens the popup even when it has no rows. The index stops at the last row: with
            // 3 rows, index 2 stays at 2, and an unselected index of -1 moves to 0.
            _popup.IsOpen = true;
            if (_results.Items.Count > 0)
            {
                _results.SelectedIndex = Math.Min(_results.Items.Count - 1, _results.SelectedIndex + 1);
                _results.ScrollIntoView(_results.SelectedItem);
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            _popup.IsOpen = true;
            if (_results.Items.Count > 0)
            {
                // Up stops at row 0, and an unselected index of -1 also becomes 0.
                _results.SelectedIndex = Math.Max(0, _results.SelectedIndex - 1);
                _results.ScrollIntoView(_results.SelectedItem);
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Return)
        {
            Commit();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            _popup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void Commit()
    {
        var selected = _results.SelectedItem as MultiVoucherLookupDto;
        // When nothing is highlighted and the source holds exactly one entry, that entry is
        // committed.
        if (selected is null && _source.Count == 1) selected = _source[0];
        // With nothing to commit, the selection stays as it is and no event is raised.
        if (selected is null) return;
        SetSelected(selected);
        // The event is raised after SetSelected, so handlers already see the new SelectedAccount
        // and text.
        SelectionCommitted?.Invoke(this, EventArgs.Empty);
    }

    private static bool Contains(string? source, string term)
        => !string.IsNullOrWhiteSpace(source) && source.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;

    private void Results_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Commit();
    private void Toggle_Click(object sender, RoutedEventArgs e) => Toggle();
}
