/*
 * Computes two-decimal ratios as percentages or plain multiples and returns null instead of
 * dividing by zero. That null is then either mapped to zero for charting or rendered as a fixed
 * Arabic not-computable label, with an optional reason in parentheses. Compute with Percent or
 * Times first, then pass the result to ChartValue or the matching Format method.
 */
using System;
using System.Globalization;

namespace RalveDor.Classes
{
    /// <summary>
    /// General financial ratios for dashboards and controlled analytics reports.
    /// Ratios return null when they are mathematically non-computable.
    /// </summary>
    public static class AnalyticsRatio
    {
        public const string NotComputableText = "غير محسوب";

        /// <summary>
        /// Example: Percent(1, 3) is 33.333… and returns 33.33; a zero denominator yields null,
        /// even when the numerator is also zero.
        /// </summary>
        public static decimal? Percent(decimal numerator, decimal denominator)
        {
            if (denominator == 0m)
                return null;

            return Math.Round(
                numerator / denominator * 100m,
                2,
                MidpointRounding.AwayFromZero);
        }

        public static decimal? Times(decimal numerator, decimal denominator)
        {
            if (denominator == 0m)
                return null;

            // AwayFromZero matters at exact midpoints: Times(5, 8) is 0.625 and returns 0.63, and
            // Times(-5, 8) returns -0.63.
            return Math.Round(
                numerator / denominator,
                2,
                MidpointRounding.AwayFromZero);
        }

        public static decimal ChartValue(decimal? ratio)
        {
            return ratio ?? 0m;
        }

        public static string FormatPercent(decimal? ratio, string reasonWhenNull = null)
        {
            if (!ratio.HasValue)
            {
                return string.IsNullOrWhiteSpace(reasonWhenNull)
                    ? NotComputableText
                    : NotComputableText + " (" + reasonWhenNull + ")";
            }

            return ratio.Value.ToString(
                "0.00",
                CultureInfo.InvariantCulture) + "٪";
        }

        public static string FormatTimes(decimal? ratio, string reasonWhenNull = null)
        {
            if (!ratio.HasValue)
            {
                return string.IsNullOrWhiteSpace(reasonWhenNull)
                    ? NotComputableText
                    : NotComputableText + " (" + reasonWhenNull + ")";
            }

            return ratio.Value.ToString(
                "0.00",
                CultureInfo.InvariantCulture) + " مرة";
        }
    }
}
