/*
 * Builds a warehouse editor page in code, with a store list on the left, a form on the right and
 * the action bar below. A single Stores object holds the record being edited and is shared by
 * every action, and _isNew decides whether SaveRecord inserts or updates. A successful save or
 * delete reloads the list through RefreshData and then clears the form with NewRecord. RefreshData
 * re-applies the button permissions.
 */
using RalveDor;
using App.Transfers.Views;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using RalveDor.Permission;

namespace Inventory
{
    /// <summary>
    /// Warehouses page hosted by FrmStore, on the Stores class: the list on one side, the store's
    /// fields on the other, the page actions at the bottom.
    /// </summary>
    internal sealed class StoreEditorView : PageBase
    {
        /// <summary>
        /// The record is cached in _pr after the first non-null result, and later reads reuse it.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For("FrmStore"));
        private PermissionRecord _pr;

        private readonly Stores _store = new Stores();
        private DataTable _table = new DataTable();
        /// <summary>
        /// This stays true until a row is picked for editing. It decides both the permission
        /// SaveRecord checks and whether SaveRecord inserts or updates.
        /// </summary>
        private bool _isNew = true;
        private TextBox _txtName;
        private TextBox _txtAddress;
        private TextBox _txtKeeper;
        private TextBox _txtPhone;
        private System.Windows.Controls.CheckBox _chkDefault;

        public StoreEditorView()
        {
            RootGrid = new Grid { Margin = new Thickness(18) };
            // Row 0 takes the remaining height, row 1 sizes to its content, and column 1 is fixed
            // at 340 units for the form.
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            Content = RootGrid;

            var left = CreateCard(12);
            RootGrid.Children.Add(left);
            var list = new DockPanel();
            left.Child = list;
            StatusText = new TextBlock { Foreground = TextMuted, Margin = new Thickness(4, 0, 4, 8) };
            DockPanel.SetDock(StatusText, Dock.Top);
            list.Children.Add(StatusText);
            SearchBox = CreateTextBox();
            Grid = CreateGrid();
            Grid.AutoGenerateColumns = true;
            list.Children.Add(Grid);

            var right = CreateCard(16);
            System.Windows.Controls.Grid.SetColumn(right, 1);
            right.Margin = new Thickness(14, 0, 0, 0);
            RootGrid.Children.Add(right);
            var form = new StackPanel();
            right.Child = form;
            form.Children.Add(CreateLabel("اسم المخزن"));
            form.Children.Add(_txtName = CreateTextBox("اسم المخزن"));
            form.Children.Add(CreateLabel("العنوان"));
            form.Children.Add(_txtAddress = CreateTextBox("العنوان"));
            form.Children.Add(CreateLabel("أمين المخزن"));
            form.Children.Add(_txtKeeper = CreateTextBox("أمين المخزن"));
            form.Children.Add(CreateLabel("الهاتف"));
            form.Children.Add(_txtPhone = CreateTextBox("الهاتف"));
            form.Children.Add(_chkDefault = CreateCheckBox("افتراضي"));

            BuildActionBar(RootGrid);
        }

        public override void ApplyPermissions()
        {
            BtnNew.IsEnabled = PR.CanAdd;
            // One button serves both adding and editing, so Save is enabled for either right, and
            // SaveRecord re-checks the one that fits the current mode.
            BtnSave.IsEnabled = PR.CanAdd || PR.CanEdit;
            BtnDelete.IsEnabled = PR.CanDelete;
        }

        public override void NewRecord()
        {
            _isNew = true;
            // Setting StoreID to 0 marks the shared Stores object as unsaved, and DeleteRecord
            // refuses ids of 0 or less.
            _store.StoreID = 0;
            _txtName.Text = _txtAddress.Text = _txtKeeper.Text = _txtPhone.Text = string.Empty;
            _chkDefault.IsChecked = false;
            _txtName.Focus();
        }

        public override void SaveRecord()
        {
            // While _isNew is true only CanAdd counts, and otherwise only CanEdit counts, so a
            // user with edit rights but no add rights can save a selected store but not a new one.
            if (_isNew ? !PR.CanAdd : !PR.CanEdit) return;
            if (string.IsNullOrWhiteSpace(_txtName.Text))
            {
                ShowError(CreateUserError("اسم المخزن"));
                return;
            }
            _store.StoreName = _txtName.Text.Trim();
            _store.StoreAddress = _txtAddress.Text.Trim();
            _store.StoreKeeperName = _txtKeeper.Text.Trim();
            _store.Phone = _txtPhone.Text.Trim();
            _store.IsDefault = _chkDefault.IsChecked == true;
            if (_isNew ? _store.IsDuplicateForInsert() : _store.IsDuplicateForUpdate())
            {
                ShowError(CreateUserError(_store.StoreName));
                return;
            }
            if (_isNew) _store.Insert(); else _store.Update();
            RefreshData();
            NewRecord();
        }

        public override void DeleteRecord()
        {
            if (!PR.CanDelete || _isNew || _store.StoreID <= 0) return;
            // The list is reloaded and the form cleared only when Delete returns true. On false
            // the form keeps the store.
            if (_store.Delete())
            {
                RefreshData();
                NewRecord();
            }
        }

        public override void RefreshData()
        {
            _store.Data_Get();
            // A null table from Dt_Get is replaced by an empty one, so the grid still binds and
            // the count shows 0.
            _table = _store.Dt_Get ?? new DataTable();
            Grid.ItemsSource = _table.DefaultView;
            StatusText.Text = _table.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ApplyPermissions();
        }

        protected override void EditSelectedRow()
        {
            // Returns early when nothing is selected or the row has no columns, so Row[0] below
            // always exists.
            if (!(Grid.SelectedItem is DataRowView view) || view.Row.Table.Columns.Count == 0) return;
            _isNew = false;
            // Column 0 is taken as the store id, so a row whose first cell is 5 sets StoreID to 5
            // before the record is fetched.
            _store.StoreID = Convert.ToInt32(view.Row[0]);
            _store.Data_Get_WithID();
            _txtName.Text = _table.Columns.Count > 1 ? Convert.ToString(view.Row[1]) : string.Empty;
        }
    }
}
