/*
 * Manages item categories on a WPF page: a searchable grid of categories loaded from the database
 * sits on the left, and a card on the right edits one category name. EditSelectedRow copies the
 * selected row's id and name into the shared _cat entity and sets _isNew to false, while NewRecord
 * clears them back to insert mode. Refresh, save and delete each return early while IsBusy is set
 * and run their database work inside Task.Run. After the await they rebind _table on the UI
 * thread, and in finally they clear the busy state and reapply permissions. A lazily fetched
 * PermissionRecord controls both the enabled state of the controls and every action.
 */
using System;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using WForms = System.Windows.Forms;

namespace Inventory
{
    internal sealed class CategoryForm : App.Transfers.Views.PageBase
    {
        private PermissionRecord _pr;
        private TextBox _txtName;
        /// <summary>
        /// Created on first access and cached in _pr, so PermissionService.For runs once per page
        /// instance and later reads reuse that record.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(Localization2.UiStrings.aGT()));

        /// <summary>
        /// Shared by save, edit and delete; a CategoryID of 0 marks an unsaved category, and its
        /// xClsDb is the connection every database call here goes through.
        /// </summary>
        private readonly RalveDor.ItemCategory _cat = new RalveDor.ItemCategory();
        /// <summary>
        /// Starts as an empty table so Bind and ApplyFilter have something to work on before the
        /// first refresh.
        /// </summary>
        private DataTable _table = new DataTable();
        /// <summary>
        /// Decides whether SaveRecord inserts or updates, and whether it needs add or edit
        /// permission.
        /// </summary>
        private bool _isNew = true;

        public CategoryForm()
        {
            BuildLayout();
            // Must follow BuildLayout, because ApplyPermissions writes to _txtName, which
            // BuildLayout creates.
            ApplyPermissions();
        }

