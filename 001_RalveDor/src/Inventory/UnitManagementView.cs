/*
 * A WPF page for listing, searching, adding, renaming and deleting units. The constructor builds a
 * searchable grid on the left and a one-field form on the right, then sets button states from a
 * permission record that is fetched once and cached. Save, delete and refresh do their database
 * work on a background task through one shared Units object, then rebind the grid from its Dt_Get
 * table back on the UI thread. The _isNew flag, set by NewRecord and EditSelectedRow, picks insert
 * or update on save, and IsBusy stops async operations from overlapping.
 */
using RalveDor;
using RalveDor.Models;
using App.Transfers.Views;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace Inventory
{
    internal sealed class UnitManagementView : PageBase
    {
        #region Permission Helpers

        /// <summary>
        /// Fetched on first use and cached in _pr, so later checks reuse the same record.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(" Menu"));
        private PermissionRecord _pr = null;

        #endregion

        #region Fields

        /// <summary>
        /// Shared by every operation: UnitID holds 0 for a new unit or the id being edited, and
        /// after Data_Get its Dt_Get holds the loaded rows. Both background tasks and the UI thread
        /// use it.
        /// </summary>
        private readonly Units _unit = new Units();
        /// <summary>
        /// Replaced after each load; the `?? new DataTable()` fallbacks keep it from becoming null
        /// when Dt_Get is null.
        /// </summary>
        private DataTable _table = new DataTable();
        /// <summary>
        /// True means the next save inserts; EditSelectedRow sets it to false so the next save
        /// updates.
        /// </summary>
        private bool _isNew = true;
        private TextBox _txtName = null;

        #endregion

        #region Constructor & UI

        public UnitManagementView()
        {
            // BuildLayout must run first: ApplyPermissions writes to _txtName, which stays null until the
            // layout creates it.
            BuildLayout();
            ApplyPermissions();
        }

        /// <summary>
        /// Constructs the entire native WPF UI.
        /// </summary>
        private void BuildLayout()
        {
            // The star column stretches and the form column stays 340 pixels wide; the star row
            // takes the remaining height and the Auto row sizes to its content.
            RootGrid = new Grid() { Margin = new Thickness(18) };
            RootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            RootGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(340) });
            Content = RootGrid;

            // Left Panel (Grid)
            var left = CreateCard(12);
            System.Windows.Controls.Grid.SetColumn(left, 0);
            System.Windows.Controls.Grid.SetRow(left, 0);
            RootGrid.Children.Add(left);
            var leftStack = new DockPanel();
            left.Child = leftStack;

            // Search box row.
            var searchRow = new DockPanel() { Margin = new Thickness(4, 0, 4, 10) };
            // Docked to the top, so the grid, added last to this DockPanel, fills the space below
            // it.
            DockPanel.SetDock(searchRow, Dock.Top);
            leftStack.Children.Add(searchRow);

            SearchBox = CreateTextBox("الرقم / الاسم");
            // Each keystroke re-filters the in-memory table without touching the database.
            SearchBox.TextChanged += SearchBox_TextChanged;
            DockPanel.SetDock(SearchBox, Dock.Right);
            SearchBox.Width = 260;
            searchRow.Children.Add(SearchBox);

            StatusText = new TextBlock()
            {
                Foreground = TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };
            // As the last child of the row, the status text fills the space left of the
            // right-docked search box.
            searchRow.Children.Add(StatusText);

            // Units grid.
            Grid = CreateGrid();
            // The column binds to the localized name field. DeleteRecord, EditSelectedRow and
            // ApplyFilter read the same field name, so all four must match the table's column.
            Grid.Columns.Add(CreateTextColumn("الاسم", Localization2.UiStrings.ItemNameField(), new DataGridLength(1, DataGridLengthUnitType.Star), TextAlignment.Left));
            leftStack.Children.Add(Grid);

            // Right Panel (Form)
            var right = CreateCard(16);
            System.Windows.Controls.Grid.SetColumn(right, 1);
            System.Windows.Controls.Grid.SetRow(right, 0);
            right.Margin = new Thickness(14, 0, 0, 0);
            RootGrid.Children.Add(right);
            var form = new StackPanel();
            right.Child = form;

            form.Children.Add(new TextBlock()
            {
                Text = " WPF_Form_Unit",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = TextMain,
                Margin = new Thickness(0, 0, 0, 4)
            });
            form.Children.Add(new TextBlock()
            {
                Text = "Dialog_Unit_Subtitle",
                FontSize = 12,
                Foreground = TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });
            form.Children.Add(CreateLabel("الاسم"));
            _txtName = CreateTextBox("الاسم");
            form.Children.Add(_txtName);

            BuildActionBar(RootGrid);
        }

        #endregion

        #region Base Overrides

        public override void ApplyPermissions()
        {
            // Save is enabled for either right, and the name box becomes read-only when the user
            // can neither add nor edit.
            BtnNew.IsEnabled = PR.CanAdd;
            BtnSave.IsEnabled = PR.CanAdd || PR.CanEdit;
            BtnDelete.IsEnabled = PR.CanDelete;
            _txtName.IsReadOnly = !PR.CanAdd && !PR.CanEdit;
        }

        public override void NewRecord()
        {
            if (!PR.CanAdd)
            {
                Alerts.ShowValidationAlert("Snackbar_NoAdd");
                return;
            }
            _isNew = true;
            // A zero id keeps RefreshData from switching out of insert mode.
            _unit.UnitID = 0;
            _txtName.Text = string.Empty;
            _txtName.Focus();
        }

        public override async void SaveRecord()
        {
            // Skips the save while an earlier operation is still awaiting its background task.
            if (IsBusy) return;
            if (_isNew && !PR.CanAdd)
            {
                Alerts.ShowValidationAlert("Snackbar_NoAdd");
                return;
            }
            if (!_isNew && !PR.CanEdit)
            {
                Alerts.ShowValidationAlert("Snackbar_NoEdit");
                return;
            }
            // Trimming stores " kg " as "kg" and lets a whitespace-only name fail the check below.
            var name = (_txtName.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                Alerts.ShowValidationAlert("Validation_Unit_Name");
                _txtName.Focus();
                return;
            }

            try
            {
                SetBusy(true, "Btn_Save");
                // The name is set on the shared object before the background task reads it. UnitID
                // still holds 0 for a new unit, or the id chosen in EditSelectedRow.
                _unit.UnitName = name;
                var duplicate = false;
                // An exception thrown inside the task surfaces at the await and reaches the catch
                // blocks below. The duplicate flag is captured and read after the await.
                await Task.Run(() =>
                {
                    if (!_unit.xClsDb.CheckConn())
                    {
                        throw PageBase.CreateUserError("Error_DbConnection");
                    }
                    duplicate = _isNew
                        ? _unit.IsDuplicateForInsert()
                        : _unit.IsDuplicateForUpdate();
                    if (duplicate)
                    {
                        // Leaves only the lambda, skipping the write and the reload; the duplicate
                        // alert is then shown on the UI thread.
                        return;
                    }

                    if (_isNew)
                    {
                        _unit.Insert();
                    }
                    else
                    {
                        _unit.Update();
                    }
                    // Reloads after the write so the grid shows the inserted or renamed row.
                    _unit.Data_Get();
                });
                if (duplicate)
                {
                    Alerts.ShowValidationAlert("Error_Unit_Duplicate");
                    return;
                }
                _table = _unit.Dt_Get ?? new DataTable();
                BindGrid();
                // The message is picked while _isNew still holds the saved mode, because
                // NewRecord on the next line sets it back to true.
                Alerts.ShowAlert(_isNew ? "Unit_Save_Success" : "Unit_Update_Success");
                NewRecord();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                ShowError(ex);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "Unit_Save_Failed", " Menu", null, "Unit_Save_Failed", null, null, null, MelroliaErrorSeverity.Error);
                Alerts.ShowErrorAlert("Unit_Save_Failed");
            }
            finally
            {
                // Runs on every path, including the duplicate return, so busy state is cleared and
                // buttons are reset from permissions.
                SetBusy(false, null);
                ApplyPermissions();
            }
        }

        public override async void RefreshData()
        {
            if (IsBusy) return;
            try
            {
                SetBusy(true, "Backup_Loading");
                await Task.Run(() => LoadFromDatabase());
                _table = _unit.Dt_Get ?? new DataTable();
                BindGrid();
                // The row count is appended in invariant culture, e.g. 12 rows gives
                // "Status_Units12".
                StatusText.Text = "Status_Units" + _table.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A unit opened for editing stays in edit mode; otherwise the next save inserts.
                if (_unit.UnitID == 0) _isNew = true;
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                ShowError(ex);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "Units_Load_Failed", " Menu", null, "Units_Load_Failed", null, null, null, MelroliaErrorSeverity.Error);
                Alerts.ShowErrorAlert("Units_Load_Failed");
            }
            finally
            {
                SetBusy(false, null);
                ApplyPermissions();
            }
        }

        public override async void DeleteRecord()
        {
            if (IsBusy) return;
            if (!PR.CanDelete)
            {
                Alerts.ShowValidationAlert("Snackbar_NoDel");
                return;
            }
            // Deletion targets the selected grid row, whose DEL column holds the id, not the unit
            // loaded in the form.
            var row = SelectedRow;
            if (row == null)
            {
                Alerts.ShowValidationAlert("Validation_SelectUnit");
                return;
            }
            var id = Convert.ToInt32(row["DEL"]);
            var name = Convert.ToString(row[Localization2.UiStrings.ItemNameField()]);
            // Any answer other than Yes cancels before busy state is set.
            if (RalveDor.MessageBox.Show("Confirm_Delete_Unit" + name + " ?", " Units",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }

            try
            {
                SetBusy(true, "Btn_Delete");
                var deleted = false;
                // With an edit open for unit 5 and row 9 deleted, UnitID is 9 during Delete and
                // goes back to 5 afterwards. The inner finally restores it even if Delete throws.
                var previousId = _unit.UnitID;
                await Task.Run(() =>
                {
                    if (!_unit.xClsDb.CheckConn())
                    {
                        throw PageBase.CreateUserError("Error_DbConnection");
                    }
                    _unit.UnitID = id;
                    try
                    {
                        deleted = _unit.Delete();
                    }
                    finally
                    {
                        _unit.UnitID = previousId;
                    }
                    if (deleted)
                    {
                        // The table is reloaded only after a successful delete.
                        _unit.Data_Get();
                    }
                });
                // When Delete returns false, the grid is not rebound and this method shows no
                // message.
                if (!deleted)
                {
                    return;
                }
                _table = _unit.Dt_Get ?? new DataTable();
                BindGrid();
                Alerts.ShowAlert("Unit_Delete_Success");
                // On success NewRecord clears the form. Without add rights it only shows an alert,
                // and any edit in progress keeps its restored id.
                NewRecord();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                ShowError(ex);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "Unit_Delete_Failed", " Menu", null, "Unit_Delete_Failed", null, null, null, MelroliaErrorSeverity.Error);
                Alerts.ShowErrorAlert("Unit_Delete_Failed");
            }
            finally
            {
                SetBusy(false, null);
                ApplyPermissions();
            }
        }

        protected override void EditSelectedRow()
        {
            if (!PR.CanEdit)
            {
                Alerts.ShowValidationAlert("Snackbar_NoEdit");
                return;
            }
            var row = SelectedRow;
            if (row == null)
            {
                return;
            }
            // Loads the selected row's id and name into the form and switches to update mode.
            _unit.UnitID = Convert.ToInt32(row["DEL"]);
            _txtName.Text = Convert.ToString(row[Localization2.UiStrings.ItemNameField()]);
            _isNew = false;
            _txtName.Focus();
        }

        #endregion

        #region Load / Search

        private void BindGrid()
        {
            // Binding to DefaultView lets the row filter in ApplyFilter narrow the rows shown
            // without reloading.
            Grid.ItemsSource = _table.DefaultView;
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            if (_table == null)
            {
                return;
            }
            // The trimmed text is escaped for LIKE. A row matches when its id, converted to text,
            // or its name contains the text, so "3" matches ids 3, 13 and 30 and any name
            // containing "3". An empty search clears the filter.
            var search = FormKit.EscapeLike((SearchBox?.Text ?? string.Empty).Trim());
            FormKit.SafeRowFilter(
                _table,
                string.IsNullOrWhiteSpace(search)
                    ? string.Empty
                    : "Convert(DEL, 'System.String') LIKE '%" + search + "%' OR ["
                        + Localization2.UiStrings.ItemNameField() + "] LIKE '%" + search + "%'");
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void LoadFromDatabase()
        {
            // Called on a background task from RefreshData; a failed connection throws a user
            // error, and RefreshData shows it through ShowError.
            if (!_unit.xClsDb.CheckConn())
            {
                throw PageBase.CreateUserError("Error_DbConnection");
            }
            _unit.Data_Get();
        }

        #endregion
    }
}
