// Stands in for DevExpress.XtraBars (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraBars
{
    /// <summary>
    /// Imitates the DevExpress bar, accordion and alert components with plain WinForms controls:
    /// BarManager.EndInit turns each bar in Bars into a ToolStrip on Form, AccordionControl redraws
    /// its elements as a TreeView, and AlertControl.Show opens a small topmost form; most other
    /// members only hold what is set on them.
    /// </summary>
    public enum BarItemVisibility { Always, Never, OnlyInCustomizing, OnlyInRuntime }
    public enum BarItemLinkAlignment { Default, Left, Right }
    public enum BarItemPaintStyle { Standard, Caption, CaptionInMenu, CaptionGlyph }
    [Flags] public enum BarLinkUserDefines { None = 0, PaintStyle = 1, Caption = 2, Width = 4, Glyph = 8, KeyTip = 16 }
    public enum BarDockStyle { None, Left, Top, Right, Bottom, Standalone }
    [Flags] public enum BarCanDockStyle { None = 0, Floating = 1, Left = 2, Top = 4, Right = 8, Bottom = 16, Standalone = 32, All = 63 }
    public enum BarMdiMenuMergeStyle { Always, WhenChildActivated, OnlyWhenChildMaximized, Never }
    public enum BarButtonStyle { Default, DropDown, Check, CheckDropDown }

    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarItem item, object link) { Item = item; Link = link; }
        public BarItem Item { get; }
        public object Link { get; }
    }
    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class BarItemAppearances
    {
        public AppearanceObject Normal { get; } = new AppearanceObject();
        public AppearanceObject Hovered { get; } = new AppearanceObject();
        public AppearanceObject Pressed { get; } = new AppearanceObject();
        public AppearanceObject Disabled { get; } = new AppearanceObject();
    }

    public class BarItem : Component
    {
        string caption;
        bool enabled = true;
        BarItemVisibility visibility;
        /// <summary>
        /// Caption, Enabled and Visibility reach the built ToolStrip item through Shown; Hint,
        /// Glyph and the other settings are read once, when EndInit builds it, and Never is the
        /// only Visibility value that hides the item.
        /// </summary>
        internal ToolStripItem Shown;
        public string Caption { get => caption; set { caption = value; if (Shown != null) Shown.Text = value; } }
        public string Name { get; set; }
        public int Id { get; set; }
        public bool Enabled { get => enabled; set { enabled = value; if (Shown != null) Shown.Enabled = value; } }
        public BarItemVisibility Visibility { get => visibility; set { visibility = value; if (Shown != null) Shown.Visible = value != BarItemVisibility.Never; } }
        public BarItemLinkAlignment Alignment { get; set; }
        public BarItemPaintStyle PaintStyle { get; set; }
        public HorzAlignment CaptionAlignment { get; set; }
        public string Hint { get; set; }
        public object Tag { get; set; }
        public int Width { get; set; }
        public bool AutoSize { get; set; } = true;
        public BarManager Manager { get; set; }
        public SuperToolTip SuperTip { get; set; }
        public ImageCollectionImageOptions ImageOptions { get; } = new ImageCollectionImageOptions();
        public Image Glyph { get => ImageOptions.Image; set => ImageOptions.Image = value; }
        public BarItemAppearances ItemAppearance { get; } = new BarItemAppearances();
        public AppearanceObject Appearance => ItemAppearance.Normal;
        public event ItemClickEventHandler ItemClick;
        /// <summary>
        /// Raises only this item's ItemClick, with a null Link; the manager's ItemClick fires only
        /// from clicks on the built ToolStrip item.
        /// </summary>
        public void PerformClick() => ItemClick?.Invoke(this, new ItemClickEventArgs(this, null));
        internal virtual ToolStripItem CreateToolStripItem()
        {
            var b = new ToolStripButton(Caption) { Enabled = Enabled, Visible = Visibility != BarItemVisibility.Never, ToolTipText = Hint, Image = ImageOptions.Image };
            b.Click += (s, e) => PerformClick();
            return Shown = b;
        }
    }

    public class BarButtonItem : BarItem
    {
        public BarButtonItem() { }
        public BarButtonItem(BarManager manager, string caption) { Manager = manager; Caption = caption; }
        public BarButtonStyle ButtonStyle { get; set; }
        /// <summary>
        /// Down and GroupIndex are only stored; the built ToolStripButton is not checkable, so
        /// check-style buttons do not toggle on click as they do in DevExpress.
        /// </summary>
        public bool Down { get; set; }
        public int GroupIndex { get; set; }
    }

    public class SkinDropDownButtonItem : BarButtonItem { }

    public class BarToggleSwitchItem : BarItem { }

    public class BarStaticItem : BarItem
    {
        public string Text { get => Caption; set => Caption = value; }
        internal override ToolStripItem CreateToolStripItem() => Shown = new ToolStripLabel(Caption) { Visible = Visibility != BarItemVisibility.Never };
    }

    public class BarEditItem : BarItem
    {
        object editValue;
        public RepositoryItem Edit { get; set; }
        public object EditValue { get => editValue; set { if (Equals(editValue, value)) return; editValue = value; if (Shown is ToolStripTextBox t) t.Text = Convert.ToString(value); EditValueChanged?.Invoke(this, EventArgs.Empty); } }
        public event EventHandler EditValueChanged;
        public event EventHandler ShownEditor;
        /// <summary>
        /// Shows every editor as a ToolStripTextBox whatever Edit holds, and typed text becomes a
        /// string EditValue; ShownEditor is never raised.
        /// </summary>
        internal override ToolStripItem CreateToolStripItem()
        {
            var t = new ToolStripTextBox { Text = Convert.ToString(EditValue), Visible = Visibility != BarItemVisibility.Never };
            t.TextChanged += (s, e) => { editValue = t.Text; EditValueChanged?.Invoke(this, EventArgs.Empty); };
            return Shown = t;
        }
    }

    public class LinkPersistInfo
    {
        public LinkPersistInfo(BarItem item) { Item = item; }
        public LinkPersistInfo(BarItem item, bool beginGroup) { Item = item; BeginGroup = beginGroup; }
        /// <summary>
        /// Every constructor keeps only the item and any BeginGroup; caption, visibility, width,
        /// glyph and paint style are dropped, while DevExpress applies them to the link.
        /// </summary>
        public LinkPersistInfo(BarLinkUserDefines userDefines, BarItem item, BarItemPaintStyle paintStyle) { Item = item; }
        public LinkPersistInfo(BarLinkUserDefines userDefines, BarItem item, string caption, bool beginGroup, bool visible, bool mostRecentlyUsed, int width, Image glyph, BarItemPaintStyle paintStyle) { Item = item; BeginGroup = beginGroup; }
        public LinkPersistInfo(BarLinkUserDefines userDefines, BarItem item, string caption, bool beginGroup, bool visible, bool mostRecentlyUsed, int width, Image glyph, BarItemPaintStyle paintStyle, string keyTip, string dropDownKeyTip) { Item = item; BeginGroup = beginGroup; }
        public BarItem Item { get; }
        public bool BeginGroup { get; set; }
    }

    public class BarOptions
    {
        public bool UseWholeRow { get; set; }
        public bool DrawDragBorder { get; set; } = true;
        public bool AllowQuickCustomization { get; set; } = true;
        public bool MultiLine { get; set; }
    }

    public class BarAppearances
    {
        public AppearanceObject Normal { get; } = new AppearanceObject();
        public AppearanceObject Hovered { get; } = new AppearanceObject();
        public AppearanceObject Pressed { get; } = new AppearanceObject();
        public AppearanceObject Disabled { get; } = new AppearanceObject();
    }

    public class Bar
    {
        public Bar() { }
        public Bar(BarManager manager) { Manager = manager; }
        public Bar(BarManager manager, string name) { Manager = manager; BarName = name; }
        public BarManager Manager { get; set; }
        public string BarName { get; set; }
        public string Text { get; set; }
        public int DockCol { get; set; }
        public int DockRow { get; set; }
        public BarDockStyle DockStyle { get; set; } = BarDockStyle.Top;
        public BarCanDockStyle CanDockStyle { get; set; } = BarCanDockStyle.All;
        public Point FloatLocation { get; set; }
        public BarOptions OptionsBar { get; } = new BarOptions();
        public BarAppearances BarAppearance { get; } = new BarAppearances();
        public bool Visible { get; set; } = true;
        public List<LinkPersistInfo> LinksPersistInfo { get; } = new List<LinkPersistInfo>();
        public void AddItem(BarItem item) => LinksPersistInfo.Add(new LinkPersistInfo(item));
        internal ToolStrip Strip;
    }

    public class BarItems : List<BarItem>
    {
        public void AddRange(BarItem[] items) => base.AddRange(items);
    }

    // Keeps bars and items; at EndInit each bar becomes a ToolStrip on the form.
    public class BarManager : Component, ISupportInitialize
    {
        public BarManager() { }
        public BarManager(IContainer container) { container?.Add(this); }
        public List<Bar> Bars { get; } = new List<Bar>();
        public BarItems Items { get; } = new BarItems();
        public List<BarDockControl> DockControls { get; } = new List<BarDockControl>();
        public RepositoryItemCollection RepositoryItems { get; } = new RepositoryItemCollection();
        public Control Form { get; set; }
        public Bar MainMenu { get; set; }
        public Bar StatusBar { get; set; }
        public int MaxItemId { get; set; }
        public bool AllowCustomization { get; set; }
        public bool AllowQuickCustomization { get; set; }
        public BarMdiMenuMergeStyle MdiMenuMergeStyle { get; set; }
        public object Controller { get; set; }
        public event ItemClickEventHandler ItemClick;
        public void BeginInit() { }
        /// <summary>
        /// Builds each bar once and only when Form is set; Bottom docks at the bottom and every
        /// other style, Left, Right and floating included, docks at the top, while DockRow,
        /// DockCol, FloatLocation and OptionsBar are not applied.
        /// </summary>
        public void EndInit()
        {
            if (Form == null) return;
            foreach (var bar in Bars)
            {
                if (bar.Strip != null) continue;
                var strip = new ToolStrip { Dock = bar.DockStyle == BarDockStyle.Bottom ? DockStyle.Bottom : DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, Visible = bar.Visible };
                foreach (var link in bar.LinksPersistInfo)
                {
                    if (link.Item == null) continue;
                    if (link.BeginGroup) strip.Items.Add(new ToolStripSeparator());
                    var ti = link.Item.CreateToolStripItem();
                    if (link.Item.Alignment == BarItemLinkAlignment.Right) ti.Alignment = ToolStripItemAlignment.Right;
                    var item = link.Item;
                    ti.Click += (s, e) => ItemClick?.Invoke(this, new ItemClickEventArgs(item, null));
                    strip.Items.Add(ti);
                }
                bar.Strip = strip;
                Form.Controls.Add(strip);
            }
        }
    }

    public class BarDockControl : Control
    {
        public BarManager Manager { get; set; }
        public BarDockControl() { Size = Size.Empty; }
    }

}