        private void BuildLayout()
        {
            // A star-height content row above an auto-height row, with a flexible list column and
            // a fixed 340-pixel form column.
            RootGrid = new Grid { Margin = new Thickness(18) };
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            Content = RootGrid;

            var gridPanel = CreateCard(12);
            System.Windows.Controls.Grid.SetColumn(gridPanel, 0);
            System.Windows.Controls.Grid.SetRow(gridPanel, 0);
            RootGrid.Children.Add(gridPanel);

            var dock = new DockPanel();
            gridPanel.Child = dock;

            var toolbar = new DockPanel { Margin = new Thickness(4, 0, 4, 10) };
            DockPanel.SetDock(toolbar, Dock.Top);
            dock.Children.Add(toolbar);

            SearchBox = CreateTextBox(Messages.MessageTexts.HX());
            SearchBox.TextChanged += SearchBox_TextChanged;
            // SearchBox is docked right and added before StatusText, so StatusText, the undocked
            // last child, fills the remaining toolbar width.
            DockPanel.SetDock(SearchBox, Dock.Right);
            SearchBox.Width = 260;
            toolbar.Children.Add(SearchBox);
            StatusText = new TextBlock
            {
                Foreground = TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };
            toolbar.Children.Add(StatusText);

            Grid = CreateGrid();
            // The name column takes all spare width; the second column is fixed at 120 and
            // centred.
            Grid.Columns.Add(CreateTextColumn(Localization2.UiStrings.dtJ(), Localization2.UiStrings.mf(), new DataGridLength(1, DataGridLengthUnitType.Star), TextAlignment.Left));
            Grid.Columns.Add(CreateTextColumn(Localization2.UiStrings.CUB(), Localization2.UiStrings.Htt(), 120, TextAlignment.Center));
            dock.Children.Add(Grid);

            var formPanel = CreateCard(16);
            System.Windows.Controls.Grid.SetColumn(formPanel, 1);
            System.Windows.Controls.Grid.SetRow(formPanel, 0);
            formPanel.Margin = new Thickness(14, 0, 0, 0);
            RootGrid.Children.Add(formPanel);

            var form = new StackPanel();
            formPanel.Child = form;

            form.Children.Add(new TextBlock { Text = Localization2.UiStrings.aGt(), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = TextMain, Margin = new Thickness(0, 0, 0, 4) });
            form.Children.Add(new TextBlock { Text = Messages.MessageTexts.Hx(), FontSize = 12, Foreground = TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
            form.Children.Add(CreateLabel(Localization2.UiStrings.dtJ()));
            _txtName = CreateTextBox(Localization2.UiStrings.dtJ());
            form.Children.Add(_txtName);
            BuildActionBar(RootGrid);
        }

        public override void ApplyPermissions()
        {
            BtnNew.IsEnabled = PR.CanAdd;
            // Save serves both insert and update, so either permission enables it.
            BtnSave.IsEnabled = PR.CanAdd || PR.CanEdit;
            BtnDelete.IsEnabled = PR.CanDelete;
            // The name box becomes read-only only when the user can neither add nor edit.
            _txtName.IsReadOnly = !PR.CanAdd && !PR.CanEdit;
        }

        public override void NewRecord()
        {
            if (!PR.CanAdd)
            {
                Alerts.ShowValidationAlert(Messages.MessageTexts.HY());
                return;
            }

            _isNew = true;
            // Resetting the id marks the shared entity as unsaved, which RefreshData checks to
            // keep insert mode.
            _cat.CategoryID = 0;
            _txtName.Text = string.Empty;
            _txtName.Focus();
        }

        /// <summary>
        /// Fills a fresh table and touches no controls, which is why callers can run it inside
        /// Task.Run.
        /// </summary>
        private DataTable LoadList()
        {
            var sql = Messages.MessageTexts.Hy();
            var dt = new DataTable();
            _cat.xClsDb.GetData(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// Exceptions are caught here because an async void method cannot be awaited by its caller.
        /// </summary>
        public override async void RefreshData()
        {
            if (IsBusy) return;
            try
            {
                SetBusy(true, Localization2.UiStrings.ieV());
                DataTable dt = null;
                // dt is assigned inside the worker and read after the await, which resumes on the
                // UI thread before Bind touches the grid.
                await Task.Run(() =>
                {
                    // A failed connection check raises a user error, which the first catch filter
                    // sends to ShowError instead of the logger.
                    if (!_cat.xClsDb.CheckConn()) throw CreateUserError(Messages.MessageTexts.BbQ());
                    dt = LoadList();
                });
                // A null result falls back to an empty table, so Bind and the row count still
                // work.
                _table = dt ?? new DataTable();
                Bind();
                // With 12 rows the status shows the prefix followed by "12", formatted with the
                // invariant culture.
                StatusText.Text = Localization2.UiStrings.GMy() + _table.Rows.Count.ToString(CultureInfo.InvariantCulture);
                // Only forces insert mode when no category is loaded; a row being edited keeps its
                // nonzero id and _isNew stays false.
                if (_cat.CategoryID == 0) _isNew = true;
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex)) { ShowError(ex); }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Messages.MessageTexts.BbV(), Localization2.UiStrings.aGT(), entityRef: Messages.MessageTexts.Bbv());
                Alerts.ShowErrorAlert(Messages.MessageTexts.BbW());
            }
            finally
            {
                SetBusy(false, null);
                ApplyPermissions();
            }
        }

        public override async void SaveRecord()
        {
            if (IsBusy) return;
            // Permission is checked against the current mode: inserting needs add, updating needs
            // edit.
            if (_isNew && !PR.CanAdd) { Alerts.ShowValidationAlert(Messages.MessageTexts.HY()); return; }
            if (!_isNew && !PR.CanEdit) { Alerts.ShowValidationAlert(Messages.MessageTexts.HZ()); return; }

            // Text is null-coalesced and trimmed, so "  Tools " is saved as "Tools" and input made
            // only of spaces is rejected.
            string name = (_txtName.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                Alerts.ShowValidationAlert(Messages.MessageTexts.Bbw());
                _txtName.Focus();
                return;
            }

            try
            {
                SetBusy(true, Localization2.UiStrings.ieV());
                // Set before the worker starts, so the duplicate check and Insert or Update both
                // see the trimmed name.
                _cat.CategoryName = name;
                bool duplicate = false;
                DataTable dt = null;
                await Task.Run(() =>
                {
                    if (!_cat.xClsDb.CheckConn()) throw CreateUserError(Messages.MessageTexts.Bbq());
                    duplicate = _isNew ? _cat.IsDuplicateForInsert() : _cat.IsDuplicateForUpdate();
                    // A duplicate stops the worker before any write or reload, so dt stays null
                    // and _table is left unchanged.
                    if (duplicate) return;
                    if (_isNew) _cat.Insert(); else _cat.Update();
                    dt = LoadList();
                });
                if (duplicate)
                {
                    Alerts.ShowValidationAlert(Messages.MessageTexts.BbX() + name + Messages.MessageTexts.Bbx());
                    _txtName.Focus();
                    return;
                }
                _table = dt ?? new DataTable();
                Bind();
                // _isNew is read here before NewRecord resets it, so the message matches whether
                // this was an insert or an update.
                Alerts.ShowAlert(_isNew ? Messages.MessageTexts.ho() : Messages.MessageTexts.hO());
                // Clears the form for the next entry once the saved list has been rebound.
                NewRecord();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex)) { ShowError(ex); }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Messages.MessageTexts.BbY(), Localization2.UiStrings.aGT(), entityRef: Messages.MessageTexts.Bby());
                Alerts.ShowErrorAlert(Localization2.UiStrings.Gms());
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
                Alerts.ShowValidationAlert(Messages.MessageTexts.HZ());
                return;
            }

