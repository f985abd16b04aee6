/*
 * Edits a restaurant table record, or fills in a new one, in a modal right-to-left window, and
 * hands back the entered values as a new RestaurantTableInfo in Result. The constructor copies the
 * passed record, or defaults when it is null, into text boxes and a checkbox, then lays them out
 * and wires the buttons. Save runs SaveTable, which checks the name, parses the numbers, builds
 * Result and closes with DialogResult true. Cancel closes with false and leaves Result null. The
 * table ID is captured once and copied unchanged into Result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RalveDor.AppClasses.Restaurant;
using RalveDor.AppForms.WpfNative;
using Localization2;
using MessageBox = RalveDor.MessageBox;

namespace ItemCatalog.Views
{
    internal sealed class TableEditDialog : System.Windows.Window
    {
        private readonly int _tableId;
        public RestaurantTableInfo Result { get; private set; }
        private readonly System.Windows.Controls.TextBox _name = Input();
        private readonly System.Windows.Controls.TextBox _zone = Input();
        private readonly System.Windows.Controls.TextBox _seats = Input();
        private readonly System.Windows.Controls.TextBox _sort = Input();
        private readonly System.Windows.Controls.TextBox _notes = Input();
        private readonly System.Windows.Controls.CheckBox _active = FormKit.Check(UiStrings.cTr());

        public TableEditDialog(RestaurantTableInfo ex)
        {
            // Becomes 0 when ex is null or carries no ID. The title then picks its text by whether
            // the ID is above 0.
            _tableId = ex?.TableID ?? 0;
            Title = _tableId > 0 ? UiStrings.igR() : UiStrings.iHI();
            Width = 400; SizeToContent = System.Windows.SizeToContent.Height;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = System.Windows.Media.Brushes.White; ShowInTaskbar = false;
            System.Windows.Documents.TextElement.SetFontFamily(this, FormKit.UiFont());
            _name.Text = ex?.TableName ?? UiStrings.EmptyValueText(); _zone.Text = ex?.Zone ?? UiStrings.EmptyValueText();
            // When ex is null, seats default to 4, sort order to 0 and the active box to checked.
            _seats.Text = (ex?.Seats ?? 4).ToString(); _sort.Text = (ex?.SortOrder ?? 0).ToString();
            _notes.Text = ex?.Notes ?? UiStrings.EmptyValueText(); _active.IsChecked = ex?.IsActive ?? true;
            var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
            root.Children.Add(Caption(UiStrings.iHi())); root.Children.Add(_name);
            root.Children.Add(Caption(UiStrings.iHJ(), 12)); root.Children.Add(_zone);
            // Two equal star columns separated by a fixed 12-unit gutter column; seats goes in
            // column 0 and sort order in column 2, leaving column 1 empty.
            var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(12) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            var sc = new System.Windows.Controls.StackPanel(); sc.Children.Add(Caption(UiStrings.iHj())); sc.Children.Add(_seats);
            System.Windows.Controls.Grid.SetColumn(sc, 0); grid.Children.Add(sc);
            var so = new System.Windows.Controls.StackPanel(); so.Children.Add(Caption(UiStrings.Hcg())); so.Children.Add(_sort);
            System.Windows.Controls.Grid.SetColumn(so, 2); grid.Children.Add(so);
            root.Children.Add(grid);
            root.Children.Add(Caption(UiStrings.Ha(), 12)); root.Children.Add(_notes);
            _active.Margin = new System.Windows.Thickness(0, 12, 0, 0); root.Children.Add(_active);
            var btnPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 18, 0, 0) };
            var cancel = FormKit.OutlineActionButton(UiStrings.aI(), 92, false);
            cancel.Click += (s, e) => { DialogResult = false; Close(); };
            var save = FormKit.ActionButton(UiStrings.HW(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 100);
            save.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            save.Click += (s, e) => SaveTable();
            btnPanel.Children.Add(cancel); btnPanel.Children.Add(save); root.Children.Add(btnPanel);
            Content = root;
            Loaded += (s, e) => { _name.Focus(); _name.SelectAll(); };
        }

        private void SaveTable()
        {
            // A blank or whitespace-only name shows a warning and returns before Result is set, so
            // the dialog stays open for correction.
            if (string.IsNullOrWhiteSpace(_name.Text)) { RalveDor.MessageBox.Show(UiStrings.iHK(), UiStrings.iHk(), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // A failed parse leaves the out value at 0, so unreadable seat or sort text is treated
            // as 0 before the clamping below.
            int.TryParse((_seats.Text ?? UiStrings.EmptyValueText()).Trim(), out int seats);
            int.TryParse((_sort.Text ?? UiStrings.EmptyValueText()).Trim(), out int sort);
            // Seats is clamped to at least 1, so "0", "-2" or "abc" all give 1. SortOrder is not
            // clamped: "-5" stays -5 and unreadable text gives 0. IsActive is true only when the
            // checkbox is checked; an indeterminate (null) state counts as false.
            Result = new RestaurantTableInfo { TableID = _tableId, TableName = _name.Text.Trim(), Zone = (_zone.Text ?? UiStrings.EmptyValueText()).Trim(), Seats = Math.Max(1, seats), SortOrder = sort, Notes = (_notes.Text ?? UiStrings.EmptyValueText()).Trim(), IsActive = _active.IsChecked == true };
            DialogResult = true; Close();
        }

        private static System.Windows.Controls.TextBox Input() => new System.Windows.Controls.TextBox { FontSize = 14, Padding = new System.Windows.Thickness(8, 6, 8, 6) };
        /// <summary>
        /// The m parameter sets the caption's top margin; captions that start a new section pass 12
        /// to space them from the field above.
        /// </summary>
        private static System.Windows.Controls.TextBlock Caption(string t, double m = 0) => new System.Windows.Controls.TextBlock { Text = t, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = FormKit.MutedBrush(), Margin = new System.Windows.Thickness(0, m, 0, 4) };
    }
}
