// Stands in for DevExpress.XtraLayout (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraLayout.Utils;
using Padding = DevExpress.XtraLayout.Utils.Padding;

namespace DevExpress.XtraLayout
{
    public enum SizeConstraintsType { Default, SupportHorzAlignment, Custom }
    public enum TextAlignModeItem { UseParentOptions, AutoSize, CustomSize, UseParentOptionsOrAutoSize }
    public enum TextAlignMode { AlignInLayoutControl, AlignInGroups, AlignInGroupsRecursive, AutoSize, CustomSize }

    public class BaseLayoutItem : Component, ISupportInitialize
    {
        LayoutVisibility visibility;
        public string Name { get; set; }
        public virtual string Text { get; set; }
        public string CustomizationFormText { get; set; }
        public Point Location { get; set; }
        public Size Size { get; set; }
        public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
        public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }
        public Padding Padding { get; set; } = new Padding(5);
        public Padding Spacing { get; set; }
        public Size MinSize { get; set; }
        public Size MaxSize { get; set; }
        public SizeConstraintsType SizeConstraintsType { get; set; }
        public bool TextVisible { get; set; } = true;
        public Size TextSize { get; set; }
        public int TextToControlDistance { get; set; } = 5;
        public Locations TextLocation { get; set; }
        public TextAlignModeItem TextAlignMode { get; set; }
        public bool AllowHtmlStringInCaption { get; set; }
        public object Tag { get; set; }
        public AppearanceObject AppearanceItemCaption { get; } = new AppearanceObject();
        public AppearanceObject AppearanceItemCaptionDisabled { get; } = new AppearanceObject();
        public LayoutControlGroup Parent { get; internal set; }
        public LayoutControl Owner => Parent?.Owner;
        public LayoutVisibility Visibility { get => visibility; set { visibility = value; Owner?.PerformItemsLayout(); } }
        public bool Visible => visibility != LayoutVisibility.Never;
        public bool IsHidden => !Visible;
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class LayoutControlItem : BaseLayoutItem
    {
        Control control;
        public LayoutControlItem() { }
        public LayoutControlItem(LayoutControl layout, Control control) { Control = control; layout?.Root.Items.Add(this); }
        public Control Control { get => control; set { control = value; Owner?.AttachControl(value); } }
        public ContentAlignment ControlAlignment { get; set; }
        public ImageCollectionImageOptions ImageOptions { get; } = new ImageCollectionImageOptions();
        public LayoutControlItem Move(BaseLayoutItem target, object insertType) => this;
    }

    public class EmptySpaceItem : BaseLayoutItem { public EmptySpaceItem() { TextVisible = false; } }

    public class LayoutGroupItemCollection : List<BaseLayoutItem>
    {
        readonly LayoutControlGroup group;
        public LayoutGroupItemCollection(LayoutControlGroup group) { this.group = group; }
        public new void Add(BaseLayoutItem item) { item.Parent = group; base.Add(item); if (item is LayoutControlItem ci) group.Owner?.AttachControl(ci.Control); group.Owner?.PerformItemsLayout(); }
        public void AddRange(BaseLayoutItem[] items) { foreach (var i in items) Add(i); }
        public new bool Remove(BaseLayoutItem item) { var r = base.Remove(item); group.Owner?.PerformItemsLayout(); return r; }
        public IEnumerable<BaseLayoutItem> All => this.SelectMany(i => i is LayoutControlGroup g ? new[] { i }.Concat(g.Items.All) : new[] { i });
    }

    public abstract class LayoutGroup : BaseLayoutItem { public abstract LayoutGroupItemCollection Items { get; } }

