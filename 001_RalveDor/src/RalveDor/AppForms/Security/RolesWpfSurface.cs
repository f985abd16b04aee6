/*
 * Builds a right-to-left WPF panel with a name box, a system check box, an inherited-role combo,
 * four buttons and a read-only grid. It holds no role logic: each button and the grid double-click
 * only raise an event for the host form. The host pushes data in through the Set methods and reads
 * edits back through the Get methods. SetInheritSource must come before SetInheritSelection, since
 * the selection is looked up in that list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Security
{
    /// <summary>
    /// The WPF surface FrmRoles hosts: a role name, the system flag, the inherited role and the
    /// grid of roles. It only shows what the form gives it and raises the form's actions.
    /// </summary>
    public class RolesWpfSurface : UserControl
    {
        /// <summary>
        /// One grid line. The grid generates its columns from these public properties, so IsSystem
        /// and IsSystemText both appear as columns, and adding or renaming a property changes what
        /// the grid shows.
        /// </summary>
        public sealed class RoleRow
        {
            public int RoleID { get; set; }
            public string RoleName { get; set; }
            public bool IsSystem { get; set; }
            public string IsSystemText { get; set; }
            public int? InheritsRoleID { get; set; }
            public string InheritsRoleName { get; set; }
        }

        /// <summary>
        /// One combo entry. A null RoleID stands for the "no inherited role" choice, and ToString
        /// returning RoleName is what the combo displays for each item.
        /// </summary>
        public sealed class LkpItem
        {
            public int? RoleID { get; set; }
            public string RoleName { get; set; }
            public override string ToString() => RoleName;
        }

        public event EventHandler NewRequested;
        public event EventHandler SaveRequested;
        public event EventHandler DeleteRequested;
        public event EventHandler RefreshRequested;
        /// <summary>
        /// Carries the RoleID of the selected RoleRow. It is raised only when the selected item is
        /// a RoleRow at the moment of the double-click, so nothing fires when no row is selected.
        /// </summary>
        public event EventHandler<int> RowDoubleClicked;

        private readonly TextBox _txtName;
        private readonly CheckBox _chkSystem;
        private readonly ComboBox _cboInherit;
        private readonly DataGrid _grid;
        private readonly Button _btnNew, _btnSave, _btnDelete, _btnRefresh;

        public RolesWpfSurface()
        {
            // Set on the control itself so every child panel, field and grid inherits the
            // right-to-left layout.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var root = new DockPanel { Margin = new Thickness(12) };
            var form = new StackPanel();
            form.Children.Add(FormKit.Field("اسم الدور", out _txtName));
            _chkSystem = FormKit.Check("دور نظام");
            form.Children.Add(_chkSystem);
            form.Children.Add(FormKit.ComboField("يرث صلاحيات الدور", out _cboInherit));
            _btnNew = FormKit.PrimaryButton("جديد");
            _btnSave = FormKit.PrimaryButton("حفظ");
            _btnDelete = FormKit.PrimaryButton("حذف");
            _btnRefresh = FormKit.PrimaryButton("تحديث");
            _btnNew.Click += (s, e) => NewRequested?.Invoke(this, EventArgs.Empty);
            _btnSave.Click += (s, e) => SaveRequested?.Invoke(this, EventArgs.Empty);
            _btnDelete.Click += (s, e) => DeleteRequested?.Invoke(this, EventArgs.Empty);
            _btnRefresh.Click += (s, e) => RefreshRequested?.Invoke(this, EventArgs.Empty);
            form.Children.Add(FormKit.ButtonRow(_btnNew, _btnSave, _btnDelete, _btnRefresh));
            DockPanel.SetDock(form, Dock.Top);
            root.Children.Add(form);

            // Read-only so rows are never edited in place. Edits go through the fields above, and
            // the host rebuilds the rows with SetGridRows.
            _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, Margin = new Thickness(0, 8, 0, 0) };
            _grid.MouseDoubleClick += (s, e) =>
            {
                if (_grid.SelectedItem is RoleRow row)
                    RowDoubleClicked?.Invoke(this, row.RoleID);
            };
            root.Children.Add(_grid);
            Content = root;
        }

        public void SetNewEnabled(bool enabled) => _btnNew.IsEnabled = enabled;
        public void SetSaveEnabled(bool enabled) => _btnSave.IsEnabled = enabled;
        public void SetDeleteEnabled(bool enabled) => _btnDelete.IsEnabled = enabled;
        public void SetSystemCheckEnabled(bool enabled) => _chkSystem.IsEnabled = enabled;

        /// <summary>
        /// A null text is stored as empty, so GetNameText afterwards returns an empty string rather
        /// than null.
        /// </summary>
        public void SetNameText(string text) => _txtName.Text = text ?? string.Empty;
        public string GetNameText() => _txtName.Text;
        public void FocusNameField() => _txtName.Focus();
        public void SetSystemChecked(bool value) => _chkSystem.IsChecked = value;
        /// <summary>
        /// IsChecked is a nullable bool, so an indeterminate (null) state reads as false.
        /// </summary>
        public bool GetSystemChecked() => _chkSystem.IsChecked == true;

        /// <summary>
        /// The selection lookup only works when the source is a List&lt;LkpItem&gt;. Any other
        /// collection leaves SetInheritSelection with nothing selected.
        /// </summary>
        public void SetInheritSource(List<LkpItem> items) => _cboInherit.ItemsSource = items;

        /// <summary>Selects the lookup entry with this id; null selects the "no inherited role" entry.</summary>
        public void SetInheritSelection(int? roleId)
        {
            // The selection is cleared first, so nothing stays selected when the source is not a
            // list or no entry matches. For example, roleId 5 against entries with ids null, 3 and
            // 5 selects the third entry. A null roleId matches the first entry whose RoleID is
            // null, because two null int? values compare equal.
            _cboInherit.SelectedItem = null;
            if (_cboInherit.ItemsSource is List<LkpItem> items)
                _cboInherit.SelectedItem = items.Find(i => i.RoleID == roleId);
        }

        /// <summary>
        /// Returns null both when nothing is selected and when the "no inherited role" entry is
        /// chosen, so callers cannot tell these two apart.
        /// </summary>
        public int? GetInheritSelection() => (_cboInherit.SelectedItem as LkpItem)?.RoleID;

        public void SetGridRows(List<RoleRow> rows) => _grid.ItemsSource = rows;
        public RoleRow GetSelectedRow() => _grid.SelectedItem as RoleRow;
    }
}
