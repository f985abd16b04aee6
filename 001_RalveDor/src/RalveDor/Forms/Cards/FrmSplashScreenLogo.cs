/*
 * Startup splash form that shows progress and, when startup fails, a recovery card. Its main
 * layout is WPF, hosted in an ElementHost, with the WinForms designer layout as a fallback. The
 * constructor builds the WPF tree; if that throws, the designer panel is shown again and a 500 ms
 * timer animates dots on the native loading label instead. Callers push text through SetStatus and
 * ShowError, which marshal to the UI thread. They call ShowFailureAsync for a task that ends as
 * Retry, OpenSettings or Exit. In the WPF path ResolveFailure completes the single pending task;
 * without the host a modal MessageBox answers synchronously.
 */
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using DevExpress.XtraEditors;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WpfNative = RalveDor.AppForms.WpfNative;
using WpfGrid = System.Windows.Controls.Grid;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfVisibility = System.Windows.Visibility;

namespace RalveDor.Forms.Cards
{
    /// <summary>
    /// Splash form hosting the startup progress and recovery UI; the host subscribes to
    /// ExitRequested and awaits ShowFailureAsync to decide what startup does next.
    /// </summary>
    public class FrmSplashScreenLogo : XtraForm
    {
        /// <summary>
        /// Requested from the WPF bottom bar (Exit) while no failure choice is
        /// pending. The host decides how to shut the application down.
        /// </summary>
        public event Action ExitRequested;

        /// <summary>
        /// Created only on the native fallback path (no WPF host); null whenever no animation is
        /// running, which StopAnimation relies on.
        /// </summary>
        private System.Windows.Forms.Timer loadingTimer;
        /// <summary>
        /// Number of trailing dots drawn after currentStatus, cycling 0 to 3 on each timer tick.
        /// </summary>
        private int dotCount = 0;
        /// <summary>
        /// Status text with its trailing dots, ellipsis and spaces removed, so the timer can append
        /// its own 0 to 3 dots without doubling them.
        /// </summary>
        private string currentStatus = "جارٍ التحميل";
        private const string BaseText = "جارٍ التحميل";

        // ── WPF presentation (hybrid host; native labels stay as status API) ──
        private ElementHost _splashWpfHost;
        /// <summary>
        /// Holds the spinner and status line; collapsed while a failure card is visible and made
        /// visible again by ResolveFailure.
        /// </summary>
        private StackPanel _wpfProgress;
        /// <summary>
        /// Collapsed by SetWpfStatus when an error is shown, so a static error message is not
        /// paired with a running spinner.
        /// </summary>
        private FrameworkElement _wpfSpinner;
        private TextBlock _wpfSplashStatus;
        private Border _wpfFailure, _wpfFailureIcon, _wpfDetailsHost;
        private TextBlock _wpfFailureGlyph, _wpfFailureTitle, _wpfFailureMessage, _wpfFailureAuto;
        private WpfTextBox _wpfFailureDetails;
        private System.Windows.Controls.Button _wpfRetry, _wpfSettings, _wpfDetailsToggle;
        /// <summary>
        /// Static frozen brush shared by every instance for the severe badge background; freezing
        /// lets it be reused across WPF elements without change tracking.
        /// </summary>
        private static readonly System.Windows.Media.Brush SevereFill = WpfNative.DaqiqStartupStage.Frozen(
            System.Windows.Media.Color.FromArgb(48, 248, 113, 113));
        /// <summary>
        /// Non-null exactly while a WPF failure card is waiting for an answer; ResolveFailure takes
        /// and clears it before completing, so each task is completed at most once by this form.
        /// </summary>
        private TaskCompletionSource<StartupFailureChoice> _failureChoice;
        /// <summary>
        /// Live countdown timer, or null when no auto-retry is running; StopAutoRetryTimer and
        /// ToggleFailureDetails use the null check to tell whether a countdown is active.
        /// </summary>
        private DispatcherTimer _autoRetryTimer;
        /// <summary>
        /// Seconds left before an automatic Retry; decremented once per tick, and the choice
        /// resolves when it reaches zero.
        /// </summary>
        private int _autoRetryRemaining;

        // ── Designer controls ──
        private IContainer components;
        private Syncfusion.Windows.Forms.Tools.GradientPanel PnlMain;
        private Syncfusion.Windows.Forms.Tools.GradientPanel PnlImage;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        /// <summary>
        /// Public so callers can reach the native status label directly; SetStatus and ShowError
        /// also write it on both presentation paths.
        /// </summary>
        public System.Windows.Forms.Label LblLoading;
        private PanelControl panelControl1;
        public System.Windows.Forms.Label LblCopyRight;

