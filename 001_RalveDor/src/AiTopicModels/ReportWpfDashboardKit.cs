/*
 * Holds shared dashboard helpers: a number formatter with exact and compact forms, a GDI+
 * rounded-rectangle fill, and a WPF pie/donut element. Format strings, units and affixes come from
 * UiStrings and are applied with the invariant culture. The pie sums its values and draws one
 * wedge per positive value clockwise from twelve o'clock. It then covers the centre with the
 * surface brush to form a ring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace AiTopicModels
{
    // Formats dashboard numbers either exactly or compactly with thousand/million/billion units.
    internal static class NumberFormatter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Percent rounds to one decimal away from zero (12.35 becomes 12.4). Count uses
        /// Math.Round's default to-even rounding (2.5 becomes 2). Quantity is formatted unrounded.
        /// Every other kind is rounded to decimals clamped to 0..4.
        /// </summary>
        public static string FormatNumberWithDigits(decimal value, DashboardNumberKind numberKind, int decimals)
        {
            switch (numberKind)
            {
                case DashboardNumberKind.Percent:
                    decimal percentValue = Math.Round(value, 1, MidpointRounding.AwayFromZero);
                    return percentValue.ToString(UiStrings.CsZ(), Inv) + UiStrings.lh();
                case DashboardNumberKind.Count:
                    decimal countValue = Math.Round(value, 0);
                    return countValue.ToString(UiStrings.Csb(), Inv);
                case DashboardNumberKind.Quantity:
                    return value.ToString(UiStrings.ecA(), Inv);
                default:
                    int kinds = decimals < 0 ? 0 : decimals > 4 ? 4 : decimals;
                    decimal moneyValue = Math.Round(value, kinds, MidpointRounding.AwayFromZero);
                    // With no decimals the format is UiStrings.Csb(); otherwise it is
                    // UiStrings.cJj() followed by one zero per decimal, so decimals 7 gives four
                    // zeros.
                    return moneyValue.ToString(kinds == 0 ? UiStrings.Csb() : UiStrings.cJj() + new string('0', kinds), Inv);
            }
        }

        public static string FormatCompactNumber(decimal value, DashboardNumberKind numberKind)
        {
            if (numberKind == DashboardNumberKind.Percent)
            {
                decimal percentValue = Math.Round(value, 1, MidpointRounding.AwayFromZero);
                return percentValue.ToString(UiStrings.Cjv(), Inv) + UiStrings.lh();
            }

            // Scaling works on the magnitude and prefixes the sign marker separately, so -2500000
            // is scaled as 2500000 with UiStrings.Cus().
            decimal magnitude = Math.Abs(value);
            string sign = value < 0 ? UiStrings.EmptyMarker() : string.Empty;
            if (magnitude >= 1000000000m)
            {
                return Scaled(sign + (magnitude / 1000000000m).ToString(UiStrings.Cjv(), Inv), UiStrings.CuT());
            }

            if (magnitude >= 1000000m)
            {
                return Scaled(sign + (magnitude / 1000000m).ToString(UiStrings.Cjv(), Inv), UiStrings.Cus());
            }

            // The thousands unit starts at 10000, not 1000: 5000 falls through unscaled, while
            // 25000 becomes 25 with UiStrings.CuS().
            if (magnitude >= 10000m)
            {
                return Scaled(sign + (magnitude / 1000m).ToString(UiStrings.Cjv(), Inv), UiStrings.CuS());
            }

            // Below the thresholds the signed value is formatted directly, without the separate
            // sign marker.
            return value.ToString(numberKind == DashboardNumberKind.Quantity ? UiStrings.bsA() : UiStrings.Csb(), Inv);
        }

        private static string Scaled(string number, string unit)
        {
            return UiStrings.eca() + number + UiStrings.ecB() + unit + UiStrings.ecb();
        }
    }
}

namespace AiTopicModels
{
    internal static class RoundedRectExtensions
    {
        /// <summary>
        /// Builds the path, fills it and disposes of it within the call.
        /// </summary>
        public static void FillRoundedRect(this System.Drawing.Graphics graphics, System.Drawing.Brush brush, System.Drawing.RectangleF bounds, float radius)
        {
            using (System.Drawing.Drawing2D.GraphicsPath path = Path(bounds, radius))
            {
                graphics.FillPath(brush, path);
            }
        }

        private static System.Drawing.Drawing2D.GraphicsPath Path(System.Drawing.RectangleF bounds, float radius)
        {
            // Each corner is a 90-degree arc in a square twice the radius wide. GDI+ measures
            // angles clockwise from three o'clock, so the arcs run top-left, top-right,
            // bottom-right, bottom-left, and CloseFigure joins them.
            float diameter = radius * 2;
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}

namespace AiTopicModels
{
    // Pie / donut of a set of values.
    internal sealed class PieChartElement : FrameworkElement
    {
        private readonly IList<decimal> _values;

        public PieChartElement(IList<decimal> values)
        {
            _values = values ?? new List<decimal>();
            SnapsToDevicePixels = true;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double side = Math.Min(ActualWidth, ActualHeight);
            // The total includes every value; nothing is drawn when it is zero or negative, or
            // when the shorter side is under 20.
            decimal total = _values.Sum();
            if (side < 20 || total <= 0)
            {
                return;
            }

            Point center = new Point(ActualWidth / 2.0, ActualHeight / 2.0);
            double radius = side / 2.0 - 2;
            double inner = radius * 0.58;

            // A single value is full ring; DrawGeometry cannot draw a 360° arc as one sweep.
            if (_values.Count(v => v > 0) == 1)
            {
                // The original index of the single positive value picks the brush, so its colour
                // matches its position.
                int only = _values.ToList().FindIndex(v => v > 0);
                dc.DrawEllipse(ChartPalette.GetSeriesBrush(only), null, center, radius, radius);
            }
            else
            {
                // -90 degrees is twelve o'clock because y grows downward, and wedges follow
                // clockwise; values 1 and 3 give sweeps of 90 and 270.
                double angle = -90;
                for (int i = 0; i < _values.Count; i++)
                {
                    decimal v = _values[i];
                    if (v <= 0)
                    {
                        continue;
                    }
                    double sweep = 360.0 * (double)(v / total);
                    // The brush index is the original position, so skipped values still use up a
                    // colour slot.
                    dc.DrawGeometry(ChartPalette.GetSeriesBrush(i), null, Arc(center, radius, angle, sweep));
                    angle += sweep;
                }
            }
            // Cut out the centre so the pie reads as a ring.
            dc.DrawEllipse(ReportBrushes.Surface, null, center, inner, inner);
        }

        /// <summary>
        /// Builds a closed wedge: an unstroked line from the centre to the start point, then a
        /// clockwise arc to the end point. The large-arc flag is set when the sweep exceeds 180
        /// degrees, as for the 270-degree wedge above.
        /// </summary>
        private static Geometry Arc(Point center, double radius, double start, double sweep)
        {
            double a0 = start * Math.PI / 180.0;
            double a1 = (start + sweep) * Math.PI / 180.0;
            Point p0 = new Point(center.X + radius * Math.Cos(a0), center.Y + radius * Math.Sin(a0));
            Point p1 = new Point(center.X + radius * Math.Cos(a1), center.Y + radius * Math.Sin(a1));
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext gc = geometry.Open())
            {
                gc.BeginFigure(center, true, true);
                gc.LineTo(p0, false, true);
                gc.ArcTo(p1, new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, false, true);
            }
            geometry.Freeze();
            return geometry;
        }
    }
}
