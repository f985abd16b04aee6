// Stands in for DevExpress drawing types (no package registry serves them); it keeps values and draws nothing.
using System;
using System.Drawing;

namespace DevExpress.Drawing
{
    [Flags]
    public enum DXFontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4 }

    public enum DXDashStyle { Solid, Dash, Dot, Custom }

    public enum DXStringTrimming { None, Character, Word, EllipsisCharacter, EllipsisWord }

    public class DXFont
    {
        public DXFont(string name, float size) : this(name, size, DXFontStyle.Regular) { }
        public DXFont(string name, float size, DXFontStyle style) { Name = name; Size = size; Style = style; }
        public DXFont(string name, float size, FontStyle style) : this(name, size, (DXFontStyle)(int)style) { }
        public DXFont(DXFont prototype, DXFontStyle style) : this(prototype.Name, prototype.Size, style) { }
        public string Name { get; }
        public float Size { get; }
        public DXFontStyle Style { get; }
        public static implicit operator DXFont(Font font) => font == null ? null : new DXFont(font.Name, font.Size, (DXFontStyle)(int)font.Style);
        public static implicit operator Font(DXFont font) => font == null ? null : new Font(font.Name, font.Size, (FontStyle)(int)font.Style);
    }

    public class DXMargins
    {
        public DXMargins() { }
        public DXMargins(int left, int right, int top, int bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
        public DXMargins(float left, float right, float top, float bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
        public float Left { get; set; }
        public float Right { get; set; }
        public float Top { get; set; }
        public float Bottom { get; set; }
        public static implicit operator DXMargins(System.Drawing.Printing.Margins margins) => margins == null ? null : new DXMargins(margins.Left, margins.Right, margins.Top, margins.Bottom);
        public static implicit operator System.Drawing.Printing.Margins(DXMargins margins) => margins == null ? null : new System.Drawing.Printing.Margins((int)margins.Left, (int)margins.Right, (int)margins.Top, (int)margins.Bottom);
    }
}

namespace DevExpress.Drawing.Printing
{
    /// <summary>
    /// Only five kinds exist here; the DevExpress enum has many more, numbered like
    /// System.Drawing.Printing.PaperKind, as these five are.
    /// </summary>
    public enum DXPaperKind { Custom = 0, Letter = 1, A3 = 8, A4 = 9, A5 = 11 }
}