    public class LayoutControlGroup : LayoutGroup
    {
        internal LayoutControl owner;
        public LayoutControlGroup() { Items = new LayoutGroupItemCollection(this); }
        public new LayoutControl Owner => owner ?? Parent?.Owner;
        public override LayoutGroupItemCollection Items { get; }
        public bool GroupBordersVisible { get; set; } = true;
        public DefaultBoolean EnableIndentsWithoutBorders { get; set; }
        public GroupStyle GroupStyle { get; set; }
        public bool Expanded { get; set; } = true;
        public AppearanceObject AppearanceGroup { get; } = new AppearanceObject();
        public OptionsPrintControl OptionsPrint { get; } = new OptionsPrintControl();
        public LayoutControlItem AddItem(string text, Control control) { var i = new LayoutControlItem { Text = text, Control = control }; Items.Add(i); return i; }
        public LayoutControlItem AddItem() { var i = new LayoutControlItem(); Items.Add(i); return i; }
        public BaseLayoutItem AddItem(BaseLayoutItem item) { Items.Add(item); return item; }
        public void BeginUpdate() => Owner?.BeginUpdate();
        public void EndUpdate() => Owner?.EndUpdate();
        internal int CaptionHeight => TextVisible && GroupBordersVisible ? 22 : 0;
    }

    public class OptionsView
    {
        public bool RightToLeftMirroringApplied { get; set; }
    }

    public class OptionsCustomizationForm
    {
        public Rectangle? DesignTimeCustomizationFormPositionAndSize { get; set; }
    }

    public class OptionsPrintControl
    {
        public AppearanceObject AppearanceItem { get; } = new AppearanceObject();
        public AppearanceObject AppearanceItemControl { get; } = new AppearanceObject();
        public AppearanceObject AppearanceItemText { get; } = new AppearanceObject();
        public AppearanceObject AppearanceGroupCaption { get; } = new AppearanceObject();
    }

    public class LayoutAppearanceCollection
    {
        public AppearanceObject Control { get; } = new AppearanceObject();
    }

