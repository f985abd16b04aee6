/*
 * Shows a full-screen, right-to-left overlay while the database connection is lost and keeps it up
 * until a probe succeeds or the user confirms exit. The WinForms form hosts a WPF tree built once
 * in BuildUi, and its fields are the handles that later steps update. On Shown, the elapsed-time
 * pill starts, a background network diagnosis runs, and RunRetryLoopAsync calls TryReconnectAsync
 * with growing delays; the Retry and Settings buttons call the same method, and a one-permit
 * semaphore lets only one attempt run at a time. A single cancellation source, cancelled on
 * closing or disposal, stops delays, the probe and late UI updates. Success shows a restored
 * state, waits briefly and closes with OK, while a confirmed exit closes with Abort.
 */
using RalveDor.AppClasses.Sync;
using RalveDor.AppForms.ConectionSetting;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppForms.Splash
{
    /// <summary>
    /// نافذة الاتصال المفقود ("جاري إعادة الاتصال").
    /// <para>
    /// تغطي النافذة الرئيسية بالكامل عندما يفقد البرنامج اتصاله بقاعدة البيانات،
    /// ولا تُغلق إلا عند نجاح إعادة الاتصال أو عند الخروج المتعمّد.
    /// </para>
    /// <para>
    /// تستخدم <see cref="MelroliaConnectionSupervisor"/> لفحص الاتصال، وتعيد المحاولة
    /// تلقائيًا بفواصل متزايدة — محاولة واحدة في كل مرة. بعد النجاح: عبارة
    /// "تم استعادة الاتصال" لمدة وجيزة ثم الإغلاق.
    /// </para>
    /// </summary>
    public sealed class FrmDatabaseReconnect : Form
    {
        /// <summary>
        /// Built once and shared by all instances. FromArgb takes alpha first, so an alpha of 46
        /// out of 255 makes this a translucent tint that replaces the glass fill behind the icon
        /// once the connection returns.
        /// </summary>
        private static readonly System.Windows.Media.Brush RestoredFill =
            MelroliaStartupStage.Frozen(System.Windows.Media.Color.FromArgb(46, 74, 222, 128));

        /// <summary>
        /// Single cancellation source for the whole window. Its token stops the retry delays, the
        /// probe and the post-success pause, and its flag is checked before touching controls or
        /// posting the network hint. It is cancelled in OnFormClosing and in Dispose.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cts =
            new System.Threading.CancellationTokenSource();

        /// <summary>
        /// Handles kept from BuildUi so the attempt logic, the network hint and ShowRestored can
        /// change text, visibility and colours without searching the WPF tree. They are all
        /// assigned in the constructor through BuildUi.
        /// </summary>
        private System.Windows.Controls.TextBlock _statusText;
        private System.Windows.Controls.TextBlock _attemptText;
        private System.Windows.Controls.TextBlock _networkHintText;
        private System.Windows.FrameworkElement _spinner;
        private System.Windows.Controls.Button _retryButton;
        private System.Windows.Controls.Border _iconHost;
        private System.Windows.UIElement _plugIcon;
        private System.Windows.UIElement _okIcon;
        private System.Windows.UIElement _guidance;
        private System.Windows.UIElement _networkHint;
        private System.Windows.UIElement _buttons;
        private System.Windows.Shapes.Ellipse _pillDot;
        private System.Windows.Controls.TextBlock _pillText;
        /// <summary>
        /// Ticks once a second on the WPF dispatcher to refresh the disconnected-for pill. It is
        /// started in OnShownAsync and stopped on success or when the window closes.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _elapsedTimer;
        /// <summary>
        /// Elapsed time is measured from when this form is constructed, not from when the
        /// connection actually dropped.
        /// </summary>
        private readonly DateTime _disconnectedAt = DateTime.Now;
        /// <summary>
        /// Set only right before a deliberate Close, either on success or after a confirmed exit.
        /// While it is false, OnFormClosing cancels user-initiated closes.
        /// </summary>
        private bool _closingAllowed;
        /// <summary>
        /// Counts every attempt that got past the gate, whether automatic, from Retry or after
        /// Settings, and is shown as the attempt number.
        /// </summary>
        private int _attemptNumber;
        /// <summary>
        /// True while a DescribeConnectionProblem run is outstanding, so a second run is not
        /// started. It is volatile because it is set on the UI thread and may be cleared on a
        /// thread-pool thread in PostNetworkHint.
        /// </summary>
        private volatile bool _networkHintBusy;
        /// <summary>
        /// Together with _pendingAttemptFault, this keeps only the first unexpected exception
        /// thrown by an attempt. That exception is logged once a later probe succeeds, and the flag
        /// is reset at that point.
        /// </summary>
        private bool _attemptFaultReported;
        private Exception _pendingAttemptFault;
        /// <summary>
        /// Holds one permit. TryReconnectAsync takes it with a zero timeout, so an overlapping
        /// request returns false at once instead of queueing behind the running attempt.
        /// </summary>
        private readonly SemaphoreSlim _attemptGate = new SemaphoreSlim(1, 1);

        public FrmDatabaseReconnect()
        {
            // Window chrome is stripped (no control box, minimize or maximize, no taskbar entry)
            // so the system offers no way out besides the overlay's own buttons. The form is sized
            // to the full screen before the owner-based adjustment in OnLoad.
            Text = Localization2.UiStrings.ReconnectWindowTitle();
            ShowInTaskbar = false;
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            RightToLeft = RightToLeft.Yes;
            BackColor = MelroliaStartupStage.NavyDrawing;
            MelroliaStartupStage.PlaceFullScreen(this);

            // The whole visual is WPF, hosted in one docked ElementHost. BuildUi runs here, so
            // every field handle exists before any event handler can fire.
            Controls.Add(new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                BackColor = MelroliaStartupStage.NavyDrawing,
                Child = BuildUi(),
            });

            // The retry loop starts only once the window is on screen, so the first attempt's
            // status changes are visible.
            Shown += OnShownAsync;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // تغطي النافذة الرئيسية بالكامل (لا تفرض حجمها الخاص).
            if (Owner != null && WindowState == FormWindowState.Normal)
            {
                // Screen.FromControl picks the monitor that holds most of the owner, so on several
                // monitors the overlay lands over the main window rather than the primary screen.
                // A maximized form is left as it is.
                Bounds = Screen.FromControl(Owner).Bounds;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A programmatic Close also passes through this guard, which is why the success and
            // exit paths set _closingAllowed first. Other close reasons, such as a Windows
            // shutdown, pass without the flag.
            if (!_closingAllowed && e.CloseReason == CloseReason.UserClosing)
            {
                // لا خروج عن طريق أزرار النظام قبل النجاح.
                e.Cancel = true;
                return;
            }
            // Stopping the timer and cancelling the token end the retry loop's delay with
            // OperationCanceledException. The loop and any pending attempt then return quietly
            // instead of updating a closed window.
            _elapsedTimer?.Stop();
            _cts.Cancel();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling here as well stops pending delays and probes when the form is
                // disposed without having gone through a close.
                _cts.Cancel();
            }
            base.Dispose(disposing);
        }

        private System.Windows.FrameworkElement BuildUi()
        {
            // محتوى مرجعي فوق العرض: القياسات لم تتغير. لا توسيع للنص الممدود.
            System.Windows.Controls.StackPanel refPanel = new System.Windows.Controls.StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // أيقونة الفحص (تسبقها دائمًا بنفس البنية الداخلية).
            System.Windows.Controls.Grid iconGrid = new System.Windows.Controls.Grid
            {
                Width = 96,
                Height = 96,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            // Both icons sit in the same grid cell and only their Visibility changes. The check
            // icon starts collapsed, and ShowRestored swaps the two.
            _plugIcon = BuildIcon(Localization2.UiStrings.PlugIconGeometry(),
                System.Windows.Media.Brushes.White);
            // يوم النجاح تتحول القبس إلى صح داخل نفس البنية الممتدة (بلا ومضة إعادة بناء).
            _okIcon = BuildIcon(Localization2.UiStrings.CheckIconGeometry(), MelroliaStartupStage.OkText);
            _okIcon.Visibility = System.Windows.Visibility.Collapsed;
            System.Windows.Controls.Grid iconMorph = new System.Windows.Controls.Grid { };
            iconMorph.Children.Add(_plugIcon);
            iconMorph.Children.Add(_okIcon);
            _iconHost = new System.Windows.Controls.Border
            {
                Width = 80,
                Height = 80,
                CornerRadius = new System.Windows.CornerRadius(40),
                Background = MelroliaStartupStage.GlassFill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = iconMorph,
            };
            iconGrid.Children.Add(_iconHost);
            // The 96-unit spinner ring shares the 96×96 grid with the 80-unit icon disc, so it
            // circles the disc with an 8-unit gap on each side. It is shown only while a probe
            // runs.
            _spinner = MelroliaStartupStage.Spinner(96, 3,
                System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.White);
            _spinner.Visibility = System.Windows.Visibility.Collapsed;
            iconGrid.Children.Add(_spinner);
            refPanel.Children.Add(iconGrid);

            // متن التعليمات بحسب وضع المزامنة الحي.
            string headline = Localization2.UiStrings.ReconnectHeadline();
            string subline = Localization2.UiStrings.ReconnectSubline();
            string check1 = Localization2.UiStrings.ReconnectCheckServer();
            string check2 = Localization2.UiStrings.ReconnectCheckNetwork();
            string check3 = Localization2.UiStrings.ReconnectCheckRestart();
            // DirectOnline takes the online texts. Otherwise, a non-loopback primary connection or
            // MultiPcLanOffline takes the LAN texts, and only a loopback primary in another mode
            // takes the local texts. The third check line always stays the restart hint, and the
            // local case also keeps the generic first two lines.
            try
            {
                SystemSyncMode liveMode = MelroliaSyncSettings.CurrentSyncMode;
                bool primaryIsLoopback = MelroliaSyncSettings.IsPrimaryConnectionLocalLoopback;
                if (liveMode == SystemSyncMode.DirectOnline)
                {
                    headline = Localization2.UiStrings.OnlineHeadline();
                    subline = Localization2.UiStrings.OnlineSubline();
                    check1 = Localization2.UiStrings.OnlineCheckInternet();
                    check2 = Localization2.UiStrings.OnlineCheckServer();
                }
                else if (!primaryIsLoopback || liveMode == SystemSyncMode.MultiPcLanOffline)
                {
                    headline = Localization2.UiStrings.LanHeadline();
                    subline = Localization2.UiStrings.LanSubline();
                    check1 = Localization2.UiStrings.LanCheckServerPc();
                    check2 = Localization2.UiStrings.LanCheckCable();
                }
                else
                {
                    headline = Localization2.UiStrings.LocalHeadline();
                    subline = Localization2.UiStrings.LocalSubline();
                }
            }
            catch
            {
                // الثابت العربي يبقى قائمًا عند تعذر قراءة الإعدادات.
            }

            refPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = headline,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 28,
                FontWeight = System.Windows.FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 18, 0, 0)
            });
            refPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = subline,
                Foreground = MelroliaStartupStage.TextSoft,
                FontSize = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 620
            });

            _statusText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.ReconnectingStatus(),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 640,
                Margin = new System.Windows.Thickness(0, 20, 0, 0)
            };
            refPanel.Children.Add(_statusText);

            // Shows the attempt number during a probe and the countdown to the next automatic
            // attempt between probes.
            _attemptText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.AttemptPending(),
                Foreground = MelroliaStartupStage.TextFaint,
                FontSize = 12.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 640,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            };
            refPanel.Children.Add(_attemptText);

            // وصفة التعليمات بحسب الوضع.
            System.Windows.Controls.StackPanel list = new System.Windows.Controls.StackPanel();
            list.Children.Add(BuildCheckRow(check1));
            list.Children.Add(BuildCheckRow(check2));
            list.Children.Add(BuildCheckRow(check3));
            // Kept as a field so ShowRestored can collapse the instructions once the connection
            // returns.
            _guidance = new System.Windows.Controls.Border
            {
                Width = 560,
                Margin = new System.Windows.Thickness(0, 18, 0, 0),
                Padding = new System.Windows.Thickness(18, 10, 18, 10),
                CornerRadius = new System.Windows.CornerRadius(12),
                Background = MelroliaStartupStage.PanelFill,
                BorderBrush = MelroliaStartupStage.GlassLine,
                BorderThickness = new System.Windows.Thickness(1),
                Child = list,
            };
            refPanel.Children.Add(_guidance);

            // سطر علّة الشبكة وسطر الإجراء — يتحدّثان من مسار التشغيل.
            _networkHintText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.NetworkHintChecking(),
                Foreground = MelroliaStartupStage.WarnText,
                FontSize = 12.5,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            // The hint text starts as NetworkHintChecking. PostNetworkHint replaces it with the
            // DescribeConnectionProblem result after the first diagnosis and after each failed
            // probe.
            _networkHint = new System.Windows.Controls.Border
            {
                MaxWidth = 620,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 10, 0, 0),
                Padding = new System.Windows.Thickness(12, 4, 12, 4),
                CornerRadius = new System.Windows.CornerRadius(8),
                Background = MelroliaStartupStage.WarnFill,
                Child = _networkHintText,
            };
            refPanel.Children.Add(_networkHint);

            System.Windows.Controls.StackPanel buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 18, 0, 0)
            };
            // Each attempt disables this button, and its finally block re-enables it unless the
            // window is closing. A click during a running attempt would return false at the gate
            // anyway.
            _retryButton = MelroliaStartupStage.LightButton(Localization2.UiStrings.RetryText());
            _retryButton.Click += RetryButton_Click;
            buttons.Children.Add(_retryButton);
            // زر الإعدادات بحسب صلاحية المستخدم.
            if (Auth.CurrentUser == null
                || (PermissionService.For(Localization2.UiStrings.DbSettingsPermissionKey())?.CanView ?? false)
                || (PermissionService.For(Localization2.UiStrings.DbSettingsPermissionKeyAlt())?.CanView ?? false))
            {
                // Reached when no user is signed in, or when either database-settings permission
                // key grants CanView. A null result from PermissionService.For counts as no
                // permission.
                System.Windows.Controls.Button settingsButton =
                    MelroliaStartupStage.GlassButton(Localization2.UiStrings.SettingsText());
                settingsButton.Margin = new System.Windows.Thickness(8, 0, 0, 0);
                settingsButton.Click += SettingsButton_Click;
                buttons.Children.Add(settingsButton);
            }
            // Exit is always offered, but ExitButton_Click still asks for confirmation before
            // closing.
            System.Windows.Controls.Button exitButton =
                MelroliaStartupStage.TextButton(Localization2.UiStrings.ExitText(), MelroliaStartupStage.ErrorText);
            exitButton.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            exitButton.Click += ExitButton_Click;
            buttons.Children.Add(exitButton);
            _buttons = buttons;
            refPanel.Children.Add(buttons);

            System.Windows.Controls.StackPanel pillInner = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            _pillDot = new System.Windows.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = MelroliaStartupStage.DotBad,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            pillInner.Children.Add(_pillDot);
            _pillText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.DisconnectedPill(),
                Foreground = MelroliaStartupStage.TextSoft,
                FontSize = 12.5,
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            pillInner.Children.Add(_pillText);

            // Created here but started only in OnShownAsync, so the counter does not run while the
            // form is built but not yet shown.
            _elapsedTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _elapsedTimer.Tick += ElapsedTimer_Tick;

            // DownOnly lets the Viewbox shrink the whole panel uniformly on small screens while
            // keeping its reference sizes on larger ones. The status pill is passed to Compose
            // separately, outside the scaled panel.
            return MelroliaStartupStage.Compose(new System.Windows.Controls.Viewbox
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
                Child = refPanel
            }, MelroliaStartupStage.Pill(pillInner), null);
        }

        private static System.Windows.UIElement BuildIcon(string geometryData, System.Windows.Media.Brush stroke)
        {
            // The geometry is drawn on a 24×24 canvas and scaled by a 36×36 Viewbox, a factor of
            // 1.5, so the 1.8 stroke renders about 2.7 units wide. Round caps and joins keep the
            // line ends soft at that size.
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(geometryData),
                Stroke = stroke,
                StrokeThickness = 1.8,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round
            };
            System.Windows.Controls.Canvas canvas = new System.Windows.Controls.Canvas
            {
                Width = 24,
                Height = 24,
                // المسارات مصممة لـ24×24؛ لا RTL فيها.
                FlowDirection = System.Windows.FlowDirection.LeftToRight
            };
            canvas.Children.Add(path);
            return new System.Windows.Controls.Viewbox
            {
                Width = 36,
                Height = 36,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = canvas
            };
        }

        private static System.Windows.UIElement BuildCheckRow(string text)
        {
            // An Auto column holds the bullet and a star column takes the rest of the width, so
            // long instructions wrap inside the guidance box while the bullet stays in place.
            System.Windows.Controls.Grid row = new System.Windows.Controls.Grid
            {
                Margin = new System.Windows.Thickness(0, 2, 0, 2)
            };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            // Top alignment with a 9-unit top margin keeps the 6-unit dot beside the first line of
            // a wrapped label instead of centring it on the whole block.
            System.Windows.Shapes.Ellipse bullet = new System.Windows.Shapes.Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = MelroliaStartupStage.TextFaint,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(0, 9, 10, 0)
            };
            System.Windows.Controls.Grid.SetColumn(bullet, 0);
            row.Children.Add(bullet);
            System.Windows.Controls.TextBlock label = new System.Windows.Controls.TextBlock
            {
                Text = text,
                Foreground = MelroliaStartupStage.TextSoft,
                FontSize = 13,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            System.Windows.Controls.Grid.SetColumn(label, 1);
            row.Children.Add(label);
            return row;
        }

        private static string FormatElapsed(TimeSpan span)
        {
            // TotalMinutes is truncated rather than using Minutes, so minutes keep counting past
            // an hour. A span of 1 h 3 min 7 s gives 63 minutes and 7 seconds, with the seconds
            // written using the TwoDigitFormat pattern.
            int minutes = (int)span.TotalMinutes;
            return minutes.ToString() + Localization2.UiStrings.ColonSuffix() + span.Seconds.ToString(Localization2.UiStrings.TwoDigitFormat());
        }

        private async Task RunRetryLoopAsync()
        {
            // فواصل متزايدة بين المحاولات التلقائية (بالثواني).
            int[] delays = { 2, 5, 10, 15 };
            // Delays follow the table and then stay at its last entry. Failed attempts 1, 2 and 3
            // wait 2, 5 and 10 seconds, and every later one waits 15. An attempt refused by the
            // gate because a manual retry is running also counts as a failure and moves the index
            // on.
            int delayIndex = 0;
            while (!_cts.IsCancellationRequested)
            {
                // A true result means the form is already closing after success, so the loop ends
                // without scheduling another attempt.
                if (await TryReconnectAsync())
                {
                    return;
                }
                int seconds = delays[Math.Min(delayIndex, delays.Length - 1)];
                delayIndex++;
                // The countdown replaces the attempt number shown during the probe. It is written
                // once and does not tick down while the delay runs.
                _attemptText.Text = Localization2.UiStrings.NextAttemptInPrefix() + seconds.ToString() + Localization2.UiStrings.SecondsSuffix();
                try
                {
                    // Cancelling the token, by closing or disposing, ends the wait early, and the
                    // loop returns without another attempt.
                    await Task.Delay(TimeSpan.FromSeconds(seconds), _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private async Task<bool> TryReconnectAsync()
        {
            // محاولة واحدة في كل مرة.
            if (!await _attemptGate.WaitAsync(0))
            {
                // Returning false here lets the caller treat a busy gate like a failed attempt
                // without waiting.
                return false;
            }
            try
            {
                // The supervisor is told an attempt is in progress before the UI switches to its
                // busy look. The attempt number grows only for attempts that got the permit.
                MelroliaConnectionSupervisor.SetStateReconnecting();
                _attemptNumber++;
                _retryButton.IsEnabled = false;
                _spinner.Visibility = System.Windows.Visibility.Visible;
                _statusText.Text = Localization2.UiStrings.ReconnectingStatus();
                _statusText.Foreground = System.Windows.Media.Brushes.White;
                _attemptText.Text = Localization2.UiStrings.AttemptNumberPrefix() + _attemptNumber.ToString();

                // The probe takes the window's token, so closing the form mid-probe surfaces as
                // OperationCanceledException, which is caught below and returned as a plain false.
                MelroliaConnectionProbeResult result = await MelroliaConnectionSupervisor.ProbeConnectionAsync(_cts.Token);
                if (!result.IsConnected)
                {
                    _spinner.Visibility = System.Windows.Visibility.Collapsed;
                    // The supervisor's message is shown in the error colour with the retry hint
                    // appended, and a fresh network diagnosis is requested. RefreshNetworkHint
                    // skips the request if a diagnosis is still running.
                    _statusText.Text = result.UserMessage + Localization2.UiStrings.RetryHintSuffix();
                    _statusText.Foreground = MelroliaStartupStage.ErrorText;
                    RefreshNetworkHint();
                    return false;
                }

                // On success the supervisor is marked connected first. Then the first exception
                // kept from earlier failed attempts is logged and cleared, so a later outage
                // starts with an empty first-fault slot.
                MelroliaConnectionSupervisor.MarkConnectedAfterPoolReset();
                Exception fault = _pendingAttemptFault;
                _pendingAttemptFault = null;
                if (fault != null)
                {
                    MelroliaErrorHandling.TryLogException(fault, MelroliaErrorCategory.Database,
                        Localization2.UiStrings.ReconnectAttemptOperation(), Localization2.UiStrings.ReconnectSource(), null,
                        Localization2.UiStrings.ReconnectAttemptLogMessage(), null, null, null, MelroliaErrorSeverity.Error);
                }
                _attemptFaultReported = false;
                ShowRestored();
                // The 1400 ms pause keeps the restored state on screen before closing. If the
                // window is closed meanwhile, the delay throws OperationCanceledException and the
                // attempt returns false.
                await Task.Delay(1400, _cts.Token);
                // Setting the flag before Close lets the guard in OnFormClosing allow this close
                // through.
                _closingAllowed = true;
                DialogResult = DialogResult.OK;
                Close();
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // يُسجَّل أول خطأ فقط، عند نجاح الاتصال لاحقًا.
                if (!_attemptFaultReported)
                {
                    _attemptFaultReported = true;
                    _pendingAttemptFault = ex;
                }
                // Each unexpected failure still shows the generic failed-attempt text, even though
                // only the first exception is kept, but only while the window is not closing.
                if (!_cts.IsCancellationRequested && _statusText != null)
                {
                    _spinner.Visibility = System.Windows.Visibility.Collapsed;
                    _statusText.Text = Localization2.UiStrings.AttemptFailedStatus();
                    _statusText.Foreground = MelroliaStartupStage.ErrorText;
                }
                return false;
            }
            finally
            {
                // The Retry button is re-enabled only while the window stays open, so after a
                // successful close it remains disabled. The permit is released on every path that
                // acquired it: success, failure and cancellation.
                if (!_cts.IsCancellationRequested && _retryButton != null)
                {
                    _retryButton.IsEnabled = true;
                }
                _attemptGate.Release();
            }
        }

        private void RefreshNetworkHint()
        {
            // At most one diagnosis runs at a time, and none is started once the window is
            // closing.
            if (_networkHintBusy || _cts.IsCancellationRequested)
            {
                return;
            }
            _networkHintBusy = true;
            // DescribeConnectionProblem runs on a thread-pool thread, and its continuation runs on
            // the default scheduler, so PostNetworkHint must marshal the result back with
            // BeginInvoke. With CancellationToken.None and no options, the continuation runs
            // whatever the task's outcome, so the busy flag is always cleared.
            Task.Run(() => MelroliaConnectionSupervisor.DescribeConnectionProblem())
                .ContinueWith(OnNetworkHintCompleted, CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default);
        }

        private void PostNetworkHint(string text)
        {
            try
            {
                // Every early exit clears the busy flag; otherwise no later diagnosis could ever
                // start.
                if (_cts.IsCancellationRequested || IsDisposed || !IsHandleCreated)
                {
                    _networkHintBusy = false;
                    return;
                }
                // BeginInvoke queues the update on the form's UI thread, which also owns the
                // hosted WPF controls. The flag is cleared there in the finally block, after the
                // text is set.
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (!_cts.IsCancellationRequested && _networkHintText != null)
                        {
                            _networkHintText.Text = text;
                        }
                    }
                    finally
                    {
                        _networkHintBusy = false;
                    }
                }));
            }
            catch (ObjectDisposedException)
            {
                // The handle can be destroyed between the check above and BeginInvoke. These
                // catches cover that gap and still clear the flag.
                _networkHintBusy = false;
            }
            catch (InvalidOperationException)
            {
                _networkHintBusy = false;
            }
        }

        private void ShowRestored()
        {
            // Switches the overlay to its success look. The check icon replaces the plug on the
            // tinted disc, and the instructions, network hint and buttons are hidden so nothing
            // can be clicked during the closing pause. The pill timer is stopped, so the elapsed
            // count freezes.
            _spinner.Visibility = System.Windows.Visibility.Collapsed;
            _plugIcon.Visibility = System.Windows.Visibility.Collapsed;
            _okIcon.Visibility = System.Windows.Visibility.Visible;
            _iconHost.Background = RestoredFill;
            _statusText.Text = Localization2.UiStrings.ConnectionRestored();
            _statusText.Foreground = MelroliaStartupStage.OkText;
            _attemptText.Text = Localization2.UiStrings.ReturningToApp();
            _guidance.Visibility = System.Windows.Visibility.Collapsed;
            _networkHint.Visibility = System.Windows.Visibility.Collapsed;
            _buttons.Visibility = System.Windows.Visibility.Collapsed;
            _elapsedTimer.Stop();
            _pillDot.Fill = MelroliaStartupStage.DotOk;
            _pillText.Text = Localization2.UiStrings.ConnectedPill();
        }

        private async Task RunGuardedAsync(Func<Task> operation)
        {
            try
            {
                // Wraps the work behind async void handlers so its exceptions do not escape to the
                // UI thread's synchronization context. Cancellation is ignored; any other
                // exception is logged in the UI category and, while the window is open, replaces
                // the status text.
                await operation();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    Localization2.UiStrings.ReconnectUiOperation(), Localization2.UiStrings.ReconnectSource(), null,
                    Localization2.UiStrings.ReconnectUiLogMessage(), null, null, null, MelroliaErrorSeverity.Error);
                if (!_cts.IsCancellationRequested && _statusText != null)
                {
                    _statusText.Text = Localization2.UiStrings.UnexpectedErrorStatus();
                }
            }
        }

        private async void OnShownAsync(object sender, EventArgs e)
        {
            // The timer and the first network diagnosis start together. The retry loop is awaited
            // through RunGuardedAsync, and its first attempt runs immediately with no initial
            // delay.
            _elapsedTimer.Start();
            RefreshNetworkHint();
            await RunGuardedAsync(RunRetryLoopAsync);
        }

        private async void RetryButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A manual retry shares the gate with the automatic loop, so clicking during a running
            // attempt does nothing. A successful manual retry closes the form, and the loop's
            // pending delay then ends by cancellation.
            await RunGuardedAsync(RetryOnceAsync);
        }

        private async Task RetryOnceAsync()
        {
            await TryReconnectAsync();
        }

        private async void SettingsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The settings dialog is shown modally over this window, with true passed to its
            // constructor. After it closes, one attempt runs at once, so changed connection
            // settings are tried without waiting for the loop's delay.
            using (FrmDbSettings settings = new FrmDbSettings(true))
            {
                settings.ShowDialog(this);
            }
            await RunGuardedAsync(RetryAfterSettingsAsync);
        }

        private async Task RetryAfterSettingsAsync()
        {
            await TryReconnectAsync();
        }

        private void ExitButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The confirmation defaults to the second button, No, and uses right-aligned,
            // right-to-left reading. Any answer other than Yes leaves the overlay up.
            if (MessageBox.Show(this, Localization2.UiStrings.ConfirmExitMessage(), Localization2.UiStrings.ConfirmExitTitle(),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != DialogResult.Yes)
            {
                return;
            }
            _closingAllowed = true;
            // Abort distinguishes a confirmed exit from the OK result set after a successful
            // reconnect.
            DialogResult = DialogResult.Abort;
            Close();
        }

        private void ElapsedTimer_Tick(object sender, EventArgs e)
        {
            // Runs on the dispatcher thread, so it can write the pill directly. For example, 125
            // seconds after construction, FormatElapsed receives a span of 2 minutes and 5
            // seconds.
            _pillText.Text = Localization2.UiStrings.DisconnectedForPrefix() + FormatElapsed(DateTime.Now - _disconnectedAt);
        }

        private void OnNetworkHintCompleted(Task<string> task)
        {
            // A faulted or cancelled diagnosis falls back to the unavailable text instead of
            // reading Result, which would rethrow the task's exception.
            string text = task.Status == TaskStatus.RanToCompletion
                ? task.Result
                : Localization2.UiStrings.NetworkHintUnavailable();
            PostNetworkHint(text);
        }
    }
}
