/*
 * Draws one series of decimal values as a filled trend line, redrawn on every resize. The
 * constructor derives a translucent fill from the stroke brush. OnRender maps values to y through
 * a range that always includes zero and centres one point in each equal-width slot. It then paints
 * the area, the line, a dot per point and finally the zero line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;

namespace AiTopicModels
{
    /// <summary>
    /// A series of values drawn as a trend line over a soft area.
    /// </summary>
    internal sealed class LineChartElement : FrameworkElement
    {
        private readonly IList<decimal> _values;
        private readonly Brush _stroke;
        private readonly Brush _fill;

        public LineChartElement(IList<decimal> values, Brush stroke)
        {
            _values = values ?? new List<decimal>();
            _stroke = stroke ?? ChartPalette.GetSeriesBrush(0);
            // The fill colour comes from the stroke argument when it is a SolidColorBrush,
            // otherwise SteelBlue; alpha 46 of 255 keeps it faint.
            Color color = stroke is SolidColorBrush solid ? solid.Color : Colors.SteelBlue;
            SolidColorBrush fill = new SolidColorBrush(Color.FromArgb(46, color.R, color.G, color.B));
            fill.Freeze();
            _fill = fill;
            SnapsToDevicePixels = true;
            MinHeight = 80;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            int count = _values.Count;
            if (width < 20 || height < 20 || count == 0)
            {
                return;
            }

            // Clamping to zero keeps the zero line inside the plot. All-zero data makes max equal
            // min, so max becomes 1 to avoid dividing by zero.
            decimal max = Math.Max(0, _values.Max());
            decimal min = Math.Min(0, _values.Min());
            if (max == min)
            {
                max = min + 1;
            }
            const double Top = 8;
            const double Bottom = 2;
            double span = Math.Max(10, height - Top - Bottom);
            // Example: max 50, min -10 and span 100 map 50 to 8, 0 to about 91.3 and -10 to 108.
            Func<decimal, double> yAt = v => Top + span * (double)((max - v) / (max - min));
            double zeroY = yAt(0);
            double dx = width / count;

            for (int t = 1; t <= 3; t++)
            {
                double y = Top + span * t / 4.0;
                dc.DrawLine(ChartPalette.GridPen, new Point(0, y), new Point(width, y));
            }

            Point[] pts = new Point[count];
            for (int i = 0; i < count; i++)
            {
                // Width 300 with three values gives dx 100 and x positions 50, 150 and 250.
                pts[i] = new Point(i * dx + dx / 2.0, yAt(_values[i]));
            }

            StreamGeometry area = new StreamGeometry();
            using (StreamGeometryContext gc = area.Open())
            {
                // The area starts and ends on the zero line below the first and last points, so
                // negative stretches fill up to it.
                gc.BeginFigure(new Point(pts[0].X, zeroY), true, true);
                foreach (Point p in pts)
                {
                    gc.LineTo(p, true, true);
                }
                gc.LineTo(new Point(pts[count - 1].X, zeroY), true, true);
            }
            area.Freeze();
            dc.DrawGeometry(_fill, null, area);

            Pen stroke = new Pen(_stroke, 2.2) { LineJoin = PenLineJoin.Round };
            stroke.Freeze();
            // A single value gets no line, only its dot.
            if (count > 1)
            {
                StreamGeometry line = new StreamGeometry();
                using (StreamGeometryContext gc = line.Open())
                {
                    gc.BeginFigure(pts[0], false, false);
                    for (int i = 1; i < count; i++)
                    {
                        gc.LineTo(pts[i], true, true);
                    }
                }
                line.Freeze();
                dc.DrawGeometry(null, stroke, line);
            }
            foreach (Point p in pts)
            {
                dc.DrawEllipse(_stroke, null, p, 3, 3);
            }
            dc.DrawLine(ChartPalette.ZeroPen, new Point(0, zeroY), new Point(width, zeroY));
        }
    }
}