namespace DevExpress.XtraBars.Localization
{
    public enum BarString { }
    public class BarLocalizer
    {
        public static BarLocalizer Active { get; set; } = new BarLocalizer();
        public virtual string Language => "English";
        public virtual string GetLocalizedString(BarString id) => id.ToString();
    }
}

namespace DevExpress.XtraBars.Helpers
{
    public static class SkinHelper
    {
        /// <summary>
        /// Does nothing; DevExpress fills the drop-down with skins.
        /// </summary>
        public static void InitSkinGalleryDropDown(object dropDown) { }
    }
}

namespace DevExpress.XtraBars.Ribbon
{
    public class RibbonControl : Control
    {
        public List<BarItem> Items { get; } = new List<BarItem>();
    }
    public class GalleryDropDown : Component
    {
        public void ShowPopup(Point p) { }
    }
}

namespace DevExpress.XtraBars.Ribbon.ViewInfo { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }

namespace DevExpress.XtraBars.ToolbarForm { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }

namespace DevExpress.XtraBars.Docking2010 { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }

namespace DevExpress.XtraBars.Docking { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }

namespace DevExpress.XtraBars.Alerter
{

    public class AlertForm : Form { }

    public class AlertFormEventArgs : EventArgs
    {
        public AlertFormEventArgs(AlertForm form) { AlertForm = form; }
        public AlertForm AlertForm { get; }
    }
    public delegate void AlertFormEventHandler(object sender, AlertFormEventArgs e);

