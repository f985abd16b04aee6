/*
 * Holds frozen brushes and pens shared by the dashboard charts: a fixed cycle of eight series
 * colours, sign colours for positive and negative values, and the grid and zero-line pens.
 */
using System;
using System.Windows;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;

namespace AiTopicModels
{
    /// <summary>
    /// Shared brushes of the native dashboard charts.
    /// </summary>
    internal static class ChartPalette
    {
        /// <summary>
        /// Order matters, because a series index picks its colour by position.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush[] SeriesBrushes =
        {
            ReportBrushes.Solid(37, 99, 235),
            ReportBrushes.Solid(13, 148, 136),
            ReportBrushes.Solid(217, 119, 6),
            ReportBrushes.Solid(124, 58, 237),
            ReportBrushes.Solid(219, 39, 119),
            ReportBrushes.Solid(8, 145, 178),
            ReportBrushes.Solid(101, 163, 13),
            ReportBrushes.Solid(100, 116, 139),
        };

        public static readonly System.Windows.Media.SolidColorBrush Positive = ReportBrushes.Solid(22, 163, 74);
        public static readonly System.Windows.Media.SolidColorBrush Negative = ReportBrushes.Solid(220, 38, 38);
        public static readonly System.Windows.Media.SolidColorBrush Track = ReportBrushes.Solid(241, 245, 249);

        public static readonly System.Windows.Media.Pen ZeroPen =
            CreatePen(ReportBrushes.Solid(148, 163, 184), 1);

        public static readonly System.Windows.Media.Pen GridPen =
            CreatePen(ReportBrushes.Solid(226, 232, 240), 1);

        /// <summary>
        /// Wraps by modulo, so index 9 reuses the colour at position 1; a negative index uses its
        /// absolute value.
        /// </summary>
        public static System.Windows.Media.Brush GetSeriesBrush(int index)
        {
            return SeriesBrushes[Math.Abs(index) % SeriesBrushes.Length];
        }

        private static System.Windows.Media.Pen CreatePen(System.Windows.Media.Brush brush, double thickness)
        {
            System.Windows.Media.Pen pen = new System.Windows.Media.Pen(brush, thickness);
            // A frozen pen is immutable, so one instance can be reused by every chart render.
            pen.Freeze();
            return pen;
        }
    }
}
