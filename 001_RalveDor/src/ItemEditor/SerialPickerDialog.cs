/*
 * Lets the user pick the serial numbers of one invoice line and, once the count fits, hands them
 * back in Result. Receive mode shows a multi-line box with one typed serial per line. Any other
 * mode shows a multi-select list built from given options or from the store's available serials,
 * with the current serials pre-selected. The host listens to Accepted and Cancelled, and can call
 * QueueInitialFocus after showing the control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalveDor.AppClasses.Items;
using RalveDor.AppForms.Invoice;

namespace ItemEditor
{
    /// <summary>
    /// Serial numbers of one invoice line: typed one per line when receiving, checked from the
    /// store's available serials when issuing (MelroliaSerialService).
    /// </summary>
    public sealed class SerialPickerDialog : UserControl
    {
        /// <summary>
        /// A required count of 0 or less turns off the count check in Accept, so any number of
        /// serials, including none, is accepted.
        /// </summary>
        private readonly int _requiredCount;
        private readonly InvoiceSerialPickerMode _mode;
        private readonly TextBox _typed = new TextBox { AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly ListBox _available = new ListBox { SelectionMode = SelectionMode.Multiple };

        public event EventHandler Accepted;
        public event EventHandler Cancelled;

        /// <summary>
        /// Starts as an empty list and is replaced only when Accept passes the count check. After
        /// Cancelled it still holds its earlier value.
        /// </summary>
        public List<InvoiceSerialSelection> Result { get; private set; } = new List<InvoiceSerialSelection>();

        public SerialPickerDialog(int itemUnitId, int storeId, int requiredCount, InvoiceSerialPickerMode mode,
            IEnumerable<InvoiceSerialSelection> current = null, IEnumerable<InvoiceSerialSelection> options = null)
        {
            _requiredCount = requiredCount;
            _mode = mode;
            FlowDirection = FlowDirection.RightToLeft;

            var root = new DockPanel { Margin = new Thickness(10) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            var ok = new Button { Content = Localization2.UiStrings.gzo(), MinWidth = 90, IsDefault = true, Margin = new Thickness(4) };
            var cancel = new Button { Content = Localization2.UiStrings.gzO(), MinWidth = 90, IsCancel = true, Margin = new Thickness(4) };
            ok.Click += (s, e) => Accept();
            cancel.Click += (s, e) => Cancelled?.Invoke(this, EventArgs.Empty);
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            // In Receive mode the current serials pre-fill the box, one SerialNo per line. A null
            // current gives an empty box.
            if (mode == InvoiceSerialPickerMode.Receive)
            {
                _typed.Text = string.Join(Environment.NewLine, (current ?? Enumerable.Empty<InvoiceSerialSelection>()).Select(x => x.SerialNo));
                root.Children.Add(_typed);
            }
            else
            {
                // Given options are used as they are, even an empty list. Only a null options
                // makes the dialog ask MelroliaSerialService for the available serials of this
                // item unit in this store, copying SerialID, SerialNo, UnitCost and LayerID into
                // each choice.
                List<InvoiceSerialSelection> choices = options?.ToList()
                    ?? MelroliaSerialService.GetAvailable(itemUnitId, storeId)
                        .Select(a => new InvoiceSerialSelection { SerialID = a.SerialID, SerialNo = a.SerialNo, UnitCost = a.UnitCost, LayerID = a.LayerID })
                        .ToList();
                // Pre-selection matches current entries to choices by SerialID, not by text. A
                // current serial missing from choices is not shown. The selected objects are the
                // same ones bound as ItemsSource, so Accept returns them with their cost and
                // layer.
                var chosen = new HashSet<long>((current ?? Enumerable.Empty<InvoiceSerialSelection>()).Select(x => x.SerialID));
                _available.DisplayMemberPath = nameof(InvoiceSerialSelection.SerialNo);
                _available.ItemsSource = choices;
                foreach (var c in choices.Where(c => chosen.Contains(c.SerialID)))
                    _available.SelectedItems.Add(c);
                root.Children.Add(_available);
            }
            Content = root;
        }

        public void QueueInitialFocus()
        {
            // Focus is queued at Input priority so it runs after pending layout and loading work.
            // Then the box or list exists on screen when Focus is called.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (_mode == InvoiceSerialPickerMode.Receive) _typed.Focus(); else _available.Focus();
            }));
        }

        private void Accept()
        {
            // Receive splits on both CR and LF and drops empty pieces. For example, "A1\r\n\r\nB2"
            // gives A1 and B2, and a line of only spaces stays in and reaches NormalizeSerials.
            // Typed entries carry only SerialNo and leave SerialID at its default. Issue mode
            // returns the list's selected objects.
            List<InvoiceSerialSelection> picked = _mode == InvoiceSerialPickerMode.Receive
                ? MelroliaSerialService.NormalizeSerials(_typed.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    .Select(s => new InvoiceSerialSelection { SerialNo = s }).ToList()
                : _available.SelectedItems.Cast<InvoiceSerialSelection>().ToList();
            // The count must match exactly. With 3 required and 2 picked, the message reads "2 /
            // 3", the dialog stays open, and Result keeps its earlier value.
            if (_requiredCount > 0 && picked.Count != _requiredCount)
            {
                MessageBox.Show(picked.Count + " / " + _requiredCount, Localization2.UiStrings.gzo());
                return;
            }
            Result = picked;
            Accepted?.Invoke(this, EventArgs.Empty);
        }
    }
}
