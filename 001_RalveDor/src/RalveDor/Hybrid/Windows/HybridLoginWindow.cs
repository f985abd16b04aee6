/*
 * Shows a borderless, maximized, right-to-left sign-in window whose whole visual tree is built in
 * code. On load it probes the configured MySQL connection and reads users, company identity and
 * the hide-list setting on a worker thread, then shows either a user list, a typed-name quick
 * sign-in, or an offline panel with a background server diagnosis. RunUntilSignedIn pumps a nested
 * dispatcher frame; success in FinishSuccessfulSignInAsync or the Closed handler stops it.
 * Credential checks run on worker threads, optionally with a per-user database choice. A
 * background-fetched password hash lets a locally matching password start sign-in on its own. The
 * flags _busy, _offline, _handingOff and _outcome decide which of these paths may run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using BCrypt.Net;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Hybrid.Models;
using RalveDor.Hybrid.Services;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using WinFormsPoint = System.Drawing.Point;

namespace RalveDor.Hybrid.Windows
{
    /// <summary>
    /// شاشة دخول هجين بتصميم عرضي داخل إطار كامل الشاشة.
    /// </summary>
    public sealed class HybridLoginWindow : Window
    {
        #region الخطوط والألوان والثوابت

        // ألوان الشاشة: خلفية كحلية فاتحة، نصوص بدرجات مختلفة لتسلسل بصري واضح.
        private static readonly Brush TextSoft = MelroliaStartupStage.TextSoft;
        private static readonly Brush TextFaint = MelroliaStartupStage.TextFaint;
        private static readonly Brush GlassFill = MelroliaStartupStage.GlassFill;
        /// <summary>
        /// Built through the Brush helper, so it is frozen. SelectUser paints the chosen user's
        /// button with it and resets the other buttons to transparent.
        /// </summary>
        private static readonly Brush GlassSelected = Brush(Color.FromArgb(42, 255, 255, 255));
        private static readonly Brush GlassLine = MelroliaStartupStage.GlassLine;
        private static readonly Brush FieldFill = MelroliaStartupStage.FieldFill;
        /// <summary>
        /// Normal colour of the password field's bottom border. SetMessage switches to
        /// FieldAccentError only while an error message is visible and back to this otherwise.
        /// </summary>
        private static readonly Brush FieldAccent = Brush(Color.FromRgb(59, 130, 246));
        private static readonly Brush FieldAccentError = Brush(Color.FromRgb(248, 113, 113));
        private static readonly Brush Ink = MelroliaStartupStage.Ink;
        private static readonly Brush InkMuted = MelroliaStartupStage.InkMuted;
        private static readonly Brush Accent = MelroliaStartupStage.Accent;
        private static readonly Brush BrandOrange = MelroliaStartupStage.BrandOrange;
        private static readonly Brush ChipNeutral = Brush(Color.FromRgb(226, 232, 240));
        /// <summary>
        /// Translucent fill for the Caps Lock chip. The chip's visibility is driven by
        /// UpdateCapsLockIndicator.
        /// </summary>
        private static readonly Brush CapsFill = Brush(Color.FromArgb(48, 251, 191, 36));
        private static readonly Brush CapsText = MelroliaStartupStage.WarnText;
        private static readonly Brush ErrorText = MelroliaStartupStage.ErrorText;
        private static readonly Brush DotOk = MelroliaStartupStage.DotOk;
        private static readonly Brush DotWait = MelroliaStartupStage.DotWait;
        private static readonly Brush DotBad = MelroliaStartupStage.DotBad;
        private static readonly FontFamily IconFont = MelroliaStartupStage.IconFont;

        #endregion

        #region الحقول والخصائص

        /// <summary>
        /// The three services are never null after construction, because the constructor
        /// substitutes default instances for null arguments.
        /// </summary>
        private readonly HybridAuthenticationService _authService;
        private readonly HybridDatabaseDialogService _databaseDialogService;
        private readonly HybridPerformanceLogger _logger;
        /// <summary>
        /// Users from the most recent successful probe, already stripped of null entries and blank
        /// user names. StartupAsync replaces the contents after each connected probe, and the
        /// quick-sign-in name lookup searches this list.
        /// </summary>
        private readonly List<HybridUserDto> _users = new List<HybridUserDto>();
        /// <summary>
        /// Maps each rendered user button to its user, so SelectUser can repaint the highlight.
        /// RenderUsers clears it together with the panel, so a re-probe never keeps buttons from an
        /// older list.
        /// </summary>
        private readonly Dictionary<Button, HybridUserDto> _userButtons = new Dictionary<Button, HybridUserDto>();

        private Border _orgMark;
        private Image _orgLogo;
        private TextBlock _orgMarkText;
        private TextBlock _orgName;
        private TextBlock _orgSub;
        private Ellipse _connDot;
        private TextBlock _connText;
        private Button _dbButton;
        private Border _avatar;
        private Image _avatarImage;
        private TextBlock _avatarText;
        private TextBlock _nameText;
        private TextBlock _roleText;
        private StackPanel _formPanel;
        private Border _userNameHost;
        private Border _passwordField;
        private Border _capsChip;
        private TextBox _userNameBox;
        private TextBox _passwordTextBox;
        private PasswordBox _passwordBox;
        private TextBlock _watermark;
        private TextBlock _messageText;
        private Button _goButton;
        private Button _revealButton;
        private Button _langButton;
        private StackPanel _busyPanel;
        private TextBlock _busyText;
        private Border _offlinePanel;
        private TextBlock _offlineDetail;
        private ScrollViewer _usersScroll;
        private StackPanel _usersPanel;
        /// <summary>
        /// The user shown in the centre. It stays null in quick mode, where ResolveTargetUser
        /// builds the target from the typed name instead.
        /// </summary>
        private HybridUserDto _selectedUser;
        /// <summary>
        /// True while a probe, sign-in or database selection is running. SignInAsync, TryAutoLogin
        /// and SelectDatabaseAsync refuse to start while it is set, and SetBusy hides the form.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set when the last probe failed. It keeps the form hidden through SetBusy, blocks
        /// sign-in, and lets background diagnosis callbacks know the offline panel is still
        /// showing.
        /// </summary>
        private bool _offline;
        /// <summary>
        /// Incremented once per diagnosis started. A finishing probe compares its own number with
        /// this value and discards its result if a newer probe has begun.
        /// </summary>
        private int _offlineProbeAttempt;
        /// <summary>
        /// Chooses which control holds the password: the masked PasswordBox when false, the plain
        /// TextBox when true. GetPasswordText, focus handling and virtual-keyboard edits all read
        /// it.
        /// </summary>
        private bool _passwordVisible;
        /// <summary>
        /// Quick mode flag from the probe. When true the user list is never shown, and the user
        /// name comes from the typed text box.
        /// </summary>
        private bool _hideUserList;
        /// <summary>
        /// Stored password hash for the current target user, fetched in the background.
        /// TryAutoLogin compares typed text against it. It is reset to null whenever a different
        /// user is selected.
        /// </summary>
        private string _cachedTargetUserHash;
        /// <summary>
        /// Cancels the previous background hash fetch or verification each time TryAutoLogin starts
        /// a new one. This way only the latest keystroke can trigger sign-in.
        /// </summary>
        private CancellationTokenSource _autoLoginCts;
        /// <summary>
        /// The nested frame pushed by RunUntilSignedIn. Setting its Continue to false returns
        /// control to the caller. It is null whenever no frame is running.
        /// </summary>
        private DispatcherFrame _signInFrame;
        /// <summary>
        /// Null until the sign-in is decided. It becomes true on success and false when the user
        /// cancels database selection. RunUntilSignedIn reports success only for true.
        /// </summary>
        private bool? _outcome;
        /// <summary>
        /// Set on success. Together with _handoffEnded it makes the Closing handler cancel any
        /// close until EndHandoff runs.
        /// </summary>
        private bool _handingOff;
        /// <summary>
        /// Set by EndHandoff before it closes the window, so a second call does nothing and the
        /// Closing handler no longer blocks.
        /// </summary>
        private bool _handoffEnded;
        /// <summary>
        /// Set by the Closed handler. RunUntilSignedIn returns false if the window closed, even
        /// when _outcome was already true.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// WinForms on-screen keyboard, created on first use and recreated after it has been
        /// disposed.
        /// </summary>
        private FrmPosVirtualKeyboard _virtualKeyboard;

        /// <summary>
        /// المستخدم الذي تم تسجيل دخوله بعد إغلاق النافذة.
        /// </summary>
        public HybridUserDto LoggedUser { get; private set; }

        #endregion

        #region المُنشئ

        /// <summary>
        /// ينشيء شاشة الدخول الهجين بالخدمات المطلوبة، ويُعدها كنافذة كاملة الشاشة.
        /// </summary>
        public HybridLoginWindow(
            HybridAuthenticationService authService,
            HybridDatabaseDialogService databaseDialogService,
            HybridPerformanceLogger logger)
        {
            // Null arguments fall back to default instances, so the rest of the class never checks
            // these services for null.
            _authService = authService ?? new HybridAuthenticationService();
            _databaseDialogService = databaseDialogService ?? new HybridDatabaseDialogService();
            _logger = logger ?? new HybridPerformanceLogger();

            // نافذة كاملة الشاشة بلا إطار.
            Title = "دقيق كيو- MELROLIA Q- تسجيل الدخول";
            // No chrome and no resizing. FormKit.PlaceMaximizedOnLaunchMonitor below sets the
            // position and size instead.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = true;
            Topmost = false;

            // الواجهة عربية دائماً بغض النظر عن لغة الويندوز الافتراضية.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily(MelroliaStartupStage.UiFontFamily);
            Background = Brush(Color.FromRgb(8, 18, 48));
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            MelroliaAppIcon.Apply(this);
            FormKit.PlaceMaximizedOnLaunchMonitor(this);

            // Layout is built before the handlers are attached, because those handlers read the
            // fields BuildLayout assigns, such as _avatar, _passwordBox and _formPanel.
            BuildLayout();
            Loaded += OnHybridLoginLoaded;
            SizeChanged += OnHybridLoginSizeChanged;
            ContentRendered += OnHybridLoginContentRendered;
            Activated += OnHybridLoginActivated;
            PreviewKeyDown += OnWindowPreviewKeyDown;
            PreviewKeyUp += OnWindowPreviewKeyUp;
            // InputLanguageManager.Current is application-wide. OnHybridLoginClosed removes this
            // subscription so the manager stops calling into a closed window.
            InputLanguageManager.Current.InputLanguageChanged += OnInputLanguageChanged;
            // Two Closed handlers run in this order: the first removes the language subscription,
            // the second marks the window closed, stops the sign-in frame and closes the on-screen
            // keyboard. Closing may cancel the close during handoff.
            Closed += OnHybridLoginClosed;
            Closing += OnHybridLoginClosing;
            Closed += OnHybridLoginClosedSignInFrame;
        }

        #endregion

        #region تدفق الدخول

        /// <summary>
        /// يعرض الشاشة ويشغّل حلقة الرسائل حتى ينجح الدخول أو تُغلق النافذة.
        /// </summary>
        public bool RunUntilSignedIn()
        {
            // A nested frame lets the caller block here while the dispatcher keeps handling this
            // window's input and async continuations.
            DispatcherFrame frame = new DispatcherFrame();
            _signInFrame = frame;
            try
            {
                Show();
                // Show raises Loaded, which awaits; if the window already closed or succeeded,
                // pushing a frame would leave nothing to stop it.
                if (!_closed && _outcome != true)
                {
                    // Returns once FinishSuccessfulSignInAsync or OnHybridLoginClosedSignInFrame
                    // sets Continue to false.
                    Dispatcher.PushFrame(frame);
                }
            }
            finally
            {
                // Cleared in finally so later success or close handlers do not write to a frame
                // that has already ended.
                _signInFrame = null;
            }
            // Success needs both a true outcome and a window that is still open. The window is
            // left open on success so the caller can show the next screen before calling
            // EndHandoff.
            return _outcome == true && !_closed;
        }

        /// <summary>
        /// ينهي دورة الدخول ويحرر النافذة ثم يغلقها.
        /// </summary>
        public void EndHandoff()
        {
            // Idempotent: only the first call releases and closes the window.
            if (_handoffEnded)
            {
                return;
            }

            // Must be set before Close, otherwise OnHybridLoginClosing would see _handingOff true
            // and cancel the close.
            _handoffEnded = true;
            // Clears the application-wide wait cursor that SignInAsync's success path leaves
            // untouched.
            Mouse.OverrideCursor = null;
            if (!_closed)
            {
                // The current native handle is passed to NativeWindowHelper.Release before
                // closing, and only while the window is still open.
                global::ItemEditor.NativeWindowHelper.Release(new WindowInteropHelper(this).Handle);
                Close();
            }
        }

        #endregion

        #region بناء واجهة الشاشة

        /// <summary>
        /// Frozen brushes cannot be changed afterwards, which lets the static fields be shared by
        /// every element and every instance.
        /// </summary>
        private static SolidColorBrush Brush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// يبني شاشة الدخول: الخلفية ثم شريط الهوية والمنطقة الوسطى والشريط السفلي.
        /// </summary>
        private void BuildLayout()
        {
            // Grid children stack in insertion order, so the backdrop is drawn first and the
            // header, centre and footer float over it in the same single cell.
            Grid root = new Grid();
            root.Children.Add(BuildBackdrop());
            root.Children.Add(BuildOrgHeader());
            root.Children.Add(BuildCenter());
            root.Children.Add(BuildUsersSelector());
            Content = root;
        }

        /// <summary>
        /// يبني خلفية النافذة عبر المفتاح المشترك لشاشة التحميل، ليتقاسم النظامان خلفية واحدة مطابقة.
        /// </summary>
        private static UIElement BuildBackdrop()
        {
            return MelroliaStartupStage.Backdrop();
        }

        /// <summary>
        /// يبني شريط الهوية العلوي: مؤسسة النظام على اليسار وحالة الاتصال وزر الخادم على اليمين.
        /// </summary>
        private UIElement BuildOrgHeader()
        {
            // Three columns: an auto column for the brand, a star column that absorbs the spare
            // width, and an auto column for the connection status and server button. Under the
            // window's right-to-left flow, column 0 is laid out from the right edge.
            Grid header = new Grid
            {
                Margin = new Thickness(28, 22, 28, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
            });
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
            });

            // العلامة هي لوجو المؤسسة إن توفر، وإلا تظهر علامة الخط المألوفة.
            _orgMarkText = new TextBlock
            {
                Text = "DQ",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _orgLogo = new Image
            {
                Stretch = Stretch.Uniform,
                Visibility = Visibility.Collapsed,
            };
            Grid markContent = new Grid();
            markContent.Children.Add(_orgMarkText);
            markContent.Children.Add(_orgLogo);
            _orgMark = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(10),
                Background = BrandOrange,
                Child = markContent,
            };

            StackPanel orgText = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            _orgName = new TextBlock
            {
                Text = MelroliaStartupStage.ProductName(),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 14.5,
                FontWeight = FontWeights.Bold,
            };
            _orgSub = new TextBlock
            {
                Text = "نظام المحاسبة",
                Foreground = TextFaint,
                FontSize = 11.5,
            };
            orgText.Children.Add(_orgName);
            orgText.Children.Add(_orgSub);

            StackPanel brand = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            brand.Children.Add(_orgMark);
            brand.Children.Add(orgText);
            Grid.SetColumn(brand, 0);
            header.Children.Add(brand);

            StackPanel rightSide = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Starts in the waiting colour. ApplyConnectionState recolours it as the probe
            // progresses.
            _connDot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = DotWait,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _connText = new TextBlock
            {
                Text = "جاري فحص الاتصال",
                Foreground = TextSoft,
                FontSize = 12.5,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            StackPanel connInner = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
            };
            connInner.Children.Add(_connDot);
            connInner.Children.Add(_connText);
            rightSide.Children.Add(new Border
            {
                Background = GlassFill,
                CornerRadius = new CornerRadius(15),
                Padding = new Thickness(12, 5, 12, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Child = connInner,
            });

            // Visibility is decided once, here, from IsMultiDatabaseEnabled. Later configuration
            // changes do not show or hide the button. SetBusy disables it while work runs.
            _dbButton = new Button
            {
                Content = "⚙  الخادم",
                Height = 30,
                MinWidth = 140,
                FontSize = 12.5,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "تغيير خادم قاعدة بيانات الدخول",
                Style = ButtonStyle(GlassFill, System.Windows.Media.Brushes.White, GlassLine, 15),
                Visibility = IsMultiDatabaseEnabled() ? Visibility.Visible : Visibility.Collapsed,
            };
            _dbButton.Click += DbButton_Click;
            rightSide.Children.Add(_dbButton);
            Grid.SetColumn(rightSide, 2);
            header.Children.Add(rightSide);

            return header;
        }

        /// <summary>
        /// يبني المنطقة الوسطى: الصورة والاسم والدور وصندوق كلمة السر.
        /// </summary>
        private UIElement BuildCenter()
        {
            // Fixed 440-wide column. The name and role texts use the same MaxWidth and trim with
            // an ellipsis instead of widening the layout.
            StackPanel center = new StackPanel
            {
                Width = 440,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 60, 0, 60),
            };

            // Gradient shown behind the initial when the user has no picture. It is frozen once
            // because it never changes.
            LinearGradientBrush avatarGradient = new LinearGradientBrush(
                Color.FromRgb(147, 180, 255),
                Color.FromRgb(61, 111, 232),
                45);
            avatarGradient.Freeze();

            // صورة المستخدم: حرفه الأول افتراضياً، وتُستبدل بالصورة من جدول المستخدمين عند توفرها.
            _avatarText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 48,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _avatarImage = new Image
            {
                Stretch = Stretch.UniformToFill,
                Visibility = Visibility.Collapsed,
            };
            Grid avatarContent = new Grid();
            avatarContent.Children.Add(_avatarText);
            avatarContent.Children.Add(_avatarImage);
            // A corner radius of half the size turns the square border into a circle.
            // ApplyCompactMetrics later resizes it and keeps radius and clip in step.
            _avatar = new Border
            {
                Width = 120,
                Height = 120,
                CornerRadius = new CornerRadius(60),
                Background = avatarGradient,
                BorderBrush = GlassLine,
                BorderThickness = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = avatarContent,
            };
            center.Children.Add(_avatar);

            _nameText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 27,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 440,
                Margin = new Thickness(0, 16, 0, 0),
            };
            _roleText = new TextBlock
            {
                Foreground = TextSoft,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 440,
            };
            center.Children.Add(_nameText);
            center.Children.Add(_roleText);

            // Holds the name box, password field, Caps chip, message and forgot link. SetBusy
            // collapses the whole panel while busy or offline.
            _formPanel = new StackPanel
            {
                Width = 320,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 0),
            };

            // في الدخول السريع يظهر مربع نصي لاسم المستخدم بديلاً عن صف الصور.
            _userNameBox = new TextBox
            {
                FontSize = 15,
                Foreground = Ink,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(10, 0, 10, 0),
                MaxLength = 64,
            };
            AutomationProperties.SetName(_userNameBox, "اسم المستخدم");
            _userNameBox.KeyDown += UserName_KeyDown;
            // Collapsed by default. RenderUsers shows it only when _hideUserList is true.
            _userNameHost = new Border
            {
                Height = 42,
                Background = FieldFill,
                CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 0, 0, 10),
                Visibility = Visibility.Collapsed,
                Child = _userNameBox,
            };
            _formPanel.Children.Add(_userNameHost);

            _passwordField = BuildPasswordField();
            _formPanel.Children.Add(_passwordField);

            // Starts collapsed. Visibility follows Caps Lock on key-up and on activation.
            _capsChip = new Border
            {
                Background = CapsFill,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    Text = "⇪  Caps Lock مفعّل",
                    Foreground = CapsText,
                    FontSize = 12.5,
                },
            };
            _formPanel.Children.Add(_capsChip);

            // Shared by errors and hints. SetMessage sets text, colour and visibility together,
            // and also colours the password field's border.
            _messageText = new TextBlock
            {
                FontSize = 12.8,
                Foreground = ErrorText,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 520,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            _formPanel.Children.Add(_messageText);

            // The hover colour is set by hand in the two handlers below, since the style's
            // foreground stays TextSoft.
            Button forgot = new Button
            {
                Content = "🔐  نسيت كلمة المرور؟",
                FontSize = 13,
                Height = 30,
                MinWidth = 120,
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0),
                Style = ButtonStyle(System.Windows.Media.Brushes.Transparent, TextSoft, System.Windows.Media.Brushes.Transparent, 6),
            };
            forgot.MouseEnter += delegate { forgot.Foreground = System.Windows.Media.Brushes.White; };
            forgot.MouseLeave += delegate { forgot.Foreground = TextSoft; };
            forgot.Click += Forgot_Click;
            _formPanel.Children.Add(forgot);

            center.Children.Add(_formPanel);

            // Shown in place of the form while busy. FinishSuccessfulSignInAsync reuses _busyText
            // for the preparation message after success.
            _busyText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            _busyPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 26, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            _busyPanel.Children.Add(_busyText);
            _busyPanel.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Width = 180,
                Height = 3,
                Margin = new Thickness(0, 12, 0, 0),
                Foreground = System.Windows.Media.Brushes.White,
                Background = GlassFill,
                BorderThickness = new Thickness(0),
            });
            center.Children.Add(_busyPanel);

            // Added last, so it sits below the form. EnterOfflineMode shows it and hides the form
            // and user list.
            _offlinePanel = BuildOfflinePanel();
            center.Children.Add(_offlinePanel);

            return center;
        }

        /// <summary>
        /// يبني صندوق كلمة السر مع زر الدخول وزر إظهار/إخفاء السر وزر لغة الكتابة.
        /// </summary>
        private Border BuildPasswordField()
        {
            // Five columns: 42 for the sign-in button, a star column shared by the watermark and
            // both password controls, auto for the reveal button, then 40 and 36 for the language
            // and keyboard buttons.
            Grid grid = new Grid { Height = 42 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });

            _goButton = new Button
            {
                Width = 32,
                Height = 32,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "تسجيل الدخول",
                Content = GoIcon(),
                Style = ButtonStyle(Accent, System.Windows.Media.Brushes.White, Accent, 7),
            };
            AutomationProperties.SetName(_goButton, "تسجيل الدخول");
            // Clicking goes through the same SignInAsync guards as Enter and auto sign-in, so a
            // click while busy or offline does nothing.
            _goButton.Click += async delegate { await SignInAsync(); };
            Grid.SetColumn(_goButton, 0);
            grid.Children.Add(_goButton);

            // Placed in the same column behind the password controls. IsHitTestVisible is false so
            // clicks pass through to the box underneath. UpdatePasswordVisuals hides it once text
            // exists.
            _watermark = new TextBlock
            {
                Text = "كلمة المرور",
                Foreground = InkMuted,
                FontSize = 14.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
                IsHitTestVisible = false,
            };
            Grid.SetColumn(_watermark, 1);
            grid.Children.Add(_watermark);

            // Left-to-right flow keeps typed characters in order inside the right-to-left window.
            // MaxLength 128 matches the plain text twin, so copying between them never truncates.
            _passwordBox = new PasswordBox
            {
                FontSize = 15,
                Foreground = Ink,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FlowDirection = FlowDirection.LeftToRight,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                MaxLength = 128,
            };
            AutomationProperties.SetName(_passwordBox, "كلمة المرور");
            // Every change re-evaluates the reveal button, watermark and message, and may start an
            // auto sign-in check.
            _passwordBox.PasswordChanged += delegate { UpdatePasswordVisuals(); };
            _passwordBox.KeyDown += PasswordBox_KeyDown;
            Grid.SetColumn(_passwordBox, 1);
            grid.Children.Add(_passwordBox);

            // Plain-text twin used while the password is revealed. It has the same handlers as the
            // PasswordBox, so GetPasswordText and auto sign-in behave the same in either mode.
            _passwordTextBox = new TextBox
            {
                FontSize = 15,
                Foreground = Ink,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FlowDirection = FlowDirection.LeftToRight,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                MaxLength = 128,
                Visibility = Visibility.Collapsed,
            };
            _passwordTextBox.TextChanged += delegate { UpdatePasswordVisuals(); };
            _passwordTextBox.KeyDown += PasswordBox_KeyDown;
            Grid.SetColumn(_passwordTextBox, 1);
            grid.Children.Add(_passwordTextBox);

            // Collapsed until there is text to reveal. RevealButton_Click swaps its glyph and
            // tooltip with each toggle.
            _revealButton = new Button
            {
                Width = 30,
                Height = 30,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "إظهار كلمة المرور",
                FontFamily = IconFont,
                FontSize = 14,
                Content = "\uE7B3",
                Visibility = Visibility.Collapsed,
                Style = ButtonStyle(System.Windows.Media.Brushes.Transparent, InkMuted, System.Windows.Media.Brushes.Transparent, 6),
            };
            AutomationProperties.SetName(_revealButton, "إظهار كلمة المرور");
            _revealButton.Click += RevealButton_Click;
            Grid.SetColumn(_revealButton, 2);
            grid.Children.Add(_revealButton);

            // No initial content is set here. UpdateLanguageIndicator fills it from the current
            // input language on load and on activation.
            _langButton = new Button
            {
                Width = 30,
                Height = 26,
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                ToolTip = "تغيير لغة الكتابة",
                Style = ButtonStyle(ChipNeutral, Ink, ChipNeutral, 6),
            };
            AutomationProperties.SetName(_langButton, "لغة الكتابة");
            _langButton.Click += LangButton_Click;
            Grid.SetColumn(_langButton, 3);
            grid.Children.Add(_langButton);

            Button kbButton = new Button
            {
                Width = 30,
                Height = 26,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "لوحة المفاتيح المرئية",
                FontFamily = IconFont,
                FontSize = 14,
                Content = "\uE765",
                Margin = new Thickness(2, 0, 4, 0),
                Style = ButtonStyle(ChipNeutral, Ink, ChipNeutral, 6),
            };
            AutomationProperties.SetName(kbButton, "لوحة المفاتيح المرئية");
            kbButton.Click += delegate { ToggleVirtualKeyboard(); };
            Grid.SetColumn(kbButton, 4);
            grid.Children.Add(kbButton);

            // Only the bottom border is drawn, as an underline. The TranslateTransform is created
            // here because ShakePasswordField animates its X and does nothing when the transform
            // is missing.
            return new Border
            {
                Background = FieldFill,
                CornerRadius = new CornerRadius(9),
                BorderBrush = FieldAccent,
                BorderThickness = new Thickness(0, 0, 0, 2),
                RenderTransform = new TranslateTransform(),
                Child = grid,
            };
        }

        /// <summary>
        /// The geometry is a horizontal stroke with a chevron at its end. Forcing left-to-right
        /// stops WPF mirroring it under the window's right-to-left flow.
        /// </summary>
        private static UIElement GoIcon()
        {
            return new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M3 12 H18 M12 5 L19 12 L12 19"),
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 18,
                Height = 18,
                FlowDirection = FlowDirection.LeftToRight,
            };
        }

        /// <summary>
        /// يبني لوحة إخفاق الاتصال التي تظهر بدلاً من صف الصور، فيها إعادة الفحص وفتح إعداد الخادم.
        /// </summary>
        private Border BuildOfflinePanel()
        {
            // Title, then a detail line and two actions. _offlineDetail is rewritten by
            // EnterOfflineMode, the background diagnosis, and a failed attempt to open settings.
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "⚠  تعذر الاتصال بقاعدة البيانات",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            _offlineDetail = new TextBlock
            {
                Foreground = TextSoft,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
            };
            panel.Children.Add(_offlineDetail);

            StackPanel actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
            };
            Button retry = new Button
            {
                Content = "↻  إعادة الفحص",
                Height = 34,
                MinWidth = 120,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = ButtonStyle(System.Windows.Media.Brushes.White, Ink, System.Windows.Media.Brushes.White, 8),
            };
            // Retry reruns the full probe. StartupAsync first clears _offline and hides this
            // panel.
            retry.Click += async delegate { await StartupAsync(); };
            actions.Children.Add(retry);

            Button server = new Button
            {
                Content = "⚙  إعداد الخادم",
                Height = 34,
                MinWidth = 120,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(8, 0, 0, 0),
                Style = ButtonStyle(System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.White, GlassLine, 8),
            };
            // Re-probes only when OpenConnectionSettings ran without throwing. When it fails, the
            // detail text already explains the failure and the panel stays.
            server.Click += async delegate
            {
                if (OpenConnectionSettings())
                {
                    await StartupAsync();
                }
            };
            actions.Children.Add(server);

            panel.Children.Add(actions);

            // The semi-transparent dark fill keeps the text readable over the shared backdrop. The
            // panel starts collapsed.
            return new Border
            {
                Width = 420,
                Margin = new Thickness(0, 22, 0, 0),
                Padding = new Thickness(18, 16, 18, 16),
                CornerRadius = new CornerRadius(12),
                Background = Brush(Color.FromArgb(115, 8, 18, 48)),
                BorderBrush = GlassLine,
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed,
                Child = panel,
            };
        }

        /// <summary>
        /// يبني الشريط السفلي: قائمة المستخدمين وأزرار التصغير والإغلاق ولوحة المفاتيح المرئية.
        /// </summary>
        private UIElement BuildUsersSelector()
        {
            // Footer pinned to the bottom: the user list in column 0, a star spacer, and
            // maintenance controls in column 2.
            Grid footer = new Grid
            {
                Margin = new Thickness(22, 0, 26, 22),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _usersPanel = new StackPanel();
            // The 300 limit here is replaced by ApplyCompactMetrics with a height-based value. The
            // list starts collapsed until RenderUsers decides to show it.
            _usersScroll = new ScrollViewer
            {
                Width = 250,
                MaxHeight = 300,
                VerticalAlignment = VerticalAlignment.Bottom,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Visibility = Visibility.Collapsed,
                Content = _usersPanel,
            };
            Grid.SetColumn(_usersScroll, 0);
            footer.Children.Add(_usersScroll);

            StackPanel maintenance = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            maintenance.Children.Add(new TextBlock
            {
                Text = "نظام النجمة للبرمجيات | " + AppVersionText(),
                Foreground = TextFaint,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            });
            Button minimize = MaintenanceButton("\uE921", "تصغير الشاشة");
            minimize.Click += delegate { WindowState = WindowState.Minimized; };
            maintenance.Children.Add(minimize);
            Button shutdown = MaintenanceButton("\uE7E8", "إغلاق النظام");
            shutdown.Margin = new Thickness(8, 0, 0, 0);
            // Close goes through OnHybridLoginClosing, so during a sign-in handoff this button has
            // no effect until EndHandoff runs.
            shutdown.Click += delegate { Close(); };
            maintenance.Children.Add(shutdown);
            Button keyboard = MaintenanceButton("\uE765", "لوحة المفاتيح المرئية");
            keyboard.Margin = new Thickness(8, 0, 0, 0);
            keyboard.Click += delegate { ToggleVirtualKeyboard(); };
            maintenance.Children.Add(keyboard);
            Grid.SetColumn(maintenance, 2);
            footer.Children.Add(maintenance);

            return footer;
        }

        /// <summary>
        /// يفتح أو يغلق لوحة المفاتيح الافتراضية ويموضعها أسفل نافذة تسجيل الدخول.
        /// </summary>
        private void ToggleVirtualKeyboard()
        {
            // A closed WinForms form is disposed and cannot be shown again, so a new one is
            // created in that case.
            if (_virtualKeyboard == null || _virtualKeyboard.IsDisposed)
            {
                _virtualKeyboard = new FrmPosVirtualKeyboard(null, true);
                // Each key pressed on the on-screen keyboard is delivered to
                // OnVirtualKeyboardKeyStroke, which edits the password controls.
                _virtualKeyboard.OnKeyStroke = OnVirtualKeyboardKeyStroke;
                _virtualKeyboard.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                // Centres horizontally and places the keyboard 35 units above the window bottom,
                // clamped at 0. For example, Left 0, width 1920 and keyboard width 800 give (1920
                // - 800) / 2 = 560; Top 0, height 1080 and keyboard height 300 give 1080 - 300 -
                // 35 = 745.
                int kbLeft = Math.Max(0, (int)(Left + (ActualWidth - _virtualKeyboard.Width) / 2.0));
                int kbTop = Math.Max(0, (int)(Top + ActualHeight - _virtualKeyboard.Height - 35));
                _virtualKeyboard.Location = new WinFormsPoint(kbLeft, kbTop);
                _virtualKeyboard.Show();
            }
            else
            {
                // An existing keyboard toggles: it is hidden when visible, or repositioned with
                // the same formula and shown, so it follows a window that has moved.
                if (_virtualKeyboard.Visible)
                {
                    _virtualKeyboard.Hide();
                }
                else
                {
                    int kbLeft = Math.Max(0, (int)(Left + (ActualWidth - _virtualKeyboard.Width) / 2.0));
                    int kbTop = Math.Max(0, (int)(Top + ActualHeight - _virtualKeyboard.Height - 35));
                    _virtualKeyboard.Location = new WinFormsPoint(kbLeft, kbTop);
                    _virtualKeyboard.Show();
                }
            }
        }

        /// <summary>
        /// Called from the Closed handler. Any exception from closing the form is swallowed so
        /// window shutdown continues, and the field is cleared only after a successful Close.
        /// </summary>
        private void CloseVirtualKeyboard()
        {
            try
            {
                if (_virtualKeyboard != null && !_virtualKeyboard.IsDisposed)
                {
                    _virtualKeyboard.Close();
                    _virtualKeyboard = null;
                }
            }
            catch
            {
                // محاولة إيقاف هادئة
            }
        }

        private static Button MaintenanceButton(string icon, string tooltip)
        {
            return MelroliaStartupStage.IconButton(icon, tooltip);
        }

        /// <summary>
        /// Row button with a 34-wide initial badge and a star column for two trimmed lines of text.
        /// The user is stored in Tag and also recorded in _userButtons by the caller.
        /// </summary>
        private Button UserButton(HybridUserDto user)
        {
            Grid inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border avatar = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = GlassLine,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = InitialOf(user),
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Grid.SetColumn(avatar, 0);
            inner.Children.Add(avatar);

            StackPanel textPanel = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            textPanel.Children.Add(new TextBlock
            {
                Text = DisplayLabel(user),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = UserNameAndRole(user),
                Foreground = TextFaint,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(textPanel, 1);
            inner.Children.Add(textPanel);

            Button button = new Button
            {
                Content = inner,
                Height = 48,
                Margin = new Thickness(0, 0, 0, 2),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = UserButtonStyle(),
                Tag = user,
            };
            AutomationProperties.SetName(button, DisplayLabel(user));
            // Selecting from the list always moves focus to the password.
            button.Click += delegate { SelectUser(user, true); };
            return button;
        }

        private static Style ButtonStyle(Brush background, Brush foreground, Brush border, double radius)
        {
            return MelroliaStartupStage.ButtonStyle(background, foreground, border, radius);
        }

        /// <summary>
        /// Starts from the shared transparent style and adds horizontal padding so the content does
        /// not touch the button edges.
        /// </summary>
        private static Style UserButtonStyle()
        {
            Style style = ButtonStyle(System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.White, System.Windows.Media.Brushes.Transparent, 8);
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 0, 8, 0)));
            return style;
        }

        #endregion

        #region تخطيط الشاشة والاستجابة للحجم

        /// <summary>
        /// يضبط أحجام العناصر يدوياً بناء على ارتفاع النافذة الحالية لتجنب بروز الحواف السفلية أو اختلال الأزرار.
        /// </summary>
        private void ApplyCompactMetrics()
        {
            // Before the first layout pass ActualHeight is 0, and the avatar may not be built yet,
            // so there is nothing to size.
            if (ActualHeight <= 0 || _avatar == null)
            {
                return;
            }
            // Windows shorter than 700 use the compact set: avatar 96 instead of 120, initial 38
            // instead of 48, name 23 instead of 27.
            bool compact = ActualHeight < 700;
            double size = compact ? 96 : 120;
            _avatar.Width = size;
            _avatar.Height = size;
            _avatar.CornerRadius = new CornerRadius(size / 2.0);
            // The clip radius allows for the 4-unit border on each side. For size 120 the inset is
            // 56, giving a circle of radius 56 centred at (56, 56) inside the 112-unit inner area;
            // for 96 it is 44.
            double inset = size / 2.0 - 4.0;
            _avatarImage.Clip = new EllipseGeometry(new System.Windows.Point(inset, inset), inset, inset);
            _avatarText.FontSize = compact ? 38 : 48;
            _nameText.FontSize = compact ? 23 : 27;
            // The list may use 38 percent of the height but never less than 140. For example, 1080
            // gives 410.4, while 300 gives 114, which is raised to 140.
            _usersScroll.MaxHeight = Math.Max(140, ActualHeight * 0.38);
        }

        #endregion

        #region فحص الاتصال والاستكشاف

        /// <summary>
        /// يكتشف النظام في الخلفية ثم يحدث واجهة الدخول بالنتيجة، بحيث يفحص الاتصال ويحمل المستخدمين دون أن يحجب الواجهة.
        /// </summary>
        private async Task StartupAsync()
        {
            // Clears offline state before the new probe, so a retry from the offline panel starts
            // with the form logic back in its normal state.
            _offline = false;
            _offlinePanel.Visibility = Visibility.Collapsed;
            ApplyConnectionState(DatabaseConnectionState.Connecting);
            SetBusy(true, "جاري الاتصال بقاعدة البيانات");
            try
            {
                // The probe runs on a worker thread. The await resumes on the UI thread, so
                // everything after it may touch elements directly.
                LoginLoadResult probe = await Task.Run(() => ProbeStartup());

                // Applied even when the probe failed. In that case the name and logo are null and
                // ApplyCompanyIdentity falls back to the product name and application logo.
                ApplyCompanyIdentity(probe.CompanyName, probe.CompanyLogoPng);

                // When the probe recorded no exception, a new InvalidOperationException stands in
                // as the logged error, so a logged failure always carries an exception.
                if (!probe.Connected)
                {
                    MelroliaErrorHandling.TryLogException(
                        probe.Failure ?? new InvalidOperationException("تعذر الاتصال بقاعدة البيانات."),
                        MelroliaErrorCategory.Database,
                        "HybridStartup",
                        "Login",
                        null,
                        "تعذر الاتصال بقاعدة البيانات الخارجية.",
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                    EnterOfflineMode();
                    return;
                }

                // Users, quick mode and connection state are updated only on a connected probe, so
                // a failed probe leaves the previous list in memory.
                _users.Clear();
                _users.AddRange(probe.Users);
                _hideUserList = probe.HideUserList;
                ApplyConnectionState(DatabaseConnectionState.Connected);
                RenderUsers();
            }
            catch (Exception ex)
            {
                // Exceptions thrown by ProbeStartup outside its own try blocks, such as from
                // GetLoginUsers, the identity refresh or the settings read, arrive here and also
                // switch to offline mode.
                _logger.Error("فشل استكشاف قاعدة البيانات.", ex);
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Security,
                    "HybridStartup",
                    "Login",
                    null,
                    "تعذر تحميل شاشة الدخول الهجين.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                EnterOfflineMode();
            }
            finally
            {
                // In offline mode SetBusy keeps the form collapsed and skips refocusing, because
                // _offline was set before this runs.
                SetBusy(false);
            }
        }

        /// <summary>
        /// ينفّذ اكتشاف البدء كاملاً على خيط الخلفية: فحص الاتصال وتحميل المستخدمين والهوية وإعداد إخفاء القائمة.
        /// </summary>
        private LoginLoadResult ProbeStartup()
        {
            // Runs on a worker thread and must not touch UI elements. It returns a plain result
            // object for StartupAsync to apply on the UI thread.
            LoginLoadResult probe = new LoginLoadResult();
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // A minimal round trip proves that both the connection string and the server
                    // work before any user query is attempted.
                    db.ExecuteScalar("SELECT 1", null);
                }
                probe.Connected = true;
            }
            catch (Exception ex)
            {
                // Returns early with Connected false and the default empty user list. The caller
                // then takes the offline path using the captured exception.
                probe.Failure = ex;
                return probe;
            }

            // A null list from the service becomes empty, and entries that are null or have blank
            // user names are removed. This lets later code read UserName without null checks.
            probe.Users = (_authService.GetLoginUsers() ?? new List<HybridUserDto>())
                .Where(delegate(HybridUserDto user) { return user != null && !string.IsNullOrWhiteSpace(user.UserName); })
                .ToList();

            // هوية المؤسسة من إعدادات المؤسسة لتظهر بدلاً من العلامة العامة.
            try
            {
                // Only GDI+ save failures (ExternalException) and ArgumentException are absorbed,
                // and they only drop the logo; the company name read just before is kept.
                MelroliaCompanyIdentity.Refresh();
                probe.CompanyName = MelroliaCompanyIdentity.NameOrEmpty;
                System.Drawing.Image logo = MelroliaCompanyIdentity.Logo();
                if (logo != null)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        // The logo is converted to PNG bytes here so the UI thread can build its
                        // own ImageSource from them instead of sharing a GDI+ image across
                        // threads.
                        logo.Save(stream, ImageFormat.Png);
                        probe.CompanyLogoPng = stream.ToArray();
                    }
                }
            }
            catch (ExternalException)
            {
                probe.CompanyLogoPng = null;
            }
            catch (ArgumentException)
            {
                probe.CompanyLogoPng = null;
            }

            // A missing setting defaults to false, which means the user list is shown.
            probe.HideUserList = MelroliaSettingsService.GetBool(
                MelroliaSettingsKeys.LoginScreenHideUserSelectionList,
                false);

            return probe;
        }

        /// <summary>
        /// ينقل شاشة الدخول إلى حالة إخفاق الاتصال، ويعرض الخادم المضبوط ثم يبدأ تشخيصه في الخلفية.
        /// </summary>
        private void EnterOfflineMode()
        {
            // Set first so that SetBusy(false) in StartupAsync's finally keeps the form hidden,
            // and the background diagnosis callback sees the offline state.
            _offline = true;
            string server;
            string port;
            string database;
            GetConfiguredDatabaseTarget(out server, out port, out database);
            // The host prefix appears only when a server is configured. For example, "db1" with
            // port "3306" gives "db1:3306 | ", "db1" with no port gives "db1 | ", and an empty
            // server gives no prefix.
            string hostPart = server.Length == 0
                ? string.Empty
                : server + (port.Length > 0 ? ":" + port : string.Empty) + " | ";
            _offlineDetail.Text = hostPart + "تعذر الاتصال بقاعدة البيانات. أعد الفحص أو غيّر الخادم.";
            // Starts a background reachability check that may later replace the generic detail
            // text with a more specific diagnosis.
            BeginProbeServerRefinement(server, port);
            _usersScroll.Visibility = Visibility.Collapsed;
            _formPanel.Visibility = Visibility.Collapsed;
            _offlinePanel.Visibility = Visibility.Visible;
            // Null shows the generic glyph instead of the last selected user's picture.
            ApplyAvatar(null);
            _nameText.Text = MelroliaStartupStage.ProductName();
            _roleText.Text = string.Empty;
            ApplyConnectionState(DatabaseConnectionState.Offline);
        }

        /// <summary>
        /// يفحص الخادم في الخلفية دون تجميد النافذة، ثم يحدّث الرسالة إن تغيّر التشخيص وبقيت الشاشة على حالة الإخفاق نفسها.
        /// </summary>
        private void BeginProbeServerRefinement(string host, string port)
        {
            // Diagnosis needs a host and a numeric port from 1 to 65535. An empty port, which
            // GetConfiguredDatabaseTarget returns for port 0, skips it and leaves the generic
            // message.
            int portNumber;
            if (string.IsNullOrWhiteSpace(host)
                || !int.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out portNumber)
                || portNumber <= 0 || portNumber > 65535)
            {
                return;
            }

            string serverHost = host.Trim();
            // Incremented on the UI thread before the task starts. Each call therefore owns a
            // distinct number, and only the newest one can update the text.
            int probeAttempt = ++_offlineProbeAttempt;
            // Fire-and-forget: the network probe blocks a worker thread for up to the recommended
            // timeout while the window stays responsive.
            Task.Run(delegate
            {
                MelroliaServerReach reach;
                try
                {
                    reach = MelroliaNetworkInfo.ProbeServer(
                        serverHost,
                        portNumber,
                        MelroliaNetworkInfo.RecommendedTimeoutMs(serverHost));
                }
                catch (Exception ex)
                {
                    // A failed probe is only logged as a warning, and the generic offline text
                    // stays in place.
                    MelroliaErrorHandling.LogNonCritical(
                        ex,
                        "LoginProbeServerRefinement",
                        MelroliaErrorCategory.Ui,
                        "Login",
                        null,
                        MelroliaErrorSeverity.Warning);
                    return;
                }

                // The result is marshalled back to the UI thread because _offlineDetail belongs to
                // it.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Discarded if a retry has since connected, which clears _offline, or if a
                    // newer diagnosis has started.
                    if (!_offline || probeAttempt != _offlineProbeAttempt)
                    {
                        return;
                    }
                    // An unresponsive server adds nothing beyond the generic message, so that
                    // message is kept.
                    if (reach == MelroliaServerReach.Unresponsive)
                    {
                        return;
                    }
                    // An open port means the network path works, so the message points at the
                    // MySQL credentials instead of the network.
                    if (reach == MelroliaServerReach.PortOpen)
                    {
                        _offlineDetail.Text = "الخادم (" + serverHost + ") يرد على المنفذ " + portNumber
                            + ".\nالسبب الأرجح تعذر تسجيل الدخول إلى MySQL بالمستخدم أو كلمة المرور المضبوطين.";
                        return;
                    }
                    // Any other reach value gets the network helper's title and advice, separated
                    // by a blank line.
                    _offlineDetail.Text = MelroliaNetworkInfo.ReachTitle(reach, serverHost, portNumber) + "\n\n"
                        + MelroliaNetworkInfo.ReachAdvice(reach);
                }));
            });
        }

        /// <summary>
        /// يستخرج الخادم والمنفذ وقاعدة البيانات التي يضبطها الإعداد الحالي للمشروع.
        /// </summary>
        private static void GetConfiguredDatabaseTarget(out string server, out string port, out string database)
        {
            // Defaults are empty strings, so callers can check Length without null tests even when
            // parsing fails.
            server = string.Empty;
            port = string.Empty;
            database = string.Empty;

            try
            {
                // DbPath is read as a MySQL connection string, with null treated as empty.
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(
                    (global::App.AppSettingsStore.Default.DbPath ?? string.Empty), false);
                server = builder.Server ?? string.Empty;
                // A port of 0 is reported as empty rather than "0", which makes
                // BeginProbeServerRefinement skip the diagnosis.
                port = builder.Port > 0 ? builder.Port.ToString(CultureInfo.InvariantCulture) : string.Empty;
                database = builder.Database ?? string.Empty;
            }
            catch (ArgumentException)
            {
                // نص اتصال غير صالح: تبقي لوحة الإخفاق النص العام دون تفاصيل الهدف.
            }
            catch (ConfigurationErrorsException)
            {
                // تعذر قراءة إعداد النص أصلاً: لا هدف معروض، والنص العام يغني.
            }
        }

        /// <summary>
        /// يضبط وصف الجهاز بحالة الاتصال الحالية فوق شريط الهوية (نقطة اللون ونصها).
        /// </summary>
        private void ApplyConnectionState(DatabaseConnectionState state)
        {
            // The configured target is re-read on every call, so the label follows a server change
            // made through the settings dialog.
            string serverName;
            string port;
            string database;
            GetConfiguredDatabaseTarget(out serverName, out port, out database);
            // Cleared first so a tooltip from an earlier Connected state does not stay on the
            // Offline or Connecting text.
            _connText.ToolTip = null;

            switch (state)
            {
                case DatabaseConnectionState.Connected:
                    _connDot.Fill = DotOk;
                    // With a database name, the label shows the display name resolved from it;
                    // without one it falls back to a generic connected message.
                    _connText.Text = database.Length > 0
                        ? "الاتصال على: " + RalveDor.AppForms.Settings.DbCompanyNameService.ResolveDisplayName(database)
                        : "تم الاتصال بقاعدة البيانات";
                    if (database.Length > 0)
                    {
                        _connText.ToolTip = "خادم قاعدة بيانات النظام: " + database;
                    }
                    break;
                case DatabaseConnectionState.Offline:
                    _connDot.Fill = DotBad;
                    _connText.Text = "تعذر الاتصال بقاعدة البيانات";
                    break;
                // Covers Connecting, the only remaining enum value.
                default:
                    _connDot.Fill = DotWait;
                    _connText.Text = "جاري فحص الاتصال";
                    break;
            }
        }

        #endregion

        #region اختيار المستخدم والوضع السريع وحالة الانتظار

        /// <summary>
        /// يبني شريط المستخدمين السفلي عند وجود أكثر من مستخدم،
        /// أما في الوضع السريع فيظهر صندوق اسم مستخدم ويُركز المؤشر فيه أو في كلمة السر.
        /// </summary>
        private void RenderUsers()
        {
            // Rebuilding from scratch after every probe keeps buttons, the map and any old message
            // consistent with the new list.
            _usersPanel.Children.Clear();
            _userButtons.Clear();
            SetMessage(null, false);

            // The list appears only when it is not hidden and there are two or more users. With
            // exactly one user there is no list, but that user is still selected below.
            bool showUsers = !_hideUserList && _users.Count > 1;
            _usersScroll.Visibility = showUsers ? Visibility.Visible : Visibility.Collapsed;
            _userNameHost.Visibility = _hideUserList ? Visibility.Visible : Visibility.Collapsed;

            if (_hideUserList)
            {
                // Quick mode has no selected user. The name box is prefilled with the last
                // successful user name: an empty box takes focus, otherwise focus goes to the
                // password.
                _selectedUser = null;
                ApplyAvatar(null);
                _nameText.Text = "الدخول السريع";
                _roleText.Text = "اكتب اسم المستخدم وكلمة المرور";
                _userNameBox.Text = LastUserName();
                if (string.IsNullOrEmpty(_userNameBox.Text))
                {
                    _userNameBox.Focus();
                }
                else
                {
                    FocusPasswordSurface();
                }
                return;
            }

            // With no users there is nothing to select, and PreferredUser would fail on _users[0],
            // so an explanatory message is shown instead.
            if (_users.Count == 0)
            {
                ApplyAvatar(null);
                _nameText.Text = "لا يوجد مستخدمون معرفون";
                _roleText.Text = string.Empty;
                SetMessage("أنشئ مستخدماً أولاً من شاشة إدارة المستخدمين ثم عاود الدخول.", true);
                return;
            }

            if (showUsers)
            {
                foreach (HybridUserDto user in _users)
                {
                    Button button = UserButton(user);
                    _userButtons[button] = user;
                    _usersPanel.Children.Add(button);
                }
            }
            // Here _users has at least one entry, so the final fallback in PreferredUser always
            // has an element to return.
            SelectUser(PreferredUser(), true);
        }

        /// <summary>
        /// يختار آخر مستخدم نجح تسجيل دخوله على هذا الجهاز إن وُجد، وإلا المدير، وإلا أول مستخدم في القائمة.
        /// </summary>
        private HybridUserDto PreferredUser()
        {
            // Priority: the remembered last user, compared trimmed and case-insensitive; then the
            // first user named "admin" or "mudir" in any case; then the first user. For example,
            // with no remembered name and users [clerk, Admin], Admin is chosen.
            string last = LastUserName();
            HybridUserDto remembered = last.Length == 0
                ? null
                : _users.FirstOrDefault(delegate(HybridUserDto user)
                {
                    return string.Equals((user.UserName ?? string.Empty).Trim(), last, StringComparison.OrdinalIgnoreCase);
                });
            return remembered
                ?? _users.FirstOrDefault(delegate(HybridUserDto user) { return string.Equals(user.UserName, "admin", StringComparison.OrdinalIgnoreCase) || string.Equals(user.UserName, "mudir", StringComparison.OrdinalIgnoreCase); })
                ?? _users[0];
        }

        /// <summary>
        /// يحدد المستخدم المعروض في صندوق كلمة السر ويجلب تجزئة كلمة سرّه في الخلفية للدخول التلقائي.
        /// </summary>
        private void SelectUser(HybridUserDto user, bool focusPassword)
        {
            // A null user is ignored, leaving the current selection and inputs unchanged.
            if (user == null)
            {
                return;
            }

            _selectedUser = user;
            foreach (KeyValuePair<Button, HybridUserDto> pair in _userButtons)
            {
                // Compared by reference, so only the exact DTO behind a button is highlighted.
                // After a re-probe the list holds new objects and RenderUsers rebuilds the
                // buttons.
                pair.Key.Background = object.ReferenceEquals(pair.Value, user) ? GlassSelected : System.Windows.Media.Brushes.Transparent;
            }

            ApplyAvatar(user);
            _nameText.Text = DisplayLabel(user);
            _roleText.Text = UserNameAndRole(user);
            // A password typed for the previous user never carries over to the new one.
            ClearPasswordInputs();
            SetMessage(null, false);
            // Dropped at once so TryAutoLogin cannot compare against the previous user's hash
            // while the new one loads.
            _cachedTargetUserHash = null;
            if (!string.IsNullOrWhiteSpace(user.UserName))
            {
                string targetName = user.UserName;
                // Fetched off the UI thread; the result is applied back on the dispatcher.
                _ = Task.Run(delegate
                {
                    string h = _authService.GetUserPasswordHash(targetName);
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // A hash that arrives after the user switched to someone else, compared
                        // case-insensitively by name, is discarded.
                        if (_selectedUser != null && string.Equals(_selectedUser.UserName, targetName, StringComparison.OrdinalIgnoreCase))
                        {
                            _cachedTargetUserHash = h;
                            // Covers the case where the password was typed before the hash
                            // arrived.
                            TryAutoLogin();
                        }
                    }));
                });
            }

            if (focusPassword)
            {
                FocusPasswordSurface();
            }
        }

        /// <summary>
        /// يعرض صورة المستخدم إن توفرت، وإلا الحرف الأول منه على تدرج لوني.
        /// </summary>
        private void ApplyAvatar(HybridUserDto user)
        {
            // Picture bytes are converted each time; when there is no image the collapsed image
            // lets the text underneath show.
            ImageSource image = user == null ? null : SourceFromBytes(user.ImageBytes);
            _avatarImage.Source = image;
            _avatarImage.Visibility = image != null ? Visibility.Visible : Visibility.Collapsed;
            if (user == null)
            {
                // With no user, an icon glyph from the icon font replaces the initial. The UI font
                // is restored for real users below.
                _avatarText.FontFamily = IconFont;
                _avatarText.Text = "\uE716";
                return;
            }
            _avatarText.FontFamily = new FontFamily(MelroliaStartupStage.UiFontFamily);
            _avatarText.Text = InitialOf(user);
        }

        /// <summary>
        /// Prefers the trimmed full name and falls back to the trimmed user name. It may return
        /// empty when both are blank.
        /// </summary>
        private static string DisplayLabel(HybridUserDto user)
        {
            string full = (user.FullName ?? string.Empty).Trim();
            return full.Length > 0 ? full : (user.UserName ?? string.Empty).Trim();
        }

        /// <summary>
        /// Avoids repeating the name that is already the headline. For example, FullName "Sara
        /// Ali", UserName "sara" and role "Cashier" give "sara • Cashier"; with no FullName the
        /// headline is "sara", so only "Cashier" is returned; with an empty role only the name is
        /// returned.
        /// </summary>
        private static string UserNameAndRole(HybridUserDto user)
        {
            string name = (user.UserName ?? string.Empty).Trim();
            string role = (user.RoleName ?? string.Empty).Trim();
            if (string.Equals(DisplayLabel(user), name, StringComparison.OrdinalIgnoreCase))
            {
                return role;
            }
            return role.Length > 0 ? name + " • " + role : name;
        }

        /// <summary>
        /// يحدّث شريط الهوية بهوية النظام المعتمدة، وإن لم تتوفر يبقي العلامة العامة.
        /// </summary>
        private void ApplyCompanyIdentity(string companyName, byte[] logoPng)
        {
            // Company identity only counts when the trimmed name is non-empty. In that case only
            // the company's own logo is used, and the first character of the name becomes the text
            // mark.
            string name = (companyName ?? string.Empty).Trim();
            ImageSource logo = SourceFromBytes(logoPng);

            if (name.Length > 0)
            {
                _orgName.Text = name;
                _orgSub.Text = "نظام المحاسبة • النجمة للبرمجيات";
                _orgMarkText.Text = name.Substring(0, 1);
            }
            else
            {
                _orgName.Text = MelroliaStartupStage.ProductName();
                _orgSub.Text = "نظام المحاسبة";
                _orgMarkText.Text = "DQ";
                // عند غياب الاسم يُستخدم شعار البرنامج المحلي إن لم يتوفر شعار المؤسسة.
                logo = logo ?? AppLogo();
            }

            // A logo gets a white padded tile and hides the text mark; without a logo the orange
            // tile with text returns.
            _orgLogo.Source = logo;
            _orgLogo.Visibility = logo != null ? Visibility.Visible : Visibility.Collapsed;
            _orgMarkText.Visibility = logo != null ? Visibility.Collapsed : Visibility.Visible;
            _orgMark.Background = logo != null ? System.Windows.Media.Brushes.White : BrandOrange;
            _orgMark.Padding = logo != null ? new Thickness(3) : new Thickness(0);
        }

        #endregion

        #region حالة الانتظار والرسائل

        private void SetBusy(bool busy, string message = null)
        {
            // Visibility, enabling and the cursor are all derived from this flag and _offline, so
            // repeated calls with the same values give the same screen.
            _busy = busy;
            _formPanel.Visibility = busy || _offline ? Visibility.Collapsed : Visibility.Visible;
            _busyPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            _busyText.Text = message ?? string.Empty;
            _usersScroll.IsEnabled = !busy;
            _dbButton.IsEnabled = !busy;
            // OverrideCursor applies to the whole application, so every path out of busy state has
            // to reset it. SignInAsync's success path clears it directly.
            Mouse.OverrideCursor = busy ? System.Windows.Input.Cursors.Wait : null;
            if (!busy && !_offline)
            {
                FocusPasswordSurface();
            }
        }

        private void SetMessage(string message, bool error)
        {
            // Null or whitespace hides the message. The red field border appears only when a
            // message is both visible and an error.
            bool visible = !string.IsNullOrWhiteSpace(message);
            _messageText.Text = visible ? message : string.Empty;
            _messageText.Foreground = error ? ErrorText : TextSoft;
            _messageText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            _passwordField.BorderBrush = visible && error ? FieldAccentError : FieldAccent;
        }

        /// <summary>
        /// يعرض رسالة إخفاق الدخول مع ارتعاش صندوق كلمة السر وصوت تنبيه.
        /// </summary>
        private void ShowLoginFailure(string message)
        {
            // Busy state ends first so the form is visible again before the message, shake and
            // refocus are applied to it.
            SetBusy(false);
            SetMessage(message, true);
            ShakePasswordField();
            PlayInvalidFeedback();
        }

        private void ShakePasswordField()
        {
            // Honours the system setting that turns off client-area animation; in that case there
            // is no shake.
            if (!SystemParameters.ClientAreaAnimation)
            {
                return;
            }
            TranslateTransform transform = _passwordField.RenderTransform as TranslateTransform;
            if (transform == null)
            {
                return;
            }
            DoubleAnimationUsingKeyFrames shake = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromMilliseconds(360),
            };
            // Six key frames at 60 ms steps, 60 to 360 ms, ending at 0 so the field rests where it
            // started. The 360 ms duration matches the last key time.
            double[] offsets = { -8, 8, -6, 6, -3, 0 };
            for (int i = 0; i < offsets.Length; i++)
            {
                shake.KeyFrames.Add(new LinearDoubleKeyFrame(offsets[i], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60 * (i + 1)))));
            }
            transform.BeginAnimation(TranslateTransform.XProperty, shake);
        }

        #endregion

        #region تسجيل الدخول غير المتزامن

        /// <summary>
        /// ينفّذ تسجيل الدخول على خيط خلفية، ومع تعدد قواعد البيانات يختار قاعدة المستخدم ثم يتحقق من الحساب.
        /// </summary>
        private async Task SignInAsync()
        {
            // Entry point shared by the button, Enter, the on-screen keyboard and auto sign-in.
            // These guards stop a second run from starting during a running one or while offline.
            if (_busy || _offline)
            {
                return;
            }

            HybridUserDto target = ResolveTargetUser();
            if (target == null)
            {
                // The hint depends on the mode: type a name in quick mode, pick a user otherwise.
                SetMessage(_hideUserList ? "اكتب اسم المستخدم." : "اختر المستخدم أولاً.", true);
                if (_hideUserList)
                {
                    _userNameBox.Focus();
                }
                return;
            }
            // A password of only whitespace is rejected here. Otherwise the text is sent exactly
            // as typed, without trimming.
            string password = GetPasswordText();
            if (string.IsNullOrWhiteSpace(password))
            {
                SetMessage("اكتب كلمة السر.", true);
                FocusPasswordSurface();
                return;
            }

            try
            {
                SetBusy(true, "جاري التحقق من بيانات الدخول");
                // The central directory applies only when multi-database is enabled locally and
                // the directory service also says to enforce it. That service call runs off the UI
                // thread.
                bool enforceDirectory = IsMultiDatabaseEnabled();
                if (enforceDirectory)
                {
                    enforceDirectory = await Task.Run(delegate { return MasterDirectoryService.ShouldEnforceCentralDirectory(null); });
                }

                if (!enforceDirectory)
                {
                    // Single-step path: one Login call checks the password and opens the session.
                    HybridLoginResult directResult = await Task.Run(delegate { return _authService.Login(target.UserName, password); });
                    if (!directResult.Succeeded)
                    {
                        ShowLoginFailure(directResult.UserMessage);
                        return;
                    }
                    // A null user in the result falls back to the DTO that was used to sign in.
                    await FinishSuccessfulSignInAsync(directResult.User ?? target);
                    return;
                }

                // Two-step path: credentials are checked first so the database choice is only
                // offered to a verified user.
                HybridLoginResult credentialResult = await Task.Run(delegate { return _authService.ValidateForDatabaseSelection(target.UserName, password); });
                if (!credentialResult.Succeeded)
                {
                    ShowLoginFailure(credentialResult.UserMessage);
                    return;
                }

                // The selection dialog is shown on the UI thread, owned by this window through its
                // native handle.
                DatabaseSelectionOutcome selection =
                    _databaseDialogService.TrySelectDatabaseForUserAfterLogin(
                        new global::App.Win32WindowHandle(GetWindowHandle()),
                        credentialResult.User?.UserName ?? target.UserName,
                        false);

                // Cancelling here ends the whole sign-in: the outcome is false, Close runs, and
                // the Closed handler stops the frame, so RunUntilSignedIn returns false.
                if (selection == DatabaseSelectionOutcome.CancelledByUser)
                {
                    _outcome = false;
                    Close();
                    return;
                }
                if (selection != DatabaseSelectionOutcome.Selected)
                {
                    ShowLoginFailure("تعذر اختيار قاعدة البيانات المرتبطة بالمستخدم.");
                    return;
                }

                // Prefers the name returned by the credential check over the one that was typed or
                // selected.
                string loginUser = credentialResult.User?.UserName ?? target.UserName;

                // Prepares the user for the database just selected. A null result means success;
                // any text is shown as the failure message.
                string mapMessage = await Task.Run(delegate
                {
                    return MasterDirectoryService.PrepareUserForDatabase(loginUser, MasterDirectoryService.CurrentBusinessDatabaseName());
                });
                if (mapMessage != null)
                {
                    ShowLoginFailure(mapMessage);
                    return;
                }

                // The final Login receives the hash verified in the credential step, along with
                // the typed password.
                HybridLoginResult sessionResult = await Task.Run(
                    delegate { return _authService.Login(target.UserName, password, credentialResult.VerifiedPasswordHash); });
                if (!sessionResult.Succeeded)
                {
                    ShowLoginFailure(sessionResult.UserMessage);
                    return;
                }

                await FinishSuccessfulSignInAsync(sessionResult.User ?? target);
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged twice, to the local logger and the error store,
                // and the user sees a generic server hint.
                _logger.Error("فشل تسجيل الدخول الهجين.", ex);
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Security,
                    "HybridLogin",
                    "Login",
                    null,
                    "تعذر إكمال عملية الدخول.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                ShowLoginFailure("تعذر إكمال عملية الدخول. راجع إعداد الخادم.");
            }
            finally
            {
                // After success the busy panel stays up with the preparation text until the caller
                // ends the handoff, so only the cursor is cleared. Every other outcome restores
                // the form.
                if (!_outcome.GetValueOrDefault())
                {
                    SetBusy(false);
                }
                else
                {
                    // نجاح الدخول: ترك المؤشر الدوار قبل إغلاق النافذة حتى لا ينعكس على بقية الواجهة.
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// يختار المستخدم المستهدف سواء كان مستخدماً محدداً في الشريط السفلي أو اسماً مكتوباً في صندوق الدخول السريع.
        /// </summary>
        private HybridUserDto ResolveTargetUser()
        {
            // List mode needs a selected user with a non-blank name; otherwise the result is null.
            if (!_hideUserList)
            {
                return _selectedUser != null && !string.IsNullOrWhiteSpace(_selectedUser.UserName)
                    ? _selectedUser
                    : null;
            }

            string typed = (_userNameBox.Text ?? string.Empty).Trim();
            if (typed.Length == 0)
            {
                return null;
            }

            // In quick mode the typed name is trimmed and matched case-insensitively, so " Sara "
            // finds user "sara". An unknown name becomes a new active DTO, and the authentication
            // service decides whether that name is accepted.
            HybridUserDto known = _users.FirstOrDefault(delegate(HybridUserDto user)
            {
                return string.Equals((user.UserName ?? string.Empty).Trim(), typed, StringComparison.OrdinalIgnoreCase);
            });
            return known ?? new HybridUserDto
            {
                UserName = typed,
                FullName = typed,
                IsActive = true,
            };
        }

        /// <summary>
        /// يحفظ المستخدم الناجح ويعلن نجاح الدخول ثم ينهي حلقة الانتظار بعد تحديث رسالة التحضير.
        /// </summary>
        private async Task FinishSuccessfulSignInAsync(HybridUserDto user)
        {
            // LoggedUser is set before the frame is released, so the caller reads a value as soon
            // as RunUntilSignedIn returns.
            LoggedUser = user;
            RememberLastUserName(user.UserName);
            _outcome = true;
            // From here on the Closing handler cancels any close until EndHandoff runs.
            _handingOff = true;
            _busyText.Text = "جاري تحضير شاشة البرنامج";
            // Yielding at Background priority lets the new busy text render before the frame stops
            // and the caller takes over.
            await Dispatcher.Yield(DispatcherPriority.Background);
            // The frame is null when the window is not running under RunUntilSignedIn; in that
            // case only the state flags change.
            if (_signInFrame != null)
            {
                _signInFrame.Continue = false;
            }
        }

        #endregion

        #region كلمة السر وإظهارها والدخول بالنقر على Enter

        /// <summary>
        /// Reads whichever control is currently shown. RevealButton_Click keeps the two in step
        /// when switching.
        /// </summary>
        private string GetPasswordText()
        {
            return _passwordVisible ? (_passwordTextBox.Text ?? string.Empty) : (_passwordBox.Password ?? string.Empty);
        }

        /// <summary>
        /// يُظهر زر إظهار كلمة السر ويخفي العلامة المائية وقت الكتابة، ويمسح الرسالة ويجرب الدخول التلقائي.
        /// </summary>
        private void UpdatePasswordVisuals()
        {
            // Both password controls route their change events here, so the text copy done by the
            // reveal toggle also passes through.
            bool hasText = GetPasswordText().Length > 0;
            _revealButton.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
            _watermark.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            // A visible message is cleared as soon as the user types again after an error.
            if (hasText && _messageText.Visibility == Visibility.Visible)
            {
                SetMessage(null, false);
            }
            if (hasText)
            {
                TryAutoLogin();
            }
        }

        /// <summary>
        /// يقوم بالدخول التلقائي عند تطابق كلمة السر المكتوبة مع تجزئة المستخدم المحفوظة.
        /// </summary>
        private void TryAutoLogin()
        {
            // Skips while busy, offline, handing off or already signed in, so repeated keystrokes
            // cannot start a second sign-in.
            if (_busy || _offline || _handingOff || _outcome == true) return;

            string pass = GetPasswordText();
            if (string.IsNullOrEmpty(pass)) return;

            // With no cached hash it fetches one and returns; the fetch callback caches the hash
            // and calls this method again. An empty hash from the service is not cached and does
            // not retry, so the fetch happens only once per call.
            string hash = _cachedTargetUserHash;
            if (string.IsNullOrEmpty(hash))
            {
                HybridUserDto target = ResolveTargetUser();
                if (target != null && !string.IsNullOrWhiteSpace(target.UserName))
                {
                    string targetName = target.UserName;
                    // Cancelling the earlier fetch stops an older result from being applied after
                    // a newer keystroke.
                    if (_autoLoginCts != null) _autoLoginCts.Cancel();
                    _autoLoginCts = new CancellationTokenSource();
                    CancellationToken token = _autoLoginCts.Token;

                    _ = Task.Run(delegate
                    {
                        string h = _authService.GetUserPasswordHash(targetName);
                        if (!token.IsCancellationRequested && !string.IsNullOrEmpty(h))
                        {
                            Dispatcher.BeginInvoke(new Action(delegate
                            {
                                if (!token.IsCancellationRequested)
                                {
                                    _cachedTargetUserHash = h;
                                    TryAutoLogin();
                                }
                            }));
                        }
                    }, token);
                }
                return;
            }

            // Each keystroke cancels the previous verification, so only the check for the latest
            // text can trigger sign-in.
            if (_autoLoginCts != null) _autoLoginCts.Cancel();
            _autoLoginCts = new CancellationTokenSource();
            CancellationToken tokenCheck = _autoLoginCts.Token;

            _ = Task.Run(delegate
            {
                bool matched = false;
                try
                {
                    // القيمة المخزنة إن لم تكن تجزئة يُترك التحقق منها للخادم عند الدخول.
                    if (hash.StartsWith("$2b$") || hash.Length >= 50)
                    {
                        // Bcrypt verification is slow by design, which is why it runs on the
                        // worker thread. A hash that cannot be parsed throws and is swallowed,
                        // leaving matched false.
                        matched = BCrypt.Net.BCrypt.Verify(pass, hash, false, HashType.SHA384);
                    }
                }
                catch
                {
                    // تجزئة غير صالحة؛ نتجاهل
                }

                // A match only schedules SignInAsync; the full server-side checks still decide
                // whether sign-in succeeds.
                if (matched && !tokenCheck.IsCancellationRequested)
                {
                    Dispatcher.BeginInvoke(new Action(async delegate
                    {
                        // نعيد التحقق في الخيط الرئيسي قبل الدخول
                        if (!tokenCheck.IsCancellationRequested && !_busy && !_offline && !_handingOff && _outcome != true)
                        {
                            // The state is checked again on the UI thread, because sign-in or a
                            // new keystroke may have happened while verification was running.
                            await SignInAsync();
                        }
                    }));
                }
            }, tokenCheck);
        }

        /// <summary>
        /// يبدّل بين الكتابة المخفية والنص الظاهر لكلمة السر مع الاحتفاظ بما كُتب.
        /// </summary>
        private void RevealButton_Click(object sender, RoutedEventArgs e)
        {
            // The value is copied into the control about to be shown. That assignment raises its
            // change event, so the watermark, reveal button and auto sign-in are re-evaluated.
            _passwordVisible = !_passwordVisible;
            if (_passwordVisible)
            {
                _passwordTextBox.Text = _passwordBox.Password;
                _passwordBox.Visibility = Visibility.Collapsed;
                _passwordTextBox.Visibility = Visibility.Visible;
                _revealButton.Content = "\uED1A";
                _revealButton.ToolTip = "إخفاء كلمة المرور";
            }
            else
            {
                _passwordBox.Password = _passwordTextBox.Text;
                _passwordTextBox.Visibility = Visibility.Collapsed;
                _passwordBox.Visibility = Visibility.Visible;
                _revealButton.Content = "\uE7B3";
                _revealButton.ToolTip = "إظهار كلمة المرور";
            }
            FocusPasswordSurface();
        }

        private void FocusPasswordSurface()
        {
            // Queued at Input priority, which runs after pending normal, render and loaded work.
            // Controls made visible in the same call are then ready to take focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
            {
                // In quick mode an empty name box takes focus before the password, so Enter in the
                // name box or refocusing after an error leads the user to fill the name first.
                if (_hideUserList && string.IsNullOrWhiteSpace(_userNameBox?.Text))
                {
                    _userNameBox?.Focus();
                    if (_userNameBox != null)
                    {
                        System.Windows.Input.Keyboard.Focus(_userNameBox);
                    }
                    _userNameBox?.SelectAll();
                    return;
                }
                if (_passwordVisible)
                {
                    _passwordTextBox?.Focus();
                    if (_passwordTextBox != null)
                    {
                        System.Windows.Input.Keyboard.Focus(_passwordTextBox);
                    }
                    _passwordTextBox?.SelectAll();
                    return;
                }
                // Both Focus and Keyboard.Focus are called, and SelectAll means the next typing
                // replaces any existing text.
                _passwordBox?.Focus();
                if (_passwordBox != null)
                {
                    System.Windows.Input.Keyboard.Focus(_passwordBox);
                }
                _passwordBox?.SelectAll();
            }));
        }

        /// <summary>
        /// يمسح كلمة السر من الصندوقين.
        /// </summary>
        private void ClearPasswordInputs()
        {
            // Both controls are cleared so the hidden one cannot bring an old password back when
            // the reveal mode is toggled.
            _passwordBox.Password = string.Empty;
            _passwordTextBox.Text = string.Empty;
        }

        /// <summary>
        /// ينبه بالصوت ويعيد التركيز عند الخطأ ليهيئ المستخدم لكتابة كلمة أخرى فوراً.
        /// </summary>
        private void PlayInvalidFeedback()
        {
            // A failure to play the sound is ignored; the shake and the refocus still happen.
            try
            {
                System.Media.SystemSounds.Hand.Play();
            }
            catch (Exception)
            {
                // صوت التنبيه اختياري؛ الارتعاش البصري يكفي.
            }
            FocusPasswordSurface();
        }

        private void RefreshInputIndicators()
        {
            UpdateCapsLockIndicator();
            UpdateLanguageIndicator();
        }

        private void UpdateCapsLockIndicator()
        {
            if (_capsChip != null)
            {
                // Checks the toggle state of the Capital key. It is called on every key-up and on
                // activation, because the state can change while the window is in the background.
                _capsChip.Visibility = System.Windows.Input.Keyboard.IsKeyToggled(System.Windows.Input.Key.Capital)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        private void OnInputLanguageChanged(object sender, InputLanguageEventArgs e)
        {
            UpdateLanguageIndicator();
        }

        private void UpdateLanguageIndicator()
        {
            if (_langButton == null)
            {
                return;
            }
            // Shows the two-letter code in upper case, for example "en" becomes "EN", except that
            // "ar" shows as an Arabic letter. With no current language the content is empty.
            System.Globalization.CultureInfo current = InputLanguageManager.Current.CurrentInputLanguage;
            string code = current == null ? string.Empty : current.TwoLetterISOLanguageName;
            _langButton.Content = string.Equals(code, "ar", StringComparison.OrdinalIgnoreCase) ? "ع" : code.ToUpperInvariant();
            _langButton.ToolTip = current == null ? "لغة الكتابة" : current.NativeName + " — اضغط للتبديل";
        }

        private void LangButton_Click(object sender, RoutedEventArgs e)
        {
            InputLanguageManager manager = InputLanguageManager.Current;
            // A null collection is treated as empty, and only CultureInfo entries are kept.
            List<System.Globalization.CultureInfo> languages = manager.AvailableInputLanguages == null
                ? new List<System.Globalization.CultureInfo>()
                : manager.AvailableInputLanguages.OfType<System.Globalization.CultureInfo>().ToList();
            // Cycles to the next language. For example, with three languages and the current at
            // index 2, (2 + 1) % 3 selects index 0. A current language not found in the list gives
            // index -1, which selects index 0.
            if (languages.Count > 1)
            {
                int index = languages.FindIndex(delegate(System.Globalization.CultureInfo culture) { return culture.Equals(manager.CurrentInputLanguage); });
                try
                {
                    // An ArgumentException when setting the language is ignored, and the indicator
                    // below still refreshes.
                    manager.CurrentInputLanguage = languages[(index + 1) % languages.Count];
                }
                catch (ArgumentException)
                {
                    // تغيير اللغة غير مسموح أحياناً بسبب إعدادات النظام؛ لا داعي لإزعاج المستخدم.
                }
            }
            UpdateLanguageIndicator();
            FocusPasswordSurface();
        }

        private void UserName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the name box does not submit; FocusPasswordSurface moves on only when the
            // name box is non-empty.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                e.Handled = true;
                FocusPasswordSurface();
            }
        }

        /// <summary>
        /// async void because it is an event handler. SignInAsync handles its own exceptions, so
        /// none escape here.
        /// </summary>
        private async void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Marked handled so the Enter key does not travel on to other handlers.
                e.Handled = true;
                await SignInAsync();
            }
        }

        private void OnWindowPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The preview event catches Escape before the focused control does. It is always
            // consumed, and the password is cleared only when there is text.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                if (GetPasswordText().Length > 0)
                {
                    ClearPasswordInputs();
                    FocusPasswordSurface();
                }
            }
        }

        #endregion

        #region معالجات الأحداث

        /// <summary>
        /// يفحص الاتصال ويحمّل المستخدمين عند فتح الشاشة.
        /// </summary>
        private async void OnHybridLoginLoaded(object sender, RoutedEventArgs e)
        {
            // Indicators are refreshed before the probe, so they are correct while the busy panel
            // is shown.
            RefreshInputIndicators();
            await StartupAsync();
        }

        private void OnHybridLoginSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyCompactMetrics();
        }

        private void OnHybridLoginContentRendered(object sender, EventArgs e)
        {
            // Signals that this screen has been rendered, then moves focus to the password when
            // the form is usable.
            MelroliaStartupStage.NotifyStageShown();
            if (!_busy && !_offline)
            {
                FocusPasswordSurface();
            }
        }

        private void OnHybridLoginActivated(object sender, EventArgs e)
        {
            // Returning to the window can change Caps Lock or the input language, so both are read
            // again.
            RefreshInputIndicators();
            if (!_busy && !_offline)
            {
                FocusPasswordSurface();
            }
        }

        private void OnWindowPreviewKeyUp(object sender, KeyEventArgs e)
        {
            UpdateCapsLockIndicator();
        }

        private void OnHybridLoginClosed(object sender, EventArgs e) => InputLanguageManager.Current.InputLanguageChanged -= OnInputLanguageChanged;

        private void OnHybridLoginClosing(object sender, CancelEventArgs e)
        {
            // أثناء تسليم الدخول لا تُغلق النافذة قبل إنهاء التسليم.
            if (_handingOff && !_handoffEnded)
            {
                // Cancels the close during handoff so the window stays until EndHandoff sets
                // _handoffEnded and closes it.
                e.Cancel = true;
            }
        }

        private void OnHybridLoginClosedSignInFrame(object sender, EventArgs e)
        {
            // Marks the window closed and stops the frame, so RunUntilSignedIn returns false.
            // Closing the on-screen keyboard here means it does not outlive the window.
            _closed = true;
            if (_signInFrame != null)
            {
                _signInFrame.Continue = false;
            }
            CloseVirtualKeyboard();
        }

        private async void DbButton_Click(object sender, RoutedEventArgs e)
        {
            await SelectDatabaseAsync();
        }

        private bool OpenConnectionSettings()
        {
            // Returns true whenever the dialog ran without throwing, whether or not settings
            // changed; callers then re-probe.
            try
            {
                _databaseDialogService.OpenConnectionSettings(new global::App.Win32WindowHandle(GetWindowHandle()));
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "HybridLogin",
                    "Login",
                    null,
                    "تعذر فتح إعداد قاعدة البيانات.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // The failure is reported on the offline panel, where this method is called from.
                _offlineDetail.Text = "تعذر فتح شاشة الإعداد.";
                return false;
            }
        }

        private void Forgot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Owned by this window and modal, so the sign-in screen waits until the dialog
                // closes.
                var dialog = new ForgotPasswordWindow();
                dialog.Owner = this;
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Security,
                    "HybridLogin",
                    "Login",
                    null,
                    "تعذر فتح نافذه نسيت كلمه المرور.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);

                // Exceptions while opening or running the dialog are logged and shown inline
                // instead of propagating out of the click handler.
                SetMessage("تعذر فتح نافذة نسيت كلمة المرور. تأكد من اتصال قاعدة البيانات.", true);
            }
        }

        /// <summary>
        /// يفتح اختيار قاعدة البيانات (لمستخدم محدد عند فرض الدليل المركزي، وإلا قبل الدخول) ثم يعيد تحميل الشاشة.
        /// </summary>
        private async Task SelectDatabaseAsync()
        {
            // Guards against a second selection or a selection during sign-in. Offline state is
            // not checked here.
            if (_busy)
            {
                return;
            }

            HybridUserDto target = ResolveTargetUser();
            try
            {
                SetBusy(true, "جاري فتح اختيار قاعدة البيانات");
                // The user-specific path needs a target user and, checked off the UI thread, an
                // enforced central directory. Without a typed name or selection it falls back to
                // choosing the database before sign-in.
                bool enforceDirectory = target != null;
                if (enforceDirectory)
                {
                    enforceDirectory = await Task.Run(delegate { return MasterDirectoryService.ShouldEnforceCentralDirectory(null); });
                }

                DatabaseSelectionOutcome selection;
                if (enforceDirectory)
                {
                    selection = _databaseDialogService.TrySelectDatabaseForUserAfterLogin(
                        new global::App.Win32WindowHandle(GetWindowHandle()),
                        target.UserName,
                        true);
                }
                else
                {
                    // The boolean result is mapped to the outcome enum: true means Selected, false
                    // means CancelledByUser.
                    selection = _databaseDialogService.TrySelectDatabaseBeforeLogin(new global::App.Win32WindowHandle(GetWindowHandle()), true)
                        ? DatabaseSelectionOutcome.Selected
                        : DatabaseSelectionOutcome.CancelledByUser;
                }

                // Cancelling simply returns to the form with no message.
                if (selection == DatabaseSelectionOutcome.CancelledByUser)
                {
                    SetBusy(false);
                    return;
                }
                if (selection != DatabaseSelectionOutcome.Selected)
                {
                    SetBusy(false);
                    SetMessage("تعذر اختيار قاعدة البيانات.", true);
                    return;
                }

                // Selection and password are cleared before the re-probe reloads users from the
                // newly chosen database.
                ResetSelection();
                SetBusy(false);
                await StartupAsync();
            }
            catch (Exception ex)
            {
                _logger.Error("فشل اختيار قاعدة البيانات.", ex);
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Security,
                    "HybridDatabaseSelect",
                    "Login",
                    null,
                    "تعذر اختيار قاعدة البيانات.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                SetBusy(false);
                SetMessage("تعذر اختيار قاعدة البيانات. راجع إعداد الخادم.", true);
            }
            finally
            {
                // Safety net that restores the form if any path above left busy state set, unless
                // sign-in had already succeeded.
                if (!_outcome.GetValueOrDefault() && _busy)
                {
                    SetBusy(false);
                }
            }
        }

        private void ResetSelection()
        {
            // The selected user and the password are cleared; the buttons are rebuilt by the next
            // RenderUsers call.
            _selectedUser = null;
            ClearPasswordInputs();
        }

        #endregion

        #region أدوات مساعدة

        /// <summary>
        /// يحول بايتات الصورة إلى مصدر WPF.
        /// </summary>
        private static ImageSource SourceFromBytes(byte[] bytes)
        {
            return MelroliaStartupStage.ImageFromBytes(bytes);
        }

        private static ImageSource AppLogo()
        {
            return MelroliaStartupStage.AppLogo();
        }

        private static string AppVersionText()
        {
            return MelroliaStartupStage.AppVersionText();
        }

        private IntPtr GetWindowHandle()
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            // EnsureHandle creates the native window if it does not exist yet, so dialogs always
            // receive a usable owner handle.
            return helper.Handle != IntPtr.Zero ? helper.Handle : helper.EnsureHandle();
        }

        /// <summary>
        /// يحدد إن كان إعداد تعدد قواعد البيانات مفعلاً ومسموحاً به في الترخيص.
        /// </summary>
        private static bool IsMultiDatabaseEnabled()
        {
            try
            {
                // Requires a loaded configuration with a DatabaseProfiles section, and the license
                // check must allow its AllowMultiDatabase value. Any exception counts as disabled.
                AppConfigService.AppConfigRoot config = AppConfigService.LoadSafe();
                return config?.DatabaseProfiles != null
                    && global::App.LicenseManager2.IsMultiDatabaseAllowed(config.DatabaseProfiles.AllowMultiDatabase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// يعالج ضغط مفاتيح لوحة المفاتيح الافتراضية ويمثل ذلك فوراً داخل حقل كلمة المرور النشط.
        /// </summary>
        private void OnVirtualKeyboardKeyStroke(string key)
        {
            // Each edit is queued on the dispatcher, so it runs on the UI thread after the current
            // input has been processed.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // Backspace arrives as the key's enum name, "Back". It removes the last character
                // from whichever password control is active and does nothing when it is empty.
                if (key == System.Windows.Forms.Keys.Back.ToString())
                {
                    // مسح آخر حرف
                    if (_passwordVisible)
                    {
                        if (_passwordTextBox.Text.Length > 0)
                        {
                            _passwordTextBox.Text = _passwordTextBox.Text.Substring(0, _passwordTextBox.Text.Length - 1);
                        }
                    }
                    else
                    {
                        if (_passwordBox.Password.Length > 0)
                        {
                            _passwordBox.Password = _passwordBox.Password.Substring(0, _passwordBox.Password.Length - 1);
                        }
                    }
                }
                else if (key == "Clear")
                {
                    // مسح الكل
                    ClearPasswordInputs();
                }
                else if (key == "Enter")
                {
                    // تنفيذ الدخول
                    _ = SignInAsync();
                }
                else if (key == " إظهار ")
                {
                    // إضافة مسافة
                    if (_passwordVisible)
                    {
                        _passwordTextBox.Text += " ";
                    }
                    else
                    {
                        _passwordBox.Password += " ";
                    }
                }
                else
                {
                    // إضافة النص للحقل النشط
                    if (_passwordVisible)
                    {
                        // Any other key text is appended as typed to the active password control,
                        // which raises its change event and may start an auto sign-in check.
                        _passwordTextBox.Text += key;
                    }
                    else
                    {
                        _passwordBox.Password += key;
                    }
                }
                // Focus goes back to the password after each stroke, since clicking the keyboard
                // form takes focus away.
                FocusPasswordSurface();
            }));
        }

        /// <summary>
        /// يعيد الحرف الأول من اسم المستخدم لتمييزه على شريط المستخدمين.
        /// </summary>
        private static string InitialOf(HybridUserDto user)
        {
            // Upper-cases the first character of the trimmed full name or user name, for example
            // "sara" gives "S". When the trimmed text is empty the literal fallback is returned.
            string text = (user.FullName ?? user.UserName ?? "DQ").Trim();
            return text.Length == 0 ? "DQ" : text.Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// يقرأ آخر مستخدم نجح دخوله من إعدادات التطبيق.
        /// </summary>
        private static string LastUserName()
        {
            try
            {
                // Trimmed, with null treated as empty. A configuration read error gives an empty
                // name, which means no remembered user.
                return (global::App.AppSettings2.Default.LoginLastUserName ?? string.Empty).Trim();
            }
            catch (ConfigurationErrorsException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// يحفظ آخر مستخدم نجح دخوله في إعدادات التطبيق.
        /// </summary>
        private static void RememberLastUserName(string userName)
        {
            // Blank names are not stored, so a blank value never replaces the last remembered
            // user.
            if (string.IsNullOrWhiteSpace(userName))
            {
                return;
            }
            try
            {
                // Saved trimmed and right away. Configuration errors are swallowed, so failing to
                // remember a name never blocks a successful sign-in.
                global::App.AppSettings2.Default.LoginLastUserName = userName.Trim();
                global::App.AppSettings2.Default.Save();
            }
            catch (ConfigurationErrorsException)
            {
            }
        }

        /// <summary>
        /// Carries the probe results from the worker thread to the UI thread. Users starts as an
        /// empty list, so it is never null even on the failure path.
        /// </summary>
        private sealed class LoginLoadResult
        {
            public bool Connected;
            public Exception Failure;
            public string CompanyName;
            public byte[] CompanyLogoPng;
            public bool HideUserList;
            public List<HybridUserDto> Users = new List<HybridUserDto>();
        }

        /// <summary>
        /// ApplyConnectionState has explicit branches for Connected and Offline; Connecting uses
        /// the default branch.
        /// </summary>
        private enum DatabaseConnectionState { Connecting, Connected, Offline }

        #endregion
    }
}
