/*
 * Shows a right-to-left screen with a title, a message strip, a button row and a read-only list
 * that builds its own columns. Reload fills the list from a loader that the subclass supplies and
 * shows any loader error in the strip.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// The plainest screen a host can embed when the first commit lacks its surface: a title, a
    /// message strip, a button row and a read-only grid of what the screen's own service lists.
    /// </summary>
    public class PlainListSurface : Grid
    {
        private readonly Func<object> _load;
        private readonly StackPanel _buttons;

        /// <summary>
        /// Only subclasses can construct this. The loader is stored here and first called by
        /// Reload, which catches and shows the failure even when the loader is null.
        /// </summary>
        protected PlainListSurface(string title, Func<object> load)
        {
            _load = load;
            FlowDirection = FlowDirection.RightToLeft;
            Margin = new Thickness(12);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Rows 0 to 2 size to their content and row 3 takes the remaining height, so only the
            // list grows with the window. The header is never given a row, so it stays in row 0 by
            // default.
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            TextBlock header = FormKit.SectionTitle(title);
            Children.Add(header);
            // The Toast property initializer runs before this constructor body, so Root already
            // exists here.
            SetRow(Toast.Root, 1);
            Children.Add(Toast.Root);
            _buttons = FormKit.ButtonRow();
            SetRow(_buttons, 2);
            Children.Add(_buttons);
            ListGrid = FormKit.MakeGrid();
            ListGrid.AutoGenerateColumns = true;
            ListGrid.IsReadOnly = true;
            SetRow(ListGrid, 3);
            Children.Add(ListGrid);
            AddButton(MyStr.s("تحديث", "Refresh"), Reload);
        }

        protected DataGrid ListGrid { get; }
        public object SelectedItem => ListGrid.SelectedItem;
        protected FormKit.Toast Toast { get; } = new FormKit.Toast();

        public virtual void InitializeSurface() => Reload();

        public void Reload()
        {
            try
            {
                object rows = _load();
                // DataTable does not implement IEnumerable, so its DefaultView is bound instead.
                // Any other result that is not IEnumerable, null included, becomes null and
                // empties the grid.
                ListGrid.ItemsSource = rows is DataTable table ? table.DefaultView : rows as IEnumerable;
            }
            catch (Exception ex)
            {
                // A failure leaves the previous rows in place.
                Toast.Show(ex.Message, false);
            }
        }

        protected Button AddButton(string text, Action click)
        {
            Button button = FormKit.SecondaryButton(text, 110);
            button.Margin = new Thickness(0, 0, 8, 8);
            button.Click += (s, e) => click();
            _buttons.Children.Add(button);
            return button;
        }
    }
}
