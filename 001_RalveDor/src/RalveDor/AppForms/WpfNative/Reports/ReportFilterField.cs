/*
 * Lays out report filter fields in wrapping rows and provides the captioned field placed in them.
 * FilterFlowPanel packs visible children greedily into rows by each child's MinItemWidth, shares
 * the leftover row width by Weight, and gives each row the height of its tallest child. The same
 * Arrange routine serves the measure pass, where it measures children, and the arrange pass, where
 * it reuses their desired sizes; both fill _slots in visible-child order. ReportFilterField stacks
 * a caption row over an editor and can add a coloured hint to the caption.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class FilterFlowPanel : Panel
    {
        /// <summary>
        /// An attached property with default 1. AffectsParentMeasure means that changing it on a
        /// child remeasures this panel.
        /// </summary>
        public static readonly DependencyProperty WeightProperty =
            DependencyProperty.RegisterAttached("Weight", typeof(double), typeof(FilterFlowPanel),
                new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        /// <summary>
        /// The minimum width for each child, default 160. A child gets less only when the space
        /// left in the row is narrower than that.
        /// </summary>
        public static readonly DependencyProperty MinItemWidthProperty =
            DependencyProperty.RegisterAttached("MinItemWidth", typeof(double), typeof(FilterFlowPanel),
                new FrameworkPropertyMetadata(160d, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        /// <summary>
        /// Holds one rectangle per visible child from the last Arrange call, in child order.
        /// ArrangeOverride reads them by index.
        /// </summary>
        private readonly System.Collections.Generic.List<Rect> _slots =
            new System.Collections.Generic.List<Rect>();

        public double HorizontalGap { get; set; } = 8d;
        public double VerticalGap { get; set; } = 5d;

        public static void SetWeight(UIElement element, double value)
        {
            element.SetValue(WeightProperty, value);
        }

        public static double GetWeight(UIElement element)
        {
            return (double)element.GetValue(WeightProperty);
        }

        public static void SetMinItemWidth(UIElement element, double value)
        {
            element.SetValue(MinItemWidthProperty, value);
        }

        public static double GetMinItemWidth(UIElement element)
        {
            return (double)element.GetValue(MinItemWidthProperty);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // With unbounded width, assumes the sum of every child's MinItemWidth plus one
            // HorizontalGap each, which is wide enough to put them all on one row.
            var width = double.IsInfinity(availableSize.Width)
                ? InternalChildren.Cast<UIElement>().Sum(DesiredUnitWidth)
                : availableSize.Width;
            var height = Arrange(width, measure: true);
            return new Size(double.IsInfinity(availableSize.Width) ? width : availableSize.Width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Recomputes slots for the final width using desired sizes kept from the measure pass,
            // without measuring children again.
            Arrange(finalSize.Width, measure: false);
            var index = 0;
            foreach (UIElement child in InternalChildren)
            {
                // Collapsed children are skipped here and in Arrange alike, which keeps index
                // aligned with _slots.
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }
                child.Arrange(_slots[index++]);
            }
            return finalSize;
        }

        private double DesiredUnitWidth(UIElement element)
        {
            return GetMinItemWidth(element) + HorizontalGap;
        }

        private double Arrange(double width, bool measure)
        {
            _slots.Clear();
            var visible = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToList();
            var y = 0d;
            var cursor = 0;
            // Example with width 400, gap 8 and three children of min 160 and weight 1. The second
            // child needs 160+8+160=328 and fits, while the third would need 496 and starts row
            // two. Row one has extra 72, so each child gets 36 more: slots at x 0 and 204, each
            // 196 wide. Row two's single child stretches to 400.
            while (cursor < visible.Count)
            {
                var row = new System.Collections.Generic.List<UIElement>();
                var used = 0d;
                while (cursor < visible.Count)
                {
                    var child = visible[cursor];
                    var min = GetMinItemWidth(child);
                    var needed = used + (row.Count > 0 ? HorizontalGap : 0d) + min;
                    // The first child of a row is always taken, even when its minimum exceeds
                    // width, so the loop always advances.
                    if (row.Count > 0 && needed > width)
                    {
                        break;
                    }
                    row.Add(child);
                    used = needed;
                    cursor++;
                }
                // Weights below 0.01 count as 0.01, so a zero or negative weight can neither
                // divide by zero nor take a negative share.
                var weightTotal = row.Sum(child => System.Math.Max(0.01d, GetWeight(child)));
                var extra = System.Math.Max(0d, width - used);
                var x = 0d;
                var rowHeight = 0d;
                var rowSlots = new System.Collections.Generic.List<Rect>();
                foreach (var child in row)
                {
                    var itemWidth = GetMinItemWidth(child) + extra * System.Math.Max(0.01d, GetWeight(child)) / weightTotal;
                    // Clamps an item that would overrun the row to the width that remains, as with
                    // an oversized first child.
                    if (x + itemWidth > width)
                    {
                        itemWidth = System.Math.Max(0d, width - x);
                    }
                    if (measure)
                    {
                        child.Measure(new Size(itemWidth, double.PositiveInfinity));
                    }
                    rowHeight = System.Math.Max(rowHeight, child.DesiredSize.Height);
                    // Height stays zero until the row's tallest child is known; the loop below
                    // rewrites each slot with that row height.
                    rowSlots.Add(new Rect(x, y, itemWidth, 0));
                    x += itemWidth + HorizontalGap;
                }
                foreach (var slot in rowSlots)
                {
                    _slots.Add(new Rect(slot.X, slot.Y, slot.Width, rowHeight));
                }
                y += rowHeight + VerticalGap;
            }
            // Removes the gap added after the last row. With no visible children the result is 0.
            return System.Math.Max(0d, y - VerticalGap);
        }
    }

    public sealed class ReportFilterField : Grid
    {
        private readonly string _captionText;
        private readonly StackPanel _captionRow;
        private readonly TextBlock _hint;

        public ReportFilterField(string caption, UIElement editor)
        {
            _captionText = caption ?? string.Empty;
            Editor = editor;
            // Account lookups get compact height 31, the same height CreateComboBox uses, so mixed
            // editors line up.
            var reference = editor as MelroliaAccountLookup;
            if (reference != null)
            {
                reference.SetCompactHeight(31);
            }

            // Row 0 sizes to the caption and row 1 takes the rest, holding the editor
            // bottom-aligned. Fields sharing a panel row therefore align their editors even when
            // captions differ.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _captionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                MinHeight = 16,
                Margin = new Thickness(2, 0, 2, 2),
                Visibility = string.IsNullOrWhiteSpace(_captionText) ? Visibility.Collapsed : Visibility.Visible
            };
            _captionRow.Children.Add(new TextBlock
            {
                Text = _captionText,
                FontSize = 11,
                Foreground = ReportBrushes.Muted,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            });
            _hint = new TextBlock
            {
                FontSize = 10.5,
                Margin = new Thickness(5, 0, 0, 0),
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            _captionRow.Children.Add(_hint);
            Children.Add(_captionRow);

            var editorHost = new ContentPresenter { Content = editor, VerticalAlignment = VerticalAlignment.Bottom };
            SetRow(editorHost, 1);
            Children.Add(editorHost);
        }

        public UIElement Editor { get; }

        /// <summary>
        /// Blank text hides the hint and restores the caption row's own rule: it is visible only
        /// when the caption is not blank.
        /// </summary>
        public void SetHint(string text, ReportChipTone tone, string tooltip = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                _hint.Visibility = Visibility.Collapsed;
                _hint.ToolTip = null;
                _captionRow.Visibility = string.IsNullOrWhiteSpace(_captionText) ? Visibility.Collapsed : Visibility.Visible;
                return;
            }
            // The dot separator appears only after a non-blank caption. Text is trimmed, and the
            // tooltip defaults to the trimmed hint text.
            _hint.Text = string.IsNullOrWhiteSpace(_captionText) ? text.Trim() : "· " + text.Trim();
            _hint.ToolTip = string.IsNullOrWhiteSpace(tooltip) ? text.Trim() : tooltip;
            // Danger, Warning, Success and Info each map to their own brush; any other tone uses
            // the muted caption brush.
            _hint.Foreground = tone == ReportChipTone.Danger
                ? ReportBrushes.Danger
                : tone == ReportChipTone.Warning
                    ? ReportBrushes.Warning
                    : tone == ReportChipTone.Success
                        ? ReportBrushes.Positive
                        : tone == ReportChipTone.Info ? ReportBrushes.PrimaryDark : ReportBrushes.Muted;
            _hint.Visibility = Visibility.Visible;
            // Forced visible so that a hint still shows on a field with no caption.
            _captionRow.Visibility = Visibility.Visible;
        }
    }
}