    public class AlertControl : Component
    {
        public AlertControl() { }
        public AlertControl(IContainer container) { container?.Add(this); }
        public int AutoFormDelay { get; set; } = 7000;
        public bool AutoHeight { get; set; }
        public bool ShowCloseButton { get; set; } = true;
        public bool ShowPinButton { get; set; } = true;
        public bool ShowToolTips { get; set; } = true;
        public bool AllowHtmlText { get; set; }
        public AppearanceObject AppearanceCaption { get; } = new AppearanceObject();
        public event AlertFormEventHandler BeforeFormShow;
        public event EventHandler<HyperlinkClickEventArgs> HyperlinkClick;
        public void Show(Form owner, string caption, string text)
        {
            var f = new AlertForm { Text = caption, Width = 320, Height = 110, ShowInTaskbar = false, TopMost = true, StartPosition = FormStartPosition.Manual };
            f.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill });
            var area = Screen.PrimaryScreen.WorkingArea;
            f.Location = new Point(area.Right - f.Width - 8, area.Bottom - f.Height - 8);
            BeforeFormShow?.Invoke(this, new AlertFormEventArgs(f));
            // Closes after AutoFormDelay milliseconds but no sooner than one second: 7000 gives 7
            // s, 500 gives 1 s. Each alert opens at the same corner spot; HyperlinkClick never
            // fires and AllowHtmlText is ignored.
            var t = new Timer { Interval = Math.Max(1000, AutoFormDelay) };
            t.Tick += (s, e) => { t.Dispose(); f.Close(); };
            f.Show(owner);
            t.Start();
        }
    }
}

