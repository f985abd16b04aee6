// Stands in for DevExpress.XtraGrid.Views (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace DevExpress.XtraGrid.Views.Base
{
    public enum ShowButtonModeEnum { Default, ShowAlways, ShowForFocusedRow, ShowForFocusedCell, ShowOnlyInEditor }

    public class ViewAppearances
    {
        public AppearanceObject HeaderPanel { get; } = new AppearanceObject();
        public AppearanceObject Row { get; } = new AppearanceObject();
        public AppearanceObject FocusedRow { get; } = new AppearanceObject();
        public AppearanceObject FocusedCell { get; } = new AppearanceObject();
        public AppearanceObject SelectedRow { get; } = new AppearanceObject();
        public AppearanceObject HideSelectionRow { get; } = new AppearanceObject();
        public AppearanceObject EvenRow { get; } = new AppearanceObject();
        public AppearanceObject OddRow { get; } = new AppearanceObject();
        public AppearanceObject FooterPanel { get; } = new AppearanceObject();
        public AppearanceObject GroupRow { get; } = new AppearanceObject();
        public AppearanceObject GroupPanel { get; } = new AppearanceObject();
        public AppearanceObject GroupFooter { get; } = new AppearanceObject();
        public AppearanceObject GroupButton { get; } = new AppearanceObject();
        public AppearanceObject VertLine { get; } = new AppearanceObject();
        public AppearanceObject HorzLine { get; } = new AppearanceObject();
        public AppearanceObject Empty { get; } = new AppearanceObject();
        public AppearanceObject Preview { get; } = new AppearanceObject();
        public AppearanceObject TopNewRow { get; } = new AppearanceObject();
        public AppearanceObject HotTrackedRow { get; } = new AppearanceObject();
        public AppearanceObject FixedLine { get; } = new AppearanceObject();
        public AppearanceObject FilterPanel { get; } = new AppearanceObject();
        public AppearanceObject CustomizationFormHint { get; } = new AppearanceObject();
        public AppearanceObject HeaderPanelBackground { get; } = new AppearanceObject();
        public AppearanceObject BandPanel { get; } = new AppearanceObject();
        public AppearanceObject TreeLine { get; } = new AppearanceObject();
        public AppearanceObject Separator { get; } = new AppearanceObject();
        public AppearanceObject ViewCaption { get; } = new AppearanceObject();
        public AppearanceObject Lines { get; } = new AppearanceObject();
        public AppearanceObject Caption { get; } = new AppearanceObject();
    }

    public class ColumnViewOptionsBehavior
    {
        public bool Editable { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool AutoPopulateColumns { get; set; } = true;
        public EditorShowMode EditorShowMode { get; set; }
        public DefaultBoolean AllowAddRows { get; set; }
        public DefaultBoolean AllowDeleteRows { get; set; }
        public bool AutoExpandAllGroups { get; set; }
        public DefaultBoolean AllowPixelScrolling { get; set; }
    }

    public class ColumnViewOptionsSelection
    {
        public bool EnableAppearanceFocusedCell { get; set; } = true;
        public bool EnableAppearanceFocusedRow { get; set; } = true;
        public bool MultiSelect { get; set; }
        public GridMultiSelectMode MultiSelectMode { get; set; }
    }

    public class ColumnViewOptionsView
    {
        public bool ShowGroupPanel { get; set; } = true;
        public bool ShowIndicator { get; set; } = true;
        public bool RightToLeftMirroringApplied { get; set; }
        public bool ColumnAutoWidth { get; set; } = true;
        public bool ShowFooter { get; set; }
        public bool ShowColumnHeaders { get; set; } = true;
        public bool ShowAutoFilterRow { get; set; }
        public bool RowAutoHeight { get; set; }
        public NewItemRowPosition NewItemRowPosition { get; set; }
        public bool EnableAppearanceEvenRow { get; set; }
        public bool EnableAppearanceOddRow { get; set; }
        public GroupFooterShowMode GroupFooterShowMode { get; set; }
        public DefaultBoolean ShowVerticalLines { get; set; }
        public DefaultBoolean ShowHorizontalLines { get; set; }
        public bool ShowGroupedColumns { get; set; }
        public DefaultBoolean ColumnHeaderAutoHeight { get; set; }
        public bool AllowHtmlDrawHeaders { get; set; }
        public bool ShowPreview { get; set; }
        public bool ShowColumns { get; set; } = true;
        public bool AutoWidth { get; set; }
    }
    public enum ShowFilterPanelMode { Default, ShowAlways, Never }

    public class ViewPrintOptions
    {
        public bool PrintFooter { get; set; } = true;
        public bool UsePrintStyles { get; set; }
        public bool PrintHeader { get; set; } = true;
        public bool PrintDetails { get; set; }
        public bool ExpandAllDetails { get; set; }
        public bool AllowMultilineHeaders { get; set; }
        public bool AutoWidth { get; set; } = true;
        public bool EnableAppearanceEvenRow { get; set; }
        public bool EnableAppearanceOddRow { get; set; }
    }

    public class ViewClipboardOptions
    {
        public DefaultBoolean AllowCopy { get; set; }
        public DefaultBoolean CopyColumnHeaders { get; set; }
        public DevExpress.Export.PasteMode PasteMode { get; set; }
    }

    public class ColumnViewOptionsFind
    {
        public bool AlwaysVisible { get; set; }
        public string FindFilterColumns { get; set; } = "*";
        public bool HighlightFindResults { get; set; } = true;
        public string FindNullPrompt { get; set; }
        public FindMode FindMode { get; set; }
        public bool ClearFindOnClose { get; set; } = true;
    }
    public enum FindMode { Default, Always, FindClick }

    public class ViewEditFormOptions
    {
        public int PopupEditFormWidth { get; set; }
    }

    public class ViewCustomizationOptions
    {
        public bool AllowSort { get; set; } = true;
        public bool AllowGroup { get; set; } = true;
        public bool AllowFilter { get; set; } = true;
    }

    public class ViewNavigationOptions
    {
        public bool AutoFocusNewRow { get; set; }
    }

    public class ViewDetailOptions
    {
        public bool EnableMasterViewMode { get; set; } = true;
    }

    public class ViewMenuOptions
    {
    }

    public class ViewFilterOptions
    {
    }

    public class ColumnSortInfo
    {
        public ColumnSortInfo(GridColumn column, ColumnSortOrder order) { Column = column; SortOrder = order; }
        public GridColumn Column { get; }
        public ColumnSortOrder SortOrder { get; }
    }
    public class GridColumnSortInfoCollection : List<ColumnSortInfo>
    {
        public ColumnSortInfo Add(GridColumn column, ColumnSortOrder order) { var i = new ColumnSortInfo(column, order); Add(i); return i; }
        public void ClearAndAddRange(ColumnSortInfo[] items) { Clear(); AddRange(items); }
        /// <summary>
        /// The groupCount argument is ignored and nothing in this stub reads SortInfo, so rows keep
        /// data-source order. DevExpress sorts the view by these items and groups it by the first
        /// groupCount of them.
        /// </summary>
        public void ClearAndAddRange(ColumnSortInfo[] items, int groupCount) { Clear(); AddRange(items); }
    }

    public class BaseView : Component, ISupportInitialize
    {
        GridControl grid;
        public GridControl GridControl { get => grid; set { grid = value; OnGridControlChanged(); } }
        protected virtual void OnGridControlChanged() { }
        public string Name { get; set; }
        public int DetailHeight { get; set; } = 350;
        public virtual object DataSource => grid?.DataSource;
        public ViewAppearances Appearance { get; } = new ViewAppearances();
        public ViewAppearances AppearancePrint { get; } = new ViewAppearances();
        public ViewAppearances PaintAppearance => Appearance;
        public ViewPrintOptions OptionsPrint { get; } = new ViewPrintOptions();
        public ViewClipboardOptions OptionsClipboard { get; } = new ViewClipboardOptions();
        public string ViewCaption { get; set; }
        public bool IsDisposing { get; private set; }
        protected int updateCount;
        public virtual void BeginUpdate() => updateCount++;
        public virtual void EndUpdate() { if (updateCount > 0) updateCount--; if (updateCount == 0) OnEndUpdate(); }
        protected virtual void OnEndUpdate() { }
        public void BeginDataUpdate() => BeginUpdate();
        public void EndDataUpdate() => EndUpdate();
        public void BeginInit() => BeginUpdate();
        public void EndInit() => EndUpdate();
        public virtual void RefreshData() { }
        public virtual void LayoutChanged() { }
        public void Invalidate() => grid?.Grid.Invalidate();
        public void Focus() => grid?.Grid.Focus();
        public virtual bool IsEditing => grid?.Grid.IsCurrentCellInEditMode ?? false;
        public virtual void CloseEditor() { if (grid?.Grid.IsCurrentCellInEditMode == true) grid.Grid.EndEdit(); }
        public virtual bool PostEditor() { CloseEditor(); return true; }
        public virtual void ShowEditor() => grid?.Grid.BeginEdit(true);
        public virtual void HideEditor() => grid?.Grid.CancelEdit();
        public virtual bool UpdateCurrentRow() { CloseEditor(); return true; }
        /// <summary>
        /// In this stub the XLSX export writes CSV text to the given path through the virtual
        /// ExportToCsv, while DevExpress writes an XLSX workbook.
        /// </summary>
        public virtual void ExportToXlsx(string path) => ExportToCsv(path);
        public virtual void ExportToCsv(string path) { }
        /// <summary>
        /// ExportToPdf, ShowPrintPreview and Print do nothing in this stub. DevExpress exports and
        /// prints the view through its printing system.
        /// </summary>
        public virtual void ExportToPdf(string path) { }
        public void ExportToXlsx(string path, object options) => ExportToXlsx(path);
        public void ExportToCsv(string path, object options) => ExportToCsv(path);
        public void ShowPrintPreview() { }
        public void Print() { }
        public event EventHandler Click;
        public event EventHandler DoubleClick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event KeyPressEventHandler KeyPress;
        public event MouseEventHandler MouseDown;
        public event MouseEventHandler MouseUp;
        public event MouseEventHandler MouseMove;
        public event EventHandler GotFocus;
        public event EventHandler LostFocus;
        public event EventHandler DataSourceChanged;
        internal void RaiseClick(EventArgs e) => Click?.Invoke(this, e);
        internal void RaiseDoubleClick(EventArgs e) => DoubleClick?.Invoke(this, e);
        internal void RaiseKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
        internal void RaiseKeyUp(KeyEventArgs e) => KeyUp?.Invoke(this, e);
        internal void RaiseKeyPress(KeyPressEventArgs e) => KeyPress?.Invoke(this, e);
        internal void RaiseMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);
        internal void RaiseMouseUp(MouseEventArgs e) => MouseUp?.Invoke(this, e);
        internal void RaiseDataSourceChanged() => DataSourceChanged?.Invoke(this, EventArgs.Empty);
        protected override void Dispose(bool disposing) { IsDisposing = true; base.Dispose(disposing); }
    }

    // A view over the rows of the grid's data source. Row handles are indexes in that list.
    public class ColumnView : BaseView
    {
        int focusedRowHandle = GridControl.InvalidRowHandle;
        GridColumn focusedColumn;
        bool syncing;
        readonly Dictionary<Tuple<object, string>, object> unboundValues = new Dictionary<Tuple<object, string>, object>();
        readonly Dictionary<string, string> columnErrors = new Dictionary<string, string>();
        readonly HashSet<int> selected = new HashSet<int>();
        public ColumnView() { Columns = new GridColumnCollection(this); }
        public GridColumnCollection Columns { get; }
        public ColumnViewOptionsBehavior OptionsBehavior { get; } = new ColumnViewOptionsBehavior();
        public ColumnViewOptionsSelection OptionsSelection { get; } = new ColumnViewOptionsSelection();
        public ColumnViewOptionsView OptionsView { get; } = new ColumnViewOptionsView();
        public ColumnViewOptionsFind OptionsFind { get; } = new ColumnViewOptionsFind();
        public ViewFilterOptions OptionsFilter { get; } = new ViewFilterOptions();
        public GridColumnSortInfoCollection SortInfo { get; } = new GridColumnSortInfoCollection();
        public string FindFilterText { get; private set; } = "";
        public List<GridColumn> VisibleColumns => Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList();
        /// <summary>
        /// This stub always returns null, even while a cell is being edited, whereas DevExpress
        /// returns the in-place editor that is open at that time.
        /// </summary>
        public XtraEditors.BaseEdit ActiveEditor => null;
        public bool Editable => OptionsBehavior.Editable && !OptionsBehavior.ReadOnly;

        internal IList Rows => DevExpress.Data.ListData.GetList(DataSource);
        public DevExpress.Data.BaseGridController DataController => new DevExpress.Data.BaseGridController(Rows);
        public int DataRowCount => Rows?.Count ?? 0;
        public int RowCount => DataRowCount;

        internal DataGridView Dgv => GridControl?.Grid;

        protected override void OnGridControlChanged()
        {
            var g = Dgv;
            if (g == null) return;
            g.CellValueNeeded += (s, e) => { var c = ColumnOf(e.ColumnIndex); if (c != null) e.Value = CellDisplayValue(e.RowIndex, c, g.Columns[e.ColumnIndex]); };
            g.CellValuePushed += (s, e) => { var c = ColumnOf(e.ColumnIndex); if (c != null) { SetRowCellValue(e.RowIndex, c, e.Value); } };
            g.CurrentCellChanged += (s, e) =>
            {
                if (syncing) return;
                var cell = g.CurrentCell;
                SetFocusedRowHandleCore(cell?.RowIndex ?? GridControl.InvalidRowHandle);
                var col = cell == null ? null : ColumnOf(cell.ColumnIndex);
                if (col != focusedColumn) { var prev = focusedColumn; focusedColumn = col; OnFocusedColumnChanged(prev, col); }
            };
            g.CellFormatting += (s, e) => OnCellFormatting(e);
            g.CellClick += (s, e) => { if (e.RowIndex >= 0) OnRowCellClick(e.RowIndex, ColumnOf(e.ColumnIndex), MouseButtons.Left, 1); };
            g.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OnRowCellClick(e.RowIndex, ColumnOf(e.ColumnIndex), MouseButtons.Left, 2); };
            g.DoubleClick += (s, e) => RaiseDoubleClick(DXMouseEventArgs.GetMouseArgs(e as MouseEventArgs ?? new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)));
            g.Click += (s, e) => RaiseClick(e);
            g.KeyDown += (s, e) => RaiseKeyDown(e);
            g.KeyUp += (s, e) => RaiseKeyUp(e);
            g.KeyPress += (s, e) => RaiseKeyPress(e);
            g.MouseDown += (s, e) => RaiseMouseDown(e);
            g.MouseUp += (s, e) => { RaiseMouseUp(e); if (e.Button == MouseButtons.Right) OnRightClick(e); };
            g.CellBeginEdit += (s, e) => { var a = new CancelEventArgs(); ShowingEditor?.Invoke(this, a); e.Cancel = a.Cancel; };
            g.CellValidating += (s, e) =>
            {
                if (ValidatingEditor == null || !g.IsCurrentCellInEditMode) return;
                var a = new XtraEditors.Controls.BaseContainerValidateEditorEventArgs(e.FormattedValue);
                ValidatingEditor(this, a);
                if (!a.Valid) { e.Cancel = true; g.Rows[e.RowIndex].ErrorText = a.ErrorText; }
            };
            g.RowValidating += (s, e) =>
            {
                if (ValidateRow == null || e.RowIndex < 0 || e.RowIndex >= DataRowCount) return;
                var a = new ValidateRowEventArgs(e.RowIndex, GetRow(e.RowIndex));
                ValidateRow(this, a);
                if (!a.Valid)
                {
                    var x = new InvalidRowExceptionEventArgs(a.ErrorText, e.RowIndex, a.Row);
                    InvalidRowException?.Invoke(this, x);
                    if (x.ExceptionMode != XtraEditors.Controls.ExceptionMode.NoAction && x.ExceptionMode != XtraEditors.Controls.ExceptionMode.Ignore) { e.Cancel = true; g.Rows[e.RowIndex].ErrorText = a.ErrorText; }
                }
            };
            g.DataError += (s, e) => e.ThrowException = false;
            g.SelectionChanged += (s, e) => SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            g.UserAddedRow += (s, e) => AddNewRow();
        }

        GridColumn ColumnOf(int index) => index >= 0 && Dgv != null && index < Dgv.Columns.Count ? Dgv.Columns[index].Tag as GridColumn : null;

        // Rebuilds the DataGridView's columns from Columns and its row count from the data source.
        internal void SyncColumns()
        {
            var g = Dgv;
            if (g == null || updateCount > 0 || syncing) return;
            syncing = true;
            try
            {
                if (Columns.Count == 0 && OptionsBehavior.AutoPopulateColumns && DataSource != null) PopulateColumnsCore();
                g.Columns.Clear();
                foreach (var c in VisibleColumns)
                {
                    DataGridViewColumn dc;
                    if (c.ColumnEdit is RepositoryItemCheckEdit || (c.ColumnEdit == null && c.ColumnType == typeof(bool))) dc = new DataGridViewCheckBoxColumn();
                    else if (c.ColumnEdit is RepositoryItemLookUpEditBase lk && lk.DataSource != null)
                        dc = new DataGridViewComboBoxColumn { DataSource = DevExpress.Data.ListData.GetList(lk.DataSource), DisplayMember = lk.DisplayMember, ValueMember = lk.ValueMember, DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing };
                    else dc = new DataGridViewTextBoxColumn();
                    dc.HeaderText = c.Caption;
                    dc.Name = c.Name ?? c.FieldName;
                    dc.Width = Math.Max(c.Width, 20);
                    dc.Tag = c;
                    // Clicking a header never sorts in this stub. DevExpress sorts on a header
                    // click while OptionsCustomization.AllowSort is on.
                    dc.SortMode = DataGridViewColumnSortMode.NotSortable;
                    dc.ReadOnly = !OptionsBehavior.Editable || OptionsBehavior.ReadOnly || !c.OptionsColumn.AllowEdit || c.OptionsColumn.ReadOnly;
                    g.Columns.Add(dc);
                }
                g.ColumnHeadersVisible = OptionsView.ShowColumnHeaders;
                g.RowHeadersVisible = OptionsView.ShowIndicator;
                g.AutoSizeColumnsMode = OptionsView.ColumnAutoWidth ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None;
                g.AllowUserToAddRows = OptionsView.NewItemRowPosition != NewItemRowPosition.None && OptionsBehavior.Editable && !OptionsBehavior.ReadOnly && g.Columns.Count > 0;
                g.MultiSelect = OptionsSelection.MultiSelect;
                g.RowCount = DataRowCount + (g.AllowUserToAddRows ? 1 : 0);
                g.Invalidate();
            }
            finally { syncing = false; }
        }

        protected override void OnEndUpdate() => SyncColumns();

        internal void OnDataSourceChanged()
        {
            unboundValues.Clear();
            SyncColumns();
            RaiseDataSourceChanged();
            var count = DataRowCount;
            if (count == 0) SetFocusedRowHandleCore(GridControl.InvalidRowHandle);
            else if (focusedRowHandle < 0 || focusedRowHandle >= count) FocusedRowHandle = 0;
            RowCountChanged?.Invoke(this, EventArgs.Empty);
        }

        public override void RefreshData()
        {
            var g = Dgv;
            if (g != null && updateCount == 0)
            {
                var n = DataRowCount + (g.AllowUserToAddRows ? 1 : 0);
                if (g.RowCount != n) { g.RowCount = n; RowCountChanged?.Invoke(this, EventArgs.Empty); }
                g.Invalidate();
            }
        }
        public void RefreshRow(int rowHandle) { if (Dgv != null && rowHandle >= 0 && rowHandle < Dgv.RowCount) Dgv.InvalidateRow(rowHandle); }
        public override void LayoutChanged() => SyncColumns();

        void PopulateColumnsCore()
        {
            foreach (PropertyDescriptor p in ListBindingHelper.GetListItemProperties(DataSource))
            {
                var c = new GridColumn { FieldName = p.Name, Caption = p.DisplayName, Name = "col" + p.Name, ColumnType = p.PropertyType };
                c.View = this; Columns.Add(c); c.Visible = true;
            }
        }
        public void PopulateColumns() { bool was = syncing; syncing = true; try { Columns.Clear(); PopulateColumnsCore(); } finally { syncing = was; } SyncColumns(); }
        public void PopulateColumns(object dataSource) => PopulateColumns();

        // ---- rows and values ----
        public bool IsValidRowHandle(int rowHandle) => rowHandle >= 0 && rowHandle < DataRowCount;
        public bool IsDataRow(int rowHandle) => IsValidRowHandle(rowHandle);
        public bool IsNewItemRow(int rowHandle) => rowHandle == GridControl.NewItemRowHandle;
        public object GetRow(int rowHandle) => IsValidRowHandle(rowHandle) ? Rows[rowHandle] : null;
        public DataRow GetDataRow(int rowHandle) => (GetRow(rowHandle) as DataRowView)?.Row ?? GetRow(rowHandle) as DataRow;
        public object GetFocusedRow() => GetRow(FocusedRowHandle);
        public DataRow GetFocusedDataRow() => GetDataRow(FocusedRowHandle);
        /// <summary>
        /// Every row-handle mapping in this stub returns its argument, so handles are plain list
        /// indexes. In DevExpress, handles follow the view's sorting, filtering and grouping, and
        /// group rows get negative handles.
        /// </summary>
        public int GetRowHandle(int listSourceRowIndex) => listSourceRowIndex;
        public int GetDataSourceRowIndex(int rowHandle) => rowHandle;
        public int GetVisibleRowHandle(int visibleIndex) => visibleIndex;
        /// <summary>
        /// This stub returns its argument, while DevExpress returns the handle of a data row that
        /// belongs to the given group row.
        /// </summary>
        public int GetDataRowHandleByGroupRowHandle(int groupRowHandle) => groupRowHandle;
        /// <summary>
        /// Group values are always null here because this stub does no grouping. DevExpress returns
        /// the value that the group row stands for.
        /// </summary>
        public object GetGroupRowValue(int rowHandle) => null;
        public object GetGroupRowValue(int rowHandle, GridColumn column) => null;
        public int LocateByDisplayText(int startRowHandle, GridColumn column, string text) { for (int i = Math.Max(0, startRowHandle); i < DataRowCount; i++) if (GetRowCellDisplayText(i, column) == text) return i; return GridControl.InvalidRowHandle; }

        public object GetRowCellValue(int rowHandle, string fieldName) { var c = Columns.ColumnByFieldName(fieldName); return c != null ? GetRowCellValue(rowHandle, c) : DevExpress.Data.ListData.GetValue(GetRow(rowHandle), fieldName); }
        public object GetRowCellValue(int rowHandle, GridColumn column)
        {
            var row = GetRow(rowHandle);
            if (row == null || column == null) return null;
            if (column.IsUnbound)
            {
                var key = Tuple.Create(row, column.FieldName);
                unboundValues.TryGetValue(key, out var v);
                if (CustomUnboundColumnData != null)
                {
                    var e = new CustomColumnDataEventArgs(column, rowHandle, v, true, row);
                    CustomUnboundColumnData(this, e);
                    v = e.Value;
                }
                return v;
            }
            return DevExpress.Data.ListData.GetValue(row, column.FieldName);
        }
        public object GetListSourceRowCellValue(int listSourceRowIndex, string fieldName) => GetRowCellValue(listSourceRowIndex, fieldName);
        public object GetListSourceRowCellValue(int listSourceRowIndex, GridColumn column) => GetRowCellValue(listSourceRowIndex, column);
        public object GetFocusedRowCellValue(string fieldName) => GetRowCellValue(FocusedRowHandle, fieldName);
        public object GetFocusedRowCellValue(GridColumn column) => GetRowCellValue(FocusedRowHandle, column);
        public string GetRowCellDisplayText(int rowHandle, GridColumn column)
        {
            var value = GetRowCellValue(rowHandle, column);
            var text = column.ColumnEdit != null ? column.ColumnEdit.GetDisplayText(value) : column.DisplayFormat.GetDisplayText(value);
            if (CustomColumnDisplayText != null)
            {
                var e = new CustomColumnDisplayTextEventArgs(column, value, text, rowHandle);
                CustomColumnDisplayText(this, e);
                text = e.DisplayText;
            }
            return text;
        }
        object CellDisplayValue(int rowHandle, GridColumn column, DataGridViewColumn shown)
        {
            if (!IsValidRowHandle(rowHandle)) return null;
            return shown is DataGridViewTextBoxColumn ? GetRowCellDisplayText(rowHandle, column) : GetRowCellValue(rowHandle, column);
        }

        public void SetRowCellValue(int rowHandle, string fieldName, object value) { var c = Columns.ColumnByFieldName(fieldName); if (c != null) SetRowCellValue(rowHandle, c, value); else { DevExpress.Data.ListData.SetValue(GetRow(rowHandle), fieldName, value); RefreshRow(rowHandle); } }
        public void SetRowCellValue(int rowHandle, GridColumn column, object value)
        {
            var row = GetRow(rowHandle);
            if (row == null || column == null) return;
            CellValueChanging?.Invoke(this, new CellValueChangedEventArgs(rowHandle, column, value));
            if (column.IsUnbound)
            {
                unboundValues[Tuple.Create(row, column.FieldName)] = value;
                CustomUnboundColumnData?.Invoke(this, new CustomColumnDataEventArgs(column, rowHandle, value, false, row));
            }
            else
            {
                if (value is string s && s.Length == 0 && column.ColumnType != typeof(string)) value = null;
                try { DevExpress.Data.ListData.SetValue(row, column.FieldName, value); }
                catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is InvalidCastException) { return; }
            }
            RefreshRow(rowHandle);
            CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(rowHandle, column, value));
        }
        public void SetFocusedRowCellValue(string fieldName, object value) => SetRowCellValue(FocusedRowHandle, fieldName, value);
        public void SetFocusedRowCellValue(GridColumn column, object value) => SetRowCellValue(FocusedRowHandle, column, value);

        public int FocusedRowHandle
        {
            get => focusedRowHandle;
            set
            {
                SetFocusedRowHandleCore(value);
                var g = Dgv;
                if (g != null && IsValidRowHandle(value) && g.Columns.Count > 0 && value < g.RowCount)
                {
                    syncing = true;
                    try { var ci = g.CurrentCell?.ColumnIndex ?? 0; g.CurrentCell = g.Rows[value].Cells[Math.Max(0, ci)]; } catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException) { g.ClearSelection(); g.Rows[value].Selected = true; } finally { syncing = false; }
                }
            }
        }
        void SetFocusedRowHandleCore(int value)
        {
            if (value == focusedRowHandle) return;
            var prev = focusedRowHandle;
            focusedRowHandle = value;
            FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs(prev, value));
        }
        public GridColumn FocusedColumn
        {
            get => focusedColumn;
            set { var prev = focusedColumn; focusedColumn = value; if (prev != value) OnFocusedColumnChanged(prev, value); }
        }
        void OnFocusedColumnChanged(GridColumn prev, GridColumn col) => FocusedColumnChanged?.Invoke(this, new FocusedColumnChangedEventArgs(prev, col));

        public void MoveNext() { if (FocusedRowHandle + 1 < DataRowCount) FocusedRowHandle++; }
        public void MakeRowVisible(int rowHandle) { if (Dgv != null && IsValidRowHandle(rowHandle) && rowHandle < Dgv.RowCount) try { Dgv.FirstDisplayedScrollingRowIndex = rowHandle; } catch (InvalidOperationException) { } }
        public void MakeRowVisible(int rowHandle, bool invalidate) => MakeRowVisible(rowHandle);

        public void AddNewRow()
        {
            var list = Rows;
            if (list == null) return;
            try
            {
                if (list is DataView dv) { var r = dv.Table.NewRow(); dv.Table.Rows.Add(r); }
                else if (list is IBindingList bl && bl.AllowNew) bl.AddNew();
                else return;
            }
            catch (Exception ex) when (ex is ConstraintException || ex is NoNullAllowedException || ex is InvalidOperationException) { return; }
            var handle = list.Count - 1;
            RefreshData();
            InitNewRow?.Invoke(this, new InitNewRowEventArgs(handle));
            FocusedRowHandle = handle;
        }
        public void DeleteRow(int rowHandle)
        {
            var row = GetRow(rowHandle);
            if (row == null) return;
            if (row is DataRowView drv) drv.Row.Delete();
            else Rows.RemoveAt(rowHandle);
            RefreshData();
            if (focusedRowHandle >= DataRowCount) FocusedRowHandle = DataRowCount - 1;
        }
        public void DeleteSelectedRows() { foreach (var h in GetSelectedRows().OrderByDescending(h => h)) DeleteRow(h); }

        // ---- selection ----
        public int[] GetSelectedRows()
        {
            var g = Dgv;
            if (g == null) return IsValidRowHandle(focusedRowHandle) ? new[] { focusedRowHandle } : new int[0];
            var rows = g.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).Where(IsValidRowHandle).OrderBy(i => i).ToArray();
            return rows.Length > 0 || !IsValidRowHandle(focusedRowHandle) ? rows : new[] { focusedRowHandle };
        }
        public void SelectRow(int rowHandle) { if (Dgv != null && rowHandle >= 0 && rowHandle < Dgv.RowCount) Dgv.Rows[rowHandle].Selected = true; }
        public void SelectAll() => Dgv?.SelectAll();
        public void ClearSelection() => Dgv?.ClearSelection();

        // ---- errors, find, sort ----
        public void SetColumnError(GridColumn column, string errorText) => SetColumnError(column, errorText, XtraEditors.DXErrorProvider.ErrorType.Default);
        public void SetColumnError(GridColumn column, string errorText, XtraEditors.DXErrorProvider.ErrorType type)
        {
            var key = column?.FieldName ?? "";
            if (string.IsNullOrEmpty(errorText)) columnErrors.Remove(key); else columnErrors[key] = errorText;
            var g = Dgv;
            if (g != null && IsValidRowHandle(focusedRowHandle) && focusedRowHandle < g.RowCount) g.Rows[focusedRowHandle].ErrorText = string.Join("; ", columnErrors.Values);
        }
        public void ClearColumnErrors() => SetColumnError(null, null);
        /// <summary>
        /// This stub only stores the text and hides no rows, unlike the DevExpress find panel,
        /// which filters the view to the rows that match.
        /// </summary>
        public void ApplyFindFilter(string text) => FindFilterText = text ?? "";
        public void ClearFindFilter() => FindFilterText = "";

        public override void ExportToCsv(string path)
        {
            using (var w = new System.IO.StreamWriter(path, false, System.Text.Encoding.UTF8))
            {
                var cols = VisibleColumns.ToList();
                w.WriteLine(string.Join(",", cols.Select(c => Csv(c.Caption))));
                for (int i = 0; i < DataRowCount; i++) w.WriteLine(string.Join(",", cols.Select(c => Csv(GetRowCellDisplayText(i, c)))));
            }
        }
        static string Csv(string s) => s != null && (s.Contains(",") || s.Contains("\"") || s.Contains("\n")) ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

        // ---- hooks used by the grid ----
        protected virtual void OnCellFormatting(DataGridViewCellFormattingEventArgs e) { }
        protected virtual void OnRowCellClick(int rowHandle, GridColumn column, MouseButtons button, int clicks) { }
        protected virtual void OnRightClick(MouseEventArgs e) { }

        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event FocusedColumnChangedEventHandler FocusedColumnChanged;
        public event CellValueChangedEventHandler CellValueChanged;
        public event CellValueChangedEventHandler CellValueChanging;
        public event CustomColumnDisplayTextEventHandler CustomColumnDisplayText;
        public event CustomColumnDataEventHandler CustomUnboundColumnData;
        public event InitNewRowEventHandler InitNewRow;
        public event ValidateRowEventHandler ValidateRow;
        public event InvalidRowExceptionEventHandler InvalidRowException;
        public event XtraEditors.Controls.BaseContainerValidateEditorEventHandler ValidatingEditor;
        public event CancelEventHandler ShowingEditor;
        /// <summary>
        /// Among the events from ShownEditor through Layout, only SelectionChanged and
        /// RowCountChanged are raised in this class. DevExpress also raises the others during
        /// editing, posting, filtering, sorting, painting and layout changes.
        /// </summary>
        public event EventHandler ShownEditor;
        public event RowObjectEventHandler RowUpdated;
        public event RowFilterEventHandler CustomRowFilter;
        public event EventHandler ColumnFilterChanged;
        public event SelectionChangedEventHandler SelectionChanged;
        public event EventHandler RowCountChanged;
        public event CustomColumnSortEventHandler CustomColumnSort;
        public event CustomDrawEventHandler CustomDrawEmptyForeground;
        public event EventHandler ColumnPositionChanged;
        public event EventHandler Layout;
    }

    public class FocusedRowChangedEventArgs : EventArgs
    {
        public FocusedRowChangedEventArgs(int prevFocusedRowHandle, int focusedRowHandle) { PrevFocusedRowHandle = prevFocusedRowHandle; FocusedRowHandle = focusedRowHandle; }
        public int PrevFocusedRowHandle { get; }
        public int FocusedRowHandle { get; }
    }
    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public class FocusedColumnChangedEventArgs : EventArgs
    {
        public FocusedColumnChangedEventArgs(GridColumn prev, GridColumn focused) { PrevFocusedColumn = prev; FocusedColumn = focused; }
        public GridColumn PrevFocusedColumn { get; }
        public GridColumn FocusedColumn { get; }
    }
    public delegate void FocusedColumnChangedEventHandler(object sender, FocusedColumnChangedEventArgs e);

    public class CellValueChangedEventArgs : EventArgs
    {
        public CellValueChangedEventArgs(int rowHandle, GridColumn column, object value) { RowHandle = rowHandle; Column = column; Value = value; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object Value { get; }
    }
    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public class CustomColumnDisplayTextEventArgs : EventArgs
    {
        public CustomColumnDisplayTextEventArgs(GridColumn column, object value, string displayText, int rowHandle) { Column = column; Value = value; DisplayText = displayText; ListSourceRowIndex = rowHandle; }
        public GridColumn Column { get; }
        public object Value { get; }
        public string DisplayText { get; set; }
        public int ListSourceRowIndex { get; }
    }
    public delegate void CustomColumnDisplayTextEventHandler(object sender, CustomColumnDisplayTextEventArgs e);

    public class CustomColumnDataEventArgs : EventArgs
    {
        public CustomColumnDataEventArgs(GridColumn column, int listSourceRowIndex, object value, bool isGetData, object row) { Column = column; ListSourceRowIndex = listSourceRowIndex; Value = value; IsGetData = isGetData; Row = row; }
        public GridColumn Column { get; }
        public int ListSourceRowIndex { get; }
        public object Value { get; set; }
        public bool IsGetData { get; }
        public object Row { get; }
    }
    public delegate void CustomColumnDataEventHandler(object sender, CustomColumnDataEventArgs e);

    public class ValidateRowEventArgs : EventArgs
    {
        public ValidateRowEventArgs(int rowHandle, object row) { RowHandle = rowHandle; Row = row; }
        public int RowHandle { get; }
        public object Row { get; }
        public bool Valid { get; set; } = true;
        public string ErrorText { get; set; }
    }
    public delegate void ValidateRowEventHandler(object sender, ValidateRowEventArgs e);

    public class InvalidRowExceptionEventArgs : EventArgs
    {
        public InvalidRowExceptionEventArgs(string errorText, int rowHandle, object row) { ErrorText = errorText; RowHandle = rowHandle; Row = row; }
        public string ErrorText { get; set; }
        public XtraEditors.Controls.ExceptionMode ExceptionMode { get; set; }
        public int RowHandle { get; }
        public object Row { get; }
        public Exception Exception { get; set; }
    }
    public delegate void InvalidRowExceptionEventHandler(object sender, InvalidRowExceptionEventArgs e);

    public class RowObjectEventArgs : EventArgs
    {
        public RowObjectEventArgs(int rowHandle, object row) { RowHandle = rowHandle; Row = row; }
        public int RowHandle { get; }
        public object Row { get; }
    }
    public delegate void RowObjectEventHandler(object sender, RowObjectEventArgs e);

    public class RowFilterEventArgs : EventArgs
    {
        public RowFilterEventArgs(int listSourceRow) { ListSourceRow = listSourceRow; }
        public int ListSourceRow { get; }
        public bool Visible { get; set; } = true;
        public bool Handled { get; set; }
    }
    public delegate void RowFilterEventHandler(object sender, RowFilterEventArgs e);

    public class CustomColumnSortEventArgs : EventArgs
    {
        public GridColumn Column { get; set; }
        public object Value1 { get; set; }
        public object Value2 { get; set; }
        public int ListSourceRowIndex1 { get; set; }
        public int ListSourceRowIndex2 { get; set; }
        public int Result { get; set; }
        public bool Handled { get; set; }
        public ColumnSortOrder SortOrder { get; set; }
    }
    public delegate void CustomColumnSortEventHandler(object sender, CustomColumnSortEventArgs e);

    public class CustomDrawEventArgs : EventArgs
    {
        public CustomDrawEventArgs(GraphicsCache cache, Rectangle bounds, AppearanceObject appearance) { Cache = cache; Bounds = bounds; Appearance = appearance; }
        public GraphicsCache Cache { get; }
        public Graphics Graphics => Cache?.Graphics;
        public Rectangle Bounds { get; }
        public AppearanceObject Appearance { get; }
        public bool Handled { get; set; }
    }
    public delegate void CustomDrawEventHandler(object sender, CustomDrawEventArgs e);

    public class RowObjectCustomDrawEventArgs : CustomDrawEventArgs
    {
        public RowObjectCustomDrawEventArgs(GraphicsCache cache, int rowHandle, Rectangle bounds, AppearanceObject appearance) : base(cache, bounds, appearance) { RowHandle = rowHandle; }
        public int RowHandle { get; }
        public object Info { get; set; }
    }
    public delegate void RowObjectCustomDrawEventHandler(object sender, RowObjectCustomDrawEventArgs e);

    public class RowCellCustomDrawEventArgs : CustomDrawEventArgs
    {
        public RowCellCustomDrawEventArgs(GraphicsCache cache, int rowHandle, GridColumn column, object value, string text, Rectangle bounds, AppearanceObject appearance) : base(cache, bounds, appearance)
        { RowHandle = rowHandle; Column = column; CellValue = value; DisplayText = text; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object CellValue { get; }
        public string DisplayText { get; set; }
        public object Cell { get; set; }
    }
    public delegate void RowCellCustomDrawEventHandler(object sender, RowCellCustomDrawEventArgs e);

    public class SelectionChangedEventArgs : EventArgs
    {
        public CollectionChangeAction Action { get; set; } = CollectionChangeAction.Refresh;
    }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
}

namespace DevExpress.XtraGrid.Views.Base.ViewInfo { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }

namespace DevExpress.XtraGrid.Views.Grid
{
    using DevExpress.XtraGrid.Views.Base;

    public enum DrawFocusRectStyle { None, CellFocus, RowFocus, RowFullFocus }
    public enum GridMultiSelectMode { RowSelect, CellSelect, CheckBoxRowSelect }
    public enum NewItemRowPosition { None, Top, Bottom }
    public enum GroupFooterShowMode { Hidden, VisibleIfExpanded, VisibleAlways }
    public enum GridMenuType { User, Summary, Column, Group, Row, AutoFilter }

    public class GridView : ColumnView
    {
        public GridView() { }
        public GridView(GridControl grid) { GridControl = grid; }
        public DrawFocusRectStyle FocusRectStyle { get; set; }
        public int IndicatorWidth { get; set; } = -1;
        public int RowHeight { get; set; } = -1;
        public int ColumnPanelRowHeight { get; set; } = -1;
        public int GroupRowHeight { get; set; } = -1;
        public string NewItemRowText { get; set; }
        public string GroupFormat { get; set; }
        public GridGroupSummaryItemCollection GroupSummary { get; } = new GridGroupSummaryItemCollection();
        public ViewEditFormOptions OptionsEditForm { get; } = new ViewEditFormOptions();
        public ViewCustomizationOptions OptionsCustomization { get; } = new ViewCustomizationOptions();
        public ViewNavigationOptions OptionsNavigation { get; } = new ViewNavigationOptions();
        public ViewDetailOptions OptionsDetail { get; } = new ViewDetailOptions();
        /// <summary>
        /// BestFitColumns and ExpandAllGroups do nothing in this stub. DevExpress sizes columns to
        /// fit their content and expands all group rows.
        /// </summary>
        public void BestFitColumns() { }
        public void BestFitColumns(bool useRowsLimit) { }
        public void ExpandAllGroups() { }
        public void SelectCell(int rowHandle, GridColumn column) { FocusedRowHandle = rowHandle; FocusedColumn = column; }
        public GridViewInfo GetViewInfo() => new GridViewInfo();
        public GridHitInfo CalcHitInfo(Point pt)
        {
            var info = new GridHitInfo();
            var g = Dgv;
            if (g == null) return info;
            var p = g.PointToClient(GridControl.PointToScreen(pt));
            var h = g.HitTest(p.X, p.Y);
            info.HitPoint = pt;
            info.RowHandle = h.RowIndex >= 0 && h.RowIndex < DataRowCount ? h.RowIndex : GridControl.InvalidRowHandle;
            info.Column = h.ColumnIndex >= 0 && h.ColumnIndex < g.Columns.Count ? g.Columns[h.ColumnIndex].Tag as GridColumn : null;
            info.HitTest = h.Type == DataGridViewHitTestType.Cell ? GridHitTest.RowCell : h.Type == DataGridViewHitTestType.ColumnHeader ? GridHitTest.Column : h.Type == DataGridViewHitTestType.RowHeader ? GridHitTest.RowIndicator : GridHitTest.EmptyRow;
            return info;
        }
        public GridHitInfo CalcHitInfo(int x, int y) => CalcHitInfo(new Point(x, y));

        protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= DataRowCount) return;
            var column = Dgv.Columns[e.ColumnIndex].Tag as GridColumn;
            var app = new AppearanceObject();
            if (OptionsView.EnableAppearanceEvenRow && e.RowIndex % 2 == 0) app.Assign(Appearance.EvenRow);
            if (OptionsView.EnableAppearanceOddRow && e.RowIndex % 2 == 1) app.Assign(Appearance.OddRow);
            RowStyle?.Invoke(this, new RowStyleEventArgs(e.RowIndex, app));
            if (column != null && RowCellStyle != null) RowCellStyle(this, new RowCellStyleEventArgs(e.RowIndex, column, GetRowCellValue(e.RowIndex, column), app));
            if (!app.BackColor.IsEmpty) e.CellStyle.BackColor = app.BackColor;
            if (!app.ForeColor.IsEmpty) e.CellStyle.ForeColor = app.ForeColor;
            if (app.Font != AppearanceObject.DefaultFont && app.Font != null) e.CellStyle.Font = app.Font;
        }
        protected override void OnRowCellClick(int rowHandle, GridColumn column, MouseButtons button, int clicks)
        {
            // In this stub the mouse position passed to RowCellClick and RowClick is always 0,0,
            // and RowClick gets no HitInfo. DevExpress reports where the click happened.
            var args = new RowCellClickEventArgs(new DXMouseEventArgs(button, clicks, 0, 0, 0), rowHandle, column, GetRowCellValue(rowHandle, column));
            RowCellClick?.Invoke(this, args);
            RowClick?.Invoke(this, new RowClickEventArgs(new DXMouseEventArgs(button, clicks, 0, 0, 0), rowHandle));
        }
        protected override void OnRightClick(MouseEventArgs e)
        {
            if (PopupMenuShowing == null) return;
            var hit = CalcHitInfo(GridControl.PointToClient(Dgv.PointToScreen(e.Location)));
            var args = new PopupMenuShowingEventArgs(new Menu.GridViewMenu(this), hit, e.Location);
            PopupMenuShowing(this, args);
            if (!args.Allow || args.Menu.Items.Count == 0) return;
            var strip = new ContextMenuStrip();
            foreach (var item in args.Menu.Items)
            {
                var it = item;
                var mi = new ToolStripMenuItem(it.Caption) { Enabled = it.Enabled, Visible = it.Visible };
                mi.Click += (s, x) => it.PerformClick();
                if (it.BeginGroup && strip.Items.Count > 0) strip.Items.Add(new ToolStripSeparator());
                strip.Items.Add(mi);
            }
            strip.Show(Dgv, e.Location);
        }

        public event RowStyleEventHandler RowStyle;
        public event RowCellStyleEventHandler RowCellStyle;
        public event RowCellClickEventHandler RowCellClick;
        public event RowClickEventHandler RowClick;
        /// <summary>
        /// This stub never raises CustomDrawCell, CustomDrawRowIndicator, CustomDrawGroupRow,
        /// CustomRowCellEdit, CustomRowCellEditForEditing or CustomSummaryCalculate. DevExpress
        /// raises them when it paints cells, picks cell editors and computes custom summaries.
        /// </summary>
        public event RowCellCustomDrawEventHandler CustomDrawCell;
        public event RowIndicatorCustomDrawEventHandler CustomDrawRowIndicator;
        public event RowObjectCustomDrawEventHandler CustomDrawGroupRow;
        public event PopupMenuShowingEventHandler PopupMenuShowing;
        public event CustomRowCellEditEventHandler CustomRowCellEdit;
        public event CustomRowCellEditEventHandler CustomRowCellEditForEditing;
        public event CustomSummaryEventHandler CustomSummaryCalculate;
    }

    public class GridViewInfo
    {
        /// <summary>
        /// This stub always returns null. DevExpress returns the layout of a cell that is on
        /// screen, including its bounds.
        /// </summary>
        public GridCellInfo GetGridCellInfo(int rowHandle, GridColumn column) => null;
    }

    public class GridCellInfo
    {
        public Rectangle Bounds { get; set; }
    }

    public class InitNewRowEventArgs : EventArgs
    {
        public InitNewRowEventArgs(int rowHandle) { RowHandle = rowHandle; }
        public int RowHandle { get; }
    }
    public delegate void InitNewRowEventHandler(object sender, InitNewRowEventArgs e);

    public class RowStyleEventArgs : EventArgs
    {
        public RowStyleEventArgs(int rowHandle, AppearanceObject appearance) { RowHandle = rowHandle; Appearance = appearance; }
        public int RowHandle { get; }
        public AppearanceObject Appearance { get; }
        public bool HighPriority { get; set; }
        public GridRowCellState State { get; set; }
    }
    public delegate void RowStyleEventHandler(object sender, RowStyleEventArgs e);

    [Flags] public enum GridRowCellState { Default = 0, Focused = 1, Selected = 2, GridFocused = 4, FocusedCell = 8, Dirty = 16, Even = 32, Odd = 64, FocusedAndGridFocused = 5 }

    public class RowCellStyleEventArgs : EventArgs
    {
        public RowCellStyleEventArgs(int rowHandle, GridColumn column, object cellValue, AppearanceObject appearance) { RowHandle = rowHandle; Column = column; CellValue = cellValue; Appearance = appearance; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object CellValue { get; }
        public AppearanceObject Appearance { get; }
        public GridRowCellState State { get; set; }
    }
    public delegate void RowCellStyleEventHandler(object sender, RowCellStyleEventArgs e);

    public class RowClickEventArgs : DXMouseEventArgs
    {
        public RowClickEventArgs(DXMouseEventArgs e, int rowHandle) : base(e.Button, e.Clicks, e.X, e.Y, e.Delta) { RowHandle = rowHandle; }
        public int RowHandle { get; }
        public GridHitInfo HitInfo { get; set; }
    }
    public delegate void RowClickEventHandler(object sender, RowClickEventArgs e);

    public class RowCellClickEventArgs : DXMouseEventArgs
    {
        public RowCellClickEventArgs(DXMouseEventArgs e, int rowHandle, GridColumn column, object cellValue) : base(e.Button, e.Clicks, e.X, e.Y, e.Delta) { RowHandle = rowHandle; Column = column; CellValue = cellValue; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object CellValue { get; }
    }
    public delegate void RowCellClickEventHandler(object sender, RowCellClickEventArgs e);

    public class IndicatorObjectInfoArgs
    {
        public string DisplayText { get; set; }
        public bool IsRowIndicator { get; set; } = true;
        public Rectangle Bounds { get; set; }
    }

    public class RowIndicatorCustomDrawEventArgs : RowObjectCustomDrawEventArgs
    {
        public RowIndicatorCustomDrawEventArgs(GraphicsCache cache, int rowHandle, Rectangle bounds, AppearanceObject appearance) : base(cache, rowHandle, bounds, appearance) { }
        public new IndicatorObjectInfoArgs Info { get; } = new IndicatorObjectInfoArgs();
    }
    public delegate void RowIndicatorCustomDrawEventHandler(object sender, RowIndicatorCustomDrawEventArgs e);

    public class PopupMenuShowingEventArgs : EventArgs
    {
        public PopupMenuShowingEventArgs(Menu.GridViewMenu menu, GridHitInfo hitInfo, Point point) { Menu = menu; HitInfo = hitInfo; Point = point; }
        public Menu.GridViewMenu Menu { get; set; }
        public GridHitInfo HitInfo { get; }
        public Point Point { get; }
        public bool Allow { get; set; } = true;
    }
    public delegate void PopupMenuShowingEventHandler(object sender, PopupMenuShowingEventArgs e);

    public class CustomRowCellEditEventArgs : EventArgs
    {
        public CustomRowCellEditEventArgs(int rowHandle, GridColumn column, RepositoryItem item) { RowHandle = rowHandle; Column = column; RepositoryItem = item; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public RepositoryItem RepositoryItem { get; set; }
    }
    public delegate void CustomRowCellEditEventHandler(object sender, CustomRowCellEditEventArgs e);

}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    public enum GridHitTest { None, EmptyRow, Row, RowCell, RowIndicator, Column, ColumnButton, GroupPanel, Footer, RowFooter, ColumnPanel, FilterPanel }

    public class GridGroupRowInfo
    {
        public int RowHandle { get; set; }
        public string GroupText { get; set; }
    }

    public class GridHitInfo
    {
        public int RowHandle { get; set; } = GridControl.InvalidRowHandle;
        public GridColumn Column { get; set; }
        public GridHitTest HitTest { get; set; }
        public Point HitPoint { get; set; }
        public bool InRow => HitTest == GridHitTest.RowCell || HitTest == GridHitTest.Row || HitTest == GridHitTest.RowIndicator;
        public bool InRowCell => HitTest == GridHitTest.RowCell;
        public bool IsValid => HitTest != GridHitTest.None;
    }
}

namespace DevExpress.XtraGrid.Menu
{
    public class GridViewMenu : DevExpress.Utils.Menu.DXPopupMenu
    {
        public GridViewMenu(DevExpress.XtraGrid.Views.Grid.GridView view) { View = view; }
        public DevExpress.XtraGrid.Views.Grid.GridView View { get; }
    }
}

namespace DevExpress.XtraGrid.Views.Layout { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }

namespace DevExpress.XtraGrid.Views.Card { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }

namespace DevExpress.XtraGrid.Views.BandedGrid { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
