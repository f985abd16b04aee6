/*
 * Provides the shared pieces of the report screens: a frozen brush palette, icon glyph constants
 * with a factory for glyph text, amount and percent formatting with rounding and value coercion,
 * comparison math, a right-aligned amount cell, owner-aware message boxes, a busy overlay and an
 * observable row keyed by field name. Raw row values go through ReportAmountFormat.ToDecimal into
 * StatementRow, whose SetComparison uses ReportMath to fill the change columns. AmountTextBlock
 * then renders a value through a ReportAmountFormat and falls back to two decimals when it has
 * none. ReportMessages finds the WinForms or native window that hosts a WPF element so dialogs
 * attach to it. The overlay and the cell take their colors from the static frozen brushes, which
 * every element shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RalveDor.AppForms.WpfNative.Reports
{
    // =====================================================================
    // Report shell theme — the colors used by the report surfaces.
    // =====================================================================
    public static class ReportBrushes
    {
        /// <summary>
        /// Opaque shortcut: forwards to the four-argument overload with alpha 255.
        /// </summary>
        public static SolidColorBrush Solid(byte r, byte g, byte b)
        {
            return Solid(255, r, g, b);
        }

        public static SolidColorBrush Solid(byte a, byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            // Freezing makes the brush read-only, so one static instance can be shared by every
            // element and across threads; any later attempt to change its color throws instead of
            // recoloring every report.
            brush.Freeze();
            return brush;
        }

        // Accent
        public static readonly SolidColorBrush Primary = Solid(0x25, 0x63, 0xEB);
        public static readonly SolidColorBrush PrimaryDark = Solid(0x1E, 0x40, 0xAF);
        public static readonly SolidColorBrush Navy = Solid(0x1E, 0x3A, 0x8A);

        // Text
        public static readonly SolidColorBrush Text = Solid(0x0F, 0x17, 0x2A);
        public static readonly SolidColorBrush TextSoft = Solid(0x33, 0x41, 0x55);
        public static readonly SolidColorBrush Muted = Solid(0x64, 0x74, 0x8B);
        public static readonly SolidColorBrush Faint = Solid(0x94, 0xA3, 0xB8);

        // Lines + surfaces
        public static readonly SolidColorBrush Line = Solid(0xE2, 0xE8, 0xF0);
        public static readonly SolidColorBrush LineStrong = Solid(0xCB, 0xD5, 0xE1);
        public static readonly SolidColorBrush Page = Solid(0xF6, 0xF8, 0xFC);
        public static readonly SolidColorBrush Surface = Solid(0xFF, 0xFF, 0xFF);
        public static readonly SolidColorBrush HeaderBackground = Solid(0xF8, 0xFA, 0xFC);
        public static readonly SolidColorBrush AlternateRow = Solid(0xFA, 0xFB, 0xFE);
        public static readonly SolidColorBrush SelectedRow = Solid(0xDB, 0xEA, 0xFE);
        public static readonly SolidColorBrush HoverRow = Solid(0xF1, 0xF5, 0xF9);

        // Row emphasis
        public static readonly SolidColorBrush SectionBackground = Solid(0xEF, 0xF6, 0xFF);
        public static readonly SolidColorBrush TotalBackground = Solid(0xF1, 0xF5, 0xF9);
        public static readonly SolidColorBrush GrandBackground = Solid(0xE0, 0xE7, 0xFF);

        // Amount signals
        public static readonly SolidColorBrush Negative = Solid(0xB9, 0x1C, 0x1C);
        public static readonly SolidColorBrush Positive = Solid(0x15, 0x80, 0x3D);

        // Status pills
        public static readonly SolidColorBrush Success = Solid(0x16, 0xA3, 0x4A);
        public static readonly SolidColorBrush SuccessSoft = Solid(0xF0, 0xFD, 0xF4);
        public static readonly SolidColorBrush SuccessBorder = Solid(0xBB, 0xF7, 0xD0);
        public static readonly SolidColorBrush Warning = Solid(0xB4, 0x53, 0x09);
        public static readonly SolidColorBrush WarningSoft = Solid(0xFF, 0xFB, 0xEB);
        public static readonly SolidColorBrush WarningBorder = Solid(0xFD, 0xE6, 0x8A);
        public static readonly SolidColorBrush Danger = Solid(0xDC, 0x26, 0x26);
        public static readonly SolidColorBrush DangerSoft = Solid(0xFE, 0xF2, 0xF2);
        public static readonly SolidColorBrush DangerBorder = Solid(0xFE, 0xCA, 0xCA);
        public static readonly SolidColorBrush InfoSoft = Solid(0xEF, 0xF6, 0xFF);
        public static readonly SolidColorBrush InfoBorder = Solid(0xBF, 0xDB, 0xFE);

        // Scrim
        public static readonly SolidColorBrush Scrim = Solid(0xD6, 0xF6, 0xF8, 0xFC);

        /// <summary>
        /// A two-stop gradient at a 135-degree angle; it goes through FreezeBrush because a field
        /// initializer needs an expression that both freezes the brush and returns it.
        /// </summary>
        public static readonly Brush PrimaryGradient = FreezeBrush(new LinearGradientBrush(
            Color.FromRgb(0x25, 0x63, 0xEB),
            Color.FromRgb(0x1D, 0x4E, 0xD8),
            135));
        /// <summary>
        /// Freezes any brush type in place and returns the same instance, for brushes that Solid
        /// cannot build.
        /// </summary>
        private static Brush FreezeBrush(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }

    // =====================================================================
    // Icon glyph codes — resolved through the app-wide icon family.
    // =====================================================================
    public static class ReportGlyphs
    {
        /// <summary>
        /// Glyph sets every icon in IconFont; the characters below have meaning only in that font.
        /// </summary>
        public static readonly FontFamily IconFont = new FontFamily(FormKit.IconFontName);
        public static readonly FontFamily UiFont = FormKit.UiFont();

        /// <summary>
        /// Each constant is one character drawn with IconFont; the later names alias these rather
        /// than adding characters, so changing one code also changes all of its aliases.
        /// </summary>
        public const string Refresh = "\uE72C";
        public const string Print = "\uE749";
        public const string Document = "\uE8A5";
        public const string Calendar = "\uE787";
        public const string Clock = "\uE823";
        public const string Compare = "\uE8AB";
        public const string Folder = "\uE8B7";
        public const string Contact = "\uE77B";
        /// <summary>The ledger screen's account mark: the contact glyph.</summary>
        public const string Account = Contact;
        public const string Info = "\uE946";
        public const string Warning = "\uE7BA";
        public const string Error = "\uE783";
        public const string Check = "\uE73E";
        public const string Cancel = "\uE711";
        public const string Search = "\uE721";
        public const string Filter = "\uE71C";
        public const string ChevronDown = "\uE70D";
        public const string ChevronUp = "\uE70E";
        public const string ChevronLeft = "\uE76B";
        public const string OpenTarget = "\uE8A7";
        public const string Save = "\uE74E";
        /// <summary>The danger and success marks of the equity-changes strip, under the names it uses.</summary>
        public const string Exclamation = Error;
        public const string Success = Check;

        // Named by the shell and the controls; each takes the icon-font glyph of the same use
        // (help and the list of the shell theme, the check as the positive mark, the error as danger).
        public const string Help = "\uE897";
        /// <summary>
        /// Aliases, not new codes: Positive and Danger reuse Check and Error, the document-type
        /// names all reuse Document, and Expand reuses ChevronDown.
        /// </summary>
        public const string Positive = Check;
        public const string Danger = Error;
        public const string Report = Document;
        public const string Subject = Document;
        public const string Excel = Document;
        public const string Pdf = Document;
        public const string ScheduleOutline = Calendar;
        public const string Expand = ChevronDown;

        /// <summary>
        /// The glyph is forced left-to-right so a right-to-left parent layout does not mirror the
        /// icon, and it is centered both ways inside whatever slot holds it.
        /// </summary>
        public static TextBlock Glyph(string glyph, double size, Brush foreground)
        {
            return new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = size,
                Foreground = foreground,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }
    }

    // =====================================================================
    // Shared report math — amount formatting, rounding and coercion.
    // =====================================================================
    public sealed class ReportAmountFormat
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The .NET numeric pattern, built once in the constructor from the clamped Decimals and
        /// reused by every Format call.
        /// </summary>
        private readonly string _numeric;

        /// <summary>
        /// Decimals is clamped to 0..6, so -1 becomes 0 and 9 becomes 6; a null currency label
        /// becomes empty. Instances never change after construction, and Format and FormatPercent
        /// never add the currency label to their output.
        /// </summary>
        private ReportAmountFormat(int decimals, string currencyDisplay, bool parentheses, bool blankZero)
        {
            Decimals = decimals < 0 ? 0 : (decimals > 6 ? 6 : decimals);
            CurrencyDisplay = (currencyDisplay ?? string.Empty).Trim();
            NegativeInParentheses = parentheses;
            BlankZero = blankZero;
            // Example: Decimals 2 gives "#,##0.00"; Decimals 0 gives "#,##0" with no decimal
            // point.
            _numeric = Decimals <= 0 ? "#,##0" : "#,##0." + new string('0', Decimals);
        }

        public int Decimals { get; }
        public string CurrencyDisplay { get; }
        public bool NegativeInParentheses { get; }
        public bool BlankZero { get; }

        // Excel number format mirroring the on-screen rule:
        //   value; (parenthesized value); blank-or-0
        public string ExcelNumberFormat
        {
            get
            {
                // Excel's three sections are positive;negative;zero. With Decimals 2, parentheses
                // and BlankZero this returns #,##0.00;(#,##0.00);"-", so a zero cell shows a dash
                // in the workbook where Format returns an empty string.
                string nf = Decimals <= 0 ? "#,##0" : "#,##0." + new string('0', Decimals);
                string neg = NegativeInParentheses ? ("(" + nf + ")") : ("-" + nf);
                string zero = BlankZero ? "\"-\"" : nf;
                return nf + ";" + neg + ";" + zero;
            }
        }

        /// <summary>
        /// Carries no currency label; parentheses and blank zero default to on.
        /// </summary>
        public static ReportAmountFormat FromDecimals(int decimals, bool parentheses = true, bool blankZero = true)
        {
            return new ReportAmountFormat(decimals, string.Empty, parentheses, blankZero);
        }

        // Workspace display defaults (decimal places + currency label).
        public static ReportAmountFormat Base()
        {
            // Decimal places and currency label come from the workspace money format; parentheses
            // and blank zero are always on here.
            Classes.MoneyPrintFormat mf = Classes.MoneyPrintFormat.Base();
            return new ReportAmountFormat(mf.Decimals, mf.CurrencyDisplay, true, true);
        }

        public static ReportAmountFormat ForValues(IEnumerable<decimal> values, string currencyDisplay = null)
        {
            // When no label is passed, the workspace label is used; the decimal count is whatever
            // MoneyPrintFormat.ForValues picks for these values.
            Classes.MoneyPrintFormat mf = Classes.MoneyPrintFormat.ForValues(
                currencyDisplay ?? Classes.MoneyPrintFormat.Base().CurrencyDisplay, values);
            return new ReportAmountFormat(mf.Decimals, mf.CurrencyDisplay, true, true);
        }

        /// <summary>
        /// Returns a new instance with the same decimals and label, since instances cannot be
        /// changed.
        /// </summary>
        public ReportAmountFormat WithOptions(bool parentheses, bool blankZero)
        {
            return new ReportAmountFormat(Decimals, CurrencyDisplay, parentheses, blankZero);
        }

        public decimal Round(decimal value)
        {
            // AwayFromZero rounds halves outward: at 2 decimals 2.345 becomes 2.35 and -2.345
            // becomes -2.35, where banker's rounding would give 2.34.
            return Math.Round(value, Decimals, MidpointRounding.AwayFromZero);
        }

        // True when the value displays AS negative (post-rounding). A value
        // that rounds to zero is never negative.
        public bool IsNegative(decimal? value)
        {
            // Example at 2 decimals: -0.004 rounds to 0.00, so it is not negative and is not
            // colored red; -0.005 rounds to -0.01 and is.
            return value.HasValue && Round(value.Value) < 0m;
        }

        public string Format(decimal? value)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }

            // Rounding comes first so that the zero test, the sign and the digits all agree with
            // what is shown. Example at 2 decimals: -1234.567 becomes -1234.57 and prints
            // "(1,234.57)", or "-1,234.57" without parentheses.
            decimal rounded = Round(value.Value);
            if (rounded == 0m)
            {
                // A zero after rounding prints empty under BlankZero, otherwise "0.00" at 2
                // decimals.
                return BlankZero ? string.Empty : 0m.ToString(_numeric, Inv);
            }

            // Invariant culture keeps the group separator a comma and the decimal mark a dot
            // whatever the machine locale; the sign is added separately below.
            string magnitude = Math.Abs(rounded).ToString(_numeric, Inv);
            if (rounded > 0m)
            {
                return magnitude;
            }

            return NegativeInParentheses ? ("(" + magnitude + ")") : ("-" + magnitude);
        }

        // Percent display.
        public string FormatPercent(decimal? percent)
        {
            if (!percent.HasValue)
            {
                return string.Empty;
            }

            // Percents always round to one place whatever Decimals is, and "0.#" drops a trailing
            // zero: 12.0 prints "12%", and -3.25 rounds to -3.3 and prints "(3.3%)".
            decimal rounded = Math.Round(percent.Value, 1, MidpointRounding.AwayFromZero);
            if (rounded == 0m)
            {
                return BlankZero ? string.Empty : "0%";
            }

            string magnitude = Math.Abs(rounded).ToString("0.#", Inv) + "%";
            if (rounded > 0m)
            {
                return magnitude;
            }

            return NegativeInParentheses ? ("(" + magnitude + ")") : ("-" + magnitude);
        }

        // Numeric coercion shared by every page: raw row value -> decimal?.
        public static decimal? ToDecimal(object value)
        {
            // Null and database null both mean no value, which Format renders as an empty string.
            if (value == null || Convert.IsDBNull(value))
            {
                return null;
            }

            if (value is decimal)
            {
                return (decimal)value;
            }

            if (value is double)
            {
                // Convert.ToDecimal throws OverflowException for NaN, infinity or doubles outside
                // the decimal range instead of returning null.
                return Convert.ToDecimal((double)value);
            }

            if (value is float)
            {
                return Convert.ToDecimal((float)value);
            }

            if (value is int)
            {
                // int and long widen to decimal exactly; other integer types such as short go
                // through the string path below.
                return (int)value;
            }

            if (value is long)
            {
                return (long)value;
            }

            decimal parsed;
            // Anything else is turned into invariant text and parsed with NumberStyles.Any, which
            // accepts group separators, a leading sign, parentheses and exponents, so "(1,234.5)"
            // gives -1234.5; text that does not parse, such as "True", gives null.
            if (decimal.TryParse(Convert.ToString(value, Inv), NumberStyles.Any, Inv, out parsed))
            {
                return parsed;
            }

            return null;
        }
    }

    // Cross-period math: change amount + percent. Percent is null (renders
    // blank) when the comparison base is zero.
    public static class ReportMath
    {
        /// <summary>
        /// Both values null gives null, and so does a previous value that is null or zero, because
        /// there is no base to divide by. A missing current value counts as zero, so previous 200
        /// with no current gives -100.00.
        /// </summary>
        public static decimal? ChangePercent(decimal? current, decimal? previous)
        {
            if (!current.HasValue && !previous.HasValue)
            {
                return null;
            }

            decimal basis = previous ?? 0m;
            if (basis == 0m)
            {
                return null;
            }

            // Dividing by the absolute base keeps the sign pointing in the direction of change
            // even for a negative base: current 150 and previous -100 give (150 + 100) / 100 * 100
            // = 250.00. The result keeps two places, and FormatPercent later shows one.
            return Math.Round(((current ?? 0m) - basis) / Math.Abs(basis) * 100m, 2, MidpointRounding.AwayFromZero);
        }

        // Adds "CODE — caption" when a code is available; never double-prefixes.
        public static string EnsurePrefix(string caption, string prefix)
        {
            // Both parts are trimmed before the check. An empty prefix returns only the trimmed
            // caption, and a null caption with prefix "X" gives "X — ".
            string text = (caption ?? string.Empty).Trim();
            string p = (prefix ?? string.Empty).Trim();
            // The ordinal StartsWith check means caption "4100 Sales" with prefix "4100" stays
            // unchanged; with prefix "41" it also stays unchanged, because only the leading
            // characters are compared.
            if (p.Length == 0 || text.StartsWith(p, StringComparison.Ordinal))
            {
                return text;
            }
            return p + " — " + text;
        }
    }

    // =====================================================================
    // Amount cell — left-to-right, right aligned, formatted through the
    // page's ReportAmountFormat.
    // =====================================================================
    public sealed class AmountTextBlock : TextBlock
    {
        /// <summary>
        /// Amount is a dependency property so it can be bound; its change callback renders the text
        /// again. Format, IsPercent, ColorNegative and NormalForeground are plain properties, so
        /// they cannot be bound, and each setter renders directly.
        /// </summary>
        public static readonly DependencyProperty AmountProperty =
            DependencyProperty.Register(
                "Amount",
                typeof(decimal?),
                typeof(AmountTextBlock),
                new FrameworkPropertyMetadata(null, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
                {
                    ((AmountTextBlock)d).UpdateDisplay();
                }));

        /// <summary>
        /// When no format is assigned, UpdateDisplay uses a two-decimal format with parentheses and
        /// blank zero.
        /// </summary>
        private ReportAmountFormat _format;
        private bool _isPercent;
        private bool _colorNegative = true;
        private Brush _normalForeground = ReportBrushes.Text;

        public AmountTextBlock()
        {
            // Left-to-right keeps the minus sign and parentheses in place when the cell sits in a
            // right-to-left grid, and the right alignment lines up the digits of stacked rows.
            FlowDirection = FlowDirection.LeftToRight;
            TextAlignment = TextAlignment.Right;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Center;
            Foreground = _normalForeground;
        }

        public decimal? Amount
        {
            get { return (decimal?)GetValue(AmountProperty); }
            set { SetValue(AmountProperty, value); }
        }

        public ReportAmountFormat Format
        {
            get { return _format; }
            set
            {
                _format = value;
                UpdateDisplay();
            }
        }

        public bool IsPercent
        {
            get { return _isPercent; }
            set
            {
                _isPercent = value;
                UpdateDisplay();
            }
        }

        public bool ColorNegative
        {
            get { return _colorNegative; }
            set
            {
                _colorNegative = value;
                UpdateDisplay();
            }
        }

        public Brush NormalForeground
        {
            get { return _normalForeground; }
            set
            {
                // Null falls back to the default text brush, so the cell always has a non-negative
                // color to return to.
                _normalForeground = value ?? ReportBrushes.Text;
                UpdateDisplay();
            }
        }
        private void UpdateDisplay()
        {
            // The fallback format is created again on each render and is not stored in _format.
            ReportAmountFormat format = _format ?? ReportAmountFormat.FromDecimals(2, true, true);
            decimal? value = Amount;
            Text = _isPercent ? format.FormatPercent(value) : format.Format(value);
            // The two modes test sign differently: amounts use the rounded value through
            // IsNegative, so -0.004 at 2 decimals shows blank in the normal color, while percents
            // test the raw value.
            bool negative = _isPercent
                ? (value.HasValue && value.Value < 0m)
                : format.IsNegative(value);
            // Foreground is overwritten on every render, so a Foreground set directly on the cell
            // is lost at the next change; NormalForeground is the setting that persists.
            Foreground = (_colorNegative && negative) ? ReportBrushes.Negative : _normalForeground;
        }
    }

    // =====================================================================
    // Parent-aware message dialogs. Owner is resolved from the anchor
    // control's visual tree.
    // =====================================================================
    public static class ReportMessages
    {
        /// <summary>
        /// Returns null when the anchor is not a Visual or has no window handle yet, for example
        /// before it is shown; ShowMessage then uses the MessageBox overload that takes no owner.
        /// </summary>
        public static System.Windows.Forms.IWin32Window ResolveOwner(DependencyObject anchor)
        {
            Visual visual = anchor as Visual;
            if (visual == null)
            {
                return null;
            }

            // The HwndSource is the native window that draws this WPF element, either a WPF window
            // or a host inside a WinForms control.
            HwndSource source = PresentationSource.FromVisual(visual) as HwndSource;
            if (source == null || source.Handle == IntPtr.Zero)
            {
                return null;
            }

            // A WinForms control owns the handle: walk up to its Form so the
            // dialog attaches to the actual window.
            System.Windows.Forms.Control control = System.Windows.Forms.Control.FromChildHandle(source.Handle);
            // FromChildHandle finds the WinForms control that owns this handle or one of its
            // parents. Its Form is preferred, and the control itself is the owner when FindForm
            // returns null.
            if (control != null)
            {
                System.Windows.Forms.Form form = control.FindForm();
                return (System.Windows.Forms.IWin32Window)form ?? control;
            }

            // Plain-WPF surface: wrap the native handle as the owner.
            return new WindowHandleOwner(source.Handle);
        }

        /// <summary>
        /// Minimal adapter that exposes a raw window handle through the IWin32Window interface of
        /// the WinForms MessageBox.
        /// </summary>
        private sealed class WindowHandleOwner : System.Windows.Forms.IWin32Window
        {
            public WindowHandleOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        /// <summary>
        /// The anchor overloads resolve the owner each time they are called, so a control that has
        /// since moved to another window gets the current one; the default titles are fixed Arabic
        /// captions.
        /// </summary>
        public static void Info(DependencyObject anchor, string message, string title = "تم")
        {
            ShowMessage(ResolveOwner(anchor), message, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        public static void Warning(DependencyObject anchor, string message, string title = "تنبيه")
        {
            ShowMessage(ResolveOwner(anchor), message, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }

        public static void Error(DependencyObject anchor, string message, string title = "خطأ")
        {
            ShowMessage(ResolveOwner(anchor), message, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        public static bool Confirm(DependencyObject anchor, string message, string title = "تأكيد")
        {
            return Confirm(ResolveOwner(anchor), message, title);
        }

        public static void Warning(System.Windows.Forms.IWin32Window owner, string message, string title = "تنبيه")
        {
            ShowMessage(owner, message, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }

        public static void Info(System.Windows.Forms.IWin32Window owner, string message, string title = "تم")
        {
            ShowMessage(owner, message, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        public static void Error(System.Windows.Forms.IWin32Window owner, string message, string title = "خطأ")
        {
            ShowMessage(owner, message, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        /// <summary>
        /// Only the Yes button returns true; No or any other result counts as declined.
        /// </summary>
        public static bool Confirm(System.Windows.Forms.IWin32Window owner, string message, string title = "تأكيد")
        {
            return ShowMessage(owner, message, title, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
        }

        private static System.Windows.Forms.DialogResult ShowMessage(System.Windows.Forms.IWin32Window owner, string message, string title, System.Windows.Forms.MessageBoxButtons buttons, System.Windows.Forms.MessageBoxIcon icon)
        {
            // A null message or title becomes empty text instead of being passed on as null.
            return owner != null
                ? System.Windows.Forms.MessageBox.Show(owner, message ?? string.Empty, title ?? string.Empty, buttons, icon)
                : System.Windows.Forms.MessageBox.Show(message ?? string.Empty, title ?? string.Empty, buttons, icon);
        }
    }

    // =====================================================================
    // Busy overlay — themed spinner, elapsed time and optional cancel.
    // =====================================================================
    public sealed class ReportBusyOverlay : Grid
    {
        private readonly TextBlock _message;
        private readonly TextBlock _elapsed;
        private readonly Button _cancel;
        /// <summary>
        /// The pivot (20,20) is the center of the 40-by-40 spinner, so the arc turns around the
        /// middle of the ring.
        /// </summary>
        private readonly System.Windows.Media.RotateTransform _spin = new System.Windows.Media.RotateTransform(0, 20, 20);
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so UpdateElapsed can set text without
        /// marshalling; every 500 ms keeps the seconds display current.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        /// <summary>
        /// Set only when the overlay goes from hidden to visible, so the elapsed time counts the
        /// whole busy period across repeated Show calls.
        /// </summary>
        private DateTime _startedAt;

        public event Action CancelRequested;

        public ReportBusyOverlay()
        {
            // The scrim covers the whole area of this Grid, and the overlay starts collapsed until
            // Show is called.
            Background = ReportBrushes.Scrim;
            Visibility = Visibility.Collapsed;

            Ellipse ring = new Ellipse
            {
                Width = 40,
                Height = 40,
                Stroke = ReportBrushes.Line,
                StrokeThickness = 4
            };

            // A quarter arc from the top point (20,2) to the right point (38,20) with radius 18.
            // That radius matches the center line of the ring's 4-pixel stroke inside 40 pixels,
            // so the arc sits on the ring.
            Path arc = new Path
            {
                Stroke = ReportBrushes.Primary,
                StrokeThickness = 4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 20,2 A 18,18 0 0 1 38,20"),
                RenderTransform = _spin
            };

            // Left-to-right stops a right-to-left parent from mirroring the arc and the direction
            // it spins.
            Grid spinner = new Grid
            {
                Width = 40,
                Height = 40,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(0, 0, 0, 12)
            };
            spinner.Children.Add(ring);
            spinner.Children.Add(arc);

            _message = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = ReportBrushes.Text,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 320
            };

            _elapsed = new TextBlock
            {
                FontSize = 12,
                Foreground = ReportBrushes.Muted,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };

            // The cancel button stays hidden unless Show is called with cancellable true.
            _cancel = FormKit.OutlineActionButton("إلغاء", 170, false);
            _cancel.Margin = new Thickness(0, 14, 0, 0);
            _cancel.HorizontalAlignment = HorizontalAlignment.Center;
            // Clicks go through RaiseCancel so they get the same visibility checks as a call from
            // code.
            _cancel.Click += delegate { RaiseCancel(); };

            StackPanel column = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            column.Children.Add(spinner);
            column.Children.Add(_message);
            column.Children.Add(_elapsed);
            column.Children.Add(_cancel);

            Border card = new Border
            {
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(28, 22, 28, 20),
                MinWidth = 280,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = column,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 24,
                    ShadowDepth = 3,
                    Direction = 270,
                    Opacity = 0.12,
                    Color = Color.FromRgb(0x0F, 0x17, 0x2A)
                }
            };

            Children.Add(card);

            // Each tick rewrites only the elapsed text; the message text is left alone.
            _timer.Tick += delegate { UpdateElapsed(); };
            // Hiding on Unloaded stops the timer and the endless animation once the overlay leaves
            // the visual tree.
            Unloaded += delegate { Hide(); };
        }

        /// <summary>
        /// Activity is read from Visibility alone, so changing Visibility anywhere else also
        /// changes what Show and RaiseCancel decide.
        /// </summary>
        public bool IsActive
        {
            get { return Visibility == Visibility.Visible; }
        }

        public void Show(string message, bool cancellable)
        {
            // A blank message falls back to a fixed Arabic loading text. The message and the
            // cancel visibility are updated on every call, even while already active.
            _message.Text = string.IsNullOrWhiteSpace(message) ? "جارٍ التحميل..." : message;
            _cancel.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;

            // Only the first Show starts the clock, the spin and the timer; later calls leave the
            // start time and the running animation alone.
            if (!IsActive)
            {
                _startedAt = DateTime.UtcNow;
                Visibility = Visibility.Visible;

                // One full turn every 0.9 seconds, repeated until Hide removes the animation.
                System.Windows.Media.Animation.DoubleAnimation animation =
                    new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.9)))
                    {
                        RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                    };
                _spin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animation);

                _timer.Start();
            }

            // Updating at once shows "0:00" on the first Show instead of an old value until the
            // first tick.
            UpdateElapsed();
        }

        /// <summary>
        /// Changes only the text: a blank message is ignored, and the overlay is neither shown nor
        /// hidden.
        /// </summary>
        public void SetMessage(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                _message.Text = message;
            }
        }

        public void Hide()
        {
            _timer.Stop();
            // Passing a null animation removes it, so the angle goes back to its base value of 0
            // for the next Show.
            _spin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Does nothing unless the overlay is visible with its cancel button shown. It switches the
        /// message to a cancelling text and raises the event, but it does not hide the overlay; the
        /// handler's owner must call Hide, and each further click raises the event again.
        /// </summary>
        public void RaiseCancel()
        {
            if (IsActive && _cancel.Visibility == Visibility.Visible)
            {
                _message.Text = "جارٍ إلغاء العملية...";
                if (CancelRequested != null)
                {
                    CancelRequested();
                }
            }
        }

        private void UpdateElapsed()
        {
            TimeSpan span = DateTime.UtcNow - _startedAt;
            // A negative span, as when the clock moves backward, is clamped to zero. Example: 125
            // seconds gives 125 / 60 = 2 and 125 % 60 = 5, shown as "2:05".
            int seconds = (int)Math.Max(0, span.TotalSeconds);
            _elapsed.Text = "منذ " + (seconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }

    // =====================================================================
    // Observable row for the statement + comparison grids. Keyed by field
    // name so one row class serves every report's column set.
    // =====================================================================
    public sealed class StatementRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Field names ignore case, so "Current" and "current" share one slot.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rows start expanded; the setter below raises a change notification only when the value
        /// actually flips.
        /// </summary>
        private bool _isExpanded = true;

        public StatementRow()
        {
        }

        /// <summary>
        /// A negative level is clamped to 0; Key, ParentKey and the values must be set separately.
        /// </summary>
        public StatementRow(StatementRowKind kind, string caption, int level = 0)
        {
            Kind = kind;
            Caption = caption;
            Level = level < 0 ? 0 : level;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Key { get; set; }
        public string ParentKey { get; set; }
        public StatementRowKind Kind { get; set; }
        public int Level { get; set; }
        public string Code { get; set; }
        public string Caption { get; set; }
        public string NoteRef { get; set; }
        public DrillTarget Drill { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// HasChildren and Parent can only be set by code inside this assembly.
        /// </summary>
        public bool HasChildren { get; internal set; }
        internal StatementRow Parent { get; set; }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded == value)
                {
                    return;
                }
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        /// <summary>
        /// The summary kinds, Total and Grand, are a subset of the emphasized kinds below, which
        /// add Section, Header and Net.
        /// </summary>
        public bool IsSummary
        {
            get { return Kind == StatementRowKind.Total || Kind == StatementRowKind.Grand; }
        }

        public bool IsDrillable
        {
            get { return Drill != null; }
        }

        public bool IsEmphasized
        {
            get
            {
                return Kind == StatementRowKind.Section
                    || Kind == StatementRowKind.Header
                    || Kind == StatementRowKind.Net
                    || Kind == StatementRowKind.Total
                    || Kind == StatementRowKind.Grand;
            }
        }

        public IReadOnlyDictionary<string, object> Values
        {
            get { return _values; }
        }

        /// <summary>
        /// Reading a null key or a missing field gives null. Writing with a null key is ignored.
        /// Any write raises "Item[]", the name WPF uses to refresh every indexer binding on the
        /// row.
        /// </summary>
        public object this[string key]
        {
            get
            {
                object value;
                return (key != null && _values.TryGetValue(key, out value)) ? value : null;
            }
            set
            {
                if (key == null)
                {
                    return;
                }
                _values[key] = value;
                OnPropertyChanged("Item[]");
            }
        }

        /// <summary>
        /// Reads go through ToDecimal, so a stored string, double or int comes back as decimal, and
        /// a missing field comes back as null.
        /// </summary>
        public decimal? Amount(string key)
        {
            return ReportAmountFormat.ToDecimal(this[key]);
        }

        /// <summary>
        /// Unlike the indexer, Set raises no change notification; it returns the row so calls can
        /// be chained.
        /// </summary>
        public StatementRow Set(string key, object value)
        {
            if (key != null)
            {
                _values[key] = value;
            }
            return this;
        }

        /// <summary>
        /// The change is current minus previous with a missing side counted as zero, and it is null
        /// only when both sides are missing. Example: current 80 and previous 100 give change -20
        /// and percent -20.00; current 50 with no previous gives change 50 and a null percent. All
        /// four fields are written through Set, so no notification is raised.
        /// </summary>
        public StatementRow SetComparison(decimal? current, decimal? previous)
        {
            Set(ReportDataSource.FieldCurrent, current);
            Set(ReportDataSource.FieldPrevious, previous);
            Set(ReportDataSource.FieldChange, current.HasValue || previous.HasValue ? (decimal?)((current ?? 0m) - (previous ?? 0m)) : null);
            Set(ReportDataSource.FieldChangePercent, ReportMath.ChangePercent(current, previous));
            return this;
        }
        private void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
            }
        }
    }
}
