/*
 * Builds the themed WPF pieces of the item editor: text blocks, cards, fields, touch-sized
 * buttons, a draggable header with a close button and whole dialog windows, each colored from a
 * ThemePalette passed in by the caller. It also formats and parses amounts through FormKit and
 * MoneyPrintFormat, asks for an amount on the numeric keypad, and starts a native window drag for
 * WinForms forms. Event wiring goes through small private handler classes that hold the text box
 * or the close and drag actions. DialogFactory sits on top, placing CreateHeader's grid, a content
 * grid and a footer in a right-to-left window and showing it owned by a WinForms window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace ItemEditor
{
    internal static class UiFactory
    {
        /// <summary>
        /// Height given to each button styled by StyleTouchButton.
        /// </summary>
        public const double TouchHeight = 46d;
        /// <summary>
        /// Height of fields from CreateField; also the side length of the header's close button.
        /// </summary>
        public const double FieldHeight = 44d;
        public const string CloseGlyph = "\uE711";
        public const string KeypadGlyph = "\uE765";
        /// <summary>
        /// Win32 message for a left press in a window's non-client area; sent with HTCAPTION it
        /// makes Windows treat the press as one on the title bar.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 161;
        private const int HTCAPTION = 2;

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Font of the glyph text placed by CreateIconButton.
        /// </summary>
        public static readonly FontFamily IconFont = new FontFamily(Localization2.UiStrings.ely());
        // Glyphs of the sale-mode buttons in IconFont; hidden texts, so each holds its own name.
        public static string IconBuy => nameof(IconBuy);
        public static string IconCarDelivery => nameof(IconCarDelivery);
        public static string IconTable => nameof(IconTable);
        public static string IconBag => nameof(IconBag);
        public static string IconService => nameof(IconService);
        public static string IconVoucher => nameof(IconVoucher);

        /// <summary>
        /// Zero is handled apart and returns the RP string; other values are formatted with the fUJ
        /// pattern under the invariant culture, so the output does not change with the user's
        /// regional settings.
        /// </summary>
        public static string FormatDecimal(decimal value)
        {
            if (value == decimal.Zero)
                return Localization2.UiStrings.RP();

            return value.ToString(Localization2.UiStrings.fUJ(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Blank or whitespace text counts as a valid amount of zero, so empty fields pass;
        /// anything else goes to FormKit.TryParseUserDecimal, whose result and value are returned
        /// as they come.
        /// </summary>
        public static bool TryParseAmount(string text, out decimal value)
        {
            value = default(decimal);
            if (string.IsNullOrWhiteSpace(text))
                return true;

            return FormKit.TryParseUserDecimal(text, out value);
        }

        public static string FormatMoney(decimal value)
        {
            return MoneyPrintFormat.Base().Format(value);
        }

        public static string GetNumericFormat()
        {
            return MoneyPrintFormat.Base().NumericFormat;
        }

        /// <summary>
        /// Opens the keypad with a single field and returns its value, or null when the keypad
        /// hands back null or no fields. A negative initial is shown as zero, so -5 opens at 0, and
        /// the decimal places come from the base money format.
        /// </summary>
        public static decimal? AskAmount(System.Windows.Forms.IWin32Window owner, string label, decimal initial)
        {
            int decimals = MoneyPrintFormat.Base().Decimals;
            IReadOnlyList<PosKeypadField> fields = FrmPosNumericKeypad.AskFields(owner, new PosKeypadField[]
            {
                new PosKeypadField(label, initial < decimal.Zero ? decimal.Zero : initial, default(decimal?), decimal.Zero, decimals, true)
            });
            if (fields == null || fields.Count == 0)
                return null;

            return fields[0].Value;
        }

        public static TextBlock CreateMutedText(string text, ThemePalette palette, double fontSize = 12.5)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                Foreground = palette.Muted,
                FontSize = fontSize,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
        }

        public static TextBlock CreateHeading(string text, ThemePalette palette)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                Foreground = palette.Text,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        public static Border CreateCard(ThemePalette palette, UIElement child, Thickness padding)
        {
            return new Border
            {
                Background = palette.Surface,
                BorderBrush = palette.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = padding,
                Child = child,
                SnapsToDevicePixels = true
            };
        }

        /// <summary>
        /// Read-only fields are left out of the tab order and get no select-all handler, so only
        /// editable fields select their content on focus. Left-to-right flow keeps the
        /// right-aligned number reading correctly even inside the right-to-left dialog windows, and
        /// the input method is switched off for the box.
        /// </summary>
        public static TextBox CreateField(ThemePalette palette, bool readOnly)
        {
            TextBox box = new TextBox
            {
                Height = FieldHeight,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(10, 0, 10, 0),
                BorderThickness = new Thickness(1),
                IsReadOnly = readOnly,
                IsTabStop = !readOnly
            };
            ApplyFieldColors(box, palette, readOnly);
            InputMethod.SetIsInputMethodEnabled(box, false);
            if (!readOnly)
                SelectAllOnFocus(box);
            return box;
        }

        public static TextBox CreateMultilineField(ThemePalette palette, double height)
        {
            TextBox box = new TextBox
            {
                Height = height,
                FontSize = 13,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(10, 6, 10, 6),
                BorderThickness = new Thickness(1)
            };
            ApplyFieldColors(box, palette, false);
            return box;
        }

        /// <summary>
        /// Shared by both field builders; calling it again with another palette recolors an
        /// existing box.
        /// </summary>
        public static void ApplyFieldColors(TextBox box, ThemePalette palette, bool readOnly)
        {
            box.Background = readOnly ? palette.FieldReadOnly : palette.Field;
            box.Foreground = palette.Text;
            box.CaretBrush = palette.Text;
            box.BorderBrush = palette.Line;
        }

        /// <summary>
        /// The handler object keeps the box so both event handlers can reach it; the subscriptions
        /// keep the handler alive for as long as the box is.
        /// </summary>
        public static void SelectAllOnFocus(TextBox box)
        {
            TextBoxFocusHandler handler = new TextBoxFocusHandler();
            handler.box = box;
            handler.box.GotKeyboardFocus += handler.OnGotFocus;
            handler.box.PreviewMouseLeftButtonDown += handler.OnPreviewMouseDown;
        }

        public static Button CreatePrimaryButton(string text, ThemePalette palette, double width = 0d)
        {
            return StyleTouchButton(FormKit.ActionButton(text, palette.Primary, Brushes.White, width));
        }

        public static Button CreateSecondaryButton(string text, ThemePalette palette, double width = 0d)
        {
            Button button = FormKit.ActionButton(text, palette.SecondaryButton, palette.Text, width);
            button.BorderBrush = palette.Line;
            return StyleTouchButton(button);
        }

        public static Button CreateDangerButton(string text, ThemePalette palette, double width = 0d)
        {
            // In the dark palette the danger button uses a fixed darker red instead of
            // palette.Danger; the light palette uses FormKit.DangerBrush.
            return StyleTouchButton(FormKit.ActionButton(text, palette.IsDark ? CreateBrush(185, 28, 28) : FormKit.DangerBrush(), Brushes.White, width));
        }

        /// <summary>
        /// Gives the action button the touch height, font size 14 and an 8-unit right margin that
        /// spaces buttons set side by side; tooltips stay visible while the button is disabled.
        /// </summary>
        private static Button StyleTouchButton(Button button)
        {
            button.Height = TouchHeight;
            button.FontSize = 14;
            button.Margin = new Thickness(0, 0, 8, 0);
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        /// <summary>
        /// Width, MinWidth and Height are all set to size so the button stays square. Since a glyph
        /// is no readable text, the tooltip is also set as the automation name for screen readers,
        /// with null turned into an empty string.
        /// </summary>
        public static Button CreateIconButton(string glyph, string toolTip, ThemePalette palette, double size = 44d)
        {
            Button button = FormKit.ActionButton(string.Empty, palette.SecondaryButton, palette.Text, 0);
            button.Content = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 16,
                Foreground = palette.Text,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Width = size;
            button.MinWidth = size;
            button.Height = size;
            button.Padding = new Thickness(0);
            button.Margin = new Thickness(0);
            button.BorderBrush = palette.Line;
            button.ToolTip = toolTip;
            AutomationProperties.SetName(button, toolTip ?? string.Empty);
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        /// <summary>
        /// The close and drag actions are stored on a handler object that the close button's Click
        /// and the header's MouseLeftButtonDown call into. The subtitle comes back empty through
        /// the out parameter so the caller can fill it later.
        /// </summary>
        public static Grid CreateHeader(string title, ThemePalette palette, Action onClose, Action onDrag, out TextBlock subtitle)
        {
            HeaderActionHandler handler = new HeaderActionHandler();
            handler.close = onClose;
            handler.drag = onDrag;

            // A transparent rather than null background makes the empty parts of the header
            // receive mouse presses, so the whole strip can start a drag.
            Grid header = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 10) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The star column gives the titles all leftover width; the auto column sizes to the
            // close button.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock
            {
                Text = title ?? string.Empty,
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = palette.Text,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            subtitle = new TextBlock
            {
                FontSize = 12.5,
                Foreground = palette.Muted,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            titles.Children.Add(subtitle);
            header.Children.Add(titles);

            // Sized to FieldHeight so the close button lines up with the fields; its text and
            // tooltip come from uj and elY.
            Button closeButton = CreateIconButton(Localization2.UiStrings.uj(), Localization2.UiStrings.elY(), palette, FieldHeight);
            closeButton.VerticalAlignment = VerticalAlignment.Top;
            closeButton.Click += handler.OnCloseClick;
            Grid.SetColumn(closeButton, 1);
            header.Children.Add(closeButton);

            header.MouseLeftButtonDown += handler.OnDragMouseDown;
            return header;
        }

        public static TextBlock CreateErrorText(ThemePalette palette)
        {
            return new TextBlock { Foreground = palette.Danger, FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left, Margin = new Thickness(2, 4, 2, 0), Visibility = Visibility.Collapsed };
        }

        /// <summary>
        /// An empty or whitespace message clears and collapses the text and returns the box border
        /// to the line color; otherwise the trimmed message is shown after the EBh string and the
        /// border turns to the danger color. Either control may be null and is then skipped.
        /// </summary>
        public static void ShowError(TextBlock errorText, TextBox box, ThemePalette palette, string message)
        {
            bool hasError = !string.IsNullOrWhiteSpace(message);
            if (errorText != null)
            {
                errorText.Text = hasError ? Localization2.UiStrings.EBh() + message.Trim() : string.Empty;
                errorText.Visibility = hasError ? Visibility.Visible : Visibility.Collapsed;
            }
            if (box != null)
                box.BorderBrush = hasError ? palette.Danger : palette.Line;
        }

        /// <summary>
        /// Walks up from start, start included, and returns the first element of type T, or null
        /// once the root is passed. Visual and Visual3D nodes move through the visual tree; other
        /// nodes, such as text content elements, use the logical tree, since
        /// VisualTreeHelper.GetParent accepts only visuals.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            DependencyObject current = start;
            while (current != null)
            {
                T match = current as T;
                if (match != null)
                    return match;

                DependencyObject parent = current is Visual || current is Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
                current = parent;
            }
            return default(T);
        }

        private static SolidColorBrush CreateBrush(byte red, byte green, byte blue)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Returns early for disposed forms and forms without a handle, since reading Handle would
        /// otherwise create one. Releasing the mouse capture first lets the sent caption press
        /// start the system move loop, which follows the mouse until the button is released.
        /// </summary>
        public static void StartWindowDrag(System.Windows.Forms.Form form)
        {
            if (form == null || form.IsDisposed || form.Disposing || !form.IsHandleCreated)
                return;
            ReleaseCapture();
            SendMessage(form.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        private sealed class TextBoxFocusHandler
        {
            public TextBox box;

            public TextBoxFocusHandler()
            {
            }

            internal void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                box.SelectAll();
            }

            /// <summary>
            /// When the box is not yet focused, the press is marked handled so it does not place
            /// the caret and undo the selection; focusing then raises GotKeyboardFocus, which
            /// selects all. Once focused, presses pass through and place the caret as usual.
            /// </summary>
            internal void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (box.IsKeyboardFocusWithin)
                    return;
                e.Handled = true;
                box.Focus();
            }
        }

        private sealed class HeaderActionHandler
        {
            public Action close;
            public Action drag;

            public HeaderActionHandler()
            {
            }

            internal void OnCloseClick(object sender, RoutedEventArgs e)
            {
                if (close != null)
                    close();
            }

            /// <summary>
            /// Presses that start on or inside a button, such as the close button, are ignored so
            /// clicking it does not begin a drag.
            /// </summary>
            internal void OnDragMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (drag == null || FindAncestor<Button>(e.OriginalSource as DependencyObject) != null)
                    return;
                drag();
            }
        }
    }

    /// <summary>
    /// Themed WPF dialog windows: a header with title and subtitle, a content grid and a footer
    /// row, shown modally over a WinForms owner.
    /// </summary>
    internal static class DialogFactory
    {
        /// <summary>
        /// The header is docked to the top and the footer to the bottom before content is added, so
        /// content, as the root's last child, gets the remaining space. The close action sets
        /// DialogResult to false, which closes the window but is only valid while it is shown
        /// through ShowDialog; the drag action calls DragMove, which needs the left button down, as
        /// it is inside the header's press handler.
        /// </summary>
        public static Window CreateDialogWindow(string title, double width, double height, ThemePalette palette,
            out TextBlock subtitle, out Grid content, out DockPanel footer)
        {
            Window window = new Window
            {
                Title = title ?? string.Empty,
                Width = width,
                Height = height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResize,
                ShowInTaskbar = false,
                FlowDirection = FlowDirection.RightToLeft,
                Background = palette.Page
            };
            DockPanel root = new DockPanel { Margin = new Thickness(18) };
            Grid header = UiFactory.CreateHeader(title, palette, () => window.DialogResult = false, () => window.DragMove(), out subtitle);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            // LastChildFill is off so buttons docked in the footer keep their own widths instead
            // of the last one stretching.
            footer = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            content = new Grid();
            root.Children.Add(content);
            window.Content = root;
            return window;
        }

        /// <summary>Shows the window modally over the WinForms owner, when one is given.</summary>
        public static bool? ShowOwnedDialog(Window window, System.Windows.Forms.IWin32Window owner)
        {
            if (window == null) return null;
            // Setting the Win32 owner keeps the dialog above the WinForms window; a null owner or
            // one without a handle leaves the dialog unowned.
            if (owner != null && owner.Handle != System.IntPtr.Zero)
                new System.Windows.Interop.WindowInteropHelper(window).Owner = owner.Handle;
            return window.ShowDialog();
        }

        /// <summary>
        /// Read-only with single-row selection, column headers only and horizontal lines; columns
        /// are not generated, so callers add them, for example with CreateTextColumn.
        /// </summary>
        public static DataGrid CreateThemedDataGrid(ThemePalette palette)
        {
            return new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                Background = palette.Surface,
                RowBackground = palette.Surface,
                Foreground = palette.Text,
                BorderBrush = palette.Line,
                HorizontalGridLinesBrush = palette.Line,
                RowHeight = 34
            };
        }

        /// <summary>A star column takes its width as a share of the leftover space.</summary>
        public static DataGridTextColumn CreateTextColumn(string path, string header, double width, bool star)
        {
            // For example, two star columns with widths 1 and 3 split 100 leftover pixels into 25
            // and 75; with star false the width is in device-independent pixels.
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path),
                Width = star ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width)
            };
        }

        /// <summary>
        /// The same frozen brush as ThemePalette.CreateBrush, available to callers outside these
        /// classes.
        /// </summary>
        public static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public static TextBlock CreateMutedLabel(string text, ThemePalette palette)
        {
            return UiFactory.CreateMutedText(text, palette);
        }

        /// <summary>A themed field; the placeholder shows as its tooltip.</summary>
        public static TextBox CreateThemedTextBox(ThemePalette palette, string placeholder)
        {
            TextBox box = UiFactory.CreateField(palette, false);
            if (!string.IsNullOrEmpty(placeholder)) box.ToolTip = placeholder;
            return box;
        }
    }
}
