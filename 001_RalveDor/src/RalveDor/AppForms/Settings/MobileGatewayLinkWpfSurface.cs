/*
 * Builds a right-to-left WPF settings surface that links the Android app to the desktop mobile
 * gateway and to the active cloud database profile, and keeps that surface in step with the
 * gateway state. RefreshAsync fetches a DesktopGatewayState from MobileGatewayHostManager, and
 * ApplyState pushes it into the status badge, stat cards, pairing code, URL combo, QR image and
 * devices table, then caches it in _lastState for the copy actions. Refreshes run from
 * InitializeSurface, from a 15-second timer that lives between Loaded and Unloaded, from URL
 * selection and from the refresh buttons, and _isRefreshing drops any refresh requested while one
 * is running. Device and pairing-code actions return a new state that goes straight to ApplyState.
 * The QR payload and the copied link are enriched with the profile read through AppConfigService,
 * and the link's account part carries an AES-encrypted, HMAC-signed token.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using global::RalveDor.AppForms.Home;
using global::RalveDor.AppForms.Sync;
using global::RalveDor.AppSettings;
using global::RalveDor.AppClasses.MobileGateway;
using global::Newtonsoft.Json.Linq;
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting.BarCode;
using WfProcess = System.Diagnostics.Process;
using System.Windows.Threading;
using UiStrings = global::Localization2.UiStrings;
using MessageTexts = global::Messages.MessageTexts;

namespace RalveDor.AppForms.Settings
{
    public sealed class MobileGatewayLinkWpfSurface : UserControl
    {
        private static readonly SolidColorBrush PrimaryBlueBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(29, 78, 216)));
        private static readonly SolidColorBrush PrimaryBlueSoftBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(239, 246, 255)));
        private static readonly SolidColorBrush PrimaryBlueBorderBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(191, 219, 254)));
        private static readonly SolidColorBrush OrangeAccentBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(234, 88, 12)));
        private static readonly SolidColorBrush OrangeSoftBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(255, 247, 237)));
        private static readonly SolidColorBrush OrangeBorderBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(254, 215, 170)));
        private static readonly SolidColorBrush EmeraldSoftBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(220, 252, 231)));
        private static readonly SolidColorBrush EmeraldBorderBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(134, 239, 172)));
        private static readonly SolidColorBrush EmeraldTextBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(21, 128, 61)));
        private static readonly SolidColorBrush DarkToastBrush = global::RalveDor.AppForms.WpfNative.FormKit.Frozen(new SolidColorBrush(Color.FromRgb(15, 23, 42)));

        /// <summary>
        /// Set once by the constructor and read only to enable or disable the activate, revoke and
        /// delete buttons in BuildDevicesPanel; every other action stays available whatever its
        /// value.
        /// </summary>
        private readonly bool _canEdit;
        /// <summary>
        /// Makes InitializeSurface one-shot, so a second call does not start another initial fetch.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Raised by ApplyState while it rebuilds the URL combo, so that clearing and reselecting
        /// items does not trigger the SelectionChanged handler and start another refresh.
        /// </summary>
        private bool _suppressUrlComboChange;

        // Top status badge
        private TextBlock _statusBadgeText;
        private Border _statusBadgeBorder;

        // Stats cards
        private TextBlock _statGatewayState;
        private TextBlock _statLanUrl;
        private TextBlock _statPairingCode;
        private TextBlock _statDevicesCount;

        // QR panel
        private Image _qrImage;
        private TextBlock _pairingCodeDisplay;
        private TextBlock _pairingTokenDisplay;
        private TextBlock _fingerprintDisplay;
        private TextBlock _expiresAtDisplay;
        private ComboBox _lanUrlsCombo;

        // Devices
        private DataGrid _devicesGrid;
        private DataTable _devicesTable;

        // Toast
        private Border _toastHost;

        // Cloud connection info (banner in panel 2)
        private TextBlock _cloudStatusTitle;
        private TextBlock _cloudServerSummary;
        private Border _cloudBoxBorder;
        /// <summary>
        /// The last non-null state passed to ApplyState; the copy actions, CopyCloudLinkPayload and
        /// RefreshCloudInfoAndQr read it instead of fetching again, and it stays null until the
        /// first successful fetch.
        /// </summary>
        private MobileGatewayHostManager.DesktopGatewayState _lastState;
        /// <summary>
        /// Non-null only between Loaded and Unloaded, which is how StartLiveRefreshTimer knows
        /// whether a timer already runs.
        /// </summary>
        private DispatcherTimer _liveRefreshTimer;
        /// <summary>
        /// Set for the whole duration of RefreshAsync; while it is true, further RefreshAsync calls
        /// and timer ticks return immediately rather than queueing.
        /// </summary>
        private bool _isRefreshing;

        // ───────────────────────────────────────────────────────────────
        // CLOUD ACCOUNT INFO ENCRYPTION KEYS
        // ───────────────────────────────────────────────────────────────
        private const string CloudGatewayEncKeyAscii = "YOUR_CLOUD_GATEWAY_ENC_KEY_32CHR";
        /// <summary>
        /// Its ASCII bytes key the HMAC-SHA256 tag that EncryptCloudAccountPayload appends;
        /// HMACSHA256 accepts a key of any length, unlike the AES key above, whose byte count must
        /// be a legal AES key size or encryption fails.
        /// </summary>
        private const string CloudGatewayHmacKeyAscii = "YOUR_CLOUD_GATEWAY_HMAC_KEY";

        // ───────────────────────────────────────────────────────────────
        // FIXED CLOUD API URL
        // ───────────────────────────────────────────────────────────────
        private const string DefaultCloudGatewayApiUrl = "https://cloud-gateway.example/api/cloud_api.php";

        /// <summary>
        /// The whole visual tree is built here, before any data exists, so every field control that
        /// ApplyState and ShowToast touch is already assigned; data arrives later, from
        /// InitializeSurface or the timer started on Loaded.
        /// </summary>
        public MobileGatewayLinkWpfSurface(bool canEdit = true)
        {
            _canEdit = canEdit;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = global::RalveDor.AppForms.WpfNative.FormKit.UiFont();
            Background = global::RalveDor.AppForms.WpfNative.FormKit.SoftBackgroundBrush();
            global::RalveDor.AppForms.WpfNative.FormKit.EnableGlobalTouchScrolling();
            BuildLayout();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Idempotent, so a repeated Loaded event does not stack a second timer. The first tick
        /// fires only 15 seconds after start; the immediate first fetch comes from
        /// InitializeSurface instead.
        /// </summary>
        private void StartLiveRefreshTimer()
        {
            if (_liveRefreshTimer != null) return;
            
            _liveRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            _liveRefreshTimer.Tick += OnLiveRefreshTick;
            _liveRefreshTimer.Start();
        }

        /// <summary>
        /// Nulling the field lets the next Loaded build a fresh timer; the stopped timer keeps its
        /// Tick handler but no longer raises it.
        /// </summary>
        private void StopLiveRefreshTimer()
        {
            if (_liveRefreshTimer == null) return;
            _liveRefreshTimer.Stop();
            _liveRefreshTimer = null;
        }

        /// <summary>
        /// Timer handler that skips the tick while a refresh is already in flight or while the
        /// control is hidden. It passes the currently selected URL so that a background refresh
        /// asks for the same gateway the user picked rather than the default one, and it runs
        /// silently so that a failing poll does not show a toast every 15 seconds.
        /// </summary>
        private async void OnLiveRefreshTick(object sender, EventArgs e)
        {
            if (_isRefreshing || !IsVisible) return;
            
            string preferredUrl = null;
            if (_lanUrlsCombo?.SelectedItem is string selectedUrl)
            {
                preferredUrl = selectedUrl;
            }

            await RefreshAsync(preferredUrl, silent: true);
        }

        /// <summary>
        /// Starts the first fetch without awaiting it; RefreshAsync catches its own exceptions and
        /// reports them as a toast, so the discarded task does not carry them.
        /// </summary>
        public void InitializeSurface()
        {
            if (_initialized) return;
            _initialized = true;
            _ = RefreshAsync();
        }

        /// <summary>
        /// The root grid holds two children in the same cell: the content and the toast border. The
        /// toast is added last, so it draws above the content, centred at the bottom, and stays
        /// collapsed until ShowToast makes it visible.
        /// </summary>
        private void BuildLayout()
        {
            Grid root = new Grid();

            Grid outer = new Grid { Margin = new Thickness(14, 10, 14, 10) };
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // الصف 0: الشريط العلوي
            Border topBanner = BuildTopBanner();
            Grid.SetRow(topBanner, 0);
            outer.Children.Add(topBanner);

            UIElement stats = BuildStatsRow();
            Grid.SetRow(stats, 1);
            outer.Children.Add(stats);

            Grid middle = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // The QR panel gets a fixed 395-pixel column, a 10-pixel gap column follows, and the
            // devices and quick-action panels share whatever width remains.
            middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(395) });
            middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border qrPanel = BuildQrPanel();
            Grid.SetColumn(qrPanel, 0);
            middle.Children.Add(qrPanel);

            Grid rightStack = new Grid();
            // The devices panel takes the remaining height, and the quick-actions card below it
            // keeps its natural height.
            rightStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rightStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Border devicesPanel = BuildDevicesPanel();
            Grid.SetRow(devicesPanel, 0);
            rightStack.Children.Add(devicesPanel);

            Border quickActionsPanel = BuildQuickActionsPanel();
            Grid.SetRow(quickActionsPanel, 1);
            rightStack.Children.Add(quickActionsPanel);

            Grid.SetColumn(rightStack, 2);
            middle.Children.Add(rightStack);

            Grid.SetRow(middle, 2);
            outer.Children.Add(middle);

            root.Children.Add(outer);

            _toastHost = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 18),
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(_toastHost);

            Content = root;
        }

        /// <summary>
        /// Builds the title card with the status badge and the top row of actions; the badge text
        /// and brushes are later replaced by ApplyState according to whether the state reports
        /// IsOnline.
        /// </summary>
        private Border BuildTopBanner()
        {
            Border outer = new Border
            {
                Background = Brushes.White,
                BorderBrush = global::RalveDor.AppForms.WpfNative.FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 10, 16, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // ─── الجزء الأيمن: أيقونة + عنوان ───
            StackPanel left = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

            WrapPanel titleRow = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };

            // الإطار الأزرق الفاتح للأيقونة
            Border iconBox = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(9),
                Background = PrimaryBlueSoftBrush,
                BorderBrush = PrimaryBlueBorderBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = "📱",
                    FontSize = 17.0,
                    Foreground = PrimaryBlueBrush,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            titleRow.Children.Add(iconBox);

            titleRow.Children.Add(new TextBlock
            {
                Text = "ربط تطبيق الأندرويد عبر السحابة",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                FontSize = 16.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            // The initial badge text is shown only until the first ApplyState overwrites it.
            _statusBadgeText = new TextBlock
            {
                Text = "يعمل التشغيل المحلي",
                Foreground = EmeraldTextBrush,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold
            };

            _statusBadgeBorder = new Border
            {
                Background = EmeraldSoftBrush,
                BorderBrush = EmeraldBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = _statusBadgeText
            };
            titleRow.Children.Add(_statusBadgeBorder);

            left.Children.Add(titleRow);

            left.Children.Add(new TextBlock
            {
                Text = "يستخدم الأندرويد الحساب السحابي هذا خارج الشبكة الداخلية، مع تشغيل محلي مباشر دائم داخل الشبكة.",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 11.8,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = System.Windows.TextAlignment.Left
            });

            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            // ─── الجزء الأيسر: أزرار الإجراءات ───
            WrapPanel right = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };

            // Both copy buttons read the combo selection first, then _lastState, and fall back to
            // UiStrings.hKM() before the first fetch has filled either.
            Button copyLinkBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("نسخ رابط ربط الأندرويد", 160, false);
            copyLinkBtn.Click += (_, __) => CopyCloudLinkPayload();
            Button copyUrlBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("نسخ رابط السحابة", 112, false);
            copyUrlBtn.Click += (_, __) => CopyGatewayUrl();
            Button copyHostBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("نسخ الرابط", 108, false);
            copyHostBtn.Click += (_, __) => CopyGatewayHost();
            Button refreshBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("تحديث", 92, false);
            // If a timer or combo refresh is already running, this click returns at once without
            // fetching again.
            refreshBtn.Click += async (_, __) => await RefreshAsync();

            Button startGatewayBtn = global::RalveDor.AppForms.WpfNative.FormKit.PrimaryButton(UiStrings.hKK(), 155);
            // Shows a toast, waits for the gateway start, refreshes, then shows a second toast.
            // The second toast appears even when RefreshAsync was skipped because another refresh
            // was in flight, or when it failed and showed its own error toast.
            startGatewayBtn.Click += async (_, __) =>
            {
                ShowToast(MessageTexts.yR(), false);
                await MobileGatewayHostManager.EnsureStartedAsync(true);
                await RefreshAsync();
                ShowToast(MessageTexts.yr(), false);
            };

            Button firewallBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("فتح منفذ الجدار الناري", 142, false);
            firewallBtn.Click += (_, __) =>
            {
                // Runs synchronously on the UI thread, and its boolean result picks which of the
                // two UiStrings messages the toast shows.
                bool ok = MobileGatewayHostManager.EnsureFirewallPortOpenInteractive();
                ShowToast(ok ? UiStrings.hlB() : UiStrings.hla(), false);
            };

            Button setupWizardBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("معالج الإعداد والربط السحابي", 215, false);
            // Wired to CopyCurrentQrDataUrl, which builds a cloud URL, writes a desktop shortcut
            // and launches an installer or the URL, rather than copying anything to the clipboard.
            setupWizardBtn.Click += (_, __) => CopyCurrentQrDataUrl();

            right.Children.Add(copyLinkBtn);
            right.Children.Add(copyUrlBtn);
            right.Children.Add(copyHostBtn);
            right.Children.Add(setupWizardBtn);
            right.Children.Add(refreshBtn);
            right.Children.Add(startGatewayBtn);
            right.Children.Add(firewallBtn);

            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            outer.Child = grid;
            return outer;
        }

        private UIElement BuildStatsRow()
        {
            // The negative horizontal margin cancels the 4-pixel outer margin that BuildStatCard
            // gives each card, so the row's outer edges line up with the banner above it.
            System.Windows.Controls.Primitives.UniformGrid grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(-4, 0, -4, 0) };

            // Placeholder texts are kept only until ApplyState writes real values; these
            // TextBlocks are fields so that ApplyState can update them in place.
            _statGatewayState = new TextBlock { Text = "جاري البدء...", FontSize = 14, FontWeight = FontWeights.Bold };
            _statLanUrl = new TextBlock { Text = UiStrings.hKM(), FontSize = 13.5, FontWeight = FontWeights.Bold, FlowDirection = System.Windows.FlowDirection.LeftToRight };
            _statPairingCode = new TextBlock { Text = "------", FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = OrangeAccentBrush, FlowDirection = System.Windows.FlowDirection.LeftToRight };
            _statDevicesCount = new TextBlock { Text = "0 / ∞", FontSize = 14, FontWeight = FontWeights.Bold };

            // The first and fourth cards pass a null action, so BuildStatCard gives them no button
            // column; the link card gets two buttons and the code card gets one.
            grid.Children.Add(BuildStatCard("حالة الربط والتشغيل", _statGatewayState, "🌐", EmeraldSoftBrush, "نشط الآن", null, null, null, null));
            grid.Children.Add(BuildStatCard("رابط الربط السحابي", _statLanUrl, "🔗", PrimaryBlueSoftBrush, UiStrings.hKP(), UiStrings.hKp(), CopyGatewayUrl, UiStrings.hKQ(), CopyGatewayHost));
            grid.Children.Add(BuildStatCard("كود ربط لمرة واحدة", _statPairingCode, "⏳", OrangeSoftBrush, UiStrings.hKR(), "نسخ الكود", CopyPairingCode, null, null));
            grid.Children.Add(BuildStatCard("الأجهزة المسجلة حديثاً", _statDevicesCount, "📱", PrimaryBlueSoftBrush, "دون قيود الارتباط", null, null, null, null));

            return grid;
        }

        /// <summary>
        /// The caller creates valueBlock and keeps a reference to it, so this method only adjusts
        /// its margin and alignment and places it, and later text updates show up inside the card.
        /// </summary>
        private Border BuildStatCard(string title, TextBlock valueBlock, string icon, Brush iconBackground, string detailText, string actionText, Action onAction, string actionText2 = null, Action onAction2 = null)
        {
            Border border = new Border
            {
                Background = Brushes.White,
                BorderBrush = global::RalveDor.AppForms.WpfNative.FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(4, 0, 4, 0)
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border iconBorder = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(9),
                Background = iconBackground,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = icon,
                    FontSize = 16,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            StackPanel textStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 11.2,
                TextAlignment = System.Windows.TextAlignment.Left
            });

            valueBlock.Margin = new Thickness(0, 1, 0, 1);
            valueBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            textStack.Children.Add(valueBlock);

            TextBlock detail = new TextBlock
            {
                Text = detailText,
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 10.5,
                TextAlignment = System.Windows.TextAlignment.Left
            };
            textStack.Children.Add(detail);
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // The action column exists only when both the first label and its delegate are
            // present, and a second button is considered only inside that branch, so a second
            // action without a first one is never shown.
            if (!string.IsNullOrWhiteSpace(actionText) && onAction != null)
            {
                StackPanel actionsStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                Button copyButton = BuildRelayButton(actionText, onAction);
                actionsStack.Children.Add(copyButton);

                if (!string.IsNullOrWhiteSpace(actionText2) && onAction2 != null)
                {
                    Button secondBtn = BuildRelayButton(actionText2, onAction2);
                    secondBtn.Margin = new Thickness(0, 3, 0, 0);
                    actionsStack.Children.Add(secondBtn);
                }

                Grid.SetColumn(actionsStack, 2);
                grid.Children.Add(actionsStack);
            }

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Builds the small pill button used throughout the surface; the null-conditional Invoke
        /// makes a null action a harmless no-op on click.
        /// </summary>
        private Button BuildRelayButton(string content, Action onClick)
        {
            Button button = new Button
            {
                Content = content,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(8, 2, 8, 2),
                Background = PrimaryBlueSoftBrush,
                Foreground = PrimaryBlueBrush,
                BorderBrush = PrimaryBlueBorderBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            button.Click += (_, __) => onClick?.Invoke();
            return button;
        }

        /// <summary>
        /// The QR row is star-sized but clamped between 195 and 285 pixels, so the image keeps a
        /// usable size without pushing the code banner and footer out of view.
        /// </summary>
        private Border BuildQrPanel()
        {
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 195, MaxHeight = 285 });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            header.Children.Add(new TextBlock
            {
                Text = "🛰️ الربط السحابي الدائم",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                FontSize = 14.5,
                FontWeight = FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Left
            });
            header.Children.Add(new TextBlock
            {
                Text = "اطبع الباركود بالآلة الحاسبة وامسحه في تطبيق الأندرويد لربطه بالسحابة والدخول من أي مكان.",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 11.2,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new Thickness(0, 2, 0, 6)
            });
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            _qrImage = new Image
            {
                MaxWidth = 250,
                MaxHeight = 250,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Nearest-neighbour scaling keeps the QR modules as sharp squares when the 320-pixel
            // bitmap is shrunk to 250 pixels, instead of blurring their edges.
            RenderOptions.SetBitmapScalingMode(_qrImage, BitmapScalingMode.NearestNeighbor);

            Border qrFrame = new Border
            {
                Background = Brushes.White,
                BorderBrush = PrimaryBlueBorderBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                Child = _qrImage
            };
            Grid.SetRow(qrFrame, 1);
            grid.Children.Add(qrFrame);

            Border codeBanner = new Border
            {
                Background = OrangeSoftBrush,
                BorderBrush = OrangeBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };

            Grid codeGrid = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock codeLabel = new TextBlock { Text = "⏳ كود الربط:", Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(), FontSize = 11.8, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(codeLabel, 0);
            codeGrid.Children.Add(codeLabel);

            _pairingCodeDisplay = new TextBlock { Text = "------", Foreground = OrangeAccentBrush, FontSize = 19, FontWeight = FontWeights.Bold, FlowDirection = System.Windows.FlowDirection.LeftToRight, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(_pairingCodeDisplay, 2);
            codeGrid.Children.Add(_pairingCodeDisplay);

            // Filled by ApplyState with the expiry time converted to local time; the text is
            // trimmed with an ellipsis when the middle column is narrow.
            _expiresAtDisplay = new TextBlock { Text = "...", Foreground = global::RalveDor.AppForms.WpfNative.FormKit.MutedBrush(), FontSize = 10.3, VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(_expiresAtDisplay, 3);
            codeGrid.Children.Add(_expiresAtDisplay);

            Button copyCodeSmall = BuildRelayButton("نسخ", CopyPairingCode);
            copyCodeSmall.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(copyCodeSmall, 4);
            codeGrid.Children.Add(copyCodeSmall);

            codeBanner.Child = codeGrid;
            Grid.SetRow(codeBanner, 2);
            grid.Children.Add(codeBanner);

            StackPanel footerControls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

            FrameworkElement ipComboField = global::RalveDor.AppForms.WpfNative.FormKit.ComboField("العنوان السحابي للربط", out _lanUrlsCombo);
            _lanUrlsCombo.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            // A user pick refreshes against the chosen URL. Programmatic changes made by
            // ApplyState are ignored through _suppressUrlComboChange, and blank or non-string
            // selections, such as the null left by Items.Clear, are ignored as well.
            _lanUrlsCombo.SelectionChanged += async (_, __) =>
            {
                if (_suppressUrlComboChange) return;
                if (_lanUrlsCombo.SelectedItem is string selectedUrl && !string.IsNullOrWhiteSpace(selectedUrl))
                {
                    await RefreshAsync(selectedUrl);
                }
            };
            footerControls.Children.Add(ipComboField);

            WrapPanel footerButtons = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 5) };
            Button regenerateBtn = global::RalveDor.AppForms.WpfNative.FormKit.PrimaryButton(UiStrings.hKw(), 126);
            regenerateBtn.Click += OnRegenerateCodeClick;

            Button copyUrlFooterBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("نسخ رابط السحابة", 108, false);
            copyUrlFooterBtn.Click += (_, __) => CopyGatewayUrl();

            Button copyUrlMicroBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("نسخ الرابط", 105, false);
            copyUrlMicroBtn.Click += (_, __) => CopyGatewayHost();

            footerButtons.Children.Add(regenerateBtn);
            footerButtons.Children.Add(copyUrlFooterBtn);
            footerButtons.Children.Add(copyUrlMicroBtn);
            footerControls.Children.Add(footerButtons);

            // These two blocks are collapsed; ApplyState still writes the token, fingerprint and
            // company name into them, but they never show on screen.
            _pairingTokenDisplay = new TextBlock { Text = UiStrings.hkX(), Visibility = Visibility.Collapsed };
            _fingerprintDisplay = new TextBlock { Text = "البصمة السحابية: ...", Visibility = Visibility.Collapsed };
            footerControls.Children.Add(_pairingTokenDisplay);
            footerControls.Children.Add(_fingerprintDisplay);

            Grid.SetRow(footerControls, 3);
            grid.Children.Add(footerControls);

            return global::RalveDor.AppForms.WpfNative.FormKit.Card(new Thickness(14, 12, 14, 12), 12, grid);
        }

        /// <summary>
        /// Builds the devices card; its three action buttons work on the grid's selected row and
        /// are disabled when the surface was created with canEdit false.
        /// </summary>
        private Border BuildDevicesPanel()
        {
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel titleStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            titleStack.Children.Add(new TextBlock
            {
                Text = "📱 الأجهزة المسجلة والعمليات الإدارية",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                FontSize = 14.5,
                FontWeight = FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Left
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "هذه قائمة الأجهزة المسموح لها حصرياً بالدخول عبر الخادم السحابي",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 11.2,
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(titleStack, 0);
            header.Children.Add(titleStack);

            WrapPanel controlsStack = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };

            Button activateBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("✅ تفعيل الجهاز", 142, false);
            activateBtn.IsEnabled = _canEdit;
            activateBtn.Click += async (_, __) => await ActivateSelectedDeviceAsync();

            Button revokeBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("🚫 حظر الجهاز", 142, true);
            revokeBtn.IsEnabled = _canEdit;
            revokeBtn.Click += async (_, __) => await RevokeSelectedDeviceAsync();

            Button deleteBtn = global::RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton("🗑️ حذف الجهاز", 122, true);
            deleteBtn.IsEnabled = _canEdit;
            deleteBtn.Click += async (_, __) => await DeleteSelectedDeviceAsync();

            controlsStack.Children.Add(activateBtn);
            controlsStack.Children.Add(revokeBtn);
            controlsStack.Children.Add(deleteBtn);

            Grid.SetColumn(controlsStack, 1);
            header.Children.Add(controlsStack);

            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // These column names are the contract between the table, the grid bindings below,
            // ApplyState's row filling and the SafeStr lookups in the device actions; renaming one
            // in only one place would leave a column empty or an action without an id.
            _devicesTable = new DataTable();
            _devicesTable.Columns.Add("DeviceId", typeof(string));
            _devicesTable.Columns.Add("DeviceName", typeof(string));
            _devicesTable.Columns.Add("Platform", typeof(string));
            _devicesTable.Columns.Add("Connection", typeof(string));
            _devicesTable.Columns.Add("User", typeof(string));
            _devicesTable.Columns.Add("PairedAt", typeof(string));
            _devicesTable.Columns.Add("LastSeenUtc", typeof(string));
            _devicesTable.Columns.Add("Status", typeof(string));

            _devicesGrid = global::RalveDor.AppForms.WpfNative.FormKit.MakeGrid();
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_devicesGrid, "ID الجهاز (عالمي)", "DeviceId", 130, null, false, false, true);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_devicesGrid, "اسم الجهاز", "DeviceName", 68, null, false, false, false);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_devicesGrid, "المنصة", "Platform", 172, null, false, false, false);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_devicesGrid, "الارتباط", "Connection", 95, null, false, false, false);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_devicesGrid, "المستخدم", "User", 108, null, false, false, false);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_devicesGrid, "تاريخ الربط (سحابي)", "PairedAt", 108, null, false, false, false);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_devicesGrid, "آخر ظهور سحابي", "LastSeenUtc", 92, null, false, false, false);
            global::RalveDor.AppForms.WpfNative.FormKit.AddColumn(_devicesGrid, "الحالة", "Status", 115, null, false, false, false);
            // The grid binds to the table's default view, so ApplyState only clears and re-adds
            // rows and the grid follows without being rebound.
            _devicesGrid.ItemsSource = _devicesTable.DefaultView;

            Border gridWrap = new Border
            {
                BorderBrush = global::RalveDor.AppForms.WpfNative.FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = _devicesGrid
            };
            Grid.SetRow(gridWrap, 1);
            grid.Children.Add(gridWrap);

            Border panel = global::RalveDor.AppForms.WpfNative.FormKit.Card(new Thickness(14, 12, 14, 12), 12, grid);
            panel.Margin = new Thickness(0, 0, 0, 8);
            return panel;
        }

        /// <summary>
        /// Builds the bottom card with two halves: static setup steps on the left and the
        /// cloud-status box whose text and colours follow the active profile.
        /// </summary>
        private Border BuildQuickActionsPanel()
        {
            System.Windows.Controls.Primitives.UniformGrid quickGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };

            Border steps = new Border
            {
                Background = EmeraldSoftBrush,
                BorderBrush = EmeraldBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 5, 0)
            };
            StackPanel stepsStack = new StackPanel();
            stepsStack.Children.Add(new TextBlock { Text = "🚀 مسار الربط من الخارج عبر السحابة", Foreground = EmeraldTextBrush, FontWeight = FontWeights.Bold, FontSize = 12, TextAlignment = System.Windows.TextAlignment.Left });
            stepsStack.Children.Add(new TextBlock
            {
                Text = "1. تطبيق الأندرويد يرتبط بنفس حساب السحابة الموجود على الجهاز المحلي\n2. مزامنة البيانات بين الهاتف والويندوز عبر السيرفر السحابي\n3. الدخول من الخارج باستخدام لينك الربط السحابي ثابت\n4. غيّر كلمة المرور أو الحساب من تطبيق الهاتف فقط",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new Thickness(0, 3, 0, 0)
            });
            steps.Child = stepsStack;
            quickGrid.Children.Add(steps);

            _cloudBoxBorder = new Border
            {
                Background = PrimaryBlueSoftBrush,
                BorderBrush = PrimaryBlueBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(5, 0, 0, 0)
            };
            Grid cloudBoxGrid = new Grid();
            cloudBoxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cloudBoxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel cloudTextStack = new StackPanel();
            _cloudStatusTitle = new TextBlock
            {
                Text = "🛰️ السحابة: ...",
                Foreground = PrimaryBlueBrush,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                TextAlignment = System.Windows.TextAlignment.Left
            };
            cloudTextStack.Children.Add(_cloudStatusTitle);

            _cloudServerSummary = new TextBlock
            {
                Text = "جاري جلب معلومات الخادم...",
                Foreground = global::RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new Thickness(0, 3, 0, 0)
            };
            cloudTextStack.Children.Add(_cloudServerSummary);

            Grid.SetColumn(cloudTextStack, 0);
            cloudBoxGrid.Children.Add(cloudTextStack);

            StackPanel cloudActionsStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            Button copyLinkBtn = BuildRelayButton(UiStrings.hkl(), CopyCloudLinkPayload);
            copyLinkBtn.Margin = new Thickness(0, 0, 0, 4);
            cloudActionsStack.Children.Add(copyLinkBtn);

            Button hybridStationBtn = BuildRelayButton(UiStrings.hkM(), OpenHybridStation);
            cloudActionsStack.Children.Add(hybridStationBtn);

            Grid.SetColumn(cloudActionsStack, 1);
            cloudBoxGrid.Children.Add(cloudActionsStack);

            _cloudBoxBorder.Child = cloudBoxGrid;
            quickGrid.Children.Add(_cloudBoxBorder);

            // Called during construction, after the three cloud-box fields are assigned, so the
            // box shows the profile's state before any gateway fetch has completed.
            LoadCurrentCloudConnectionInfo();

            return global::RalveDor.AppForms.WpfNative.FormKit.Card(new Thickness(12, 10, 12, 10), 12, quickGrid);
        }

        private void LoadCurrentCloudConnectionInfo()
        {
            try
            {
                AppConfigService.DbProfile activeProfile = AppConfigService.GetProfile(AppConfigService.LoadSafe(), UiStrings.ql());
                // Database wins when it is non-blank, and LastDatabase is the fallback; a missing
                // profile yields an empty name, which makes hasCloud false. The same selection
                // rule is repeated in EnrichQrPayloadWithCloudAccount and CopyCloudLinkPayload.
                string activeDatabase = activeProfile != null
                    ? (!string.IsNullOrWhiteSpace(activeProfile.Database) ? activeProfile.Database.Trim() : (activeProfile.LastDatabase ?? string.Empty).Trim())
                    : string.Empty;

                // The loopback comparisons are run on the trimmed value and ignore case, so "
                // LOCALHOST " also counts as local. Other loopback forms such as "::1" are not
                // checked here.
                bool hasCloud = activeProfile != null
                    && !string.IsNullOrWhiteSpace(activeProfile.Server)
                    && !string.Equals(activeProfile.Server.Trim(), "localhost", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(activeProfile.Server.Trim(), "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(activeDatabase);

                if (_cloudStatusTitle != null)
                {
                    _cloudStatusTitle.Text = hasCloud
                        ? $"🛰️ السحابة: {activeProfile.Server}:{activeProfile.Port}"
                        : "🛰️ السحابة: غير مرتبط بقاعدة سحابية";
                    _cloudStatusTitle.Foreground = hasCloud ? PrimaryBlueBrush : OrangeAccentBrush;
                }

                if (_cloudServerSummary != null)
                {
                    _cloudServerSummary.Text = hasCloud
                        ? UiStrings.hkO() + activeDatabase + UiStrings.hko()
                        : "لم يُعثر على سيرفر سحابي صالح.";
                }

                if (_cloudBoxBorder != null)
                {
                    _cloudBoxBorder.Background = hasCloud ? PrimaryBlueSoftBrush : OrangeSoftBrush;
                    _cloudBoxBorder.BorderBrush = hasCloud ? PrimaryBlueBorderBrush : OrangeBorderBrush;
                }
            }
            catch { }
        }

        private static string EstimateCloudGatewayLocalHost(string server, string databaseName)
        {
            string host = (server ?? string.Empty).Trim().ToLowerInvariant();
            string database = (databaseName ?? string.Empty).Trim().ToLowerInvariant();

            if (host == UiStrings.hkP() || host == UiStrings.hkp() || host.EndsWith(UiStrings.hkQ()) || database.StartsWith(UiStrings.hkq()))
            {
                return UiStrings.hkR();
            }

            if (host.Contains(UiStrings.El()) && !System.Net.IPAddress.TryParse(host, out _))
            {
                return "https://" + host + UiStrings.hkS();
            }

            return string.Empty;
        }

        /// <summary>
        /// تشفير بيانات حساب السحابة باستخدام المفتاح والخوارزمية الموحدة لكلا التطبيقين.
        /// </summary>
        private static string EncryptCloudAccountPayload(AppConfigService.DbProfile profile, string databaseName)
        {
            try
            {
                // The JSON holds the connection details plus a ts field with the current Unix time
                // in seconds, so two encryptions of the same profile differ even before the random
                // IV. A port of zero or less is replaced by 3306.
                JObject accountPayload = new JObject
                {
                    ["server"] = (profile.Server ?? string.Empty).Trim(),
                    ["port"] = profile.Port > 0 ? profile.Port : 3306,
                    ["database"] = databaseName,
                    ["user"] = (profile.UserID ?? string.Empty).Trim(),
                    ["password"] = (profile.Password ?? string.Empty),
                    ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                };
                // Compact formatting keeps the plaintext, and therefore the ciphertext and any QR
                // or link built from it, as short as possible.
                byte[] plainBytes = Encoding.UTF8.GetBytes(accountPayload.ToString(Newtonsoft.Json.Formatting.None));
                byte[] keyBytes = Encoding.ASCII.GetBytes(CloudGatewayEncKeyAscii);
                byte[] hmacKeyBytes = Encoding.ASCII.GetBytes(CloudGatewayHmacKeyAscii);

                byte[] encryptedWithIv;
                // AES-256 in CBC mode with PKCS7 padding. Assigning Key also fixes the key size
                // from the byte count, so a key whose length is not a legal AES size throws here
                // and the catch below returns an empty string.
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = keyBytes;
                    // A fresh random IV is generated per call and stored in front of the
                    // ciphertext, because a decryptor needs it to undo CBC.
                    aes.GenerateIV();
                    byte[] iv = aes.IV;
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                        // The output layout is IV (16 bytes), then the ciphertext. For example, a
                        // 100-byte JSON pads to 112 bytes, giving 128 bytes before the tag.
                        encryptedWithIv = new byte[iv.Length + cipherBytes.Length];
                        Buffer.BlockCopy(iv, 0, encryptedWithIv, 0, iv.Length);
                        Buffer.BlockCopy(cipherBytes, 0, encryptedWithIv, iv.Length, cipherBytes.Length);
                    }
                }

                byte[] signature;
                // The HMAC-SHA256 tag covers the IV and the ciphertext together and is 32 bytes
                // long, so the 128-byte example grows to 160 bytes.
                using (var hmacSha256 = new HMACSHA256(hmacKeyBytes))
                {
                    signature = hmacSha256.ComputeHash(encryptedWithIv);
                }

                byte[] withSignature = new byte[encryptedWithIv.Length + signature.Length];
                Buffer.BlockCopy(encryptedWithIv, 0, withSignature, 0, encryptedWithIv.Length);
                Buffer.BlockCopy(signature, 0, withSignature, encryptedWithIv.Length, signature.Length);

                // Produces base64url without padding. The 160-byte example encodes to 216
                // characters ending in "==", which trims to 214, and '+' and '/' become '-' and
                // '_' so the token survives in URLs.
                return Convert.ToBase64String(withSignature)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
            }
            catch
            {
                // Any failure, such as a null profile, an invalid key length or a crypto error,
                // yields an empty string, which BuildCloudAccountGivePayload treats as no token.
                return string.Empty;
            }
        }

        /// <summary>
        /// تجهيز كائن بيانات الحساب مشفراً وجاهزاً للإرسال للسيرفر.
        /// </summary>
        private static JObject BuildCloudAccountGivePayload(AppConfigService.DbProfile profile, string databaseName, bool omitLocalHost = false)
        {
            // Callers must pass a profile whose Server is non-null; the Trim below would throw
            // otherwise, and both callers check this before calling. The local host is estimated
            // once and then used by both branches.
            string localHost = EstimateCloudGatewayLocalHost(profile.Server, databaseName);
            JObject payload = new JObject
            {
                ["server"] = profile.Server.Trim(),
                ["port"] = profile.Port > 0 ? profile.Port : 3306,
                ["database"] = databaseName,
                ["user"] = (profile.UserID ?? string.Empty).Trim(),
                ["password"] = (profile.Password ?? string.Empty),
                ["cloud_account_enabled"] = true
            };
            // QR branch: the plain connection fields are included but no encrypted token is added,
            // and cloud_account_host is added only when it is non-blank and differs, ignoring
            // case, from the fixed UiStrings.hkR() value.
            if (omitLocalHost)
            {
                if (!string.IsNullOrWhiteSpace(localHost) && !string.Equals(localHost, UiStrings.hkR(), StringComparison.OrdinalIgnoreCase))
                {
                    payload["cloud_account_host"] = localHost;
                }
                return payload;
            }

            // Link branch: the host is added whenever it is non-blank, and the encrypted token is
            // added only when encryption succeeded, so a failed encryption silently produces a
            // payload without cloud_account_token.
            string encryptedToken = EncryptCloudAccountPayload(profile, databaseName);
            if (!string.IsNullOrWhiteSpace(localHost))
            {
                payload["cloud_account_host"] = localHost;
            }
            if (!string.IsNullOrWhiteSpace(encryptedToken))
            {
                payload["cloud_account_token"] = encryptedToken;
            }
            return payload;
        }

        /// <summary>
        /// تضمين حساب السحابة في حمولة QR ليتمكن تطبيق الأندرويد من الربط ذاتيا.
        /// </summary>
        private string EnrichQrPayloadWithCloudAccount(string qrPayloadJson)
        {
            try
            {
                // Applies the same cloud test as LoadCurrentCloudConnectionInfo. When the profile
                // is missing, local or has no database, the gateway's QR JSON is returned
                // unchanged.
                AppConfigService.DbProfile profile = AppConfigService.GetProfile(AppConfigService.LoadSafe(), UiStrings.ql());
                string databaseName = profile != null
                    ? (!string.IsNullOrWhiteSpace(profile.Database) ? profile.Database.Trim() : (profile.LastDatabase ?? string.Empty).Trim())
                    : string.Empty;

                if (profile == null || string.IsNullOrWhiteSpace(profile.Server) ||
                    string.Equals(profile.Server.Trim(), "localhost", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(profile.Server.Trim(), "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(databaseName))
                {
                    return qrPayloadJson;
                }

                // A blank gateway payload becomes an empty object, so the QR still carries
                // protocol_version 2 and the account. Invalid JSON throws and falls through to the
                // catch, which returns the original string.
                JObject payload = string.IsNullOrWhiteSpace(qrPayloadJson) ? new JObject() : JObject.Parse(qrPayloadJson);
                payload["protocol_version"] = 2;
                payload["cloud_account"] = BuildCloudAccountGivePayload(profile, databaseName, omitLocalHost: true);
                return payload.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch
            {
                return qrPayloadJson;
            }
        }

        /// <summary>
        /// Builds a link that carries gateway details and the cloud account, and copies it to the
        /// clipboard. It refuses with an error toast when the profile does not pass the same cloud
        /// test used elsewhere.
        /// </summary>
        private void CopyCloudLinkPayload()
        {
            try
            {
                AppConfigService.DbProfile profile = AppConfigService.GetProfile(AppConfigService.LoadSafe(), UiStrings.ql());
                string databaseName = profile != null
                    ? (!string.IsNullOrWhiteSpace(profile.Database) ? profile.Database.Trim() : (profile.LastDatabase ?? string.Empty).Trim())
                    : string.Empty;

                if (profile == null || string.IsNullOrWhiteSpace(profile.Server) ||
                    string.Equals(profile.Server.Trim(), "localhost", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(profile.Server.Trim(), "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(databaseName))
                {
                    ShowToast(UiStrings.hkX(), true);
                    return;
                }

                // The gateway URL follows the same fallback order as CopyGatewayUrl, and the
                // token, code, fingerprint and company name come from _lastState, so before the
                // first fetch they take their UiStrings or empty defaults. The account part is the
                // full payload, including the encrypted token.
                string linkJson = new JObject
                {
                    ["protocol_version"] = 2,
                    [UiStrings.hkx()] = UiStrings.hkY(),
                    [UiStrings.hky()] = _lanUrlsCombo?.SelectedItem as string ?? _lastState?.PrimaryGatewayUrl ?? UiStrings.hKM(),
                    [UiStrings.bWM()] = _lastState?.PairingToken ?? UiStrings.hkZ(),
                    [UiStrings.bvX()] = _lastState?.PairingCode ?? string.Empty,
                    [UiStrings.hkz()] = _lastState?.ServerFingerprint ?? string.Empty,
                    [UiStrings.cbs()] = _lastState?.CompanyName ?? UiStrings.hLA(),
                    ["cloud_account"] = BuildCloudAccountGivePayload(profile, databaseName, false)
                }.ToString(Newtonsoft.Json.Formatting.None);

                // Unlike the token, the whole link JSON uses standard base64, keeping '+', '/' and
                // '=' padding, and is appended to the UiStrings.hLa() prefix.
                string encodedPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes(linkJson));
                string link = UiStrings.hLa() + encodedPayload;
                CopyText(link, UiStrings.hLB());
            }
            catch (Exception ex)
            {
                ShowToast(UiStrings.hLb() + ex.Message, true);
            }
        }

        private void OpenHybridStation()
        {
            try
            {
                // Prefers the current main window when it is a WinForms Form and otherwise falls
                // back to the current MDI parent; either may be null.
                System.Windows.Forms.Form owner = MelroliaMainWindow.Current as System.Windows.Forms.Form ?? MelroliaMainWindow.CurrentMdiParent;
                // RefreshCloudInfoAndQr is handed to the screen policy as a callback, so whenever
                // the policy invokes it the cloud box and QR are rebuilt from the profile without
                // a gateway fetch.
                MelroliaScreenHostPolicy.OpenByPolicy(UiStrings.aif(), () => new FrmHybridStationWpfHost(), owner, RefreshCloudInfoAndQr);
            }
            catch (Exception ex)
            {
                ShowToast(UiStrings.hLC() + ex.Message, true);
            }
        }

        /// <summary>
        /// The combo selection wins, then the cached primary URL, then UiStrings.hKM(); the value
        /// is trimmed for both the clipboard and the toast text.
        /// </summary>
        private void CopyGatewayUrl()
        {
            string gatewayUrl = _lanUrlsCombo?.SelectedItem as string
                ?? _lastState?.PrimaryGatewayUrl
                ?? UiStrings.hKM();

            CopyText(gatewayUrl.Trim(), UiStrings.hLc() + gatewayUrl.Trim() + UiStrings.hLD());
        }

        /// <summary>
        /// Copies only the host part of the same URL choice, with no scheme, port or path, as
        /// produced by StripGatewayPathForLink.
        /// </summary>
        private void CopyGatewayHost()
        {
            string gatewayHost = StripGatewayPathForLink(_lanUrlsCombo?.SelectedItem as string
                ?? _lastState?.PrimaryGatewayUrl
                ?? UiStrings.hKM());

            CopyText(gatewayHost, UiStrings.hLd() + gatewayHost + UiStrings.hLD());
        }

        private static string StripGatewayPathForLink(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return "localhost";
            }

            try
            {
                if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri parsed) && !string.IsNullOrWhiteSpace(parsed.Host))
                {
                    return parsed.Host;
                }
            }
            catch { }

            return url.Trim().Replace("http://", string.Empty).Replace("https://", string.Empty).Split('/')[0].Split(':')[0];
        }

        /// <summary>
        /// Fetches the gateway state for an optional preferred URL and applies it. Overlapping
        /// calls are dropped, not queued, so a click during a timer refresh simply does nothing.
        /// </summary>
        private async Task RefreshAsync(string preferredGatewayUrl = null, bool silent = false)
        {
            // The flag is checked and set on the calling thread before the first await, so two
            // UI-thread callers cannot both pass this point.
            if (_isRefreshing) return;
            _isRefreshing = true;
            try
            {
                var state = await MobileGatewayHostManager.FetchDesktopStateAsync(preferredGatewayUrl);

                // Dispatcher.Invoke runs ApplyState on the UI thread; when the continuation
                // already runs there, Invoke executes it directly.
                Dispatcher.Invoke(() => ApplyState(state));
            }
            catch (Exception ex)
            {
                // Silent refreshes, used by the timer, swallow the failure entirely, and the
                // surface keeps showing the last applied state.
                if (!silent)
                {
                    Dispatcher.Invoke(() => ShowToast(MessageTexts.ys() + ex.Message, true));
                }
            }
            finally
            {
                // Cleared in finally, so a failed fetch does not block every later refresh.
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Activates the selected device through the manager against the chosen gateway URL and
        /// shows the returned state. With no row selected it shows an error toast instead.
        /// </summary>
        private async Task ActivateSelectedDeviceAsync()
        {
            DataRowView row = _devicesGrid.SelectedItem as DataRowView;
            if (row == null)
            {
                ShowToast(MessageTexts.yT(), true);
                return;
            }

            string deviceId = WpfNative.FormKit.SafeStr(row, "DeviceId", string.Empty);
            string deviceName = WpfNative.FormKit.SafeStr(row, "DeviceName", string.Empty);

            // A row without an id returns quietly, with no toast.
            if (string.IsNullOrWhiteSpace(deviceId)) return;

            // _lanUrlsCombo.SelectedItem may be null when the combo is empty, and the null URL is
            // passed on to the manager as is.
            string selectedUrl = _lanUrlsCombo.SelectedItem as string;
            var state = await MobileGatewayHostManager.ActivateDeviceAsync(deviceId, selectedUrl);
            // ApplyState ignores a null state, so the grid keeps its rows; the toast branch below
            // then reports success, because only a non-null state can carry LastActionFailed.
            ApplyState(state);

            // A failed action shows the state's StatusMessage, or a MessageTexts fallback when
            // that is null, as a danger toast.
            if (state != null && state.LastActionFailed)
            {
                ShowToast(state.StatusMessage ?? MessageTexts.yt(), true);
            }
            else
            {
                ShowToast(MessageTexts.yU() + deviceName + MessageTexts.yu(), false);
            }
        }

        /// <summary>
        /// Same flow as activation, but calls DeleteDeviceAsync and always ends with the
        /// informational toast naming the device.
        /// </summary>
        private async Task DeleteSelectedDeviceAsync()
        {
            DataRowView row = _devicesGrid.SelectedItem as DataRowView;
            if (row == null)
            {
                ShowToast(MessageTexts.yV(), true);
                return;
            }

            string deviceId = WpfNative.FormKit.SafeStr(row, "DeviceId", string.Empty);
            string deviceName = WpfNative.FormKit.SafeStr(row, "DeviceName", string.Empty);

            if (string.IsNullOrWhiteSpace(deviceId)) return;

            string selectedUrl = _lanUrlsCombo.SelectedItem as string;
            var state = await MobileGatewayHostManager.DeleteDeviceAsync(deviceId, selectedUrl);
            ApplyState(state);
            ShowToast(MessageTexts.yv() + deviceName + MessageTexts.yW(), false);
        }

        /// <summary>
        /// Same flow as activation, but calls RevokeDeviceAsync and always ends with the
        /// informational toast naming the device.
        /// </summary>
        private async Task RevokeSelectedDeviceAsync()
        {
            DataRowView row = _devicesGrid.SelectedItem as DataRowView;
            if (row == null)
            {
                ShowToast(MessageTexts.yw(), true);
                return;
            }

            string deviceId = WpfNative.FormKit.SafeStr(row, "DeviceId", string.Empty);
            string deviceName = WpfNative.FormKit.SafeStr(row, "DeviceName", string.Empty);

            if (string.IsNullOrWhiteSpace(deviceId)) return;

            string selectedUrl = _lanUrlsCombo.SelectedItem as string;
            var state = await MobileGatewayHostManager.RevokeDeviceAsync(deviceId, selectedUrl);
            ApplyState(state);
            ShowToast(MessageTexts.yX() + deviceName + MessageTexts.yx(), false);
        }

        /// <summary>
        /// Pushes one gateway state into every part of the surface. The order matters: the state is
        /// cached first, so any copy handler triggered afterwards sees it, the combo is rebuilt
        /// under the suppression flag, and the device table is refilled last so the previous
        /// selection can be restored by id.
        /// </summary>
        private void ApplyState(MobileGatewayHostManager.DesktopGatewayState state)
        {
            if (state == null) return;

            _lastState = state;

            // The online and offline branches swap text, foreground and both badge brushes
            // together, so the badge never mixes colours from the two states.
            _statusBadgeText.Text = state.IsOnline ? ("☁️ مرتبط بالسحابة (" + state.Port + ")") : "⚠️ لا يمكن الوصول للسحابة";
            _statusBadgeText.Foreground = state.IsOnline ? EmeraldTextBrush : Brushes.White;
            _statusBadgeBorder.Background = state.IsOnline ? EmeraldSoftBrush : WpfNative.FormKit.DangerBrush();
            _statusBadgeBorder.BorderBrush = state.IsOnline ? EmeraldBorderBrush : WpfNative.FormKit.DangerBrush();

            _statGatewayState.Text = state.IsOnline ? $"☁️ مرتبط بالسحابة (المنفذ {state.Port})" : "⚠️ غير متصل";
            _statGatewayState.Foreground = state.IsOnline ? WpfNative.FormKit.SuccessBrush() : WpfNative.FormKit.DangerBrush();
            _statLanUrl.Text = state.PrimaryGatewayUrl ?? $"http://localhost:{state.Port}";

            // The same formatted code is written to the stat card and to the QR banner, so both
            // always match.
            string fmt = FormatPairingDigits(state.PairingCode);
            _statPairingCode.Text = fmt;
            _pairingCodeDisplay.Text = fmt;

            // Revoked devices are counted separately. With three devices, one of them revoked, and
            // GetMaxClients returning 5, the card shows "2 / 5" followed by the revoked count 1;
            // with no revoked devices it shows "2/5", and any negative limit is shown as "∞".
            int activeCount = state.Devices?.Count(d => !d.IsRevoked) ?? 0;
            int revokedCount = state.Devices?.Count(d => d.IsRevoked) ?? 0;
            int maxDevices = global::App.LicenseManager2.GetMaxClients();
            string maxLabel = maxDevices < 0 ? "∞" : maxDevices.ToString();
            _statDevicesCount.Text = revokedCount > 0
                ? $"{activeCount} / {maxLabel}  •  محظور {revokedCount}"
                : $"{activeCount}/{maxLabel}";

            // Null values are replaced with UiStrings.EmptyMarker() so that the collapsed blocks
            // always get a complete string.
            _pairingTokenDisplay.Text = UiStrings.hLO() + (state.PairingToken ?? UiStrings.EmptyMarker());
            _fingerprintDisplay.Text = UiStrings.hLo() + (state.ServerFingerprint ?? UiStrings.EmptyMarker()) + UiStrings.hLP() + (state.CompanyName ?? UiStrings.EmptyMarker());
            _expiresAtDisplay.Text = $"ينتهي الكود: {state.PairingExpiresAtUtc.ToLocalTime():yyyy/MM/dd HH:mm:ss}";

            // Clearing and refilling the combo fires SelectionChanged several times; without this
            // flag, each change would start a RefreshAsync. Inside a refresh that would be
            // dropped, but after device actions or code regeneration it would start a real extra
            // fetch.
            _suppressUrlComboChange = true;
            try
            {
                _lanUrlsCombo.Items.Clear();
                if (state.LanUrls != null)
                {
                    foreach (string url in state.LanUrls)
                    {
                        _lanUrlsCombo.Items.Add(url);
                    }
                }
                // When the state lists no LAN URLs, the primary URL alone is offered, so the combo
                // is not left empty while a usable URL exists.
                if (_lanUrlsCombo.Items.Count == 0 && !string.IsNullOrWhiteSpace(state.PrimaryGatewayUrl))
                {
                    _lanUrlsCombo.Items.Add(state.PrimaryGatewayUrl);
                }

                // The primary URL is selected when it is present in the list; otherwise the first
                // item is. A user's earlier pick is kept only if the state reports it as primary
                // again.
                if (!string.IsNullOrWhiteSpace(state.PrimaryGatewayUrl) && _lanUrlsCombo.Items.Contains(state.PrimaryGatewayUrl))
                {
                    _lanUrlsCombo.SelectedItem = state.PrimaryGatewayUrl;
                }
                else if (_lanUrlsCombo.Items.Count > 0)
                {
                    _lanUrlsCombo.SelectedIndex = 0;
                }
            }
            finally
            {
                _suppressUrlComboChange = false;
            }

            // Re-reads the profile on every apply, so profile changes made elsewhere reach the
            // cloud box by the next refresh at the latest.
            LoadCurrentCloudConnectionInfo();

            // The QR always shows the gateway payload merged with the cloud account, not the raw
            // QrPayloadJson.
            string qrPayloadJsonWithAccount = EnrichQrPayloadWithCloudAccount(state.QrPayloadJson);
            RenderQrPayload(qrPayloadJsonWithAccount);

            // The selected device id is captured before Rows.Clear discards the row views, so the
            // same device can be reselected after the rebuild.
            string selectedDeviceId = null;
            DataRowView selectedRow = _devicesGrid?.SelectedItem as DataRowView;
            if (selectedRow != null)
            {
                selectedDeviceId = WpfNative.FormKit.SafeStr(selectedRow, "DeviceId", string.Empty);
            }

            // Clearing and re-adding rows refreshes the grid through its bound DefaultView without
            // replacing ItemsSource.
            _devicesTable.Rows.Clear();
            if (state.Devices != null)
            {
                foreach (var device in state.Devices)
                {
                    DataRow row = _devicesTable.NewRow();
                    row["DeviceId"] = device.DeviceId ?? string.Empty;
                    row["DeviceName"] = string.IsNullOrWhiteSpace(device.DeviceName) ? UiStrings.hLQ() : device.DeviceName;
                    row["Platform"] = string.IsNullOrWhiteSpace(device.Platform) ? UiStrings.hLq() : device.Platform;
                    row["Connection"] = BuildConnectionLabel(device);
                    row["User"] = string.IsNullOrWhiteSpace(device.LastUserName) ? UiStrings.hLR() : device.LastUserName;
                    // Both timestamps are converted to local time and formatted as year/month/day
                    // with 24-hour time, for example "2024/03/05 14:07:09".
                    row["PairedAt"] = device.PairedAtUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
                    row["LastSeenUtc"] = device.LastSeenUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
                    row["Status"] = BuildDeviceStatusLabel(device);
                    _devicesTable.Rows.Add(row);
                }
            }

            // Reselects the row whose id matches, ignoring case, and stops at the first match; if
            // the device disappeared, nothing is selected.
            if (!string.IsNullOrWhiteSpace(selectedDeviceId))
            {
                foreach (DataRowView rowCheck in _devicesTable.DefaultView)
                {
                    string rowDeviceId = WpfNative.FormKit.SafeStr(rowCheck, "DeviceId", string.Empty);
                    if (string.Equals(rowDeviceId, selectedDeviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        _devicesGrid.SelectedItem = rowCheck;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Renders the payload as a QR image into _qrImage. A blank payload is replaced by
        /// UiStrings.hLr(), and any rendering failure is swallowed, leaving the previous image in
        /// place.
        /// </summary>
        private void RenderQrPayload(string payloadJson)
        {
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                payloadJson = UiStrings.hLr();
            }

            try
            {
                using (BarCodeControl barcodeControl = new BarCodeControl())
                {
                    barcodeControl.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
                    barcodeControl.BackColor = System.Drawing.Color.White;
                    barcodeControl.ForeColor = System.Drawing.Color.FromArgb(15, 23, 42);
                    barcodeControl.AutoModule = true;
                    barcodeControl.ShowText = false;
                    barcodeControl.Padding = new System.Windows.Forms.Padding(6);
                    barcodeControl.Size = new System.Drawing.Size(320, 320);
                    // Byte compaction carries the UTF-8 JSON as is, the lowest error-correction
                    // level leaves the most room for data, and the automatic version picks the
                    // smallest QR symbol that fits the text.
                    barcodeControl.Symbology = new DevExpress.XtraPrinting.BarCode.QRCodeGenerator
                    {
                        CompactionMode = DevExpress.XtraPrinting.BarCode.QRCodeCompactionMode.Byte,
                        ErrorCorrectionLevel = DevExpress.XtraPrinting.BarCode.QRCodeErrorCorrectionLevel.L,
                        Version = DevExpress.XtraPrinting.BarCode.QRCodeVersion.AutoVersion
                    };
                    barcodeControl.Text = payloadJson;
                    using (System.Drawing.Bitmap qrBitmap = new System.Drawing.Bitmap(320, 320))
                    {
                        // The WinForms control is drawn into a 320 by 320 GDI bitmap, which is
                        // then re-encoded as PNG so that WPF can load it.
                        barcodeControl.DrawToBitmap(qrBitmap, new System.Drawing.Rectangle(0, 0, 320, 320));
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            qrBitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                            memoryStream.Position = 0;
                            BitmapImage bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            // OnLoad decodes the whole stream during EndInit, so the image stays
                            // valid after the using block disposes the MemoryStream.
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.StreamSource = memoryStream;
                            bitmapImage.EndInit();
                            // Freezing makes the bitmap read-only and lets WPF share it across
                            // threads.
                            bitmapImage.Freeze();
                            _qrImage.Source = bitmapImage;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a cloud URL from the selected gateway URL, writes a desktop shortcut for it and
        /// launches the first installer found, or the URL itself when no installer exists. Any
        /// failure anywhere ends in a danger toast carrying the exception message.
        /// </summary>
        private void CopyCurrentQrDataUrl()
        {
            try
            {
                string qrText = _lanUrlsCombo.SelectedItem as string ?? _lastState?.PrimaryGatewayUrl ?? UiStrings.hKM();
                if (string.IsNullOrWhiteSpace(qrText))
                {
                    qrText = UiStrings.hKM();
                }
                string cloudUrl = qrText.Trim().TrimEnd('/') + UiStrings.Lu();
                // Four candidate paths under Program Files and Program Files (x86) are tried in
                // order, and the first existing file wins; installerPath stays null when none
                // exists.
                string installerPath = System.Linq.Enumerable.FirstOrDefault(
                    new string[]
                    {
                        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), UiStrings.hLS(), UiStrings.hLs(), UiStrings.hLT(), UiStrings.hLt()),
                        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), UiStrings.hLS(), UiStrings.hLs(), UiStrings.hLT(), UiStrings.hLt()),
                        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), UiStrings.hLU(), UiStrings.GLu(), UiStrings.hLT(), UiStrings.hLu()),
                        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), UiStrings.hLU(), UiStrings.GLu(), UiStrings.hLT(), UiStrings.hLu())
                    },
                    p => !string.IsNullOrWhiteSpace(p) && System.IO.File.Exists(p));

                string desktopShortcutPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    UiStrings.hLV()
                );

                // The shell COM object is created late-bound through its ProgID. If the ProgID
                // does not resolve, the shortcut step is skipped but the launch below still runs.
                Type shellLinkType = Type.GetTypeFromProgID(UiStrings.hLv());
                if (shellLinkType != null)
                {
                    dynamic windowsShell = Activator.CreateInstance(shellLinkType);
                    var shortcut = windowsShell.CreateShortcut(desktopShortcutPath);

                    // With an installer, the shortcut starts it with the cloud URL as an argument
                    // and takes its icon from the application assembly; without one, the shortcut
                    // points straight at the URL.
                    if (!string.IsNullOrWhiteSpace(installerPath))
                    {
                        shortcut.TargetPath = installerPath;
                        shortcut.Arguments = UiStrings.hLx() + cloudUrl;
                        shortcut.IconLocation = System.Windows.Application.ResourceAssembly.Location + UiStrings.hLy();
                    }
                    else
                    {
                        shortcut.TargetPath = cloudUrl;
                    }

                    shortcut.Description = UiStrings.hLZ();

                    shortcut.Save();
                }

                // UseShellExecute lets the shell open a URL in the default browser when no
                // installer was found, which plain process creation cannot do.
                if (!string.IsNullOrWhiteSpace(installerPath))
                {
                    WfProcess.Start(new ProcessStartInfo
                    {
                        FileName = installerPath,
                        Arguments = UiStrings.hLx() + cloudUrl,
                        UseShellExecute = true
                    });
                }
                else
                {
                    WfProcess.Start(new ProcessStartInfo
                    {
                        FileName = cloudUrl,
                        UseShellExecute = true
                    });
                }

                ShowToast(UiStrings.hLz(), false);
            }
            catch (Exception ex)
            {
                ShowToast(UiStrings.hlA() + ex.Message, true);
            }
        }

        /// <summary>
        /// Blank content is a silent no-op, so no toast is shown. Clipboard errors are swallowed,
        /// and the toast appears only after SetText has succeeded.
        /// </summary>
        private void CopyText(string content, string toastMessage)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(content))
                {
                    System.Windows.Clipboard.SetText(content);
                    ShowToast(toastMessage, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the toast's child text and brushes on every call, then shows it. Danger
        /// messages use the danger brush; all others use the dark background.
        /// </summary>
        private void ShowToast(string message, bool isDanger)
        {
            _toastHost.Background = isDanger ? WpfNative.FormKit.DangerBrush() : DarkToastBrush;
            _toastHost.CornerRadius = new CornerRadius(10);
            _toastHost.Padding = new Thickness(18, 9, 18, 9);
            _toastHost.Child = new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold
            };
            _toastHost.Visibility = Visibility.Visible;

            // Each call starts its own 3.8-second timer that collapses the toast and stops itself
            // after the first tick.
            DispatcherTimer toastTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3.8)
            };
            toastTimer.Tick += (_, __) =>
            {
                toastTimer.Stop();
                _toastHost.Visibility = Visibility.Collapsed;
            };
            toastTimer.Start();
        }

        /// <summary>
        /// A blank code shows "------". A six-character code is split 3 and 3 around
        /// UiStrings.FieldSeparator(), so "482913" becomes "482", the separator, then "913"; any
        /// other length is shown trimmed but otherwise unchanged.
        /// </summary>
        private static string FormatPairingDigits(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "------";
            string raw = code.Trim();
            if (raw.Length == 6)
            {
                return raw.Substring(0, 3) + UiStrings.FieldSeparator() + raw.Substring(3, 3);
            }
            return raw;
        }

        /// <summary>
        /// Maps a device's connection type and last client IP to a display label. The type is
        /// upper-cased before it is compared with the UiStrings constants, and the IP, when
        /// present, is embedded in the label.
        /// </summary>
        private static string BuildConnectionLabel(MobileGatewayHostManager.PairedDeviceItem device)
        {
            if (device == null) return UiStrings.hLe();
            // A null ConnectionType is replaced with UiStrings.hLF() before upper-casing, so it
            // can still match one of the known types below.
            string type = (device.ConnectionType ?? UiStrings.hLF()).Trim().ToUpperInvariant();
            string ip = (device.LastClientIp ?? string.Empty).Trim();

            if (type == UiStrings.hLf())
            {
                return UiStrings.hLG();
            }

            if (type == UiStrings.hLg())
            {
                if (!string.IsNullOrWhiteSpace(ip)) return UiStrings.hLH() + ip + UiStrings.EU();
                return UiStrings.hLh();
            }

            if (!string.IsNullOrWhiteSpace(ip)) return UiStrings.hLI() + ip + UiStrings.EU();
            return UiStrings.hLe();
        }

        /// <summary>
        /// Revoked status wins over recency. A device last seen within two minutes gets the
        /// UiStrings.hLj() label; older devices and a null device get UiStrings.hLi().
        /// </summary>
        private static string BuildDeviceStatusLabel(MobileGatewayHostManager.PairedDeviceItem device)
        {
            if (device == null) return UiStrings.hLi();
            if (device.IsRevoked) return UiStrings.hLJ();

            // For example, a device last seen 90 seconds ago counts as recent, while one last seen
            // 3 minutes ago does not; a future LastSeenUtc gives a negative span, which also
            // counts as recent.
            TimeSpan span = DateTimeOffset.UtcNow - device.LastSeenUtc;
            if (span.TotalMinutes <= 2) return UiStrings.hLj();
            return UiStrings.hLi();
        }

        /// <summary>
        /// Loaded can fire again after the control is re-attached, so polling resumes whenever the
        /// surface comes back and stops again on Unloaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) => StartLiveRefreshTimer();

        private void OnUnloaded(object sender, RoutedEventArgs e) => StopLiveRefreshTimer();

        /// <summary>
        /// Regenerates the pairing code for the selected URL and applies the returned state. The
        /// success toast is shown even when the manager returned null and ApplyState changed
        /// nothing.
        /// </summary>
        private async void OnRegenerateCodeClick(object sender, RoutedEventArgs e)
        {
            var desktopState = await MobileGatewayHostManager.RegeneratePairingCodeAsync(_lanUrlsCombo.SelectedItem as string);
            ApplyState(desktopState);
            ShowToast(MessageTexts.yS(), false);
        }

        /// <summary>
        /// Before the first fetch the code is empty, so CopyText does nothing and no toast appears.
        /// </summary>
        private void CopyPairingCode()
        {
            string code = _lastState?.PairingCode ?? string.Empty;
            CopyText(code, UiStrings.hlb());
        }

        /// <summary>
        /// Rebuilds the cloud box and the QR from the current profile and the cached state without
        /// contacting the gateway; when nothing has been fetched yet, only the cloud box updates.
        /// </summary>
        private void RefreshCloudInfoAndQr()
        {
            LoadCurrentCloudConnectionInfo();
            if (_lastState != null)
            {
                RenderQrPayload(EnrichQrPayloadWithCloudAccount(_lastState.QrPayloadJson));
            }
        }
    }
}
