/*
 * Draws a card-like panel as a filled, optionally bordered rounded rectangle and clips the
 * control's window region to the same shape. The panel paints itself entirely in OnPaint, and
 * CreateRoundedPath supplies the shape to both OnPaint and ApplyRoundedRegion. The region is
 * rebuilt when the handle is created, on resize and when CornerRadius changes, while the colour
 * and thickness setters only request a repaint.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RalveDor.AppForms.Home
{
    [DesignerCategory("Code")]
    public class HomeTabCardPanel : Panel
    {
        private Color _fillColor = Color.White;
        private Color _borderColor = Color.FromArgb(230, 233, 241);
        private int _cornerRadius = 18;
        private int _borderThickness = 1;

        public HomeTabCardPanel()
        {
            // UserPaint and AllPaintingInWmPaint, together with the empty OnPaintBackground, leave
            // all drawing to OnPaint. Double buffering reduces flicker, and ResizeRedraw repaints
            // on every resize.
            SetStyle(
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor,
                true);

            // A transparent BackColor is only accepted because SupportsTransparentBackColor was
            // set above, so this must come after SetStyle.
            BackColor = Color.Transparent;
            Padding = new Padding(12);
        }

        [Category("Daqiq Appearance")]
        [DefaultValue(typeof(Color), "White")]
        public Color FillColor
        {
            get => _fillColor;
            // Setting the same colour returns early without a repaint.
            set
            {
                if (_fillColor == value)
                    return;

                _fillColor = value;
                Invalidate();
            }
        }

        [Category("Daqiq Appearance")]
        [DefaultValue(typeof(Color), "230, 233, 241")]
        public Color BorderColor
        {
            get => _borderColor;
            set
            {
                if (_borderColor == value)
                    return;

                _borderColor = value;
                Invalidate();
            }
        }

        [Category("Daqiq Appearance")]
        [DefaultValue(18)]
        public int CornerRadius
        {
            get => _cornerRadius;
            set
            {
                // Negative radii are clamped to 0, which gives square corners. The region depends
                // on the radius, so it is rebuilt as well as repainted.
                int normalizedValue = Math.Max(0, value);
                if (_cornerRadius == normalizedValue)
                    return;

                _cornerRadius = normalizedValue;
                ApplyRoundedRegion();
                Invalidate();
            }
        }

        [Category("Daqiq Appearance")]
        [DefaultValue(1)]
        public int BorderThickness
        {
            get => _borderThickness;
            set
            {
                // Clamped to 0 or more; 0 hides the border in OnPaint.
                int normalizedValue = Math.Max(0, value);
                if (_borderThickness == normalizedValue)
                    return;

                _borderThickness = normalizedValue;
                Invalidate();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyRoundedRegion();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ApplyRoundedRegion();
        }

        /// <summary>
        /// Left empty so no default background is drawn under the rounded fill; the corners outside
        /// the path are cut away by the region.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle bounds = ClientRectangle;
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;

            // Shrunk by one pixel so the right and bottom edges of the path fall inside the client
            // area; for example, 100x50 becomes 99x49.
            bounds.Width -= 1;
            bounds.Height -= 1;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            using (GraphicsPath path = CreateRoundedPath(bounds, _cornerRadius))
            using (var fillBrush = new SolidBrush(_fillColor))
            {
                e.Graphics.FillPath(fillBrush, path);

                // The border is skipped when the thickness is 0 or the colour is fully
                // transparent.
                if (_borderThickness > 0 && _borderColor.A > 0)
                {
                    using (var pen = new Pen(_borderColor, _borderThickness))
                    {
                        e.Graphics.DrawPath(pen, path);
                    }
                }
            }
        }

        private void ApplyRoundedRegion()
        {
            // Skipped until a handle exists and the size is positive. The region is applied when
            // the handle is created, or on the next resize or radius change.
            if (!IsHandleCreated || Width <= 0 || Height <= 0)
                return;

            // Uses the same one-pixel shrink as OnPaint so the clip matches the drawn shape.
            Rectangle bounds = ClientRectangle;
            bounds.Width -= 1;
            bounds.Height -= 1;

            using (GraphicsPath path = CreateRoundedPath(bounds, _cornerRadius))
            {
                // The previous region is disposed before it is replaced.
                Region?.Dispose();
                Region = new Region(path);
            }
        }

        private static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            // Radius is clamped to between 0 and half the smaller side. For example, with 99x49
            // bounds and radius 18, the diameter is 36.
            int normalizedRadius = Math.Max(0, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2));
            int diameter = normalizedRadius * 2;

            // A zero radius, whether set on the property or caused by a side under 2 pixels,
            // yields a plain rectangle.
            if (normalizedRadius <= 0)
            {
                path.AddRectangle(bounds);
                path.CloseFigure();
                return path;
            }

            // Corners are added clockwise starting at the top-left, and CloseFigure joins them
            // with straight edges.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();

            return path;
        }
    }
}
