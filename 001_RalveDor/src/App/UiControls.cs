/*
 * Supplies one shared palette of brushes and three factory methods that build WPF text blocks,
 * card borders and buttons with the same fonts, colours and sizes. Screens can then reuse these
 * settings instead of repeating each property setup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;

namespace App
{
    internal static class UiControls
    {
        /// <summary>
        /// Each custom colour goes through FormKit.Frozen before it is stored in a static field,
        /// and every control built here shares these brush instances. The card colour is the
        /// built-in Brushes.White.
        /// </summary>
        public static readonly Brush PageBackground = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(245, 247, 251)));
        public static readonly Brush CardBackground = Brushes.White;
        public static readonly Brush Primary = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(37, 99, 235)));
        public static readonly Brush PrimaryDark = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(30, 64, 175)));
        public static readonly Brush TextMain = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(17, 24, 39)));
        public static readonly Brush TextMuted = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(107, 114, 128)));
        public static readonly Brush Border = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(226, 232, 240)));
        public static readonly Brush Sidebar = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(15, 23, 42)));
        public static readonly Brush SidebarMuted = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(148, 163, 184)));

        /// <summary>
        /// A null text becomes an empty string, and a null foreground falls back to TextMain. The
        /// text wraps and is centred vertically. The font family name comes from
        /// Localization2.UiStrings.JU(), the same source CreateButton uses.
        /// </summary>
        public static TextBlock CreateTextBlock(string text, double fontSize, FontWeight fontWeight, Brush foreground = null)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                FontFamily = new FontFamily(Localization2.UiStrings.JU()),
                FontSize = fontSize,
                FontWeight = fontWeight,
                Foreground = foreground ?? TextMain,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Wraps the content in a white card with a 1-pixel outline drawn in the Border brush and
        /// 18-pixel rounded corners. Only the padding is left to the caller.
        /// </summary>
        public static Border CreateCard(UIElement content, Thickness padding)
        {
            return new Border
            {
                Background = CardBackground,
                BorderBrush = Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = padding,
                Child = content,
                SnapsToDevicePixels = true
            };
        }

        /// <summary>
        /// The background brush is also used as the border brush, so the button shows no outline of
        /// a different colour. The height is fixed at 42 and the width is at least 120.
        /// </summary>
        public static Button CreateButton(string text, Brush background, Brush foreground)
        {
            return new Button
            {
                Content = text,
                Height = 42,
                MinWidth = 120,
                Padding = new Thickness(14, 0, 14, 0),
                Background = background,
                Foreground = foreground,
                BorderBrush = background,
                FontFamily = new FontFamily(Localization2.UiStrings.JU()),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand
            };
        }
    }
}
