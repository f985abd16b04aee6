/*
 * Shows a short-lived notification over the WinForms window the user is working in, by placing a
 * WPF panel inside an ElementHost over the largest visible grid on that window, or over the window
 * itself. Show picks an owner form, moves the call onto that form's thread, closes any earlier
 * toast through the shared _dismiss delegate, builds the panel with BuildToastContent and sets up
 * one close action that removes every handler and disposes the timer and host. When no suitable
 * form is open, ShowFallback either writes a trace line or shows a message box. A token found in
 * the message by a regular expression adds copy and log buttons, and the log button opens a log
 * window through OpenLog. The global alias lets other files use this class under a second name.
 */
global using DaqiqNotificationService = RalveDor.AppForms.WpfNative.MelroliaNotificationService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraGrid;

namespace RalveDor.AppForms.WpfNative
{
    public static class MelroliaNotificationService
    {
        /// <summary>
        /// Holds the close action of the toast now on screen. Show sets it last, and a toast's
        /// close clears it only while it still points to that toast, so an older toast never clears
        /// a newer one's entry.
        /// </summary>
        private static Action _dismiss;

        /// <summary>
        /// When true, Show only writes the title and message to Trace and builds no UI.
        /// </summary>
        public static bool SuppressForTests { get; set; }

        public static void Show(string title, string message, int durationMs)
        {
            if (SuppressForTests)
            {
                Trace.WriteLine(Localization2.UiStrings.ieB() + title + Localization2.UiStrings.LB() + (message ?? string.Empty));
                return;
            }
            // Only forms that are not disposed, have a handle and are visible can own the toast,
            // kept in OpenForms order so LastOrDefault means the most recently opened.
            var openForms = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => !f.IsDisposed && f.IsHandleCreated && f.Visible).ToList();
            // Preference order: a listed form that contains focus, then Form.ActiveForm, then the
            // last visible form.
            Form owner = openForms.LastOrDefault(f => f.ContainsFocus) ?? Form.ActiveForm ?? openForms.LastOrDefault();
            if (owner == null) { ShowFallback(title, message); return; }
            // Off the owner's thread, or on a non-STA thread, the whole call is queued again with
            // BeginInvoke and this call returns at once; the queued call picks the owner again.
            if (owner.InvokeRequired || Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                owner.BeginInvoke(new Action(() => Show(title, message, durationMs)));
                return;
            }
            // Only one notification at a time: a new one replaces the previous.
            if (_dismiss != null) _dismiss();
            // Picks the visible grid with the largest area that is wider than 200 and taller than
            // 100 pixels, multiplying as long to avoid overflow: an 800x400 grid (320000) beats a
            // 1000x150 one (150000).
            var anchor = Descendants(owner).OfType<GridControl>()
                .Where(g => g.Visible && g.Width > 200 && g.Height > 100)
                .OrderByDescending(g => (long)g.Width * g.Height).FirstOrDefault()
                ?? (System.Windows.Forms.Control)owner;
            // The host becomes a sibling of the grid inside the grid's parent, so it sits on top
            // of the grid and is not added to it.
            var parent = anchor == owner ? owner : anchor.Parent;
            var host = new ElementHost { BackColor = System.Drawing.Color.White };
            // The display time is at least 2000 ms: 500 becomes 2000, while 5000 stays 5000.
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(2000, durationMs) };
            // Makes close run only once, since the timer, the close button, the log button, owner
            // disposal and a newer toast can all call it.
            bool closed = false;
            // These three are declared as null first so the lambdas below can refer to each other.
            EventHandler disposed = null;
            EventHandler reposition = null;
            Action close = null;
            close = () =>
            {
                if (closed) return; closed = true;
                timer.Stop(); timer.Dispose();
                owner.Disposed -= disposed; anchor.Resize -= reposition; parent.Resize -= reposition;
                host.Dispose();
                if (ReferenceEquals(_dismiss, close)) _dismiss = null;
            };
            var token = ExtractToken(message);
            // The log callback captures token and owner; the log button runs close before it.
            var content = BuildToastContent(title, message, token, close, () =>
            {
                OpenLog(token, owner);
            });
            host.Child = content;
            // Width is the anchor's client width minus 24, kept between 1 and 660. Height is the
            // measured height at that width, at least 42. The host is centred and sits 12 pixels
            // above the anchor's bottom edge, never above its top. Example: for a 1000x600 anchor
            // with content 50 high, width is 660, x is origin.X+170 and y is origin.Y+538.
            reposition = (s, e) =>
            {
                if (host.IsDisposed || parent.IsDisposed) return;
                int width = Math.Max(1, Math.Min(660, anchor.ClientSize.Width - 24));
                content.Width = width;
                content.Measure(new System.Windows.Size(width, double.PositiveInfinity));
                int height = Math.Max(42, (int)Math.Ceiling(content.DesiredSize.Height));
                // Converts the anchor's client origin into parent coordinates; when the anchor is
                // the owner this gives (0,0).
                var origin = parent.PointToClient(anchor.PointToScreen(System.Drawing.Point.Empty));
                host.SetBounds(origin.X + (anchor.ClientSize.Width - width) / 2,
                    origin.Y + Math.Max(0, anchor.ClientSize.Height - height - 12), width, height);
                // Keeps the host above the grid after each layout pass.
                host.BringToFront();
            };
            disposed = (s, e) => close();
            owner.Disposed += disposed;
            anchor.Resize += reposition;
            parent.Resize += reposition;
            parent.Controls.Add(host);
            timer.Tick += (s, e) => close();
            // Hovering stops the countdown; MouseLeave starts it again, and the WinForms timer
            // then counts a full interval.
            host.MouseEnter += (s, e) => timer.Stop();
            host.MouseLeave += (s, e) => timer.Start();
            _dismiss = close;
            // Lays out the host once before the timer starts, because no resize has happened yet.
            reposition(null, EventArgs.Empty);
            timer.Start();
        }

        /// <summary>
        /// Styles the toast from substrings in the title: a success match wins over an error match,
        /// and a title with neither gets the neutral background. Only error toasts get black text.
        /// </summary>
        internal static FrameworkElement BuildToastContent(string title, string message, string token, Action close, Action log)
        {
            bool success = (title ?? string.Empty).Contains(Localization2.UiStrings.ieb());
            bool error = (title ?? string.Empty).Contains(Localization2.UiStrings.aL()) || (title ?? string.Empty).Contains(Localization2.UiStrings.ieC());
            var bg = FormKit.NotificationBackground(!success && !error, error && !success);
            var fg = (error && !success) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
            // Right-to-left flow places grid column 0 (the icon) at the right edge and the close
            // button at the left.
            var panel = new StackPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft };
            SetFont(panel);

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A 24-pixel circle (radius 12) filled with a white overlay at alpha 45, which tints
            // whatever background is below it.
            var icon = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(45, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = success || error ? Localization2.UiStrings.aor() : Localization2.UiStrings.EAI(), Foreground = fg, FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } };
            header.Children.Add(icon);
            var body = new TextBlock { Text = message ?? string.Empty, TextWrapping = TextWrapping.Wrap, FontSize = 12.6, FontWeight = FontWeights.SemiBold, Foreground = fg, TextAlignment = TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
            Grid.SetColumn(body, 1); header.Children.Add(body);
            var closeButton = new System.Windows.Controls.Button { Content = Localization2.UiStrings.Eiv(), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 2, 6, 2), Foreground = fg, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            closeButton.Click += (s, e) => close();
            Grid.SetColumn(closeButton, 2); header.Children.Add(closeButton);
            panel.Children.Add(header);
            // The action row appears only when ExtractToken found a match in the message.
            if (!string.IsNullOrWhiteSpace(token))
            {
                var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                // The log button is added only when the permission check allows viewing; the copy
                // button is always added.
                if (PermissionService.For(Localization2.UiStrings.aIK()).CanView)
                {
                    var logButton = FormKit.SecondaryButton(Localization2.UiStrings.HYm(), 0);
                    logButton.Click += (s, e) => { close(); log(); };
                    actions.Children.Add(logButton);
                }
                var copyButton = FormKit.SecondaryButton(Localization2.UiStrings.hqy(), 0);
                copyButton.Margin = new Thickness(8, 0, 0, 0);
                // A clipboard failure is reported through MelroliaUiGuard and not thrown out of
                // the click handler.
                copyButton.Click += (s, e) => { try { System.Windows.Clipboard.SetText(token); } catch (Exception ex) { MelroliaUiGuard.Report(ex, Messages.MessageTexts.aHx(), Localization2.UiStrings.ieE(), Messages.MessageTexts.aHY(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); } };
                actions.Children.Add(copyButton);
                panel.Children.Add(actions);
            }
            // The fixed width of 660 is overridden by reposition in Show, which sets content.Width
            // to fit the anchor.
            return new Border { Child = panel, Width = 660, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0),
                CornerRadius = new CornerRadius(14), Background = bg, BorderBrush = bg, BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 10, Opacity = 0.15, ShadowDepth = 2 } };
        }

        private static void SetFont(DependencyObject element)
        {
            TextElement.SetFontFamily(element, new System.Windows.Media.FontFamily(Localization2.UiStrings.DefaultFontFamily()));
        }

        private static void ShowFallback(string title, string message)
        {
            var app = System.Windows.Application.Current;
            var dispatcher = app != null ? app.Dispatcher : null;
            // When a WPF application exists and this thread is not its dispatcher's thread, the
            // call is queued there; with no WPF application it runs on the current thread.
            if (dispatcher != null && !dispatcher.CheckAccess()) { dispatcher.BeginInvoke(new Action(() => ShowFallback(title, message)), System.Array.Empty<object>()); return; }
            // A blank title becomes the aL() text, which the warning check below matches against
            // itself, so a blank title always ends in a message box.
            string text = string.IsNullOrWhiteSpace(title) ? Localization2.UiStrings.aL() : title;
            bool error = text.Contains(Localization2.UiStrings.ak()) || text.Contains(Localization2.UiStrings.aVW()) || text.Contains(Localization2.UiStrings.iec());
            bool warning = text.Contains(Localization2.UiStrings.aL()) || text.Contains(Localization2.UiStrings.KA());
            // Titles that match no error or warning keyword are only traced, and no dialog is
            // shown.
            if (!error && !warning) { Trace.WriteLine(Localization2.UiStrings.ieB() + text + Localization2.UiStrings.LB() + (message ?? string.Empty)); return; }
            System.Windows.Forms.MessageBox.Show(message ?? string.Empty, text, MessageBoxButtons.OK, error ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Returns the first case-insensitive match of the pattern, or an empty string when nothing
        /// matches; a null message is searched as empty.
        /// </summary>
        private static string ExtractToken(string message)
        {
            Match match = Regex.Match(message ?? string.Empty, Localization2.UiStrings.ieD(), RegexOptions.IgnoreCase);
            return match.Success ? match.Value : string.Empty;
        }

        private static void OpenLog(string token, Form owner)
        {
            try
            {
                // Permission is checked again here, so a denied check throws a user-facing
                // exception, and the catch below reports it.
                if (!PermissionService.For(Localization2.UiStrings.aIK()).CanView) throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Localization2.UiStrings.cNJ() + token));
                var frmLog = new FrmSystemLogWpfHost(token);
                // The log window is owned by the owner form only while that form is still alive.
                if (owner != null && !owner.IsDisposed) frmLog.Show(owner); else frmLog.Show();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, Localization2.UiStrings.ied(), Localization2.UiStrings.ieE(), Localization2.UiStrings.HYS(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); }
        }

        /// <summary>
        /// Walks the control tree depth-first and lazily, yielding each child before its own
        /// descendants.
        /// </summary>
        private static IEnumerable<System.Windows.Forms.Control> Descendants(System.Windows.Forms.Control root)
        {
            foreach (System.Windows.Forms.Control child in root.Controls)
            {
                yield return child;
                foreach (var deeper in Descendants(child)) yield return deeper;
            }
        }
    }
}
