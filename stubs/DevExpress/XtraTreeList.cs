// Stands in for DevExpress.XtraTreeList (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList
{
    public class TreeListOptionsBehavior
    {
        public bool ReadOnly { get; set; }
        public bool Editable { get; set; } = true;
        public bool AutoPopulateColumns { get; set; } = true;
    }

    public class TreeListOptionsView
    {
        public bool AutoWidth { get; set; } = true;
        public bool ShowColumns { get; set; } = true;
        public bool ShowIndicator { get; set; } = true;
    }

    // Shows the rows of its data source as a WinForms TreeView, nested by KeyFieldName/ParentFieldName.
    public class TreeList : Control, ISupportInitialize
    {
        readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        object dataSource;
        int updateCount;
        public TreeList()
        {
            Controls.Add(tree);
            tree.AfterSelect += (s, e) => FocusedNodeChanged?.Invoke(this, new FocusedNodeChangedEventArgs(e.Node?.Tag as TreeListNode));
            tree.DoubleClick += (s, e) => OnDoubleClick(e);
            tree.KeyDown += (s, e) => OnKeyDown(e);
        }
        public object DataSource { get => dataSource; set { dataSource = value; Rebuild(); } }
        public string KeyFieldName { get; set; } = "ID";
        public string ParentFieldName { get; set; } = "ParentID";
        public List<TreeListColumn> Columns { get; } = new List<TreeListColumn>();
        /// <summary>
        /// These options are only stored, so no column headers, indicator or cell editing appear,
        /// unlike DevExpress.
        /// </summary>
        public TreeListOptionsBehavior OptionsBehavior { get; } = new TreeListOptionsBehavior();
        public TreeListOptionsView OptionsView { get; } = new TreeListOptionsView();
        public XtraGrid.Views.Base.ViewAppearances Appearance { get; } = new XtraGrid.Views.Base.ViewAppearances();
        /// <summary>
        /// Stored only, so the nesting indent is left to the TreeView.
        /// </summary>
        public int TreeLevelWidth { get; set; }
        public void ExpandToLevel(int level) { foreach (TreeNode n in tree.Nodes) Expand(n, level, 0); }
        void Expand(TreeNode n, int level, int depth) { if (depth <= level) { n.Expand(); foreach (TreeNode c in n.Nodes) Expand(c, level, depth + 1); } }
        public void ExpandAll() => tree.ExpandAll();
        public void BeginUpdate() => updateCount++;
        public void EndUpdate() { if (--updateCount <= 0) { updateCount = 0; Rebuild(); } }
        public void BeginInit() => BeginUpdate();
        public void EndInit() => EndUpdate();
        void Rebuild()
        {
            if (updateCount > 0) return;
            tree.BeginUpdate();
            tree.Nodes.Clear();
            var rows = ListData.GetList(dataSource);
            if (rows != null)
            {
                var nodes = new Dictionary<string, TreeNode>();
                var all = new List<Tuple<object, TreeNode>>();
                foreach (var row in rows)
                {
                    // Columns are never created automatically here, so with an empty Columns list
                    // every node text is empty. DevExpress instead builds columns from the data
                    // when AutoPopulateColumns is set.
                    var shown = Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).Select(c => Convert.ToString(ListData.GetValue(row, c.FieldName)));
                    var n = new TreeNode(string.Join("  ", shown)) { Tag = new TreeListNode(row) };
                    ((TreeListNode)n.Tag).View = n;
                    nodes[Convert.ToString(ListData.GetValue(row, KeyFieldName))] = n;
                    all.Add(Tuple.Create(row, n));
                }
                foreach (var t in all)
                {
                    var parentKey = Convert.ToString(ListData.GetValue(t.Item1, ParentFieldName));
                    if (nodes.TryGetValue(parentKey, out var p) && p != t.Item2) p.Nodes.Add(t.Item2); else tree.Nodes.Add(t.Item2);
                }
            }
            tree.EndUpdate();
        }
        public event FocusedNodeChangedEventHandler FocusedNodeChanged;
    }

    public class FocusedNodeChangedEventArgs : EventArgs
    {
        public FocusedNodeChangedEventArgs(TreeListNode node) { Node = node; }
        public TreeListNode Node { get; }
    }
    public delegate void FocusedNodeChangedEventHandler(object sender, FocusedNodeChangedEventArgs e);
}

namespace DevExpress.XtraTreeList.Columns
{
    public class TreeListColumn
    {
        bool visible;
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public string Name { get; set; }
        public bool Visible { get => visible; set { visible = value; if (value && VisibleIndex < 0) VisibleIndex = 0; } }
        public int VisibleIndex { get; set; } = -1;
        public int Width { get; set; }
        public int MinWidth { get; set; }
        public AppearanceObject AppearanceCell { get; } = new AppearanceObject();
        public AppearanceObject AppearanceHeader { get; } = new AppearanceObject();
        public FormatInfo Format { get; } = new FormatInfo();
    }
}

namespace DevExpress.XtraTreeList.Nodes
{
    public class TreeListNode
    {
        public TreeListNode(object row) { Row = row; }
        internal TreeNode View;
        public object Row { get; }
        public int Level => View?.Level ?? 0;
        public bool Expanded { get => View?.IsExpanded ?? false; set { if (value) View?.Expand(); else View?.Collapse(); } }
        public object GetValue(string fieldName) => ListData.GetValue(Row, fieldName);
    }
}

namespace DevExpress.XtraTreeList.ViewInfo { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
