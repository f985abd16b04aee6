/*
 * Draws small vector glyphs and a two-band wave decoration into transparent 32-bit ARGB bitmaps
 * with GDI+. GetCachedIcon builds a string key from the icon kind and three colors, returns the
 * stored bitmap when one exists, and otherwise calls CreateIcon. CreateIcon sets up a 160-pixel
 * canvas scaled to a 24-unit grid and hands it to a Draw routine chosen by kind. Those routines
 * share CreateStrokePen and RoundedRectanglePath and work in grid units, so their coordinates do
 * not depend on pixel size. CreateDualWaveImage works on its own: it sizes a bitmap from its
 * arguments and stretches normalized point tables through Scale into filled spline shapes.
 */
namespace App
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;

    internal static class IconRenderer
    {
        /// <summary>
        /// Edge length of every cached icon in pixels; CreateIcon divides it by 24 so that the
        /// drawing routines work on a 24 by 24 grid.
        /// </summary>
        private const int IconPixels = 160;
        /// <summary>
        /// Guards IconCache: both the lookup and the insert in GetCachedIcon take this lock, while
        /// bitmap creation happens outside it.
        /// </summary>
        private static readonly object CacheGate = new object();
        /// <summary>
        /// Maps the kind-and-colors key to the first bitmap stored for it. Nothing in this class
        /// removes entries, so each distinct combination stays cached once created.
        /// </summary>
        private static readonly Dictionary<string, Image> IconCache = new Dictionary<string, Image>(StringComparer.Ordinal);

        /// <summary>
        /// Upper edge of the front band. Points are fractions of image width (X) and height (Y) and
        /// become pixels through Scale. Starting X at -0.010 puts the band's left end just outside
        /// the bitmap.
        /// </summary>
        private static readonly PointF[] OrangeTop = new PointF[]
        {
            new PointF(-0.010F, 0.052F),
            new PointF(0.047F, 0.180F),
            new PointF(0.095F, 0.290F),
            new PointF(0.142F, 0.390F),
            new PointF(0.190F, 0.478F),
            new PointF(0.237F, 0.553F),
            new PointF(0.284F, 0.615F),
            new PointF(0.302F, 0.632F)
        };

        /// <summary>
        /// Lower edge of the same band, listed right to left so that, appended after OrangeTop, the
        /// outline runs around the shape. It starts at OrangeTop's last point, which forms the
        /// band's pointed right tip.
        /// </summary>
        private static readonly PointF[] OrangeBottom = new PointF[]
        {
            new PointF(0.302F, 0.632F),
            new PointF(0.284F, 0.627F),
            new PointF(0.237F, 0.590F),
            new PointF(0.190F, 0.540F),
            new PointF(0.142F, 0.478F),
            new PointF(0.095F, 0.410F),
            new PointF(0.047F, 0.330F),
            new PointF(-0.010F, 0.232F)
        };

        /// <summary>
        /// Upper edge of the back band, spanning from -0.010 to 1.010 of the width. Its Y values
        /// sink to 0.745 near the middle and rise to 0.005 at the right edge.
        /// </summary>
        private static readonly PointF[] BlueTop = new PointF[]
        {
            new PointF(-0.010F, 0.300F),
            new PointF(0.047F, 0.390F),
            new PointF(0.095F, 0.466F),
            new PointF(0.142F, 0.534F),
            new PointF(0.190F, 0.590F),
            new PointF(0.237F, 0.640F),
            new PointF(0.284F, 0.683F),
            new PointF(0.332F, 0.714F),
            new PointF(0.379F, 0.733F),
            new PointF(0.427F, 0.745F),
            new PointF(0.474F, 0.745F),
            new PointF(0.521F, 0.733F),
            new PointF(0.569F, 0.708F),
            new PointF(0.616F, 0.671F),
            new PointF(0.664F, 0.627F),
            new PointF(0.711F, 0.565F),
            new PointF(0.758F, 0.503F),
            new PointF(0.806F, 0.430F),
            new PointF(0.853F, 0.342F),
            new PointF(0.900F, 0.248F),
            new PointF(0.948F, 0.143F),
            new PointF(1.010F, 0.005F)
        };

        /// <summary>
        /// Lower edge of the back band, running right to left from 0.440 height at the right border
        /// to (0.56, 1.010), just below the bottom edge, where CreateDualWaveImage continues along
        /// the bottom.
        /// </summary>
        private static readonly PointF[] BlueBottom = new PointF[]
        {
            new PointF(1.010F, 0.440F),
            new PointF(0.948F, 0.547F),
            new PointF(0.900F, 0.627F),
            new PointF(0.853F, 0.702F),
            new PointF(0.806F, 0.764F),
            new PointF(0.758F, 0.826F),
            new PointF(0.711F, 0.882F),
            new PointF(0.664F, 0.932F),
            new PointF(0.616F, 0.969F),
            new PointF(0.560F, 1.010F)
        };

        /// <summary>
        /// Returns a shared icon for the kind and colors. The key joins the kind name and each
        /// color's ToArgb value with '|'. Colors that have equal ARGB values therefore share one
        /// entry. light and badge are part of the key for every kind, although only the shield uses
        /// them.
        /// </summary>
        public static Image GetCachedIcon(IconKind kind, Color color, Color light, Color badge)
        {
            string colorName = kind.ToString() + "|" + color.ToArgb().ToString() + "|" + light.ToArgb().ToString() + "|" + badge.ToArgb().ToString();

            lock (CacheGate)
            {
                Image cached;

                if (IconCache.TryGetValue(colorName, out cached))
                {
                    return cached;
                }
            }

            // Rendering runs outside the lock so other lookups are not blocked. Two threads that
            // miss the same key can both render here.
            Image icon = CreateIcon(kind, color, light, badge);

            lock (CacheGate)
            {
                // Only the first bitmap stored for a key is kept, and every caller returns that
                // stored instance, so racing callers still get one image per key.
                if (!IconCache.ContainsKey(colorName))
                {
                    IconCache[colorName] = icon;
                }

                return IconCache[colorName];
            }
        }

        /// <summary>
        /// Any kind without its own case falls to the default branch and gets the shield.
        /// </summary>
        private static Image CreateIcon(IconKind kind, Color color, Color light, Color badge)
        {
            Bitmap bitmap = new Bitmap(IconPixels, IconPixels, PixelFormat.Format32bppArgb);
            bitmap.SetResolution(300f, 300f);

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;

                // 160 / 24 is about 6.67, so a 1.9-unit stroke in the Draw routines comes out
                // about 12.7 pixels wide.
                float scale = IconPixels / 24f;

                g.ScaleTransform(scale, scale);

                switch (kind)
                {
                    case IconKind.Phone:
                        DrawPhone(g, color);
                        break;

                    case IconKind.Mail:
                        DrawMail(g, color);
                        break;

                    case IconKind.Pin:
                        DrawPin(g, color);
                        break;

                    case IconKind.Building:
                        DrawBuilding(g, color);
                        break;

                    case IconKind.Document:
                        DrawDocument(g, color);
                        break;

                    case IconKind.Calendar:
                        DrawCalendar(g, color);
                        break;

                    default:
                        DrawShield(g, color, light, badge);
                        break;
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Widths are in the caller's grid units and are multiplied by the current transform. Round
        /// caps and joins soften the corners of the outline icons.
        /// </summary>
        private static Pen CreateStrokePen(Color color, float width)
        {
            return new Pen(color, width)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
        }

        /// <summary>
        /// Traces four quarter arcs clockwise, starting at the top-left corner at 180 degrees. The
        /// straight sides come from the joins between consecutive arcs and from CloseFigure. The
        /// shape holds only while radius is at most half of width and height; past that the arcs
        /// overlap. Example: DrawMail's 19-wide box with radius 1.8 gets diameter 3.6, so its
        /// top-right arc starts at x = 2.5 + 19 - 3.6 = 17.9.
        /// </summary>
        private static GraphicsPath RoundedRectanglePath(float x, float y, float width, float height, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float diameter = radius * 2f;

            path.AddArc(x, y, diameter, diameter, 180f, 90f);
            path.AddArc(x + width - diameter, y, diameter, diameter, 270f, 90f);
            path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(x, y + height - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Outlines a handset as one closed figure of lines and cubic Beziers. Each segment starts
        /// at the previous end point, so moving one point means moving its neighbor too.
        /// </summary>
        private static void DrawPhone(Graphics g, Color color)
        {
            using (GraphicsPath path = new GraphicsPath())
            using (Pen pen = CreateStrokePen(color, 1.9f))
            {
                path.StartFigure();
                path.AddLine(22F, 16.92F, 22F, 19.92F);
                path.AddBezier(22F, 19.92F, 22F, 21.02F, 21F, 22.00F, 19.82F, 21.92F);
                path.AddBezier(19.82F, 21.92F, 16.80F, 21.60F, 13.80F, 20.50F, 11.19F, 18.85F);
                path.AddBezier(11.19F, 18.85F, 8.80F, 17.30F, 6.70F, 15.20F, 5.19F, 12.85F);
                path.AddBezier(5.19F, 12.85F, 3.50F, 10.20F, 2.45F, 7.20F, 2.12F, 4.18F);
                path.AddBezier(2.12F, 4.18F, 2.00F, 3.00F, 2.90F, 2.00F, 4.11F, 2.00F);
                path.AddLine(4.11F, 2.00F, 7.11F, 2.00F);
                path.AddBezier(7.11F, 2.00F, 8.10F, 2.00F, 8.95F, 2.75F, 9.11F, 3.72F);
                path.AddBezier(9.11F, 3.72F, 9.25F, 4.68F, 9.48F, 5.62F, 9.81F, 6.53F);
                path.AddBezier(9.81F, 6.53F, 10.08F, 7.26F, 9.90F, 8.10F, 9.36F, 8.64F);
                path.AddLine(9.36F, 8.64F, 8.09F, 9.91F);
                path.AddBezier(8.09F, 9.91F, 9.50F, 12.40F, 11.60F, 14.50F, 14.09F, 15.91F);
                path.AddLine(14.09F, 15.91F, 15.36F, 14.64F);
                path.AddBezier(15.36F, 14.64F, 15.90F, 14.10F, 16.74F, 13.92F, 17.47F, 14.19F);
                path.AddBezier(17.47F, 14.19F, 18.38F, 14.52F, 19.32F, 14.75F, 20.28F, 14.89F);
                path.AddBezier(20.28F, 14.89F, 21.27F, 15.03F, 22.02F, 15.92F, 22F, 16.92F);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// An envelope: the rounded box plus a three-point flap meeting at (12, 13).
        /// </summary>
        private static void DrawMail(Graphics g, Color color)
        {
            using (Pen pen = CreateStrokePen(color, 1.9f))
            using (GraphicsPath path = RoundedRectanglePath(2.5F, 4.8F, 19F, 14.4F, 1.8F))
            {
                g.DrawPath(pen, path);
                g.DrawLines(pen, new PointF[]
                {
                    new PointF(3.2F, 6.2F),
                    new PointF(12F, 13F),
                    new PointF(20.8F, 6.2F)
                });
            }
        }

        private static void DrawPin(Graphics g, Color color)
        {
            using (Pen pen = CreateStrokePen(color, 1.9f))
            using (GraphicsPath path = new GraphicsPath())
            {
                // The arc lies on a radius-7 circle centered at (12, 9.2). GDI+ angles run
                // clockwise from the positive X axis, so starting at 135 degrees gives (7.05,
                // 14.15). Sweeping 270 degrees ends at (16.95, 14.15), exactly where the two lines
                // to the tip at (12, 21.8) begin and end.
                path.AddArc(5F, 2.2F, 14F, 14F, 135F, 270F);
                path.AddLine(16.95F, 14.15F, 12F, 21.8F);
                path.AddLine(12F, 21.8F, 7.05F, 14.15F);
                path.CloseFigure();

                g.DrawPath(pen, path);
                // The inner ring, 5.2 across, shares the arc's center (12, 9.2).
                g.DrawEllipse(pen, 9.4F, 6.6F, 5.2F, 5.2F);
            }
        }

        /// <summary>
        /// A tower with two wings standing on a ground line at y = 21.2, with a door stroke at x =
        /// 12 and filled window squares.
        /// </summary>
        private static void DrawBuilding(Graphics g, Color color)
        {
            using (Pen pen = CreateStrokePen(color, 1.5f))
            using (SolidBrush brush = new SolidBrush(color))
            using (GraphicsPath main = RoundedRectanglePath(8.2F, 2.8F, 7.6F, 18.4F, 1.2F))
            using (GraphicsPath left = RoundedRectanglePath(3.4F, 8.2F, 4.8F, 13F, 0.9F))
            using (GraphicsPath right = RoundedRectanglePath(15.8F, 8.2F, 4.8F, 13F, 0.9F))
            {
                g.DrawPath(pen, main);
                g.DrawPath(pen, left);
                g.DrawPath(pen, right);

                g.DrawLine(pen, 1.8F, 21.2F, 22.2F, 21.2F);
                g.DrawLine(pen, 12F, 17.6F, 12F, 21.2F);

                float size = 1.35F;

                // Tower windows: four rows 2.9 apart, at y = 5.4, 8.3, 11.2 and 14.1, in two
                // columns.
                for (int row = 0; row < 4; row++)
                {
                    float y = 5.4F + row * 2.9F;

                    g.FillRectangle(brush, 9.9F, y, size, size);
                    g.FillRectangle(brush, 12.75F, y, size, size);
                }

                // Wing windows: three rows at y = 11, 13.9 and 16.8. They start lower than the
                // tower's because the wings begin at y = 8.2.
                for (int row = 0; row < 3; row++)
                {
                    float y = 11F + row * 2.9F;

                    g.FillRectangle(brush, 5.1F, y, size, size);
                    g.FillRectangle(brush, 17.55F, y, size, size);
                }
            }
        }

        /// <summary>
        /// A page with a folded top-right corner. The outline cuts the corner diagonally from (14,
        /// 2.2) to (19, 7.2), and the separate fold lines draw the turned-over flap.
        /// </summary>
        private static void DrawDocument(Graphics g, Color color)
        {
            using (Pen pen = CreateStrokePen(color, 1.6f))
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddLines(new PointF[]
                {
                    new PointF(5F, 2.2F),
                    new PointF(14F, 2.2F),
                    new PointF(19F, 7.2F),
                    new PointF(19F, 21.8F),
                    new PointF(5F, 21.8F)
                });
                path.CloseFigure();

                g.DrawPath(pen, path);
                g.DrawLines(pen, new PointF[]
                {
                    new PointF(14F, 2.2F),
                    new PointF(14F, 7.2F),
                    new PointF(19F, 7.2F)
                });
                g.DrawLine(pen, 8.2F, 11.8F, 15.8F, 11.8F);
                g.DrawLine(pen, 8.2F, 15.2F, 15.8F, 15.2F);
                g.DrawLine(pen, 8.2F, 18.6F, 15.8F, 18.6F);
            }
        }

        /// <summary>
        /// Body, two binding posts rising above the body top at 4.6, a header rule at y = 9.6, and
        /// a 3 by 4 grid of day squares.
        /// </summary>
        private static void DrawCalendar(Graphics g, Color color)
        {
            using (Pen pen = CreateStrokePen(color, 1.6f))
            using (SolidBrush brush = new SolidBrush(color))
            using (GraphicsPath path = RoundedRectanglePath(3F, 4.6F, 18F, 16.8F, 2F))
            {
                g.DrawPath(pen, path);
                g.DrawLine(pen, 8F, 2.6F, 8F, 6.6F);
                g.DrawLine(pen, 16F, 2.6F, 16F, 6.6F);
                g.DrawLine(pen, 3F, 9.6F, 21F, 9.6F);

                float size = 1.5F;

                for (int row = 0; row < 3; row++)
                {
                    for (int col = 0; col < 4; col++)
                    {
                        // Columns fall at x = 6.2, 9.5, 12.8 and 16.1, and rows at y = 11.9, 14.8
                        // and 17.7. The last square ends at 17.6, inside the body's right edge at
                        // 21.
                        g.FillRectangle(brush, 6.2F + col * 3.3F, 11.9F + row * 2.9F, size, size);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a nearly full-size badge circle, then draws the shield and check shrunk inside it.
        /// </summary>
        private static void DrawShield(Graphics g, Color color, Color light, Color badge)
        {
            using (SolidBrush badgeBrush = new SolidBrush(badge))
            {
                g.FillEllipse(badgeBrush, 0.2F, 0.2F, 23.6F, 23.6F);
            }

            // The three transforms scale about the grid center: a point p maps to (p - 12) * 0.58
            // + (12, 12.2). So the shield top (12, 2.6) lands near y = 6.75 and its bottom (12,
            // 21.6) near y = 17.77. Pen widths shrink by the same factor. Save and Restore put
            // back the plain 24-unit transform afterwards.
            GraphicsState state = g.Save();
            g.TranslateTransform(12F, 12.2F);
            g.ScaleTransform(0.58F, 0.58F);
            g.TranslateTransform(-12F, -12F);

            using (Pen pen = CreateStrokePen(color, 1.9f))
            using (Pen checkPen = CreateStrokePen(light, 2.2f))
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddLine(12F, 2.6F, 19.6F, 5.4F);
                path.AddLine(19.6F, 5.4F, 19.6F, 11F);
                path.AddBezier(19.6F, 11F, 19.6F, 15.8F, 16.4F, 19.2F, 12F, 21.6F);
                path.AddBezier(12F, 21.6F, 7.6F, 19.2F, 4.4F, 15.8F, 4.4F, 11F);
                path.AddLine(4.4F, 11F, 4.4F, 5.4F);
                path.CloseFigure();

                g.DrawPath(pen, path);
                // The check uses light with a wider pen (2.2 before the 0.58 shrink) and is drawn
                // after the outline, so it sits on top.
                g.DrawLines(checkPen, new PointF[]
                {
                    new PointF(8.6F, 12.4F),
                    new PointF(11.1F, 14.9F),
                    new PointF(15.8F, 9.6F)
                });
            }

            g.Restore(state);
        }

        /// <summary>
        /// Renders two overlapping filled waves at three pixels per unit of width and height, with
        /// a floor of 60 by 12. For example, 100 by 10 gives 300 by 30, while 100 by 3 rounds to 9
        /// rows and is raised to 12. backWave fills the blue shape, drawn first, and frontWave
        /// fills the orange one painted over it.
        /// </summary>
        public static Image CreateDualWaveImage(float width, float height, Color backWave, Color frontWave)
        {
            int imageWidth = Math.Max(60, (int)Math.Round(width * 3f));
            int imageHeight = Math.Max(12, (int)Math.Round(height * 3f));

            Bitmap bitmap = new Bitmap(imageWidth, imageHeight, PixelFormat.Format32bppArgb);
            bitmap.SetResolution(300f, 300f);

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using (GraphicsPath orange = new GraphicsPath())
                using (GraphicsPath blue = new GraphicsPath())
                using (SolidBrush orangeBrush = new SolidBrush(frontWave))
                using (SolidBrush blueBrush = new SolidBrush(backWave))
                {
                    // AddCurve appends a cardinal spline with tension 0.4. Because no new figure
                    // is started, the curves and the line join into one outline. The gap between
                    // BlueTop's end and BlueBottom's start becomes a straight edge beyond the
                    // right border.
                    blue.AddCurve(Scale(BlueTop, imageWidth, imageHeight), 0.4f);
                    blue.AddCurve(Scale(BlueBottom, imageWidth, imageHeight), 0.4f);
                    // Runs two pixels below the bottom edge, from 0.56 of the width back to x =
                    // -2, so the fill reaches past the bottom and left borders.
                    blue.AddLine(0.56F * imageWidth, imageHeight + 2F, -2F, imageHeight + 2F);
                    blue.CloseFigure();
                    g.FillPath(blueBrush, blue);

                    orange.AddCurve(Scale(OrangeTop, imageWidth, imageHeight), 0.4f);
                    orange.AddCurve(Scale(OrangeBottom, imageWidth, imageHeight), 0.4f);
                    orange.CloseFigure();
                    g.FillPath(orangeBrush, orange);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Returns a new array with X multiplied by width and Y by height, leaving the static
        /// tables unchanged. For example, (0.5, 0.25) at 300 by 30 becomes (150, 7.5).
        /// </summary>
        private static PointF[] Scale(PointF[] points, int width, int height)
        {
            PointF[] result = new PointF[points.Length];

            for (int i = 0; i < points.Length; i++)
            {
                result[i] = new PointF(points[i].X * width, points[i].Y * height);
            }

            return result;
        }
    }
}
