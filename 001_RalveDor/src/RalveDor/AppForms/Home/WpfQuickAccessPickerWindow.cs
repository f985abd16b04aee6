/*
 * Builds a modal picker of quick-access shortcuts. The constructor puts the offered definitions in
 * order with the saved keys first, turns each one into a check box tagged with its key, and stacks
 * the list above the move and dialog buttons. The check boxes in the list are the only state. The
 * up and down buttons reorder them in place, and OK reads the checked ones, in their current list
 * order, into SelectedKeys before closing with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.Home.Modern;

namespace RalveDor.AppForms.Home
{
    /// <summary>
    /// The WPF quick-access picker the home views open: the offered shortcuts with a check each,
    /// the chosen ones first in their order, up and down to reorder, OK to accept. Like
    /// FrmQuickAccessPicker it keeps at most five.
    /// </summary>
    public sealed class WpfQuickAccessPickerWindow : Window, IDisposable
    {
        private const int MaxQuick = 5;
        private readonly ListBox _list = new ListBox { MinHeight = 320, BorderBrush = ModernShellTheme.Line };

        /// <summary>Set only on OK; stays null after a cancel.</summary>
        public List<string> SelectedKeys { get; private set; }

        public WpfQuickAccessPickerWindow(List<FrmHomeTab.QuickActionDef> all, List<string> currentKeys)
        {
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = ModernShellTheme.UiFont;
            Title = nameof(WpfQuickAccessPickerWindow);

            List<FrmHomeTab.QuickActionDef> offered = FrmQuickAccessPopup.NormalizeActions(all ?? new List<FrmHomeTab.QuickActionDef>());
            // Saved keys with no offered definition are dropped by the null filter below, so they
            // neither appear nor survive an OK. A key saved twice resolves to the same definition
            // object, and Distinct keeps a single box for it.
            List<string> current = currentKeys ?? new List<string>();
            // Chosen shortcuts first, in their saved order, then the rest in catalog order.
            IEnumerable<FrmHomeTab.QuickActionDef> ordered = current
                .Select(k => offered.FirstOrDefault(d => string.Equals(d.Key, k, StringComparison.OrdinalIgnoreCase)))
                .Where(d => d != null)
                .Distinct()
                .Concat(offered.Where(d => !current.Contains(d.Key, StringComparer.OrdinalIgnoreCase)));
            foreach (FrmHomeTab.QuickActionDef def in ordered)
            {
                CheckBox box = new CheckBox
                {
                    Content = def.Caption ?? def.Key, Tag = def.Key, Margin = new Thickness(4),
                    IsChecked = current.Contains(def.Key, StringComparer.OrdinalIgnoreCase)
                };
                // Checking a sixth box raises the count to six, above MaxQuick, so the handler
                // unchecks it again. The initializer sets IsChecked before this handler is
                // attached, so the cap applies to the user's clicks and not to the initial ticks.
                box.Checked += (s, e) => { if (CheckedBoxes().Count() > MaxQuick) box.IsChecked = false; };
                _list.Items.Add(box);
            }

            Button up = ModernShellTheme.GhostButton(string.Empty, ModernShellTheme.Glyphs.ChevronUp);
            Button down = ModernShellTheme.GhostButton(string.Empty, ModernShellTheme.Glyphs.ChevronDown);
            Button ok = ModernShellTheme.PrimaryButton(nameof(ok));
            Button cancel = ModernShellTheme.SecondaryButton(nameof(cancel));
            up.Click += (s, e) => Move(-1);
            down.Click += (s, e) => Move(1);
            ok.Click += (s, e) =>
            {
                // CheckedBoxes walks the items in their displayed order, so the moves made with up
                // and down decide the saved order.
                SelectedKeys = CheckedBoxes().Select(b => (string)b.Tag).ToList();
                DialogResult = true;
            };
            cancel.Click += (s, e) => DialogResult = false;

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            foreach (Button b in new[] { up, down, ok, cancel })
            {
                b.Margin = new Thickness(0, 0, 8, 0);
                buttons.Children.Add(b);
            }
            StackPanel root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(_list);
            root.Children.Add(buttons);
            Content = root;
        }

        private IEnumerable<CheckBox> CheckedBoxes()
        {
            return _list.Items.OfType<CheckBox>().Where(b => b.IsChecked == true);
        }

        /// <summary>
        /// Moves the selected item one step. With index 2 selected, a delta of -1 removes it and
        /// reinserts it at 1. With nothing selected, or with the item already at the top or bottom
        /// edge, it does nothing. Reselecting the moved item lets repeated clicks keep moving it.
        /// </summary>
        private void Move(int delta)
        {
            int at = _list.SelectedIndex;
            int to = at + delta;
            if (at < 0 || to < 0 || to >= _list.Items.Count) return;
            object item = _list.Items[at];
            _list.Items.RemoveAt(at);
            _list.Items.Insert(to, item);
            _list.SelectedIndex = to;
        }

        public void Dispose()
        {
        }
    }
}
