/*
 * Shows a small borderless notification that fades away by itself, next to an owner window or on
 * the screen under the cursor. ShowToast resolves the owner handle, builds the window, adds it to
 * the shared Active list and shows it. On Loaded the window places itself near the bottom-left of
 * the target rectangle, raised by the heights of other toasts with the same owner, and starts its
 * timer. A timer tick or a left click runs StartClose, which fades opacity to zero and then
 * closes; Closed stops the timer and removes the window from Active.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RalveDor.AppForms.WpfNative;

namespace ItemEditor
{
    // إشعار منبثق صغير (Toast) يختفي تلقائياً.
    internal sealed class ToastWindow : Window
    {
        /// <summary>
        /// Toasts shown and not yet closed, shared by all instances; PositionNearBottom reads it to
        /// stack toasts that have the same owner.
        /// </summary>
        private static readonly List<ToastWindow> Active = new List<ToastWindow>();
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// IntPtr.Zero when no owner was resolved; it selects the rectangle the toast is placed in
        /// and groups toasts for stacking.
        /// </summary>
        private readonly IntPtr _ownerHandle;
        /// <summary>
        /// Set by the first StartClose so a later tick or click does not start a second fade.
        /// </summary>
        private bool _closing;

        private ToastWindow(IntPtr ownerHandle, string message, bool success)
        {
            _ownerHandle = ownerHandle;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // Showing the toast does not activate it, so keyboard focus stays in the window the
            // user is working in.
            ShowActivated = false;
            Focusable = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();

            // Wrapping at 420 DIPs makes a long message grow the window taller rather than wider
            // under SizeToContent.
            TextBlock tb = new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                MaxWidth = 420,
                VerticalAlignment = VerticalAlignment.Center
            };
            Border badge = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = success ? "\u2714" : "\u26A0",
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(badge);
            row.Children.Add(tb);

            Content = new Border
            {
                Background = success ? FormKit.SuccessBrush() : FormKit.DangerBrush(),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 10, 16, 10),
                Margin = new Thickness(14),
                MinWidth = 220,
                Child = row,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 18,
                    ShadowDepth = 3,
                    Opacity = 0.28,
                    Color = Color.FromRgb(15, 23, 42)
                }
            };

            // Failure toasts stay 6 seconds and success toasts 3.5; the count starts on Loaded,
            // not at construction.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(success ? 3.5 : 6) };
            _timer.Tick += (s, e) => StartClose();
            MouseLeftButtonDown += (s, e) => StartClose();
            // Positioning waits for Loaded because ActualWidth and ActualHeight are only known
            // after SizeToContent has measured the content.
            Loaded += (s, e) =>
            {
                PositionNearBottom();
                _timer.Start();
            };
            // Removing itself on Closed keeps a closed toast from adding height to the stacking of
            // later toasts.
            Closed += (s, e) =>
            {
                _timer.Stop();
                Active.Remove(this);
            };
        }

        // يعرض الإشعار بمحاذاة النافذة المالكة (أو الشاشة في حال تعذر ذلك).
        internal static void ShowToast(object owner, string message, bool success)
        {
            System.Windows.Forms.IWin32Window ownerWin = DaqiqDialogs.ResolveOwner(owner);
            // When ResolveOwner yields null, the toast has no owner and is placed on the screen
            // under the cursor.
            IntPtr handle = ownerWin != null ? ownerWin.Handle : IntPtr.Zero;

            ToastWindow toast = new ToastWindow(handle, message, success);
            if (handle != IntPtr.Zero)
            {
                // Setting the Win32 owner before Show keeps the toast above its owner without
                // making it topmost on the whole desktop.
                new WindowInteropHelper(toast).Owner = handle;
            }
            else
            {
                toast.Topmost = true;
            }
            // Added before Show, so at Loaded the list already holds this toast;
            // PositionNearBottom skips it by reference.
            Active.Add(toast);
            toast.Show();
        }

        private void PositionNearBottom()
        {
            double scale = DaqiqStartupStage.DpiScale();
            Rect target = ResolveTargetWindowRect(scale);
            double stackedOffset = 0;
            // Each other toast of the same owner lifts this one by its height minus 8; toasts not
            // yet laid out (ActualHeight 0) add nothing. Example: two earlier 70-high toasts give
            // 62 + 62 = 124.
            foreach (ToastWindow other in Active)
            {
                if (!ReferenceEquals(other, this) && other._ownerHandle == _ownerHandle)
                {
                    stackedOffset += other.ActualHeight > 0 ? other.ActualHeight - 8 : 0;
                }
            }

            // 260 by 70 is used only while no layout size is known yet.
            double winWidth = ActualWidth > 0 ? ActualWidth : 260;
            double winHeight = ActualHeight > 0 ? ActualHeight : 70;

            Left = Math.Max(target.Left, target.Left + 10);
            // Never above the target's top. Example: bottom 800, height 70, offset 124 gives Top
            // 596.
            Top = Math.Max(target.Top,
                target.Bottom - winHeight - 10 - stackedOffset);

            // التأكد من أن الإشعار لا يتجاوز يمين النافذة المالكة
            if (Left + winWidth > target.Right)
            {
                // A toast too wide for the space is shifted left to end at the right edge, but not
                // past the left edge.
                Left = Math.Max(target.Left, target.Right - winWidth);
            }
        }

        // يرجع مستطيل النافذة المالكة (أو منطقة عمل الشاشة) بوحدات DIPs.
        private Rect ResolveTargetWindowRect(double scale)
        {
            System.Drawing.Rectangle area;
            if (_ownerHandle != IntPtr.Zero)
            {
                System.Windows.Forms.Control control = System.Windows.Forms.Control.FromHandle(_ownerHandle);
                if (control != null)
                {
                    // للنوافذ النموذجية (Form) نستخدم RectangleToScreen → إحداثيات بكسل فيزيائية.
                    System.Windows.Forms.Control target = control as System.Windows.Forms.Form ?? control.FindForm() ?? control;
                    System.Drawing.Rectangle screen = target.RectangleToScreen(target.ClientRectangle);
                    // An empty rectangle falls through to the WPF and screen checks.
                    if (screen.Width > 0 && screen.Height > 0)
                    {
                        // Screen pixels are divided by scale to give DIPs.
                        return new Rect(screen.Left / scale, screen.Top / scale, screen.Width / scale, screen.Height / scale);
                    }
                }

                HwndSource source = HwndSource.FromHwnd(_ownerHandle);
                Window wpf = source != null ? source.RootVisual as Window : null;
                if (wpf != null && wpf.ActualWidth > 0 && wpf.ActualHeight > 0)
                {
                    // A maximized WPF owner is matched to the working area of its screen,
                    // converted from pixels to DIPs.
                    if (wpf.WindowState == WindowState.Maximized)
                    {
                        System.Drawing.Rectangle work = System.Windows.Forms.Screen.FromHandle(_ownerHandle).WorkingArea;
                        return new Rect(work.Left / scale, work.Top / scale, work.Width / scale, work.Height / scale);
                    }
                    // نافذة WPF: إحداثياتها بالـDIPs مباشرة.
                    return new Rect(wpf.Left, wpf.Top, wpf.ActualWidth, wpf.ActualHeight);
                }
            }

            // With no usable owner rectangle, the working area of the screen under the cursor is
            // used, or the primary screen's if reading the cursor throws Win32Exception.
            try
            {
                area = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                area = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            }
            return new Rect(area.Left / scale, area.Top / scale, area.Width / scale, area.Height / scale);
        }

        private void StartClose()
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            // Stopping the timer here keeps it from ticking again during the 220 ms fade.
            _timer.Stop();

            // The window closes only when this animation completes.
            DoubleAnimation fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            fadeOut.Completed += (s, e) =>
            {
                try
                {
                    Close();
                }
                catch (InvalidOperationException)
                {
                    // النافذة أُغلقت بالفعل.
                }
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }
    }
}