namespace DevExpress.XtraBars.Navigation
{
    public enum ElementStyle { Group, Item }
    public enum ScrollBarMode { Default, Auto, Touch, Hidden, Fluent }
    public enum ShowFilterControl { Never, Always, Auto }
    public enum ExpandElementMode { Default, Single, Multiple }
    public enum AccordionPopupFormAutoHeightMode { Default, FitContent, None }
    public enum AccordionControlViewType { Standard, HamburgerMenu }
    public enum AccordionControlState { Normal, Minimized }

    public class AccordionElementAppearances
    {
        public AppearanceObject Normal { get; } = new AppearanceObject();
        public AppearanceObject Hovered { get; } = new AppearanceObject();
        public AppearanceObject Pressed { get; } = new AppearanceObject();
        public AppearanceObject Disabled { get; } = new AppearanceObject();
    }

    public class AccordionControlAppearances
    {
        public AccordionElementAppearances Item { get; } = new AccordionElementAppearances();
        public AccordionElementAppearances Group { get; } = new AccordionElementAppearances();
        public AppearanceObject AccordionControl { get; } = new AppearanceObject();
    }

    public class AccordionControlElementCollection : List<AccordionControlElement>
    {
        internal Action Changed;
        public new void Add(AccordionControlElement e) { base.Add(e); Changed?.Invoke(); }
        public void AddRange(AccordionControlElement[] items) { base.AddRange(items); Changed?.Invoke(); }
        public new void Insert(int index, AccordionControlElement e) { base.Insert(index, e); Changed?.Invoke(); }
        public new bool Remove(AccordionControlElement e) { var r = base.Remove(e); Changed?.Invoke(); return r; }
        public new void Clear() { base.Clear(); Changed?.Invoke(); }
    }

