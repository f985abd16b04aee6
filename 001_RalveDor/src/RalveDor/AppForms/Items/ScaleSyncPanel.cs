/*
 * Acts as a passive view for scale synchronisation. It lays out a command bar, a profile form
 * built from the ScaleProfileField enum, an editable item-links grid and a read-only job log, and
 * turns each button click into an event without doing any work itself. The owner pushes data in
 * through the Set methods and value properties and reads edits back through the getters and
 * SelectedItemRows. One dirty tracker watches the form and the links grid, and the order of the
 * button list fixes how SetCommandStates maps its flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Transfers.Views;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// The scale sync center's surface hosted by FrmScaleSyncCenter: the profile fields, the item
    /// links grid, the job log and the command buttons; every command is raised to the form.
    /// </summary>
    internal sealed class ScaleSyncPanel : UserControl
    {
        /// <summary>
        /// Holds one text box per enum member except the three shown as combo boxes. Lookups of
        /// those three find nothing, so GetFieldText returns null for them and SetFieldText and
        /// ShowFieldError do nothing.
        /// </summary>
        private readonly Dictionary<ScaleProfileField, TextBox> _fields = new Dictionary<ScaleProfileField, TextBox>();
        private readonly ComboBox _profile = new ComboBox { MinWidth = 200, Margin = new Thickness(4) };
        private readonly ComboBox _connection = new ComboBox { Margin = new Thickness(2) };
        private readonly ComboBox _primaryKind = new ComboBox { Margin = new Thickness(2) };
        private readonly ComboBox _secondaryKind = new ComboBox { Margin = new Thickness(2) };
        private readonly CheckBox _isDefault = new CheckBox { Content = "افتراضي", Margin = new Thickness(2) };
        private readonly CheckBox _isActive = new CheckBox { Content = "نشط", Margin = new Thickness(2) };
        private readonly DataGrid _items = new DataGrid { AutoGenerateColumns = true, CanUserAddRows = false, Margin = new Thickness(4) };
        private readonly DataGrid _jobs = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true, Margin = new Thickness(4) };
        private readonly TextBlock _barcode = new TextBlock { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Filled only by AddCommand, in bar order. The close button is not in it, so
        /// SetCommandStates and SetCommandsEnabled never disable closing.
        /// </summary>
        private readonly List<Button> _commands = new List<Button>();
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(6), VerticalAlignment = VerticalAlignment.Center };

        public event Action ProfileChanged;
        public event Action BarcodeLayoutChanged;
        public event Action RefreshRequested;
        public event Action NewProfileRequested;
        public event Action SaveProfileRequested;
        public event Action SaveLinksRequested;
        public event Action TestConnectionRequested;
        public event Action PreviewRequested;
        public event Action SyncSelectedRequested;
        public event Action SyncAllRequested;
        public event Action RetryFailedRequested;
        public event Action ClearScaleRequested;
        public event Action CloseRequested;

        /// <summary>
        /// One tracker covers both the profile form and the links grid.
        /// </summary>
        public MelroliaDirtyTracker Tracker { get; } = new MelroliaDirtyTracker("الميزان");

        public ScaleSyncPanel()
        {
            FlowDirection = FlowDirection.RightToLeft;
            var bar = new WrapPanel();
            bar.Children.Add(_profile);
            // This is index 0 of the command list; the ten AddCommand calls give indexes 0 to 9,
            // with refresh last at index 9.
            AddCommand(bar, "جديد", () => NewProfileRequested?.Invoke());
            AddCommand(bar, "حفظ البروفايل", () => SaveProfileRequested?.Invoke());
            AddCommand(bar, "حفظ الربط", () => SaveLinksRequested?.Invoke());
            AddCommand(bar, "مزامنة المحدد", () => SyncSelectedRequested?.Invoke());
            AddCommand(bar, "مزامنة الكل", () => SyncAllRequested?.Invoke());
            AddCommand(bar, "إعادة الفاشل", () => RetryFailedRequested?.Invoke());
            AddCommand(bar, "اختبار الاتصال", () => TestConnectionRequested?.Invoke());
            AddCommand(bar, "معاينة", () => PreviewRequested?.Invoke());
            AddCommand(bar, "مسح الميزان", () => ClearScaleRequested?.Invoke());
            AddCommand(bar, "تحديث", () => RefreshRequested?.Invoke());
            var close = new Button { Content = "إغلاق", Margin = new Thickness(4), MinWidth = 80 };
            close.Click += (s, e) => CloseRequested?.Invoke();
            bar.Children.Add(close);
            bar.Children.Add(_status);
            // SelectionChanged also fires when code sets ProfileValue or rebinds the list, so the
            // owner sees those as profile changes too.
            _profile.SelectionChanged += (s, e) => ProfileChanged?.Invoke();

            var form = new WrapPanel { Width = 360 };
            // Fields appear in enum value order, with the member name as the label text.
            foreach (ScaleProfileField field in Enum.GetValues(typeof(ScaleProfileField)))
            {
                form.Children.Add(new TextBlock { Text = field.ToString(), Width = 130, Margin = new Thickness(2) });
                // The three combo fields take their enum slot in the form but get no entry in
                // _fields.
                if (field == ScaleProfileField.ConnectionType) { _connection.Width = 200; form.Children.Add(_connection); continue; }
                if (field == ScaleProfileField.PrimaryKind) { _primaryKind.Width = 200; form.Children.Add(_primaryKind); continue; }
                if (field == ScaleProfileField.SecondaryKind) { _secondaryKind.Width = 200; form.Children.Add(_secondaryKind); continue; }
                var box = new TextBox { Width = 200, Margin = new Thickness(2) };
                // Every text change, including one made by SetFieldText, raises
                // BarcodeLayoutChanged.
                box.TextChanged += (s, e) => BarcodeLayoutChanged?.Invoke();
                _fields[field] = box;
                form.Children.Add(box);
            }
            form.Children.Add(_isDefault);
            form.Children.Add(_isActive);
            form.Children.Add(_barcode);

            var right = new DockPanel();
            // The job log docks at the bottom at a fixed height of 160, and the links grid, added
            // last, fills the rest.
            DockPanel.SetDock(_jobs, Dock.Bottom);
            _jobs.Height = 160;
            right.Children.Add(_jobs);
            right.Children.Add(_items);
            var body = new DockPanel();
            // The form is docked with Dock.Right at 360 wide; the right-to-left flow set above
            // makes WPF mirror this layout.
            DockPanel.SetDock(form, Dock.Right);
            body.Children.Add(form);
            body.Children.Add(right);
            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(body);
            Content = root;
            // Runs after the form holds all its children; of the two grids, only the links grid is
            // passed to the tracker.
            Tracker.Attach(form).TrackGrid(_items);
        }

        private void AddCommand(Panel bar, string text, Action raise)
        {
            var b = new Button { Content = text, Margin = new Thickness(4), MinWidth = 80 };
            b.Click += (s, e) => raise();
            _commands.Add(b);
            bar.Children.Add(b);
        }

        public object ProfileValue { get => _profile.SelectedValue; set => _profile.SelectedValue = value; }
        public object ConnectionTypeValue { get => _connection.SelectedValue; set => _connection.SelectedValue = value; }
        public object PrimaryKindValue { get => _primaryKind.SelectedValue; set => _primaryKind.SelectedValue = value; }
        public object SecondaryKindValue { get => _secondaryKind.SelectedValue; set => _secondaryKind.SelectedValue = value; }
        public bool IsDefault { get => _isDefault.IsChecked == true; set => _isDefault.IsChecked = value; }
        public bool IsActive { get => _isActive.IsChecked == true; set => _isActive.IsChecked = value; }
        /// <summary>
        /// ToList copies the selection, so the result does not change if the user selects other
        /// rows afterwards.
        /// </summary>
        public IEnumerable<DataRowView> SelectedItemRows => _items.SelectedItems.OfType<DataRowView>().ToList();

        public void SetConnectionItems(IEnumerable items) => Bind(_connection, items);
        public void SetKindItems(IEnumerable primary, IEnumerable secondary) { Bind(_primaryKind, primary); Bind(_secondaryKind, secondary); }
        public void SetProfileItems(IEnumerable items) => Bind(_profile, items);
        /// <summary>
        /// A null table sets ItemsSource to null and empties the grid.
        /// </summary>
        public void SetItemsTable(DataTable table) => _items.ItemsSource = table?.DefaultView;
        public void SetJobsTable(DataTable table) => _jobs.ItemsSource = table?.DefaultView;
        public void SetItemsEditable(bool canEdit) => _items.IsReadOnly = !canEdit;
        public void SetBarcodeVisual(string text) => _barcode.Text = text;
        public string GetFieldText(ScaleProfileField field) => _fields.TryGetValue(field, out TextBox box) ? box.Text : null;
        public void SetFieldText(ScaleProfileField field, string value) { if (_fields.TryGetValue(field, out TextBox box)) box.Text = value; }
        /// <summary>
        /// Commits the row being edited so typed values reach the bound table before the owner
        /// reads or saves it.
        /// </summary>
        public void CommitPendingEdits() { _items.CommitEdit(DataGridEditingUnit.Row, true); }
        public void ResetProfileDirty() => Tracker.Reset();
        /// <summary>
        /// Resets the same tracker as ResetProfileDirty, so either call clears the pending changes
        /// of both the form and the grid.
        /// </summary>
        public void ResetLinksDirty() => Tracker.Reset();
        public bool ConfirmDiscard(object owner) => Tracker.ConfirmDiscard(owner);

        /// <summary>Enables the commands in the order they stand on the bar: new, save profile, save links, sync selected, sync all, retry, test, preview, clear.</summary>
        public void SetCommandStates(params bool[] states)
        {
            // Stops at the shorter of the two lengths: passing three flags sets only new, save
            // profile and save links and leaves the other buttons as they were.
            for (int i = 0; i < _commands.Count && i < states.Length; i++) _commands[i].IsEnabled = states[i];
        }

        public void FocusProfile() => _profile.Focus();

        /// <summary>Locks or unlocks the profile fields (the center locks them without the save right).</summary>
        public void SetProfileFieldsLocked(bool locked)
        {
            foreach (TextBox box in _fields.Values) box.IsReadOnly = locked;
            // Locking leaves the command buttons, the profile selector and the links grid as they
            // are.
            foreach (Control c in new Control[] { _connection, _primaryKind, _secondaryKind, _isDefault, _isActive }) c.IsEnabled = !locked;
        }

        /// <summary>
        /// A null cursor lets the control fall back to the inherited cursor.
        /// </summary>
        public void SetBusy(bool busy) => Cursor = busy ? System.Windows.Input.Cursors.Wait : null;

        public void SetCommandsEnabled(bool enabled)
        {
            foreach (Button b in _commands) b.IsEnabled = enabled;
        }

        public void SetStatus(string text) => _status.Text = text;

        public void ShowFieldError(ScaleProfileField field, string message)
        {
            // Unknown fields, including the three combo fields, are ignored; a known box is marked
            // by FormKit and then focused.
            if (!_fields.TryGetValue(field, out TextBox box)) return;
            FormKit.SetFieldError(box, message);
            box.Focus();
        }

        private static void Bind(ComboBox box, IEnumerable items)
        {
            box.ItemsSource = items;
            // Only a DataView with at least two columns sets the paths: column 0 becomes the
            // selected value and column 1 the shown text, so a table (Id, Name) makes
            // SelectedValue the Id. Other sources keep whatever paths the box already had.
            if (items is DataView view && view.Table.Columns.Count > 1)
            {
                box.SelectedValuePath = view.Table.Columns[0].ColumnName;
                box.DisplayMemberPath = view.Table.Columns[1].ColumnName;
            }
        }
    }
}

namespace RalveDor.AppForms.Items
{
    /// <summary>Display text of a scale sync status; no text table was shipped, so a status shows as itself.</summary>
    internal static class ScaleSyncTexts
    {
        /// <summary>
        /// A null status becomes an empty string; any other status is shown unchanged.
        /// </summary>
        public static string StatusText(string status) => status ?? string.Empty;
    }
}