        /// <summary>
        /// Builds the designer controls first because InitializeWpfPresentation hides PnlMain and
        /// inserts the host over them; the designer controls must already exist for that to work.
        /// </summary>
        public FrmSplashScreenLogo()
        {
            InitializeComponent();
            Text = ApplicationDefaults.AppName;
            ShowInTaskbar = true;

            // Apply the application icon to the form.
            RalveDor.Models.DaqiqAppIcon.Apply(this);
            LblCopyRight.Text = string.Format(ApplicationDefaults.Copyright, DateTime.Now);

            InitializeWpfPresentation();
            // A non-null host means the WPF tree was built and added; it is left null when
            // construction failed.
            if (_splashWpfHost != null)
            {
                // Prevent a native-control flash until the WPF host replaces the
                // designer surface.
                BackColor = WpfNative.DaqiqStartupStage.NavyDrawing;
                WpfNative.DaqiqStartupStage.PlaceFullScreen(this);
            }
            else
            {
                // Fallback path only: the dot animation runs on the native label because the WPF
                // spinner does not exist.
                StartAnimation();
            }
        }

        /// <summary>
        /// Starts a simple animation for the loading text.
        /// Using a Timer (UI Thread) to strictly avoid cross-thread operation exceptions with native controls.
        /// </summary>
        private void StartAnimation()
        {
            loadingTimer = new System.Windows.Forms.Timer();
            loadingTimer.Interval = 500; // Animate every 500ms
            loadingTimer.Tick += LoadingTimer_Tick;
            loadingTimer.Start();
        }

        /// <summary>
        /// Runs on the UI thread (WinForms timer). Example: with currentStatus "X", successive
        /// ticks show "X.", "X..", "X...", "X", then repeat.
        /// </summary>
        private void LoadingTimer_Tick(object sender, EventArgs e)
        {
            dotCount = (dotCount + 1) % 4; // Cycle 0, 1, 2, 3 dots
            if (LblLoading != null)
            {
                LblLoading.Text = currentStatus + new string('.', dotCount);
            }
        }

