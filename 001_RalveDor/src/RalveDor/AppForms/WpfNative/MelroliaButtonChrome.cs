/*
 * Wraps a single child with a padding dependency property that adds space around it. Measurement
 * reports the child's desired size plus the padding, and arrangement drops the padding on any axis
 * where it would not fit.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RalveDor.AppForms.WpfNative
{
    public sealed class MelroliaButtonChrome : Decorator
    {
        public static readonly DependencyProperty PaddingProperty =
            DependencyProperty.Register(Localization2.UiStrings.frD(), typeof(Thickness), typeof(MelroliaButtonChrome), new FrameworkPropertyMetadata(new Thickness(0), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public Thickness Padding
        {
            get => (Thickness)GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        /// <summary>
        /// Negative padding sides count as 0. The child is measured against the full constraint
        /// rather than the constraint minus padding, and with no child the result is the padding
        /// alone.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            var pad = Padding;
            double padW = Math.Max(0, pad.Left) + Math.Max(0, pad.Right);
            double padH = Math.Max(0, pad.Top) + Math.Max(0, pad.Bottom);
            var child = Child;
            if (child == null) return new Size(padW, padH);
            child.Measure(constraint);
            var d = child.DesiredSize;
            return new Size(d.Width + padW, d.Height + padH);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            var child = Child;
            if (child == null) return arrangeSize;
            var pad = Padding;
            var d = child.DesiredSize;
            double left = Math.Max(0, pad.Left);
            double right = Math.Max(0, pad.Right);
            double top = Math.Max(0, pad.Top);
            double bottom = Math.Max(0, pad.Bottom);
            // If the child plus padding overflows an axis, that axis loses both paddings. For
            // example, width 100, child 90, left 10 and right 10 give 110 > 100, so the child is
            // arranged from 0 across all 100.
            if (d.Width + left + right > arrangeSize.Width)
            {
                left = 0;
                right = 0;
            }

            if (d.Height + top + bottom > arrangeSize.Height)
            {
                top = 0;
                bottom = 0;
            }

            child.Arrange(new Rect(left, top, Math.Max(0, arrangeSize.Width - left - right), Math.Max(0, arrangeSize.Height - top - bottom)));
            return arrangeSize;
        }
    }
}
