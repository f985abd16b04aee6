/*
 * Runs a stock count for one store as a right-to-left WPF control: the constructor lays out a
 * toolbar, a status line and the count grid, and InitializeSurface fills the store list.
 * BuildSheet opens a count session for the selected store, releasing any session already held, and
 * binds the returned table to the grid. PostSheet validates and posts that same table. `_table`
 * and `_sessionStoreId` tie the two steps together, and a successful post clears the session id.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// The stock count screen hosted by FrmStockCountWpfHost: pick a store, build its count sheet,
    /// type the counted quantities and post them, all through StockCountService.
    /// </summary>
    public sealed class StockCountWpfSurface : UserControl
    {
        private readonly System.Windows.Forms.IWin32Window _owner;
        private readonly int _userId;
        private readonly bool _canAdd;
        private readonly bool _canVoid;
        private readonly Func<string, bool> _requireSupervisorPin;
        /// <summary>
        /// Takes a title and an entity text; a true answer lets ConfirmDiscardCount discard unsaved
        /// edits.
        /// </summary>
        private readonly Func<string, string, bool> _confirmYesNo;
        private readonly StockCountService _service = new StockCountService();
        private readonly ComboBox _store = new ComboBox { MinWidth = 220, Margin = new Thickness(4) };
        private readonly DatePicker _date = new DatePicker { SelectedDate = DateTime.Today, Margin = new Thickness(4) };
        private readonly TextBox _notes = new TextBox { MinWidth = 260, Margin = new Thickness(4) };
        private readonly DataGrid _sheet = new DataGrid { AutoGenerateColumns = true, CanUserAddRows = false, Margin = new Thickness(4) };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(6) };
        /// <summary>
        /// Null until the first BuildSheet, so PostSheet does nothing before a sheet is built.
        /// </summary>
        private DataTable _table;
        /// <summary>
        /// Store whose count session is held; 0 means none.
        /// </summary>
        private int _sessionStoreId;

        public MelroliaDirtyTracker Tracker { get; } = new MelroliaDirtyTracker("الجرد");

        public StockCountWpfSurface(System.Windows.Forms.IWin32Window owner, int userId, bool canAdd, bool canVoid,
            Func<string, bool> requireSupervisorPin, Func<string, string, bool> confirmYesNo)
        {
            _owner = owner;
            _userId = userId;
            _canAdd = canAdd;
            _canVoid = canVoid;
            _requireSupervisorPin = requireSupervisorPin;
            _confirmYesNo = confirmYesNo;
            FlowDirection = FlowDirection.RightToLeft;

            var bar = new WrapPanel();
            var build = new Button { Content = "تحميل الأصناف", Margin = new Thickness(4), MinWidth = 110 };
            // Posting needs the add right; loading is always enabled.
            var post = new Button { Content = "ترحيل الجرد", Margin = new Thickness(4), MinWidth = 110, IsEnabled = canAdd };
            build.Click += (s, e) => BuildSheet();
            post.Click += (s, e) => PostSheet();
            bar.Children.Add(_store);
            bar.Children.Add(_date);
            bar.Children.Add(_notes);
            bar.Children.Add(build);
            bar.Children.Add(post);

            // A DockPanel fills its remaining space with the last child added, so the grid is
            // added after the bar and status line.
            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(bar);
            root.Children.Add(_status);
            root.Children.Add(_sheet);
            Content = root;
            Tracker.TrackGrid(_sheet);
        }

        public void InitializeSurface()
        {
            _service.EnsureSchema();
            DataTable stores = _service.GetStoresLookup();
            _store.ItemsSource = stores.DefaultView;
            // Column 0 is the id read by SelectedStoreId, and column 1 is the text shown.
            if (stores.Columns.Count > 1)
            {
                _store.SelectedValuePath = stores.Columns[0].ColumnName;
                _store.DisplayMemberPath = stores.Columns[1].ColumnName;
            }
            // An empty lookup leaves nothing selected, so SelectedStoreId is 0 and BuildSheet
            // returns at once.
            if (stores.Rows.Count > 0) _store.SelectedIndex = 0;
        }

        public bool ConfirmDiscardCount(object owner, string entity)
        {
            // The question is asked only when the tracker is dirty; a clean sheet returns true
            // without asking.
            return !Tracker.IsDirty || _confirmYesNo(MelroliaDirtyTracker.DefaultTitle, entity);
        }

        public void ReleaseSheetSessionBeforeClose()
        {
            // The id is zeroed either way, so a second call does nothing.
            if (_sessionStoreId > 0)
                _service.ReleaseCountSession(_sessionStoreId, _userId);
            _sessionStoreId = 0;
        }

        /// <summary>
        /// Gives 0 when nothing is selected; otherwise the selected value as an int, e.g. 3 gives
        /// 3.
        /// </summary>
        private int SelectedStoreId => _store.SelectedValue == null ? 0 : Convert.ToInt32(_store.SelectedValue);

        private void BuildSheet()
        {
            int storeId = SelectedStoreId;
            if (storeId <= 0) return;
            // Any held session is released first, even when the same store is rebuilt.
            ReleaseSheetSessionBeforeClose();
            _table = _service.BuildCountSheet(storeId, _userId);
            // Set only after BuildCountSheet returns; if it throws, the id stays 0 from the
            // release above.
            _sessionStoreId = storeId;
            _sheet.ItemsSource = _table.DefaultView;
            // Reset after binding, so freshly loaded rows do not leave the screen dirty.
            Tracker.Reset();
            // The status line shows the row count, e.g. "42".
            _status.Text = _table.Rows.Count.ToString();
        }

        private void PostSheet()
        {
            // After a successful post the session id is 0, so pressing post again does nothing
            // until the sheet is rebuilt.
            if (_table == null || _sessionStoreId <= 0) return;
            // Runs before validation, so the check and the post both see the table as this step
            // leaves it.
            _service.RecomputeDiffs(_table);
            if (!_service.TryValidateCountSheet(_table, out DataRow invalidRow, out string message))
            {
                // On failure only the message is shown and nothing is posted.
                _status.Text = message;
                return;
            }
            // A cleared date falls back to today.
            StockCountService.PostResult result = _service.PostCount(_sessionStoreId, _date.SelectedDate ?? DateTime.Today, _table, _notes.Text, _userId);
            _status.Text = result.Success ? result.CountCode : result.Message;
            if (result.Success)
            {
                Tracker.Reset();
                // Cleared without calling ReleaseCountSession, so a later
                // ReleaseSheetSessionBeforeClose skips the release.
                _sessionStoreId = 0;
            }
        }
    }
}
