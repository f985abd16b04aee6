// Stands in for DevExpress.XtraGrid (DevExpress WinForms suite; no package registry here serves it).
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
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    public enum ColumnSortMode { Default, Value, DisplayText, Custom }

    public class EmbeddedNavigator
    {
        public EmbeddedNavigatorButtons Buttons { get; } = new EmbeddedNavigatorButtons();
        public bool Visible { get; set; }
        public System.Windows.Forms.Padding Margin { get; set; }
    }
    public class NavigatorButton { public bool Visible { get; set; } = true; public bool Enabled { get; set; } = true; }
    public class EmbeddedNavigatorButtons
    {
        public NavigatorButton Append { get; } = new NavigatorButton();
        public NavigatorButton Remove { get; } = new NavigatorButton();
        public NavigatorButton Edit { get; } = new NavigatorButton();
        public NavigatorButton CancelEdit { get; } = new NavigatorButton();
    }

    public class ViewCollection : List<BaseView>
    {
        public void AddRange(BaseView[] views) => base.AddRange(views);
    }

    // Grid control: hosts a WinForms DataGridView in virtual mode; the main view supplies rows and columns.
    public class GridControl : XtraEditors.Container.EditorContainer, ISupportInitialize
    {
        public const int InvalidRowHandle = -2147483648;
        public const int NewItemRowHandle = -2147483647;
        public const int AutoFilterRowHandle = -2147483646;
        object dataSource;
        BaseView mainView;
        internal readonly DataGridView Grid = new DataGridView
        {
            Dock = DockStyle.Fill, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            RowHeadersWidth = 24, BackgroundColor = SystemColors.Window
        };
        public GridControl()
        {
            Size = new Size(400, 200);
            Controls.Add(Grid);
            Grid.DoubleClick += (s, e) => OnDoubleClick(e);
            Grid.Click += (s, e) => OnClick(e);
            Grid.KeyDown += (s, e) => OnKeyDown(e);
            Grid.KeyPress += (s, e) => OnKeyPress(e);
            Grid.KeyUp += (s, e) => OnKeyUp(e);
            Grid.MouseDown += (s, e) => OnMouseDown(e);
            Grid.MouseUp += (s, e) => OnMouseUp(e);
            Grid.MouseClick += (s, e) => OnMouseClick(e);
            Grid.MouseDoubleClick += (s, e) => OnMouseDoubleClick(e);
            Grid.MouseMove += (s, e) => OnMouseMove(e);
        }
        public object DataSource { get => dataSource; set { dataSource = value; (mainView as ColumnView)?.OnDataSourceChanged(); } }
        public string DataMember { get; set; }
        public BaseView MainView { get => mainView; set { mainView = value; if (value != null) { value.GridControl = this; if (!ViewCollection.Contains(value)) ViewCollection.Add(value); (value as ColumnView)?.OnDataSourceChanged(); } } }
        public BaseView DefaultView => mainView;
        /// <summary>
        /// FocusedView in this stub always returns the main view and discards any value set, unlike
        /// DevExpress, where setting it moves focus to the given view.
        /// </summary>
        public BaseView FocusedView { get => mainView; set { } }
        public ViewCollection ViewCollection { get; } = new ViewCollection();
        public ViewCollection Views => ViewCollection;
        public EmbeddedNavigator EmbeddedNavigator { get; } = new EmbeddedNavigator();
        public bool UseEmbeddedNavigator { get; set; }
        public object MenuManager { get; set; }
        public UserLookAndFeelHolder LookAndFeel { get; } = new UserLookAndFeelHolder();
        public void RefreshDataSource() => (mainView as ColumnView)?.OnDataSourceChanged();
        /// <summary>
        /// BeginUpdate and EndUpdate do nothing in this stub, whereas in DevExpress they hold off
        /// repainting between the pair and refresh the control once at the end.
        /// </summary>
        public void BeginUpdate() { }
        public void EndUpdate() { }
        public void BeginInit() { }
        public void EndInit() { (mainView as ColumnView)?.SyncColumns(); }
        public void ForceInitialize() => (mainView as ColumnView)?.SyncColumns();
        /// <summary>
        /// ShowPrintPreview and Print are empty in this stub; in DevExpress they open a print
        /// preview and send the grid to a printer.
        /// </summary>
        public void ShowPrintPreview() { }
        public void Print() { }
        public void ExportToXlsx(string path) => mainView?.ExportToXlsx(path);
        /// <summary>
        /// This stub ignores the options argument here and in the matching CSV overload, so both
        /// behave like the path-only calls; DevExpress applies the given export options.
        /// </summary>
        public void ExportToXlsx(string path, object options) => mainView?.ExportToXlsx(path);
        public void ExportToCsv(string path) => mainView?.ExportToCsv(path);
        public void ExportToCsv(string path, object options) => mainView?.ExportToCsv(path);
        public void ExportToPdf(string path) => mainView?.ExportToPdf(path);
    }

    public class GridSummaryItem
    {
        public GridSummaryItem() { }
        public GridSummaryItem(SummaryItemType type, string fieldName, string displayFormat) { SummaryType = type; FieldName = fieldName; DisplayFormat = displayFormat; }
        public SummaryItemType SummaryType { get; set; } = SummaryItemType.None;
        public string FieldName { get; set; }
        public string DisplayFormat { get; set; }
        public object Tag { get; set; }
        public GridColumn ShowInGroupColumnFooter { get; set; }
    }

    public class GridColumnSummaryItem : GridSummaryItem
    {
        public GridColumnSummaryItem() { }
        public GridColumnSummaryItem(SummaryItemType type) { SummaryType = type; }
        public GridColumnSummaryItem(SummaryItemType type, string fieldName, string displayFormat) : base(type, fieldName, displayFormat) { }
        public GridColumnSummaryItem(SummaryItemType type, string fieldName, string displayFormat, object tag) : base(type, fieldName, displayFormat) { Tag = tag; }
    }

    public class GridGroupSummaryItem : GridSummaryItem
    {
        public GridGroupSummaryItem() { }
        public GridGroupSummaryItem(SummaryItemType type, string fieldName, GridColumn showInColumn, string displayFormat) : base(type, fieldName, displayFormat) { ShowInGroupColumnFooter = showInColumn; }
    }

    public class GridGroupSummaryItemCollection : List<GridGroupSummaryItem>
    {
        public GridGroupSummaryItem Add(SummaryItemType type, string fieldName, GridColumn showInColumn, string displayFormat)
        { var i = new GridGroupSummaryItem(type, fieldName, showInColumn, displayFormat); Add(i); return i; }
        public void AddRange(GridGroupSummaryItem[] items) => base.AddRange(items);
    }

    public class GridColumnSummaryItemCollection : List<GridColumnSummaryItem>
    {
        public GridColumnSummaryItem Add(SummaryItemType type, string fieldName, string displayFormat)
        { var i = new GridColumnSummaryItem(type, fieldName, displayFormat); Add(i); return i; }
        public GridColumnSummaryItem Add(SummaryItemType type) { var i = new GridColumnSummaryItem(type); Add(i); return i; }
        public void AddRange(GridColumnSummaryItem[] items) => base.AddRange(items);
    }

}

