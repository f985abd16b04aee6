/*
 * Builds the dashboard's WPF tiles: metric cards that show one value with its change and basis,
 * chart cards that show either a status message or a drawn chart, and a panel that flows tiles
 * into rows of equal-width columns. Each card creates its child elements once in its constructor,
 * and its Show or Reset methods then refill them. Repeated calls on the same card are expected,
 * and each call overwrites the text, colours and tooltip it owns. ChartCard passes data that has
 * not failed and is not empty to DashboardChartBuilder, and shows a centred message when the
 * builder returns null. TilePanel works out rows and slot rectangles during measure, then arranges
 * its visible children into the slots from that same pass.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative.Reports;

namespace AiTopicModels
{
    /// <summary>
    /// A bordered card that stacks, from top to bottom, an accent strip, the title, the main value,
    /// a change line, the basis text, and a warning note that stays collapsed until a metric
    /// carries one.
    /// </summary>
    internal sealed class MetricCard : Border
    {
        private readonly TextBlock _title;
        private readonly TextBlock _value;
        private readonly TextBlock _change;
        private readonly TextBlock _basis;
        private readonly TextBlock _note;
        private readonly Border _accent;

        public MetricCard(string title, System.Windows.Media.Brush accentBrush)
        {
            Background = ReportBrushes.Surface;
            BorderBrush = ReportBrushes.Line;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(10);
            Margin = new Thickness(5);
            SnapsToDevicePixels = true;
            MinHeight = 118;

            StackPanel stack = new StackPanel
            {
                Margin = new Thickness(14, 10, 14, 10)
            };

            // A short coloured strip; a null brush falls back to the primary brush.
            _accent = new Border
            {
                Height = 3,
                CornerRadius = new CornerRadius(2),
                Background = accentBrush ?? ReportBrushes.Primary,
                Width = 34,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6)
            };
            stack.Children.Add(_accent);

            _title = new TextBlock
            {
                Text = title ?? string.Empty,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ReportBrushes.TextSoft,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stack.Children.Add(_title);

            // Left-to-right flow keeps the formatted number's digits and sign in order inside a
            // right-to-left layout. Reset and ShowMetric change the font size for each state.
            _value = new TextBlock
            {
                FontSize = 21,
                FontWeight = FontWeights.Bold,
                FlowDirection = FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 4, 0, 2),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stack.Children.Add(_value);

            _change = new TextBlock
            {
                FontSize = 11.5,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap
            };
            stack.Children.Add(_change);

            // A MaxHeight of 44 limits the basis to a few wrapped lines and trims the rest with an
            // ellipsis; ShowMetric also puts the full text into the card tooltip.
            _basis = new TextBlock
            {
                FontSize = 10.8,
                Foreground = ReportBrushes.Muted,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
                MaxHeight = 44,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stack.Children.Add(_basis);

            _note = new TextBlock
            {
                FontSize = 10.8,
                Foreground = ReportBrushes.Warning,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
                Visibility = Visibility.Collapsed
            };
            stack.Children.Add(_note);

            Child = stack;
        }

        /// <summary>
        /// Puts the card in its empty state: the EmptyScalar placeholder value, muted and at a
        /// smaller size, with the change, basis, note and tooltip cleared. The title is left as it
        /// was.
        /// </summary>
        public void Reset()
        {
            _value.Text = DashboardPlusResources.Text("EmptyScalar", "—");
            _value.Foreground = ReportBrushes.Muted;
            _value.FontSize = 15;
            _change.Text = string.Empty;
            _basis.Text = string.Empty;
            _note.Visibility = Visibility.Collapsed;
            ToolTip = null;
        }

        /// <summary>
        /// Fills the card from one metric, with checks in this order: a null metric resets the
        /// card; Unavailable and NotApplicable show a status in place of the number and return
        /// early; any other state shows the value, basis and change line. The title from the metric
        /// replaces the one given to the constructor.
        /// </summary>
        public void ShowMetric(RalveDor.Classes.DashboardMetric metric, int decimals, string comparisonLabel)
        {
            if (metric == null)
            {
                Reset();
                return;
            }

            _title.Text = metric.Title ?? string.Empty;
            // The note and tooltip are cleared before the branches so that nothing from an earlier
            // metric survives the early returns below.
            _note.Visibility = Visibility.Collapsed;
            ToolTip = null;

            if (metric.State == RalveDor.Classes.DashboardValueState.Unavailable)
            {
                _value.Text = DashboardPlusResources.Text("Unavailable", "—");
                _value.FontSize = 16;
                _value.Foreground = ReportBrushes.Danger;
                // Without a trace code, the UnavailableTrace text is shown alone. With one, the
                // UnavailableTraceLabel text is followed by the trimmed code and then the
                // TracePeriod text.
                _change.Text = string.IsNullOrWhiteSpace(metric.TraceCode) ? DashboardPlusResources.Text("UnavailableTrace", "منبع داده در دسترس نیست" + System.Environment.NewLine + "کد پیگیری:") : DashboardPlusResources.Text("UnavailableTraceLabel", "منبع داده در دسترس نیست" + System.Environment.NewLine + "کد پیگیری: ") + metric.TraceCode.Trim() + DashboardPlusResources.Text("TracePeriod", ".");
                _change.Foreground = ReportBrushes.Danger;
                _basis.Text = metric.StateText ?? string.Empty;
                ToolTip = metric.StateText;
                return;
            }

            if (metric.State == RalveDor.Classes.DashboardValueState.NotApplicable)
            {
                _value.Text = DashboardPlusResources.Text("NotApplicable", "ندارد");
                _value.FontSize = 16;
                _value.Foreground = ReportBrushes.Muted;
                _change.Text = string.Empty;
                _basis.Text = metric.StateText ?? string.Empty;
                ToolTip = metric.StateText;
                return;
            }

            // A missing value becomes 0 here, so a metric in any other state that has no Value
            // shows zero, not a placeholder.
            decimal value = metric.Value.GetValueOrDefault();
            // Restores the full size that Reset and the status branches reduce.
            _value.FontSize = 21;
            _value.Text = NumberFormatter.FormatNumberWithDigits(value, RalveDor.Classes.DashboardNumberKind.Money, decimals);
            // Only strictly negative values get the negative colour; zero uses the normal text
            // colour.
            _value.Foreground = value < 0 ? ReportBrushes.Negative : ReportBrushes.Text;
            _basis.Text = metric.Basis ?? string.Empty;
            ToolTip = string.IsNullOrWhiteSpace(metric.Basis) ? null : metric.Basis;

            decimal? percent = metric.ChangePercent;
            // The change line has four cases in priority order: a non-blank comparison note wins,
            // then a percent, then a previous value without a percent, then nothing.
            if (!string.IsNullOrWhiteSpace(metric.ComparisonNote))
            {
                _change.Text = metric.ComparisonNote;
                _change.Foreground = ReportBrushes.Warning;
            }
            else if (percent.HasValue)
            {
                bool growth = percent.Value > 0;
                // Whether a change is favourable depends on its direction; with LowerIsBetter, a
                // fall is good. Example: LowerIsBetter with percent −12.5 gives growth false and
                // favourable true, so the line is positive-coloured and reads the decrease word,
                // 12.5, the percent wording and the comparison label.
                bool favorable = percent.Value == 0 || (metric.LowerIsBetter ? !growth : growth);
                // The magnitude is formatted with the PercentFormat pattern (default 0.#) in the
                // invariant culture, so 3.04 prints as 3, and only the chosen word carries the
                // sign.
                _change.Text = (percent.Value > 0 ? DashboardPlusResources.Text("IncreaseWord", "افزایش") : percent.Value < 0 ? DashboardPlusResources.Text("DecreaseWord", "کاهش") : DashboardPlusResources.Text("NoChangeWord", "بدون تغییر")) + Math.Abs(percent.Value).ToString(DashboardPlusResources.Text("PercentFormat", "0.#"), System.Globalization.CultureInfo.InvariantCulture) + DashboardPlusResources.Text("PercentWord", " درصد نسبت به ") + (comparisonLabel ?? string.Empty);
                // A zero change is muted whatever the favourable flag says.
                _change.Foreground = percent.Value == 0 ? ReportBrushes.Muted : favorable ? ReportBrushes.Positive : ReportBrushes.Negative;
            }
            else if (metric.Previous.HasValue)
            {
                // A previous value with no percent is shown as a base of zero, for which no
                // percentage change exists.
                _change.Text = DashboardPlusResources.Text("BaseZeroUnavailable", "دوره مبنا صفر است؛ درصد تغییر محاسبه‌پذیر نیست.");
                _change.Foreground = ReportBrushes.Muted;
            }
            else
            {
                _change.Text = string.Empty;
            }

            // The note is shown only when it has non-blank text; otherwise it stays collapsed from
            // the step above.
            if (!string.IsNullOrWhiteSpace(metric.Note))
            {
                _note.Text = metric.Note;
                _note.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// A card with a title, a short basis line and a fixed-height body that holds either a chart or
    /// a centred message.
    /// </summary>
    internal sealed class ChartCard : Border
    {
        /// <summary>
        /// The fixed height of the body row gives every chart card the same chart area whatever it
        /// shows; the builder's scroll viewer scrolls inside it.
        /// </summary>
        public const double BodyHeight = 214;

        private readonly TextBlock _title;
        private readonly TextBlock _basis;
        private readonly ContentControl _body;

        public ChartCard(string title)
        {
            Background = ReportBrushes.Surface;
            BorderBrush = ReportBrushes.Line;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(10);
            SnapsToDevicePixels = true;

            Grid grid = new Grid
            {
                Margin = new Thickness(14, 10, 14, 12)
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(BodyHeight) });

            _title = new TextBlock
            {
                Text = title ?? string.Empty,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            grid.Children.Add(_title);

            // A MaxHeight of 30 keeps the basis to about two lines; ShowChart copies the full text
            // into its tooltip.
            _basis = new TextBlock
            {
                FontSize = 10.8,
                Foreground = ReportBrushes.Muted,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 8),
                MaxHeight = 30,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetRow(_basis, 1);
            grid.Children.Add(_basis);

            // Not focusable, so keyboard focus passes over the body container itself.
            _body = new ContentControl { Focusable = false };
            Grid.SetRow(_body, 2);
            grid.Children.Add(_body);

            Child = grid;
        }

        /// <summary>
        /// Clears the basis and shows the NoData message; the title is kept.
        /// </summary>
        public void Reset()
        {
            _basis.Text = string.Empty;
            _body.Content = Center(DashboardPlusResources.Text("NoData", "دادهٔ نمودار محاسبه نشد."), ReportBrushes.Muted, null);
        }

        /// <summary>
        /// Chooses what the body shows by checking, in order: Unavailable state, NotApplicable
        /// state, no points, all values zero, and finally the built chart. The title and basis are
        /// set first so that they are current on every path.
        /// </summary>
        public void ShowChart(RalveDor.Classes.DashboardChartBlock spec, IList<RalveDor.Classes.DashboardChartPointDto> points, int decimals)
        {
            _title.Text = spec.Title ?? string.Empty;
            _basis.Text = spec.Basis ?? string.Empty;
            _basis.ToolTip = string.IsNullOrWhiteSpace(spec.Basis) ? null : spec.Basis;

            if (spec.State == RalveDor.Classes.DashboardValueState.Unavailable)
            {
                // The trace code goes on its own line only when it is not blank. The block's state
                // text becomes the tooltip of the message.
                string failureTrace = string.IsNullOrWhiteSpace(spec.TraceCode) ? string.Empty : Environment.NewLine + DashboardPlusResources.Text("TraceLabel", "کد پیگیری: ") + spec.TraceCode.Trim();
                _body.Content = Center(DashboardPlusResources.Text("ChartSourceUnavailable", "منبع این نمودار در دسترس نیست") + failureTrace, ReportBrushes.Danger, spec.StateText);
                return;
            }

            if (spec.State == RalveDor.Classes.DashboardValueState.NotApplicable)
            {
                // The block's own state text is used before the generic message; the test is only
                // for null, so an empty string is still used.
                _body.Content = Center(spec.StateText ?? DashboardPlusResources.Text("ChartNotApplicable", "این نمودار برای دامنهٔ کارت انتخاب‌شده تعریف نشده است."), ReportBrushes.Muted, null);
                return;
            }

            if (points == null || points.Count == 0)
            {
                // The block's EmptyText, when not null, replaces the default NoData message.
                _body.Content = Center(spec.EmptyText ?? DashboardPlusResources.Text("NoData", "دادهٔ نمودار محاسبه نشد."), ReportBrushes.Muted, null);
                return;
            }

            // Uses the same fallback as BuildChart: with no series, one series named by the block
            // title reads the Value field, so the zero test checks the same values that would be
            // drawn.
            IList<RalveDor.Classes.DashboardSeries> series = spec.Series != null && spec.Series.Count > 0
                ? spec.Series
                : new List<RalveDor.Classes.DashboardSeries>
                {
                    new RalveDor.Classes.DashboardSeries(spec.Title, RalveDor.Classes.DashboardSeriesField.Value, false)
                };

            // True only when every series reads exactly 0 at every point.
            bool empty = System.Linq.Enumerable.All(points, delegate(RalveDor.Classes.DashboardChartPointDto point)
            {
                return System.Linq.Enumerable.All(series, delegate(RalveDor.Classes.DashboardSeries item) { return item.Read(point) == 0; });
            });
            // HorizontalBars charts are drawn even when all values are zero. Any other shape shows
            // a message with the point count; for example, 12 points give the ChartAllZero text,
            // then 12, then the ChartAllZeroPeriods text.
            if (empty && spec.Shape != RalveDor.Classes.DashboardChartShape.HorizontalBars)
            {
                _body.Content = Center(DashboardPlusResources.Text("ChartAllZero", "همهٔ مقادیر این بازه برابر صفر است.") + points.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + DashboardPlusResources.Text("ChartAllZeroPeriods", " دورهٔ معتبر در دسترس است."), ReportBrushes.Muted, null);
                return;
            }

            UIElement chart = DashboardChartBuilder.BuildChart(spec, points, decimals);
            // A null result from the builder falls back to the empty message.
            _body.Content = chart ?? Center(spec.EmptyText ?? DashboardPlusResources.Text("NoData", "دادهٔ نمودار محاسبه نشد."), ReportBrushes.Muted, null);
        }

        /// <summary>
        /// Makes a wrapped, centred message at most 360 wide; a blank tooltip argument leaves it
        /// without a tooltip.
        /// </summary>
        private static UIElement Center(string text, System.Windows.Media.Brush foreground, string tooltip)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                Foreground = foreground,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 360,
                ToolTip = string.IsNullOrWhiteSpace(tooltip) ? null : tooltip
            };
        }
    }

    /// <summary>
    /// A panel that lays out its visible children in rows of equal-width columns. Each child takes
    /// Span columns and moves to a new row when it does not fit in the current one.
    /// </summary>
    internal sealed class TilePanel : Panel
    {
        /// <summary>
        /// An attached column span with a default of 1. Changing it invalidates the parent panel's
        /// measure, so the rows are recomputed. Layout clamps the value to between 1 and the column
        /// count.
        /// </summary>
        public static readonly System.Windows.DependencyProperty SpanProperty =
            System.Windows.DependencyProperty.RegisterAttached(DashboardPlusResources.Text("SpanName", "Span"), typeof(int), typeof(TilePanel), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        /// <summary>
        /// Slot rectangles from the last LayoutInternal call, one per visible child in child order;
        /// ArrangeOverride reads them in that same order.
        /// </summary>
        private readonly List<Rect> _slots = new List<Rect>();

        public double Gap { get; set; } = 10;
        public double MinTileWidth { get; set; } = 360;
        public int MaxColumns { get; set; } = 4;

        public static void SetSpan(UIElement element, int span)
        {
            element.SetValue(SpanProperty, span);
        }

        public static int GetSpan(UIElement element)
        {
            return (int)element.GetValue(SpanProperty);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded width is replaced by room for MaxColumns tiles at the minimum width,
            // 360 × 4 = 1440 with the defaults.
            double width = double.IsInfinity(availableSize.Width) ? MinTileWidth * MaxColumns : availableSize.Width;
            double height = LayoutInternal(width, true);
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Layout runs again at the final width without measuring; row heights come from the
            // DesiredSize values set in the measure pass.
            LayoutInternal(finalSize.Width, false);
            int index = 0;
            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }
                // Collapsed children are skipped exactly as in LayoutInternal, so the slot index
                // stays aligned with the visible children.
                child.Arrange(_slots[index++]);
            }
            return finalSize;
        }

        private double LayoutInternal(double width, bool measure)
        {
            _slots.Clear();
            // Uses as many columns as the width fits at minimum tile width plus gaps, kept between
            // 1 and MaxColumns. Example: width 1200, gap 10 and minimum 360 give floor(1210 / 370)
            // = 3 columns, and then tiles of (1200 − 20) / 3 ≈ 393.3 each.
            int columns = Math.Max(1, Math.Min(MaxColumns, (int)Math.Floor((width + Gap) / (MinTileWidth + Gap))));
            double tileWidth = Math.Max(0, (width - Gap * (columns - 1)) / columns);
            List<List<KeyValuePair<UIElement, int>>> rows = new List<List<KeyValuePair<UIElement, int>>>();
            List<KeyValuePair<UIElement, int>> current = new List<KeyValuePair<UIElement, int>>();
            int occupied = 0;

            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }
                // A span wider than the column count is clamped, so an oversized tile fills one
                // row and does not overflow it.
                int span = Math.Max(1, Math.Min(columns, GetSpan(child)));
                // Starts a new row when this child would overflow. The Count check still places a
                // child in a row that is empty, so no row is ever left empty.
                if (occupied + span > columns && current.Count > 0)
                {
                    rows.Add(current);
                    current = new List<KeyValuePair<UIElement, int>>();
                    occupied = 0;
                }
                current.Add(new KeyValuePair<UIElement, int>(child, span));
                occupied += span;
            }
            if (current.Count > 0)
            {
                rows.Add(current);
            }

            double y = 0;
            foreach (List<KeyValuePair<UIElement, int>> row in rows)
            {
                double x = 0;
                double rowHeight = 0;
                List<Rect> localRects = new List<Rect>();
                foreach (KeyValuePair<UIElement, int> item in row)
                {
                    // A tile that spans n columns also covers the n − 1 gaps between them; for
                    // example, span 2 with tiles of 393.3 and a gap of 10 is 796.7 wide.
                    double itemWidth = tileWidth * item.Value + Gap * (item.Value - 1);
                    if (measure)
                    {
                        // Children are measured with unlimited height so each one reports its
                        // natural height.
                        item.Key.Measure(new Size(itemWidth, double.PositiveInfinity));
                    }
                    rowHeight = Math.Max(rowHeight, item.Key.DesiredSize.Height);
                    // The height stays 0 until the whole row has been measured and is filled in
                    // below.
                    localRects.Add(new Rect(x, y, itemWidth, 0));
                    x += itemWidth + Gap;
                }
                foreach (Rect rect in localRects)
                {
                    // Every slot in a row gets the row's tallest height, so the tiles in a row
                    // line up at top and bottom.
                    _slots.Add(new Rect(rect.X, rect.Y, rect.Width, rowHeight));
                }
                y += rowHeight + Gap;
            }
            // Removes the gap added after the last row; with no visible children, y is 0 and the
            // result is 0.
            return Math.Max(0, y - Gap);
        }
    }

    /// <summary>
    /// Draws a dashboard chart as labelled bars, one row per point and one bar per series, with
    /// lengths in proportion to the largest absolute value. Every shape is drawn this way; a
    /// sign-coloured series shows negative values in the danger colour.
    /// </summary>
    internal static class DashboardChartBuilder
    {
        /// <summary>
        /// Returns null for a null block or an empty point list, which ShowChart turns into a
        /// message. Series fall back in the same way as in ShowChart.
        /// </summary>
        public static UIElement BuildChart(RalveDor.Classes.DashboardChartBlock spec, IList<RalveDor.Classes.DashboardChartPointDto> points, int decimals)
        {
            if (spec == null || points == null || points.Count == 0) return null;
            IList<RalveDor.Classes.DashboardSeries> series = spec.Series != null && spec.Series.Count > 0
                ? (IList<RalveDor.Classes.DashboardSeries>)spec.Series
                : new List<RalveDor.Classes.DashboardSeries> { new RalveDor.Classes.DashboardSeries(spec.Title, RalveDor.Classes.DashboardSeriesField.Value, false) };

            // The largest absolute value across all series and points scales every bar. It starts
            // at 0, so data that is all zero leaves it at 0.
            decimal max = 0m;
            foreach (var point in points)
                foreach (var item in series)
                    max = Math.Max(max, Math.Abs(item.Read(point)));
            // Negative decimals are clamped to 0; with 2 decimals, the invariant-culture N2
            // pattern prints 1234.5 as 1,234.50.
            string format = "N" + Math.Max(0, decimals).ToString(System.Globalization.CultureInfo.InvariantCulture);

            var rows = new StackPanel();
            foreach (var point in points)
            {
                rows.Children.Add(new TextBlock { Text = point.Label ?? string.Empty, Foreground = ReportBrushes.TextSoft, Margin = new Thickness(0, 4, 0, 1) });
                foreach (var item in series)
                {
                    decimal value = item.Read(point);
                    var bar = new Grid();
                    // Two star columns split the row into |value| / max and the remainder.
                    // Example: max 50 and value −25 give 0.5 and 0.5, so the fill covers half the
                    // width; with max 0, the fill column is 0 and the remainder is 1, so no bar
                    // shows.
                    bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(max == 0m ? 0 : (double)(Math.Abs(value) / max), GridUnitType.Star) });
                    bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(max == 0m ? 1 : (double)(1m - Math.Abs(value) / max), GridUnitType.Star) });
                    // The fill stays in the default column 0, the proportional part, and the
                    // caption sits in column 1 after it.
                    var fill = new Border { Height = 10, Background = item.SignColored && value < 0m ? ReportBrushes.Danger : ReportBrushes.Primary };
                    bar.Children.Add(fill);
                    var caption = new TextBlock { Text = value.ToString(format, System.Globalization.CultureInfo.InvariantCulture), Foreground = ReportBrushes.Muted, Margin = new Thickness(6, 0, 0, 0) };
                    Grid.SetColumn(caption, 1);
                    bar.Children.Add(caption);
                    // The series name is shown only in the bar's tooltip; each row of the chart
                    // shows just the point label.
                    bar.ToolTip = item.Name;
                    rows.Children.Add(bar);
                }
            }
            // The rows sit in a vertical scroll viewer so that long lists scroll inside the card's
            // fixed body height.
            return new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
    }
}