    // Places each item's control inside the rectangle its item describes, and draws the captions.
    public class LayoutControl : Panel, ISupportInitialize
    {
        LayoutControlGroup root;
        int updateCount;
        public LayoutControl() { AutoScroll = true; Root = new LayoutControlGroup { Name = "Root", GroupBordersVisible = false, TextVisible = false }; SetStyle(ControlStyles.ResizeRedraw, true); }
        public LayoutControlGroup Root { get => root; set { root = value; if (value != null) value.owner = this; PerformItemsLayout(); } }
        public OptionsView OptionsView { get; } = new OptionsView();
        public OptionsCustomizationForm OptionsCustomizationForm { get; } = new OptionsCustomizationForm();
        public OptionsPrintControl OptionsPrint { get; } = new OptionsPrintControl();
        public LayoutAppearanceCollection Appearance { get; } = new LayoutAppearanceCollection();
        public bool AllowCustomization { get; set; } = true;
        public object MenuManager { get; set; }
        public IEnumerable<BaseLayoutItem> Items => root.Items.All;
        public LayoutControlItem GetItemByControl(Control control) => Items.OfType<LayoutControlItem>().FirstOrDefault(i => i.Control == control);
        public LayoutControlItem AddItem(string text, Control control) => root.AddItem(text, control);
        public void BeginUpdate() => updateCount++;
        public void EndUpdate() { if (--updateCount <= 0) { updateCount = 0; PerformItemsLayout(); } }
        public void BeginInit() => BeginUpdate();
        public void EndInit() => EndUpdate();
        public void BestFit() { }
        internal void AttachControl(Control c) { if (c != null && c.Parent != this) Controls.Add(c); }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); PerformItemsLayout(); }

        readonly List<Tuple<Rectangle, BaseLayoutItem>> captions = new List<Tuple<Rectangle, BaseLayoutItem>>();
        bool laying;
        internal void PerformItemsLayout()
        {
            if (updateCount > 0 || root == null || laying) return;
            laying = true;
            try
            {
                captions.Clear();
                var area = root.Size.IsEmpty ? ClientRectangle : new Rectangle(Point.Empty, root.Size);
                LayoutGroup(root, area, true);
                Invalidate();
            }
            finally { laying = false; }
        }
        void LayoutGroup(LayoutControlGroup group, Rectangle bounds, bool visible)
        {
            var pad = group.Padding;
            var inner = new Rectangle(bounds.X + pad.Left, bounds.Y + pad.Top + group.CaptionHeight, Math.Max(0, bounds.Width - pad.Left - pad.Right), Math.Max(0, bounds.Height - pad.Top - pad.Bottom - group.CaptionHeight));
            if (group != root && group.CaptionHeight > 0 && visible) captions.Add(Tuple.Create(new Rectangle(bounds.X, bounds.Y, bounds.Width, group.CaptionHeight), (BaseLayoutItem)group));
            int flowY = inner.Y;
            foreach (var item in group.Items)
            {
                bool shown = visible && item.Visible;
                Rectangle r;
                if (item.Size.IsEmpty)
                {
                    int fh = item is LayoutControlItem li && li.Control != null ? Math.Max(li.Control.Height, 20) + item.Padding.Vertical : 30;
                    r = new Rectangle(inner.X, flowY, inner.Width, fh);
                    if (shown) flowY += fh;
                }
                else r = new Rectangle(inner.X + item.Location.X, inner.Y + item.Location.Y, item.Size.Width, item.Size.Height);
                if (RightToLeft == RightToLeft.Yes && !OptionsView.RightToLeftMirroringApplied) r.X = inner.Right - (r.X - inner.X) - r.Width;
                if (item is LayoutControlGroup g) { LayoutGroup(g, r, shown); continue; }
                if (!(item is LayoutControlItem ci) || ci.Control == null) continue;
                var c = ci.Control;
                c.Visible = shown;
                if (!shown) continue;
                var cr = new Rectangle(r.X + item.Padding.Left, r.Y + item.Padding.Top, Math.Max(1, r.Width - item.Padding.Horizontal), Math.Max(1, r.Height - item.Padding.Vertical));
                if (item.TextVisible && !string.IsNullOrEmpty(item.Text))
                {
                    var font = item.AppearanceItemCaption.Font ?? Font;
                    if (item.TextLocation == Locations.Top)
                    {
                        int th = TextRenderer.MeasureText(item.Text, font).Height;
                        captions.Add(Tuple.Create(new Rectangle(cr.X, cr.Y, cr.Width, th), item));
                        cr = new Rectangle(cr.X, cr.Y + th + 2, cr.Width, Math.Max(1, cr.Height - th - 2));
                    }
                    else
                    {
                        int tw = (item.TextSize.Width > 0 ? item.TextSize.Width : TextRenderer.MeasureText(item.Text, font).Width) + item.TextToControlDistance;
                        tw = Math.Min(tw, cr.Width / 2);
                        bool right = RightToLeft == RightToLeft.Yes;
                        captions.Add(Tuple.Create(new Rectangle(right ? cr.Right - tw : cr.X, cr.Y, tw, cr.Height), item));
                        cr = new Rectangle(right ? cr.X : cr.X + tw, cr.Y, cr.Width - tw, cr.Height);
                    }
                }
                int h = c is XtraEditors.BaseEdit && !(c is XtraEditors.MemoEdit) ? Math.Min(Math.Max(c.Height, 20), cr.Height) : cr.Height;
                c.Bounds = new Rectangle(cr.X, cr.Y, cr.Width, h);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (var cap in captions)
            {
                var item = cap.Item2;
                var font = (item is LayoutControlGroup g ? g.AppearanceGroup.Font : item.AppearanceItemCaption.Font) ?? Font;
                var color = item.AppearanceItemCaption.ForeColor.IsEmpty ? ForeColor : item.AppearanceItemCaption.ForeColor;
                var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | (RightToLeft == RightToLeft.Yes ? TextFormatFlags.Right | TextFormatFlags.RightToLeft : TextFormatFlags.Left);
                TextRenderer.DrawText(e.Graphics, item.Text, font, cap.Item1, color, flags);
            }
        }
    }
}

namespace DevExpress.XtraLayout.Utils
{
    public enum LayoutVisibility { Always, Never, OnlyInCustomization, OnlyInRuntime }

    public struct Padding
    {
        public Padding(int all) { Left = Right = Top = Bottom = all; }
        public Padding(int left, int right, int top, int bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        public int All { get => Left; set { Left = Right = Top = Bottom = value; } }
        public int Horizontal => Left + Right;
        public int Vertical => Top + Bottom;
        public static Padding Empty => new Padding(0);
    }
}

namespace DevExpress.XtraLayout.Customization { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
