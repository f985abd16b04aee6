/*
 * Draws a grouped bar chart straight onto a WPF drawing context, redrawn on every resize. OnRender
 * first scans every point with every series for the largest positive value and the largest
 * negative magnitude. It then uses their sum both to place the zero line and to scale each bar, so
 * positive and negative bars share one scale.
 */
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace AiTopicModels
{
    /// <summary>
    /// Rounded bar chart. Each category draws its series side by side; positive
    /// values grow up from a floating zero line and negative values hang below it.
    /// </summary>
    internal sealed class BarChartElement : FrameworkElement
    {
        private readonly IList<DashboardChartPointDto> _points;
        private readonly IList<DashboardSeries> _series;

        public BarChartElement(IList<DashboardChartPointDto> points, IList<DashboardSeries> series)
        {
            _points = points ?? new List<DashboardChartPointDto>();
            _series = series ?? new List<DashboardSeries>();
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
            if (width < 20 || height < 20 || _points.Count == 0 || _series.Count == 0)
            {
                return;
            }
            // Both start at zero, so all-positive data puts the zero line at the bottom of the
            // plot and all-negative data puts it at the top.
            decimal max = 0;
            decimal negMagnitude = 0;
            foreach (DashboardChartPointDto point in _points)
            {
                foreach (DashboardSeries series in _series)
                {
                    decimal value = series.Read(point);
                    if (value > max)
                    {
                        max = value;
                    }
                    if (-value > negMagnitude)
                    {
                        negMagnitude = -value;
                    }
                }
            }
            // All-zero data would make the divisor below zero; a max of 1 keeps it positive and
            // leaves the zero line at the bottom.
            if (max == 0 && negMagnitude == 0)
            {
                max = 1;
            }
            const double Top = 6;
            const double Bottom = 2;
            double span = Math.Max(10, height - Top - Bottom);
            // Example: max 30, negative magnitude 10 and span 100 give zeroY = 6 + 100 * 30 / 40 =
            // 81.
            double zeroY = Top + span * (double)(max / (max + negMagnitude));

            // Soft grid: three evenly spaced guides.
            for (int t = 1; t <= 3; t++)
            {
                double y = Top + span * t / 4.0;
                dc.DrawLine(ChartPalette.GridPen, new Point(0, y), new Point(width, y));
            }

            int pointCount = _points.Count;
            int seriesCount = _series.Count;
            double groupWidth = width / pointCount;
            // A cluster takes at most 74% of a category and at most 30 px per series. Width 400, 4
            // points and 2 series give groupWidth 100, cluster 60, bars 30 wide, and the first
            // cluster starts at 20.
            double clusterWidth = Math.Min(groupWidth * 0.74, seriesCount * 30.0);
            double barWidth = clusterWidth / seriesCount;

            for (int i = 0; i < pointCount; i++)
            {
                double groupLeft = i * groupWidth + (groupWidth - clusterWidth) / 2.0;
                for (int s = 0; s < seriesCount; s++)
                {
                    DashboardSeries set = _series[s];
                    decimal value = set.Read(_points[i]);
                    if (value == 0)
                    {
                        continue;
                    }
                    // Height is proportional to the whole value range: with the numbers above, 30
                    // is 75 tall with its top at 6, and -10 is 25 tall hanging from 81. Tiny
                    // nonzero values still get 1 px.
                    double barHeight = span * (double)(Math.Abs(value) / (max + negMagnitude));
                    if (barHeight < 1)
                    {
                        barHeight = 1;
                    }
                    double barTop = value > 0 ? zeroY - barHeight : zeroY;
                    // Sign-coloured series ignore their index and take the positive or negative
                    // brush.
                    Brush fill = !set.SignColored ? ChartPalette.GetSeriesBrush(s)
                        : (value < 0 ? ChartPalette.Negative : ChartPalette.Positive);
                    double inset = barWidth > 6 ? 1.5 : 0.5;
                    dc.DrawRoundedRectangle(fill, null,
                        new Rect(groupLeft + s * barWidth + inset, barTop, Math.Max(1, barWidth - inset * 2), barHeight), 2, 2);
                }
            }
            // Drawn last so it lies over the bars.
            dc.DrawLine(ChartPalette.ZeroPen, new Point(0, zeroY), new Point(width, zeroY));
        }
    }
}