        /// <summary>
        /// Callable from any thread: a background caller is sent through Invoke, which blocks until
        /// the UI thread has applied the text.
        /// </summary>
        public void SetStatus(string text)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<string>(SetStatus), text);
                return;
            }

            // Blank or null input falls back to the default refreshing text. Otherwise the text is
            // trimmed, so a worker thread can send raw status lines.
            var normalized = string.IsNullOrWhiteSpace(text) ? ApplicationDefaults.StartupRefreshingData : text.Trim();
            // Trailing dots are stripped only for the native label. Example: "Loading..." stores
            // "Loading" here, while the WPF line below still shows "Loading...".
            currentStatus = normalized.TrimEnd('.', '…', ' ');
            // Restarting at zero dots makes the new text appear bare on the next tick, not
            // mid-cycle.
            dotCount = 0; // Reset animation count just in case

            if (LblLoading != null)
            {
                LblLoading.Text = currentStatus;
            }
            // Passes the untrimmed text to WPF, because the spinner there, not dot animation,
            // signals activity.
            SetWpfStatus(normalized, false);
        }

        /// <summary>
        /// Displays an error message and stops the animation.
        /// </summary>
        public void ShowError(string errorMessage)
        {
            // Same marshalling as SetStatus; the error state must be set on the UI thread because
            // it touches both native and WPF controls.
            if (InvokeRequired)
            {
                Invoke(new Action<string>(ShowError), errorMessage);
                return;
            }

            // The timer is disposed, not paused, so the error text is not overwritten by the next
            // tick; a later SetStatus does not restart it.
            StopAnimation();
            if (LblLoading != null)
            {
                LblLoading.Text = errorMessage;
                LblLoading.ForeColor = System.Drawing.Color.DarkGray; // Visual indication of error/static state
            }
            SetWpfStatus(errorMessage, true);
        }

        /// <summary>
        /// Startup recovery: the failure card replaces the progress bar and waits
        /// until the operator retries or exits. Falls back to a modal MessageBox
        /// when the WPF host is unavailable, so there is always a recovery path.
        /// </summary>
        public Task<StartupFailureChoice> ShowFailureAsync(StartupFailureView view)
        {
            // A null view is rejected before either path reads its fields.
            if (view == null) throw new ArgumentNullException(nameof(view));
            // With the WPF host the task stays pending until a button, the countdown, the
            // bottom-bar exit or form closing resolves it.
            if (_splashWpfHost != null) return ShowWpfFailureAsync(view);

            // Without the host the modal dialog blocks until answered, so the task returned is
            // already completed.
            return Task.FromResult(ShowModalFailure(view));
        }

        /// <summary>
        /// Maps the dialog buttons onto the three choices. Yes means Retry. No means OpenSettings
        /// only when settings are allowed. Any other answer, including Cancel or No without
        /// settings, means Exit.
        /// </summary>
        private StartupFailureChoice ShowModalFailure(StartupFailureView view)
        {
            // The closing instruction line mentions the settings action only when the view allows
            // it, matching whether a third button is offered.
            var action = view.AllowSettings ? "اضغط «إعادة المحاولة» أو «فتح الإعداد»." : "اضغط «إعادة المحاولة».";

            // Builds the body as message, then the details after a blank line when present, then
            // the instruction after another blank line; a null message becomes empty rather than
            // throwing.
            string center = (view.Message ?? string.Empty) +
                            (string.IsNullOrWhiteSpace(view.Details) ? string.Empty : Environment.NewLine + Environment.NewLine + view.Details) +
                            Environment.NewLine + Environment.NewLine + action;
            // Right-aligned RTL reading options lay the dialog out for right-to-left text. The
            // Error icon marks a severe view and Warning marks the rest. Button1 (Yes/Retry) is
            // the default.
            var result = System.Windows.Forms.MessageBox.Show(
                this,
                center,
                view.Title ?? ApplicationDefaults.StartupFailedTitle,
                view.AllowSettings ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo,
                view.Severe ? MessageBoxIcon.Error : MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1,
                System.Windows.Forms.MessageBoxOptions.RightAlign | System.Windows.Forms.MessageBoxOptions.RtlReading);

            // Yes = Retry; No = Open settings when permitted; otherwise Exit.
            if (result == DialogResult.Yes) return StartupFailureChoice.Retry;
            // Example: AllowSettings false gives a YesNo dialog, so No skips this line and falls
            // through to Exit.
            if (view.AllowSettings && result == DialogResult.No) return StartupFailureChoice.OpenSettings;
            return StartupFailureChoice.Exit;
        }

        /// <summary>
        /// Safe to call repeatedly: the null check and reset make a second call a no-op.
        /// </summary>
        private void StopAnimation()
        {
            if (loadingTimer != null)
            {
                loadingTimer.Stop();
                loadingTimer.Dispose();
                loadingTimer = null;
            }
        }

        // Ensure appropriate cleanup if form is destroyed abruptly
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stops the native animation so no tick fires against a closing form.
            StopAnimation();
            // Closing the splash without an explicit choice (host shutdown) means exit.
            ResolveFailure(StartupFailureChoice.Exit);
            // Any awaiter of ShowFailureAsync has already been completed with Exit (or nothing was
            // pending) before the base closing logic runs.
            base.OnFormClosing(e);
        }

        // ── WPF presentation (view-only; never touches the startup/DB flow) ──

        /// <summary>
        /// Overlays the WPF presentation over the native logo/copyright/title
        /// surface. The native panel is hidden and shown again if the WPF host
        /// cannot be created; the native loading label is still updated by SetStatus.
        /// </summary>
        private void InitializeWpfPresentation()
        {
            // PnlMain is hidden before the host is built, so the designer surface never shows
            // behind the WPF layout.
            try
            {
                if (PnlMain != null) PnlMain.Visible = false;

                // The host field is assigned only after BuildWpfRoot returns, so if building the
                // tree throws, the field stays null and the constructor takes the fallback path.
                _splashWpfHost = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    BackColor = WpfNative.DaqiqStartupStage.NavyDrawing,
                    Child = BuildWpfRoot()
                };
                // Docked to fill and brought to front so it covers any remaining native controls.
                Controls.Add(_splashWpfHost);
                _splashWpfHost.BringToFront();
            }
            catch (Exception)
            {
                // Undoes a partial setup: if the host was created but a later step threw, it is
                // removed and disposed so the native panel is the only visible surface.
                if (_splashWpfHost != null)
                {
                    try { Controls.Remove(_splashWpfHost); _splashWpfHost.Dispose(); }
                    catch (ObjectDisposedException) { }
                    _splashWpfHost = null;
                }
                // Restoring the designer panel keeps a visible splash whenever the WPF layer
                // cannot be shown.
                if (PnlMain != null) PnlMain.Visible = true;
            }
        }

        /// <summary>
        /// Navy layout: logo+wordmark, splash progress and the (hidden) failure
        /// card inside one Viewbox so they scale together and only shrink,
        /// plus the footer text and the bottom bar.
        /// </summary>
        private FrameworkElement BuildWpfRoot()
        {
            // Right-to-left flow mirrors the whole layout for RTL text, and layout rounding with
            // pixel snapping keeps edges crisp.
            var root = new WpfGrid
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            // Any wordmark TextBlock inherits the UI font family.
            root.SetValue(TextBlock.FontFamilyProperty, WpfNative.DaqiqStartupStage.UiFont);
            // The backdrop is added first, so it sits beneath every later child of the grid.
            root.Children.Add(WpfNative.DaqiqStartupStage.Backdrop());

            // Its margin is reset to zero further down, once the Viewbox margin takes over the
            // spacing.
            var content = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(24, 30, 24, 60)
            };
            // Vertical order inside the stack is: brand tile, application name, subtitle, progress
            // block, then the collapsed failure card.
            content.Children.Add(CreateBrandTile());
            content.Children.Add(new TextBlock
            {
                Text = ApplicationDefaults.AppName,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 32,
                FontWeight = System.Windows.FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 18, 0, 0)
            });
            content.Children.Add(new TextBlock
            {
                Text = ApplicationDefaults.SystemSubtitle,
                Foreground = WpfNative.DaqiqStartupStage.TextSoft,
                FontSize = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });

            // Initial loading state (hidden once a failure card is shown).
            _wpfProgress = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 40, 0, 0)
            };
            // Spinner of size 34 with stroke 3 (per the stage helper's parameters), in white on
            // the glass-line colour.
            _wpfSpinner = WpfNative.DaqiqStartupStage.Spinner(34, 3,
                WpfNative.DaqiqStartupStage.GlassLine, System.Windows.Media.Brushes.White);
            _wpfSpinner.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            _wpfProgress.Children.Add(_wpfSpinner);
            // Starts with the default refreshing text, so the screen is never blank before the
            // first SetStatus; MaxWidth 560 makes long status lines wrap.
            _wpfSplashStatus = new TextBlock
            {
                Text = ApplicationDefaults.StartupRefreshingData,
                Foreground = WpfNative.DaqiqStartupStage.TextSoft,
                FontSize = 14.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 560,
                Margin = new System.Windows.Thickness(0, 14, 0, 0)
            };
            // The spinner and status line share one panel, so hiding _wpfProgress removes both
            // when the failure card appears.
            _wpfProgress.Children.Add(_wpfSplashStatus);
            content.Children.Add(_wpfProgress);

            // Hidden until a failure is shown.
            _wpfFailure = CreateFailureCard();
            // Added to the same stack as the progress block, so the card occupies the same centred
            // position that progress held.
            content.Children.Add(_wpfFailure);

            // The logo/wordmark/progress/failure stack as ONE unit, centred and
            // scaled together. The Viewbox only shrinks the whole block to fit
            // a small form, keeping it clear of the footer.
            content.Margin = new System.Windows.Thickness(0);
            // Uniform stretch with DownOnly scales the stack only when the form is smaller than
            // its natural size and never enlarges it. The 72 bottom margin keeps it above the
            // footer text and bottom bar.
            root.Children.Add(new System.Windows.Controls.Viewbox
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
                Margin = new System.Windows.Thickness(24, 24, 24, 72),
                Child = content
            });
            // Footer line with the author name and the current year, placed at the bottom edge
            // outside the Viewbox so it never scales.
            root.Children.Add(new TextBlock
            {
                Text = ApplicationDefaults.AuthorName + " " + DateTime.Now.Year,
                Foreground = WpfNative.DaqiqStartupStage.TextFaint,
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new System.Windows.Thickness(28, 0, 0, 30)
            });
            // The bottom bar gets two callbacks: the first minimizes the splash and the second
            // routes Exit through RequestSplashExit, so a pending failure is resolved rather than
            // bypassed.
            root.Children.Add(WpfNative.DaqiqStartupStage.BottomBar(
                new Action(HideSplashWindow),
                new Action(RequestSplashExit),
                ApplicationDefaults.SplashExit));
            // The returned root becomes the ElementHost child; every field assigned above belongs
            // to this one tree.
            return root;
        }

        /// <summary>
        /// Logo tile: the application logo on a white rounded tile, or an
        /// orange badge with the system abbreviation when no logo is available.
        /// </summary>
        private UIElement CreateBrandTile()
        {
            // AppLogo may return null; that case decides both the padding and the tile content
            // below.
            var logo = WpfNative.DaqiqStartupStage.AppLogo();
            // 96x96 white rounded tile with a soft downward shadow (direction 270). Padding is 14
            // around a logo image and 18 around the fallback badge.
            var tile = new Border
            {
                Width = 96,
                Height = 96,
                CornerRadius = new System.Windows.CornerRadius(24),
                Background = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Padding = new System.Windows.Thickness(logo != null ? 14 : 18),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Color.FromRgb(3, 10, 40),
                    Opacity = 0.45,
                    BlurRadius = 40,
                    ShadowDepth = 14,
                    Direction = 270
                }
            };
            // With a logo, uniform stretch fits the image inside the padded tile without
            // distortion.
            if (logo != null)
            {
                tile.Child = new System.Windows.Controls.Image
                {
                    Source = logo,
                    Stretch = System.Windows.Media.Stretch.Uniform
                };
            }
            else
            {
                // No logo: an inner rounded orange badge shows the system abbreviation in bold
                // white.
                tile.Child = new Border
                {
                    CornerRadius = new System.Windows.CornerRadius(15),
                    Background = WpfNative.DaqiqStartupStage.BrandOrange,
                    Child = new TextBlock
                    {
                        Text = ApplicationDefaults.SystemAbbreviation,
                        Foreground = System.Windows.Media.Brushes.White,
                        FontSize = 34,
                        FontWeight = System.Windows.FontWeights.Bold,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    }
                };
            }

            // Either branch returns the same outer tile, so the layout around it does not depend
            // on whether a logo exists.
            return tile;
        }

        /// <summary>
        /// Builds the recovery card once, collapsed. ShowWpfFailureAsync later fills its texts,
        /// colours and button visibility for each failure, so the fields set here must exist before
        /// any failure is shown.
        /// </summary>
        private Border CreateFailureCard()
        {
            // Top-to-bottom order: badge, title, message, countdown line, action buttons, details
            // toggle, details box.
            var stack = new StackPanel();

            // Soft-tinted status badge (warning default, severe when raised).
            _wpfFailureGlyph = new TextBlock
            {
                FontFamily = WpfNative.DaqiqStartupStage.IconFont,
                FontSize = 19,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // 42x42 circle (radius 21) holding the glyph; its fill is chosen per failure between
            // the severe and warning brushes.
            _wpfFailureIcon = new Border
            {
                Width = 42,
                Height = 42,
                CornerRadius = new System.Windows.CornerRadius(21),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
                Child = _wpfFailureGlyph
            };
            stack.Children.Add(_wpfFailureIcon);

            _wpfFailureTitle = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 17,
                FontWeight = System.Windows.FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            stack.Children.Add(_wpfFailureTitle);

            _wpfFailureMessage = new TextBlock
            {
                Foreground = WpfNative.DaqiqStartupStage.TextSoft,
                FontSize = 13.5,
                LineHeight = 22,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            };
            stack.Children.Add(_wpfFailureMessage);

            // Collapsed until StartAutoRetry shows it for a positive countdown; it also carries
            // the paused-countdown note.
            _wpfFailureAuto = new TextBlock
            {
                Foreground = WpfNative.DaqiqStartupStage.TextFaint,
                FontSize = 12.5,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
                Visibility = WpfVisibility.Collapsed
            };
            stack.Children.Add(_wpfFailureAuto);

            var actions = new StackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 14, 0, 0)
            };
            // Retry is the primary light button; its label is replaced per failure depending on
            // whether a countdown runs.
            _wpfRetry = WpfNative.DaqiqStartupStage.LightButton(ApplicationDefaults.Retry);
            _wpfRetry.Click += WpfRetry_Click;
            actions.Children.Add(_wpfRetry);

            // Shown only when the view allows opening settings; ShowWpfFailureAsync toggles its
            // visibility.
            _wpfSettings = WpfNative.DaqiqStartupStage.GlassButton(ApplicationDefaults.OpenSetupAction);
            _wpfSettings.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            _wpfSettings.Click += WpfSettings_Click;
            actions.Children.Add(_wpfSettings);

            // Card-level exit resolves the pending choice directly, unlike the bottom-bar exit,
            // which also handles the case where nothing is pending.
            var exit = WpfNative.DaqiqStartupStage.TextButton(ApplicationDefaults.SplashExit, WpfNative.DaqiqStartupStage.TextSoft);
            exit.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            exit.Click += WpfExit_Click;
            actions.Children.Add(exit);
            stack.Children.Add(actions);

            // Muted text toggle for the technical details.
            _wpfDetailsToggle = WpfNative.DaqiqStartupStage.TextButton(ApplicationDefaults.SplashDetails, WpfNative.DaqiqStartupStage.TextFaint);
            _wpfDetailsToggle.Height = 30;
            _wpfDetailsToggle.FontSize = 12.5;
            _wpfDetailsToggle.FontWeight = System.Windows.FontWeights.Normal;
            _wpfDetailsToggle.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            _wpfDetailsToggle.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            _wpfDetailsToggle.Click += WpfDetailsToggle_Click;
            stack.Children.Add(_wpfDetailsToggle);

            // Read-only text box rather than a TextBlock, so the technical details can be selected
            // and copied. MaxHeight 170 with automatic scrollbars keeps long traces from growing
            // the card.
            _wpfFailureDetails = new WpfTextBox
            {
                IsReadOnly = true,
                BorderThickness = new System.Windows.Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = WpfNative.DaqiqStartupStage.TextSoft,
                CaretBrush = System.Windows.Media.Brushes.White,
                SelectionBrush = System.Windows.Media.Brushes.White,
                FontSize = 12.5,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Left,
                MaxHeight = 170,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            };
            // The top-only border draws a divider line above the details; the host starts
            // collapsed and is reset to collapsed for each new failure.
            _wpfDetailsHost = new Border
            {
                BorderBrush = WpfNative.DaqiqStartupStage.GlassLine,
                BorderThickness = new System.Windows.Thickness(0, 1, 0, 0),
                Padding = new System.Windows.Thickness(0, 10, 0, 0),
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
                Visibility = WpfVisibility.Collapsed,
                Child = _wpfFailureDetails
            };
            stack.Children.Add(_wpfDetailsHost);

            // Fixed 520 width; because the card lives inside the DownOnly Viewbox, a narrow form
            // shrinks it rather than wrapping it.
            return new Border
            {
                Width = 520,
                Margin = new System.Windows.Thickness(0, 26, 0, 0),
                Padding = new System.Windows.Thickness(26, 20, 26, 14),
                CornerRadius = new System.Windows.CornerRadius(14),
                Background = WpfNative.DaqiqStartupStage.PanelFill,
                BorderBrush = WpfNative.DaqiqStartupStage.GlassLine,
                BorderThickness = new System.Windows.Thickness(1),
                Visibility = WpfVisibility.Collapsed,
                Child = stack
            };
        }

        /// <summary>
        /// No-op on the native fallback path, where the WPF status line was never created.
        /// </summary>
        private void SetWpfStatus(string text, bool error)
        {
            if (_wpfSplashStatus == null) return;
            // Blank text falls back to the default refreshing message, like SetStatus, so the line
            // is never empty.
            _wpfSplashStatus.Text = string.IsNullOrWhiteSpace(text) ? ApplicationDefaults.StartupRefreshingData : text;
            // In error mode the status uses the error brush and the spinner is hidden; a later
            // non-error call restores both.
            _wpfSplashStatus.Foreground = error
                ? WpfNative.DaqiqStartupStage.ErrorText
                : WpfNative.DaqiqStartupStage.TextSoft;
            if (_wpfSpinner != null)
                _wpfSpinner.Visibility = error ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Shows the recovery card and returns a task that stays pending until ResolveFailure
        /// completes it.
        /// </summary>
        private Task<StartupFailureChoice> ShowWpfFailureAsync(StartupFailureView view)
        {
            // A pending failure (being replaced) resolves to Retry.
            ResolveFailure(StartupFailureChoice.Retry);
            // Asynchronous continuations stop an awaiter from running inside TrySetResult, and so
            // inside a button handler or ResolveFailure itself. An awaiter that shows a new
            // failure therefore cannot re-enter this method mid-update.
            var completion = new TaskCompletionSource<StartupFailureChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
            _failureChoice = completion;

            // Severity picks both the badge fill and the glyph colour, giving two visual states:
            // severe and warning.
            _wpfFailureIcon.Background = view.Severe ? SevereFill : WpfNative.DaqiqStartupStage.WarnFill;
            _wpfFailureGlyph.Foreground = view.Severe
                ? WpfNative.DaqiqStartupStage.ErrorText
                : WpfNative.DaqiqStartupStage.WarnText;
            // Icon-font code points for the severe and warning glyphs.
            _wpfFailureGlyph.Text = view.Severe ? "\uE783" : "\uE7BA";
            // Blank titles fall back to the default startup-failed title; a null message becomes
            // empty.
            _wpfFailureTitle.Text = string.IsNullOrWhiteSpace(view.Title) ? ApplicationDefaults.StartupFailedTitle : view.Title;
            _wpfFailureMessage.Text = view.Message ?? string.Empty;

            // The primary button shows the Retry label only when a countdown will run; otherwise
            // it shows an alternative fixed label, though it still resolves as Retry.
            _wpfRetry.Content = view.AutoRetrySeconds > 0 ? ApplicationDefaults.Retry : "حسناً";
            _wpfSettings.Visibility = view.AllowSettings
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

            // Details are reset each time: the box is collapsed, the toggle label restored, and
            // the toggle hidden when the view has no details.
            bool hasDetails = !string.IsNullOrWhiteSpace(view.Details);
            _wpfFailureDetails.Text = view.Details ?? string.Empty;
            _wpfDetailsHost.Visibility = WpfVisibility.Collapsed;
            _wpfDetailsToggle.Content = ApplicationDefaults.SplashDetails;
            _wpfDetailsToggle.Visibility = hasDetails
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

            // Starting or cancelling the countdown here also replaces any timer left from an
            // earlier failure.
            StartAutoRetry(view.AutoRetrySeconds);

            // Progress is hidden only after the card is fully filled, so the switch happens in one
            // visible step.
            _wpfProgress.Visibility = WpfVisibility.Collapsed;
            _wpfFailure.Visibility = WpfVisibility.Visible;
            // Focusing Retry makes Enter or Space trigger the default recovery action.
            _wpfRetry.Focus();
            return completion.Task;
        }

        private void ToggleFailureDetails()
        {
            // Works as a flip on the current visibility, so repeated clicks alternate between
            // shown and hidden.
            bool show = _wpfDetailsHost.Visibility != System.Windows.Visibility.Visible;
            _wpfDetailsHost.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _wpfDetailsToggle.Content = show ? "إخفاء التفاصيل" : ApplicationDefaults.SplashDetails;

            // Reading the diagnostics pauses the countdown so the card does not move
            // away while the operator is reading.
            if (show && _autoRetryTimer != null)
            {
                // Only opening the details pauses a running countdown; hiding them again does not
                // restart it, so the operator must then choose manually.
                StopAutoRetryTimer();
                _wpfFailureAuto.Text = "تم إيقاف العد للتمكّن من قراءة التفاصيل.";
            }
        }

        private void StartAutoRetry(int seconds)
        {
            // Any existing countdown stops first, so at most one timer drives _autoRetryRemaining.
            StopAutoRetryTimer();
            // Zero or negative seconds means no countdown: the line is collapsed and
            // _autoRetryTimer stays null.
            if (seconds <= 0)
            {
                // No automatic retry: no countdown.
                _wpfFailureAuto.Visibility = WpfVisibility.Collapsed;
                return;
            }

            _autoRetryRemaining = seconds;
            _wpfFailureAuto.Visibility = WpfVisibility.Visible;
            // Text is set before the first tick, so the full count is visible for the first
            // second.
            UpdateAutoRetryText();
            // Bound to the card's dispatcher so ticks run on the WPF UI thread that owns the
            // elements they update. Example: seconds = 3 shows 3, then 2, then 1, and the third
            // tick resolves Retry.
            _autoRetryTimer = new DispatcherTimer(DispatcherPriority.Normal, _wpfFailure.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _autoRetryTimer.Tick += AutoRetryTimer_Tick;
            _autoRetryTimer.Start();
        }

        private void UpdateAutoRetryText()
        {
            _wpfFailureAuto.Text = "إعادة المحاولة تلقائياً بعد " + ArabicCountWord(_autoRetryRemaining);
        }

        /// <summary>
        /// Picks the Arabic count form: separate words for 1 and 2, one plural form with the number
        /// for 3 to 10, and the singular form with the number for everything else (0, 11 and up).
        /// </summary>
        private static string ArabicCountWord(int n)
        {
            if (n == 1) return "ثانية";
            if (n == 2) return "ثانيتين";
            if (n >= 3 && n <= 10) return n + " ثوانٍ";
            return n + " ثانية";
        }

        /// <summary>
        /// Stops and drops the timer; a null field afterwards is the sign that no countdown is
        /// running.
        /// </summary>
        private void StopAutoRetryTimer()
        {
            if (_autoRetryTimer == null) return;
            _autoRetryTimer.Stop();
            _autoRetryTimer = null;
        }

        /// <summary>
        /// Central completion point for a pending failure. It stops the countdown, clears
        /// _failureChoice before completing so re-entry sees nothing pending, and swaps the card
        /// back to progress. Called with nothing pending, it still resets the view and completes
        /// nothing.
        /// </summary>
        private void ResolveFailure(StartupFailureChoice choice)
        {
            StopAutoRetryTimer();
            var completion = _failureChoice;
            _failureChoice = null;
            if (_wpfFailure != null) _wpfFailure.Visibility = WpfVisibility.Collapsed;
            if (_wpfProgress != null) _wpfProgress.Visibility = WpfVisibility.Visible;
            // TrySetResult makes a second completion of the same task harmless.
            if (completion != null) completion.TrySetResult(choice);
        }

        /// <summary>
        /// Bottom-bar exit, with two meanings. While a failure card waits, it answers that card
        /// with Exit. Otherwise it raises ExitRequested and leaves shutdown to the host.
        /// </summary>
        private void RequestSplashExit()
        {
            if (_failureChoice != null)
            {
                // Startup recovery: resolve the pending choice as Exit.
                ResolveFailure(StartupFailureChoice.Exit);
                return;
            }

            // With no subscriber the event is null and the click does nothing.
            ExitRequested?.Invoke();
        }

        /// <summary>
        /// Disposes the designer container when present; child controls, including the ElementHost
        /// in Controls, are disposed by the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            PnlMain = new Syncfusion.Windows.Forms.Tools.GradientPanel();
            LblLoading = new System.Windows.Forms.Label();
            PnlImage = new Syncfusion.Windows.Forms.Tools.GradientPanel();
            pictureBox2 = new PictureBox();
            pictureBox1 = new PictureBox();
            panelControl1 = new PanelControl();
            LblCopyRight = new System.Windows.Forms.Label();
            ((ISupportInitialize)PnlMain).BeginInit();
            PnlMain.SuspendLayout();
            ((ISupportInitialize)PnlImage).BeginInit();
            ((ISupportInitialize)pictureBox2).BeginInit();
            ((ISupportInitialize)pictureBox1).BeginInit();
            ((ISupportInitialize)panelControl1).BeginInit();
            panelControl1.SuspendLayout();
            SuspendLayout();
            //
            // PnlMain
            //
            PnlMain.BorderSingle = ButtonBorderStyle.None;
            PnlMain.BorderStyle = System.Windows.Forms.BorderStyle.None;
            PnlMain.Controls.Add(panelControl1);
            PnlMain.Controls.Add(pictureBox2);
            PnlMain.Dock = DockStyle.Fill;
            PnlMain.Location = new System.Drawing.Point(0, 0);
            PnlMain.Name = "PnlMain";
            PnlMain.Size = new System.Drawing.Size(664, 351);
            PnlMain.TabIndex = 0;
            //
            // LblLoading
            //
            LblLoading.BackColor = System.Drawing.Color.FromArgb(255, 134, 1);
            LblLoading.Dock = DockStyle.Right;
            LblLoading.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 11F);
            LblLoading.ForeColor = System.Drawing.Color.WhiteSmoke;
            LblLoading.Location = new System.Drawing.Point(148, 0);
            LblLoading.Name = "LblLoading";
            LblLoading.Size = new System.Drawing.Size(516, 39);
            LblLoading.TabIndex = 41;
            LblLoading.TextAlign = ContentAlignment.MiddleCenter;
            //
            // PnlImage
            //
            PnlImage.Location = new System.Drawing.Point(0, 0);
            PnlImage.Name = "PnlImage";
            PnlImage.Size = new System.Drawing.Size(224, 80);
            PnlImage.TabIndex = 0;
            //
            // pictureBox2
            //
            pictureBox2.Dock = DockStyle.Fill;
            pictureBox2.Image = global::App.ImageResources.LogoSplash1;
            pictureBox2.Location = new System.Drawing.Point(0, 0);
            pictureBox2.Name = "pictureBox2";
            pictureBox2.Size = new System.Drawing.Size(664, 351);
            pictureBox2.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox2.TabIndex = 0;
            pictureBox2.TabStop = false;
            //
            // pictureBox1
            //
            pictureBox1.Location = new System.Drawing.Point(0, 0);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size(100, 50);
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;
            //
            // panelControl1
            //
            panelControl1.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            panelControl1.Controls.Add(LblCopyRight);
            panelControl1.Controls.Add(LblLoading);
            panelControl1.Dock = DockStyle.Bottom;
            panelControl1.Location = new System.Drawing.Point(0, 312);
            panelControl1.Name = "panelControl1";
            panelControl1.Size = new System.Drawing.Size(664, 39);
            panelControl1.TabIndex = 42;
            //
            // LblCopyRight
            //
            LblCopyRight.BackColor = System.Drawing.Color.FromArgb(255, 134, 1);
            LblCopyRight.Dock = DockStyle.Fill;
            LblCopyRight.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 11F);
            LblCopyRight.ForeColor = System.Drawing.Color.WhiteSmoke;
            LblCopyRight.Location = new System.Drawing.Point(0, 0);
            LblCopyRight.Name = "LblCopyRight";
            LblCopyRight.Size = new System.Drawing.Size(148, 39);
            LblCopyRight.TabIndex = 42;
            LblCopyRight.TextAlign = ContentAlignment.MiddleCenter;
            //
            // FrmSplashScreenLogo
            //
            Appearance.Options.UseFont = true;
            AutoScaleDimensions = new SizeF(8F, 18F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(664, 351);
            ControlBox = false;
            Controls.Add(PnlMain);
            DoubleBuffered = true;
            Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.75F);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            KeyPreview = true;
            Margin = new System.Windows.Forms.Padding(4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmSplashScreenLogo";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "FrmSplashScreenLogo";
            ((ISupportInitialize)PnlMain).EndInit();
            PnlMain.ResumeLayout(false);
            ((ISupportInitialize)PnlImage).EndInit();
            ((ISupportInitialize)pictureBox2).EndInit();
            ((ISupportInitialize)pictureBox1).EndInit();
            ((ISupportInitialize)panelControl1).EndInit();
            panelControl1.ResumeLayout(false);
            ResumeLayout(false);
        }

        // Splash is first: minimize hides it (no main form yet to reveal).
        private void HideSplashWindow() { WindowState = System.Windows.Forms.FormWindowState.Minimized; }

        /// <summary>
        /// Each card button resolves the pending failure with its own choice; a stray click with
        /// nothing pending only resets the view.
        /// </summary>
        private void WpfRetry_Click(object sender, RoutedEventArgs e) { ResolveFailure(StartupFailureChoice.Retry); }
        private void WpfSettings_Click(object sender, RoutedEventArgs e) { ResolveFailure(StartupFailureChoice.OpenSettings); }
        private void WpfExit_Click(object sender, RoutedEventArgs e) { ResolveFailure(StartupFailureChoice.Exit); }
        /// <summary>
        /// Shows or hides the details and pauses any running countdown when they are opened.
        /// </summary>
        private void WpfDetailsToggle_Click(object sender, RoutedEventArgs e) { ToggleFailureDetails(); }
        /// <summary>
        /// Runs once per second on the WPF dispatcher. It decrements first, so the count shown is
        /// always the seconds remaining.
        /// </summary>
        private void AutoRetryTimer_Tick(object sender, EventArgs e)
        {
            _autoRetryRemaining--;
            // Zero or below means time is up: resolve as Retry, which also stops and drops this
            // timer, and skip the text update.
            if (_autoRetryRemaining <= 0)
            {
                ResolveFailure(StartupFailureChoice.Retry);
                return;
            }
            UpdateAutoRetryText();
        }
    }
}