    public class AccordionControlElement : Component, ISupportInitialize
    {
        public AccordionControlElement() { }
        public AccordionControlElement(ElementStyle style) { Style = style; }
        public string Text { get; set; }
        public string Name { get; set; }
        public string Hint { get; set; }
        public object Tag { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool Expanded { get; set; }
        public ElementStyle Style { get; set; } = ElementStyle.Group;
        public AccordionElementAppearances Appearance { get; } = new AccordionElementAppearances();
        public ImageCollectionImageOptions ImageOptions { get; } = new ImageCollectionImageOptions();
        public AccordionControlElementCollection Elements { get; } = new AccordionControlElementCollection();
        public AccordionControlElement OwnerElement { get; internal set; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class AccordionOptionsMinimizing
    {
        public AccordionPopupFormAutoHeightMode PopupFormAutoHeightMode { get; set; }
        public int NormalWidth { get; set; }
        public int MinimizedWidth { get; set; }
        public DefaultBoolean AllowMinimizeMode { get; set; }
        public AccordionControlState State { get; set; }
    }

    public class ElementClickEventArgs : EventArgs
    {
        public ElementClickEventArgs(AccordionControlElement element) { Element = element; }
        public AccordionControlElement Element { get; }
        public bool Handled { get; set; }
        public MouseButtons MouseButton { get; set; } = MouseButtons.Left;
    }
    public delegate void ElementClickEventHandler(object sender, ElementClickEventArgs e);

    public class ExpandStateChangedEventArgs : EventArgs
    {
        public ExpandStateChangedEventArgs(AccordionControlElement element) { Element = element; }
        public AccordionControlElement Element { get; }
    }
    public delegate void ExpandStateChangedEventHandler(object sender, ExpandStateChangedEventArgs e);

    // Shows its elements in a WinForms TreeView.
    public class AccordionControl : Control, ISupportInitialize
    {
        readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ShowLines = false, FullRowSelect = true };
        int updateCount;
        public AccordionControl()
        {
            Controls.Add(tree);
            Elements.Changed = Rebuild;
            // Only Item-style elements are selected and reported; Handled and MouseButton are not
            // read afterwards.
            tree.NodeMouseClick += (s, e) => { if (e.Node.Tag is AccordionControlElement el && el.Style == ElementStyle.Item) { SelectedElement = el; ElementClick?.Invoke(this, new ElementClickEventArgs(el)); } };
            tree.AfterExpand += (s, e) => { if (e.Node.Tag is AccordionControlElement el) { el.Expanded = true; ExpandStateChanged?.Invoke(this, new ExpandStateChangedEventArgs(el)); } };
            tree.AfterCollapse += (s, e) => { if (e.Node.Tag is AccordionControlElement el) { el.Expanded = false; ExpandStateChanged?.Invoke(this, new ExpandStateChangedEventArgs(el)); } };
        }
        public AccordionControlElementCollection Elements { get; } = new AccordionControlElementCollection();
        public AccordionControlAppearances Appearance { get; } = new AccordionControlAppearances();
        public AccordionOptionsMinimizing OptionsMinimizing { get; } = new AccordionOptionsMinimizing();
        public AccordionControlViewType ViewType { get; set; }
        public ScrollBarMode ScrollBarMode { get; set; }
        public ShowFilterControl ShowFilterControl { get; set; }
        public ExpandElementMode ExpandElementMode { get; set; }
        public bool AllowItemSelection { get; set; }
        public AccordionControlElement SelectedElement { get; set; }
        public void MakeElementVisible(AccordionControlElement element) { }
        public void ExpandAll() => tree.ExpandAll();
        public void BeginUpdate() => updateCount++;
        /// <summary>
        /// Extra EndUpdate calls clamp the count at zero, and each call that leaves it at zero
        /// rebuilds the tree.
        /// </summary>
        public void EndUpdate() { if (--updateCount <= 0) { updateCount = 0; Rebuild(); } }
        public void BeginInit() => BeginUpdate();
        public void EndInit() => EndUpdate();
        public void Refresh(bool all) => Rebuild();
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Rebuild(); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (Visible) Rebuild(); }
        void Rebuild()
        {
            if (updateCount > 0) return;
            tree.BeginUpdate();
            tree.Nodes.Clear();
            Add(tree.Nodes, Elements, null);
            tree.EndUpdate();
        }
        void Add(TreeNodeCollection nodes, IEnumerable<AccordionControlElement> elements, AccordionControlElement owner)
        {
            foreach (var el in elements.ToList())
            {
                // Hidden elements are skipped along with their children. Only the top-level
                // Elements collection triggers a rebuild on change; edits to nested Elements,
                // Text, Visible or Expanded appear only after Refresh, EndUpdate or a visibility
                // change.
                el.OwnerElement = owner;
                if (!el.Visible) continue;
                var n = new TreeNode(el.Text) { Tag = el };
                Add(n.Nodes, el.Elements, el);
                nodes.Add(n);
                if (el.Expanded) n.Expand();
            }
        }
        public event ElementClickEventHandler ElementClick;
        public event ExpandStateChangedEventHandler ExpandStateChanged;
    }

}
