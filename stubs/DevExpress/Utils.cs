// Stands in for DevExpress.Utils (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }
    public enum HorzAlignment { Default, Near, Center, Far }
    public enum VertAlignment { Default, Top, Center, Bottom }
    public enum WordWrap { Default, Wrap, NoWrap }
    public enum Trimming { Default, None, Character, Word, EllipsisCharacter, EllipsisWord, EllipsisPath }
    public enum FormatType { None, Numeric, DateTime, Custom }
    public enum GroupStyle { Default, Inherited, Light, Title, Card }
    public enum Locations { Default, Top, Bottom, Left, Right }
    public enum ToolTipType { Default, Standard, SuperTip, Flyout }
    public enum ToolTipIconType { None, Application, Asterisk, Error, Exclamation, Hand, Information, Question, Warning, WindLogo }
    public enum ToolTipLocation { Default, BottomLeft, BottomCenter, BottomRight, TopLeft, TopCenter, TopRight, LeftTop, LeftCenter, LeftBottom, RightTop, RightCenter, RightBottom }
    public enum EditorShowMode { Default, MouseDown, MouseUp, Click, MouseDownFocused }

    public struct PointFloat
    {
        public PointFloat(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
        public static implicit operator PointF(PointFloat p) => new PointF(p.X, p.Y);
        public static implicit operator PointFloat(PointF p) => new PointFloat(p.X, p.Y);
    }

    public class FormatInfo
    {
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; } = "";
        public IFormatProvider Format { get; set; }
        public string GetDisplayText(object val)
        {
            if (val == null || val == DBNull.Value) return "";
            if (!string.IsNullOrEmpty(FormatString) && val is IFormattable f)
                return FormatString.Contains("{") ? string.Format(FormatString, val) : f.ToString(FormatString, null);
            return val.ToString();
        }
    }

    public class TextOptions
    {
        public HorzAlignment HAlignment { get; set; }
        public VertAlignment VAlignment { get; set; }
        public WordWrap WordWrap { get; set; }
        public Trimming Trimming { get; set; }
        public void SetTextFormattingMode(object mode) { }
    }

    public class AppearanceOptions
    {
        public bool UseFont { get; set; }
        public bool UseForeColor { get; set; }
        public bool UseBackColor { get; set; }
        public bool UseBorderColor { get; set; }
        public bool UseTextOptions { get; set; }
    }

    public class AppearanceObject
    {
        public static Font DefaultFont { get; set; } = Control.DefaultFont;
        public Font Font { get; set; } = DefaultFont;
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public Color BackColor2 { get; set; }
        public Color BorderColor { get; set; }
        public FontStyle FontStyleDelta { get; set; }
        public AppearanceOptions Options { get; } = new AppearanceOptions();
        public TextOptions TextOptions { get; } = new TextOptions();
        /// <summary>
        /// Copies only font, fore, back and border colors, leaving BackColor2, FontStyleDelta,
        /// Options and TextOptions as they were, while the DevExpress Assign copies all appearance
        /// settings, options included.
        /// </summary>
        public void Assign(AppearanceObject source)
        {
            Font = source.Font; ForeColor = source.ForeColor; BackColor = source.BackColor; BorderColor = source.BorderColor;
        }
        /// <summary>
        /// Clears only font, fore and back colors, leaving border color and options set; the
        /// DevExpress Reset restores every setting.
        /// </summary>
        public void Reset() { Font = DefaultFont; ForeColor = Color.Empty; BackColor = Color.Empty; }
    }

    public class StateAppearances
    {
        public AppearanceObject Normal { get; } = new AppearanceObject();
        public AppearanceObject Hovered { get; } = new AppearanceObject();
        public AppearanceObject Pressed { get; } = new AppearanceObject();
        public AppearanceObject Disabled { get; } = new AppearanceObject();
    }

    public class ImageCollectionImageOptions
    {
        public Image Image { get; set; }
        public Svg.SvgImage SvgImage { get; set; }
        public Size SvgImageSize { get; set; }
        public object ImageToTextAlignment { get; set; }
        public object Location { get; set; }
    }

    public class BaseToolTipItem { }

    public class ToolTipItem : BaseToolTipItem
    {
        public string Text { get; set; }
        public ToolTipIconType Icon { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
    }
    public class ToolTipTitleItem : ToolTipItem { }

    public class SuperToolTip
    {
        public List<BaseToolTipItem> Items { get; } = new List<BaseToolTipItem>();
        /// <summary>
        /// Ignores its argument and adds no items; the DevExpress Setup fills the tooltip's title,
        /// contents and footer from the setup arguments.
        /// </summary>
        public void Setup(object args) { }
    }

    public class ToolTipController : Component
    {
        public static ToolTipController DefaultController { get; } = new ToolTipController();
        readonly ToolTip tip = new ToolTip();
        public ToolTipType ToolTipType { get; set; }
        public ToolTipIconType IconType { get; set; }
        public bool AllowHtmlText { get; set; }
        public bool ShowBeak { get; set; }
        public int InitialDelay { get; set; }
        public int AutoPopDelay { get; set; }
        /// <summary>
        /// Every ShowHint overload and HideHint does nothing here, so no hint appears, whereas the
        /// DevExpress controller shows and hides a hint window; only SetToolTip displays text,
        /// through a WinForms ToolTip.
        /// </summary>
        public void ShowHint(string text, ToolTipLocation location) { }
        public void ShowHint(string text) { }
        public ToolTipControllerShowEventArgs CreateShowArgs() => new ToolTipControllerShowEventArgs();
        public void ShowHint(ToolTipControllerShowEventArgs args, Point location) { }
        public void HideHint() { }
        public void SetToolTip(Control control, string text) { tip.SetToolTip(control, text); }
    }

    public class ToolTipControllerShowEventArgs : EventArgs
    {
        public string ToolTip { get; set; }
        public string Title { get; set; }
        public ToolTipIconType IconType { get; set; }
        public ToolTipType ToolTipType { get; set; }
        public bool AutoHide { get; set; } = true;
    }

    public class HyperlinkClickEventArgs : EventArgs
    {
        public string Link { get; set; }
        public string Text { get; set; }
    }

    public class DXMouseEventArgs : MouseEventArgs
    {
        public DXMouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta) : base(button, clicks, x, y, delta) { }
        public bool Handled { get; set; }
        public static DXMouseEventArgs GetMouseArgs(MouseEventArgs e) => new DXMouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta);
    }
}

