/*
 * Central set of colours, fonts, effects and factory methods for the shell's WPF look. Static
 * fields build frozen brushes through the Frozen helpers. The button properties lazily turn those
 * brushes into cached templated Styles through FlatButtonStyle, and the Build and IconButton
 * factories attach those Styles to new Button instances. Card, Pill, Glyph and Label each return a
 * new element on every call, while the card shadow, button styles and thin scroll bar style are
 * built once and then shared. Greeting and the Glyphs catalogue supply text for the shell's labels
 * and icons.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RalveDor.AppForms.Home.Modern
{
    /// <summary>
    /// ==========================================================================
    ///  MODERN SHELL DESIGN TOKENS + UI PRIMITIVES
    /// --------------------------------------------------------------------------
    ///  Single source of colour / typography / component truth for the redesigned
    ///  shell. Every brush is frozen (cheap, shareable, thread-safe) and every
    ///  factory builds a brand-new element so callers never share mutable state
    ///  across the visual tree.
    /// ==========================================================================
    /// </summary>
    public static class ModernShellTheme
    {
        // ---------------------------------------------------------------
        //  Font / icon families
        // ---------------------------------------------------------------
        public static readonly FontFamily UiFont = new FontFamily("Segoe UI");
        /// <summary>
        /// Glyph and IconButton render their text with this icon font, so the Glyphs constants
        /// below only show as icons through this family.
        /// </summary>
        public static readonly FontFamily IconFont = new FontFamily("Segoe MDL2 Assets");

        // ---------------------------------------------------------------
        //  Colour constants (raw, for gradients / effect colours only)
        // ---------------------------------------------------------------
        public static readonly Color NavyColor = Color.FromRgb(0x0B, 0x16, 0x33);      // #0B1633
        /// <summary>
        /// Static readonly fields initialise in the order they are written, so these raw colours
        /// must stay above TitleGradient. If they moved below it, the gradient would be built from
        /// default Color values instead of the navy shades.
        /// </summary>
        public static readonly Color NavyLightColor = Color.FromRgb(0x12, 0x26, 0x54); // #122654
        public static readonly Color PrimaryColor = Color.FromRgb(0x25, 0x63, 0xEB);   // #2563EB

        // ---------------------------------------------------------------
        //  Frozen brushes
        // ---------------------------------------------------------------
        // Navy / chrome surfaces
        public static readonly SolidColorBrush Navy = Frozen(0x0B, 0x16, 0x33);        // #0B1633
        public static readonly SolidColorBrush NavyHover = Frozen(0x1C, 0x2C, 0x56);   // #1C2C56
        public static readonly SolidColorBrush NavyPressed = Frozen(0x24, 0x37, 0x66); // #243766
        public static readonly SolidColorBrush OnNavy = Frozen(0xFF, 0xFF, 0xFF);
        public static readonly SolidColorBrush OnNavySoft = Frozen(0xBE, 0xC9, 0xE0); // #BEC9E0
        public static readonly SolidColorBrush NavyField = Frozen(0x18, 0x26, 0x4C);
        public static readonly SolidColorBrush NavyFieldBorder = Frozen(0x2E, 0x40, 0x6E);

        // Brand blue
        public static readonly SolidColorBrush Primary = Frozen(0x25, 0x63, 0xEB);     // #2563EB
        public static readonly SolidColorBrush PrimaryHover = Frozen(0x1D, 0x4E, 0xD8);
        public static readonly SolidColorBrush PrimaryPressed = Frozen(0x1E, 0x40, 0xAF);
        public static readonly SolidColorBrush PrimarySoft = Frozen(0xEF, 0xF6, 0xFF);
        public static readonly SolidColorBrush PrimaryBorder = Frozen(0xBF, 0xDB, 0xFE);

        public static readonly SolidColorBrush BrandOrange = Frozen(0xF9, 0x73, 0x16);

        // Page / surface neutrals
        public static readonly SolidColorBrush Page = Frozen(0xF4, 0xF6, 0xFB);        // #F4F6FB
        public static readonly SolidColorBrush Surface = Frozen(0xFF, 0xFF, 0xFF);
        public static readonly SolidColorBrush SurfaceAlt = Frozen(0xF8, 0xFA, 0xFC); // #F8FAFC
        public static readonly SolidColorBrush Hover = Frozen(0xF1, 0xF5, 0xF9);       // #F1F5F9
        public static readonly SolidColorBrush Pressed = Frozen(0xE2, 0xE8, 0xF0);     // #E2E8F0
        public static readonly SolidColorBrush Line = Frozen(0xE2, 0xE8, 0xF0);
        public static readonly SolidColorBrush LineStrong = Frozen(0xCB, 0xD5, 0xE1);
        public static readonly SolidColorBrush Text = Frozen(0x0F, 0x17, 0x2A);        // #0F172A
        public static readonly SolidColorBrush TextSoft = Frozen(0x33, 0x41, 0x55);    // #334155
        public static readonly SolidColorBrush Muted = Frozen(0x64, 0x74, 0x8B);       // #64748B
        public static readonly SolidColorBrush Faint = Frozen(0x94, 0xA3, 0xB8);       // #94A3B8

        // Semantic
        public static readonly SolidColorBrush Success = Frozen(0x16, 0xA3, 0x4A);    // #16A34A
        public static readonly SolidColorBrush SuccessSoft = Frozen(0xF0, 0xFD, 0xF4);
        public static readonly SolidColorBrush Warning = Frozen(0xD9, 0x77, 0x06);    // #D97706
        public static readonly SolidColorBrush UnsavedBadge = Frozen(0xF5, 0x9E, 0x0B);
        public static readonly SolidColorBrush WarningSoft = Frozen(0xFF, 0xFB, 0xEB);
        public static readonly SolidColorBrush WarningBorder = Frozen(0xFD, 0xE6, 0x8A);
        public static readonly SolidColorBrush Danger = Frozen(0xDC, 0x26, 0x26);     // #DC2626
        public static readonly SolidColorBrush DangerSoft = Frozen(0xFE, 0xF2, 0xF2);
        public static readonly SolidColorBrush Purple = Frozen(0x7C, 0x3A, 0xED);     // #7C3AED
        public static readonly SolidColorBrush PurpleSoft = Frozen(0xF5, 0xF3, 0xFF);

        // Document tab strip (Excel/VS-code style)
        public static readonly SolidColorBrush TabStrip = Frozen(0xEC, 0xF0, 0xF6);
        public static readonly SolidColorBrush TabHover = Frozen(0xE2, 0xE8, 0xF0);

        // Gradients
        public static readonly LinearGradientBrush TitleGradient =
            FrozenGradient(NavyColor, NavyLightColor, 0.0);
        /// <summary>
        /// Both gradients pass an angle of 0.0 to FrozenGradient, which runs the gradient
        /// horizontally from the first colour to the second.
        /// </summary>
        public static readonly LinearGradientBrush HeroGradient =
            FrozenGradient(Color.FromRgb(0x0F, 0x17, 0x2A), Color.FromRgb(0x1E, 0x40, 0xAF), 0.0); // #0F172A -> #1E40AF

        // Shared soft drop shadow (cards)
        private static DropShadowEffect _cardShadow;
        /// <summary>
        /// Built on first read and then reused, so every card with a shadow shares one effect
        /// object instead of allocating its own.
        /// </summary>
        public static DropShadowEffect CardShadow
        {
            get
            {
                // The null check makes the first read build the effect; later reads skip straight
                // to the cached instance.
                if (_cardShadow == null)
                {
                    var d = new DropShadowEffect
                    {
                        Color = Color.FromRgb(0x0F, 0x17, 0x2A),
                        BlurRadius = 18,
                        ShadowDepth = 2,
                        Direction = 270,
                        Opacity = 0.07
                    };
                    // Freezing makes the effect read-only, which lets the single instance be
                    // attached to many Borders at once.
                    d.Freeze();
                    _cardShadow = d;
                }
                return _cardShadow;
            }
        }

        // ---------------------------------------------------------------
        //  Builders
        // ---------------------------------------------------------------
        public static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            // Produces an opaque brush; the alpha overload below is the one to use for translucent
            // colours.
            var f = new SolidColorBrush(Color.FromRgb(r, g, b));
            f.Freeze();
            return f;
        }

        /// <summary>
        /// Argument order is alpha first, then red, green and blue, matching Color.FromArgb, so a
        /// call with four bytes is not the same colour as the three-byte overload.
        /// </summary>
        public static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
        {
            var f = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            f.Freeze();
            return f;
        }

        /// <summary>
        /// The angle is in degrees; 0 means left to right, and larger values rotate the gradient
        /// direction clockwise.
        /// </summary>
        private static LinearGradientBrush FrozenGradient(Color from, Color to, double angle)
        {
            // The two-colour constructor creates exactly two stops, at offsets 0 and 1.
            var g = new LinearGradientBrush(from, to, angle);
            g.Freeze();
            return g;
        }

        /// <summary>Segoe MDL2 glyph as a TextBlock (fast, scalable).</summary>
        public static TextBlock Glyph(string glyph, double size, Brush foreground)
        {
            // A null glyph becomes empty text rather than a null Text. FlowDirection is set
            // explicitly so the icon does not inherit a right-to-left direction from its
            // container.
            return new TextBlock
            {
                Text = glyph ?? string.Empty,
                FontFamily = IconFont,
                FontSize = size,
                Foreground = foreground,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
        }

        /// <summary>
        /// Unlike Glyph, this uses the UI font and a caller-chosen weight. CharacterEllipsis cuts
        /// off overflowing text with an ellipsis only when the layout limits its width.
        /// </summary>
        public static TextBlock Label(string text, double size, Brush foreground, FontWeight weight)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                FontFamily = UiFont,
                FontSize = size,
                FontWeight = weight,
                Foreground = foreground,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // ---------------------------------------------------------------
        //  Card
        // ---------------------------------------------------------------
        public static Border Card(UIElement child, Thickness padding, bool shadow = true)
        {
            // Every call creates a new Border, but the background, border brush and shadow are
            // shared frozen objects. Passing shadow false leaves Effect null, which gives a flat
            // card.
            return new Border
            {
                Background = Surface,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = padding,
                Effect = shadow ? CardShadow : null,
                Child = child
            };
        }

        // ---------------------------------------------------------------
        //  Flat button factory (template-driven so radius + colours are exact)
        // ---------------------------------------------------------------
        public static Style FlatButtonStyle(Brush background, Brush hover, Brush pressed,
            Brush foreground, Brush border, double radius, Thickness padding)
        {
            // Each call builds a new Style with its own ControlTemplate. The cached properties
            // below call this once per variant, so repeated reads of a style property return the
            // same instance.
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, background));
            style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            // A null border brush yields a transparent brush and a zero-pixel thickness, so the
            // button keeps its size with no visible outline. Any non-null brush gets a one-pixel
            // border.
            style.Setters.Add(new Setter(Control.BorderBrushProperty, border ?? Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(border != null ? 1 : 0)));
            style.Setters.Add(new Setter(Control.PaddingProperty, padding));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, UiFont));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            // Removing the default dashed focus rectangle leaves the keyboard-focus trigger
            // further down as the only focus cue.
            style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            // The template is assembled in code with FrameworkElementFactory. This lets a single
            // method stamp out many colour and radius variants without a XAML resource per
            // variant.
            var template = new ControlTemplate(typeof(Button));
            // The name "Bd" is the TargetName that the hover, pressed and focus triggers use to
            // reach this Border; renaming it here means renaming it in those setters too.
            var chrome = new FrameworkElementFactory(typeof(Border), "Bd");
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            // The template bindings let a style setter or a local value on the Button feed the
            // Border, while the triggers override the Border's values directly through its name.
            chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            chrome.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            // Snapping to device pixels keeps the one-pixel border and rounded edges crisp rather
            // than blurred across pixel boundaries.
            chrome.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,
                new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            // The button's Padding becomes the presenter's Margin, so padding is spacing inside
            // the rounded Border around the content.
            presenter.SetValue(FrameworkElement.MarginProperty,
                new TemplateBindingExtension(Control.PaddingProperty));
            // With access-key recognition off, an underscore in button text is displayed literally
            // instead of marking a keyboard shortcut letter.
            presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
            chrome.AppendChild(presenter);
            template.VisualTree = chrome;

            // Hover swaps only the Border background, to the brush given as hover; foreground and
            // border are left alone.
            var mouseOver = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            mouseOver.Setters.Add(new Setter(Border.BackgroundProperty, hover, "Bd"));
            template.Triggers.Add(mouseOver);

            // This trigger is added after the hover one, and a button being pressed is also under
            // the mouse. Because the later trigger wins when both are active, the pressed brush
            // shows while pressing; reversing the order would hide it.
            var pressedTrig = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressedTrig.Setters.Add(new Setter(Border.BackgroundProperty, pressed, "Bd"));
            template.Triggers.Add(pressedTrig);

            // Keyboard focus draws a two-pixel Primary border on the named Border, even for
            // variants whose border was transparent and zero thickness.
            var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Primary, "Bd"));
            focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Bd"));
            template.Triggers.Add(focus);

            // This setter has no TargetName, so it dims the whole Button to half opacity, content
            // included, while it is disabled.
            var disabledTrig = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabledTrig.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
            template.Triggers.Add(disabledTrig);

            // The template goes in through a style setter, so a Button that sets its own Template
            // locally replaces the whole look, triggers included.
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Backing fields for the lazily built button styles below; each stays null until its
        /// property is first read.
        /// </summary>
        private static Style _primaryStyle, _secondaryStyle, _ghostStyle, _chromeStyle, _chromeCloseStyle, _navyGhostStyle;

        public static Style PrimaryButtonStyle
        {
            get
            {
                // The ?? assignment builds the style on the first read and returns the cached one
                // afterwards. Primary has no border (null) and white text on the brand blue, with
                // radius 10.
                return _primaryStyle ?? (_primaryStyle = FlatButtonStyle(Primary, PrimaryHover, PrimaryPressed,
                    Surface, null, 10, new Thickness(14, 6, 14, 6)));
            }
        }

        public static Style SecondaryButtonStyle
        {
            get
            {
                // Secondary is the only cached variant given an outline brush, so it gets the
                // one-pixel Line border that the others lack.
                return _secondaryStyle ?? (_secondaryStyle = FlatButtonStyle(Surface, Hover, Pressed,
                    TextSoft, Line, 10, new Thickness(14, 6, 14, 6)));
            }
        }

        public static Style GhostButtonStyle
        {
            get
            {
                return _ghostStyle ?? (_ghostStyle = FlatButtonStyle(Brushes.Transparent, Hover, Pressed,
                    TextSoft, null, 8, new Thickness(8, 4, 8, 4)));
            }
        }

        public static Style NavyGhostButtonStyle
        {
            get
            {
                return _navyGhostStyle ?? (_navyGhostStyle = FlatButtonStyle(Brushes.Transparent,
                    NavyHover, NavyPressed, OnNavy, null, 8, new Thickness(8, 4, 8, 4)));
            }
        }

        public static Style ChromeButtonStyle
        {
            get
            {
                return _chromeStyle ?? (_chromeStyle = FlatButtonStyle(Brushes.Transparent,
                    NavyHover, NavyPressed, OnNavy, null, 0, new Thickness(0)));
            }
        }

        public static Style ChromeCloseButtonStyle
        {
            get
            {
                // The close button's hover and pressed reds are created inline, not as named
                // fields. They are built only once, because the result is cached in
                // _chromeCloseStyle.
                return _chromeCloseStyle ?? (_chromeCloseStyle = FlatButtonStyle(Brushes.Transparent,
                    Frozen(0xC4, 0x2B, 0x1C), Frozen(0xA0, 0x1E, 0x14), OnNavy, null, 0, new Thickness(0)));
            }
        }

        // Convenience constructors used by call sites ------------------

        public static Button PrimaryButton(string text, string glyph = null)
        {
            // The accent brush colours only the glyph. Here it is Surface, matching the white text
            // set by PrimaryButtonStyle, so icon and label share one colour.
            return Build(PrimaryButtonStyle, text, glyph, Surface);
        }

        public static Button SecondaryButton(string text, string glyph = null)
        {
            // Secondary and ghost buttons colour the glyph Primary while the text keeps the
            // style's TextSoft foreground, so the icon stands out from its label.
            return Build(SecondaryButtonStyle, text, glyph, Primary);
        }

        public static Button GhostButton(string text, string glyph = null)
        {
            return Build(GhostButtonStyle, text, glyph, Primary);
        }

        /// <summary>
        /// Sets size and weight as local values, which take precedence over anything the style sets
        /// for these properties. MinHeight 34 keeps text-only and icon buttons the same height.
        /// </summary>
        private static Button Build(Style style, string text, string glyph, Brush accent)
        {
            var b = new Button { Style = style, FontSize = 13, FontWeight = FontWeights.SemiBold, MinHeight = 34 };
            // A null or empty glyph gives a text-only button, with the raw string as Content; a
            // null text then leaves the Content null.
            if (string.IsNullOrEmpty(glyph))
            {
                b.Content = text;
                return b;
            }
            // With a glyph, Content becomes a horizontal panel of icon then text. The text block
            // sets no Foreground, so it inherits the Button's foreground from the style.
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // Icon size 14 sits just above the button's 13-point text.
            var g = Glyph(glyph, 14, accent);
            g.Margin = new Thickness(0, 0, 0, 0);
            panel.Children.Add(g);
            // The 8-pixel left margin is the only gap between icon and label, since the glyph's
            // own margin is zero.
            var t = new TextBlock { Text = text ?? string.Empty, Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(t);
            b.Content = panel;
            return b;
        }

        public static Button IconButton(string glyph, string tooltip, Style style, Brush foreground,
            double size = 34, double glyphSize = 15)
        {
            // A null style falls back to GhostButtonStyle. Width and height both take size, so the
            // default gives a 34 by 34 square. A null or whitespace tooltip gives no tooltip at
            // all, rather than an empty one.
            var b = new Button
            {
                Style = style ?? GhostButtonStyle,
                Width = size,
                Height = size,
                Padding = new Thickness(0),
                Content = Glyph(glyph, glyphSize, foreground),
                ToolTip = string.IsNullOrWhiteSpace(tooltip) ? null : (object)tooltip
            };
            // The automation name comes from the tooltip, so screen readers get a label for an
            // icon-only button. A null tooltip becomes an empty name.
            AutomationProperties.SetName(b, tooltip ?? string.Empty);
            return b;
        }

        // ---------------------------------------------------------------
        //  Pill / badge
        // ---------------------------------------------------------------
        public static Border Pill(string text, Brush background, Brush foreground, double fontSize = 11)
        {
            // A corner radius of 999 exceeds half the height of any normal pill, so the ends
            // render as full semicircles whatever the text length.
            return new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 1, 8, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text ?? string.Empty,
                    FontFamily = UiFont,
                    FontSize = fontSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = foreground,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        // ---------------------------------------------------------------
        //  Thin ScrollBar (8 px, rounded, themed thumb)
        // ---------------------------------------------------------------
        private const string ThinScrollBarXaml = @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""{x:Type ScrollBar}""><Setter Property=""SnapsToDevicePixels"" Value=""True""/><Setter Property=""OverridesDefaultStyle"" Value=""True""/><Setter Property=""Background"" Value=""Transparent""/><Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""{x:Type ScrollBar}""><Grid Background=""Transparent"" Width=""8""><Track x:Name=""PART_Track"" IsDirectionReversed=""true"" Focusable=""false""><Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType=""{x:Type Thumb}""><Border Background=""#94A3B8"" CornerRadius=""4"" HorizontalAlignment=""Stretch"" Margin=""1 0 1 0""/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb></Track></Grid><ControlTemplate.Triggers><Trigger Property=""IsMouseOver"" Value=""True""><Setter Property=""Background"" Value=""Transparent""/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
        /// <summary>
        /// Holds the parsed style after the first successful parse; it stays null if parsing fails.
        /// </summary>
        private static Style _thinScroll;

        /// <summary>
        /// Parses the XAML only on first use and caches the result. The style overrides the default
        /// look: an 8-pixel-wide transparent grid holding only a Track and thumb, with no arrow
        /// buttons, and a rounded thumb whose colour literal equals Faint's.
        /// </summary>
        public static Style ThinScrollBarStyle()
        {
            // After a successful parse, this returns the cached instance without re-parsing.
            if (_thinScroll != null)
            {
                return _thinScroll;
            }
            try
            {
                // XamlReader.Parse needs the presentation and x namespaces declared on the root,
                // which the string does, so the {x:Type} markup resolves.
                _thinScroll = (Style)XamlReader.Parse(ThinScrollBarXaml);
            }
            catch (XamlParseException)
            {
            }
            // If the parse threw, this returns null, and the next call tries parsing again because
            // the cache is still empty.
            return _thinScroll;
        }

        /// <summary>
        /// Registers the style under the ScrollBar type key in the element's resources. That makes
        /// it an implicit style for every ScrollBar inside the element that has no closer style of
        /// its own.
        /// </summary>
        public static void ApplyThinScrollBars(FrameworkElement element)
        {
            var style = ThinScrollBarStyle();
            // Skips the element if it is null, if the parse failed, or if a ScrollBar-keyed
            // resource is already present. The last check matters because ResourceDictionary.Add
            // throws on a duplicate key.
            if (element != null && style != null && !element.Resources.Contains(typeof(ScrollBar)))
            {
                element.Resources.Add(typeof(ScrollBar), style);
            }
        }

        // ---------------------------------------------------------------
        //  Time-aware greeting (design: Morning/Afternoon/Evening/Welcome back)
        // ---------------------------------------------------------------
        public static string Greeting(DateTime now)
        {
            // Only the hour counts, so minutes never change the result: 10:59 gives "Morning" and
            // 11:00 gives "Afternoon".
            int h = now.Hour;
            // The ranges are inclusive and contiguous: 5–10 Morning, 11–16 Afternoon, 17–20
            // Evening.
            if (h >= 5 && h <= 10) return "Morning";
            if (h >= 11 && h <= 16) return "Afternoon";
            if (h >= 17 && h <= 20) return "Evening";
            // Hours 21 to 23 and 0 to 4 fall through to here; for example 22:30 and 03:15 both
            // return "Welcome back".
            return "Welcome back";
        }

        // ---------------------------------------------------------------
        //  Glyph catalogue (Segoe MDL2) - names keep call sites readable
        // ---------------------------------------------------------------
        public const string IconCheck = Glyphs.CheckMark;
        /// <summary>
        /// These top-level names are aliases of Glyphs constants, so changing a code point in
        /// Glyphs changes them as well.
        /// </summary>
        public const string IconChevronDown = Glyphs.ChevronDown;
        public const string IconBell = Glyphs.Ringer;
        public const string IconDatabase = Glyphs.Library;

        /// <summary>
        /// Code points for the icon font, named so callers pass readable names to Glyph and
        /// IconButton. The characters only render as icons when shown in IconFont.
        /// </summary>
        public static class Glyphs
        {
            public const string Menu = "\uE700";
            public const string Add = "\uE710";
            public const string Cancel = "\uE711";
            public const string More = "\uE712";
            public const string Settings = "\uE713";
            public const string Mail = "\uE715";
            public const string People = "\uE716";
            public const string Pin = "\uE718";
            public const string Shop = "\uE719";
            public const string Search = "\uE721";
            public const string Refresh = "\uE72C";
            public const string Lock = "\uE72E";
            public const string Star = "\uE734";
            public const string StarFill = "\uE735";
            public const string CheckMark = "\uE73E";
            public const string Print = "\uE749";
            public const string ChevronLeft = "\uE76B";
            public const string ChevronRight = "\uE76C";
            public const string ChevronDown = "\uE70D";
            public const string ChevronUp = "\uE70E";
            public const string UpdateRestore = "\uE777";
            public const string Contact = "\uE77B";
            public const string Unpin = "\uE77A";
            public const string Error = "\uE783";
            public const string Calendar = "\uE787";
            public const string Package = "\uE7B8";
            public const string Warning = "\uE7BA";
            public const string ShoppingCart = "\uE7BF";
            public const string Page = "\uE7C3";
            public const string Power = "\uE7E8";
            public const string TvMonitor = "\uE7F4";
            public const string Home = "\uE80F";
            public const string History = "\uE81C";
            public const string Recent = "\uE823";
            public const string Bank = "\uE825";
            public const string Document = "\uE8A5";
            public const string Folder = "\uE8B7";
            public const string ChromeClose = "\uE8BB";
            public const string PaymentCard = "\uE8C7";
            public const string Permissions = "\uE8D7";
            public const string Tag = "\uE8EC";
            public const string Calculator = "\uE8EF";
            public const string Library = "\uE8F1";
            public const string BulletedList = "\uE8FD";
            public const string Download = "\uE896";
            public const string Help = "\uE897";
            public const string Repair = "\uE90F";
            public const string ChromeMinimize = "\uE921";
            public const string ChromeMaximize = "\uE922";
            public const string ChromeRestore = "\uE923";
            public const string Info = "\uE946";
            public const string Diagnostic = "\uE9D9";
            public const string Ringer = "\uEA8F";
        }
    }
}
