/*
 * Shows a borderless, right-to-left WinForms dialog that hosts a WPF surface built from a dialog
 * model: an icon bubble with title and text, then an optional text box or list of choice buttons,
 * a collapsible details box and a row of buttons. ShowDialog plays a system sound for the kind,
 * builds the dialog, runs it modally, then writes the input text back into the model and returns
 * the stored result. The constructor picks a narrow or wide design width, builds the surface and
 * sizes the form from the surface's measured height. It also wires window dragging, Escape,
 * initial focus and host disposal. Every button, choice and cancel key goes through Finish, which
 * stores a result and closes the form.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.AppForms.WpfNative;

namespace ItemEditor
{
    internal sealed class MessageDialog : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Design widths are in WPF device-independent units; MeasureForContent multiplies the
        /// chosen one by the DPI scale to get the pixel width of the form.
        /// </summary>
        private const double NarrowWidth = 470;
        private const double WideWidth = 560;
        /// <summary>
        /// The model is read to build every part of the surface, and ShowDialog writes InputText
        /// back into it after the dialog closes.
        /// </summary>
        private readonly DaqiqDialogs.DialogModel _spec;
        /// <summary>
        /// The FormClosed handler sets this to null, and FitToContent checks for null so it does
        /// not touch a disposed host.
        /// </summary>
        private System.Windows.Forms.Integration.ElementHost _host;
        private FrameworkElement _surface;
        /// <summary>
        /// This is only created when the model asks for input, and ShowDialog uses its presence to
        /// decide whether InputText gets text or null.
        /// </summary>
        private TextBox _input;
        /// <summary>
        /// This holds the first button marked default; Enter clicks it and FocusDefault may focus
        /// it.
        /// </summary>
        private Button _defaultButton;
        private Button _firstChoice;
        private Expander _details;
        private readonly double _designWidth;
        /// <summary>
        /// This starts as the model's cancel value, so closing the form without Finish (for example
        /// from the system menu) returns cancel.
        /// </summary>
        private int _result;
        /// <summary>
        /// Sending a non-client left-button-down with the caption hit-test makes Windows start
        /// moving the window as if its title bar were dragged, which gives the borderless form a
        /// way to move.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        private MessageDialog(DaqiqDialogs.DialogModel spec)
        {
            _spec = spec;
            _result = spec.CancelResult;
            Text = spec.Title ?? string.Empty;
            Name = "DaqiqDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;
            RalveDor.Models.DaqiqAppIcon.Apply(this);

            // The total length of all button captions feeds the width choice below.
            int buttonTextLength = 0;
            if (spec.Buttons != null)
                foreach (var button in spec.Buttons)
                    buttonTextLength += (button.Text ?? string.Empty).Length;

            // Any one condition chooses 560. For example, buttons captioned with 14 and 13
            // characters add up to 27, which is over 26, so the dialog is wide. Two short buttons
            // with 100 characters of text and no details stay at 470.
            bool wide =
                !string.IsNullOrWhiteSpace(spec.Details)
                || (spec.Text != null && spec.Text.Length > 220)
                || (spec.Choices != null && spec.Choices.Length > 4)
                || (spec.Buttons != null && spec.Buttons.Count >= 3)
                || buttonTextLength > 26;
            _designWidth = wide ? WideWidth : NarrowWidth;

            _surface = BuildSurface();
            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
            // The form's client size comes from measuring the WPF surface at the design width, not
            // from the WinForms controls.
            ClientSize = MeasureForContent(_surface, _designWidth);

            _surface.MouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs args)
            {
                // This walks up the visual tree from the clicked element. If the press began
                // inside a button or text box it returns, so those controls still get clicks and
                // text selection instead of starting a drag.
                for (DependencyObject current = args.OriginalSource as DependencyObject; current != null; current = VisualTreeHelper.GetParent(current))
                    if (current is System.Windows.Controls.Primitives.ButtonBase || current is TextBox || current is System.Windows.Controls.Primitives.TextBoxBase) return;
                // Mouse capture has to be released first, or Windows will not begin the move that
                // the caption message requests.
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            };
            KeyDown += delegate (object sender, System.Windows.Forms.KeyEventArgs args)
            {
                // KeyPreview lets the form see Escape before its child controls do. The WPF root's
                // PreviewKeyDown also handles Escape while focus is inside the hosted surface.
                if (args.KeyCode == System.Windows.Forms.Keys.Escape)
                {
                    args.Handled = true;
                    Finish(_spec.CancelResult);
                }
            };
            Shown += delegate (object sender, EventArgs args)
            {
                // Selecting the host moves keyboard focus into the WPF content. FocusDefault is
                // then queued at Input priority so it runs after the surface is ready.
                _host.Select();
                _surface.Dispatcher.BeginInvoke((Action)FocusDefault, DispatcherPriority.Input);
            };
            FormClosed += delegate (object sender, System.Windows.Forms.FormClosedEventArgs args)
            {
                // This guard keeps the cleanup from running twice and matches the null checks in
                // FitToContent.
                if (_host == null) return;
                // The WPF child is detached before the host is disposed.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            };
        }

        /// <summary>
        /// With no owner the dialog is centered on the screen instead of on a parent. InputText is
        /// written even when the user cancels. The return value is a button's Result, a choice
        /// index, or CancelResult.
        /// </summary>
        internal static int ShowDialog(System.Windows.Forms.IWin32Window owner, DaqiqDialogs.DialogModel spec)
        {
            PlaySound(spec.Kind);
            using (var dialog = new MessageDialog(spec))
            {
                if (owner == null) { dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen; dialog.ShowDialog(); }
                else dialog.ShowDialog(owner);
                spec.InputText = dialog._input != null ? dialog._input.Text : null;
                return dialog._result;
            }
        }

        /// <summary>
        /// Warning plays Exclamation, Error plays Hand, Question plays Question and every other
        /// kind plays Asterisk. An InvalidOperationException from the sound is swallowed so it
        /// never stops the dialog from opening.
        /// </summary>
        private static void PlaySound(DaqiqDialogKind kind)
        {
            try
            {
                switch (kind)
                {
                    case DaqiqDialogKind.Warning: System.Media.SystemSounds.Exclamation.Play(); break;
                    case DaqiqDialogKind.Error: System.Media.SystemSounds.Hand.Play(); break;
                    case DaqiqDialogKind.Question: System.Media.SystemSounds.Question.Play(); break;
                    default: System.Media.SystemSounds.Asterisk.Play(); break;
                }
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// This measures the element at a fixed width with unlimited height and raises the height
        /// to at least 150 units. It then scales both sizes by DPI and caps them by the screen area
        /// at the cursor, minus 40 pixels of width and 120 of height. For example, width 470 at
        /// scale 1.5 gives 705 pixels, and a height of 300 gives 450 unless the area is shorter
        /// than 570.
        /// </summary>
        private static System.Drawing.Size MeasureForContent(FrameworkElement element, double width)
        {
            element.Measure(new Size(width, double.PositiveInfinity));
            double scale = DaqiqStartupStage.DpiScale();
            System.Drawing.Rectangle work = DaqiqStartupStage.ScreenBoundsAtCursor();
            int desiredWidth = (int)Math.Ceiling(width * scale);
            int desiredHeight = (int)Math.Ceiling(Math.Max(150, element.DesiredSize.Height) * scale);
            return new System.Drawing.Size(Math.Min(desiredWidth, work.Width - 40), Math.Min(desiredHeight, work.Height - 120));
        }

        private FrameworkElement BuildSurface()
        {
            Grid root = new Grid { FlowDirection = FlowDirection.RightToLeft, Background = Brushes.White, UseLayoutRounding = true, SnapsToDevicePixels = true };
            TextElement.SetFontFamily(root, FormKit.UiFont());
            TextElement.SetForeground(root, FormKit.TextBrush());
            TextElement.SetFontSize(root, 13);
            // There are four auto rows in order: header, input or choices, details, and footer. A
            // row with no child takes no height.
            for (int index = 0; index < 4; index++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            UIElement header = BuildHeader();
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            UIElement choices = BuildChoices();
            if (choices != null)
            {
                Grid.SetRow(choices, 1);
                root.Children.Add(choices);
            }

            UIElement details = BuildDetails();
            if (details != null)
            {
                Grid.SetRow(details, 2);
                root.Children.Add(details);
            }

            UIElement footer = BuildFooter();
            Grid.SetRow(footer, 3);
            root.Children.Add(footer);
            // Enter with no modifiers clicks the default button unless a button already has focus,
            // in which case that button handles Enter itself. Ctrl+C copies the whole message
            // unless focus is in a TextBox, so copying selected text there still works.
            root.PreviewKeyDown += delegate (object sender, KeyEventArgs args)
            {
                if (args.Key == Key.Escape) { args.Handled = true; Finish(_spec.CancelResult); return; }
                if (args.Key == Key.Enter && Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
                {
                    if (Keyboard.FocusedElement is Button) return;
                    // Raising ClickEvent runs the same handler as a mouse click, so Enter ends
                    // with Finish and the default button's Result.
                    if (_defaultButton != null) { args.Handled = true; _defaultButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
                    return;
                }
                if (args.Key == Key.C && Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && !(Keyboard.FocusedElement is TextBox))
                {
                    args.Handled = true;
                    CopyText();
                }
            };
            return new Border { BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), Background = Brushes.White, SnapsToDevicePixels = true, UseLayoutRounding = true, Child = root };
        }

        private UIElement BuildHeader()
        {
            Grid header = new Grid { Margin = new Thickness(22, 20, 22, 8) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Brush accent; string glyph;
            switch (_spec.Kind)
            {
                case DaqiqDialogKind.Success:  accent = FormKit.SuccessBrush();  glyph = Localization2.UiStrings.GlyphSuccess(); break;
                // Warning uses an inline amber color, while the other kinds take their accent
                // brushes from FormKit.
                case DaqiqDialogKind.Warning:  accent = new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6)); glyph = Localization2.UiStrings.GlyphWarning(); break;
                case DaqiqDialogKind.Error:    accent = FormKit.DangerBrush();   glyph = Localization2.UiStrings.GlyphError(); break;
                case DaqiqDialogKind.Question: accent = FormKit.PrimaryBrush();  glyph = Localization2.UiStrings.GlyphQuestion(); break;
                default:                       accent = FormKit.PrimaryBrush();  glyph = Localization2.UiStrings.GlyphInfo(); break;
            }

            Border bubble = new Border
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(22), Background = accent,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 14, 0),
                Child = new TextBlock { Text = glyph, Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight }
            };
            Grid.SetColumn(bubble, 0);
            header.Children.Add(bubble);

            StackPanel copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            copy.Children.Add(new TextBlock { Text = _spec.Title ?? string.Empty, FontSize = 15.5, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left });
            // The body text and the what-to-do bar only appear when they contain more than
            // whitespace, and both are trimmed. CopyText follows the same rules.
            if (!string.IsNullOrWhiteSpace(_spec.Text))
                copy.Children.Add(new TextBlock { Text = _spec.Text.Trim(), FontSize = 13.2, Foreground = FormKit.TextBrush(), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left, LineHeight = 22, Margin = new Thickness(0, 6, 0, 0) });
            if (!string.IsNullOrWhiteSpace(_spec.WhatToDo))
            {
                Border action = FormKit.InfoBar(new TextBlock { Text = Localization2.UiStrings.WhatToDoPrefix() + _spec.WhatToDo.Trim() });
                action.Margin = new Thickness(0, 10, 0, 0);
                copy.Children.Add(action);
            }
            Grid.SetColumn(copy, 1);
            header.Children.Add(copy);
            return header;
        }

        private UIElement BuildChoices()
        {
            // A text input takes precedence: when HasInput is set, no choice buttons are built
            // even if Choices is filled.
            if (_spec.HasInput)
            {
                _input = new TextBox { Height = 38, Padding = new Thickness(10, 7, 10, 7), BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), Background = Brushes.White, TextAlignment = TextAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center, Text = _spec.InputDefault ?? string.Empty, Margin = new Thickness(22, 4, 22, 6) };
                return _input;
            }
            if (_spec.Choices == null || _spec.Choices.Length == 0) return null;
            StackPanel panel = new StackPanel { Margin = new Thickness(22, 4, 22, 6) };
            for (int index = 0; index < _spec.Choices.Length; index++)
            {
                // The index is copied into a per-iteration local so each button's handler finishes
                // with its own index; the third choice returns 2.
                int value = index;
                Button button = FormKit.OutlineActionButton(_spec.Choices[index] ?? string.Empty, 0, false);
                button.Height = 40; button.Margin = new Thickness(0, 0, 0, 8); button.HorizontalAlignment = HorizontalAlignment.Stretch; button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Click += delegate (object sender, RoutedEventArgs args) { Finish(value); };
                if (_firstChoice == null) _firstChoice = button;
                panel.Children.Add(button);
            }
            return panel;
        }

        private UIElement BuildDetails()
        {
            if (string.IsNullOrWhiteSpace(_spec.Details)) return null;
            // The trimmed text is captured once and used for both the box and the Copy button.
            string details = _spec.Details.Trim();
            TextBox box = new TextBox
            {
                Text = details, IsReadOnly = true, IsReadOnlyCaretVisible = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                FontFamily = new System.Windows.Media.FontFamily(Localization2.UiStrings.CodeFontFamily()),
                FontSize = 11.8, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FlowDirection = System.Windows.FlowDirection.LeftToRight, Background = FormKit.ReadOnlyFieldBrush(),
                BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), Padding = new Thickness(8), Margin = new Thickness(0, 6, 0, 6)
            };
            Button copy = FormKit.OutlineActionButton(Localization2.UiStrings.Copy(), 150, false);
            copy.Margin = new Thickness(0);
            // After a successful copy the label shows a confirmation for two seconds and then goes
            // back to Copy. A clipboard ExternalException replaces the label with a failure text,
            // and nothing restores it.
            copy.Click += delegate (object sender, RoutedEventArgs args)
            {
                try
                {
                    System.Windows.Clipboard.SetText(details);
                    copy.Content = Localization2.UiStrings.CopyConfirm();
                    // Each click creates its own timer, and that timer stops itself after its
                    // first tick.
                    DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    timer.Tick += delegate { timer.Stop(); copy.Content = Localization2.UiStrings.Copy(); };
                    timer.Start();
                }
                catch (ExternalException) { copy.Content = Messages.MessageTexts.CopyFailed(); }
            };
            StackPanel panel = new StackPanel();
            panel.Children.Add(box); panel.Children.Add(copy);
            _details = new Expander { Header = Localization2.UiStrings.Details(), Content = panel, IsExpanded = false, FontSize = 12.4, Foreground = FormKit.MutedBrush(), Margin = new Thickness(22, 2, 22, 6) };
            // Expanding or collapsing changes the surface's height, so the form is resized to
            // match.
            _details.Expanded += delegate (object sender, RoutedEventArgs args) { FitToContent(); };
            _details.Collapsed += delegate (object sender, RoutedEventArgs args) { FitToContent(); };
            return _details;
        }

        private UIElement BuildFooter()
        {
            StackPanel buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            // Buttons are laid out in list order, and each one finishes with its own Result value.
            foreach (DaqiqDialogs.DialogButton spec in _spec.Buttons)
            {
                int result = spec.Result;
                Button button;
                if (spec.IsPrimary)
                {
                    // A primary button is filled with the danger color when it is destructive and
                    // with the primary color otherwise. Non-primary buttons are outlined.
                    Brush background = spec.IsDestructive ? FormKit.DangerBrush() : FormKit.PrimaryBrush();
                    button = FormKit.ActionButton(spec.Text, background, Brushes.White, 0);
                    button.MinWidth = 112;
                }
                else
                {
                    button = FormKit.OutlineActionButton(spec.Text, 0, false);
                    button.MinWidth = 100;
                }
                button.Margin = new Thickness(0, 0, 8, 0);
                button.Click += delegate (object sender, RoutedEventArgs args) { Finish(result); };
                // Only the first button marked default wins. If no button is marked, Enter does
                // nothing unless a focused button handles it.
                if (spec.IsDefault && _defaultButton == null) _defaultButton = button;
                buttons.Children.Add(button);
            }
            return new Border { Background = FormKit.SoftBackgroundBrush(), BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(22, 12, 22, 12), Margin = new Thickness(0, 6, 0, 0), Child = buttons };
        }

        /// <summary>
        /// The copied text is the title, the text, the what-to-do line and then the details after a
        /// blank line. Empty parts are left out, and choices and buttons are not included.
        /// Clipboard failures are ignored.
        /// </summary>
        private void CopyText()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine(_spec.Title ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(_spec.Text)) text.AppendLine(_spec.Text.Trim());
            if (!string.IsNullOrWhiteSpace(_spec.WhatToDo)) text.AppendLine(Localization2.UiStrings.WhatToDoPrefix() + _spec.WhatToDo.Trim());
            if (!string.IsNullOrWhiteSpace(_spec.Details)) { text.AppendLine(); text.AppendLine(_spec.Details.Trim()); }
            try { System.Windows.Clipboard.SetText(text.ToString()); }
            catch (ExternalException) { }
        }

        /// <summary>
        /// Focus goes to the input with its text selected, else to the first choice, else to the
        /// default button. If none of these exist, nothing is focused.
        /// </summary>
        private void FocusDefault()
        {
            if (_input != null) { _input.Focus(); _input.SelectAll(); return; }
            if (_firstChoice != null) { _firstChoice.Focus(); return; }
            if (_defaultButton != null) _defaultButton.Focus();
        }

        /// <summary>
        /// The resize is queued at Loaded priority so it runs after the expander's new layout, and
        /// it checks again for a closed or disposed form. The form moves up by half the height
        /// change so it stays vertically centered. For example, growing by 170 pixels moves Top
        /// from 300 to 215, and Top is clamped to keep the form inside the working area.
        /// </summary>
        private void FitToContent()
        {
            if (_surface == null || _host == null) return;
            _surface.Dispatcher.BeginInvoke((Action)delegate
            {
                if (_surface == null || _host == null || IsDisposed) return;
                System.Drawing.Size before = ClientSize;
                System.Drawing.Size measured = MeasureForContent(_surface, _designWidth);
                if (measured.Height == before.Height) return;
                int growth = (measured.Height - before.Height) / 2;
                // The clamp uses the working area of the screen that holds the form, while
                // MeasureForContent caps the size by the screen at the cursor.
                System.Drawing.Rectangle work = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
                ClientSize = measured;
                int top = Math.Max(work.Top, Math.Min(Top - growth, work.Bottom - Height));
                Top = top;
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Every button, choice, Escape and Enter path ends here: the value is stored for
        /// ShowDialog to return and the form is closed.
        /// </summary>
        private void Finish(int value)
        {
            _result = value;
            Close();
        }
    }
}
