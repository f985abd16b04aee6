/*
 * Lays out a right-to-left WPF panel with three parts: a wrap row of labelled item, store, cost,
 * warranty, sample and count fields plus a generate button, a bottom bar with save, close and a
 * status line, and the serials box filling the rest. Button clicks, item selection changes and
 * serial edits become parameterless events. The host reads and writes field text through the
 * properties, fills the two combo boxes through the Set…Source methods, and reports back with
 * ShowStatus and ShowFieldError. The panel itself validates and stores nothing.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using App.Transfers.Views;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Serial balancing surface hosted by FrmSerialBalancing: item and store, cost and warranty,
    /// a sequence generator and the serial numbers one per line; the form does the work.
    /// </summary>
    internal sealed class ItemIntakePanel : UserControl
    {
        private readonly ComboBox _item = new ComboBox { Margin = new Thickness(4), MinWidth = 260, IsEditable = true };
        private readonly ComboBox _store = new ComboBox { Margin = new Thickness(4), MinWidth = 180 };
        private readonly TextBox _cost = new TextBox { Margin = new Thickness(4), MinWidth = 100 };
        private readonly TextBox _warranty = new TextBox { Margin = new Thickness(4), MinWidth = 60 };
        private readonly TextBox _sample = new TextBox { Margin = new Thickness(4), MinWidth = 140 };
        private readonly TextBox _count = new TextBox { Margin = new Thickness(4), MinWidth = 60 };
        private readonly TextBox _serials = new TextBox { Margin = new Thickness(4), AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap };

        public event Action SaveRequested;
        public event Action CloseRequested;
        public event Action GenerateRequested;
        public event Action ItemChanged;
        public event Action SerialsChanged;

        public ItemIntakePanel()
        {
            // Mirrors the whole layout, so the Dock.Left button stack ends up on the visual right
            // and each label sits to the right of its field.
            FlowDirection = FlowDirection.RightToLeft;
            var generate = new Button { Content = "توليد", Margin = new Thickness(4), MinWidth = 80 };
            var save = new Button { Content = "حفظ", Margin = new Thickness(4), MinWidth = 80 };
            var close = new Button { Content = "إغلاق", Margin = new Thickness(4), MinWidth = 80 };
            generate.Click += (s, e) => GenerateRequested?.Invoke();
            save.Click += (s, e) => SaveRequested?.Invoke();
            close.Click += (s, e) => CloseRequested?.Invoke();
            _item.SelectionChanged += (s, e) => ItemChanged?.Invoke();
            _serials.TextChanged += (s, e) => SerialsChanged?.Invoke();

            var top = new WrapPanel();
            foreach (var pair in new (string, FrameworkElement)[] { ("الصنف", _item), ("المخزن", _store), ("التكلفة", _cost), ("الضمان (شهور)", _warranty), ("عينة", _sample), ("العدد", _count) })
            {
                top.Children.Add(new TextBlock { Text = pair.Item1, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center });
                top.Children.Add(pair.Item2);
            }
            top.Children.Add(generate);
            var bottom = new DockPanel();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(save);
            buttons.Children.Add(close);
            DockPanel.SetDock(buttons, Dock.Left);
            bottom.Children.Add(buttons);
            // _status is added last and undocked, so it takes the rest of the bottom bar beside
            // the buttons.
            bottom.Children.Add(_status);
            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(top);
            root.Children.Add(bottom);
            // _serials must stay the last child, because a DockPanel's last child fills the
            // remaining space; added earlier, it would dock instead of fill.
            root.Children.Add(_serials);
            Content = root;
        }

        /// <summary>
        /// Read-only, so only the user picks the item. With a DataView source it yields the first
        /// column's value, otherwise the selected item itself.
        /// </summary>
        public object ItemValue => _item.SelectedValue;
        public object StoreValue { get => _store.SelectedValue; set => _store.SelectedValue = value; }
        public string CostText { get => _cost.Text; set => _cost.Text = value; }
        public string WarrantyText { get => _warranty.Text; set => _warranty.Text = value; }
        public string SequenceSample { get => _sample.Text; set => _sample.Text = value; }
        public string SequenceCountText { get => _count.Text; set => _count.Text = value; }
        public string SerialsText { get => _serials.Text; set => _serials.Text = value; }

        public void SetItemSource(IEnumerable items) => Bind(_item, items);
        public void SetStoreSource(IEnumerable items) => Bind(_store, items);
        /// <summary>
        /// Disabling the panel disables every child control, so no button can be clicked while the
        /// host is busy.
        /// </summary>
        public void SetBusy(bool busy) => IsEnabled = !busy;
        public void FocusItem() => _item.Focus();

        public void ShowStatus(string message, bool isWarning)
        {
            _status.Text = message ?? string.Empty;
            _status.Foreground = isWarning ? System.Windows.Media.Brushes.DarkRed : System.Windows.Media.Brushes.DarkGreen;
        }

        public void ShowFieldError(ImportTarget field, string message)
        {
            // The array order fixes the mapping: the field's integer value must be 0..6 for item,
            // store, cost, warranty, sample, count and serials, and any other value throws
            // IndexOutOfRangeException. Nothing in the panel clears the tooltip afterwards.
            FrameworkElement[] byField = { _item, _store, _cost, _warranty, _sample, _count, _serials };
            FrameworkElement target = byField[(int)field];
            target.ToolTip = message;
            target.Focus();
        }

        private static void Bind(ComboBox box, IEnumerable items)
        {
            box.ItemsSource = items;
            // Only a DataView with at least two columns sets the paths: column 0 becomes the
            // selected value and column 1 the shown text. Other sources, or a single-column view,
            // leave the paths as they were.
            if (items is DataView view && view.Table.Columns.Count > 1)
            {
                box.SelectedValuePath = view.Table.Columns[0].ColumnName;
                box.DisplayMemberPath = view.Table.Columns[1].ColumnName;
            }
        }
    }
}