namespace DevExpress.XtraGrid.Localization
{
    public enum GridStringId { }
    public class GridLocalizer
    {
        public static GridLocalizer Active { get; set; } = new GridLocalizer();
        public virtual string Language => "English";
        /// <summary>
        /// This stub returns the enum member's name, and GridStringId has no members here, unlike
        /// DevExpress, whose localizer maps each string id to interface text.
        /// </summary>
        public virtual string GetLocalizedString(GridStringId id) => id.ToString();
    }
}

namespace DevExpress.XtraGrid.Columns
{
    public enum FixedStyle { None, Left, Right }
    public enum AutoFilterCondition { Default, Like, Equals, Contains, BeginsWith, EndsWith }

    public class OptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool AllowFocus { get; set; } = true;
        public bool FixedWidth { get; set; }
        public bool ShowInCustomizationForm { get; set; } = true;
        public bool TabStop { get; set; } = true;
        public DefaultBoolean AllowSort { get; set; }
        public DefaultBoolean AllowGroup { get; set; }
        public bool ShowCaption { get; set; } = true;
    }

    public class OptionsColumnFilter
    {
        public AutoFilterCondition AutoFilterCondition { get; set; }
        public bool AllowFilter { get; set; } = true;
    }

    public class GridColumnSortInfo : DevExpress.XtraGrid.Views.Base.ColumnSortInfo
    {
        public GridColumnSortInfo(GridColumn column, DevExpress.Data.ColumnSortOrder order) : base(column, order) { }
    }

    public class GridColumn : Component
    {
        string fieldName = "", caption;
        bool visible;
        int visibleIndex = -1, width = 75;
        public ColumnView View { get; internal set; }
        void Changed() => View?.SyncColumns();
        public string FieldName { get => fieldName; set { fieldName = value ?? ""; Changed(); } }
        public string Caption { get => caption ?? fieldName; set { caption = value; Changed(); } }
        public string Name { get; set; }
        public bool Visible { get => visible; set { if (visible == value) return; visible = value; if (value && visibleIndex < 0) visibleIndex = View?.Columns.Count(c => c.visible) ?? 0; if (!value) visibleIndex = -1; Changed(); } }
        public int VisibleIndex { get => visibleIndex; set { visibleIndex = value; visible = value >= 0; Changed(); } }
        public int Width { get => width; set { width = value; Changed(); } }
        public int VisibleWidth => width;
        public int MinWidth { get; set; }
        public int MaxWidth { get; set; }
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public FormatInfo GroupFormat { get; } = new FormatInfo();
        RepositoryItem columnEdit;
        public RepositoryItem ColumnEdit { get => columnEdit; set { columnEdit = value; Changed(); } }
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public OptionsColumnFilter OptionsFilter { get; } = new OptionsColumnFilter();
        public AppearanceObject AppearanceCell { get; } = new AppearanceObject();
        public AppearanceObject AppearanceHeader { get; } = new AppearanceObject();
        public GridColumnSummaryItemCollection Summary { get; } = new GridColumnSummaryItemCollection();
        public GridColumnSummaryItem SummaryItem { get { if (Summary.Count == 0) Summary.Add(new GridColumnSummaryItem { FieldName = fieldName }); return Summary[0]; } }
        public UnboundColumnType UnboundType { get; set; }
        public ColumnSortOrder SortOrder { get; set; }
        public ColumnSortMode SortMode { get; set; }
        public int GroupIndex { get; set; } = -1;
        public FixedStyle Fixed { get; set; }
        public string ToolTip { get; set; }
        public object Tag { get; set; }
        public ShowButtonModeEnum ShowButtonMode { get; set; }
        public ImageCollectionImageOptions ImageOptions { get; } = new ImageCollectionImageOptions();
        public Type ColumnType { get; internal set; } = typeof(object);
        public bool IsUnbound => UnboundType != UnboundColumnType.Bound;
        /// <summary>
        /// BestFit does nothing in this stub; in DevExpress it resizes the column to fit its
        /// contents.
        /// </summary>
        public void BestFit() { }
    }

    public class GridColumnCollection : CollectionBase, IEnumerable<GridColumn>
    {
        readonly ColumnView view;
        public GridColumnCollection(ColumnView view) { this.view = view; }
        public GridColumn this[int index] => (GridColumn)InnerList[index];
        public GridColumn this[string fieldName] => ColumnByFieldName(fieldName) ?? ColumnByName(fieldName);
        public GridColumn ColumnByFieldName(string fieldName) => this.FirstOrDefault(c => string.Equals(c.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
        public GridColumn ColumnByName(string name) => this.FirstOrDefault(c => c.Name == name);
        public new IEnumerator<GridColumn> GetEnumerator() => InnerList.Cast<GridColumn>().GetEnumerator();
        IEnumerator<GridColumn> IEnumerable<GridColumn>.GetEnumerator() => GetEnumerator();
        public void Add(GridColumn column) { column.View = view; InnerList.Add(column); view.SyncColumns(); }
        public void AddRange(GridColumn[] columns) { foreach (var c in columns) { c.View = view; InnerList.Add(c); } view.SyncColumns(); }
        public GridColumn AddField(string fieldName) { var c = new GridColumn { FieldName = fieldName }; Add(c); return c; }
        public GridColumn AddVisible(string fieldName) { var c = new GridColumn { FieldName = fieldName }; Add(c); c.Visible = true; return c; }
        public GridColumn AddVisible(string fieldName, string caption) { var c = AddVisible(fieldName); c.Caption = caption; return c; }
        public void Remove(GridColumn column) { InnerList.Remove(column); view.SyncColumns(); }
        public bool Contains(GridColumn column) => InnerList.Contains(column);
        public int IndexOf(GridColumn column) => InnerList.IndexOf(column);
        protected override void OnClearComplete() => view.SyncColumns();
        public void BeginUpdate() => view.BeginUpdate();
        public void EndUpdate() => view.EndUpdate();
    }
}
namespace DevExpress.XtraGrid.Repository { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.XtraGrid.Locking { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.XtraGrid.Drawing { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
