/*
 * Supplies two fixed sets of brushes, one dark and one light, that the editor's controls take
 * their colors from. ForMode builds the requested set on its first call, stores it in a static
 * field and returns that cached instance on later calls, so callers share the palette objects. The
 * dark set is made of fixed RGB colors frozen by CreateBrush, while the light set mostly reuses
 * brushes from FormKit plus white.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RalveDor.AppForms.WpfNative;

namespace ItemEditor
{
    internal sealed class ThemePalette
    {
        /// <summary>
        /// Per-mode cache filled lazily by ForMode; null until that mode is first requested.
        /// </summary>
        private static ThemePalette _light;
        private static ThemePalette _dark;

        /// <summary>
        /// Private so that palettes come only from ForMode, which is also the only place the
        /// private setters are used.
        /// </summary>
        private ThemePalette()
        {
        }

        public bool IsDark { get; private set; }
        public Brush Page { get; private set; }
        public Brush Surface { get; private set; }
        public Brush Field { get; private set; }
        public Brush FieldReadOnly { get; private set; }
        public Brush Text { get; private set; }
        public Brush Muted { get; private set; }
        public Brush Line { get; private set; }
        public Brush Primary { get; private set; }
        public Brush Hint { get; private set; }
        public Brush Danger { get; private set; }
        public Brush Positive { get; private set; }
        public Brush SecondaryButton { get; private set; }

        public static ThemePalette ForMode(bool dark)
        {
            if (dark)
            {
                // Reads the cache into a local first; when it is still null the whole palette is
                // filled and only then stored, so the field never holds a half-built palette.
                ThemePalette darkPalette = _dark;
                if (darkPalette == null)
                {
                    darkPalette = new ThemePalette();
                    darkPalette.IsDark = true;
                    darkPalette.Page = CreateBrush(18, 22, 25);
                    darkPalette.Surface = CreateBrush(25, 30, 33);
                    darkPalette.Field = CreateBrush(35, 40, 44);
                    darkPalette.FieldReadOnly = CreateBrush(30, 35, 39);
                    darkPalette.Text = CreateBrush(235, 239, 244);
                    darkPalette.Muted = CreateBrush(155, 164, 174);
                    darkPalette.Line = CreateBrush(55, 62, 68);
                    darkPalette.Primary = CreateBrush(37, 99, 235);
                    darkPalette.Hint = CreateBrush(245, 158, 22);
                    darkPalette.Danger = CreateBrush(248, 113, 113);
                    darkPalette.Positive = CreateBrush(74, 222, 128);
                    darkPalette.SecondaryButton = CreateBrush(44, 50, 55);
                    _dark = darkPalette;
                }
                return darkPalette;
            }

            ThemePalette lightPalette = _light;
            if (lightPalette == null)
            {
                lightPalette = new ThemePalette();
                lightPalette.IsDark = false;
                // Apart from the white surfaces and the fixed hint color, the light palette takes
                // its brushes from FormKit, so it follows whatever those methods return.
                lightPalette.Page = FormKit.SoftBackgroundBrush();
                lightPalette.Surface = Brushes.White;
                lightPalette.Field = Brushes.White;
                lightPalette.FieldReadOnly = FormKit.ReadOnlyFieldBrush();
                lightPalette.Text = FormKit.TextBrush();
                lightPalette.Muted = FormKit.MutedBrush();
                lightPalette.Line = FormKit.LineBrush();
                lightPalette.Primary = FormKit.PrimaryBrush();
                lightPalette.Hint = CreateBrush(180, 83, 9);
                lightPalette.Danger = FormKit.DangerBrush();
                lightPalette.Positive = FormKit.SuccessBrush();
                lightPalette.SecondaryButton = Brushes.White;
                _light = lightPalette;
            }
            return lightPalette;
        }

        /// <summary>
        /// Freezing makes the brush immutable, which lets one instance be shared by many controls
        /// and across threads; changing a frozen brush throws.
        /// </summary>
        private static SolidColorBrush CreateBrush(byte red, byte green, byte blue)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }
    }
}