            DataRowView row = SelectedRow;
            if (row == null) return;
            // Only the id and name are copied into the form; the rest of the row is not read.
            _cat.CategoryID = FormKit.SafeInt(row, Localization2.UiStrings.Bze(), 0);
            _txtName.Text = FormKit.SafeStr(row, Localization2.UiStrings.mf(), Localization2.UiStrings.EmptyValueText());
            // Switching to update mode makes the next SaveRecord call Update on this id.
            _isNew = false;
            _txtName.Focus();
        }

        public override async void DeleteRecord()
        {
            if (IsBusy) return;
            if (!PR.CanDelete)
            {
                Alerts.ShowValidationAlert(Messages.MessageTexts.Bbr());
                return;
            }
            DataRowView row = SelectedRow;
            if (row == null) { Alerts.ShowValidationAlert(Messages.MessageTexts.BbS()); return; }
            // The row's values are read on the UI thread, before the worker starts, because the
            // row belongs to the grid's view.
            int id = FormKit.SafeInt(row, Localization2.UiStrings.Bze(), 0);
            string name = FormKit.SafeStr(row, Localization2.UiStrings.mf(), Localization2.UiStrings.EmptyValueText());
            // Any answer other than Yes cancels with nothing changed.
            if (RalveDor.MessageBox.Show(Messages.MessageTexts.Bbs() + name + Localization2.UiStrings.EIx(), Localization2.UiStrings.EEf(), WForms.MessageBoxButtons.YesNo, WForms.MessageBoxIcon.Question) != WForms.DialogResult.Yes) return;

            try
            {
                SetBusy(true, Localization2.UiStrings.ieV());
                bool deleted = false;
                int usage = 0;
                DataTable dt = null;
                await Task.Run(() =>
                {
                    if (!_cat.xClsDb.CheckConn()) throw CreateUserError(Messages.MessageTexts.BbR());
                    string sql = Localization2.UiStrings.LOA();
                    var getParams = new MySql.Data.MySqlClient.MySqlParameter[] { new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.axi(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = id } };
                    // The scalar query gets the category id as its only parameter; a count above
                    // zero skips the delete and is reported instead.
                    usage = Convert.ToInt32(_cat.xClsDb.ExecuteScalar(sql, getParams));
                    if (usage > 0) return;
                    // Delete acts on _cat.CategoryID, so the target id is swapped in and the
                    // previous one restored in finally, even if Delete throws, keeping any
                    // category open in the form intact.
                    int previousId = _cat.CategoryID;
                    _cat.CategoryID = id;
                    try { deleted = _cat.Delete(); }
                    finally { _cat.CategoryID = previousId; }
                    // The list is reloaded only when the delete reports success.
                    if (deleted) dt = LoadList();
                });
                if (usage > 0)
                {
                    // With a usage count of 3 the alert shows the message followed by "3".
                    Alerts.ShowValidationAlert(Messages.MessageTexts.BbT() + usage.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                // A delete that returns false ends quietly, with no alert and no rebind.
                if (!deleted) return;
                _table = dt ?? new DataTable();
                Bind();
                Alerts.ShowAlert(Messages.MessageTexts.hV());
                NewRecord();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex)) { ShowError(ex); }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Messages.MessageTexts.Bbt(), Localization2.UiStrings.aGT(), entityRef: Messages.MessageTexts.BbU());
                Alerts.ShowErrorAlert(Messages.MessageTexts.Bbu());
            }
            finally
            {
                SetBusy(false, null);
                ApplyPermissions();
            }
        }

        private void Bind()
        {
            // Binding the DefaultView lets the RowFilter set by ApplyFilter narrow the grid
            // without another query.
            Grid.ItemsSource = _table.DefaultView;
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            if (_table == null) return;
            // The trimmed search text goes through FormKit.EscapeLike before it is placed between
            // two expression pieces; a blank search passes an empty filter, which shows every row.
            string search = FormKit.EscapeLike((SearchBox?.Text ?? string.Empty).Trim());
            FormKit.SafeRowFilter(_table,
                string.IsNullOrWhiteSpace(search)
                    ? string.Empty
                    : Messages.MessageTexts.Hz() + search + Localization2.UiStrings.eIz());
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke filters the in-memory table again; no database call is made.
            ApplyFilter();
        }
    }
}
