/*
 * Builds the shared look of the full-screen startup screens: a palette of frozen brushes, fonts, a
 * layered backdrop, a header and bottom bar, styled buttons, a spinner, the brand logo, and
 * WinForms helpers that size a borderless window to the screen. Compose puts the pieces together
 * in one grid: Backdrop, then a header with Identity and an optional element, then the caller's
 * content, then BottomBar. Every text and icon button goes through ButtonStyle, and text buttons
 * also go through CreateButton. AppLogo caches its result in two static fields, so only the first
 * call reads the image resources. AppLogo and ImageFromBytes both decode through DecodeImage. The
 * global alias lets the rest of the project refer to this class as MelroliaStartupStage.
 */
global using MelroliaStartupStage = RalveDor.AppForms.WpfNative.DaqiqStartupStage;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Static holder for the palette, builders and placement helpers, with no instance state; its
    /// only mutable state is the logo cache and the StageShown subscriber list.
    /// </summary>
    public static class DaqiqStartupStage
    {
        /// <summary>
        /// The cached logo; it stays null when resolution fails, and callers then show the text
        /// mark.
        /// </summary>
        private static ImageSource _appLogo;
        /// <summary>
        /// AppLogo sets this before it tries to load the logo, so a failed or empty result is
        /// cached as well and the resources are read at most once.
        /// </summary>
        private static bool _appLogoResolved;

        /// <summary>
        /// A static event, so every handler stays referenced until it is removed; nothing in this
        /// class raises it except NotifyStageShown.
        /// </summary>
        public static event Action StageShown;

        public static void NotifyStageShown()
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a NullReferenceException.
            Action handler = StageShown;
            if (handler != null) handler();
        }

        /// <summary>
        /// The first argument is alpha out of 255, so 185 gives white at about 73% opacity and 28
        /// about 11%; the Glass brushes rise in opacity from fill to hover to selected.
        /// </summary>
        public static readonly Brush TextSoft = Frozen(Color.FromArgb(185, 255, 255, 255));
        public static readonly Brush TextFaint = Frozen(Color.FromArgb(140, 255, 255, 255));
        public static readonly Brush GlassFill = Frozen(Color.FromArgb(28, 255, 255, 255));
        public static readonly Brush GlassHover = Frozen(Color.FromArgb(40, 255, 255, 255));
        public static readonly Brush GlassSelected = Frozen(Color.FromArgb(54, 255, 255, 255));
        public static readonly Brush GlassLine = Frozen(Color.FromArgb(56, 255, 255, 255));
        public static readonly Brush GlassLineStrong = Frozen(Color.FromArgb(110, 255, 255, 255));
        /// <summary>
        /// Alpha 0x73 is 115, about 45% opaque, over the same navy (8, 18, 48) that starts the
        /// backdrop gradient and that NavyDrawing uses.
        /// </summary>
        public static readonly Brush PanelFill = Frozen(Color.FromArgb(0x73, 0x08, 0x12, 0x30));
        public static readonly Brush FieldFill = Frozen(Color.FromArgb(242, 255, 255, 255));
        public static readonly Brush Ink = Frozen(Color.FromRgb(0x0F, 0x17, 0x2A));
        public static readonly Brush InkMuted = Frozen(Color.FromRgb(0x64, 0x74, 0x8B));
        public static readonly Brush Accent = Frozen(Color.FromRgb(0x25, 0x63, 0xEB));
        public static readonly Brush BrandOrange = Frozen(Color.FromRgb(0xF9, 0x73, 0x16));
        public static readonly Brush ErrorText = Frozen(Color.FromRgb(0xFE, 0xCA, 0xCA));
        public static readonly Brush WarnText = Frozen(Color.FromRgb(0xFD, 0xE6, 0x8A));
        public static readonly Brush WarnFill = Frozen(Color.FromArgb(42, 251, 191, 36));
        public static readonly Brush OkText = Frozen(Color.FromRgb(0xBB, 0xF7, 0xD0));
        public static readonly Brush DotOk = Frozen(Color.FromRgb(0x4A, 0xDE, 0x80));
        public static readonly Brush DotWait = Frozen(Color.FromRgb(0xFB, 0xBF, 0x24));
        public static readonly Brush DotBad = Frozen(Color.FromRgb(0xF8, 0x71, 0x71));

        /// <summary>
        /// Both families are built from names returned by Localization2.UiStrings; UiFontFamily
        /// returns the same name as JU for callers that need a string instead of a FontFamily.
        /// </summary>
        public static readonly FontFamily UiFont = new FontFamily(Localization2.UiStrings.JU());
        public static readonly FontFamily IconFont = new FontFamily(Localization2.UiStrings.Ju());
        public static string UiFontFamily => Localization2.UiStrings.JU();

        public static string ProductName()
        {
            return Localization2.UiStrings.Tr();
        }

        /// <summary>
        /// The same navy as a System.Drawing color, for WinForms surfaces that cannot take a WPF
        /// brush.
        /// </summary>
        public static readonly System.Drawing.Color NavyDrawing = System.Drawing.Color.FromArgb(8, 18, 48);

        /// <summary>
        /// Freezing makes the brush immutable and usable from any thread, which lets the static
        /// readonly brushes above be shared by every element that uses them.
        /// </summary>
        public static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        // Navy gradient, two radial washes and two soft rings behind the content.
        public static UIElement Backdrop()
        {
            // Hit testing is off so the decorative layers never take mouse input from the content;
            // clipping keeps the oversized rings, which are pushed out by negative margins, inside
            // the grid.
            Grid layer = new Grid() { IsHitTestVisible = false, ClipToBounds = true };

            LinearGradientBrush canvas = new LinearGradientBrush();
            // Relative coordinates run the gradient diagonally from near the top-left to near the
            // bottom-right, from dark navy through a mid blue at 0.52 to a bright blue.
            canvas.StartPoint = new Point(0.15, 0.0);
            canvas.EndPoint = new Point(0.85, 1.0);
            canvas.GradientStops.Add(new GradientStop(Color.FromRgb(0x08, 0x12, 0x30), 0.0));
            canvas.GradientStops.Add(new GradientStop(Color.FromRgb(0x0F, 0x2A, 0x6E), 0.52));
            canvas.GradientStops.Add(new GradientStop(Color.FromRgb(0x1B, 0x4F, 0xCB), 1.0));
            canvas.Freeze();
            layer.Children.Add(new Border() { Background = canvas });

            // Children of a Grid paint in the order they are added, so the washes sit over the
            // gradient and the rings sit over both.
            layer.Children.Add(new Border() { Background = RadialWash(
                new Point(0.78, 0.16), 0.62, Color.FromArgb(120, 0x40, 0x84, 0xFF)) });
            layer.Children.Add(new Border() { Background = RadialWash(
                new Point(0.12, 0.92), 0.55, Color.FromArgb(76, 0x16, 0xA3, 0xEA)) });
            // A 1500-pixel ellipse with a 170-pixel stroke at alpha 12 (about 5%); the right
            // margin of -520 and bottom margin of -900 push most of it past the bottom corner, so
            // only part of the ring shows. Inside Compose, the inherited right-to-left flow
            // mirrors the Right alignment.
            layer.Children.Add(Ring(1500, 170, 12, new Thickness(0, 0, -520, -900)));
            layer.Children.Add(Ring(1100, 80, 18, new Thickness(0, 0, -320, -700)));
            return layer;
        }

        /// <summary>
        /// Center and gradient origin are equal, so the wash fades evenly outward; a radius of 0.62
        /// is relative to the fill box, so on a wide element the wash is an ellipse.
        /// </summary>
        private static Brush RadialWash(Point center, double radius, Color core)
        {
            RadialGradientBrush brush = new RadialGradientBrush();
            brush.Center = center;
            brush.GradientOrigin = center;
            brush.RadiusX = radius;
            brush.RadiusY = radius;
            brush.GradientStops.Add(new GradientStop(core, 0.0));
            // The outer stop keeps the core RGB at alpha 0, so the fade does not blend toward a
            // darker transparent black.
            brush.GradientStops.Add(new GradientStop(
                Color.FromArgb(0, core.R, core.G, core.B), 1.0));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Each ring gets its own frozen stroke brush, whose only variable is alpha; the ring is
        /// anchored to the bottom corner so its margin can push it outward.
        /// </summary>
        private static UIElement Ring(double size, double stroke, byte alpha, Thickness margin)
        {
            return new Ellipse()
            {
                Width = size,
                Height = size,
                Stroke = Frozen(Color.FromArgb(alpha, 0xFF, 0xFF, 0xFF)),
                StrokeThickness = stroke,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = margin
            };
        }

        // Shared screen shell: backdrop, identity row top start, the caller's center
        // content, an optional element top end, and the name with version beside a
        // minimize button bottom end.
        public static Grid Compose(UIElement center, UIElement topEnd, Action minimize)
        {
            // Right-to-left flow mirrors columns and horizontal alignment, so header column 0, the
            // identity, sits at the right edge and column 2 at the left; device-pixel snapping and
            // layout rounding keep thin edges sharp.
            Grid root = new Grid() { FlowDirection = FlowDirection.RightToLeft, SnapsToDevicePixels = true, UseLayoutRounding = true };
            // TextBlock.FontFamily is an inherited property, so setting it on the root gives
            // UiFont to every text descendant that does not set its own.
            root.SetValue(TextBlock.FontFamilyProperty, UiFont);
            root.Children.Add(Backdrop());

            // The three columns are identity (Auto), a star spacer that takes the remaining width,
            // and the optional top-end element (Auto).
            Grid header = new Grid() { Margin = new Thickness(28, 22, 28, 0), VerticalAlignment = VerticalAlignment.Top };
            header.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            StackPanel identity = Identity(
                Localization2.UiStrings.Tr(),
                Localization2.UiStrings.TS(),
                AppLogo());
            Grid.SetColumn(identity, 0);
            header.Children.Add(identity);
            // A null topEnd simply leaves the third column empty.
            if (topEnd != null)
            {
                Grid.SetColumn(topEnd, 2);
                header.Children.Add(topEnd);
            }
            root.Children.Add(header);

            // The header and bottom bar overlay the same single-cell root grid, so the 80 top and
            // 72 bottom margins keep the center content clear of them.
            Grid content = new Grid() { Margin = new Thickness(32, 80, 32, 72) };
            content.Children.Add(center);
            root.Children.Add(content);

            // Only minimize is passed, so this shell never shows a power button; a null minimize
            // leaves just the name and version text.
            root.Children.Add(BottomBar(minimize, null, null));
            return root;
        }

        // Brand mark + title; falls back to a text mark when no logo is available.
        public static StackPanel Identity(string title, string subtitle, ImageSource logo)
        {
            // The mark is a 38-pixel rounded square: white with 3 pixels of padding around a logo
            // image, or brand orange with a bold text mark when logo is null.
            StackPanel row = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Border logoFrame = new Border()
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(10),
                Background = logo != null ? Brushes.White : BrandOrange,
                Padding = logo != null ? new Thickness(3) : new Thickness(0)
            };
            if (logo != null)
                logoFrame.Child = new Image() { Source = logo, Stretch = System.Windows.Media.Stretch.Uniform };
            else
                logoFrame.Child = new TextBlock()
                {
                    Text = Localization2.UiStrings.TR(),
                    Foreground = Brushes.White,
                    FontSize = 17,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            row.Children.Add(logoFrame);
            // A null title shows as empty text, and a blank or whitespace subtitle adds no second
            // line at all.
            StackPanel text = new StackPanel() { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock()
            {
                Text = title ?? string.Empty,
                Foreground = Brushes.White,
                FontSize = 14.5,
                FontWeight = FontWeights.Bold
            });
            if (!string.IsNullOrWhiteSpace(subtitle))
                text.Children.Add(new TextBlock() { Text = subtitle, Foreground = TextFaint, FontSize = 11.5 });
            row.Children.Add(text);
            return row;
        }

        /// <summary>
        /// Wraps any content in a rounded, translucent container with small padding, centered
        /// vertically in its row.
        /// </summary>
        public static Border Pill(UIElement content)
        {
            return new Border()
            {
                Background = GlassFill,
                CornerRadius = new CornerRadius(15),
                Padding = new Thickness(12, 5, 12, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Child = content
            };
        }

        /// <summary>
        /// Children are added in order: version text, then minimize, then power; each button
        /// appears only when its action is non-null, and a blank powerTip falls back to the default
        /// tip from UiStrings.
        /// </summary>
        public static StackPanel BottomBar(Action minimize, Action power, string powerTip)
        {
            // Right alignment and the right margin of 26 follow the parent's flow direction, so
            // inside the right-to-left shell the bar lands at the visual left.
            StackPanel bar = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 26, 22)
            };
            // The label is a prefix from UiStrings followed by AppVersionText; when the assembly
            // has no version, only the prefix is shown.
            bar.Children.Add(new TextBlock()
            {
                Text = Localization2.UiStrings.tb() + AppVersionText(),
                Foreground = TextFaint,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
            if (minimize != null)
            {
                Button minimizeButton = IconButton(Localization2.UiStrings.tC(), Localization2.UiStrings.tc());
                // Each lambda captures its own action, so clicks run whatever delegate the caller
                // passed in.
                minimizeButton.Click += (s, e) => minimize();
                bar.Children.Add(minimizeButton);
            }
            if (power != null)
            {
                Button powerButton = IconButton(Localization2.UiStrings.tD(), string.IsNullOrWhiteSpace(powerTip) ? Localization2.UiStrings.td() : powerTip);
                powerButton.Margin = new Thickness(8, 0, 0, 0);
                powerButton.Click += (s, e) => power();
                bar.Children.Add(powerButton);
            }
            return bar;
        }

        // Button chrome: rounded border with mouse-over/pressed/disabled opacity and a
        // visible keyboard focus ring (2px white) instead of the default dotted rectangle.
        public static Style ButtonStyle(Brush background, Brush foreground, Brush border, double radius)
        {
            // A new Style is built on every call, so every button created through the helpers
            // below gets its own instance.
            Style style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, background));
            style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            // This padding only applies when no local value is set; CreateButton sets Padding
            // locally to 16 on each side, and a local value wins over a style setter.
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 0, 10, 0)));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, UiFont));
            // Removing the default dotted focus rectangle is paired with the focused trigger
            // below, which draws a 2-pixel white border instead.
            style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));

            // The template replaces the default button chrome with one Border; template bindings
            // pass background, border and padding from the button into it, with padding becoming
            // the content margin.
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory frame = new FrameworkElementFactory(typeof(Border));
            frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            frame.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            frame.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            // Access keys are not recognised, so underscores in button text are shown as written
            // instead of marking a keyboard shortcut.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
            frame.AppendChild(content);
            template.VisualTree = frame;
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));

            // When several triggers match, the one added later wins for the same property: a
            // pressed, hovered button shows 0.8, not 0.9, and a disabled button shows 0.5.
            Trigger hover = new Trigger() { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9));
            style.Triggers.Add(hover);
            Trigger pressed = new Trigger() { Property = Button.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.8));
            style.Triggers.Add(pressed);
            Trigger disabled = new Trigger() { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
            style.Triggers.Add(disabled);
            Trigger focused = new Trigger() { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focused.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.White));
            focused.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            style.Triggers.Add(focused);
            return style;
        }

        /// <summary>
        /// Solid white with Ink text and a minimum width of 130; GlassButton below is transparent
        /// with a strong translucent outline and a minimum of 120.
        /// </summary>
        public static Button LightButton(string text)
        {
            return CreateButton(text, ButtonStyle(Brushes.White, Ink, Brushes.White, 8), 130);
        }

        public static Button GlassButton(string text)
        {
            return CreateButton(text, ButtonStyle(Brushes.Transparent, Brushes.White, GlassLineStrong, 8), 120);
        }

        public static Button TextButton(string text, Brush foreground)
        {
            // A null foreground falls back to TextSoft; there is no fill, no visible border and no
            // minimum width, so the button sizes to its text.
            return CreateButton(text, ButtonStyle(Brushes.Transparent, foreground == null ? TextSoft : foreground, Brushes.Transparent, 8), 0);
        }

        /// <summary>
        /// All text buttons are 38 pixels tall and semibold; the visible text also becomes the
        /// automation name.
        /// </summary>
        private static Button CreateButton(string text, Style style, double minWidth)
        {
            Button button = new Button()
            {
                Content = text,
                Height = 38,
                MinWidth = minWidth,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(16, 0, 16, 0),
                Cursor = Cursors.Hand,
                Style = style
            };
            AutomationProperties.SetName(button, text);
            return button;
        }

        public static Button IconButton(string glyph, string tip)
        {
            // A 36-pixel square whose content is a glyph in IconFont; the locally set font wins
            // over the UiFont setter in ButtonStyle.
            Button button = new Button()
            {
                Width = 36,
                Height = 36,
                Content = glyph,
                FontFamily = IconFont,
                FontSize = 15,
                Cursor = Cursors.Hand,
                ToolTip = tip,
                Style = ButtonStyle(GlassFill, Brushes.White, Brushes.Transparent, 8)
            };
            button.SetValue(Control.FontFamilyProperty, IconFont);
            // Icon-only: assistive technology announces the action instead of the glyph.
            AutomationProperties.SetName(button, tip);
            return button;
        }

        public static Style GlassScrollBarStyle()
        {
            try
            {
                // The style is parsed from a XAML string returned by UiStrings; a parse failure
                // gives null, so callers must handle null and keep the default scroll bar.
                return (Style)XamlReader.Parse(Localization2.UiStrings.IVy());
            }
            catch (XamlParseException)
            {
                return null;
            }
        }

        // Indeterminate progress ring: a full track circle with a rotating arc stroke.
        public static FrameworkElement Spinner(double size, double thickness, Brush track, Brush arc)
        {
            // Left-to-right flow is forced so a right-to-left parent does not mirror the arc and
            // reverse its apparent spin.
            Grid spinner = new Grid() { Width = size, Height = size, FlowDirection = FlowDirection.LeftToRight };
            spinner.Children.Add(new Ellipse() { Stroke = track, StrokeThickness = thickness });
            // The radius is reduced by half the stroke so the stroke stays inside the box. For
            // example, size 40 and thickness 4 give radius 18 and center 20.
            double radius = (size - thickness) / 2.0;
            double center = size / 2.0;
            double sweepAngle = 100 * (Math.PI / 180.0); // 100 degree arc
            PathFigure arcFigure = new PathFigure() { StartPoint = new Point(center, center - radius), IsClosed = false };
            // Continuing that example, the arc starts at the top (20, 2) and ends 100 degrees
            // clockwise at about (37.7, 23.1); the large-arc flag is false because the sweep is
            // under 180 degrees.
            arcFigure.Segments.Add(new ArcSegment(
                new Point(center + radius * Math.Sin(sweepAngle), center - radius * Math.Cos(sweepAngle)),
                new System.Windows.Size(radius, radius), 0, false, SweepDirection.Clockwise, true));
            PathGeometry arcGeometry = new PathGeometry();
            arcGeometry.Figures.Add(arcFigure);
            arcGeometry.Freeze();
            // Rotating about the center spins the arc in place around the track.
            RotateTransform rotate = new RotateTransform(0, center, center);
            spinner.Children.Add(new System.Windows.Shapes.Path()
            {
                Data = arcGeometry,
                Stroke = arc,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                RenderTransform = rotate
            });
            // One full turn takes 0.9 seconds, or 2.4 seconds when the system reports client-area
            // animation as off.
            double seconds = SystemParameters.ClientAreaAnimation ? 0.9 : 2.4; // slower when Windows animations are off
            DoubleAnimation animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(seconds))) { RepeatBehavior = RepeatBehavior.Forever };
            // The animation runs only while the spinner is visible; passing null removes it, so a
            // hidden spinner stops rotating and its angle returns to the base value 0.
            spinner.IsVisibleChanged += (sender, e) =>
            {
                if ((bool)e.NewValue)
                    rotate.BeginAnimation(RotateTransform.AngleProperty, animation);
                else
                    rotate.BeginAnimation(RotateTransform.AngleProperty, null);
            };
            return spinner;
        }

        // Version beside the window name: major, minor and build of the executing assembly.
        public static string AppVersionText()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return version == null ? string.Empty : version.Major.ToString() + Localization2.UiStrings.El() + version.Minor.ToString() + Localization2.UiStrings.El() + version.Build.ToString();
        }

        // The brand mark, resolved from the image resources once and reused by every
        // surface; any failure leaves it null so callers fall back to the text mark.
        public static ImageSource AppLogo()
        {
            // Resource names are tried in the listed order and the first non-null object wins. A
            // Bitmap is re-encoded to PNG; any other object is read through a Stream property
            // found by reflection. Any exception leaves the logo null.
            if (_appLogoResolved)
                return _appLogo;
            _appLogoResolved = true;
            try
            {
                object raw = null;
                foreach (string candidate in new string[]
                {
                    Localization2.UiStrings.rZ(),
                    Localization2.UiStrings.rX(),
                    Localization2.UiStrings.rz(),
                    Localization2.UiStrings.SU(),
                    Localization2.UiStrings.Su(),
                    Localization2.UiStrings.SV()
                })
                {
                    raw = App.ImageResources.ResourceManager.GetObject(candidate);
                    if (raw != null)
                        break;
                }

                System.Drawing.Bitmap icon = raw as System.Drawing.Bitmap;
                if (icon != null)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        icon.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        // Save leaves the stream positioned at its end; DecodeImage rewinds
                        // seekable streams to 0 before decoding, so the image is read from the
                        // start.
                        _appLogo = DecodeImage(stream);
                    }
                }
                else if (raw != null)
                {
                    // The first property name that exists on the object's type is used; a missing
                    // property, or a value that is not a Stream, passes null to DecodeImage and
                    // yields null.
                    PropertyInfo memberInfo = raw.GetType().GetProperty(Localization2.UiStrings.hX()) ??
                        raw.GetType().GetProperty(Localization2.UiStrings.IVZ());
                    _appLogo = DecodeImage(memberInfo == null ? null : memberInfo.GetValue(raw, null) as Stream);
                }
            }
            catch (Exception)
            {
                _appLogo = null;
            }
            return _appLogo;
        }

        /// <summary>
        /// Null or empty input returns null without decoding, and the result is not cached, unlike
        /// AppLogo.
        /// </summary>
        public static ImageSource ImageFromBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;
            using (MemoryStream stream = new MemoryStream(data))
                return DecodeImage(stream);
        }

        // OnLoad reads the image fully during BeginInit/EndInit, so the caller's
        // MemoryStream may dispose immediately afterwards.
        private static ImageSource DecodeImage(Stream stream)
        {
            if (stream == null)
                return null;
            try
            {
                // A stream that cannot seek is decoded from its current position.
                if (stream.CanSeek)
                    stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing the decoded image makes it immutable and usable from other threads.
                image.Freeze();
                return image;
            }
            catch (NotSupportedException)
            {
                return null; // degrade to the text logo mark instead of throwing
            }
            catch (System.IO.IOException)
            {
                return null;
            }
        }

        // Borderless window covering the screen under the cursor; the bounds are
        // applied again on Load while the window is still in normal state.
        public static void PlaceFullScreen(System.Windows.Forms.Form form)
        {
            // A null form is ignored. The bounds are taken once, at the time of this call, and are
            // not recalculated when the window later loads.
            if (form == null)
                return;

            System.Drawing.Rectangle bounds = ScreenBoundsAtCursor();

            form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            form.WindowState = System.Windows.Forms.FormWindowState.Normal;
            // Clearing the minimum size means no minimum can enlarge the window beyond the screen
            // bounds.
            form.MinimumSize = System.Drawing.Size.Empty;
            form.Bounds = bounds;
            form.Load += (sender, e) =>
            {
                // The bounds are applied again only if the window is still in normal state, so a
                // window already minimized or maximized by then is left alone.
                if (form.WindowState == System.Windows.Forms.FormWindowState.Normal)
                    form.Bounds = bounds;
            };
        }

        // Full-screen startup windows aim at the screen the cursor is on.
        public static System.Drawing.Rectangle ScreenBoundsAtCursor()
        {
            try
            {
                // The form uses the bounds of the screen that contains the cursor; a
                // Win32Exception falls back to the primary screen.
                return System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds;
            }
            catch (Win32Exception)
            {
                return System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            }
        }

        // Desktop DPI relative to 96; 1.0 when it cannot be measured.
        public static double DpiScale()
        {
            try
            {
                // Uses the horizontal DPI of the desktop device context: 144 DPI gives 1.5, and a
                // non-positive reading, a Win32Exception or an OutOfMemoryException gives 1.0.
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                    return g.DpiX > 0 ? g.DpiX / 96.0 : 1.0;
            }
            catch (Win32Exception)
            {
                return 1.0;
            }
            catch (System.OutOfMemoryException)
            {
                return 1.0;
            }
        }
    }
}