namespace DevExpress.Utils.Svg
{
    public class SvgImage
    {
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Both loaders ignore the path or stream and give an empty image of zero size; DevExpress
        /// parses the SVG from them.
        /// </summary>
        public static SvgImage FromFile(string path) => new SvgImage();
        public static SvgImage FromStream(System.IO.Stream stream) => new SvgImage();
    }
}

namespace DevExpress.Utils.Menu
{
    public class DXMenuItem
    {
        public DXMenuItem() { }
        public DXMenuItem(string caption) { Caption = caption; }
        public DXMenuItem(string caption, EventHandler click) { Caption = caption; if (click != null) Click += click; }
        public string Caption { get; set; }
        public bool BeginGroup { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public object Tag { get; set; }
        public Image Image { get; set; }
        public Svg.SvgImage SvgImage { get; set; }
        public event EventHandler Click;
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }
    public class DXPopupMenu : DXMenuItem
    {
        public List<DXMenuItem> Items { get; } = new List<DXMenuItem>();
    }
}

namespace DevExpress.Utils.Drawing
{
    public class GraphicsCache
    {
        public GraphicsCache(Graphics g) { Graphics = g; }
        public Graphics Graphics { get; }
        public void FillRectangle(Brush brush, Rectangle rect) => Graphics.FillRectangle(brush, rect);
        public void FillRectangle(Color color, Rectangle rect) { using (var b = new SolidBrush(color)) Graphics.FillRectangle(b, rect); }
        public void DrawString(string s, Font font, Brush brush, Rectangle rect, StringFormat format) => Graphics.DrawString(s, font, brush, rect, format);
        public void DrawString(string s, Font font, Brush brush, Rectangle rect) => Graphics.DrawString(s, font, brush, rect);
    }
}
namespace DevExpress.Utils.Serializing { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.Utils.Paint { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.Utils.Gesture { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.Utils.Extensions { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.Utils.Controls { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
